/*
 * Six engine kinds for the wizards; Cdp is the zero default.
 */
namespace Emds.AddIn.ViewModels.Wizards
{
    public enum EngineKind
    {
        Cdp,
        NetWeaver,
        Zallevex,
        Portfolio,
        Smile,
        ClassicMcda
    }
}
