/*
 * Registers the engine adapters, the table schema service and the workflow task runner as
 * singletons. Every registration shares a single process runner, and only the two adapters built
 * from enginesRoot take an engine folder path. The caller supplies enginesRoot, the directory that
 * holds those engines' subfolders.
 */
using System.IO;
using Emds.Engines.Adapters;
using Emds.Engines.Contracts;
using Emds.Engines.Schema;
using Microsoft.Extensions.DependencyInjection;

namespace Emds.Engines;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddEmdsEngines(this IServiceCollection services, string enginesRoot)
    {
        services.AddSingleton<IProcessRunner, DefaultProcessRunner>();
        // The Portfolio and ZALLEVEX adapters each get their own subfolder of enginesRoot and the
        // shared process runner. The container builds the other engines.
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
        services.AddSingleton<IEngineTableSchemaService, EngineTableSchemaService>();
        // The engine-routing runner is registered as the workflow's task runner. Any service that
        // resolves the workflow task-runner interface receives this single instance.
        services.AddSingleton<Emds.Workflow.Execution.IWorkflowTaskRunner, EngineRoutingTaskRunner>();
        return services;
    }
}
