// Stand-in for the host framework (CY.Veri): exports. A document becomes an .html page, a list a
// ';'-separated UTF-8 CSV, both in the output folder (setting CY_CIKTI, else the temp folder). No WPF.
using System.Globalization;
using System.IO;
using System.Text;
using CY.Belge;

namespace CY.Veri;

public static class DisaAktar
{
    /// <summary>Writes the document as <c>&lt;dosyaAdi&gt;.html</c> and returns its path.</summary>
    public static string Pdf(Uygulama app, BelgeYazici belge, string dosyaAdi)
    {
        var yol = Yol(dosyaAdi, ".html");
        File.WriteAllText(yol, belge.HtmlSayfasi(), new UTF8Encoding(false));
        app.Bildir("basari", yol);
        return yol;
    }

    /// <summary>Writes the rows as a ';'-separated UTF-8 CSV (with BOM) under a header line and returns its path.
    /// <paramref name="sayfaAdi"/> names the sheet; a CSV has a single one, so it is not written.</summary>
    public static string Tablo(Uygulama app, string dosyaAdi, string sayfaAdi, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar)
    {
        var sb = new StringBuilder();
        sb.Append(string.Join(";", basliklar.Select(Alan))).Append("\r\n");
        foreach (var satir in satirlar) sb.Append(string.Join(";", satir.Select(d => Alan(Metin(d))))).Append("\r\n");
        var yol = Yol(dosyaAdi, ".csv");
        File.WriteAllText(yol, sb.ToString(), new UTF8Encoding(true));
        app.Bildir("basari", yol);
        return yol;
    }

    /// <summary>A value as text; decimal fractions with a comma, as the other columns are written.</summary>
    static string Metin(object? deger) => deger switch
    {
        null => "",
        decimal or double or float => ((IFormattable)deger).ToString(null, CultureInfo.InvariantCulture).Replace('.', ','),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => deger.ToString() ?? ""
    };

    /// <summary>Quotes a field holding ';', a quote or a line break.</summary>
    static string Alan(string metin)
        => metin.IndexOfAny([';', '"', '\n', '\r']) >= 0 ? "\"" + metin.Replace("\"", "\"\"") + "\"" : metin;

    /// <summary>The file path in the output folder; characters a file name cannot hold become '_'.</summary>
    static string Yol(string dosyaAdi, string uzanti)
    {
        var klasor = Environment.GetEnvironmentVariable("CY_CIKTI") is { Length: > 0 } c ? c : Path.GetTempPath();
        Directory.CreateDirectory(klasor);
        var gecersiz = Path.GetInvalidFileNameChars().Concat("\\/:*?\"<>|").ToHashSet();
        var ad = new string(dosyaAdi.Select(ch => gecersiz.Contains(ch) || char.IsControl(ch) ? '_' : ch).ToArray()).Trim();
        return Path.Combine(klasor, ad + uzanti);
    }
}
