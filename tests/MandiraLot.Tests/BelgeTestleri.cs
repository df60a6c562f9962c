/*
 * Prints documents for demo records through BelgeServisi.Yazdir, reads back the HTML file whose
 * path it returns, and checks the content against values queried from the same demo database. All
 * tests share the DemoVeritabani fixture of the "demo" collection. Tests that change data run
 * inside db.GeriAlarak so their updates are rolled back; the read-only one uses db.App directly.
 * Expected texts are formatted with the same helpers the document uses (BelgeBicim.Kacis, Ml, Tr),
 * so they match the printed form character for character.
 */
using CY.Belge;
using CY.Veri;
using MandiraLot;

namespace MandiraLot.Tests;

/// <summary>Kayıtlı belgeler demo kayıtları için basılır; yazılan dosya okunarak denetlenir.</summary>
[Collection("demo")]
public sealed class BelgeTestleri(DemoVeritabani db)
{
    /// <summary>
    /// Yazdir returns a file path rather than the HTML, so each check reads the whole written file
    /// first.
    /// </summary>
    static string Oku(string yol) => File.ReadAllText(yol);

    [Fact]
    public void Sut_alim_fisleri_teslimleri_listeler_retli_teslimde_fiyat_yok()
    {
        var app = db.App;
        // Picks the lowest-id tank that has at least one rejected line and at least one line that
        // is not rejected, so one document covers both the RET and the KABUL branch; the following
        // assertion turns "no such tank in the demo data" (0) into a clear failure.
        var tankId = app.Db.DegerTam("SELECT t.`id` FROM `sut_kabul` t WHERE EXISTS (SELECT 1 FROM `sut_kabul_kalem` k WHERE k.`sut_kabul_id` = t.`id` AND k.`kabul_durumu` = 'ret') AND EXISTS (SELECT 1 FROM `sut_kabul_kalem` k WHERE k.`sut_kabul_id` = t.`id` AND k.`kabul_durumu` <> 'ret') ORDER BY t.`id` LIMIT 1");
        Assert.NotEqual(0, tankId);
        var html = Oku(BelgeServisi.Yazdir(app, "sut_kabul", tankId, "sut-alim-fisleri"));
        var kalemler = app.Kalemler("sut_kabul", tankId);
        foreach (var k in kalemler)
        {
            // Producer names are HTML-escaped before searching because the document escapes them;
            // the null-forgiving lookup expects every line's producer row to exist.
            Assert.Contains(BelgeBicim.Kacis(app.Db.Satir("SELECT `ad_soyad` FROM `uretici` WHERE `id` = ?", k["uretici_id"])!.Metin("ad_soyad")), html);
            // Litres and the fat percentage with 2 decimals are formatted with the same Ml helpers
            // the document uses, so they compare as the same text.
            Assert.Contains(Ml.L(k["litre"]) + " L", html);
            Assert.Contains(Ml.Yuzde(k["yag"], 2), html);
        }
        Assert.Contains("RET", html);
        Assert.Contains("KABUL", html);
        // Fiyat satırı yalnız reddedilmeyen her teslimde bir kez basılır.
        Assert.Equal(kalemler.Count(k => k.Metin("kabul_durumu") != "ret"), html.Split("TL/L").Length - 1);
    }

