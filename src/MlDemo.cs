/*
 * Fills the database with a connected demo history for a dairy, with every date counted from
 * today. It runs in this order: settings, users and tariffs; rooms, products, input lots and
 * producers; a day-by-day loop of milk receptions and production batches; then weigh-ins, packing,
 * customers, shipments, returns, collections, settlements and quality log entries. Yukle signs in
 * as an admin for the whole run and restores the previous user afterwards. The private Ortam
 * struct holds today's date, the app, the save option and the lookup tables built early, and is
 * passed by ref to every helper. Later steps query rows that earlier steps wrote, so the sections
 * must run in this order.
 */
using System.Globalization;
using CY.Veri;
using static MandiraLot.Ml;

namespace MandiraLot;

/// <summary>Türkiye süt mandırası için gerçekçi demo verisi.</summary>
public static class MlDemo
{
    /// <summary>
    /// Used for every number turned into text here, so generated invoice, TURKVET and e-document
    /// numbers look the same whatever the machine's culture is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Turns a day offset from ortam.bugun into a date string through TarihEkle: D(-200) is 200
    /// days before today and D(12) is 12 days ahead. Later code appends " HH:mm:ss" to the result
    /// and slices the day from characters 8 and 9, so it relies on a year-month-day text layout.
    /// </summary>
    private static string D(int n, ref Ortam ortam) => TarihEkle(ortam.bugun, n);
    /// <summary>
    /// Inserts a row, because a null id is passed to Kaydet, together with optional line items. The
    /// returned long is used everywhere below as the new row's id.
    /// </summary>
    private static long Ekle(string tablo, Kayit kayit, List<Kayit>? kalem, ref Ortam ortam)
        => ortam.app.Kaydet(tablo, kayit, null, kalem, ortam.secenek);
    /// <summary>
    /// Updates the row with the given id without line items, using the same save option as every
    /// insert.
    /// </summary>
    private static void Guncelle(string tablo, Kayit kayit, long id, ref Ortam ortam)
        => ortam.app.Kaydet(tablo, kayit, id, null, ortam.secenek);

    /// <summary>
    /// Wraps the whole seeding run in an admin session and puts the caller's session back in the
    /// finally block, even when Calistir throws.
    /// </summary>
    public static void Yukle(Uygulama app)
    {
        // Captured before the switch so that the finally block can restore it, whatever it was.
        var oncekiKullanici = app.Kimlik.Kullanici;
        // Takes the lowest-id user whose role is yonetici. If there is none, an in-memory record
        // with a null id and the yonetici role is used, so seeding can still run on a database
        // without an admin.
        var kurulum = app.Db.Satir("SELECT * FROM `sistem_kullanici` WHERE `rol` = 'yonetici' ORDER BY `id` LIMIT 1")
                      ?? new Kayit { ["id"] = null, ["rol"] = "yonetici", ["ad"] = "Kurulum" };
        app.Kimlik.OturumAc(kurulum);
        try { Calistir(app); }
        finally { app.Kimlik.OturumAc(oncekiKullanici); }
    }

