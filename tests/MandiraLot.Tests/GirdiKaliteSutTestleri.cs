/*
 * Tests save-time derivations and guard rules for input lots, quality records and milk reception
 * against the shared demo database. Every test except the monthly balance check runs inside
 * db.GeriAlarak, so records created with app.Kaydet or changed with app.Db.Guncelle are rolled
 * back afterwards. Subjects are picked from demo data with ORDER BY id LIMIT 1 queries. Stored
 * fields are compared with helpers such as Ml.GirdiKullanilan, Ml.FefoGirdi and Ml.SutDengesi.
 * Role-dependent rules are checked through db.Rolle, which swaps the session role for one call and
 * then restores the previous session.
 */
using CY.Veri;
using MandiraLot;

namespace MandiraLot.Tests;

/// <summary>Girdi lotları, kalite kayıtları ve süt kabulünün kaydetme dışındaki kuralları, demo veritabanında.</summary>
[Collection("demo")]
public sealed class GirdiKaliteSutTestleri(DemoVeritabani db)
{
    /// <summary>
    /// Reloads a row after a save. The null-forgiving operator means the row must exist; a check
    /// that expects deletion calls Ml.Satir directly and asserts null.
    /// </summary>
    static Kayit Satir(Uygulama app, string tablo, long id) => Ml.Satir(app, tablo, id)!;

    // ===== Girdi lotları

    [Fact]
    public void Girdi_lotu_kullanilani_ve_kalani_turetir_durumu_cevirir_kullanilan_lot_silinmez()
    {
        db.GeriAlarak(app =>
        {
            // Picks a lot that is in use and has consumption above zero, so the used amount is
            // positive and comparable.
            var id = app.Db.DegerTam("SELECT `id` FROM `girdi_lot` WHERE `durum` = 'kullanimda' AND `kullanilan` > 0 ORDER BY `id` LIMIT 1");
            // The used quantity is derived from consumption records; the stored kullanilan column
            // is expected to equal it rounded to 3 decimals.
            var kullanilan = Ml.GirdiKullanilan(app, id);
            Assert.True(kullanilan > 0);

            // İstemcinin gönderdiği kullanılan/kalan yok sayılır; kalan sıfıra inince lot tükenir.
            app.Kaydet("girdi_lot", new Kayit { ["miktar"] = kullanilan, ["kullanilan"] = 0, ["kalan_miktar"] = 999 }, id);
            // With miktar equal to the used amount, the client's kullanilan 0 and kalan 999 are
            // discarded: kalan becomes 0 and the status becomes tukendi.
            var g = Satir(app, "girdi_lot", id);
            Assert.Equal(Ml.Yuvarla(kullanilan, 3), g.Ondalik("kullanilan"));
            Assert.Equal(0m, g.Ondalik("kalan_miktar"));
            Assert.Equal("tukendi", g.Metin("durum"));

            // Raising miktar to used + 5 leaves kalan 5 and returns the status to kullanimda; for
            // example, 40 used with miktar 45 leaves 5.
            app.Kaydet("girdi_lot", new Kayit { ["miktar"] = kullanilan + 5 }, id);
            g = Satir(app, "girdi_lot", id);
            Assert.Equal(5m, g.Ondalik("kalan_miktar"));
            Assert.Equal("kullanimda", g.Metin("durum"));

            // A quantity below what is already used is refused, and a lot with usage cannot be
            // deleted.
            Assert.Throws<Hata>(() => app.Kaydet("girdi_lot", new Kayit { ["miktar"] = kullanilan - 1 }, id));
            Assert.Throws<Hata>(() => app.Sil("girdi_lot", id));

            // Karantina gibi diğer durumlar korunur; kullanılmamış lot silinir.
            var yeni = app.Kaydet("girdi_lot", new Kayit { ["girdi_adi"] = "Test maya", ["tur"] = "maya", ["birim"] = "ml", ["miktar"] = 10, ["durum"] = "karantina" });
            // A new lot with no usage has kalan equal to miktar (10).
            g = Satir(app, "girdi_lot", yeni);
            Assert.Equal(10m, g.Ondalik("kalan_miktar"));
            Assert.Equal("karantina", g.Metin("durum"));
            app.Sil("girdi_lot", yeni);
            // After deletion, Ml.Satir returns null for the id.
            Assert.Null(Ml.Satir(app, "girdi_lot", yeni));
        });
    }

