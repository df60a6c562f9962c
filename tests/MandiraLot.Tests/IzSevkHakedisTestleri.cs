/*
 * Tests lot tracing, sales and returns, account movements, and settlement approval, cancellation
 * and deletion on the demo database. Static helpers pick suitable demo rows that the tests build
 * on: a returned lot, a sellable lot, a customer with a tight risk limit, and a draft settlement.
 * The tracing tests only read data and use db.App directly. The rest run in db.GeriAlarak, so
 * saves, updates and session swaps through db.Rolle or db.Oturumla are undone. Expected values are
 * recomputed with SQL over the same tables the traced or saved data lives in.
 */
using CY.Veri;
using MandiraLot;

namespace MandiraLot.Tests;

/// <summary>Lot izleme, sevkiyat ve cari kuralları, hakediş iptali ve silme; demo veritabanında.</summary>
[Collection("demo")]
public sealed class IzSevkHakedisTestleri(DemoVeritabani db)
{
    /// <summary>İadesi de olan, sevk edilmiş bir demo mamul lotu.</summary>
    static Kayit IadeliLot(Uygulama app) => app.Db.Satir("SELECT l.* FROM `mamul_lot` l WHERE EXISTS (SELECT 1 FROM `sevkiyat_kalem` k JOIN `sevkiyat` s ON s.`id` = k.`sevkiyat_id` WHERE k.`mamul_lot_id` = l.`id` AND s.`belge_turu` = 'iade') ORDER BY l.`id` LIMIT 1")!;

    /// <summary>Bugün yönetici onayı gerektirmeden satılabilecek, fiyatlı bir demo lotu.</summary>
    static Kayit SatilikLot(Uygulama app) => app.Db.Satir("SELECT l.* FROM `mamul_lot` l LEFT JOIN `uretim_partisi` p ON p.`id` = l.`parti_id` WHERE l.`durum` = 'satista' AND l.`kalan_adet` > 0 AND l.`liste_fiyati` > 0 AND l.`skt` >= ? AND (p.`min_bitis` IS NULL OR p.`min_bitis` <= ?) ORDER BY l.`skt`, l.`id` LIMIT 1", Tr.Bugun(), Tr.Bugun())!;

    /// <summary>Bakiyesini 1 ₺ aşan risk limiti verilmiş bir demo müşterisi.</summary>
    static long LimitliMusteri(Uygulama app)
    {
        // Sets the first customer's risk limit to its balance (not below 0) plus 1, so a sale
        // adding more than 1 ₺ crosses it; for example, balance 250 gives a limit of 251. The
        // update is written in place, so callers run it inside GeriAlarak.
        var mid = app.Db.DegerTam("SELECT `id` FROM `musteri` ORDER BY `id` LIMIT 1");
        app.Db.Guncelle("musteri", new Kayit { ["risk_limiti"] = Math.Max(Ml.MusteriBakiye(app, mid), 0) + 1 }, mid);
        return mid;
    }

    /// <summary>
    /// Sale header dated today; odeme is the payment kind, such as acik_hesap or nakit in the tests
    /// below.
    /// </summary>
    static Kayit Satis(long mid, string odeme) => new() { ["tarih"] = Tr.Bugun(), ["belge_turu"] = "satis", ["musteri_id"] = mid, ["odeme_sekli"] = odeme };