    [Fact]
    public void Hakedis_pusulasi_kalemleri_kesintileri_ve_neti_yaziyla_basar_iptalde_basilmaz()
    {
        var app = db.App;
        // Chooses a paid settlement whose withholding tax is above zero, so the withholding amount
        // is a non-zero value that can be found in the output.
        var h = app.Db.Satir("SELECT * FROM `sut_hakedis` WHERE `durum` = 'odendi' AND `stopaj` > 0 ORDER BY `id` LIMIT 1")!;
        var html = Oku(BelgeServisi.Yazdir(app, "sut_hakedis", h.Id, "hakedis-pusulasi"));
        // Every distinct tank lot number that feeds this settlement's milk lines must appear on
        // the slip.
        foreach (var tank in app.Db.Satirlar("SELECT DISTINCT t.`tank_lot_no` FROM `sut_kabul_kalem` k JOIN `sut_kabul` t ON t.`id` = k.`sut_kabul_id` WHERE k.`hakedis_id` = ?", h.Id))
            Assert.Contains(tank.Metin("tank_lot_no"), html);
        foreach (var kesinti in new[] { "Nakliye kesintisi", "Gelir vergisi stopajı", "Bağ-Kur kesintisi", "Yem / avans mahsubu" })
            Assert.Contains(kesinti, html);
        Assert.Contains(Tr.ParaBicim(h["stopaj"]), html);
        Assert.Contains(Tr.ParaBicim(h["net_odenecek"]), html);
        // The net amount must also appear written out in words, as produced by Tr.Yaziyla.
        Assert.Contains(Tr.Yaziyla(h.Ondalik("net_odenecek")), html);

        // The cancellation is made inside a rolled-back scope; printing a cancelled settlement
        // must throw Hata instead of writing a file.
        db.GeriAlarak(app =>
        {
            app.Db.Guncelle("sut_hakedis", new Kayit { ["durum"] = "iptal" }, h.Id);
            Assert.Throws<Hata>(() => BelgeServisi.Yazdir(app, "sut_hakedis", h.Id, "hakedis-pusulasi"));
        });
    }

    [Fact]
    public void Urun_etiketi_basilir_ve_isaretlenir_eksik_bilgide_liste_basilir()
    {
        db.GeriAlarak(app =>
        {
            // The flag is reset to 0 first, so the later check can show that printing itself set
            // it to 1.
            var lot = app.Db.Satir("SELECT * FROM `mamul_lot` WHERE `durum` = 'satista' ORDER BY `id` LIMIT 1")!;
            var urun = app.Db.Satir("SELECT * FROM `urun` WHERE `id` = ?", lot["urun_id"])!;
            app.Db.Guncelle("mamul_lot", new Kayit { ["etiket_basildi"] = 0 }, lot.Id);
            var html = Oku(BelgeServisi.Yazdir(app, "mamul_lot", lot.Id, "urun-etiketi"));
            Assert.Contains(BelgeBicim.Kacis(Tr.TrBuyuk(urun.Metin("ad"))), html);
            // Allergens must sit inside a single b element. Both the expected text and the HTML
            // are lowercased with Turkish rules, so differences in letter case on the label do not
            // affect the match.
            Assert.Matches("<b>[^<]*" + Tr.TrKucuk(urun.Metin("alerjen")) + "[^<]*</b>", Tr.TrKucuk(html));
            Assert.Contains(lot.Metin("lot_no"), html);
            Assert.Contains(Tr.TarihBicim(lot["uretim_tarihi"]), html);
            Assert.Contains(Tr.TarihBicim(lot["skt"]), html);
            // A complete label is expected to contain an svg element.
            Assert.Contains("<svg", html);
            Assert.Equal(1, app.Db.DegerTam("SELECT `etiket_basildi` FROM `mamul_lot` WHERE `id` = ?", lot.Id));

            app.Db.Guncelle("mamul_lot", new Kayit { ["etiket_basildi"] = 0 }, lot.Id);
            // With the product's ingredient list cleared, the label lacks information: the output
            // must say "Etiket basılamaz", contain no svg, and the printed flag must stay 0.
            app.Db.Guncelle("urun", new Kayit { ["bilesenler"] = null }, urun.Id);
            html = Oku(BelgeServisi.Yazdir(app, "mamul_lot", lot.Id, "urun-etiketi"));
            Assert.Contains("Etiket basılamaz", html);
            Assert.DoesNotContain("<svg", html);
            Assert.Equal(0, app.Db.DegerTam("SELECT `etiket_basildi` FROM `mamul_lot` WHERE `id` = ?", lot.Id));
        });
    }
}