    [Fact]
    public void Fefo_onerisi_en_yakin_sktden_baslar_gecmis_karantina_ve_bos_lotlari_atlar()
    {
        db.GeriAlarak(app =>
        {
            var bugun = Tr.Bugun();
            // Saves a maya lot with the given expiry, quantity and status, and returns its id.
            long Lot(string skt, decimal miktar, string durum = "kullanimda") => app.Kaydet("girdi_lot", new Kayit
            { ["girdi_adi"] = "Test maya", ["tur"] = "maya", ["birim"] = "ml", ["skt"] = skt, ["miktar"] = miktar, ["durum"] = durum });
            // Four test lots: one expiring tomorrow with only 0.001 ml, one expired yesterday, one
            // empty, and one in quarantine. Only the first should appear in the FEFO list.
            var yakin = Lot(Tr.TarihEkle(bugun, 1), 0.001m);
            var gecmis = Lot(Tr.TarihEkle(bugun, -1), 500);
            var bos = Lot(Tr.TarihEkle(bugun, 1), 0);
            var karantina = Lot(Tr.TarihEkle(bugun, 1), 500, "karantina");

            // FEFO candidates for maya as of today; the first must be the tomorrow-expiring lot
            // because it has the nearest date still valid.
            var lotlar = Ml.FefoGirdi(app, "maya", bugun);
            Assert.Equal(yakin, lotlar[0].Id);
            Assert.DoesNotContain(lotlar, l => l.Id == gecmis || l.Id == bos || l.Id == karantina);
            Assert.All(lotlar, l => Assert.True(l.Ondalik("kalan_miktar") > 0 && l.Metin("durum") == "kullanimda"));
            // Lots without an expiry date are mapped to "~", which sorts after digits in ordinal
            // comparison. The list must therefore already have dated lots in ascending order with
            // undated ones last.
            var sktler = lotlar.Select(l => l["skt"] is null ? "~" : Ml.Gun(l["skt"])).ToList();
            Assert.Equal(sktler.Order(StringComparer.Ordinal), sktler);

            // Reçete önerisi, miktarı karşılayan ilk lotu seçer; en yakın SKT'li lot yetmediği için atlanır.
            var urun = app.Db.Satir("SELECT * FROM `urun` WHERE `recete_maya_ml` > 0 ORDER BY `id` LIMIT 1")!;
            // Suggestion for a quantity of 1000: the needed maya is recete_maya_ml × 1000 / 100
            // rounded to 3 decimals. For example, 2 ml per 100 gives 20 ml.
            var maya = Ml.GirdiOnerisi(app, urun, 1000, bugun).Single(o => o.Tur == "maya");
            Assert.Equal(Ml.Yuvarla(urun.Ondalik("recete_maya_ml") * 1000 / 100, 3), maya.Miktar);
            Assert.Equal(lotlar.Select(l => l.Id), maya.Lotlar.Select(l => l.Id));
            // The selected lot is the first one in FEFO order whose remaining quantity covers the
            // need. The 0.001 ml lot cannot cover it, so it is listed but not selected.
            Assert.Equal(lotlar.First(l => l.Ondalik("kalan_miktar") >= maya.Miktar).Id, maya.Secili);
            Assert.NotEqual(yakin, maya.Secili);
        });
    }

    // ===== Kalite kayıtları

