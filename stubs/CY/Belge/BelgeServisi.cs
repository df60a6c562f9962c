// Stand-in for the host framework (CY.Belge): making a document writer and printing a registered
// document for a row. No WPF.
using CY.Veri;

namespace CY.Belge;

public static class BelgeServisi
{
    /// <summary>A new document with the firm name (setting <c>firma_adi</c>), title, subtitle, number and date in its header.</summary>
    public static BelgeYazici Yazici(Uygulama app, string baslik, string altBaslik, string? belgeNo, DateTime tarih)
        => new(baslik, altBaslik, belgeNo, tarih, app.Ayar("firma_adi"));

    /// <summary>
    /// Prints document <paramref name="belge"/> for row <paramref name="id"/> of <paramref name="tablo"/>:
    /// checks its BelgeKosulu, runs the registered BelgeYaz with the document's title and exports it.
    /// Returns the written file's path; a closed or unknown document throws <see cref="Hata"/>.
    /// </summary>
    public static string Yazdir(Uygulama app, string tablo, long id, string belge)
    {
        var satir = app.Db.Satir("SELECT * FROM " + app.Db.Q(tablo) + " WHERE `id` = ?", id)
            ?? throw new Hata("Kayıt bulunamadı: " + tablo + " #" + id);
        var baslik = app.TabloBilgi(tablo).Belgeler.FirstOrDefault(b => b.Ad == belge).Baslik ?? belge;
        if (!app.Davranis.BelgeYazicilar.TryGetValue(belge, out var yaz)) throw new Hata("Tanımsız belge: " + belge);
        if (!app.BelgeAcik(belge, satir)) throw new Hata(baslik + " bu kayıt için basılamaz.");
        var ad = app.GorunumAdi(tablo, id);
        var yazici = Yazici(app, baslik, ad, null, DateTime.Today);
        yaz(yazici, satir, app);
        return DisaAktar.Pdf(app, yazici, baslik + " - " + ad);
    }
}