    /// <summary>
    /// Seeds every section in one pass. The sections share state through the local Ortam value, and
    /// each helper receives it by ref, which avoids copying the struct on every call.
    /// </summary>
    private static void Calistir(Uygulama app)
    {
        // Only these three fields are set here. The lookup tables are assigned section by section
        // below, before any helper that reads them runs.
        Ortam ortam = new() { app = app, bugun = Tr.Bugun(), secenek = KaydetSecenek.SessizSecenek };

        #region Firma ve kullanıcılar
        // Writes the company profile settings one key at a time through AyarYaz.
        foreach (var (anahtar, deger) in new (string, string)[]
        {
            ("firma_adi", "Yeşilova Süt ve Peynir Mandırası"),
            ("firma_yetkili", "Kadir Yeşilova"),
            ("firma_adres", "Tatkavaklı Mah. Mandıra Yolu No: 12, Mustafakemalpaşa / Bursa"),
            ("firma_telefon", "02245550100"),
            ("firma_eposta", "bilgi@ornekmandira.example"),
            ("firma_vergi_dairesi", "Mustafakemalpaşa"),
            ("firma_vergi_no", "9470512836"),
            ("sektor_isletme_onay_no", "TR-16-K-004517"),
        }) ortam.app.AyarYaz(anahtar, deger);

        // Users whose ids are reused later: the milk-reception user becomes teslim_alan on
        // receptions, the production user becomes usta on batches, and the quality user is the
        // default sorumlu in Olay.
        ortam.uSut = ortam.app.KullaniciOlustur("Hüseyin Aydın", "sutkabul@demo.local", "Demo1234", "sut_kabul");
        ortam.uUretim = ortam.app.KullaniciOlustur("Mehmet Karaca", "uretim@demo.local", "Demo1234", "uretim");
        ortam.uKalite = ortam.app.KullaniciOlustur("Elif Şahin", "kalite@demo.local", "Demo1234", "kalite");
        // Kept in a local because it becomes the sales rep on customers, shipments and
        // collections.
        long uPlasiyer = ortam.app.KullaniciOlustur("Murat Çelik", "plasiyer@demo.local", "Demo1234", "plasiyer");
        // The accounting user is created but its id is never needed.
        _ = ortam.app.KullaniciOlustur("Ayşe Demir", "muhasebe@demo.local", "Demo1234", "muhasebe");
        #endregion

        #region Süt fiyat tarifeleri
        // The two cow tariffs cover back-to-back windows: this one ends at day -61 and the next
        // one starts at day -60. A reception on any day from -200 to +12 therefore falls under
        // exactly one cow tariff.
        _ = Ekle("sut_tarife", new Kayit
        {
            ["ad"] = "Yaz dönemi inek sütü", ["hayvan_turu"] = "inek",
            ["gecerlilik_bas"] = D(-200, ref ortam), ["gecerlilik_bit"] = D(-61, ref ortam),
            ["baz_fiyat"] = 20.40m, ["usk_fiyati"] = 20.40m, ["sogutma_primi"] = 0.25m,
            ["aciklama"] = "Ulusal Süt Konseyi tavsiye fiyatı esas alındı.",
        }, null, ref ortam);
        _ = Ekle("sut_tarife", new Kayit
        {
            ["ad"] = "Sonbahar inek sütü (USK)", ["hayvan_turu"] = "inek",
            ["gecerlilik_bas"] = D(-60, ref ortam), ["gecerlilik_bit"] = D(12, ref ortam),
            ["baz_fiyat"] = 21.50m, ["usk_fiyati"] = 21.50m, ["sogutma_primi"] = 0.25m,
            ["aciklama"] = "Referans yağ %3,6 / protein %3,2. 0,1 puan başına yağ 0,12 TL, protein 0,15 TL.",
        }, null, ref ortam);
        // Only the sheep and goat tariffs carry reference fat and protein values and two-step SHS
        // penalty thresholds. The goat tariff has no fat or protein premium fields.
        _ = Ekle("sut_tarife", new Kayit
        {
            ["ad"] = "2026 koyun sütü", ["hayvan_turu"] = "koyun",
            ["gecerlilik_bas"] = D(-200, ref ortam), ["gecerlilik_bit"] = D(165, ref ortam),
            ["baz_fiyat"] = 31.00m, ["referans_yag"] = 6.5m, ["referans_protein"] = 5.2m,
            ["yag_primi"] = 0.15m, ["protein_primi"] = 0.15m, ["sogutma_primi"] = 0,
            ["shs_esik_1"] = 1000000, ["shs_ceza_1"] = 0.50m, ["shs_esik_2"] = 1500000, ["shs_ceza_2"] = 1.00m,
            ["bakteri_esik"] = 500000, ["bakteri_ceza"] = 0.50m,
        }, null, ref ortam);
        _ = Ekle("sut_tarife", new Kayit
        {
            ["ad"] = "2026 keçi sütü", ["hayvan_turu"] = "keci",
            ["gecerlilik_bas"] = D(-200, ref ortam), ["gecerlilik_bit"] = D(165, ref ortam),
            ["baz_fiyat"] = 26.50m, ["referans_yag"] = 3.8m, ["referans_protein"] = 3.3m,
            ["sogutma_primi"] = 0, ["shs_esik_1"] = 1500000, ["shs_ceza_1"] = 0.40m,
            ["shs_esik_2"] = 2000000, ["shs_ceza_2"] = 0.80m,
            ["bakteri_esik"] = 500000, ["bakteri_ceza"] = 0.50m,
        }, null, ref ortam);
        #endregion

        #region Depo odaları
        // Maps room codes to new ids. Production batches find their room through urunOda, and
        // packed lots always go to SD-1.
        ortam.oda = new(StringComparer.Ordinal);
        // The nested pair holds capacity in kg and the measuring interval in hours. Rooms without
        // a humidity target pass null humidity limits.
        foreach (var (kod, ad, tur, min, max, nMin, nMax, (kap, periyot)) in new[]
        {
            ("SAL-1", "Salamura odası (teneke beyaz peynir)", "salamura_odasi", 2m, 6m, (decimal?)85, (decimal?)95, (12000m, 8L)),
            ("OLG-1", "Olgunlaşma odası (tulum / kaşar)", "olgunlasma_odasi", 8m, 12m, (decimal?)80, (decimal?)90, (6000m, 8L)),
            ("SD-1", "Mamul soğuk depo", "soguk_depo", 0m, 4m, (decimal?)null, (decimal?)null, (15000m, 8L)),
            ("ARC-1", "Plasiyer aracı (frigorifik)", "arac", 0m, 6m, (decimal?)null, (decimal?)null, (1500m, 12L)),
        })
            ortam.oda[kod] = Ekle("depo_oda", new Kayit
            {
                ["kod"] = kod, ["ad"] = ad, ["tur"] = tur,
                ["arac_plaka"] = tur == "arac" ? "16 MKP 245" : null,
                ["hedef_sicaklik_min"] = min, ["hedef_sicaklik_max"] = max,
                ["hedef_nem_min"] = nMin, ["hedef_nem_max"] = nMax,
                ["kapasite_kg"] = kap, ["olcum_periyodu_saat"] = periyot,
                ["aktif"] = 1,
            }, null, ref ortam);
        #endregion

        #region Ürünler
        // Maps a product code to the product row as read back from the database, so later code can
        // read Id, hedef_fire, paket_kg, kategori and satis_birimi from it.
        ortam.urun = new(StringComparer.Ordinal);
        // Maps a product code to the room code where its batches are stored.
        ortam.urunOda = new(StringComparer.Ordinal);
        // The recete array is positional: rennet ml, culture g, calcium chloride g, then salt kg.
        // A product that uses none of them gets new decimal[4], which is all zeros.
        foreach (var (kod, ad, kat, sut, karisim, cig, amb, paket, birim, liste, randiman, fire, minGun, hedefGun, raf, tarih, sk, bil, bes, recete, barkod, odaKod) in new[]
        {
            ("BP17", "Tam yağlı beyaz peynir (17 kg teneke)", "beyaz_peynir", "inek", (string?)null, false, "teneke", 12.5m, "kg", 285m, 6.5m, 4m, 30, 60, 365, "tett", "+2 / +6 °C",
                "Pastörize inek sütü, salamura (içme suyu, tuz), peynir mayası, peynir kültürü, kalsiyum klorür",
                "Enerji 1105 kJ / 265 kcal; yağ 21 g (doymuş 14 g); karbonhidrat 1,5 g (şekerler 1,5 g); protein 17 g; tuz 3,2 g",
                new[] { 20m, 1.0m, 20m, 1.5m }, "869123450001", "SAL-1"),
            ("BP500", "Tam yağlı beyaz peynir 500 g vakum", "beyaz_peynir", "inek", (string?)null, false, "vakum", 0.5m, "adet", 155m, 6.5m, 4m, 30, 45, 180, "tett", "+2 / +6 °C",
                "Pastörize inek sütü, tuz, peynir mayası, peynir kültürü, kalsiyum klorür",
                "Enerji 1105 kJ / 265 kcal; yağ 21 g (doymuş 14 g); karbonhidrat 1,5 g (şekerler 1,5 g); protein 17 g; tuz 3,2 g",
                new[] { 20m, 1.0m, 20m, 1.5m }, "869123450002", "SAL-1"),
            ("KS500", "Taze kaşar 500 g", "kasar", "inek", (string?)null, false, "vakum", 0.5m, "adet", 215m, 9.8m, 3m, 15, 30, 240, "tett", "+2 / +6 °C",
                "Pastörize inek sütü, tuz, peynir mayası, peynir kültürü",
                "Enerji 1480 kJ / 356 kcal; yağ 27 g (doymuş 18 g); karbonhidrat 1 g; protein 26 g; tuz 2,2 g",
                new[] { 25m, 1.0m, 15m, 1.0m }, "869123450003", "OLG-1"),
            ("TUL", "Koyun-keçi tulum peyniri", "tulum", "karisik", (string?)"koyun %70 keçi %30", true, "serbest", 1.0m, "kg", 540m, 5.0m, 8m, 60, 90, 270, "tett", "+4 / +8 °C",
                "Çiğ koyun sütü, çiğ keçi sütü, tuz, peynir mayası",
                "Enerji 1550 kJ / 373 kcal; yağ 31 g (doymuş 20 g); karbonhidrat 1 g; protein 22 g; tuz 3,6 g",
                new[] { 25m, 0m, 0m, 2.0m }, "869123450004", "OLG-1"),
            ("YG3", "Tam yağlı yoğurt 3 kg kova", "yogurt", "inek", (string?)null, false, "kova", 3.0m, "adet", 205m, 1.02m, 0m, 0, 0, 21, "stt", "+2 / +4 °C",
                "Pastörize inek sütü, yoğurt kültürü",
                "Enerji 293 kJ / 70 kcal; yağ 3,5 g (doymuş 2,3 g); karbonhidrat 4,5 g (şekerler 4,5 g); protein 5 g; tuz 0,1 g",
                new[] { 0m, 2.0m, 0m, 0m }, "869123450005", "SD-1"),
            ("TY500", "Köy tereyağı 500 g", "tereyagi", "inek", (string?)null, false, "kalip", 0.5m, "adet", 260m, 22.0m, 0m, 0, 0, 90, "tett", "+2 / +4 °C",
                "Pastörize inek kreması, tuz",
                "Enerji 3060 kJ / 744 kcal; yağ 82 g (doymuş 54 g); karbonhidrat 0,6 g; protein 0,7 g; tuz 0,8 g",
                new decimal[4], "869123450006", "SD-1"),
        })
        {
            // The 12-digit barcode base goes through Ean13Tamamla before it is stored.
            long urunId = Ekle("urun", new Kayit
            {
                ["kod"] = kod, ["ad"] = ad, ["kategori"] = kat, ["sut_turu"] = sut, ["sut_karisim"] = karisim,
                ["cig_sutten"] = cig ? 1 : 0, ["ambalaj"] = amb, ["paket_kg"] = paket, ["satis_birimi"] = birim,
                ["liste_fiyati"] = liste, ["kdv_orani"] = 1, ["barkod"] = Ean13Tamamla(barkod),
                ["hedef_randiman"] = randiman, ["hedef_fire"] = fire, ["min_olgunlasma_gun"] = minGun, ["hedef_olgunlasma_gun"] = hedefGun,
                ["raf_omru_gun"] = raf, ["tarih_turu"] = tarih, ["saklama_kosulu"] = sk,
                ["alerjen"] = "SÜT", ["bilesenler"] = bil, ["beslenme"] = bes,
                ["recete_maya_ml"] = recete[0], ["recete_kultur_g"] = recete[1], ["recete_cacl2_g"] = recete[2], ["recete_tuz_kg"] = recete[3],
                ["aktif"] = 1,
            }, null, ref ortam);
            // The row is reread instead of reusing the dictionary that was inserted, so the stored
            // values and the Id are what later lookups see.
            ortam.urun[kod] = Satir(ortam.app, "urun", urunId)!;
            ortam.urunOda[kod] = odaKod;
        }
        // A second index of the same rows, keyed by id, because lots and batches refer to products
        // through urun_id.
        var urun = ortam.urun.Values.ToDictionary(u => u.Id);
        #endregion

        #region Ambalaj ve girdi lotları
        // Keys are short local codes such as "ten" or "vak". Paketle uses them to attach the
        // packaging lot to each packed lot.
        ortam.girdiLot = new(StringComparer.Ordinal);
        // ayOnce is the receipt day offset. The nested son is the expiry offset, and a null son
        // means no expiry date. Every lot is "kullanimda" except the last one, which is left in
        // "karantina".
        foreach (var (kod, ad, tur, birim, firma, lot, ayOnce, (son, alindi, fiyat, durum)) in new[]
        {
            ("maya1", "Peynir mayası (sıvı, 1/10000)", "maya", "ml", "Anadolu Maya San.", "MY-2607-031", -110, ((int?)25, 2000m, 0.72m, "kullanimda")),
            ("maya2", "Peynir mayası (sıvı, 1/10000)", "maya", "ml", "Anadolu Maya San.", "MY-2609-114", -30, ((int?)140, 6000m, 0.75m, "kullanimda")),
            ("mez", "Mezofil starter kültür (DVS)", "kultur", "g", "Kültür Biyoteknik Ltd.", "KL-2606-77", -120, ((int?)200, 500m, 9.50m, "kullanimda")),
            ("ter", "Termofil yoğurt kültürü", "kultur", "g", "Kültür Biyoteknik Ltd.", "YK-2609-12", -35, ((int?)18, 300m, 11.00m, "kullanimda")),
            ("cacl", "Kalsiyum klorür (%33)", "kalsiyum_klorur", "g", "Marmara Kimya", "CC-2605-3", -150, ((int?)400, 30000m, 0.045m, "kullanimda")),
            ("tuz", "Peynir tuzu (iyotsuz)", "tuz", "kg", "Çankırı Kaya Tuzu", "TZ-2606-21", -120, ((int?)900, 1500m, 6.50m, "kullanimda")),
            ("ten", "17 kg teneke (baskılı)", "ambalaj", "adet", "Bursa Teneke Ambalaj", "TN-2608-5", -60, ((int?)null, 400m, 98.00m, "kullanimda")),
            ("vak", "500 g vakum poşet", "ambalaj", "adet", "Polimer Ambalaj", "VP-2608-19", -60, ((int?)500, 2000m, 2.40m, "kullanimda")),
            ("kova", "3 kg yoğurt kovası", "ambalaj", "adet", "Polimer Ambalaj", "KV-2609-2", -45, ((int?)null, 600m, 14.50m, "kullanimda")),
            ("tya", "Tereyağı ambalajı 500 g", "ambalaj", "adet", "Polimer Ambalaj", "TY-2609-8", -45, ((int?)null, 400m, 3.10m, "kullanimda")),
            ("tulamb", "Tulum vakum poşeti 1 kg", "ambalaj", "adet", "Polimer Ambalaj", "VP-2607-04", -100, ((int?)600, 500m, 3.60m, "kullanimda")),
            ("kar", "Peynir mayası (toz)", "maya", "g", "İthal Gıda Dış Tic.", "RN-2610-02", -3, ((int?)300, 1000m, 1.90m, "karantina")),
        })
        {
            // The invoice number is random, so it changes on every run.
            ortam.girdiLot[kod] = Ekle("girdi_lot", new Kayit
            {
                ["girdi_adi"] = ad, ["tur"] = tur, ["birim"] = birim, ["tedarikci"] = firma, ["tedarikci_lot_no"] = lot,
                ["fatura_no"] = "FTR" + Demo.Sayi(100000, 999999).ToString(Inv),
                ["giris_tarihi"] = D(ayOnce, ref ortam), ["skt"] = son is { } s ? D(s, ref ortam) : null,
                ["miktar"] = alindi, ["birim_fiyat"] = fiyat, ["durum"] = durum,
            }, null, ref ortam);
        }
        #endregion

        #region Üreticiler
        // Producers are kept as an ordered list because SutKabul walks them in insertion order.
        ortam.ureticiler = new();
        // Maps producer names to ids. Its Count is read inside the loop before the current
        // producer is added, so it serves as the 0-based row index. Names must stay unique, or
        // Count would stop growing and the per-row arrays below would fall out of step.
        var uretici = new Dictionary<string, long>(StringComparer.Ordinal);
        // One contract-end offset per producer row, indexed by that row index. There are 14
        // entries for 14 rows.
        var sozlesmeGun = new[] { 140, 210, 18, 300, 95, 25, 180, 260, 120, 60, 200, 150, 75, 30 };
        // Rows that hold a bee certificate expiry, with ariGun giving the matching offset at the
        // same position. For example, row 3 has position 2 in this array, so its expiry is D(160).
        // Every other row gets null.
        var ariSiralar = new[] { 0, 1, 3, 6 };
        var ariGun = new[] { 90, 22, 160, 240 };
        foreach (var (ad, koy, tur, sayi, tank, nakliye, litre, (yag, prot, shs, aksam)) in new[]
        {
            ("Hasan Çelik", "Tatkavaklı", "inek", 18, 1, 0.00m, 90m, (3.75m, 3.30m, 220000m, true)),
            ("Mustafa Yıldız", "Çaltılıbük", "inek", 25, 1, 0.25m, 130m, (3.65m, 3.25m, 260000m, true)),
            ("Fatma Arslan", "Söğütalan", "inek", 9, 0, 0.00m, 48m, (3.90m, 3.35m, 310000m, false)),
            ("İbrahim Kaya", "Devecikonağı", "inek", 32, 1, 0.35m, 165m, (3.55m, 3.20m, 280000m, true)),
            ("Ali Rıza Öztürk", "Alpagut", "inek", 12, 0, 0.30m, 60m, (3.70m, 3.28m, 350000m, false)),
            ("Zeynep Koç", "Tatkavaklı", "inek", 7, 0, 0.00m, 35m, (4.05m, 3.40m, 190000m, false)),
            ("Osman Şahin", "Kurşunlu", "inek", 21, 1, 0.30m, 105m, (3.60m, 3.22m, 430000m, true)),
            ("Emine Aydın", "Çaltılıbük", "inek", 5, 0, 0.25m, 25m, (3.85m, 3.30m, 240000m, false)),
            ("Ramazan Doğan", "Söğütalan", "inek", 15, 0, 0.00m, 75m, (3.50m, 3.15m, 380000m, false)),
            ("Halil Polat", "Devecikonağı", "inek", 11, 0, 0.35m, 55m, (3.45m, 3.10m, 450000m, false)),
            ("Hüseyin Kurt", "Kocakoru", "koyun", 140, 0, 0.40m, 90m, (6.80m, 5.40m, 650000m, false)),
            ("Cemile Erdem", "Kurşunlu", "koyun", 95, 0, 0.30m, 60m, (7.00m, 5.50m, 600000m, false)),
            ("Yusuf Aksoy", "Yeniköy", "keci", 70, 0, 0.40m, 55m, (4.00m, 3.40m, 900000m, false)),
            ("Selim Güneş", "Alpagut", "inek", 0, 0, 0.00m, 0m, (3.6m, 3.2m, 300000m, false)),
        })
        {
            // Array.IndexOf returns -1 for rows that are not listed, and the null check on the
            // next statement relies on that.
            int ariSira = Array.IndexOf(ariSiralar, uretici.Count);
            // Single rows get special values by index: row 5 is exempt from Bağkur, row 3 gets a
            // 0.10 special price difference, row 4 has WhatsApp consent off, and row 13 is passive
            // with a note.
            long id = Ekle("uretici", new Kayit
            {
                ["ad_soyad"] = ad, ["tckn_vkn"] = Demo.Tckn(), ["telefon"] = Demo.Telefon(),
                ["koy_mahalle"] = koy, ["ilce"] = "Mustafakemalpaşa",
                ["hayvan_turleri"] = tur, ["hayvan_sayisi"] = sayi,
                ["turkvet_no"] = "TR160" + Demo.Sayi(1000000, 9999999).ToString(Inv),
                ["iban"] = Demo.Iban(), ["hesap_sahibi"] = ad, ["stopaj_tabi"] = 1,
                ["bagkur_tabi"] = uretici.Count == 5 ? 0 : 1,
                ["sogutmali_tank"] = tank, ["nakliye_kesintisi"] = nakliye,
                ["ozel_fiyat_farki"] = uretici.Count == 3 ? 0.10m : 0m,
                ["sozlesme_bitis"] = D(sozlesmeGun[uretici.Count], ref ortam),
                ["ari_belge_bitis"] = ariSira >= 0 ? D(ariGun[ariSira], ref ortam) : null,
                ["durum"] = uretici.Count == 13 ? "pasif" : "aktif",
                ["kvkk_onay"] = 1,
                ["whatsapp_izin"] = uretici.Count == 4 ? 0 : 1,
                ["notlar"] = uretici.Count == 13 ? "Hayvanlarını sattı; 2026 yazından beri süt vermiyor." : null,
            }, null, ref ortam);
            // Rows 1 and 3 are marked Kantar, so SutKabul records their milk by weight in kg
            // instead of litres.
            ortam.ureticiler.Add((ad, new(id, tur, litre, yag, prot, shs, aksam, uretici.Count is 1 or 3)));
            // Added last, so that uretici.Count gave the current row's index throughout the loop.
            uretici[ad] = id;
        }
        #endregion

        #region Antibiyotik pozitif günler ve parti listesi
        // Day offsets on which the named producers' morning milk tests antibiotic-positive.
        // SutKabul looks producers up here by name.
        ortam.pozitif = new Dictionary<string, int[]>(StringComparer.Ordinal)
        {
            ["Halil Polat"] = new[] { -38, -25, -12 },
            ["Ramazan Doğan"] = new[] { -33, -8 },
            ["Cemile Erdem"] = new[] { -51 },
        };

        // Filled by UretimOlustur with batch ids per product code, in the order they are created.
        // Paketle picks a batch by its position in that list.
        ortam.partiler = new Dictionary<string, List<long>>(StringComparer.Ordinal);
        #endregion

        #region Süt kabul ve üretim partileri
        // Production plan by day offset. A null Kg means use all the tank milk available that day.
        // Ek holds extra header fields, except the "_randiman" key, which UretimOlustur reads as a
        // yield factor and does not store.
        var plan = new Dictionary<int, (string Kod, decimal? Kg, Kayit? Ek)[]>
        {
            // The tulum batches fall on sheep and goat tanker days, the only days those species'
            // milk comes in.
            [-94] = [("TUL", null, null)],
            [-88] = [("TUL", null, null)],
            [-50] = [("TUL", null, null)],
            [-40] = [("BP17", null, null)],
            [-38] = [("BP17", null, null)],
            [-36] = [("BP500", null, null)],
            [-34] = [("BP17", null, null)],
            [-32] = [("KS500", null, null)],
            [-30] = [("BP17", null, null)],
            [-28] = [("YG3", 300m, null), ("BP17", null, null)],
            [-26] = [("BP17", null, new Kayit { ["_randiman"] = 1.12m })],
            [-24] = [("TY500", 500m, null), ("BP17", null, null)],
            [-22] = [("BP17", null, null)],
            [-20] = [("KS500", null, null)],
            [-18] = [("YG3", 300m, null), ("BP17", null, null)],
            [-16] = [("BP17", null, new Kayit { ["past_sicaklik"] = 68.0m, ["past_sure_sn"] = 15 })],
            [-14] = [("BP500", null, null)],
            [-12] = [("BP17", null, null)],
            [-10] = [("TY500", 500m, null), ("BP17", null, null)],
            [-8] = [("BP17", null, null)],
            [-6] = [("YG3", 300m, null), ("KS500", null, null)],
            [-4] = [("BP17", null, null)],
            [-2] = [("YG3", 300m, null), ("BP17", null, null)],
        };

        // Sheep and goat milk arrives only on these days, in two clusters, on the morning tanker.
        var tankerGunleri = new[] { -96, -94, -92, -90, -88, -52, -51, -50 };
        // Walks day by day from 96 days ago to today. Each day's milk is received before that
        // day's production, so the batches can draw on it.
        for (int d = -96; d <= 0; d++)
        {
            // Both species are received on each tanker day, each as its own reception.
            if (tankerGunleri.Contains(d))
            {
                var ekKoyun = new Kayit { ["guzergah"] = "Yayla güzergâhı", ["arac_plaka"] = "16 ADR 482" };
                // Only the sheep tank on day -51 is positive. The fields below overwrite the
                // default "negatif" tank result in SutKabul's header.
                if (d == -51)
                {
                    ekKoyun["tank_antibiyotik"] = "pozitif";
                    ekKoyun["aciklama"] = "Tank testinde antibiyotik pozitif; süt imha edildi.";
                }
                SutKabul(d, "sabah", "tanker", "koyun", ekKoyun, ref ortam);
                // The goat reception gets a fresh Kayit instead of ekKoyun, so the day -51
                // positive result stays on the sheep tank only.
                SutKabul(d, "sabah", "tanker", "keci", new Kayit { ["guzergah"] = "Yayla güzergâhı", ["arac_plaka"] = "16 ADR 482" }, ref ortam);
            }
            // Cow milk is received at the door every morning from day -40 on, and also in the
            // evening from day -12 to day -1. Today has a morning reception only.
            if (d >= -40)
            {
                SutKabul(d, "sabah", "kapi", "inek", null, ref ortam);
                if (d is >= -12 and < 0) SutKabul(d, "aksam", "kapi", "inek", null, ref ortam);
            }

            // Days without a plan entry end here, after their receptions.
            if (!plan.TryGetValue(d, out var gunluk)) continue;
            // UretimOlustur can return null when too little milk is left. In that case no batch is
            // recorded, and later batches of that product move up one position in partiler.
            foreach (var (kod, kg, ek) in gunluk) UretimOlustur(kod, d, kg, ek, ref ortam);
        }

        // Önceki günlerden açık kalan artan süt → çiğ süt satışı
        foreach (var eski in ortam.app.Db.Satirlar("SELECT * FROM `sut_kabul` WHERE `durum` = 'acik' AND `kalan_litre` > 0 AND `tarih` < ?", D(-1, ref ortam)))
            ortam.app.Kaydet("sut_kabul", new Kayit
            {
                ["cig_satis_litre"] = Yuvarla(eski.Ondalik("cig_satis_litre") + eski.Ondalik("kalan_litre"), 1),
                ["aciklama"] = "Artan süt komşu mandıraya çiğ süt olarak satıldı.",
            }, eski.Id, null, ortam.secenek);
        #endregion

        #region Olgunlaşma takibi (tartım ve salamura kontrolü)
        // Sorted by date, so the index i below is the batch's position among the ripening batches,
        // oldest first. Skipped batches still use up an index.
        var olgunlasan = ortam.app.Db.Satirlar("SELECT * FROM `uretim_partisi` WHERE `durum` = 'olgunlasiyor' ORDER BY `tarih`");
        for (int i = 0; i < olgunlasan.Count; i++)
        {
            var p = olgunlasan[i];
            // Days from the batch date to today, as GunFark counts them. Batches younger than a
            // week get no weigh-in.
            int gunGecen = GunFark(p["tarih"], ortam.bugun);
            if (gunGecen < 7) continue;
            var partiUrun = urun[p.Tam("urun_id")];
            decimal hedefFire = partiUrun.Ondalik("hedef_fire");
            // Weight loss grows from 1% by hedef_fire/90 per day and is capped at 105% of
            // hedef_fire. For hedef_fire 4, day 30 gives 1 + 30×4/90 ≈ 2.33%, and day 100 is
            // capped at 4.2%.
            decimal firePct = Math.Min(hedefFire * 1.05m, 1.0m + gunGecen * (hedefFire / 90m));
            // The third ripening batch is pushed to 130% of target loss, which is 5.2% for a 4%
            // target.
            if (i == 2)
                firePct = hedefFire * 1.3m; // pahalı fire yaratan parti
            // The weight is the fresh output reduced by the loss percentage: 200 kg at 2.33% gives
            // 195.3 kg.
            var guncelleme = new Kayit
            {
                ["son_tartim_kg"] = Yuvarla(p.Ondalik("cikan_yas_kg") * (1m - firePct / 100m), 1),
                ["son_tartim_tarihi"] = D(-1, ref ortam),
            };
            // Only white-cheese batches in brine get a brine salt reading and a brine check date.
            if (partiUrun.Metin("kategori") == "beyaz_peynir")
            {
                // The fifth ripening batch gets 9.4, below the 11.2–13.4 range drawn for the
                // others.
                guncelleme["salamura_tuz"] = i == 4
                    ? 9.4m // hedef altı tuz sapması
                    : Demo.Ondalik(11.2m, 13.4m, 1);
                // The check date falls one to nine days ago.
                guncelleme["salamura_kontrol"] = D(-(int)Demo.Sayi(1, 9), ref ortam);
            }
            Guncelle("uretim_partisi", guncelleme, p.Id, ref ortam);
        }
        #endregion

        #region Paketleme (mamul lotları)
        // Each call packs the batch at the given creation position for that product. The amount is
        // the unpacked kg times oran, so tulum packs 80% of it. Calls with no matching batch, or
        // with a batch in the wrong state, do nothing.
        Paketle("TUL", 0, -20, "tulamb", 0.8m, ref ortam);
        Paketle("YG3", 0, -28, "kova", 1.0m, ref ortam);
        Paketle("TY500", 0, -24, "tya", 1.0m, ref ortam);
        Paketle("KS500", 0, -16, "vak", 1.0m, ref ortam);
        Paketle("YG3", 1, -18, "kova", 1.0m, ref ortam);
        Paketle("TY500", 1, -10, "tya", 1.0m, ref ortam);
        Paketle("BP17", 0, -8, "ten", 1.0m, ref ortam);
        Paketle("BP17", 1, -6, "ten", 1.0m, ref ortam);
        Paketle("YG3", 2, -6, "kova", 1.0m, ref ortam);
        Paketle("BP500", 0, -4, "vak", 1.0m, ref ortam);
        Paketle("KS500", 1, -4, "vak", 1.0m, ref ortam);
        Paketle("BP17", 2, -2, "ten", 1.0m, ref ortam);
        Paketle("YG3", 3, -2, "kova", 1.0m, ref ortam);
        #endregion

        #region Müşteriler
        // Keeps id, payment method and discount per customer, in insertion order. The shipment
        // loop and the opening balances pick customers by index.
        var musteri = new List<MusteriBilgi>();
        // The nested triple holds route days, discount percent and payment method. An empty route
        // string is stored as null.
        foreach (var (unvan, tur, ilce, yetkili, minRaf, limit, vade, (gunler, isk, odeme)) in new[]
        {
            ("Bereket Market Zinciri A.Ş.", "zincir_market", "Nilüfer", "Kemal Bereket", 50m, 450000m, 45, ("pzt,per", 0m, "acik_hesap")),
            ("Özkan Şarküteri", "yerel_market", "Mustafakemalpaşa", "Hakan Özkan", 0m, 80000m, 15, ("sal,cum", 0m, "acik_hesap")),
            ("Uludağ Gıda Toptan Ltd. Şti.", "toptanci", "Osmangazi", "Serkan Uludağ", 30m, 350000m, 30, ("car", 3m, "acik_hesap")),
            ("Mudanya İskele Restoran", "restoran_otel", "Mudanya", "Gülay Tekin", 0m, 60000m, 15, ("cmt", 0m, "acik_hesap")),
            ("Kardeşler Bakkal", "yerel_market", "Karacabey", "Ahmet Kardeş", 0m, 25000m, 7, ("sal", 0m, "nakit")),
            ("Yeşil Vadi Otel", "restoran_otel", "Gemlik", "Derya Aksoy", 0m, 120000m, 30, ("per", 2m, "acik_hesap")),
            ("Gemlik Kahvaltı Evi", "perakende", "Gemlik", "Nur Yalçın", 0m, 15000m, 7, ("cum", 0m, "kart")),
            ("Yıldırım Belediyesi Sosyal Tesisleri", "kurum", "Yıldırım", "Satınalma Birimi", 0m, 0m, 60, ("", 0m, "acik_hesap")),
        })
        {
            // Individual retail customers get a TCKN and all other customers a VKN. The first six
            // customers get the sales rep. Customers 0 and 2 accept returns. The four
            // corporate-style types get e-invoicing.
            long id = Ekle("musteri", new Kayit
            {
                ["unvan"] = unvan, ["tur"] = tur,
                ["vkn_tckn"] = tur == "perakende" ? Demo.Tckn() : Demo.Vkn(),
                ["vergi_dairesi"] = ilce,
                ["e_fatura"] = tur is "zincir_market" or "toptanci" or "kurum" or "restoran_otel" ? 1 : 0,
                ["yetkili"] = yetkili, ["telefon"] = Demo.Telefon(), ["eposta"] = Demo.Eposta(yetkili),
                ["il"] = "Bursa", ["ilce"] = ilce, ["adres"] = Demo.Adres("Bursa"),
                ["plasiyer"] = musteri.Count < 6 ? uPlasiyer : null,
                ["guzergah_gunu"] = gunler.Length > 0 ? gunler : null,
                ["iskonto_yuzde"] = isk, ["vade_gun"] = vade, ["risk_limiti"] = limit,
                ["min_raf_omru"] = minRaf,
                ["iade_kabul"] = musteri.Count is 0 or 2 ? 1 : 0,
                ["aktif"] = 1,
            }, null, ref ortam);
            musteri.Add(new MusteriBilgi(id, odeme, isk));
        }

        // Açılış borçları (devir bakiyesi)
        _ = Ekle("cari_hareket", new Kayit { ["tarih"] = D(-45, ref ortam), ["taraf"] = "musteri", ["musteri_id"] = musteri[0].Id, ["tur"] = "acilis_borc", ["tutar"] = 48500, ["aciklama"] = "Devir bakiyesi" }, null, ref ortam);
        // Opening debts for customers 0 and 2, dated 45 days ago, so that the collections loop
        // finds balances to collect even before sales are counted.
        _ = Ekle("cari_hareket", new Kayit { ["tarih"] = D(-45, ref ortam), ["taraf"] = "musteri", ["musteri_id"] = musteri[2].Id, ["tur"] = "acilis_borc", ["tutar"] = 27350, ["aciklama"] = "Devir bakiyesi" }, null, ref ortam);
        #endregion

        #region Sevkiyatlar, iadeler ve tahsilatlar
        // Per product code, the range of units one shipment line draws. It is capped by the lot's
        // remaining units.
        var adetAraligi = new Dictionary<string, (int Min, int Max)>(StringComparer.Ordinal)
        {
            ["BP17"] = (2, 6), ["BP500"] = (20, 60), ["KS500"] = (15, 40),
            ["TUL"] = (4, 10), ["YG3"] = (10, 26), ["TY500"] = (8, 16),
        };

        // Twenty visits with customers rotated by i % 8, so customers 0–3 are visited three times
        // and 4–7 twice. Today appears twice.
        var ziyaretler = new[] { -27, -25, -23, -21, -19, -17, -15, -13, -12, -10, -9, -7, -6, -5, -4, -3, -2, -1, 0, 0 };
        for (int i = 0; i < ziyaretler.Length; i++)
        {
            int d = ziyaretler[i];
            var m = musteri[i % musteri.Count];
            string tarih = D(d, ref ortam);
            // Lots that are on sale, have stock, were packed by the visit date and are not expired
            // on it, earliest expiry first.
            var mevcut = ortam.app.Db.Satirlar(
                "SELECT * FROM `mamul_lot` WHERE `durum` = 'satista' AND `kalan_adet` > 0 AND `paketleme_tarihi` <= ? AND `skt` >= ? ORDER BY `skt` ASC, `id` ASC",
                tarih, tarih);
            var secilen = new List<Kayit>();
            var gorulen = new HashSet<long>();
            // Takes at most one lot per product and at most three products. Each product's first
            // lot is dropped when Demo.Olasilik(30) is true, and that product is not tried again.
            foreach (var l in mevcut)
                if (!gorulen.Contains(l.Tam("urun_id")) && secilen.Count < 3)
                {
                    gorulen.Add(l.Tam("urun_id"));
                    if (!Demo.Olasilik(30)) secilen.Add(l);
                }
            // If every candidate was dropped, the lot that expires first is shipped anyway, so a
            // visit with stock still makes a shipment.
            if (secilen.Count == 0 && mevcut.Count > 0) secilen.Add(mevcut[0]);
            if (secilen.Count == 0) continue;

            var kalemler = new List<Kayit>();
            foreach (var l in secilen)
            {
                var u = urun[l.Tam("urun_id")];
                var (min, max) = adetAraligi[u.Metin("kod")];
                // Min keeps a line from taking more units than the lot has left.
                long adet = Math.Min(l.Tam("kalan_adet"), Demo.Sayi(min, max));
                // Only products sold by kg get a weighed kg, with ±1–2.5% scatter: 3 cans × 12.5 ×
                // 1.01 gives 37.88.
                kalemler.Add(new Kayit
                {
                    ["mamul_lot_id"] = l.Id, ["adet"] = adet,
                    ["kg"] = u.Metin("satis_birimi") == "kg"
                        ? Yuvarla(adet * u.Ondalik("paket_kg") * Demo.Ondalik(0.99m, 1.025m, 3), 2)
                        : null,
                    ["iskonto"] = m.Isk,
                });
            }
            // Visits more than three days ago get a sent e-waybill numbered from 1200 + i, padded
            // to nine digits. Newer visits stay as drafts without a number.
            _ = Ekle("sevkiyat", new Kayit
            {
                ["tarih"] = tarih, ["belge_turu"] = "satis", ["musteri_id"] = m.Id, ["plasiyer"] = uPlasiyer,
                ["sofor"] = "Murat Çelik", ["arac_plaka"] = "16 MKP 245",
                ["odeme_sekli"] = m.Odeme, ["teslim_alan"] = Demo.AdSoyad(),
                ["e_irsaliye_durum"] = d < -3 ? "gonderildi" : "taslak",
                ["e_irsaliye_no"] = d < -3 ? "YSL2026" + (1200 + i).ToString("000000000", Inv) : null,
            }, kalemler, ref ortam);
        }

        // Zincir market için numune sevkiyatı
        var numuneLot = ortam.app.Db.DegerTam("SELECT `id` FROM `mamul_lot` WHERE `urun_id` = ? AND `kalan_adet` > 2 ORDER BY `id` LIMIT 1", ortam.urun["BP500"].Id);
        // DegerTam returning 0 is taken as no 500 g lot with more than two units left, and then no
        // sample is sent.
        if (numuneLot != 0L)
            _ = Ekle("sevkiyat", new Kayit { ["tarih"] = D(-1, ref ortam), ["belge_turu"] = "numune", ["musteri_id"] = musteri[0].Id, ["plasiyer"] = uPlasiyer, ["aciklama"] = "Zincir market kalite onayı için numune" }, new List<Kayit> { new() { ["mamul_lot_id"] = numuneLot, ["adet"] = 2 } }, ref ortam);

        // İadeler: SKT'si yaklaşan kovalar ve sevkiyatta hasar gören teneke
        foreach (var (kod, neden, karar, adet) in new[] { ("YG3", "skt_yakin", "imha", 2), ("BP17", "ambalaj_hasari", "stoka_geri", 1) })
        {
            // Finds the latest sales line for the product with at least the return quantity, so
            // the return never exceeds what was shipped on that line.
            var son = ortam.app.Db.Satir(
                "SELECT k.`mamul_lot_id`, s.`musteri_id` FROM `sevkiyat_kalem` k JOIN `sevkiyat` s ON s.`id` = k.`sevkiyat_id` JOIN `mamul_lot` l ON l.`id` = k.`mamul_lot_id` WHERE s.`belge_turu` = 'satis' AND l.`urun_id` = ? AND k.`adet` >= ? ORDER BY s.`tarih` DESC, k.`id` DESC LIMIT 1",
                ortam.urun[kod].Id, adet);
            // With no such sale, that return is skipped.
            if (son is not null)
            {
                // The lot row is read to take the return's unit price from it.
                var lot = Satir(ortam.app, "mamul_lot", son["mamul_lot_id"])!;
                // The return goes to the same customer, dated today. For a can, kg is 12.5 per
                // can.
                _ = Ekle("sevkiyat", new Kayit { ["tarih"] = ortam.bugun, ["belge_turu"] = "iade", ["musteri_id"] = son.Tam("musteri_id"), ["plasiyer"] = uPlasiyer, ["aciklama"] = kod == "YG3" ? "SKT'si yaklaşan kovalar raftan toplandı." : "Teneke sevkiyatta ezildi." }, new List<Kayit> { new() { ["mamul_lot_id"] = son.Tam("mamul_lot_id"), ["adet"] = adet, ["kg"] = kod == "BP17" ? 12.5m * adet : null, ["birim_fiyat"] = lot.Ondalik("liste_fiyati"), ["iade_nedeni"] = neden, ["iade_karari"] = karar } }, ref ortam);
            }
        }

        // Tahsilatlar (havale ve çek)
        for (int i = 0; i < musteri.Count; i++)
        {
            // Collections depend on the balances that MusteriBakiye computes after the sales and
            // returns above.
            var m = musteri[i];
            decimal borc = MusteriBakiye(ortam.app, m.Id);
            // Balances of 100 or less are left open.
            if (borc <= 100m) continue;
            // Customer 2 pays by cheque, due two days from today. Everyone else pays by transfer.
            bool cek = i == 2; // Uludağ'dan bir çekle
            string tahsilatTarihi = D(-(int)Demo.Sayi(0, 6), ref ortam);
            // Collects 35–75% of the balance, rounded to hundreds: 48,500 × 0.47 = 22,795, which
            // becomes 227.95, then 228, then 22,800.
            decimal tahsil = Yuvarla(borc * Demo.Ondalik(0.35m, 0.75m, 2) / 100m, 0) * 100m;
            _ = Ekle("cari_hareket", new Kayit
            {
                ["tarih"] = tahsilatTarihi, ["taraf"] = "musteri", ["musteri_id"] = m.Id, ["tur"] = "tahsilat",
                ["tutar"] = tahsil, ["odeme_yontemi"] = cek ? "cek" : "havale_eft",
                ["cek_vade"] = cek ? D(2, ref ortam) : null, ["plasiyer"] = uPlasiyer,
                ["aciklama"] = cek ? "Çek no 0045821 — Halkbank" : "Havale",
            }, null, ref ortam);
        }
        #endregion

        #region Üretici cari hareketleri (yem, avans, ilaç)
        // Feed sales give the quantity in kg (50 kg × 30 sacks = 1,500) with a unit price and no
        // tutar.
        _ = Ekle("cari_hareket", new Kayit { ["tarih"] = D(-36, ref ortam), ["taraf"] = "uretici", ["uretici_id"] = uretici["İbrahim Kaya"], ["tur"] = "yem_satisi", ["miktar"] = 50 * 30, ["birim_fiyat"] = 12.40m, ["aciklama"] = "Süt yemi 50 kg × 30 çuval" }, null, ref ortam);
        _ = Ekle("cari_hareket", new Kayit { ["tarih"] = D(-30, ref ortam), ["taraf"] = "uretici", ["uretici_id"] = uretici["Halil Polat"], ["tur"] = "yem_satisi", ["miktar"] = 50 * 16, ["birim_fiyat"] = 12.40m, ["aciklama"] = "Süt yemi 50 kg × 16 çuval" }, null, ref ortam);
        _ = Ekle("cari_hareket", new Kayit { ["tarih"] = D(-20, ref ortam), ["taraf"] = "uretici", ["uretici_id"] = uretici["Mustafa Yıldız"], ["tur"] = "yem_satisi", ["miktar"] = 50 * 20, ["birim_fiyat"] = 12.40m, ["aciklama"] = "Süt yemi 50 kg × 20 çuval" }, null, ref ortam);
        // An advance has a tutar and a payment method, but no quantity or price.
        _ = Ekle("cari_hareket", new Kayit { ["tarih"] = D(-28, ref ortam), ["taraf"] = "uretici", ["uretici_id"] = uretici["Ramazan Doğan"], ["tur"] = "avans", ["tutar"] = 5000, ["odeme_yontemi"] = "nakit", ["aciklama"] = "Bayram avansı" }, null, ref ortam);
        _ = Ekle("cari_hareket", new Kayit { ["tarih"] = D(-15, ref ortam), ["taraf"] = "uretici", ["uretici_id"] = uretici["Fatma Arslan"], ["tur"] = "ilac_malzeme", ["miktar"] = 1, ["birim_fiyat"] = 1250, ["aciklama"] = "Meme sağlığı ilacı ve sağım makinesi lastiği" }, null, ref ortam);
        #endregion

        #region Hakedişler (son 8 dönem)
        // Dönemler (önceki dönemden geriye doğru 8 adet); sonuncu dışındakiler onaylanıp ödendi, sonuncusu taslak.
        var donemler = new List<(string Bas, string Bit)>();
        // OncekiDonem gives the starting half-month period. The loop then walks back through
        // half-months: days 1–15, and day 16 to month end.
        var (donemBas, donemBit) = OncekiDonem();
        // Collects eight periods, newest first.
        for (int i = 0; i < 8; i++)
        {
            donemler.Add((donemBas, donemBit));
            // Characters from index 8 are read as the day. A period that starts on day 16 steps
            // back to days 01–15 of the same month. A period that starts on day 01 steps back to
            // day 16 through AySonu of the previous month.
            if (donemBas[8..] == "16") { donemBit = donemBas[..8] + "15"; donemBas = donemBas[..8] + "01"; }
            else { string e = OncekiAyBasi(donemBas); donemBas = e[..8] + "16"; donemBit = AySonu(e); }
        }
        // Oldest first, so the settlements are created in date order and the newest period is
        // last.
        donemler.Reverse(); // eskiden yeniye

        // Incremented before use, so the first document number is 4101.
        int mustahsilNo = 4100;
        for (int i = 0; i < donemler.Count; i++)
        {
            var (bas, bit) = donemler[i];
            // Settlements are created for every period, including the last one.
            var hakedisIds = HakedisOlustur(ortam.app, bas, bit);
            bool son = i == donemler.Count - 1;
            // The newest period keeps the settlements HakedisOlustur produced, with no approval or
            // payment.
            if (son) continue; // son dönem taslak olarak bırakılır

            foreach (long hid in hakedisIds)
            {
                // Status moves to onaylandi in its own save before the save that sets odendi.
                Guncelle("sut_hakedis", new Kayit { ["durum"] = "onaylandi" }, hid, ref ortam);
                // Paid five days after the period end. The number joins EMM, the first four
                // characters of the period end date and the nine-digit counter.
                Guncelle("sut_hakedis", new Kayit { ["durum"] = "odendi", ["odeme_tarihi"] = TarihEkle(bit, 5), ["e_mustahsil_durum"] = "duzenlendi", ["e_mustahsil_no"] = "EMM" + bit[..4] + (++mustahsilNo).ToString("000000000", Inv) }, hid, ref ortam);
                // Written straight through Db.Guncelle, not Kaydet, so the approval time is set to
                // two days after the period end at 10:00.
                ortam.app.Db.Guncelle("sut_hakedis", new Kayit { ["onay_tarihi"] = TarihEkle(bit, 2) + " 10:00:00" }, hid);
                // Moves the settlement's credit entry in the current account to the same approval
                // day.
                ortam.app.Db.Sorgu("UPDATE `cari_hareket` SET `tarih` = ? WHERE `hakedis_id` = ? AND `tur` = 'hakedis_alacak'", TarihEkle(bit, 2), hid);
            }
        }
        #endregion

        #region Soğutma günlüğü — son 6 gün + CIP/su/hasere/kalibrasyon/denetim
        // Two readings a day over the last six days, with this afternoon left out.
        for (int d = -5; d <= 0; d++)
        {
            foreach (string saat in new[] { "08:00:00", "16:00:00" })
            {
                if (d == 0 && saat == "16:00:00") continue;
                // The random ranges lie inside each room's target band (SAL-1 2–6, OLG-1 8–12,
                // SD-1 0–4). Only the two forced values below fall outside.
                foreach (var (odaKod, min, max) in new[] { ("SAL-1", 3.0m, 5.6m), ("OLG-1", 8.6m, 11.6m), ("SD-1", 1.0m, 3.8m) })
                {
                    decimal deger = Demo.Ondalik(min, max, 1);
                    string? faaliyet = null;
                    // 6.8 °C in the cold store, outside its 0–4 band, with a corrective action, so
                    // that entry is closed.
                    if (odaKod == "SD-1" && d == -2 && saat == "16:00:00") { deger = 6.8m; faaliyet = "Kapı contası değiştirildi, kompresör servisi çağrıldı; 18:30 ölçümü 3,4 °C."; }
                    // 13.4 °C in the ripening room today, outside its 8–12 band, with no action,
                    // so it stays acik.
                    if (odaKod == "OLG-1" && d == 0) deger = 13.4m;
                    Olay(new Kayit { ["tarih_saat"] = D(d, ref ortam) + " " + saat, ["kayit_turu"] = "oda_sicakligi", ["depo_oda_id"] = ortam.oda[odaKod], ["olculen_deger"] = deger, ["duzeltici_faaliyet"] = faaliyet, ["durum"] = faaliyet is null ? "acik" : "kapali" }, ref ortam);
                }
            }
        }

        // CIP ve su-klor ölçümleri
        long? phParti = ortam.partiler.TryGetValue("BP17", out var bpListe) && bpListe.Count > 3 ? bpListe[3] : null;
        // Two CIP logs, a chlorine reading and a pH reading. phParti is the fourth BP17 batch, or
        // null when fewer than four exist.
        Olay(new Kayit { ["tarih_saat"] = D(-1, ref ortam) + " 17:30:00", ["kayit_turu"] = "cip_temizlik", ["aciklama"] = "Kazan ve hat CIP: alkali %1,5 75 °C 20 dk, asit %1 65 °C 15 dk, son durulama pH 7,0.", ["durum"] = "kapali" }, ref ortam);
        Olay(new Kayit { ["tarih_saat"] = D(-3, ref ortam) + " 17:40:00", ["kayit_turu"] = "cip_temizlik", ["aciklama"] = "Tank ve pastörizatör CIP; ATP swab sonucu uygun.", ["durum"] = "kapali" }, ref ortam);
        Olay(new Kayit { ["tarih_saat"] = D(-1, ref ortam) + " 07:30:00", ["kayit_turu"] = "su_klor", ["olculen_deger"] = 0.35m, ["aciklama"] = "Proses suyu serbest klor ölçümü." }, ref ortam);
        Olay(new Kayit { ["tarih_saat"] = D(-30, ref ortam) + " 12:00:00", ["kayit_turu"] = "ph_olcum", ["parti_id"] = phParti, ["olculen_deger"] = 4.9m, ["birim"] = "pH", ["alt_limit"] = 4.6m, ["ust_limit"] = 5.4m, ["aciklama"] = "Salamura öncesi pH" }, ref ortam);
        // An empty list stands in when no BP17 batch was made, so the loop below writes nothing.
        var partiBp = ortam.partiler.GetValueOrDefault("BP17") ?? new List<long>();
        // Brine salt readings for up to three of the earliest BP17 batches. The second one reads
        // 9.2 and carries a corrective action.
        for (int i = 0; i < Math.Min(3, partiBp.Count); i++)
            Olay(new Kayit { ["tarih_saat"] = D(-2 - i, ref ortam) + " 09:00:00", ["kayit_turu"] = "salamura_tuz", ["depo_oda_id"] = ortam.oda["SAL-1"], ["parti_id"] = partiBp[i], ["olculen_deger"] = i == 1 ? 9.2m : Demo.Ondalik(11.5m, 13.2m, 1), ["duzeltici_faaliyet"] = i == 1 ? "Salamuraya tuz takviyesi yapıldı (%12,5 hedef), 24 saat sonra tekrar ölçülecek." : null, ["durum"] = "kapali" }, ref ortam);

        // Hasere kontrol, kalibrasyon, resmî denetim, geri çağırma tatbikatı
        Olay(new Kayit { ["tarih_saat"] = D(-18, ref ortam) + " 10:00:00", ["kayit_turu"] = "hasere_kontrol", ["aciklama"] = "Lisanslı firma (Bursa Hijyen Ltd.) aylık kontrol; tuzak istasyonları temiz.", ["sonraki_kontrol"] = D(12, ref ortam), ["durum"] = "kapali" }, ref ortam);
        // The calibration dates are far in the past with their next checks 5 and 65 days ahead, so
        // upcoming deadlines show up in the data.
        Olay(new Kayit { ["tarih_saat"] = D(-175, ref ortam) + " 10:00:00", ["kayit_turu"] = "kalibrasyon", ["aciklama"] = "Süt analiz cihazı (ultrasonik) kalibrasyonu, referans numunelerle.", ["sonraki_kontrol"] = D(5, ref ortam), ["durum"] = "kapali" }, ref ortam);
        Olay(new Kayit { ["tarih_saat"] = D(-300, ref ortam) + " 10:00:00", ["kayit_turu"] = "kalibrasyon", ["aciklama"] = "Kantar ve terazilerin periyodik muayenesi (Ticaret İl Müdürlüğü).", ["sonraki_kontrol"] = D(65, ref ortam), ["durum"] = "kapali" }, ref ortam);
        Olay(new Kayit { ["tarih_saat"] = D(-45, ref ortam) + " 11:00:00", ["kayit_turu"] = "resmi_denetim", ["aciklama"] = "İl Tarım ve Orman Müdürlüğü rutin resmi kontrolü; uygunsuzluk tespit edilmedi.", ["durum"] = "kapali", ["kapanis_tarihi"] = D(-45, ref ortam) }, ref ortam);
        Olay(new Kayit { ["tarih_saat"] = D(-60, ref ortam) + " 14:00:00", ["kayit_turu"] = "geri_cagirma", ["aciklama"] = "Yıllık geri çağırma tatbikatı: seçilen teneke lotunun tüm üreticileri ve müşterileri 2 saat içinde izlendi (%100).", ["toplanan_kg"] = 0, ["durum"] = "kapali", ["kapanis_tarihi"] = D(-60, ref ortam) }, ref ortam);

        // Şikayet
        var tenekeLot = ortam.app.Db.Satir("SELECT `id`, `parti_id` FROM `mamul_lot` WHERE `urun_id` = ? ORDER BY `id` LIMIT 1", ortam.urun["BP17"].Id);
        // The complaint goes on the first 500 g-can lot, 17 kg product, and its batch, from
        // customer 1, and is left acik. It is skipped when no such lot exists.
        if (tenekeLot is not null)
            Olay(new Kayit { ["tarih_saat"] = D(-2, ref ortam) + " 15:20:00", ["kayit_turu"] = "musteri_sikayeti", ["mamul_lot_id"] = tenekeLot.Id, ["parti_id"] = tenekeLot.Tam("parti_id"), ["musteri_id"] = musteri[1].Id, ["aciklama"] = "Müşteri bir tenekede hafif kabarma bildirdi; numune alındı, laboratuvar sonucu bekleniyor.", ["durum"] = "acik" }, ref ortam);
        #endregion
    }