    [Fact]
    public void Kalite_limitleri_odadan_ya_da_ayardan_gelir_uygun_yeni_olcum_kapanir_sikayet_acik_kalir()
    {
        db.GeriAlarak(app =>
        {
            // A room with both target temperature limits; a reading 5 above the maximum is out of
            // range.
            var oda = app.Db.Satir("SELECT * FROM `depo_oda` WHERE `hedef_sicaklik_min` IS NOT NULL AND `hedef_sicaklik_max` IS NOT NULL ORDER BY `id` LIMIT 1")!;
            var id = app.Kaydet("kalite_kaydi", new Kayit
            { ["kayit_turu"] = "oda_sicakligi", ["depo_oda_id"] = oda.Id, ["olculen_deger"] = oda.Ondalik("hedef_sicaklik_max") + 5, ["durum"] = "kapali" });
            var k = Satir(app, "kalite_kaydi", id);
            // Limits are copied from the room and the unit is °C. uygun is 0, and the requested
            // kapali status is stored as acik because the reading fails.
            Assert.Equal(oda.Ondalik("hedef_sicaklik_min"), k.Ondalik("alt_limit"));
            Assert.Equal(oda.Ondalik("hedef_sicaklik_max"), k.Ondalik("ust_limit"));
            Assert.Equal("°C", k.Metin("birim"));
            Assert.Equal(0, k.Tam("uygun"));
            Assert.Equal("acik", k.Metin("durum"));

            // Brine salt limits come from sector settings, with 10 and 14 as the defaults given
            // here; the midpoint (12 with the defaults) lies inside the range.
            var alt = app.SektorAyarOndalik("salamura_tuz_min", 10m);
            var ust = app.SektorAyarOndalik("salamura_tuz_max", 14m);
            id = app.Kaydet("kalite_kaydi", new Kayit { ["kayit_turu"] = "salamura_tuz", ["olculen_deger"] = (alt + ust) / 2 });
            k = Satir(app, "kalite_kaydi", id);
            Assert.Equal((alt, ust), (k.Ondalik("alt_limit"), k.Ondalik("ust_limit")));
            Assert.Equal(1, k.Tam("uygun"));
            // An in-range new reading is closed immediately, with today as its closing date.
            Assert.Equal("kapali", k.Metin("durum"));
            Assert.Equal(Tr.Bugun(), Ml.Gun(k["kapanis_tarihi"]));

            // A customer complaint is saved as open whatever measured value is given.
            id = app.Kaydet("kalite_kaydi", new Kayit { ["kayit_turu"] = "musteri_sikayeti", ["olculen_deger"] = 1 });
            Assert.Equal("acik", Satir(app, "kalite_kaydi", id).Metin("durum"));
        });
    }

    [Fact]
    public void Limit_disi_kalite_kaydi_duzeltici_faaliyet_yazilmadan_kapanmaz()
    {
        db.GeriAlarak(app =>
        {
            // An open, out-of-range record from the demo data; the next assertion fails clearly if
            // none exists.
            var id = app.Db.DegerTam("SELECT `id` FROM `kalite_kaydi` WHERE `uygun` = 0 AND `durum` = 'acik' ORDER BY `id` LIMIT 1");
            Assert.NotEqual(0, id);
            // A corrective action made only of spaces counts as missing, so closing is refused.
            // With real text the record closes, uygun stays 0, and a closing date is filled.
            Assert.Throws<Hata>(() => app.Kaydet("kalite_kaydi", new Kayit { ["durum"] = "kapali", ["duzeltici_faaliyet"] = "  " }, id));
            app.Kaydet("kalite_kaydi", new Kayit { ["durum"] = "kapali", ["duzeltici_faaliyet"] = "Soğutucu onarıldı." }, id);
            var k = Satir(app, "kalite_kaydi", id);
            Assert.Equal("kapali", k.Metin("durum"));
            Assert.Equal(0, k.Tam("uygun"));
            Assert.False(Cevir.Bos(k["kapanis_tarihi"]));
        });
    }

    [Fact]
    public void Yirmi_dort_saati_gecen_kalite_kaydini_yalniz_kalite_rolu_degistirir()
    {
        db.GeriAlarak(app =>
        {
            var id = app.Db.DegerTam("SELECT `id` FROM `kalite_kaydi` WHERE `kayit_turu` = 'kalibrasyon' ORDER BY `id` LIMIT 1");
            var degisiklik = new Kayit { ["aciklama"] = "Test düzeltmesi" };
            // While the record is recent, an edit under the uretim role succeeds. Its olusturma is
            // then moved two days back, past 24 hours: after that, uretim is refused and kalite
            // may still edit.
            db.Rolle("uretim", () => app.Kaydet("kalite_kaydi", degisiklik, id));
            app.Db.Guncelle("kalite_kaydi", new Kayit { ["olusturma"] = Saat.Simdi.AddDays(-2) }, id);
            db.Rolle("uretim", () => Assert.Throws<Hata>(() => app.Kaydet("kalite_kaydi", degisiklik, id)));
            db.Rolle("kalite", () => app.Kaydet("kalite_kaydi", degisiklik, id));
            Assert.Equal("Test düzeltmesi", Satir(app, "kalite_kaydi", id).Metin("aciklama"));
        });
    }

