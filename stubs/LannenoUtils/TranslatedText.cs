// Stand-in for LannenoUtils.TranslatedText: a rich-text document (title, RTF and plain text) and its
// original/translated pair with a key and flags (0 = public).
namespace LannenoUtils.TranslatedText;

public class TLannenoRtfDocItem
{
    public string Title { get; set; } = "";
    public string RtfText { get; set; } = "";
    public string Text { get; set; } = "";
    public int RtfLength => RtfText?.Length ?? 0;
}

public class TLannenoTranslatedRtfDocItem
{
    public string Key { get; set; } = "";
    public int Flags { get; set; }
    public TLannenoRtfDocItem? Original { get; set; }
    public TLannenoRtfDocItem? Translated { get; set; }
}
