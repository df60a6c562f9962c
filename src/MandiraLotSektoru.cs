/*
 * Sets up the dairy lot-chain sector for the host framework. It supplies branding and entry-screen
 * text. In Davranislar it registers hooks on the Davranis registry for each table:
 * before/after-save, before/after-delete, virtual columns, list filters, detail panels and row
 * colours. Nearly every hook passes the record straight to a static Ml or MlArayuz method.
 * EkranSenaryolari reads the database lazily to build sample screen states for the custom pages.
 */
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace MandiraLot;

// Mandıra ve peynir imalathanesi sektörü: süt kabulünden markete ileri/geri lot zinciri.
public sealed class MandiraLotSektoru : ArayuzSektoru
{
    /// <summary>
    /// Each GirisMaddeleri entry pairs a short key before the pipe with its display text, so a pipe
    /// must not appear inside the text part.
    /// </summary>
    public override Marka Marka { get; } = new()
    {
        Ad = "MandıraLot", AsciiAd = "MandiraLot", UrunKodu = "ML",
        Sektor = "Küçük ve Orta Ölçekli Mandıralar (Peynir, Yoğurt, Tereyağı İmalathaneleri)",
        Slogan = "Süt kabulünden markete tek lot zinciri",
        Renk = "#1d5f8a", Ikon = "sut", Surum = "1.0.0",
        GirisMaddeleri = ["sut|Süt kabulünde analiz, antibiyotik kilidi ve otomatik tank lotu",
            "hesap|Kalite primli süt fiyatı ve stopaj, Bağ-Kur, yem mahsuplu hakediş",
            "fabrika|Üretim partisinde FEFO tank dağıtımı, randıman ve maliyet",
            "saat|Olgunlaşma ve salamura takibi, çiğ süt peynirinde 60 gün kilidi",
            "hedef|Geri ve ileri lot izleme, TGK etiketi ve geri çağırma listesi"],
    };

    public override string SektorSatiri => "Mandıra ve Peynir İmalathanesi Programı";
    public override string GirisBasligi => "Süt kabulünden markete tek lot zinciri.";
    public override string FirmaEtiketi => "Mandıra";
    public override string FirmaOrnegi => "Örn. Yeşilova Süt ve Peynir Mandırası";
    public override string DemoFirmaAdi => "Yeşilova Süt ve Peynir Mandırası";

    /// <summary>
    /// Shared list filter for musteri, sevkiyat and cari_hareket. When Ml.Rol returns "plasiyer" it
    /// yields a condition matching the plasiyer column against ":kullanici"; for any other role it
    /// returns null.
    /// </summary>
    private static Kosul? PlasiyerKosul(Uygulama app)
        => Ml.Rol(app) == "plasiyer" ? new Kosul { ["plasiyer"] = ":kullanici" } : null;