    [Fact]
    public void Mamul_lottan_geri_ve_ileri_iz_parti_tank_girdi_ve_iadeli_musterilere_ulasir_geri_cagirma_lotlari_anar()
    {
        var app = db.App;
        var lot = IadeliLot(app);
        // Resolving a product lot yields a title containing its lot number and a batch list
        // holding only its own batch.
        var (baslik, partiler) = Ml.IzleCoz(app, "mamul", lot.Id);
        Assert.Contains(lot.Metin("lot_no"), baslik);
        Assert.Equal([lot.Tam("parti_id")], partiler);

        // The backward trace of that one batch lists its milk tanks in consumption id order, each
        // with its delivery lines, plus its input lots.
        var geri = Assert.Single(Ml.IzleGeri(app, partiler));
        Assert.Equal(lot.Tam("parti_id"), geri.Parti.Id);
        var tanklar = app.Db.KolonTam("SELECT `sut_kabul_id` FROM `uretim_tuketim` WHERE `uretim_partisi_id` = ? AND `kaynak` = 'sut' ORDER BY `id`", geri.Parti.Id);
        Assert.NotEmpty(tanklar);
        Assert.Equal(tanklar, geri.Sut.Select(s => s.Tank.Id));
        foreach (var s in geri.Sut)
            Assert.Equal(app.Kalemler("sut_kabul", s.Tank.Id).Select(k => k.Id), s.Kalemler.Select(k => k.Id));
        // Input lots are the batch's consumed inputs plus its products' packaging lots. UNION
        // drops duplicates, and the trace side is compared by distinct ids.
        var girdiler = app.Db.KolonTam("SELECT `girdi_lot_id` FROM `uretim_tuketim` WHERE `uretim_partisi_id` = ? AND `kaynak` = 'girdi' UNION SELECT `ambalaj_lot_id` FROM `mamul_lot` WHERE `parti_id` = ? AND `ambalaj_lot_id` IS NOT NULL", geri.Parti.Id, geri.Parti.Id);
        Assert.NotEmpty(girdiler);
        Assert.Equal(girdiler.Order(), geri.Girdi.Select(g => g.Lot.Id).Distinct().Order());

        // The forward trace keys every product lot of the batch, and gives each customer the net
        // units sold minus returned.
        var ileri = Ml.IzleIleri(app, partiler);
        Assert.Equal(app.Db.KolonTam("SELECT `id` FROM `mamul_lot` WHERE `parti_id` = ? ORDER BY `id`", geri.Parti.Id), ileri.Mamul.Keys.Order());
        // Müşteri başına satılan eksi iade edilen adet.
        var beklenen = app.Db.Satirlar("SELECT s.`musteri_id`, SUM(CASE WHEN s.`belge_turu` = 'iade' THEN -k.`adet` ELSE k.`adet` END) AS net FROM `sevkiyat_kalem` k JOIN `sevkiyat` s ON s.`id` = k.`sevkiyat_id` JOIN `mamul_lot` l ON l.`id` = k.`mamul_lot_id` WHERE l.`parti_id` = ? AND s.`belge_turu` IN ('satis','iade') GROUP BY s.`musteri_id`", geri.Parti.Id)
            .ToDictionary(r => r.Tam("musteri_id"), r => r.Tam("net"));
        // Both sides are compared as customer id and net unit pairs, ordered by id.
        Assert.Equal(beklenen.OrderBy(x => x.Key), ileri.Musteriler.Select(m => KeyValuePair.Create(m.Key, m.Value.Adet)).OrderBy(x => x.Key));

        // A customer who returned this lot must have it in their lot list. The recall message must
        // name every one of their lots, the contact person and the firm_adi setting.
        var iadeci = app.Db.DegerTam("SELECT s.`musteri_id` FROM `sevkiyat_kalem` k JOIN `sevkiyat` s ON s.`id` = k.`sevkiyat_id` WHERE k.`mamul_lot_id` = ? AND s.`belge_turu` = 'iade' LIMIT 1", lot.Id);
        var m = ileri.Musteriler[iadeci];
        Assert.Contains(lot.Metin("lot_no"), m.Lotlar);
        var mesaj = Ml.GeriCagirmaMesaji(app, m);
        foreach (var no in m.Lotlar) Assert.Contains(no, mesaj);
        Assert.Contains(m.Musteri.Metin("yetkili"), mesaj);
        Assert.Contains(app.Ayar("firma_adi")!, mesaj);
    }

