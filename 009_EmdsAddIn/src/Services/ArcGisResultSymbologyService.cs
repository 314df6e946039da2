/*
 * Applies a renderer to a feature layer's numeric field, running all the work on the ArcGIS queued
 * CIM thread. ApplyFixedBinsAsync checks the layer, the field and its numeric type, then either
 * builds a unique-value portfolio renderer or a graduated-color class-breaks renderer from one of
 * two bin builders. Each builder returns its breaks together with the minimum break, which is the
 * lower limit of the first class. Bad field input leaves the layer as it was and yields false
 * rather than throwing.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using NetWeaverNodeDisplay;

namespace Emds.AddIn.Services
{
    /// <summary>
    /// ArcGIS Pro impl: applies user-selectable fixed-bin renderers (plain
    /// <see cref="CIMClassBreaksRenderer"/> with palette-built breaks) or a
    /// three-category portfolio <see cref="CIMUniqueValueRenderer"/>
    /// (not-selected / selected / unknown). Renderer choice lives in
    /// <see cref="ResultBinScheme"/>.
    /// </summary>
    public sealed class ArcGisResultSymbologyService : IResultSymbologyService
    {
        /// <summary>
        /// Legend text for the renderer's default class, which collects every value not matched by
        /// PortfolioCategories.
        /// </summary>
        private const string PortfolioUnknownLabel = "Unknown";

        // "Low-to-high exposure" 5-class red-to-green ramp. Upper bounds are
        // class-break upper limits; the last one sits just above 1.0. The lower
        // limit is the renderer's minimum break (0.0).
        private static readonly (double Max, string Label, (byte R, byte G, byte B) Color)[] CdpBins = new[]
        {
            (0.2, "Very Low",  ((byte)215, (byte)48,  (byte)39)),
            (0.4, "Low",       ((byte)252, (byte)141, (byte)89)),
            (0.6, "Medium",    ((byte)254, (byte)224, (byte)139)),
            (0.8, "High",      ((byte)145, (byte)207, (byte)96)),
            (1.000001, "Very High", ((byte)26,  (byte)152, (byte)80)),
        };

        /// <summary>
        /// Each Value string becomes the single FieldValues entry of its class, so only field
        /// values equal to "0" or "1" get these symbols. Alpha is a raw byte here and is converted
        /// to a percentage by bgr.
        /// </summary>
        private static readonly (string Value, string Label, (byte R, byte G, byte B, byte A) Color)[]
            PortfolioCategories = new[]
        {
            ("0", "Not Selected", ((byte)200, (byte)80, (byte)80, (byte)150)),
            ("1", "Selected",     ((byte)60,  (byte)160, (byte)70, (byte)220)),
        };

        // Color for the default "unknown" category: any value not in the
        // explicit class list lands here.
        private static readonly (byte R, byte G, byte B, byte A) PortfolioUnknownColor =
            ((byte)180, (byte)180, (byte)180, (byte)120);

        /// <summary>
        /// Color of the leading NetWeaver bin that holds the null or unevaluated sentinel values.
        /// </summary>
        private static readonly (byte R, byte G, byte B) NullBinColor = ((byte)170, (byte)170, (byte)170);
        /// <summary>
        /// Drops the alpha channel of a WPF color so the TruthValueScheme colors fit the three-byte
        /// tuple used by the bin tables.
        /// </summary>
        private static (byte R, byte G, byte B) Rgb(System.Windows.Media.Color c) => (c.R, c.G, c.B);

        public async Task<bool> ApplyFixedBinsAsync(
            FeatureLayer layer, string fieldName, ResultBinScheme scheme)
        {
            // A null layer is the only input that throws; every other bad input returns false.
            if (layer is null) throw new ArgumentNullException(nameof(layer));
            if (string.IsNullOrWhiteSpace(fieldName)) return false;

            return await QueuedTask.Run(() =>
            {
                // A layer without a feature class returns false and keeps its current renderer.
                using var fc = layer.GetFeatureClass();
                if (fc is null) return false;

                // The lookup ignores case, so "score" finds a field stored as "SCORE". The
                // renderer is then given field.Name so it carries the stored spelling.
                var field = fc.GetDefinition().GetFields().FirstOrDefault(f =>
                    string.Equals(f.Name, fieldName, StringComparison.OrdinalIgnoreCase));
                if (field is null) return false;
                // Text and date fields are rejected because class breaks and the 0/1 portfolio
                // scheme both expect numbers.
                if (!IsNumeric(field.FieldType)) return false;

                // Portfolio skips the class-break path entirely and returns after setting the
                // unique-value renderer.
                if (scheme == ResultBinScheme.Portfolio)
                {
                    layer.SetRenderer(BuildPortfolioRenderer(field.Name));
                    return true;
                }

                // Any scheme value other than Cdp, NetWeaver or Portfolio falls back to the Cdp
                // bins.
                var (breaks, minimum) = scheme switch
                {
                    ResultBinScheme.Cdp      => BuildCdpBins(),
                    ResultBinScheme.NetWeaver => BuildNetWeaverBins(),
                    _                        => BuildCdpBins(),
                };

                // Each class runs from the previous break's UpperBound, or MinimumBreak for the
                // first class, up to its own UpperBound.
                var renderer = new CIMClassBreaksRenderer
                {
                    ClassBreakType = ClassBreakType.GraduatedColor,
                    Field = field.Name,
                    MinimumBreak = minimum,
                    Breaks = breaks,
                };

                layer.SetRenderer(renderer);
                return true;
            }).ConfigureAwait(true);
        }

        private static (CIMClassBreak[] Breaks, double Minimum) BuildCdpBins()
        {
            var breaks = new CIMClassBreak[CdpBins.Length];
            for (int i = 0; i < CdpBins.Length; i++)
            {
                var (r, g, b) = CdpBins[i].Color;
                // The last argument is opacity as a percentage, so 100 draws these bins fully
                // opaque.
                var color = ColorFactory.Instance.CreateRGBColor(r, g, b, 100);
                var polySymbol = SymbolFactory.Instance.ConstructPolygonSymbol(color);
                breaks[i] = new CIMClassBreak
                {
                    UpperBound = CdpBins[i].Max,
                    Label = CdpBins[i].Label,
                    Symbol = polySymbol.MakeSymbolReference(),
                };
            }
            // A minimum of 0.0 makes the first class span 0.0 to 0.2, with the four later classes
            // following in steps of 0.2.
            return (breaks, 0.0);
        }

        /// <summary>
        /// Worked example: a score of 0.35 is above the 0.2 break and not above 0.6, so it lands in
        /// the "high" class. A sentinel at or below -9000 lands in the null class.
        /// </summary>
        private static (CIMClassBreak[] Breaks, double Minimum) BuildNetWeaverBins()
        {
            // NetWeaver 5-band truth-value bins plus a leading bin for the
            // null / unevaluated sentinel.
            var netWeaverBins = new (double Max, string Label, (byte R, byte G, byte B) Color)[]
            {
                (-9000.0, "null (unevaluated)",   NullBinColor),
                (-0.6,   "–1.0 to –0.6 (very low)", Rgb(TruthValueScheme.VeryLowColor)),
                (-0.2,   "–0.6 to –0.2 (low)",      Rgb(TruthValueScheme.LowColor)),
                (0.2,    "–0.2 to 0.2 (medium)",    Rgb(TruthValueScheme.MediumColor)),
                (0.6,    "0.2 to 0.6 (high)",       Rgb(TruthValueScheme.HighColor)),
                // 1.1 keeps x = 1.0 inside the top bucket.
                (1.1,    "0.6 to 1.0 (very high)",  Rgb(TruthValueScheme.VeryHighColor)),
            };

            // Breaks are emitted in table order, so the table must stay in ascending order of Max
            // for the classes to be contiguous.
            var breaks = new CIMClassBreak[netWeaverBins.Length];
            for (int i = 0; i < netWeaverBins.Length; i++)
            {
                var (r, g, b) = netWeaverBins[i].Color;
                var color = ColorFactory.Instance.CreateRGBColor(r, g, b, 100);
                var poly = SymbolFactory.Instance.ConstructPolygonSymbol(color);
                breaks[i] = new CIMClassBreak
                {
                    UpperBound = netWeaverBins[i].Max,
                    Label = netWeaverBins[i].Label,
                    Symbol = poly.MakeSymbolReference(),
                };
            }
            // Minimum break sits below the null sentinel bin.
            return (breaks, -10000.0);
        }

        /// <summary>
        /// Builds one class per PortfolioCategories entry in array order, all grouped under a
        /// heading named after the field.
        /// </summary>
        private static CIMUniqueValueRenderer BuildPortfolioRenderer(string fieldName)
        {
            var classes = PortfolioCategories
                .Select(category => new CIMUniqueValueClass
                {
                    Label = category.Label,
                    Visible = true,
                    Symbol = bgr(category.Color),
                    Values = new[]
                    {
                        new CIMUniqueValue { FieldValues = new[] { category.Value } },
                    },
                })
                .ToArray();

            // UseDefaultSymbol draws unmatched values with the grey Unknown symbol instead of
            // hiding them.
            return new CIMUniqueValueRenderer
            {
                Fields = new[] { fieldName },
                Groups = new[]
                {
                    new CIMUniqueValueGroup
                    {
                        Heading = fieldName,
                        Classes = classes,
                    },
                },
                UseDefaultSymbol = true,
                DefaultLabel = PortfolioUnknownLabel,
                DefaultSymbol = bgr(PortfolioUnknownColor),
            };
        }

        /// <summary>
        /// Worked example: an alpha of 150 becomes 150 * 100 / 255, about 58.8 percent opacity, and
        /// an alpha of 255 becomes 100 percent.
        /// </summary>
        internal static CIMSymbolReference bgr((byte R, byte G, byte B, byte A) c)
        {
            // Alpha is passed as a percentage (0-100), not a raw byte.
            var color = ColorFactory.Instance.CreateRGBColor(
                c.R, c.G, c.B, c.A * 100.0 / 255.0);
            var polySymbol = SymbolFactory.Instance.ConstructPolygonSymbol(color);
            return polySymbol.MakeSymbolReference();
        }

        /// <summary>
        /// OID counts as numeric, so the object ID field is also accepted for binning.
        /// </summary>
        private static bool IsNumeric(FieldType ft) =>
            ft is FieldType.Integer or FieldType.SmallInteger or FieldType.Single or FieldType.Double
                or FieldType.OID;
    }
}