    public override void Davranislar(Davranis d)
    {
        // ===== Üretici: bakiye ve davranışlar =====
        d.Sanal("uretici", "bakiye", (k, app) => Ml.Yetkili(app, "muhasebe", "sut_kabul") ? Ml.UreticiBakiye(app, k.Id) : null);
        d.KaydetOnce("uretici", (u, eski, app, _) => Ml.UreticiOnce(u, eski, app));
        d.DetayEk("uretici", MlArayuz.UreticiDetay);
        // Checks run in order, so a blocked producer with two antibiotic findings shows red, not
        // yellow; yellow only wins over the passive grey.
        d.SatirRengi("uretici", (k, _) => k.Metin("durum") == "blokeli" ? "kirmizi"
            : k.Tam("antibiyotik_sayisi") > 0 ? "sari" : k.Metin("durum") == "pasif" ? "gri" : null);

        // ===== Süt kabulü =====
        d.KaydetOnce("sut_kabul", (k, eski, app, kalemler) => Ml.KabulOnce(k, eski, app, kalemler));
        d.KaydetSonra("sut_kabul", (k, eski, app, kalemler) => Ml.KabulSonra(k, eski, app, kalemler));
        d.SilOnce("sut_kabul", (k, app) => Ml.KabulSilOnce(k, app));
        d.DetayEk("sut_kabul", MlArayuz.TankDetay);
        // Row action 0 is offered only while the tank is still open.
        d.IslemKosulu("sut_kabul", 0, (k, _) => k.Metin("durum") == "acik");
        // A fully rejected intake is red. An intake with some rejected litres is yellow even when
        // closed, because that test comes before the closed-grey check.
        d.SatirRengi("sut_kabul", (k, _) => k.Metin("durum") == "ret" ? "kirmizi"
            : k.Ondalik("ret_litre") > 0 ? "sari" : k.Metin("durum") == "kapandi" ? "gri" : null);

        // ===== Süt hakedişi =====
        d.KaydetOnce("sut_hakedis", (h, eski, app, kalemler) => Ml.HakedisOnce(h, eski, app));
        d.KaydetSonra("sut_hakedis", (h, eski, app, kalemler) => Ml.HakedisSonra(h, eski, app));
        d.SilOnce("sut_hakedis", (h, app) => Ml.HakedisSilOnce(h, app));
        d.SatirRengi("sut_hakedis", (k, _) => k.Metin("durum") == "iptal" ? "gri" : k.Metin("durum") == "taslak" ? "sari" : null);

        // ===== Ham lot =====
        d.KaydetOnce("girdi_lot", (g, eski, app, kalemler) => Ml.GirdiOnce(g, eski, app));
        d.SilOnce("girdi_lot", (g, app) => Ml.GirdiSilOnce(g, app));
        // Quarantined or destroyed lots are red first and depleted lots grey. Only then is a
        // non-empty expiry compared as ordinal text with today, and an earlier value turns the row
        // red.
        d.SatirRengi("girdi_lot", (k, app) => k.Metin("durum") is "karantina" or "imha" ? "kirmizi"
            : k.Metin("durum") == "tukendi" ? "gri"
            : !Cevir.Bos(k["skt"]) && string.CompareOrdinal(k.Metin("skt"), Tr.Bugun()) < 0 ? "kirmizi" : null);

        // ===== Üretim partisi =====
        d.KaydetOnce("uretim_partisi", (p, eski, app, kalemler) => Ml.PartiOnce(p, eski, app, kalemler));
        d.KaydetSonra("uretim_partisi", (p, eski, app, _) => Ml.PartiSonra(p, eski, app));
        d.SilOnce("uretim_partisi", (p, app) => Ml.PartiSilOnce(p, app));
        d.DetayEk("uretim_partisi", MlArayuz.PartiDetay);
        // The null test keeps parties with no recorded yield deviation uncoloured; a deviation of
        // -9.5 has magnitude above 8 and shows yellow.
        d.SatirRengi("uretim_partisi", (k, _) => k.Metin("durum") is "uygunsuz" or "imha" ? "kirmizi"
            : k["randiman_sapma"] != null && Math.Abs(k.Ondalik("randiman_sapma")) > 8 ? "sari"
            : k.Metin("durum") == "paketlendi" ? "gri" : null);

        // ===== Depo/oda ve mamul lot =====
        d.Sanal("depo_oda", "icerik_kg", (k, app) => app.Db.DegerOndalik(
            "SELECT COALESCE(SUM(CASE WHEN `son_tartim_kg` > 0 THEN `son_tartim_kg` ELSE `cikan_yas_kg` END - `paketlenen_kg`),0) FROM `uretim_partisi` WHERE `depo_oda_id` = ? AND `durum` IN ('olgunlasiyor','hazir')", k.Id)
            + app.Db.DegerOndalik("SELECT COALESCE(SUM(`kalan_kg`),0) FROM `mamul_lot` WHERE `depo_oda_id` = ? AND `kalan_adet` > 0", k.Id));
        d.Sanal("mamul_lot", "kalan_raf", (k, app) => Ml.RafOmruYuzde(app, k));
        d.FormOnce("mamul_lot", (k, app, id) => Ml.MamulFormOnce(k, app, id));
        d.KaydetOnce("mamul_lot", (m, eski, app, kalemler) => Ml.MamulOnce(m, eski, app));
        d.KaydetSonra("mamul_lot", (m, eski, app, kalemler) => Ml.MamulSonra(m, eski, app));
        d.SilOnce("mamul_lot", (m, app) => Ml.MamulSilOnce(m, app));
        d.SilSonra("mamul_lot", (m, app) => Ml.MamulSilSonra(m, app));
        d.DetayEk("mamul_lot", MlArayuz.MamulDetay);
        // The comparison uses <=, so a lot expiring exactly 15 days from today is already yellow;
        // expired-looking lots are not red here, only recalled or destroyed ones.
        d.SatirRengi("mamul_lot", (k, app) => k.Metin("durum") is "geri_cagrildi" or "imha" ? "kirmizi"
            : k.Metin("durum") == "tukendi" ? "gri"
            : !Cevir.Bos(k["skt"]) && string.CompareOrdinal(k.Metin("skt"), Tr.TarihEkle(Tr.Bugun(), 15, "day")) <= 0 ? "sari" : null);

        // ===== Müşteri ve sevkiyat =====
        d.Sanal("musteri", "bakiye", (k, app) => Ml.MusteriBakiye(app, k.Id));
        d.ListeKosul("musteri", PlasiyerKosul);
        d.DetayEk("musteri", MlArayuz.MusteriDetay);
        // A zero risk limit disables the check, so only customers with a positive limit and a
        // larger balance turn red.
        d.SatirRengi("musteri", (k, _) => k.Ondalik("risk_limiti") > 0
            && k.Ondalik("bakiye") > k.Ondalik("risk_limiti") ? "kirmizi" : null);
        d.ListeKosul("sevkiyat", PlasiyerKosul);
        d.KaydetOnce("sevkiyat", (s, eski, app, kalemler) => Ml.SevkOnce(s, eski, app, kalemler));
        d.KaydetSonra("sevkiyat", (s, eski, app, kalemler) => Ml.SevkSonra(s, eski, app));
        d.SilOnce("sevkiyat", (k, app) => Ml.SevkSilOnce(k, app));
        d.SatirRengi("sevkiyat", (k, _) => k.Metin("belge_turu") == "iade" ? "sari"
            : k.Metin("belge_turu") == "imha" ? "kirmizi" : !Cevir.Bos(k["uyarilar"]) ? "sari" : null);
        d.ListeKosul("cari_hareket", PlasiyerKosul);
        d.KaydetOnce("cari_hareket", (h, eski, app, kalemler) => Ml.CariOnce(h, eski, app));
        d.SilOnce("cari_hareket", (h, app) => Ml.CariSilOnce(h, app));
        // Rows carrying a positive debit stay uncoloured; every other movement, including
        // zero-debit ones, is green.
        d.SatirRengi("cari_hareket", (k, _) => k.Ondalik("borc") > 0 ? null : "yesil");

        // ===== Kalite kaydı =====
        d.KaydetOnce("kalite_kaydi", (k, eski, app, kalemler) => Ml.KaliteOnce(k, eski, app));
        // An open nonconforming record is red. A closed nonconforming record, or an open complaint
        // or recall record, is yellow.
        d.SatirRengi("kalite_kaydi", (k, _) => k.Tam("uygun") == 0 && k.Metin("durum") == "acik" ? "kirmizi"
            : k.Tam("uygun") == 0 || (k.Metin("durum") == "acik" && k.Metin("kayit_turu") is "musteri_sikayeti" or "geri_cagirma") ? "sari" : null);

        // ===== Operasyon panoları =====
        d.PanoOzel(5, MlArayuz.PanoSut);
        d.PanoOzel(6, MlArayuz.PanoOlgunlasma);

        // ===== Raporlar =====
        d.Rapor("uretici-karne", MlRaporlar.Karne);
        d.Rapor("sut-dengesi", MlRaporlar.Denge);
        d.Rapor("skt-yaslandirma", MlRaporlar.Skt);

        // ===== Belgeler =====
        d.BelgeKosulu("hakedis-pusulasi", (k, _) => k.Metin("durum") != "iptal");
        d.BelgeYaz("sut-alim-fisleri", MlBelgeler.SutAlimFisleri);
        d.BelgeYaz("hakedis-pusulasi", MlBelgeler.HakedisPusulasi);
        d.BelgeYaz("urun-etiketi", MlBelgeler.UrunEtiketi);

        // ===== Özel sayfalar =====
        d.Sayfa("hizli-sut-kabul", HizliSutKabulSayfasi.Ciz);
        d.Sayfa("parti-sihirbazi", PartiSihirbaziSayfasi.Ciz);
        d.Sayfa("olgunlasma", OlgunlasmaSayfasi.Ciz);
        d.Sayfa("hakedis", HakedisSayfasi.Ciz);
        d.Sayfa("lot-izleme", LotIzlemeSayfasi.Ciz);

        d.Demo(MlDemo.Yukle);
        // Tests are registered on the same registry after all hooks, pages and demo loading are in
        // place.
        MlTestler.Kaydet(d);
    }

