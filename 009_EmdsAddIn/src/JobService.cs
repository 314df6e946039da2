using Emds.AddIn.Presentation;
using Emds.Core.Domain;
using Emds.Data;
using Emds.Engines;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;
