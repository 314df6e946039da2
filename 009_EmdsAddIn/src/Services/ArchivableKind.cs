using Emds.Core.Domain;
using Emds.Data;
using Emds.Data.Repositories;
using Emds.Workflow;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Data.Common;
using System.Text.Json;
using System.Threading.Tasks;

namespace Emds.AddIn.Services
{
    /// <summary>Studies/tasks/analyses are archivable; workspaces/portfolios/pipelines are not.</summary>
    public enum ArchivableKind { Study, Analysis, Task }
}
