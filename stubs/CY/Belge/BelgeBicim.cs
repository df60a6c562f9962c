// Stand-in for the host framework (CY.Belge): escaping and the small document markup.
using System.Text.RegularExpressions;

namespace CY.Belge;

/// <summary>
/// Document text is markup: callers escape their data with <see cref="Kacis"/> and may add
/// <c>**bold**</c> and line breaks (<c>\n</c>) around it. Titles, headers and labels are plain text.
/// </summary>
public static class BelgeBicim
{
    /// <summary>Escapes data for document markup: the HTML special characters and the bold marker <c>*</c>.</summary>
    public static string Kacis(string metin)
        => (metin ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
            .Replace("\"", "&quot;").Replace("'", "&#39;").Replace("*", "&#42;");

    /// <summary>Turns markup into HTML: <c>**x**</c> → bold, <c>\n</c> → line break.
    /// What Kacis escaped stays as it is; a raw <c>&amp;</c>, <c>&lt;</c> or <c>&gt;</c> left in the text
    /// is escaped here, so text reaches the page escaped exactly once.</summary>
    internal static string Isaretleme(string? metin)
    {
        var s = CiplakAmp.Replace(metin ?? "", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        s = Kalin.Replace(s, "<b>$1</b>");
        return s.Replace("\r\n", "\n").Replace("\n", "<br>");
    }

    // An ampersand that does not start one of the entities Kacis writes.
    static readonly Regex CiplakAmp = new("&(?!(?:amp|lt|gt|quot|#39|#42);)");
    static readonly Regex Kalin = new(@"\*\*(.*?)\*\*", RegexOptions.Singleline);
}