    [Fact]
    public void Uretici_musteri_tank_ve_girdi_lotu_izlemeye_partiyi_verir()
    {
        var app = db.App;
        var lot = IadeliLot(app);
        var parti = lot.Tam("parti_id");
        var geri = Ml.IzleGeri(app, [parti])[0];
        var tank = geri.Sut[0].Tank;
        var uretici = app.Db.Satir("SELECT * FROM `uretici` WHERE `id` = ?", geri.Sut[0].Kalemler.First(k => k.Metin("kabul_durumu") != "ret")["uretici_id"])!;
        var musteri = app.Db.Satir("SELECT m.* FROM `musteri` m JOIN `sevkiyat` s ON s.`musteri_id` = m.`id` JOIN `sevkiyat_kalem` k ON k.`sevkiyat_id` = s.`id` WHERE k.`mamul_lot_id` = ? AND s.`belge_turu` = 'satis' LIMIT 1", lot.Id)!;
        var girdi = geri.Girdi[0].Lot;
        // Each starting point must resolve to a title showing its name field and a batch list
        // containing the batch. The starting points are a producer with a non-rejected line in the
        // batch's first tank, a buyer of the lot, that tank, and the first input lot.
        foreach (var (tur, kayit, ad) in new[] { ("uretici", uretici, "ad_soyad"), ("musteri", musteri, "unvan"), ("tank", tank, "tank_lot_no"), ("girdi", girdi, "girdi_adi") })
        {
            var (baslik, partiler) = Ml.IzleCoz(app, tur, kayit.Id);
            Assert.Contains(kayit.Metin(ad), baslik);
            Assert.Contains(parti, partiler);
        }
    }

    [Fact]
    public void Iade_o_musteriye_satilandan_fazla_olamaz_ve_musteriye_alacak_yazar()
    {
        db.GeriAlarak(app =>
        {
            // A lot and customer pair with some returns, but fewer returned than sold, leaving
            // kalan units that can still be returned.
            var cift = app.Db.Satir("SELECT k.`mamul_lot_id`, s.`musteri_id`, SUM(IF(s.`belge_turu` = 'satis', k.`adet`, 0)) AS satilan, SUM(IF(s.`belge_turu` = 'iade', k.`adet`, 0)) AS iade FROM `sevkiyat_kalem` k JOIN `sevkiyat` s ON s.`id` = k.`sevkiyat_id` WHERE s.`belge_turu` IN ('satis','iade') GROUP BY k.`mamul_lot_id`, s.`musteri_id` HAVING iade > 0 AND satilan > iade ORDER BY 1 LIMIT 1")!;
            var mid = cift.Tam("musteri_id");
            var kalan = cift.Tam("satilan") - cift.Tam("iade");
            // Saves a return dated today as one line for that pair, with a reason and a stock
            // decision, and returns its id.
            long Iade(long adet) => app.Kaydet("sevkiyat", new Kayit { ["tarih"] = Tr.Bugun(), ["belge_turu"] = "iade", ["musteri_id"] = mid },
                null, [new Kayit { ["mamul_lot_id"] = cift.Tam("mamul_lot_id"), ["adet"] = adet, ["iade_nedeni"] = "ambalaj_hasari", ["iade_karari"] = "stoka_geri" }]);

            // Returning one more than the remaining sold units is refused with a "fazla iade"
            // message. Returning exactly the remainder succeeds, has a positive total, and lowers
            // the customer balance by that total.
            Assert.Contains("fazla iade", Assert.Throws<Hata>(() => Iade(kalan + 1)).Message);
            var bakiye = Ml.MusteriBakiye(app, mid);
            var sid = Iade(kalan);
            var toplam = app.Db.DegerOndalik("SELECT `genel_toplam` FROM `sevkiyat` WHERE `id` = ?", sid);
            Assert.True(toplam > 0);
            Assert.Equal(bakiye - toplam, Ml.MusteriBakiye(app, mid));
        });
    }

