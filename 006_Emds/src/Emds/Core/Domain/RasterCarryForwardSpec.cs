/*
 * Immutable choice of bands and Rat columns carried from a named layer; CarryAllRatColumns
 * defaults to true.
 */
namespace Emds.Core.Domain;

public sealed record RasterCarryForwardSpec(string LayerName, IReadOnlyList<int> Bands, IReadOnlyList<string> RatColumns, bool CarryAllRatColumns = true);
