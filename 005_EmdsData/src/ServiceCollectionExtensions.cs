/*
 * Registers the data layer in a dependency-injection container. It adds the SQLite EmdsDbContext
 * with the same snake-case naming the factory uses, plus repository and creation-service
 * implementations, each scoped to one instance per scope.
 */
using Emds.Data.Repositories;
using Emds.Data.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Emds.Data;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddEmdsData(
        this IServiceCollection services,
        string sqliteConnectionString)
    {
        // Both the context and its options are scoped. Nothing in this registration creates or
        // migrates the schema.
        services.AddDbContext<EmdsDbContext>(
            opt => opt.UseSqlite(sqliteConnectionString).UseSnakeCaseNamingConvention(),
            ServiceLifetime.Scoped,
            ServiceLifetime.Scoped);

        services.AddScoped<IWorkspaceRepository, WorkspaceRepository>();
        services.AddScoped<IStudyRepository, StudyRepository>();
        services.AddScoped<IAnalysisRepository, AnalysisRepository>();
        services.AddScoped<ITaskRepository, TaskRepository>();
        services.AddScoped<IWorkflowRepository, WorkflowRepository>();
        services.AddScoped<IMetadataRepository, MetadataRepository>();
#pragma warning disable CS0618
        services.AddScoped<IProvenanceRepository, ProvenanceRepository>();
#pragma warning restore CS0618
        services.AddScoped<IWorkflowArtifactRepository, WorkflowArtifactRepository>();
        services.AddScoped<IWorkflowCheckpointRepository, WorkflowCheckpointRepository>();
        services.AddScoped<IWorkspaceCreationService, WorkspaceCreationService>();
        services.AddScoped<IStudyCreationService, StudyCreationService>();
        services.AddScoped<ITaskCreationService, TaskCreationService>();
        return services;
    }
}
