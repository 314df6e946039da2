/*
 * Registers the data layer with a dependency injection container: an Entity Framework Core context
 * on SQLite whose tables and columns use snake_case names, plus six repositories and three
 * creation services. All of them have scoped lifetime, so there is one instance of each per scope.
 */
using Emds.Data.Repositories;
using Emds.Data.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Emds.Data;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddEmdsData(this IServiceCollection services, string sqliteConnectionString)
    {
        // AddDbContext uses scoped lifetime by default. Snake_case naming means table and column
        // names differ from the C# property names.
        services.AddDbContext<EmdsDbContext>(opt => opt.UseSqlite(sqliteConnectionString).UseSnakeCaseNamingConvention());

        services.AddScoped<IWorkspaceRepository, WorkspaceRepository>();
        services.AddScoped<IStudyRepository, StudyRepository>();
        services.AddScoped<IAnalysisRepository, AnalysisRepository>();
        services.AddScoped<ITaskRepository, TaskRepository>();
        services.AddScoped<IWorkflowRepository, WorkflowRepository>();
        services.AddScoped<IMetadataRepository, MetadataRepository>();

        services.AddScoped<IWorkspaceCreationService, WorkspaceCreationService>();
        services.AddScoped<IStudyCreationService, StudyCreationService>();
        services.AddScoped<ITaskCreationService, TaskCreationService>();

        // Returns the same collection so that further registrations can be chained.
        return services;
    }
}
