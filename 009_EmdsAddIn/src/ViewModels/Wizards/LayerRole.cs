/*
 * Layer roles used in wizards; DoNotInclude is the zero default.
 */
namespace Emds.AddIn.ViewModels.Wizards
{
    public enum LayerRole
    {
        DoNotInclude,
        IncludeInAssessment,
        IncludeAsTarget,
        Selector,
        SelectorWithData,
        SpatialMarker
    }
}