    [Fact]
    public void Geri_cagirma_kaydi_etkilenen_musteri_ve_kg_degerini_korur()
    {
        db.GeriAlarak(app =>
        {
            var eski = app.Db.Satir("SELECT * FROM `kalite_kaydi` WHERE `kayit_turu` = 'geri_cagirma' ORDER BY `id` LIMIT 1")!;
            // Tries to raise the affected customer count by 7 and shipped kg by 100 together with
            // a note. Only the note is stored; both values keep their old contents.
            app.Kaydet("kalite_kaydi", new Kayit { ["etkilenen_musteri"] = eski.Tam("etkilenen_musteri") + 7, ["sevk_edilen_kg"] = eski.Ondalik("sevk_edilen_kg") + 100, ["aciklama"] = "Test" }, eski.Id);
            var k = Satir(app, "kalite_kaydi", eski.Id);
            Assert.Equal(eski["etkilenen_musteri"], k["etkilenen_musteri"]);
            Assert.Equal(eski["sevk_edilen_kg"], k["sevk_edilen_kg"]);
            Assert.Equal("Test", k.Metin("aciklama"));
        });
    }

    // ===== Süt kabulü

    [Fact]
    public void Uretimde_kullanilan_tankin_tarihi_ve_turu_degismez_silinmez()
    {
        db.GeriAlarak(app =>
        {
            // A tank from which production consumed milk, meaning a uretim_tuketim row with kaynak
            // sut points to it.
            var t = app.Db.Satir("SELECT * FROM `sut_kabul` t WHERE EXISTS (SELECT 1 FROM `uretim_tuketim` u WHERE u.`kaynak` = 'sut' AND u.`sut_kabul_id` = t.`id`) ORDER BY t.`id` LIMIT 1")!;
            // For such a tank, changing the date, switching the animal type, setting antibiotic to
            // pozitif, and deleting are all refused.
            Assert.Throws<Hata>(() => app.Kaydet("sut_kabul", new Kayit { ["tarih"] = Tr.TarihEkle(Ml.Gun(t["tarih"]), -1) }, t.Id));
            Assert.Throws<Hata>(() => app.Kaydet("sut_kabul", new Kayit { ["hayvan_turu"] = t.Metin("hayvan_turu") == "inek" ? "keci" : "inek" }, t.Id));
            Assert.Throws<Hata>(() => app.Kaydet("sut_kabul", new Kayit { ["tank_antibiyotik"] = "pozitif" }, t.Id));
            Assert.Throws<Hata>(() => app.Sil("sut_kabul", t.Id));

            // Vardiya yine değişebilir; tank lot numarası yeniden üretilir.
            app.Kaydet("sut_kabul", new Kayit { ["vardiya"] = t.Metin("vardiya") == "aksam" ? "sabah" : "aksam" }, t.Id);
            // After the shift change the tank lot number differs, while the date stays the same.
            var son = Satir(app, "sut_kabul", t.Id);
            Assert.NotEqual(t.Metin("tank_lot_no"), son.Metin("tank_lot_no"));
            Assert.Equal(Ml.Gun(t["tarih"]), Ml.Gun(son["tarih"]));
        });
    }

    [Fact]
    public void Tank_sayimla_kapatilinca_fark_kayip_yazilir_ve_dengeye_girer()
    {
        db.GeriAlarak(app =>
        {
            // Two open tanks with more than 20 litres left, so a count 12.5 below the remainder is
            // still positive.
            var acik = app.Db.Satirlar("SELECT * FROM `sut_kabul` WHERE `durum` = 'acik' AND `kalan_litre` > 20 ORDER BY `id` LIMIT 2");
            Assert.Equal(2, acik.Count);
            var t = acik[0];
            var gun = Ml.Gun(t["tarih"]);
            // Balance for the tank's day taken before closing, so the changes can be measured as
            // differences.
            var once = Ml.SutDengesi(app, gun, gun);

            // Closing with a count 12.5 below the remainder stores kayip_litre 12.5 and adds 12.5
            // to the day's loss. The day's open remainder falls by the tank's whole remainder,
            // since only open tanks count toward Kalan.
            app.Kaydet("sut_kabul", new Kayit { ["durum"] = "kapandi", ["kapanis_sayim_litre"] = t.Ondalik("kalan_litre") - 12.5m }, t.Id);
            var son = Satir(app, "sut_kabul", t.Id);
            Assert.Equal("kapandi", son.Metin("durum"));
            Assert.Equal(12.5m, son.Ondalik("kayip_litre"));
            var sonra = Ml.SutDengesi(app, gun, gun);
            Assert.Equal(once.Kayip + 12.5m, sonra.Kayip);
            Assert.Equal(once.Kalan - t.Ondalik("kalan_litre"), sonra.Kalan);

            // Sayım kalandan fazlaysa kayıp yazılmaz; sayım girilmezse 0 sayılır, bütün kalan kayıptır.
            app.Kaydet("sut_kabul", new Kayit { ["kapanis_sayim_litre"] = t.Ondalik("kalan_litre") + 10 }, t.Id);
            // A count 10 above the remainder gives a loss of 0, not a negative value.
            Assert.Equal(0m, Satir(app, "sut_kabul", t.Id).Ondalik("kayip_litre"));
            // The second tank is closed with no count: the count is stored as 0 and its whole
            // remainder becomes loss.
            app.Kaydet("sut_kabul", new Kayit { ["durum"] = "kapandi" }, acik[1].Id);
            son = Satir(app, "sut_kabul", acik[1].Id);
            Assert.Equal(0m, son.Ondalik("kapanis_sayim_litre"));
            Assert.Equal(acik[1].Ondalik("kalan_litre"), son.Ondalik("kayip_litre"));
        });
    }

