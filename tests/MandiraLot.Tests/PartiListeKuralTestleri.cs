/*
 * Checks the program's business rules against the shared demo database: tank suggestions from
 * product shares, how saving and deleting batches gives drawn amounts back to stock, packaging and
 * lot limits, computed list fields and row colours, screen scenarios, and small parsing helpers.
 * The static helpers build a producer, a one-line sut_kabul tank and a milk consumption line
 * through app.Kaydet, so tests set up data on the same save path the program uses. Tests that
 * write run inside db.GeriAlarak. Read-only tests use db.App and recompute the expected values
 * from raw SQL. Many tests pick their subject with an ORDER BY id LIMIT 1 query, so they need the
 * demo data to hold such a row.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using CY.Arayuz;
using CY.Veri;
using MandiraLot;

namespace MandiraLot.Tests;

/// <summary>Parti ve paketleme işleri, listelerin sanal alanları ve renkleri, ekran senaryoları ve temel kurallar.</summary>
[Collection("demo")]
public sealed class PartiListeKuralTestleri(DemoVeritabani db)
{
    /// <summary>
    /// Saves a sut_kabul header with one kalem line for the producer and returns the new id; fat
    /// and antibiotic are fixed, so only date, animal type and litres vary between tests.
    /// </summary>
    static long Tank(Uygulama app, long uretici, string tarih, string tur, decimal litre)
        => app.Kaydet("sut_kabul", new Kayit { ["tarih"] = tarih, ["vardiya"] = "sabah", ["toplama"] = "koy_tanki", ["hayvan_turu"] = tur },
            null, [new Kayit { ["uretici_id"] = uretici, ["litre"] = litre, ["yag"] = 4m, ["antibiyotik"] = "negatif" }]);

    /// <summary>
    /// Creates an aktif producer so that Tank has a valid uretici_id to point at.
    /// </summary>
    static long Uretici(Uygulama app) => app.Kaydet("uretici", new Kayit { ["ad_soyad"] = "Test Parti Üreticisi", ["durum"] = "aktif" });

    /// <summary>
    /// Builds the consumption detail list for uretim_partisi: one row drawing miktar from a single
    /// tank, with kaynak set to sut.
    /// </summary>
    static Kayit[] Sut(long tank, decimal miktar) => [new Kayit { ["kaynak"] = "sut", ["sut_kabul_id"] = tank, ["miktar"] = miktar }];

    /// <summary>
    /// Reads the row fresh after a save; the null-forgiving operator assumes the id exists.
    /// </summary>
    static Kayit Oku(Uygulama app, string tablo, long id) => Ml.Satir(app, tablo, id)!;

    [Fact]
    public void Tank_onerisi_karisik_urunu_paylara_gore_en_eski_tanktan_boler()
    {
        // Three tanks: two koyun tanks of 100 and 50 on different days, and one keci tank, all
        // before the production date, for a 200 demand.
        db.GeriAlarak(app =>
        {
            var uid = Uretici(app);
            string bugun = Tr.Bugun(), dun = Ml.TarihEkle(bugun, -1), evvelsi = Ml.TarihEkle(bugun, -2);
            var yeni = Tank(app, uid, dun, "koyun", 100);
            var eski = Tank(app, uid, evvelsi, "koyun", 50);
            var keci = Tank(app, uid, dun, "keci", 100);
            var urun = app.Db.Satir("SELECT * FROM urun WHERE sut_turu = 'karisik' ORDER BY id LIMIT 1")!;
            var pay = Ml.UrunPaylari(urun);
            // Shares are divided by their sum, so they need not total 100; with shares 70 and 30,
            // koyun gets 140 and keci 60.
            decimal koyun = 200m * pay["koyun"] / pay.Values.Sum(), keciL = 200m * pay["keci"] / pay.Values.Sum();

            var o = Ml.TankOnerisi(app, urun, 200, bugun);
            // No tank of a type missing from the product's shares may be offered.
            Assert.All(o.Tanklar.Values, t => Assert.Contains(t.Metin("hayvan_turu"), pay.Keys));
            // The oldest koyun tank is used up first, so it gives its whole 50; with the 140
            // example, the newer tank gives the remaining 90, rounded to one decimal.
            Assert.Equal(50m, o.Oneri[eski]);
            Assert.Equal(Ml.Yuvarla(koyun - 50m, 1), o.Oneri[yeni]);
            Assert.Equal(Ml.Yuvarla(keciL, 1), o.Oneri[keci]);

            // Üretim tarihinden sonra kabul edilen tanklar aday olmaz.
            o = Ml.TankOnerisi(app, urun, 200, evvelsi);
            // Exact equality also needs that no other demo tank qualifies on that earlier date.
            Assert.Equal([eski], o.Oneri.Keys);
        });
    }

    [Fact]
    public void Parti_yeniden_kaydedilince_kendi_cekisi_tank_kalanina_geri_sayilir()
    {
        db.GeriAlarak(app =>
        {
            var tank = Tank(app, Uretici(app), Tr.Bugun(), "inek", 300);
            // Picks an inek product whose cig_sutten is 0; the batch below is saved as pasteurised
            // with fixed temperature and time.
            var urun = app.Db.Satir("SELECT * FROM urun WHERE sut_turu = 'inek' AND COALESCE(cig_sutten, 0) = 0 ORDER BY id LIMIT 1")!;
            var pid = app.Kaydet("uretim_partisi", new Kayit
            {
                ["tarih"] = Tr.Bugun(), ["urun_id"] = urun.Id, ["pastorize"] = 1, ["past_sicaklik"] = 74, ["past_sure_sn"] = 20,
            }, null, Sut(tank, 200));
            // 300 received minus 200 drawn leaves 100.
            Assert.Equal(100m, Oku(app, "sut_kabul", tank).Ondalik("kalan_litre"));

            // 100 L kalan + partinin kendi 200 L'si = 250 L çekilebilir.
            app.Kaydet("uretim_partisi", new Kayit(), pid, Sut(tank, 250));
            // The new draw of 250 replaces the old 200, so 300 minus 250 leaves 50.
            Assert.Equal(50m, Oku(app, "sut_kabul", tank).Ondalik("kalan_litre"));

            // Tamamı çekilince tank kapanır; kapanmış tankı çeken parti yine kaydedilir, çekiş iki kez sayılmaz.
            app.Kaydet("uretim_partisi", new Kayit(), pid, Sut(tank, 300));
            // A save with no detail list keeps the existing 300 L draw, so kullanilan_litre stays
            // 300 and is not added twice.
            app.Kaydet("uretim_partisi", new Kayit { ["cikan_yas_kg"] = 40 }, pid);
            var t = Oku(app, "sut_kabul", tank);
            Assert.Equal("kapandi", t.Metin("durum"));
            Assert.Equal(300m, t.Ondalik("kullanilan_litre"));
            // Only 300 can ever be drawn (0 left plus the batch's own 300), so 301 throws Hata.
            Assert.Throws<Hata>(() => app.Kaydet("uretim_partisi", new Kayit(), pid, Sut(tank, 301)));

            // Kaynağı boş satır süt sayılır: süt olarak yazılır, tankı çeker ve düzenlemede çekişi geri sayılır.
            app.Kaydet("uretim_partisi", new Kayit(), pid, [new Kayit { ["sut_kabul_id"] = tank, ["miktar"] = 300 }]);
            Assert.Equal("sut", app.Db.Deger("SELECT kaynak FROM uretim_tuketim WHERE uretim_partisi_id = ?", pid));
            Assert.Equal(0m, Oku(app, "sut_kabul", tank).Ondalik("kalan_litre"));
            // Clears kaynak directly in the database, around the save path, so PartiKaynaklari and
            // IzleGeri must themselves read a null source as milk.
            app.Db.Sorgu("UPDATE uretim_tuketim SET kaynak = NULL WHERE uretim_partisi_id = ?", pid);
            Assert.Equal([tank], Ml.PartiKaynaklari(app, pid).Sut);
            Assert.Equal(tank, Assert.Single(Ml.IzleGeri(app, [pid])[0].Sut).Tank.Id);
            // Saving again with null-source rows must still give back the old draw once; the test
            // passes if no Hata is thrown.
            app.Kaydet("uretim_partisi", new Kayit(), pid);
        });
    }

    [Fact]
    public void Mamul_lotlu_parti_silinemez_lotsuz_parti_silinince_lotlarini_birakir()
    {
        db.GeriAlarak(app =>
        {
            // A batch that already has a mamul_lot must refuse deletion and still exist
            // afterwards.
            var lotlu = app.Db.DegerTam("SELECT p.id FROM uretim_partisi p WHERE EXISTS (SELECT 1 FROM mamul_lot m WHERE m.parti_id = p.id) ORDER BY p.id LIMIT 1");
            Assert.Throws<Hata>(() => app.Sil("uretim_partisi", lotlu));
            Assert.NotNull(Ml.Satir(app, "uretim_partisi", lotlu));

            // The lotsuz batch has no lots but has at least one girdi draw, so both kinds of stock
            // can be checked after deletion.
            var lotsuz = app.Db.DegerTam("SELECT p.id FROM uretim_partisi p WHERE NOT EXISTS (SELECT 1 FROM mamul_lot m WHERE m.parti_id = p.id) " +
                "AND EXISTS (SELECT 1 FROM uretim_tuketim u WHERE u.uretim_partisi_id = p.id AND u.kaynak = 'girdi') ORDER BY p.id LIMIT 1");
            // Draws are grouped per source, so several rows from one tank or lot are summed into
            // one expected give-back.
            var cekis = app.Db.Satirlar("SELECT kaynak, sut_kabul_id, girdi_lot_id, SUM(miktar) AS m FROM uretim_tuketim WHERE uretim_partisi_id = ? GROUP BY 1, 2, 3", lotsuz);
            decimal Kalan(Kayit c) => c.Metin("kaynak") == "sut" ? Oku(app, "sut_kabul", c.Tam("sut_kabul_id")).Ondalik("kalan_litre")
                : Oku(app, "girdi_lot", c.Tam("girdi_lot_id")).Ondalik("kalan_miktar");
            // Expected remaining after deletion is current remaining plus the drawn amount; for
            // example, a tank with 20 left and 80 drawn should show 100.
            var once = cekis.Select(c => Kalan(c) + c.Ondalik("m")).ToList();
            app.Sil("uretim_partisi", lotsuz);
            Assert.Equal(0, app.Db.DegerTam("SELECT COUNT(*) FROM uretim_tuketim WHERE uretim_partisi_id = ?", lotsuz));
            Assert.Equal(once, cekis.Select(Kalan));
        });
    }

    [Fact]
    public void Mamul_lot_adedi_sevk_edilenin_altina_dusurulemez()
    {
        db.GeriAlarak(app =>
        {
            // Needs a lot that is partly shipped, so that the shipped count is between 1 and adet.
            var lot = app.Db.Satir("SELECT * FROM mamul_lot WHERE durum = 'satista' AND kalan_adet > 0 AND kalan_adet < adet ORDER BY id LIMIT 1")!;
            // The first item of the tuple is used as the shipped count.
            var (sevk, _) = Ml.MamulHareket(app, lot.Id);
            // adet below the shipped count is refused; setting it equal is allowed and leaves
            // nothing in stock.
            Assert.Throws<Hata>(() => app.Kaydet("mamul_lot", new Kayit { ["adet"] = sevk - 1 }, lot.Id));
            app.Kaydet("mamul_lot", new Kayit { ["adet"] = sevk }, lot.Id);
            var son = Oku(app, "mamul_lot", lot.Id);
            Assert.Equal(0, son.Tam("kalan_adet"));
            Assert.Equal("tukendi", son.Metin("durum"));
        });
    }

    [Fact]
    public void Parti_agirligina_kadar_paketlenince_paketlendi_olur_fazlasi_reddedilir()
    {
        db.GeriAlarak(app =>
        {
            // Picks a batch not yet packaged, from a product with cig_sutten 0, whose min_bitis is
            // empty or has passed, and which has no lots yet.
            var p = app.Db.Satir("SELECT p.* FROM uretim_partisi p JOIN urun u ON u.id = p.urun_id WHERE p.durum IN ('olgunlasiyor','hazir') " +
                "AND COALESCE(u.cig_sutten, 0) = 0 AND (p.min_bitis IS NULL OR p.min_bitis <= ?) AND NOT EXISTS (SELECT 1 FROM mamul_lot m WHERE m.parti_id = p.id) ORDER BY p.id LIMIT 1", Tr.Bugun())!;
            // hedef is the batch weight; yarim is half of it, rounded to two decimals, so the two
            // lots add up to exactly hedef.
            decimal hedef = Ml.PartiKg(p), yarim = Ml.Yuvarla(hedef / 2, 2);
            app.Kaydet("mamul_lot", new Kayit { ["parti_id"] = p.Id, ["adet"] = 1, ["net_kg"] = yarim });
            var ara = Oku(app, "uretim_partisi", p.Id);
            // Packing only half keeps the batch in its previous status.
            Assert.Equal(p.Metin("durum"), ara.Metin("durum"));
            Assert.Equal(yarim, ara.Ondalik("paketlenen_kg"));

            // A remainder of 2% more plus 1 kg is rejected; for hedef 100 and yarim 50, a 52 kg
            // lot fails.
            Assert.Throws<Hata>(() => app.Kaydet("mamul_lot", new Kayit { ["parti_id"] = p.Id, ["adet"] = 1, ["net_kg"] = (hedef - yarim) * 1.02m + 1 }));
            app.Kaydet("mamul_lot", new Kayit { ["parti_id"] = p.Id, ["adet"] = 1, ["net_kg"] = hedef - yarim });
            var son = Oku(app, "uretim_partisi", p.Id);
            Assert.Equal("paketlendi", son.Metin("durum"));
            Assert.Equal(hedef, son.Ondalik("paketlenen_kg"));
        });
    }

    [Fact]
    public void Uretici_ve_musteri_listesi_cari_bakiyeyi_ve_risk_rengini_verir()
    {
        var app = db.App;
        // Sums per (uretici_id, musteri_id) pair; Bakiye then adds up the rows that belong to one
        // side.
        var cari = app.Db.Satirlar("SELECT uretici_id, musteri_id, SUM(borc) AS b, SUM(alacak) AS a FROM cari_hareket GROUP BY uretici_id, musteri_id");
        // Producer balance is alacak minus borc, customer balance is borc minus alacak, so a
        // positive value means the business owes the producer or the customer owes the business.
        decimal Bakiye(string alan, long id) => cari.Where(c => c.Tam(alan) == id).Sum(c => alan == "uretici_id" ? c.Ondalik("a") - c.Ondalik("b") : c.Ondalik("b") - c.Ondalik("a"));

        foreach (var u in app.Liste("uretici")) Assert.Equal(Bakiye("uretici_id", u.Id), (decimal)u["bakiye"]!);
        // For the plasiyer role, the balance column is blanked on every producer row.
        db.Rolle("plasiyer", () => Assert.All(app.Liste("uretici"), u => Assert.Null(u["bakiye"])));

        db.GeriAlarak(app =>
        {
            // Takes the customer with the highest balance and sets its limit to 1, so any balance
            // above 1 must turn red.
            var borclu = app.Db.DegerTam("SELECT musteri_id FROM cari_hareket WHERE musteri_id IS NOT NULL GROUP BY musteri_id ORDER BY SUM(borc) - SUM(alacak) DESC LIMIT 1");
            app.Db.Guncelle("musteri", new Kayit { ["risk_limiti"] = 1 }, borclu);
            var liste = app.Liste("musteri");
            foreach (var m in liste)
            {
                var b = Bakiye("musteri_id", m.Id);
                Assert.Equal(b, (decimal)m["bakiye"]!);
                // Red only when a positive limit is set and the balance goes over it; otherwise no
                // colour.
                Assert.Equal(m.Ondalik("risk_limiti") > 0 && b > m.Ondalik("risk_limiti") ? "kirmizi" : null, m["_renk"]);
            }
            Assert.Equal("kirmizi", liste.Single(m => m.Id == borclu)["_renk"]);
        });
    }

    [Fact]
    public void Oda_icerigi_ve_lot_kalan_raf_omru_listede_hesaplanir()
    {
        var app = db.App;
        var partiler = app.Db.Satirlar("SELECT * FROM uretim_partisi WHERE durum IN ('olgunlasiyor','hazir')");
        var lotlar = app.Db.Satirlar("SELECT * FROM mamul_lot WHERE kalan_adet > 0");
        var odalar = app.Liste("depo_oda");
        // At least one room must hold stock, so the sum check below is not all zeros.
        Assert.Contains(odalar, o => Cevir.Ondalik(o["icerik_kg"]) > 0);
        foreach (var o in odalar)
            Assert.Equal(partiler.Where(p => p.Tam("depo_oda_id") == o.Id).Sum(p => Ml.PartiKg(p) - p.Ondalik("paketlenen_kg"))
                + lotlar.Where(l => l.Tam("depo_oda_id") == o.Id).Sum(l => l.Ondalik("kalan_kg")), Cevir.Ondalik(o["icerik_kg"]));

        var bugun = Saat.Bugun;
        var mamul = app.Liste("mamul_lot");
        // At least one lot must be past or at its expiry, so the zero clamp is exercised.
        Assert.Contains(mamul, l => (decimal?)l["kalan_raf"] == 0m);
        foreach (var l in mamul)
        {
            var omur = Oku(app, "urun", l.Tam("urun_id")).Tam("raf_omru_gun");
            // Days until skt, clamped at 0; kalan_raf is that as a percentage of shelf life, so 30
            // days of 120 gives 25.0.
            var gun = Math.Max(0, (l["skt"].Tarih()!.Value - bugun).Days);
            Assert.Equal(Ml.Yuvarla((decimal)gun / omur * 100, 1), (decimal?)l["kalan_raf"]);
        }
    }

    [Fact]
    public void Liste_satir_renkleri_kayit_durumunu_izler()
    {
        var app = db.App;
        // sinir is today plus 15 days, the near-expiry line for yellow mamul_lot rows.
        string bugun = Tr.Bugun(), sinir = Tr.TarihEkle(bugun, 15, "day");
        (string Tablo, string Kosul, string? Renk)[] kurallar =
        [
            ("uretici", "durum = 'blokeli'", "kirmizi"), ("uretici", "durum <> 'blokeli' AND antibiyotik_sayisi > 0", "sari"),
            ("uretici", "durum = 'pasif' AND antibiyotik_sayisi = 0", "gri"), ("uretici", "durum = 'aktif' AND antibiyotik_sayisi = 0", null),
            ("sut_kabul", "durum = 'ret'", "kirmizi"), ("sut_kabul", "durum = 'kapandi' AND ret_litre > 0", "sari"),
            ("sut_kabul", "durum = 'kapandi' AND ret_litre = 0", "gri"), ("sut_kabul", "durum = 'acik' AND ret_litre = 0", null),
            ("sut_hakedis", "durum = 'taslak'", "sari"), ("sut_hakedis", "durum = 'odendi'", null),
            ("girdi_lot", "durum = 'karantina'", "kirmizi"), ("girdi_lot", $"durum = 'kullanimda' AND (skt IS NULL OR skt >= '{bugun}')", null),
            ("uretim_partisi", "durum = 'uygunsuz'", "kirmizi"), ("uretim_partisi", "durum = 'olgunlasiyor' AND ABS(randiman_sapma) > 8", "sari"),
            ("uretim_partisi", "durum = 'paketlendi' AND ABS(COALESCE(randiman_sapma, 0)) <= 8", "gri"),
            ("uretim_partisi", "durum = 'olgunlasiyor' AND ABS(COALESCE(randiman_sapma, 0)) <= 8", null),
            ("mamul_lot", "durum = 'tukendi'", "gri"), ("mamul_lot", $"durum = 'satista' AND skt <= '{sinir}'", "sari"),
            ("mamul_lot", $"durum = 'satista' AND skt > '{sinir}'", null),
            ("sevkiyat", "belge_turu = 'iade'", "sari"), ("sevkiyat", "belge_turu = 'satis' AND uyarilar IS NULL", null),
            ("cari_hareket", "borc > 0", null), ("cari_hareket", "borc <= 0", "yesil"),
            ("kalite_kaydi", "uygun = 0 AND durum = 'acik'", "kirmizi"), ("kalite_kaydi", "uygun = 0 AND durum = 'kapali'", "sari"),
            ("kalite_kaydi", "uygun = 1 AND durum = 'acik' AND kayit_turu = 'musteri_sikayeti'", "sari"),
            ("kalite_kaydi", "uygun = 1 AND durum = 'kapali'", null),
        ];
        // Each table's list is loaded once and keyed by id, so every rule looks up rows without
        // calling Liste again.
        var listeler = kurallar.Select(k => k.Tablo).Distinct().ToDictionary(t => t, t => app.Liste(t).ToDictionary(s => s.Id));
        foreach (var (tablo, kosul, renk) in kurallar)
        {
            // Every row matching a condition must carry exactly that colour; null means no colour.
            var idler = app.Db.Satirlar($"SELECT id FROM {tablo} WHERE {kosul}").Select(s => s.Id).ToList();
            // A condition with no demo rows fails the test, so the rules also check demo coverage.
            Assert.True(idler.Count > 0, $"Demoda {tablo} / {kosul} yok.");
            foreach (var id in idler) Assert.True(renk == (string?)listeler[tablo][id]["_renk"], $"{tablo} #{id} ({kosul}): {renk} beklenirdi.");
        }
    }

    [Fact]
    public void Ekran_senaryolari_kayitli_sayfayi_okudugu_parametrelerle_acar()
    {
        var app = db.App;
        // The sector must expose four scenarios, each aimed at "s:" plus a registered page key.
        var senaryolar = new MandiraLotSektoru().EkranSenaryolari(app).ToList();
        Assert.Equal(4, senaryolar.Count);
        foreach (var s in senaryolar)
        {
            Assert.StartsWith("s:", s.Hedef);
            Assert.True(app.Davranis.Sayfalar.TryGetValue(s.Hedef[2..], out var ciz), s.Ad);
            // Reads the source file named after the type that declares the page's drawing method,
            // from the src folder.
            var kaynak = File.ReadAllText(Path.Combine(KaynakKlasoru(), ciz!.Method.DeclaringType!.Name + ".cs"));
            // Collects every literal key the page reads through b.Al("...").
            var okunan = Regex.Matches(kaynak, @"\bb\.Al\(""([^""]+)""").Select(m => m.Groups[1].Value).ToHashSet();
            var parametreler = SayfaBaglami.ParametreCoz(s.Parametreler);
            Assert.NotEmpty(parametreler);
            // Every parameter a scenario passes must be one that the page actually reads.
            Assert.All(parametreler.Keys, p => Assert.Contains(p, okunan));
        }
    }

    /// <summary>
    /// CallerFilePath gives this file's build-time path; two levels up plus src reaches the program
    /// sources.
    /// </summary>
    static string KaynakKlasoru([CallerFilePath] string yol = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(yol)!, "..", "..", "src"));

    [Fact]
    public void Ean13_denetim_basamagi_eklenir_yanlisi_reddedilir()
    {
        // Twelve digits get a check digit appended; a hyphen is ignored.
        Assert.Equal("4006381333931", Ml.Ean13Tamamla("400638133393"));
        Assert.Equal("4006381333931", Ml.Ean13Tamamla("4006381-333931"));
        // A wrong check digit or too few digits gives null.
        Assert.Null(Ml.Ean13Tamamla("4006381333932"));
        Assert.Null(Ml.Ean13Tamamla("40063813339"));
        // Every demo barcode must already be complete and valid, so it comes back unchanged.
        foreach (var u in db.App.Db.Satirlar("SELECT barkod FROM urun WHERE barkod IS NOT NULL"))
            Assert.Equal(u.Metin("barkod"), Ml.Ean13Tamamla(u.Metin("barkod")));
    }

    [Fact]
    public void Yarim_ay_donem_adlari_ve_onceki_donem()
    {
        // Days 1 to 15 give "/1", day 16 to month end gives "/2", a whole month gives just the
        // month, and any other range is shown as a formatted span.
        Assert.Equal("2024-02/1", Ml.DonemAdi("2024-02-01", "2024-02-15"));
        Assert.Equal("2024-02/2", Ml.DonemAdi("2024-02-16", "2024-02-29"));
        Assert.Equal("2024-02", Ml.DonemAdi("2024-02-01", "2024-02-29"));
        Assert.Equal(Tr.TarihBicim("2024-02-16") + " – " + Tr.TarihBicim("2024-02-28"), Ml.DonemAdi("2024-02-16", "2024-02-28"));
        // A day up to the 15th gives the previous month's second half, a later day gives the same
        // month's first half, and January goes back into December of the year before.
        Assert.Equal(("2024-02-16", "2024-02-29"), Ml.OncekiDonem("2024-03-10"));
        Assert.Equal(("2024-03-01", "2024-03-15"), Ml.OncekiDonem("2024-03-20"));
        Assert.Equal(("2023-12-16", "2023-12-31"), Ml.OncekiDonem("2024-01-15"));
    }

    [Fact]
    public void Sayi_virgul_ve_nokta_ile_okunur()
    {
        // Dot as thousands with comma as decimal, either sign alone as decimal, and spaces
        // dropped; empty or non-numeric text gives null.
        Assert.Equal(1234.5m, Ml.Sayi("1.234,5"));
        Assert.Equal(12.5m, Ml.Sayi("12,5"));
        Assert.Equal(12.5m, Ml.Sayi("12.5"));
        Assert.Equal(1000m, Ml.Sayi(" 1 000 "));
        Assert.Null(Ml.Sayi(""));
        Assert.Null(Ml.Sayi("on iki"));
    }

    [Fact]
    public void Alerjen_Turkce_buyuk_kucuk_harfte_kelimesiyle_vurgulanir()
    {
        // Matching follows Turkish casing (İ/i and I/ı) and highlights the whole word that starts
        // with the allergen, while the encoder runs only on the unhighlighted text.
        Assert.Equal("Pastörize inek **sütü** & tuz", Ml.AlerjenVurgula("Pastörize inek sütü & tuz", "SÜT", x => x));
        Assert.Equal("**Fındıklı** krema, **FINDIK** &amp; **SUSAM**", Ml.AlerjenVurgula("Fındıklı krema, FINDIK & SUSAM", "FINDIK; susam", WebUtility.HtmlEncode));
        Assert.Equal("**KEREVİZ** sapı, **kereviz**", Ml.AlerjenVurgula("KEREVİZ sapı, kereviz", "KEREVİZ", x => x));
        Assert.Equal("**KEREVİZ** sapı, **FINDIK**", Ml.AlerjenVurgula("KEREVİZ sapı, FINDIK", "kereviz, fındık", x => x));
        // A blank allergen list highlights nothing but still encodes the text.
        Assert.Equal("a &amp; b", Ml.AlerjenVurgula("a & b", " ", WebUtility.HtmlEncode));
    }

    [Fact]
    public void Sut_karisim_metni_paylara_cozulur()
    {
        // Type names are matched without regard to case or Turkish letters, the percent sign is
        // optional, and a comma or a dot may be the decimal mark.
        Assert.Equal(new() { ["koyun"] = 70, ["keci"] = 30 }, Ml.KarisimCoz("Koyun %70, Keçi %30"));
        Assert.Equal(new() { ["inek"] = 62.5m, ["manda"] = 37.5m }, Ml.KarisimCoz("inek 62,5 manda 37.5"));
        Assert.Equal(new() { ["inek"] = 100 }, Ml.UrunPaylari(new Kayit { ["sut_turu"] = "inek" }));
        // A mixture text that cannot be parsed gives equal shares over Ml.Turler; 25 each holds
        // only with four types.
        Assert.Equal(Ml.Turler.Keys.ToDictionary(t => t, _ => 25m), Ml.UrunPaylari(new Kayit { ["sut_turu"] = "karisik", ["sut_karisim"] = "yarı yarıya" }));
    }
}
