// Stand-in for the host framework (CY.Belge): the content builder. It collects the blocks a document
// writes as HTML fragments; BelgeYazici puts them on one page. No WPF.
using System.Globalization;
using System.Text;

using static CY.Belge.BelgeBicim;

namespace CY.Belge;

/// <summary>
/// Document content. Texts (paragraphs, notes, box texts, table cells, definition and total values) are
/// markup (see <see cref="BelgeBicim"/>); titles, column headers, labels and signature captions are plain text.
/// </summary>
public class BelgeIcerigi
{
    /// <summary>The blocks written so far, as HTML.</summary>
    internal readonly StringBuilder Html = new();

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>A paragraph; <paramref name="boyut"/> is the font size in points.</summary>
    public void Paragraf(string metin, bool bold = false, float boyut = 10f)
    {
        var ic = Isaretleme(metin);
        Html.Append("<p style=\"font-size:").Append(boyut.ToString(Inv)).Append("pt\">")
            .Append(bold ? "<b>" + ic + "</b>" : ic).Append("</p>\n");
    }

    /// <summary>Inline SVG, inserted as it is, drawn <paramref name="yukseklikMm"/> millimetres high.</summary>
    public void Svg(string svg, float yukseklikMm = 20f)
        => Html.Append("<div class=\"svg\" style=\"height:").Append(yukseklikMm.ToString(Inv)).Append("mm\">")
            .Append(svg).Append("</div>\n");

    /// <summary>A section heading.</summary>
    public void Bolum(string baslik) => Html.Append("<h2>").Append(Kacis(baslik)).Append("</h2>\n");

    /// <summary>A small note.</summary>
    public void Not(string metin) => Html.Append("<p class=\"not\">").Append(Isaretleme(metin)).Append("</p>\n");

    /// <summary>A box with a title holding nested content.</summary>
    public void Kutu(string baslik, Action<BelgeIcerigi> icerik)
    {
        var ic = new BelgeIcerigi();
        icerik(ic);
        KutuYaz(baslik, ic.Html.ToString());
    }

    /// <summary>A box with a title and one line per item.</summary>
    public void Kutu(string baslik, IEnumerable<string> satirlar)
        => KutuYaz(baslik, "<p>" + string.Join("<br>", satirlar.Select(Isaretleme)) + "</p>\n");

    /// <summary>A box with a title and a text.</summary>
    public void Kutu(string baslik, string metin) => KutuYaz(baslik, "<p>" + Isaretleme(metin) + "</p>\n");

    void KutuYaz(string baslik, string ic)
        => Html.Append("<div class=\"kutu\"><div class=\"kutu-baslik\">").Append(Kacis(baslik)).Append("</div>\n")
            .Append(ic).Append("</div>\n");

    /// <summary>Two columns side by side, each with its own content.</summary>
    public void IkiSutun(Action<BelgeIcerigi> sol, Action<BelgeIcerigi> sag)
    {
        var solIcerik = new BelgeIcerigi();
        var sagIcerik = new BelgeIcerigi();
        sol(solIcerik);
        sag(sagIcerik);
        Html.Append("<table class=\"iki-sutun\"><tr><td>").Append(solIcerik.Html).Append("</td><td>").Append(sagIcerik.Html)
            .Append("</td></tr></table>\n");
    }

    /// <summary>Label / value rows; <paramref name="sutun"/> pairs per row.</summary>
    public void TanimTablosu(IEnumerable<(string Etiket, string? Deger)> satirlar, int sutun = 1)
    {
        var liste = satirlar.ToList();
        var adim = Math.Max(1, sutun);
        Html.Append("<table class=\"tanim\">\n");
        for (var i = 0; i < liste.Count; i += adim)
        {
            Html.Append("<tr>");
            foreach (var (etiket, deger) in liste.Skip(i).Take(adim))
                Html.Append("<th>").Append(Kacis(etiket)).Append("</th><td>").Append(Isaretleme(deger)).Append("</td>");
            Html.Append("</tr>\n");
        }
        Html.Append("</table>\n");
    }

    /// <summary>
    /// A table. <paramref name="sagaHizali"/>: indices of right-aligned columns; <paramref name="genislikler"/>:
    /// relative column widths; <paramref name="toplamSatiri"/>: a bold last row; <paramref name="satirYuksekligi"/>:
    /// the least row height in points (0 = as the text needs).
    /// </summary>
    public void Tablo(IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar, IEnumerable<int>? sagaHizali = null,
        IReadOnlyList<float>? genislikler = null, IReadOnlyList<string>? toplamSatiri = null, int satirYuksekligi = 0)
    {
        var sag = new HashSet<int>(sagaHizali ?? []);
        string Hucre(string etiket, int i, string ic) => "<" + etiket + (sag.Contains(i) ? " class=\"sag\"" : "") + ">" + ic + "</" + etiket + ">";
        string Satir(IReadOnlyList<string> hucreler, string etiket)
            => string.Concat(hucreler.Select((h, i) => Hucre(etiket, i, Isaretleme(h))));

        Html.Append("<table class=\"tablo\">\n");
        if (genislikler != null)
        {
            var toplam = genislikler.Sum();
            Html.Append("<colgroup>").Append(string.Concat(genislikler.Select(g =>
                "<col style=\"width:" + (toplam > 0 ? g * 100 / toplam : 0).ToString("0.##", Inv) + "%\">"))).Append("</colgroup>\n");
        }
        Html.Append("<thead><tr>").Append(string.Concat(basliklar.Select((b, i) => Hucre("th", i, Kacis(b))))).Append("</tr></thead>\n<tbody>\n");
        var yukseklik = satirYuksekligi > 0 ? " style=\"height:" + satirYuksekligi.ToString(Inv) + "pt\"" : "";
        foreach (var s in satirlar) Html.Append("<tr").Append(yukseklik).Append('>').Append(Satir(s, "td")).Append("</tr>\n");
        Html.Append("</tbody>\n");
        if (toplamSatiri != null) Html.Append("<tfoot><tr>").Append(Satir(toplamSatiri, "th")).Append("</tr></tfoot>\n");
        Html.Append("</table>\n");
    }

    /// <summary>Totals, right-aligned; the last line (the result) in bold.</summary>
    public void Toplamlar(IEnumerable<(string Etiket, string Deger)> satirlar)
    {
        var liste = satirlar.ToList();
        Html.Append("<table class=\"toplamlar\">\n");
        for (var i = 0; i < liste.Count; i++)
            Html.Append(i == liste.Count - 1 ? "<tr class=\"sonuc\">" : "<tr>").Append("<th>").Append(Kacis(liste[i].Etiket))
                .Append("</th><td>").Append(Isaretleme(liste[i].Deger)).Append("</td></tr>\n");
        Html.Append("</table>\n");
    }

    /// <summary>Signature boxes side by side, one per caption.</summary>
    public void Imzalar(params string[] imzalar)
        => Html.Append("<table class=\"imzalar\"><tr>").Append(string.Concat(imzalar.Select(i => "<td>" + Kacis(i) + "</td>")))
            .Append("</tr></table>\n");
}
