/*
 * Bin schemes for results, and a service that applies fixed bins to a layer's field.
 */
using ArcGIS.Desktop.Mapping;

namespace Emds.AddIn.Services
{
    public enum ResultBinScheme { Cdp, NetWeaver, Portfolio }

    public interface IResultSymbologyService
    {
        Task<bool> ApplyFixedBinsAsync(FeatureLayer layer, string fieldName, ResultBinScheme scheme);
    }
}