    /// <summary>
    /// Per-producer values used by SutKabul: species, base daily litres, mean fat and protein, mean
    /// SHS, whether the producer brings evening milk, and whether the milk is weighed in kg.
    /// </summary>
    private sealed record UreticiBilgi(long Id, string Tur, decimal Litre, decimal Yag, decimal Prot, decimal Shs, bool Aksam, bool Kantar);
    /// <summary>
    /// Customer id, payment method and discount percent, copied onto shipments.
    /// </summary>
    private sealed record MusteriBilgi(long Id, string Odeme, decimal Isk);

    /// <summary>
    /// Shared seeding state. Its reference-type tables are filled in place, and the struct itself
    /// is passed by ref.
    /// </summary>
    private struct Ortam
    {
        /// <summary>
        /// Base date for D. Every offset is counted from it.
        /// </summary>
        public string bugun;
        public Uygulama app;
        /// <summary>
        /// Passed to every Kaydet call made through Ekle, Guncelle and the direct calls.
        /// </summary>
        public CY.Veri.KaydetSecenek secenek;
        /// <summary>
        /// Insertion-ordered producers with their names. The names are also used to look up
        /// pozitif.
        /// </summary>
        public List<(string Ad, UreticiBilgi Bilgi)> ureticiler;
        /// <summary>
        /// Producer name to the day offsets with a positive morning antibiotic test.
        /// </summary>
        public Dictionary<string, int[]> pozitif;
        public long uSut;
        public Dictionary<string, Kayit> urun;
        public long uUretim;
        /// <summary>
        /// Room code to room id.
        /// </summary>
        public Dictionary<string, long> oda;
        /// <summary>
        /// Product code to room code. UretimOlustur resolves it through oda.
        /// </summary>
        public Dictionary<string, string> urunOda;
        /// <summary>
        /// Product code to batch ids in creation order. Paketle and the quality logs select batches
        /// by index.
        /// </summary>
        public Dictionary<string, List<long>> partiler;
        /// <summary>
        /// Short local input code to input lot id.
        /// </summary>
        public Dictionary<string, long> girdiLot;
        public long uKalite;
    }