    [Fact]
    public void Ayin_sut_dengesi_demo_verisinde_tutar()
    {
        var app = db.App;
        // Computes the balance for a date range and checks each total against a direct SUM over
        // sut_kabul in the same range. COALESCE makes an empty range sum to 0.
        Ml.Denge Denetle(string bas, string bit)
        {
            var d = Ml.SutDengesi(app, bas, bit);
            decimal Topla(string ifade) => app.Db.DegerOndalik($"SELECT COALESCE(SUM({ifade}),0) FROM `sut_kabul` WHERE `tarih` >= ? AND `tarih` <= ?", bas, bit);
            Assert.True(d.Kabul > 0);
            Assert.Equal(Topla("`toplam_litre`"), d.Kabul);
            Assert.Equal(Topla("`ret_litre`"), d.RetKalem);
            Assert.Equal(Topla("CASE WHEN `durum` = 'acik' THEN `kalan_litre` ELSE 0 END"), d.Kalan);
            Assert.Equal(Topla("CASE WHEN `durum` = 'kapandi' THEN `kayip_litre` ELSE 0 END"), d.Kayip);
            // A rejected tank counts as disposal: its total minus used litres minus raw-sold
            // litres.
            Assert.Equal(Topla("CASE WHEN `durum` = 'ret' THEN `toplam_litre` - `kullanilan_litre` - `cig_satis_litre` ELSE 0 END"), d.Imha);
            // İşlenen süt, partilerin tanklardan çektiğiyle aynıdır.
            Assert.Equal(app.Db.DegerOndalik("SELECT COALESCE(SUM(u.`miktar`),0) FROM `uretim_tuketim` u JOIN `sut_kabul` t ON t.`id` = u.`sut_kabul_id` WHERE u.`kaynak` = 'sut' AND t.`tarih` >= ? AND t.`tarih` <= ?", bas, bit), d.Islenen, 1);
            // Kabul = işlenen + çiğ satış + imha + açık tankta kalan + kayıp (demo sayımları sıfır).
            Assert.Equal(d.Kayip, d.Fark);
            return d;
        }

        // Month to date. The loss percentage is loss / received × 100 rounded to 2 decimals; for
        // example, 30 L lost out of 12000 L gives 0.25.
        var ay = Denetle(Tr.AyBasi(), Tr.Bugun());
        Assert.Equal(Ml.Yuvarla(ay.Kayip / ay.Kabul * 100, 2), ay.KayipYuzde);
        // Per-day entries must add up to the monthly totals and be keyed in ordinal date order.
        Assert.Equal(ay.Kabul, ay.Gunler.Values.Sum(g => g.Kabul));
        Assert.Equal(ay.Kayip, ay.Gunler.Values.Sum(g => g.Kayip));
        Assert.Equal(ay.Gunler.Keys.Order(StringComparer.Ordinal), ay.Gunler.Keys);
        // Reddedilen tankın sütü imhaya yazılır, kayba değil.
        var ret = Ml.Gun(app.Db.Deger("SELECT `tarih` FROM `sut_kabul` WHERE `durum` = 'ret' ORDER BY `id` LIMIT 1"));
        Assert.True(Denetle(ret, ret).Imha > 0);
    }
}