    /// <summary>
    /// This is an iterator, so each query runs only when the caller reaches that scenario. The
    /// first three scenarios appear only if matching rows exist; the settlement-period scenario is
    /// always produced.
    /// </summary>
    public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
    {
        // ===== Açık tank =====
        var acikTank = app.Db.Satir("SELECT * FROM `sut_kabul` WHERE `durum` = 'acik' ORDER BY `tarih` DESC, `id` DESC LIMIT 1", []);
        if (acikTank != null)
            yield return new EkranSenaryosu("sayfa-hizli-sut-kabul-tank", "s:hizli-sut-kabul", new { vardiya = acikTank.Metin("vardiya"), toplama = acikTank.Metin("toplama"), tur = acikTank.Metin("hayvan_turu"), id = acikTank.Id });
        // ===== Parti sihirbazı ürün önerisi =====
        var urunId = app.Db.DegerTam("SELECT `id` FROM `urun` WHERE `kod` = 'BP17' LIMIT 1", []);
        if (urunId != 0) yield return new EkranSenaryosu("sayfa-parti-sihirbazi-oneri", "s:parti-sihirbazi", new { urun = urunId, litre = "900", tarih = Tr.Bugun() });
        // ===== Lot izleme =====
        var izlemeLot = app.Db.DegerTam("SELECT l.`id` FROM `mamul_lot` l WHERE EXISTS (SELECT 1 FROM `sevkiyat_kalem` k WHERE k.`mamul_lot_id` = l.`id`) ORDER BY l.`id` LIMIT 1", []);
        if (izlemeLot != 0) yield return new EkranSenaryosu("sayfa-lot-izleme-mamul", "s:lot-izleme", new { tur = "mamul", id = izlemeLot });
        // ===== Hakediş ekranı (önceki dönem) =====
        var (bas, bit) = Ml.OncekiDonem();
        yield return new EkranSenaryosu("sayfa-hakedis-donem", "s:hakedis", new { bas, bit });
    }
}
