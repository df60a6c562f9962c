// Stand-in for the host framework (CY.Belge): a whole document, rendered as one plain HTML page.
// No WPF, so documents can be written and read anywhere.
using System.Globalization;
using System.Text;

using static CY.Belge.BelgeBicim;

namespace CY.Belge;

/// <summary>A whole document: header (firm, title, subtitle, number, date) and the content blocks.</summary>
public class BelgeYazici : BelgeIcerigi
{
    public BelgeYazici(string baslik, string altBaslik, string? belgeNo, DateTime tarih, string? firma = null)
    {
        Baslik = baslik;
        AltBaslik = altBaslik;
        BelgeNo = belgeNo;
        Tarih = tarih;
        Firma = firma;
    }

    public string Baslik { get; }
    public string AltBaslik { get; }
    public string? BelgeNo { get; }
    public DateTime Tarih { get; }
    public string? Firma { get; }
    public SayfaBoyutu SayfaBoyutu { get; set; } = SayfaBoyutu.A4;

    /// <summary>The page: header and every block written so far.</summary>
    public string HtmlSayfasi()
    {
        var sayfa = SayfaBoyutu == SayfaBoyutu.Ozel ? "80mm auto; margin: 4mm" : "A4; margin: 15mm";
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html>\n<html lang=\"tr\">\n<head>\n<meta charset=\"utf-8\">\n<title>")
            .Append(Kacis(Baslik + (AltBaslik.Length > 0 ? " - " + AltBaslik : ""))).Append("</title>\n<style>\n")
            .Append("@page { size: ").Append(sayfa).Append("; }\n").Append(Stil).Append("</style>\n</head>\n<body class=\"")
            .Append(SayfaBoyutu == SayfaBoyutu.Ozel ? "ozel" : "a4").Append("\">\n<header>\n");
        if (!string.IsNullOrEmpty(Firma)) sb.Append("<div class=\"firma\">").Append(Kacis(Firma)).Append("</div>\n");
        sb.Append("<h1>").Append(Kacis(Baslik)).Append("</h1>\n");
        if (AltBaslik.Length > 0) sb.Append("<div class=\"alt-baslik\">").Append(Kacis(AltBaslik)).Append("</div>\n");
        sb.Append("<div class=\"tarih\">");
        if (!string.IsNullOrEmpty(BelgeNo)) sb.Append("No: ").Append(Kacis(BelgeNo)).Append(" · ");
        sb.Append(Tarih.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)).Append("</div>\n</header>\n")
            .Append(Html).Append("</body>\n</html>\n");
        return sb.ToString();
    }

    const string Stil = """
        body { font-family: sans-serif; font-size: 10pt; color: #000; }
        body.a4 { max-width: 180mm; }
        body.ozel { max-width: 72mm; }
        header { border-bottom: 1px solid #000; margin-bottom: 3mm; }
        h1 { font-size: 14pt; margin: 0; }
        h2 { font-size: 11pt; margin: 4mm 0 1mm; }
        .firma, .alt-baslik, .tarih { font-size: 9pt; }
        p { margin: 1mm 0; }
        .not { font-size: 8.5pt; font-style: italic; }
        .kutu { border: 1px solid #000; padding: 2mm; margin: 2mm 0; }
        .kutu-baslik { font-weight: bold; margin-bottom: 1mm; }
        table { border-collapse: collapse; width: 100%; margin: 1mm 0; }
        .tablo th, .tablo td { border: 1px solid #000; padding: 1mm; vertical-align: top; text-align: left; }
        .tablo .sag { text-align: right; }
        .tanim th { text-align: left; font-weight: normal; color: #444; padding-right: 2mm; white-space: nowrap; vertical-align: top; }
        .iki-sutun > tbody > tr > td, .iki-sutun > tr > td { width: 50%; vertical-align: top; padding: 0 1mm; }
        .toplamlar { width: auto; margin-left: auto; }
        .toplamlar th { text-align: left; font-weight: normal; padding-right: 4mm; }
        .toplamlar td { text-align: right; }
        .toplamlar .sonuc th, .toplamlar .sonuc td { font-weight: bold; border-top: 1px solid #000; }
        .imzalar td { width: 50%; height: 18mm; vertical-align: bottom; text-align: center; }
        .svg svg { height: 100%; width: auto; }

        """;
}