    [Fact]
    public void Risk_limiti_yonetici_olmayani_durdurur_yoneticiyi_uyarir()
    {
        db.GeriAlarak(app =>
        {
            var lot = SatilikLot(app);
            var mid = LimitliMusteri(app);
            // Builds a fresh single-line array for each call.
            Kayit[] Kalem() => [new Kayit { ["mamul_lot_id"] = lot.Id, ["adet"] = 1 }];
            // Under the muhasebe role, the open-account sale over the limit is refused with "Risk
            // limiti". Under the fixture's own session it is saved, and a warning is stored in
            // uyarilar.
            db.Rolle("muhasebe", () =>
                Assert.Contains("Risk limiti", Assert.Throws<Hata>(() => app.Kaydet("sevkiyat", Satis(mid, "acik_hesap"), null, Kalem())).Message));
            var sid = app.Kaydet("sevkiyat", Satis(mid, "acik_hesap"), null, Kalem());
            Assert.Contains("Risk limiti aşıldı", app.Db.Satir("SELECT `uyarilar` FROM `sevkiyat` WHERE `id` = ?", sid)!.Metin("uyarilar"));
        });
    }

    [Fact]
    public void Pesin_satis_ayni_gun_tahsilatini_yazar_ve_risk_limitine_takilmaz()
    {
        db.GeriAlarak(app =>
        {
            var lot = SatilikLot(app);
            var mid = LimitliMusteri(app);
            var bakiye = Ml.MusteriBakiye(app, mid);
            long sid = 0;
            // A cash sale under muhasebe is saved despite the limit. It writes a sale debit and a
            // same-day cash collection of the same total, so the balance is unchanged.
            db.Rolle("muhasebe", () => sid = app.Kaydet("sevkiyat", Satis(mid, "nakit"), null, [new Kayit { ["mamul_lot_id"] = lot.Id, ["adet"] = 1 }]));
            var s = app.Db.Satir("SELECT * FROM `sevkiyat` WHERE `id` = ?", sid)!;
            var hareketler = app.Db.Satirlar("SELECT * FROM `cari_hareket` WHERE `sevkiyat_id` = ? ORDER BY `id`", sid);
            Assert.Equal(["satis", "tahsilat"], hareketler.Select(h => h.Metin("tur")));
            Assert.Equal(s.Ondalik("genel_toplam"), hareketler[0].Ondalik("borc"));
            Assert.Equal(s.Ondalik("genel_toplam"), hareketler[1].Ondalik("alacak"));
            Assert.Equal("nakit", hareketler[1].Metin("odeme_yontemi"));
            Assert.All(hareketler, h => Assert.Equal(Tr.Bugun(), h.Metin("tarih")));
            Assert.Equal(bakiye, Ml.MusteriBakiye(app, mid));
        });
    }

    [Fact]
    public void Plasiyer_listelerde_yalniz_kendi_musteri_sevkiyat_ve_hareketlerini_gorur()
    {
        db.GeriAlarak(app =>
        {
            var tablolar = new[] { "musteri", "sevkiyat", "cari_hareket" };
            // Her tabloda plasiyeri olmayan en az bir satır olsun.
            foreach (var t in tablolar) app.Db.Sorgu($"UPDATE `{t}` SET `plasiyer` = NULL ORDER BY `id` LIMIT 1");
            // The first plasiyer user; while that user is in session, each list must equal exactly
            // the rows tagged with them, newest id first.
            var plasiyer = app.Db.Satir("SELECT * FROM `sistem_kullanici` WHERE `rol` = 'plasiyer' ORDER BY `id` LIMIT 1")!;
            db.Oturumla(plasiyer, () =>
            {
                foreach (var t in tablolar)
                {
                    var kendi = app.Db.KolonTam($"SELECT `id` FROM `{t}` WHERE `plasiyer` = ? ORDER BY `id` DESC", plasiyer.Id);
                    Assert.NotEmpty(kendi);
                    Assert.Equal(kendi, app.Liste(t).Select(k => k.Id));
                }
            });
            // Back in the previous session, each list shows every row of its table.
            foreach (var t in tablolar)
                Assert.Equal(app.Db.DegerTam($"SELECT COUNT(*) FROM `{t}`"), app.Liste(t).Count);
        });
    }

