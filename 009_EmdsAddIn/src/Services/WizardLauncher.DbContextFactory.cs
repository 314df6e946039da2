/*
 * Adapts WizardLauncher's NewContext method to EF Core's IDbContextFactory, so code needing a
 * factory gets its contexts that way.
 */
using Emds.Data;
using Microsoft.EntityFrameworkCore;

namespace Emds.AddIn.Services
{
    public static partial class WizardLauncher
    {
        private sealed class WizardDbContextFactory : IDbContextFactory<EmdsDbContext>
        {
            public EmdsDbContext CreateDbContext() => NewContext();
        }
    }
}