    /// <summary>
    /// Builds one reception with a line per eligible producer of the species and returns its id. It
    /// returns null when nobody delivered that day.
    /// </summary>
    private static long? SutKabul(int d, string vardiya, string toplama, string tur, Kayit? ek, ref Ortam ortam)
    {
        var satirlar = new List<Kayit>();
        // Rows follow the producer list order.
        foreach (var (ad, u) in ortam.ureticiler)
        {
            // Wrong species, zero base litres, or an evening shift for a producer without evening
            // milk: skipped.
            if (u.Tur != tur || u.Litre <= 0 || (vardiya == "aksam" && !u.Aksam)) continue;
            // Reads the producer's stored durum on every call, so a passive producer brings
            // nothing. Otherwise a 5% chance of no delivery.
            if (Satir(ortam.app, "uretici", u.Id)!.Metin("durum") != "aktif" || Demo.Olasilik(5)) continue; // bazı günler süt getirmez
            // Evening milk is 80% of the morning amount, with ±12% scatter: 90 × 1.0 × 1.05 gives
            // 94.5 L.
            decimal litre = Yuvarla(u.Litre * (vardiya == "aksam" ? 0.8m : 1m) * Demo.Ondalik(0.88m, 1.12m, 3), 1);
            // A weighed producer stores kg = litres × 1.03 (94.5 becomes 97.3) and a null litre.
            // Everyone else stores litres and a null kg.
            satirlar.Add(new Kayit
            {
                ["uretici_id"] = u.Id,
                ["kg"] = u.Kantar ? Yuvarla(litre * 1.03m, 1) : null,
                ["litre"] = u.Kantar ? null : litre,
                ["yag"] = Yuvarla(u.Yag + Demo.Ondalik(-0.18m, 0.18m, 2), 2),
                ["protein"] = Yuvarla(u.Prot + Demo.Ondalik(-0.1m, 0.1m, 2), 2),
                ["asitlik_sh"] = Demo.Olasilik(3) ? 8.4m : Demo.Ondalik(6.6m, 7.6m, 1), // sınır dışı örnekler
                ["sicaklik_c"] = toplama == "kapi" ? Demo.Ondalik(4.0m, 7.6m, 1) : Demo.Ondalik(3.5m, 6.5m, 1),
                ["antibiyotik"] = vardiya == "sabah" && ortam.pozitif.TryGetValue(ad, out var gunler) && gunler.Contains(d) ? "pozitif" : "negatif",
                ["alkol"] = "uygun",
                ["shs"] = d <= -5 ? (long)Yuvarla(u.Shs * Demo.Ondalik(0.8m, 1.25m, 2) / 1000m, 0) * 1000 : null,
                ["bakteri"] = d <= -5 ? Demo.Sayi(25, 135) * 1000L : null,
                ["kabul_durumu"] = "kabul",
            });
        }
        // No reception row is written when there are no lines.
        if (satirlar.Count == 0) return null;

        // Default header. Tanker days pass ek to set the route, the plate, and on day -51 a
        // positive tank test.
        var baslik = new Kayit
        {
            ["tarih"] = D(d, ref ortam), ["vardiya"] = vardiya, ["toplama"] = toplama, ["hayvan_turu"] = tur,
            ["tank_sicaklik_c"] = Demo.Ondalik(3.2m, 4.8m, 1), ["tank_antibiyotik"] = "negatif",
            ["teslim_alan"] = ortam.uSut, ["durum"] = "acik",
        };
        // Keys in ek overwrite the defaults, so tank_antibiyotik "pozitif" replaces "negatif".
        if (ek is not null) foreach (var kv in ek) baslik[kv.Key] = kv.Value;
        return Ekle("sut_kabul", baslik, satirlar, ref ortam);
    }