    [Fact]
    public void Elle_cari_hareketin_tarafi_tutari_ve_borc_alacagi_turunden_gelir()
    {
        db.GeriAlarak(app =>
        {
            var uid = app.Db.DegerTam("SELECT `id` FROM `uretici` ORDER BY `id` LIMIT 1");
            var mid = app.Db.DegerTam("SELECT `id` FROM `musteri` ORDER BY `id` LIMIT 1");
            var sevk = app.Db.DegerTam("SELECT `id` FROM `sevkiyat` ORDER BY `id` LIMIT 1");
            Kayit Oku(long id) => app.Db.Satir("SELECT * FROM `cari_hareket` WHERE `id` = ?", id)!;

            // A yem_satisi movement with the customer as its side is refused.
            Assert.Throws<Hata>(() => app.Kaydet("cari_hareket", new Kayit { ["tarih"] = Tr.Bugun(), ["taraf"] = "musteri", ["musteri_id"] = mid, ["tur"] = "yem_satisi", ["tutar"] = 10 }));
            // Taraf verilmeden üretici türü: üretici tarafı, tutar miktar × fiyat, borç; müşteri ve sahte irsaliye bağı silinir.
            var yem = Oku(app.Kaydet("cari_hareket", new Kayit { ["tarih"] = Tr.Bugun(), ["uretici_id"] = uid, ["musteri_id"] = mid, ["sevkiyat_id"] = sevk, ["tur"] = "yem_satisi", ["miktar"] = 120, ["birim_fiyat"] = 2.5m }));
            // The producer side is inferred; 120 × 2.5 = 300 becomes both tutar and borc, alacak
            // is 0, and the customer and shipment links are cleared.
            Assert.Equal("uretici", yem.Metin("taraf"));
            Assert.Equal(120m * 2.5m, yem.Ondalik("tutar"));
            Assert.Equal((120m * 2.5m, 0m), (yem.Ondalik("borc"), yem.Ondalik("alacak")));
            Assert.True(yem["musteri_id"].Bos() && yem["sevkiyat_id"].Bos());

            // A tahsilat with only a customer id gets the customer as its side and the amount as
            // alacak.
            var tahsilat = Oku(app.Kaydet("cari_hareket", new Kayit { ["tarih"] = Tr.Bugun(), ["musteri_id"] = mid, ["tur"] = "tahsilat", ["tutar"] = 50 }));
            Assert.Equal("musteri", tahsilat.Metin("taraf"));
            Assert.Equal((0m, 50m), (tahsilat.Ondalik("borc"), tahsilat.Ondalik("alacak")));

            // Under the plasiyer role, recording a producer avans is refused.
            db.Rolle("plasiyer", () => Assert.Throws<Hata>(() => app.Kaydet("cari_hareket", new Kayit { ["tarih"] = Tr.Bugun(), ["uretici_id"] = uid, ["tur"] = "avans", ["tutar"] = 100 })));
        });
    }

    [Fact]
    public void Irsaliye_ve_hakedisten_gelen_hareket_silinemez_tutari_degismez()
    {
        db.GeriAlarak(app =>
        {
            // For movements generated from a shipment and from a settlement, deletion and amount
            // changes are refused. A description edit is accepted and leaves the amount as it was.
            foreach (var kaynak in new[] { "sevkiyat_id", "hakedis_id" })
            {
                var h = app.Db.Satir($"SELECT * FROM `cari_hareket` WHERE `{kaynak}` IS NOT NULL ORDER BY `id` LIMIT 1")!;
                Assert.Throws<Hata>(() => app.Sil("cari_hareket", h.Id));
                Assert.Throws<Hata>(() => app.Kaydet("cari_hareket", new Kayit { ["tutar"] = h.Ondalik("tutar") + 1 }, h.Id));
                app.Kaydet("cari_hareket", new Kayit { ["aciklama"] = "Not düzeltildi" }, h.Id);
                var son = app.Db.Satir("SELECT * FROM `cari_hareket` WHERE `id` = ?", h.Id)!;
                Assert.Equal(("Not düzeltildi", h.Ondalik("tutar")), (son.Metin("aciklama"), son.Ondalik("tutar")));
            }
        });
    }

