using Emds.Engines.Adapters;
using Emds.Engines.Contracts;
using Emds.Workflow.Execution;
using Microsoft.Extensions.DependencyInjection;

namespace Emds.Engines;

/// <summary>
/// DI registration helpers for Emds.Engines.
///
/// Add to your service collection once (typically in Program.cs or Startup.cs):
/// <code>
/// services.AddEmdsEngines(enginesRoot: @"C:\Emds\Engines");
/// </code>
///
/// This registers:
/// - CDP, NetWeaver, ZALLEVEX, Portfolio, SMILE engine adapters
/// - <see cref="EngineRoutingTaskRunner"/> as <see cref="IWorkflowTaskRunner"/>
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers all Emds.Engines services and the production task runner.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="enginesRoot">Absolute path to the Engines folder (e.g. C:\...\Engines). The ZALLEVEX and Portfolio adapters use its ZALLEVEX/ and Portfolio/ subdirectories.</param>
    public static IServiceCollection AddEmdsEngines(
        this IServiceCollection services,
        string enginesRoot)
    {
        // The process runner is registered first because the ZALLEVEX and Portfolio factories below
        // resolve it from the container.
        services.AddSingleton<IProcessRunner, DefaultProcessRunner>();
        // Portfolio is served by an ZALLEVEX-based adapter rooted at the Portfolio subfolder; a factory
        // is used because the folder path is not a registered service.
        services.AddSingleton<IPortfolioEngine>(sp =>
            new ZallevexPortfolioEngineAdapter(
                Path.Combine(enginesRoot, "Portfolio"),
                sp.GetRequiredService<IProcessRunner>()));
        services.AddSingleton<IZallevexEngine>(sp =>
            new ZallevexEngineAdapter(
                Path.Combine(enginesRoot, "ZALLEVEX"),
                sp.GetRequiredService<IProcessRunner>()));
        services.AddSingleton<ICdpEngine, CdpEngineAdapter>();
        services.AddSingleton<INetWeaverEngine, NetWeaverEngineAdapter>();
        services.AddSingleton<ISmileEngine, SmileEngineAdapter>();
        // As a singleton the runner holds one instance of each engine for the container's
        // lifetime; calling this method twice adds duplicate registrations, and the last one wins
        // on resolve.
        services.AddSingleton<IWorkflowTaskRunner, EngineRoutingTaskRunner>();

        return services;
    }
}