    /// <summary>Belirtilen ürün için üretim partisi açar; kalemleri tank ve girdi önerilerine göre ekler.</summary>
    private static long? UretimOlustur(string kod, int d, decimal? litre, Kayit? ek, ref Ortam ortam)
    {
        // Batches for the product are sized from what the tanks hold on day d.
        var u = ortam.urun[kod];
        string tarih = D(d, ref ortam);

        // Önce mevcut tanklarda yeterli miktarda süt var mı?
        var paylar = UrunPaylari(u);
        // Sum of the species shares from UrunPaylari, used to normalise each share.
        decimal talepTotal = paylar.Values.Sum();
        var tankGruplu = new Dictionary<string, decimal>(StringComparer.Ordinal);
        // Asks TankOnerisi for an effectively unlimited amount just to list every tank with
        // remaining milk, then totals kalan_litre per species.
        foreach (var t in TankOnerisi(ortam.app, u, 1000000000m, tarih).Tanklar.Values)
            tankGruplu[t.Metin("hayvan_turu")] = tankGruplu.GetValueOrDefault(t.Metin("hayvan_turu")) + t.Ondalik("kalan_litre");
        // The largest batch the scarcest species allows: with shares 70/30 and 500 L sheep and 150
        // L goat, 500/0.7 ≈ 714 and 150/0.3 = 500, so 500 L. A missing species gives 0.
        decimal anlik = decimal.MaxValue;
        foreach (var (turu, oran) in paylar)
            anlik = Math.Min(anlik, tankGruplu.GetValueOrDefault(turu) / (oran / talepTotal));
        // A planned amount is capped by what is available. Without a plan, all available milk is
        // used.
        decimal gercekLitre = litre is { } hedef ? Math.Min(hedef, anlik) : anlik;
        // Below 50 L no batch is made and nothing is added to partiler.
        if (gercekLitre < 50m) return null; // sütü tükendiyse üretim yapılamaz

        // The second call gets the actual amount and returns per-reception quantities.
        var oner = TankOnerisi(ortam.app, u, gercekLitre, tarih);
        var kalemler = new List<Kayit>();
        decimal toplamKg = 0;
        var kullanilanKabuller = new List<long>();
        foreach (var (kabulId, l) in oner.Oneri)
        {
            // Unplanned batches lose 0.4–1.4% per tank line as handling loss. Planned amounts are
            // taken exactly.
            decimal gercek = litre is null ? Yuvarla(l * Demo.Ondalik(0.986m, 0.996m, 3), 1) : l; // fire payı
            if (gercek <= 0) continue;
            kalemler.Add(new Kayit { ["kaynak"] = "sut", ["sut_kabul_id"] = kabulId, ["miktar"] = gercek });
            // toplamKg sums the milk quantities and is treated as the batch's milk weight below.
            toplamKg += gercek;
            kullanilanKabuller.Add(kabulId);
        }

        // Girdi lotları öneriye göre eklenir; kültürde ürüne uygun tür seçilir.
        foreach (var o in GirdiOnerisi(ortam.app, u, toplamKg, tarih))
        {
            long? secili = o.Secili;
            // The culture suggestion is replaced by the first lot whose name contains the type the
            // product needs and that has enough left. If none matches, the suggested lot stays.
            if (o.Tur == "kultur")
            {
                string arananTur = kod == "YG3" ? "Termofil" : "Mezofil";
                foreach (var l in o.Lotlar)
                    if (l.Metin("girdi_adi").Contains(arananTur, StringComparison.Ordinal) && l.Ondalik("kalan_miktar") >= o.Miktar)
                    { secili = l.Id; break; }
            }
            // Lines are added only with a positive lot id and a positive amount. A null Secili
            // fails the pattern check.
            if (secili is > 0 && o.Miktar > 0)
                kalemler.Add(new Kayit { ["kaynak"] = "girdi", ["girdi_lot_id"] = secili, ["miktar"] = o.Miktar });
        }

        bool cigSutten = u.Bool("cig_sutten");
        bool peynir = u.Metin("kategori") is "beyaz_peynir" or "kasar" or "tulum";
        // Yield varies by ±3.5% unless the plan fixes it through "_randiman".
        decimal randimanKatsayisi = ek?["_randiman"] is { } r2 ? CY.Veri.Cevir.Ondalik(r2) : Demo.Ondalik(0.965m, 1.045m, 3); // ustalık farkı
        // Fresh output is milk divided by the litres-per-kg target times the factor: 1,300 / (6.5
        // × 1.0) = 200.0 kg, and with 1.12 it is 1,300 / 7.28 ≈ 178.6 kg.
        decimal cikan = Yuvarla(toplamKg / (u.Ondalik("hedef_randiman") * randimanKatsayisi), 1);

        // Raw-milk products get no pasteurisation temperature or time. Cheeses get a curd cut
        // time, whey at 80% of the milk (1,300 gives 1,040) and a shelf position. BP17 gets
        // floor(kg / 12.5) moulds, so 200 kg gives 16.
        var baslik = new Kayit
        {
            ["tarih"] = tarih, ["urun_id"] = u.Id, ["usta"] = ortam.uUretim,
            ["pastorize"] = cigSutten ? 0 : 1,
            ["past_sicaklik"] = cigSutten ? null : Demo.Ondalik(72.6m, 75.4m, 1),
            ["past_sure_sn"] = cigSutten ? null : Demo.Sayi(16, 25),
            ["mayalama_saati"] = (kod == "YG3" ? "09:" : "10:") + Demo.Sec(new[] { "10", "25", "40" }),
            ["mayalama_sicaklik"] = kod == "YG3" ? Demo.Ondalik(42.5m, 44m, 1) : Demo.Ondalik(31m, 33.5m, 1),
            ["pihti_kesim"] = peynir ? "11:" + Demo.Sec(new[] { "05", "20", "35" }) : null,
            ["cikan_yas_kg"] = cikan,
            ["kalip_adedi"] = kod == "BP17" ? (long)Math.Floor(cikan / 12.5m) : null,
            ["pas_litre"] = peynir ? Yuvarla(toplamKg * 0.8m, 0) : null,
            ["depo_oda_id"] = ortam.oda.TryGetValue(ortam.urunOda[kod], out long odaId) ? odaId : null,
            ["raf_konum"] = peynir ? "Raf " + Demo.Sec(new[] { "A", "B", "C" }) + Demo.Sayi(1, 6).ToString(Inv) : null,
            ["durum"] = "uretimde",
        };
        // Plan extras override the header, as with the day -16 low pasteurisation, and "_randiman"
        // is left out.
        if (ek is not null) foreach (var kv in ek) if (kv.Key != "_randiman") baslik[kv.Key] = kv.Value;
        long pid = Ekle("uretim_partisi", baslik, kalemler, ref ortam);

        // Litre verilmeden açılan partilerde tankta kalan küçük artık (25 L ya da toplamın %5'i) sıfırlanıp tank kapatılır.
        foreach (long kid in kullanilanKabuller.Distinct())
        {
            // Each used reception is reread after the batch is saved, so its current durum and
            // kalan_litre are checked.
            var k = Satir(ortam.app, "sut_kabul", kid)!;
            // For unplanned batches, an open tank with a small leftover of at most max(25 L, 5% of
            // its total) is closed with a count of 0. An 800 L tank closes with up to 40 L left.
            if (litre is null && k.Metin("durum") == "acik" && k.Ondalik("kalan_litre") > 0m && k.Ondalik("kalan_litre") <= Math.Max(25m, 0.05m * k.Ondalik("toplam_litre")))
                ortam.app.Kaydet("sut_kabul", new Kayit { ["durum"] = "kapandi", ["kapanis_sayim_litre"] = 0 }, kid, null, ortam.secenek);
        }

        // Creates the product's list on its first batch. The batch id is appended, so positions
        // follow creation order.
        if (!ortam.partiler.TryGetValue(kod, out var liste)) ortam.partiler[kod] = liste = new List<long>();
        liste.Add(pid);
        return pid;
    }

