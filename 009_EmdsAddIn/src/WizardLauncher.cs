using ArcGIS.Desktop.Framework;
using Emds.AddIn.Presentation;
using Emds.AddIn.Properties;
using Emds.AddIn.Services.AskEmds;
using Emds.AddIn.ViewModels;
using Emds.Core;
using Emds.Core.Domain;
using Emds.Data;
using Emds.Engines;
using Emds.Workflow;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;

namespace Emds.AddIn.Services;

/// <summary>The launcher's plumbing that services read: the master database and the engines.</summary>
public static partial class WizardLauncher
{
    /// <summary>The master database of the current user (006's <see cref="AppPaths"/>).</summary>
    public static string ConnectionString => AppPaths.MasterDatabaseConnectionString;

    /// <summary>Creates the master database's folder when it is missing.</summary>
    public static void EnsureDbDirectoryExists() =>
        Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.MasterDatabasePath)!);

    internal static EmdsDbContext NewContext() => new(EmdsDbContextFactory.CreateOptions(ConnectionString));

    /// <summary>The engines folder beside the add-in's assembly, where the build lays out the engine programs.</summary>
    public static string EnginesRoot =>
        Path.Combine(Path.GetDirectoryName(typeof(WizardLauncher).Assembly.Location)!, "engines");

    /// <summary>The engine router over the engines of <see cref="EnginesRoot"/>.</summary>
    internal static EngineRoutingTaskRunner BuildEngineRoutingRunner() =>
        (EngineRoutingTaskRunner)new ServiceCollection().AddEmdsEngines(EnginesRoot).BuildServiceProvider()
            .GetRequiredService<Emds.Workflow.Execution.IWorkflowTaskRunner>();
}