    /// <summary>Süt kalemleri bağlı bir demo taslak hakedişi ve kalemlerinin kimlikleri.</summary>
    static (Kayit Hakedis, List<long> Kalemler) Taslak(Uygulama app)
    {
        // A draft settlement with at least one linked milk line; its line ids are returned in id
        // order for later comparison.
        var h = app.Db.Satir("SELECT h.* FROM `sut_hakedis` h WHERE h.`durum` = 'taslak' AND EXISTS (SELECT 1 FROM `sut_kabul_kalem` k WHERE k.`hakedis_id` = h.`id`) ORDER BY h.`id` LIMIT 1")!;
        return (h, app.Db.KolonTam("SELECT `id` FROM `sut_kabul_kalem` WHERE `hakedis_id` = ? ORDER BY `id`", h.Id));
    }

    [Fact]
    public void Onayli_hakedis_silinmez_iptali_cari_kayitlarini_siler_sut_kalemlerini_serbest_birakir()
    {
        db.GeriAlarak(app =>
        {
            var (h, kalemler) = Taslak(app);
            var uid = h.Tam("uretici_id");
            var bakiye = Ml.UreticiBakiye(app, uid);
            // Counts account movements linked to this settlement.
            long Hareket() => app.Db.DegerTam("SELECT COUNT(*) FROM `cari_hareket` WHERE `hakedis_id` = ?", h.Id);

            // Approval creates movements. An approved settlement cannot be deleted, and muhasebe
            // cannot cancel it.
            app.Kaydet("sut_hakedis", new Kayit { ["durum"] = "onaylandi" }, h.Id);
            Assert.True(Hareket() > 0);
            Assert.Throws<Hata>(() => app.Sil("sut_hakedis", h.Id));
            db.Rolle("muhasebe", () => Assert.Throws<Hata>(() => app.Kaydet("sut_hakedis", new Kayit { ["durum"] = "iptal" }, h.Id)));

            // Cancelling under the fixture session deletes the movements, restoring the producer
            // balance to its value before approval.
            app.Kaydet("sut_hakedis", new Kayit { ["durum"] = "iptal" }, h.Id);
            Assert.Equal(0, Hareket());
            Assert.Equal(bakiye, Ml.UreticiBakiye(app, uid));
            // Serbest kalan kalemleri aynı dönemin yeni hakedişi üstlenir.
            var yeni = Assert.Single(Ml.HakedisOlustur(app, h.Metin("baslangic"), h.Metin("bitis"), [uid]));
            // Assert.Single requires HakedisOlustur for just this producer and period to return
            // one settlement id, and its lines must be exactly the freed ones.
            Assert.Equal(kalemler, app.Db.KolonTam("SELECT `id` FROM `sut_kabul_kalem` WHERE `hakedis_id` = ? ORDER BY `id`", yeni));
        });
    }

    [Fact]
    public void Taslak_hakedis_silinir_ve_sut_kalemlerini_serbest_birakir()
    {
        db.GeriAlarak(app =>
        {
            var (h, kalemler) = Taslak(app);
            // Deleting a draft removes its row and sets hakedis_id back to null on every former
            // line.
            app.Sil("sut_hakedis", h.Id);
            Assert.Equal(0, app.Db.DegerTam("SELECT COUNT(*) FROM `sut_hakedis` WHERE `id` = ?", h.Id));
            Assert.All(kalemler, k => Assert.True(app.Db.Satir("SELECT `hakedis_id` FROM `sut_kabul_kalem` WHERE `id` = ?", k)!["hakedis_id"].Bos()));
        });
    }
}