    /// <summary>Partiyi sıra numarasına göre (0..) paketler; istenirse paketlenecek kg'nin bir kısmı.</summary>
    private static long? Paketle(string kod, int sira, int d, string amb, decimal oran, ref Ortam ortam)
    {
        // A missing product list or an index beyond its end gives no batch.
        long? pid = ortam.partiler.TryGetValue(kod, out var l) && sira < l.Count ? l[sira] : null;
        var p = pid is not null ? Satir(ortam.app, "uretim_partisi", pid) : null;
        // Only batches in olgunlasiyor or hazir are packed. Any other state, or a missing row,
        // returns null.
        if (p is null || p.Metin("durum") is not ("olgunlasiyor" or "hazir")) return null;
        var ur = ortam.urun[kod];
        // Whole packs from the unpacked kg times oran: 212.4 kg of a 12.5 kg can gives
        // floor(16.99) = 16.
        long adet = (long)Math.Floor((PartiKg(p) - p.Ondalik("paketlenen_kg")) * oran / ur.Ondalik("paket_kg"));
        // No lot is written when not even one pack fits.
        if (adet < 1) return null;
        // Packed lots go to SD-1 and are linked to the packaging lot when the key is known.
        return Ekle("mamul_lot", new Kayit
        {
            ["parti_id"] = pid,
            ["paketleme_tarihi"] = D(d, ref ortam),
            ["adet"] = adet,
            ["net_kg"] = Yuvarla(adet * ur.Ondalik("paket_kg"), 2),
            ["depo_oda_id"] = ortam.oda["SD-1"],
            ["ambalaj_lot_id"] = ortam.girdiLot.TryGetValue(amb, out var gid) ? gid : null,
        }, null, ref ortam);
    }

    private static long Olay(Kayit kayit, ref Ortam ortam)
    {
        // When sorumlu reads null, the quality user is set before the insert, so every caller can
        // leave it out.
        kayit["sorumlu"] ??= ortam.uKalite;
        return Ekle("kalite_kaydi", kayit, null, ref ortam);
    }
}
