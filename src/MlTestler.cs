/*
 * Registers acceptance tests that exercise milk intake, producer blocking, production batches,
 * packaging rules, producer settlement and shipments through the application's own save, read and
 * delete calls. Each test receives an app, creates the records it needs with app.Kaydet, then
 * reads rows back and checks computed fields with app.Dogrula. Uretici, Rolle and Engellendi are
 * shared helpers: one seeds a producer, one runs an action under a temporary role, one reports
 * whether an action was rejected with a given message. Steps inside a test depend on each other in
 * order, because later checks read stock, counters and balances that the earlier saves changed.
 */
using System.Linq;
using CY.Veri;

namespace MandiraLot;

/// <summary>
/// Kabul ölçütleri — pozitif süt tanka giremez, antibiyotik blokajı, partide
/// stok düşümü, pastörizasyon HACCP, çiğ sütlü tulumda 60 gün, randıman/maliyet ve
/// süt parası hesaplarının matematiği. Veri yazan testler önce kendi kaydını üretir.
/// </summary>
public static class MlTestler
{
    /// <summary>
    /// Every Kaydet call in this file passes this one option value.
    /// </summary>
    static readonly KaydetSecenek Sessiz = KaydetSecenek.SessizSecenek;

    /// <summary>Her test kendi üreticisini üretir.</summary>
    private static long Uretici(Uygulama app, string ad, Kayit? ek = null)
    {
        // The defaults set stopaj_tabi and bagkur_tabi to 1; the settlement test subtracts both
        // stopaj and Bağ-Kur from the expected net for a producer made here.
        var alanlar = new Kayit { ["ad_soyad"] = ad, ["durum"] = "aktif", ["stopaj_tabi"] = 1, ["bagkur_tabi"] = 1 };
        // Entries in ek overwrite the defaults key by key; a null ek keeps them unchanged.
        if (ek != null) foreach (var k in ek) alanlar[k.Key] = k.Value;
        // A null id creates a new row, unlike the updates later in the file that pass an existing
        // id. The new id is returned for use in later saves.
        return app.Kaydet("uretici", alanlar, null, null, Sessiz);
    }

    /// <summary>
    /// Opens a session with the same user id but the given role, runs fn, and restores the previous
    /// user in finally. This way, a rejection thrown inside fn still reaches Engellendi, and the
    /// following steps run as the original user.
    /// </summary>
    private static void Rolle(Uygulama app, string rol, System.Action fn)
    {
        var onceki = app.Kimlik.Kullanici;
        // If no user is signed in, onceki is null and the temporary session gets a null id.
        app.Kimlik.OturumAc(new Kayit { ["id"] = onceki?.Id, ["rol"] = rol, ["ad"] = "Test " + rol });
        try { fn(); }
        finally { app.Kimlik.OturumAc(onceki); }
    }

    /// <summary>
    /// Returns true only when fn throws DogrulamaHatasi or Hata and the message contains parca
    /// (ordinal match). For DogrulamaHatasi, any per-field message in Hatalar also counts. An empty
    /// parca accepts any such error, and other exception types propagate. If fn succeeds, its write
    /// has already happened.
    /// </summary>
    private static bool Engellendi(System.Action fn, string parca = "")
    {
        try { fn(); }
        catch (DogrulamaHatasi h) { return parca.Length == 0
            || h.Message.Contains(parca, System.StringComparison.Ordinal)
            || h.Hatalar.Values.Any(m => m.Contains(parca, System.StringComparison.Ordinal)); }
        catch (Hata h) { return parca.Length == 0 || h.Message.Contains(parca, System.StringComparison.Ordinal); }
        // Reached only when fn completed without throwing.
        return false;
    }

    /// <summary>
    /// The null-forgiving read means a missing row fails at the first member access, not here.
    /// </summary>
    private static Kayit Satir(Uygulama app, string tablo, long id) => Ml.Satir(app, tablo, id)!;

    /// <summary>
    /// Adds six tests to d; each lambda works only with the app instance it is given.
    /// </summary>
    public static void Kaydet(Davranis d)
    {
        // Builds the expected unit price from the current cow-milk tariff and compares it with
        // what saving a delivery produced.
        d.Test("Kalite primli süt fiyatı: yağ/protein primi, soğutma primi, SHS ve bakteri cezası, kg → litre", app =>
        {
            // The test depends on a tariff valid today already existing; the assertion below stops
            // it early otherwise.
            var tarife = Ml.TarifeBul(app, "inek", Tr.Bugun());
            app.Dogrula(tarife != null, "Bugün geçerli inek sütü tarifesi bulunmalı.");
            // With sogutmali_tank set to 1 and ozel_fiyat_farki set to 0, the expected price adds
            // the cooling bonus and no producer-specific difference.
            var uid = Uretici(app, "Test Primli Üretici", new Kayit { ["sogutmali_tank"] = 1, ["ozel_fiyat_farki"] = 0 });
            // A single delivery line given in kg rather than litres. The expected price below
            // subtracts shs_ceza_1 and bakteri_ceza for these shs and bakteri values.
            var tid = app.Kaydet("sut_kabul",
                new Kayit { ["tarih"] = Tr.Bugun(), ["vardiya"] = "aksam", ["toplama"] = "koy_tanki", ["hayvan_turu"] = "inek" },
                null, new[] { new Kayit { ["uretici_id"] = uid, ["kg"] = 103, ["yag"] = 3.9m, ["protein"] = 3.3m,
                    ["asitlik_sh"] = 7.0m, ["sicaklik_c"] = 4.0m, ["antibiyotik"] = "negatif",
                    ["alkol"] = "uygun", ["shs"] = 450000, ["bakteri"] = 120000, ["kabul_durumu"] = "kabul" } }, Sessiz);
            // Index 0 is the only line just saved.
            var kalem = app.Kalemler("sut_kabul", tid)[0];
            // Expected price = baz_fiyat + 3 × yag_primi + 1 × protein_primi + sogutma_primi −
            // shs_ceza_1 − bakteri_ceza, rounded to 4 decimals. The multipliers 3 and 1 are fixed
            // for yag 3.9 and protein 3.3.
            var fiyat = Ml.Yuvarla(tarife!.Ondalik("baz_fiyat") + 3 * tarife.Ondalik("yag_primi")
                + 1 * tarife.Ondalik("protein_primi") + tarife.Ondalik("sogutma_primi")
                - tarife.Ondalik("shs_ceza_1") - tarife.Ondalik("bakteri_ceza"), 4);
            // 103 kg at density 1.030 gives 100 L; the tolerance is 0.05 L.
            app.Dogrula(System.Math.Abs(kalem.Ondalik("litre") - 100m) < 0.05m,
                $"103 kg / 1,030 = 100 L olmalı, bulunan: {kalem["litre"]}");
            // A tolerance of 0.0001 matches the 4-decimal rounding of the expected price.
            app.Dogrula(System.Math.Abs(kalem.Ondalik("birim_fiyat") - fiyat) < 0.0001m,
                $"Birim fiyat {fiyat} olmalı, bulunan: {kalem["birim_fiyat"]}");
            // Tutar is checked against 100 L × price rounded to 2 decimals, within one kuruş.
            app.Dogrula(System.Math.Abs(kalem.Ondalik("tutar") - Ml.Yuvarla(100m * fiyat, 2)) < 0.01m,
                $"Tutar = litre × birim fiyat olmalı, bulunan: {kalem["tutar"]}");
            // Tank lot no: T-YYAAGG-A-KOY-IN
            var tank = Satir(app, "sut_kabul", tid);
            // The prefix takes its date from Saat.Bugun as yyMMdd. StartsWith lets the stored
            // number carry any suffix after -IN.
            var lot = "T-" + Saat.Bugun.ToString("yyMMdd", Ml.Inv) + "-A-KOY-IN";
            app.Dogrula(tank.Metin("tank_lot_no").StartsWith(lot, System.StringComparison.Ordinal),
                $"Tank lot no biçimi T-YYAAGG-A-KOY-IN olmalı, bulunan: {tank.Metin("tank_lot_no")}");
            // Düşük yağ-proteinde prim alt sınırla sınırlanır
            var dusuk = Ml.SutFiyati(tarife!, new Kayit { ["yag"] = 2.0m, ["protein"] = 2.5m });
            // Calls SutFiyati directly with only yag and protein. For these low values, the
            // expected unit price is baz_fiyat − prim_alt_siniri, meaning the negative premium
            // stops at that floor.
            app.Dogrula(System.Math.Abs(dusuk.Birim - (tarife.Ondalik("baz_fiyat") - tarife.Ondalik("prim_alt_siniri"))) < 0.0001m,
                $"Düşük yağ/proteinde eksi prim alt sınırla sınırlanmalı, bulunan: {dusuk.Birim}");
            // Asitlik 8,6 SH → şartlı kabul
            var teslimler = app.Kalemler("sut_kabul", tid);
            // The existing line is reloaded and the new one appended, so the update sends both.
            // The new line's kabul_durumu is sent as "kabul" on purpose, to see the save change
            // it.
            teslimler.Add(new Kayit { ["uretici_id"] = uid, ["litre"] = 40, ["asitlik_sh"] = 8.6m,
                ["antibiyotik"] = "negatif", ["kabul_durumu"] = "kabul" });
            // An empty header with id tid updates the existing intake and replaces its lines with
            // the list given.
            app.Kaydet("sut_kabul", new Kayit(), tid, teslimler, Sessiz);
            // Index 1 assumes the lines come back in the order they were saved.
            var ikinci = app.Kalemler("sut_kabul", tid)[1];
            // Acidity 8.6 SH must turn the submitted "kabul" into "sartli".
            app.Dogrula(ikinci.Metin("kabul_durumu") == "sartli",
                $"Asitlik 8,6 SH olan süt şartlı kabul olmalı, bulunan: {ikinci.Metin("kabul_durumu")}");
        });

        // Checks rejection of positive milk, the block that triggers once the threshold is
        // reached, and that only a suitably privileged session can lift the block.
        d.Test("Antibiyotik pozitif süt reddedilir ve tanka girmez; eşikte üretici bloke olur, blokajı yalnız yönetici kaldırır", app =>
        {
            var uid = Uretici(app, "Test Antibiyotik Üretici");
            var temiz = Uretici(app, "Test Temiz Üretici");
            // The threshold comes from a sector setting, with 3 used when it is absent.
            var esik = app.SektorAyarTam("antibiyotik_blokaj_esigi", 3L);
            // Each pass saves a separate intake dated i days back (0, −1, −2, …). Each intake
            // holds one positive line for uid and one negative line for the clean producer.
            for (var i = 0; i < esik; i++)
            {
                var tid = app.Kaydet("sut_kabul",
                    new Kayit { ["tarih"] = Ml.TarihEkle(Tr.Bugun(), -i), ["vardiya"] = "aksam", ["toplama"] = "tanker", ["hayvan_turu"] = "inek" },
                    null, new[]
                    {
                        new Kayit { ["uretici_id"] = uid, ["litre"] = 50, ["yag"] = 3.7m, ["antibiyotik"] = "pozitif", ["kabul_durumu"] = "kabul" },
                        new Kayit { ["uretici_id"] = temiz, ["litre"] = 100, ["yag"] = 3.7m, ["antibiyotik"] = "negatif", ["kabul_durumu"] = "kabul" }
                    }, Sessiz);
                // Index 0 is the positive line for uid.
                var kalem = app.Kalemler("sut_kabul", tid)[0];
                var sut = Satir(app, "sut_kabul", tid);
                // Although the line is submitted as "kabul", the save must turn it into "ret" with
                // reason antibiyotik and an amount of 0.
                app.Dogrula(kalem.Metin("kabul_durumu") == "ret" && kalem.Metin("ret_nedeni") == "antibiyotik"
                    && kalem.Ondalik("tutar") == 0m, "Pozitif teslim reddedilmeli ve tutarı 0 olmalı.");
                // Only the clean 100 L counts toward toplam_litre, while the rejected 50 L goes to
                // ret_litre.
                app.Dogrula(System.Math.Abs(sut.Ondalik("toplam_litre") - 100m) < 0.05m
                    && System.Math.Abs(sut.Ondalik("ret_litre") - 50m) < 0.05m,
                    $"Pozitif süt tank toplamına girmemeli; bulunan kabul {sut["toplam_litre"]} / ret {sut["ret_litre"]}");
            }
            // After esik positive deliveries, the producer's durum must be blokeli and
            // antibiyotik_sayisi must equal esik.
            var blokeli = Satir(app, "uretici", uid);
            app.Dogrula(blokeli.Metin("durum") == "blokeli" && blokeli.Tam("antibiyotik_sayisi") == esik,
                $"Üretici bloke olmalı ve sayaç {esik} olmalı; bulunan {blokeli.Metin("durum")} / {blokeli["antibiyotik_sayisi"]}");
            // Blokeliden kabul yapılamaz; blokeliği yalnız yönetici kaldırabilir
            app.Dogrula(Engellendi(() => app.Kaydet("sut_kabul",
                new Kayit { ["tarih"] = Tr.Bugun(), ["vardiya"] = "sabah", ["toplama"] = "tanker", ["hayvan_turu"] = "inek" },
                null, new[] { new Kayit { ["uretici_id"] = uid, ["litre"] = 30, ["antibiyotik"] = "negatif" } }, Sessiz), "BLOKELİ"),
                "Blokeli üreticiden kabul yapılamamalı.");
            // Under role sut_kabul, setting durum back to aktif must fail with a message
            // mentioning yönetici.
            app.Dogrula(Engellendi(() => Rolle(app, "sut_kabul", () =>
                app.Kaydet("uretici", new Kayit { ["durum"] = "aktif" }, uid, null, Sessiz)), "yönetici"),
                "Süt kabul sorumlusu blokajı kaldıramamalı.");
            // The same update succeeds under the original session restored by Rolle.
            app.Kaydet("uretici", new Kayit { ["durum"] = "aktif" }, uid, null, Sessiz);
            blokeli = Satir(app, "uretici", uid);
            // Lifting the block resets the counter to 0 and fills blokaj_kaldirma.
            app.Dogrula(blokeli.Metin("durum") == "aktif" && blokeli.Tam("antibiyotik_sayisi") == 0L
                && !Cevir.Bos(blokeli["blokaj_kaldirma"]), "Yönetici blokajı kaldırabilmeli; sayaç sıfırlanmalı.");
        });

        // Runs one 600 L tank through a good batch, an over-draw and a low-temperature batch,
        // checking stock, yield, cost and HACCP results in turn.
        d.Test("Üretim partisi: tank kalanı düşer, randıman ve maliyet hesaplanır; fazla çekim reddedilir; düşük pastörizasyon partiyi uygunsuz yapar", app =>
        {
            var uid = Uretici(app, "Test Parti Üretici");
            // A 600 L tank is the stock for every draw in this test.
            var tank = app.Kaydet("sut_kabul",
                new Kayit { ["tarih"] = Tr.Bugun(), ["vardiya"] = "sabah", ["toplama"] = "koy_tanki", ["hayvan_turu"] = "inek" },
                null, new[] { new Kayit { ["uretici_id"] = uid, ["litre"] = 600, ["yag"] = 3.6m, ["protein"] = 3.2m, ["antibiyotik"] = "negatif" } }, Sessiz);
            // This row is read before any draw, so ort_birim_fiyat is the tank's price before the
            // batch.
            var tankSatir = Satir(app, "sut_kabul", tank);
            // Relies on a seeded product with kod BP17; a missing row surfaces at urun.Id.
            var urun = app.Db.Satir("SELECT * FROM `urun` WHERE `kod` = 'BP17'")!;
            // Draws 400 L from the tank, yielding 60 kg wet cheese and 300 L of PAS, pasteurized
            // at 74 °C for 20 s.
            var pid = app.Kaydet("uretim_partisi", new Kayit
            {
                ["tarih"] = Tr.Bugun(), ["urun_id"] = urun.Id, ["pastorize"] = 1, ["past_sicaklik"] = 74,
                ["past_sure_sn"] = 20, ["cikan_yas_kg"] = 60, ["pas_litre"] = 300
            }, null, new[] { new Kayit { ["kaynak"] = "sut", ["sut_kabul_id"] = tank, ["miktar"] = 400 } }, Sessiz);
            var parti = Satir(app, "uretim_partisi", pid);
            var tankSon = Satir(app, "sut_kabul", tank);
            // 600 − 400 = 200 L must remain in the tank.
            app.Dogrula(System.Math.Abs(tankSon.Ondalik("kalan_litre") - 200m) < 0.05m,
                $"Tank kalanı 200 L olmalı, bulunan: {tankSon["kalan_litre"]}");
            // 400 / 60 = 6.666… rounds to 6.67 L/kg; the tolerance is 0.011.
            app.Dogrula(System.Math.Abs(parti.Ondalik("randiman_l_kg") - Ml.Yuvarla(400m / 60m, 2)) < 0.011m,
                $"Randıman 6,67 L/kg olmalı, bulunan: {parti["randiman_l_kg"]}");
            // Percentage deviation from hedef_randiman, rounded to 1 decimal; a target of 6.00,
            // for example, would give (6.667 − 6) / 6 × 100 = 11.1.
            var sapma = Ml.Yuvarla((400m / 60m - urun.Ondalik("hedef_randiman")) / urun.Ondalik("hedef_randiman") * 100m, 1);
            app.Dogrula(System.Math.Abs(parti.Ondalik("randiman_sapma") - sapma) < 0.05m,
                $"Randıman sapması %{sapma} olmalı, bulunan: {parti["randiman_sapma"]}");
            // Milk cost is 400 L × the tank's average unit price taken before the draw.
            app.Dogrula(System.Math.Abs(parti.Ondalik("sut_maliyeti") - Ml.Yuvarla(400m * tankSatir.Ondalik("ort_birim_fiyat"), 2)) < 0.02m,
                "Süt maliyeti = litre × tank ortalama fiyatı olmalı.");
            // Total = milk cost + 400 × genel_gider_litre − 300 × pas_fiyati. With the fallback
            // values 1.4 and 0.35, that adds 560 and subtracts 105.
            var beklenen = parti.Ondalik("sut_maliyeti") + 400m * app.SektorAyarOndalik("genel_gider_litre", 1.4m)
                - 300m * app.SektorAyarOndalik("pas_fiyati", 0.35m);
            app.Dogrula(System.Math.Abs(parti.Ondalik("toplam_maliyet") - beklenen) < 0.05m,
                $"Toplam maliyet süt + genel gider − PAS geliri olmalı, bulunan: {parti["toplam_maliyet"]}");
            // A correctly pasteurized batch must land in olgunlasiyor with haccp_uygun 1.
            app.Dogrula(parti.Metin("durum") == "olgunlasiyor" && parti.Tam("haccp_uygun") == 1L,
                "Uygun pastörizasyonlu beyaz peynir partisi olgunlaşmaya alınmalı.");
            // Stoktan fazla çekim reddedilir
            app.Dogrula(Engellendi(() => app.Kaydet("uretim_partisi", new Kayit
            {
                ["tarih"] = Tr.Bugun(), ["urun_id"] = urun.Id, ["pastorize"] = 1, ["past_sicaklik"] = 74, ["past_sure_sn"] = 20
            }, null, new[] { new Kayit { ["kaynak"] = "sut", ["sut_kabul_id"] = tank, ["miktar"] = 250 } }, Sessiz), "kullanılabilir süt"),
                "Tank kalanından fazla süt çekilememeli.");
            // 65 °C pastörizasyon → HACCP uygunsuz
            var pid2 = app.Kaydet("uretim_partisi", new Kayit
            {
                ["tarih"] = Tr.Bugun(), ["urun_id"] = urun.Id, ["pastorize"] = 1, ["past_sicaklik"] = 65,
                ["past_sure_sn"] = 20, ["cikan_yas_kg"] = 15
            }, null, new[] { new Kayit { ["kaynak"] = "sut", ["sut_kabul_id"] = tank, ["miktar"] = 100 } }, Sessiz);
            // This batch draws 100 of the 200 L left, at 65 °C instead of 74 °C.
            var p2 = Satir(app, "uretim_partisi", pid2);
            // The low temperature must make the batch uygunsuz and set haccp_uygun to 0.
            app.Dogrula(p2.Metin("durum") == "uygunsuz" && p2.Tam("haccp_uygun") == 0L,
                $"65 °C pastörizasyonla parti uygunsuz olmalı, bulunan: {p2.Metin("durum")}");
            // The low temperature must also create a pastorizasyon quality record for the batch,
            // with uygun 0 and durum acik.
            var haccpKaydi = app.Db.Satir("SELECT * FROM `kalite_kaydi` WHERE `parti_id` = ? AND `kayit_turu` = 'pastorizasyon'", pid2);
            app.Dogrula(haccpKaydi != null && haccpKaydi.Tam("uygun") == 0L && haccpKaydi.Metin("durum") == "acik",
                "Uygunsuz pastörizasyon için açık HACCP kaydı oluşmalı.");
            // Uygunsuz partiden paketleme reddedilir
            app.Dogrula(Engellendi(() => app.Kaydet("mamul_lot",
                new Kayit { ["parti_id"] = pid2, ["adet"] = 1 }, null, null, Sessiz), "uygunsuz"),
                "Uygunsuz parti paketlenememeli.");
        });

        // Covers the fixed 60-day wait for raw-milk cheese and the manager-with-reason override
        // for early packaging of a pasteurized product.
        d.Test("Çiğ sütten peynir 60 gün dolmadan paketlenemez (yönetici dahil); pastörize üründe erken paketlemeyi yalnız yönetici gerekçeyle yapar", app =>
        {
            // The same producer supplies all three tanks in this test.
            var uid = Uretici(app, "Test Tulum Üreticisi");
            // bugun is captured once so every date computed later uses the same day.
            var bugun = Tr.Bugun();
            // Çiğ süt (koyun) ile tulum, pastörizasyonsuz
            var tank = app.Kaydet("sut_kabul", new Kayit { ["tarih"] = bugun, ["vardiya"] = "sabah", ["toplama"] = "koy_tanki", ["hayvan_turu"] = "koyun" },
                null, new[] { new Kayit { ["uretici_id"] = uid, ["litre"] = 70, ["yag"] = 6.8m, ["antibiyotik"] = "negatif" } }, Sessiz);
            // A 30 L goat tank, used with the 70 L sheep tank so one batch draws from two tanks.
            var keciTank = app.Kaydet("sut_kabul", new Kayit { ["tarih"] = bugun, ["vardiya"] = "sabah", ["toplama"] = "koy_tanki", ["hayvan_turu"] = "keci" },
                null, new[] { new Kayit { ["uretici_id"] = uid, ["litre"] = 30, ["yag"] = 4.0m, ["antibiyotik"] = "negatif" } }, Sessiz);
            // Relies on a seeded product with kod TUL.
            var tulum = app.Db.Satir("SELECT * FROM `urun` WHERE `kod` = 'TUL'")!;
            // pastorize is 0 and no temperature fields are given. The two draws take both tanks
            // completely, 70 + 30 = 100 L.
            var pid = app.Kaydet("uretim_partisi", new Kayit
            {
                ["tarih"] = bugun, ["urun_id"] = tulum.Id, ["pastorize"] = 0, ["cikan_yas_kg"] = 20
            }, null, new[]
            {
                new Kayit { ["kaynak"] = "sut", ["sut_kabul_id"] = tank, ["miktar"] = 70 },
                new Kayit { ["kaynak"] = "sut", ["sut_kabul_id"] = keciTank, ["miktar"] = 30 }
            }, Sessiz);
            // Batch fields are read back after the save has filled them in.
            var parti = Satir(app, "uretim_partisi", pid);
            // Çiğ süt ürününde en erken paketleme 60 gün sonra
            app.Dogrula(parti.Metin("min_bitis") == Ml.TarihEkle(bugun, Ml.CigSutGun) && parti.Metin("durum") == "olgunlasiyor",
                $"Çiğ süt tulumunda en erken paketleme 60 gün sonra olmalı, bulunan: {parti.Metin("min_bitis")}");
            // haccp_uygun must be 1 even without pasteurization.
            app.Dogrula(parti.Tam("haccp_uygun") == 1L, "Çiğ süt ürününde pastörizasyon aranmamalı.");
            // 60 gün kuralı: yönetici dahil hiç kimse dolmadan paketleyemez
            app.Dogrula(Engellendi(() => app.Kaydet("mamul_lot",
                new Kayit { ["parti_id"] = pid, ["adet"] = 5, ["kilit_gerekcesi"] = "Acil sipariş" }, null, null, Sessiz), "60 gün"),
                "Çiğ süt peyniri 60 gün dolmadan yönetici tarafından da paketlenememeli.");
            // Pastörize üründe erken paketlemeyi usta yapamaz, yönetici gerekçeyle yapar
            var inekTank = app.Kaydet("sut_kabul", new Kayit { ["tarih"] = bugun, ["vardiya"] = "aksam", ["toplama"] = "koy_tanki", ["hayvan_turu"] = "inek" },
                null, new[] { new Kayit { ["uretici_id"] = uid, ["litre"] = 130, ["yag"] = 3.6m, ["antibiyotik"] = "negatif" } }, Sessiz);
            // The same seeded BP17 product as in the batch test.
            var beyazPeynir = app.Db.Satir("SELECT * FROM `urun` WHERE `kod` = 'BP17'")!;
            // A pasteurized batch that takes the whole 130 L cow tank.
            var pid2 = app.Kaydet("uretim_partisi", new Kayit
            {
                ["tarih"] = bugun, ["urun_id"] = beyazPeynir.Id, ["pastorize"] = 1, ["past_sicaklik"] = 74,
                ["past_sure_sn"] = 20, ["cikan_yas_kg"] = 20
            }, null, new[] { new Kayit { ["kaynak"] = "sut", ["sut_kabul_id"] = inekTank, ["miktar"] = 130 } }, Sessiz);
            // Under role uretim, packaging early must fail with a message mentioning yönetici,
            // even when a reason is given.
            app.Dogrula(Engellendi(() => Rolle(app, "uretim", () =>
                app.Kaydet("mamul_lot", new Kayit { ["parti_id"] = pid2, ["adet"] = 1, ["kilit_gerekcesi"] = "Deneme" }, null, null, Sessiz)), "yönetici"),
                "Usta minimum süre dolmadan paketleyememeli.");
            // Under the original session, early packaging without kilit_gerekcesi must fail with a
            // message mentioning gerekçe.
            app.Dogrula(Engellendi(() => app.Kaydet("mamul_lot",
                new Kayit { ["parti_id"] = pid2, ["adet"] = 1 }, null, null, Sessiz), "gerekçe"),
                "Yönetici gerekçesiz erken paketleyememeli.");
            // With a reason, the original session can package one unit early.
            var lot = app.Kaydet("mamul_lot", new Kayit
            {
                ["parti_id"] = pid2, ["adet"] = 1, ["kilit_gerekcesi"] = "Fuar numunesi"
            }, null, null, Sessiz);
            // The lot row holds the derived skt and lot_no.
            var lotSatir = Satir(app, "mamul_lot", lot);
            // The batch is reread to get its parti_no.
            var partiS = Satir(app, "uretim_partisi", pid2);
            // skt = bugun + raf_omru_gun. lot_no is BP17-parti_no-ddMM, with the date taken from
            // Saat.Bugun.
            app.Dogrula(lotSatir.Metin("skt") == Ml.TarihEkle(bugun, (int)beyazPeynir.Tam("raf_omru_gun"))
                && lotSatir.Metin("lot_no") == "BP17-" + partiS.Metin("parti_no") + "-" + Saat.Bugun.ToString("ddMM", Ml.Inv),
                $"SKT = paketleme + raf ömrü, lot no = ürün kodu-parti no-GGAA olmalı; bulunan {lotSatir.Metin("skt")} / {lotSatir.Metin("lot_no")}");
        });

        // Computes and then saves a settlement for one producer, walks it through onaylandi and
        // odendi, and checks balances and line locking at each step.
        d.Test("Süt parası hakedişi: nakliye, stopaj, Bağ-Kur, yem mahsubu; onayda cariye alacak yazılır ve süt kalemleri kilitlenir", app =>
        {
            // Dilimden bağımsız: demo sütlerinin dönemde kalmamasını burada sağlıyoruz
            var bas = Ml.TarihEkle(Tr.Bugun(), 400);
            // The window starts 400 days ahead and runs 10 days, so only this test's delivery
            // falls inside it.
            var bit = Ml.TarihEkle(bas, 10);
            // The tariff covers the window with 5 days to spare on each side, at baz_fiyat 20.00
            // with no cooling bonus.
            app.Kaydet("sut_tarife", new Kayit
            {
                ["ad"] = "Test tarifesi", ["hayvan_turu"] = "inek",
                ["gecerlilik_bas"] = Ml.TarihEkle(bas, -5), ["gecerlilik_bit"] = Ml.TarihEkle(bit, 5),
                ["baz_fiyat"] = 20.00m, ["sogutma_primi"] = 0, ["aktif"] = 1
            }, null, null, Sessiz);
            // nakliye_kesintisi 0.30 per litre on 1000 L gives the 300 checked below.
            var uid = Uretici(app, "Test Hakediş Üreticisi", new Kayit
            {
                ["nakliye_kesintisi"] = 0.30m, ["sogutmali_tank"] = 0
            });
            // Delivery on bas + 2, inside the window.
            var tid = app.Kaydet("sut_kabul", new Kayit { ["tarih"] = Ml.TarihEkle(bas, 2), ["vardiya"] = "sabah", ["toplama"] = "tanker", ["hayvan_turu"] = "inek" },
                null, new[] { new Kayit { ["uretici_id"] = uid, ["litre"] = 1000, ["yag"] = 3.6m, ["protein"] = 3.2m, ["antibiyotik"] = "negatif" } }, Sessiz);
            // Yem satışı: borç
            app.Kaydet("cari_hareket", new Kayit
            {
                ["tarih"] = Tr.Bugun(), ["taraf"] = "uretici", ["uretici_id"] = uid, ["tur"] = "yem_satisi", ["miktar"] = 400, ["birim_fiyat"] = 12.5m
            }, null, null, Sessiz);
            // Fallback rates of 1 apply only if the settings are absent.
            var stopaj = app.SektorAyarOndalik("stopaj_orani", 1m);
            var bagkur = app.SektorAyarOndalik("bagkur_orani", 1m);
            // The result is keyed by producer id; the next line checks that uid is present.
            var hesaplar = Ml.HakedisHesapla(app, bas, bit, uid);
            app.Dogrula(hesaplar.ContainsKey(uid), "Hakediş hesaplanmalı.");
            // h holds the amounts computed for this producer in the window.
            var h = hesaplar[uid];
            // 20000 gross − 300 transport = 19700, then stopaj and Bağ-Kur are each taken on the
            // 20000 gross and rounded to 2. At 1% each, that is 19700 − 200 − 200 = 19300.
            var beklenenNet = 19700m - Ml.Yuvarla(20000m * stopaj / 100m, 2) - Ml.Yuvarla(20000m * bagkur / 100m, 2);
            // Gross must equal 1000 L × 20.00 = 20000.
            app.Dogrula(System.Math.Abs(h.BrutTutar - 20000m) < 0.01m && System.Math.Abs(h.NakliyeKesintisi - 300m) < 0.01m,
                $"Brüt 20.000 ve nakliye 300 olmalı; bulunan {h.BrutTutar} / {h.NakliyeKesintisi}");
            // The feed sale of 400 × 12.5 = 5000 is offset, so the net is beklenenNet − 5000
            // (14300 at 1% rates).
            app.Dogrula(System.Math.Abs(h.Mahsup - 5000m) < 0.01m && System.Math.Abs(h.Net - (beklenenNet - 5000m)) < 0.01m,
                $"Yem borcu (5.000) mahsup edilmeli; net {beklenenNet - 5000m} olmalı, bulunan {h.Net}");
            // Hakedişi oluştur, sonra onayla: cariye alacak ve kalemler kilitli
            var hid = Ml.HakedisOlustur(app, bas, bit, new[] { uid })[0];
            // Reads back the settlement just created for uid.
            var hSatir = Satir(app, "sut_hakedis", hid);
            // A new settlement starts as taslak and carries the same net.
            app.Dogrula(System.Math.Abs(hSatir.Ondalik("net_odenecek") - (beklenenNet - 5000m)) < 0.01m
                && hSatir.Metin("durum") == "taslak", "Taslak hakediş net tutarı doğru olmalı.");
            // Exactly one line of this intake must be linked to the new settlement.
            app.Dogrula(app.Db.DegerTam("SELECT COUNT(*) FROM `sut_kabul_kalem` WHERE `sut_kabul_id` = ? AND `hakedis_id` = ?", tid, hid) == 1L,
                "Süt kalemi hakedişe bağlanmalı.");
            // Onay yetkisi
            app.Dogrula(Engellendi(() => Rolle(app, "muhasebe", () =>
                app.Kaydet("sut_hakedis", new Kayit { ["durum"] = "onaylandi" }, hid, null, Sessiz)), "yönetici"),
                "Muhasebe hakedişi onaylayamamalı.");
            // Approval under the original session.
            app.Kaydet("sut_hakedis", new Kayit { ["durum"] = "onaylandi" }, hid, null, Sessiz);
            // After approval, the producer's balance equals the net owed.
            app.Dogrula(System.Math.Abs(Ml.UreticiBakiye(app, uid) - (beklenenNet - 5000m)) < 0.01m,
                $"Onaydan sonra üretici bakiyesi net ödenecek kadar alacak olmalı, bulunan: {Ml.UreticiBakiye(app, uid)}");
            // Onaylı hakedişte süt değiştirilemez
            var kalem = app.Kalemler("sut_kabul", tid)[0];
            // Changing litre on a line that is already settled must be rejected on save.
            kalem["litre"] = 900;
            app.Dogrula(Engellendi(() => app.Kaydet("sut_kabul", new Kayit(), tid, new[] { kalem }, Sessiz),
                "hakedişine girdi"), "Hakedişe girmiş süt kalemi değiştirilememeli.");
            // Ödeme: bakiye sıfırlanır
            app.Kaydet("sut_hakedis", new Kayit { ["durum"] = "odendi" }, hid, null, Sessiz);
            // After odendi, the balance must return to 0.
            app.Dogrula(System.Math.Abs(Ml.UreticiBakiye(app, uid)) < 0.01m,
                $"Ödeme sonrası üretici bakiyesi sıfır olmalı, bulunan: {Ml.UreticiBakiye(app, uid)}");
            // Ödenmişten geri dönüş yok
            app.Dogrula(Engellendi(() => app.Kaydet("sut_hakedis", new Kayit { ["durum"] = "iptal" }, hid, null, Sessiz), "Ödenmiş"),
                "Ödenmiş hakediş değiştirilememeli.");
        });

        // Sells two units from a seeded lot, then checks stock, customer balance, due date, the
        // recall and expiry blocks, and the reversal on delete.
        d.Test("Sevkiyat: stok düşer ve cariye borç yazılır; geri çağrılmış ve SKT'si geçmiş lot satılamaz; silinince stok geri gelir", app =>
        {
            // Picks the lowest-id seeded lot that is satista with at least 3 left. The lot
            // snapshot keeps the count from before the sale.
            var lot = app.Db.Satir("SELECT * FROM `mamul_lot` WHERE `durum` = 'satista' AND `kalan_adet` >= 3 ORDER BY `id` LIMIT 1")!;
            app.Dogrula(lot != null, "Demo verisinde satışta lot olmalı.");
            // A customer with 30-day terms, which the due-date check expects.
            var musteri = app.Kaydet("musteri", new Kayit
            {
                ["unvan"] = "Test Market", ["tur"] = "yerel_market", ["risk_limiti"] = 0, ["vade_gun"] = 30
            }, null, null, Sessiz);
            // bugun dates the sale and its expected due date.
            var bugun = Tr.Bugun();
            // 2 adet satış, %1 KDV
            var sid = app.Kaydet("sevkiyat", new Kayit
            {
                ["tarih"] = bugun, ["belge_turu"] = "satis", ["musteri_id"] = musteri, ["odeme_sekli"] = "acik_hesap"
            }, null, new[] { new Kayit { ["mamul_lot_id"] = lot.Id, ["adet"] = 2, ["birim_fiyat"] = 100, ["kdv_orani"] = 1 } }, Sessiz);
            // The lot is reread after the sale.
            var lotSatir = Satir(app, "mamul_lot", lot.Id);
            // The shipment header holds genel_toplam and vade_tarihi.
            var sev = Satir(app, "sevkiyat", sid);
            // The only line, which carries the computed kg.
            var kalem = app.Kalemler("sevkiyat", sid)[0];
            // For lots sold by adet the quantity is the 2 units; otherwise the line's computed kg
            // is used.
            var kg = lotSatir.Metin("satis_birimi") == "adet" ? 2m : kalem.Ondalik("kg");
            // The remaining count must drop by exactly the 2 units sold.
            app.Dogrula(lotSatir.Tam("kalan_adet") == lot.Tam("kalan_adet") - 2L,
                $"Lot kalanı 2 adet düşmeli, bulunan: {lotSatir["kalan_adet"]}");
            // Total = round(round(quantity × 100, 2) × 1.01, 2); for 2 units, 200 × 1.01 = 202.00.
            app.Dogrula(System.Math.Abs(sev.Ondalik("genel_toplam") - Ml.Yuvarla(Ml.Yuvarla(kg * 100m, 2) * 1.01m, 2)) < 0.02m,
                $"Genel toplam miktar × fiyat + %1 KDV olmalı, bulunan: {sev["genel_toplam"]}");
            // An open-account sale puts the full total on the customer's balance and sets the due
            // date to bugun + 30.
            app.Dogrula(System.Math.Abs(Ml.MusteriBakiye(app, musteri) - sev.Ondalik("genel_toplam")) < 0.01m
                && sev.Metin("vade_tarihi") == Ml.TarihEkle(bugun, 30),
                "Açık hesap satış müşteri carisine borç yazmalı ve vade hesaplanmalı.");
            // Geri çağrılmış lot satılamaz
            app.Kaydet("mamul_lot", new Kayit { ["durum"] = "geri_cagrildi" }, lot.Id, null, Sessiz);
            // While the lot is geri_cagrildi, a sale must fail with a message containing "Geri
            // çağrıldı".
            app.Dogrula(Engellendi(() => app.Kaydet("sevkiyat", new Kayit
            {
                ["tarih"] = bugun, ["belge_turu"] = "satis", ["musteri_id"] = musteri
            }, null, new[] { new Kayit { ["mamul_lot_id"] = lot.Id, ["adet"] = 1 } }, Sessiz), "Geri çağrıldı"),
                "Geri çağrılmış lot satılamamalı.");
            // The lot goes back to satista so the next attempt is rejected for its date, not for
            // the recall.
            app.Kaydet("mamul_lot", new Kayit { ["durum"] = "satista" }, lot.Id, null, Sessiz);
            // SKT'si geçmiş lot satılamaz
            app.Dogrula(Engellendi(() => app.Kaydet("sevkiyat", new Kayit
            {
                ["tarih"] = Ml.TarihEkle(lotSatir.Metin("skt"), 1), ["belge_turu"] = "satis", ["musteri_id"] = musteri
            }, null, new[] { new Kayit { ["mamul_lot_id"] = lot.Id, ["adet"] = 1 } }, Sessiz), "SKT"),
                "SKT'si geçmiş lot satılamamalı.");
            // İrsaliye ve tüm zinciri silinince stok geri gelir
            app.Sil("sevkiyat", sid);
            // After deleting the shipment, remaining stock must match the pre-sale snapshot and
            // the customer balance must be 0.
            var geri = Satir(app, "mamul_lot", lot.Id);
            app.Dogrula(geri.Tam("kalan_adet") == lot.Tam("kalan_adet")
                && System.Math.Abs(Ml.MusteriBakiye(app, musteri)) < 0.01m,
                "İrsaliye silinince stok ve cari geri dönmeli.");
        });
    }
}
