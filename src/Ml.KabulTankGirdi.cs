/*
 * Business rules for dairy milk reception (tank lots), input lots and production batches, called
 * by forms before and after save or delete. KabulOnce validates a tank and its items, assigns the
 * tank lot number and stores the old item IDs through Bellek under "kabul:<id>" or "kabul:yeni".
 * KabulSonra reads that same key, so it must run after KabulOnce with the same eski. KabulSonra
 * then calls TankYenile, which reprices items, rewrites tank totals and status, and refreshes each
 * affected producer's antibiotic counter through UreticiAntibiyotik. Input-lot usage is derived
 * from production consumption and packaging rows, and the batch helpers propose tanks and FEFO
 * input lots.
 */
using System.Text.RegularExpressions;
using CY.Veri;

namespace MandiraLot;

/// <summary>
/// Mandıra lot modülü mantığı — UI üretmez; formlar çağırır.
/// </summary>
public static partial class Ml
{
    // ============================================================ Süt kabul

    /// <summary>Süt kabulü kaydedilmeden önce: tank lot no, hesaplanan alanlar ve kalem denetimleri.</summary>
    public static Kayit KabulOnce(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        // A missing date defaults to today, so the lot number below always has a date.
        if (k["tarih"] is null) k["tarih"] = Bugun();
        // True only for an existing tank whose milk already has consumption rows with a positive
        // total; a new tank counts as unused.
        bool kullanildi = eski is null ? false : app.Db.DegerOndalik("SELECT COALESCE(SUM(`miktar`),0) FROM `uretim_tuketim` WHERE `kaynak` = 'sut' AND `sut_kabul_id` = ?", eski.Id) > 0m;

        if (eski is not null)
        {
            // Tank lot no yalnız tarih/vardiya/toplama/tür değiştiyse yeniden üretilir
            var degistiAnahtar = new[] { "tarih", "vardiya", "toplama", "hayvan_turu" }
                .Any(alan => Cevir.Metin(eski[alan]) != Cevir.Metin(k[alan]));
            // A used tank may still change shift or collection, which only regenerates the lot
            // number. Changing its date or animal type is refused.
            if (degistiAnahtar && kullanildi && (Cevir.Metin(eski["tarih"]) != Cevir.Metin(k["tarih"]) || Cevir.Metin(eski["hayvan_turu"]) != Cevir.Metin(k["hayvan_turu"])))
                throw new Hata("Üretimde kullanılmış tank lotunun tarihi ve hayvan türü değiştirilemez.");
            // When no key field changed, the stored lot number is kept and any client-sent value
            // is discarded.
            k["tank_lot_no"] = degistiAnahtar ? TankLotNo(app, k.Metin("tarih"), k.Metin("vardiya"), k.Metin("toplama"), k.Metin("hayvan_turu"), eski.Id) : eski["tank_lot_no"];
            // Marking a used tank positive is refused only on the transition from non-positive, so
            // a tank that was already positive can be re-saved.
            if (kullanildi && k.Metin("tank_antibiyotik") == "pozitif" && eski.Metin("tank_antibiyotik") != "pozitif")
                throw new Hata("Bu tank lotu üretimde kullanıldı; pozitif sonuç için Kalite › Lot izleme ekranından geri çağırma başlatın.");
        }
        else
        {
            // New tanks fill missing shift, collection and animal type with "sabah", "kapi" and
            // "inek" for lot numbering.
            k["tank_lot_no"] = TankLotNo(app, k.Metin("tarih"), k.MetinVeyaNull("vardiya") ?? "sabah", k.MetinVeyaNull("toplama") ?? "kapi", k.MetinVeyaNull("hayvan_turu") ?? "inek");
        }

        // Hesaplanan alanlara istemcinin gönderdiği değer yok sayılır
        foreach (var h in KabulHesaplananlar)
            k[h] = eski?[h] ?? 0;

        // With a null item list, the settlement and producer checks are skipped and nothing is
        // stored for KabulSonra.
        if (kalemler is not null)
        {
            // Eski kalemler hakediş denetimi için okunur; kimlikleri kaydetme sonrasına bellekte bırakılır
            var eskiKalemler = new Dictionary<long, Kayit>();
            if (eski is not null)
                foreach (var ke in app.Db.Satirlar("SELECT * FROM `sut_kabul_kalem` WHERE `sut_kabul_id` = ?", eski.Id))
                    eskiKalemler[ke.Id] = ke;
            // The stored list is empty for a new tank. KabulSonra uses it to tell old items from
            // newly added ones.
            Bellek<List<long>>("kabul:" + (eski is not null ? eski.Id.ToString(Inv) : "yeni"), eskiKalemler.Keys.ToList());

            // Submitted rows without an id are new and do not enter this map, so they can never
            // match a locked item.
            var yeniKalemler = new Dictionary<long, Kayit>();
            foreach (var ke in kalemler)
                if (!Cevir.Bos(ke["id"]))
                    yeniKalemler[ke.Tam("id")] = ke;

            // Hakedişe alınmış kalem silinemez ve değiştirilemez
            foreach (var (keId, eskiKY) in eskiKalemler)
            {
                // Items not linked to a settlement are free to change or be removed.
                if (Cevir.Bos(eskiKY["hakedis_id"])) continue;
                var h = app.Db.Satir("SELECT `no`, `durum` FROM `sut_hakedis` WHERE `id` = ?", eskiKY.Tam("hakedis_id"));
                // A settlement that no longer exists or is cancelled does not lock its items.
                if (h is null || h.Metin("durum") == "iptal") continue;
                // A locked item missing from the submitted list counts as deleted and fails the
                // check.
                yeniKalemler.TryGetValue(keId, out var yeniKY);
                bool ayni = yeniKY is not null;
                // Only fields present in the submission are compared, with a 0.0001 tolerance. For
                // example, litre 100 against 100.00005 still counts as unchanged.
                if (yeniKY is not null)
                    foreach (var p in new[] { "uretici_id", "litre", "kg", "yag", "protein", "shs", "bakteri", "kabul_durumu", "antibiyotik" })
                        if (yeniKY.ContainsKey(p) && Farkli(eskiKY[p], yeniKY[p], 0.0001m)) { ayni = false; break; }
                // Any single locked item that differs rejects the whole save.
                if (!ayni) throw new Hata($"Bu tank lotundaki süt kalemleri {h.Metin("no")} hakedişine girdi; değişiklik için önce hakedişi iptal edin (taslaksa silin).");
            }

            // Yeni ya da üreticisi değişen kalemler denetlenir: blokeli/askıda/pasif üreticiden süt kabul edilmez
            for (int i = 0; i < kalemler.Count; i++)
            {
                var ke = kalemler[i];
                long ureticiId = ke.Tam("uretici_id");
                // Producer status is checked only for new rows, rows whose id is not among the old
                // items, or rows whose producer changed. Kept rows of a since-blocked producer
                // pass, and producer id 0 is skipped.
                if ((Cevir.Bos(ke["id"]) || !eskiKalemler.TryGetValue(ke.Tam("id"), out var eskiKY) || eskiKY.Tam("uretici_id") != ureticiId) && ureticiId != 0)
                {
                    var ur = Satir(app, "uretici", ureticiId);
                    if (ur is not null && ur.Metin("durum") != "aktif")
                    {
                        // Unlisted statuses are shown as their raw value.
                        string durumAdi = ur.Metin("durum") switch { "blokeli" => "antibiyotik nedeniyle BLOKELİ", "askida" => "askıya alınmış", "pasif" => "pasif", var x => x };
                        // The row number is 1-based. The admin hint is added only for blocked
                        // producers.
                        throw new Hata($"{i + 1}. satır: {ur.Metin("ad_soyad")} {durumAdi}; süt kabulü yapılamaz." + (ur.Metin("durum") == "blokeli" ? " Blokajı yalnız yönetici kaldırabilir." : string.Empty));
                    }
                }
                // This check runs for every row, including unchanged ones: at least one of kg or
                // litre must be positive.
                if (ke.Ondalik("kg") <= 0m && ke.Ondalik("litre") <= 0m)
                    throw new Hata($"{i + 1}. satır: kg ya da litre girin.");
            }
        }

        // Pozitif antibiyotik → tank lotu reddedilir
        if (k.Metin("tank_antibiyotik") == "pozitif")
            k["durum"] = "ret";
        // Manuel kapanış: sayım girilmezse varsayılan 0
        if (k.Metin("durum") == "kapandi" && k["kapanis_sayim_litre"] is null)
            k["kapanis_sayim_litre"] = 0;

        return k;
    }

    /// <summary>
    /// Runs after the tank is saved. It clears settlement links on newly added items, resets the
    /// stored ID list and recomputes the tank, then refuses the save if more milk was drawn than is
    /// now accepted.
    /// </summary>
    public static void KabulSonra(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        // The key must be built exactly as in KabulOnce. A new tank uses "kabul:yeni" on both
        // sides.
        var bellekAnahtar = "kabul:" + (eski is not null ? eski.Id.ToString(Inv) : "yeni");
        // The result is treated as the old item ID list. When it is null or empty, no exclusion
        // clause is built and every item of this tank loses its hakedis_id.
        var eskiKalemIdleri = Bellek<List<long>>(bellekAnahtar, null);
        if (kalemler is not null)
        {
            // Yeni eklenen kalemlerin hakediş bağı istemciden alınmaz
            string emir = eskiKalemIdleri is not null && eskiKalemIdleri.Count > 0 ? " AND `id` NOT IN (" + string.Join(",", eskiKalemIdleri.Select(x => x.ToString(Inv))) + ")" : string.Empty;
            // With old IDs 4 and 7, the clause becomes "AND `id` NOT IN (4,7)". The IDs are longs
            // formatted invariantly, so only digits and commas are added to the SQL.
            app.Db.Sorgu("UPDATE `sut_kabul_kalem` SET `hakedis_id` = NULL WHERE `sut_kabul_id` = ?" + emir, k.Id);
        }

        // Resets the stored list so a later save does not reuse these IDs.
        Bellek<List<long>>(bellekAnahtar, new List<long>());
        // Recomputing must come before the check below so that kalan_litre reflects the new items.
        TankYenile(app, k.Id);
        // Partilere çekilen süt kabul edilenden fazla kalırsa kayıt reddedilir
        var sonHali = Satir(app, "sut_kabul", k.Id);
        // Allows 0.5 L of slack. With 300 L used and 299.6 L accepted, kalan is -0.4 and the save
        // passes; with 299 L, kalan is -1 and it fails.
        if (sonHali is not null && sonHali.Ondalik("kalan_litre") < -0.5m)
            throw new Hata($"Bu tank lotundan partilere {L(sonHali["kullanilan_litre"], 1)} L süt çekildi; kabul edilen süt bunun altına düşürülemez.");
    }

    /// <summary>Üretimde kullanılmış ya da hakedişe girmiş tank lotu silinmez (izlenebilirlik). Kalemler silinir, üreticilerin antibiyotik sayacı yeniden hesaplanır.</summary>
    public static void KabulSilOnce(Kayit k, Uygulama app)
    {
        long id = k.Id;
        // Any consumption row blocks deletion, even a zero-quantity one, unlike the positive-sum
        // test in KabulOnce.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `uretim_tuketim` WHERE `kaynak` = 'sut' AND `sut_kabul_id` = ?", id) > 0)
            throw new Hata("Bu tank lotu üretim partisinde kullanıldı; silinemez (izlenebilirlik).");
        // Only items linked to a non-cancelled settlement block deletion.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `sut_kabul_kalem` k JOIN `sut_hakedis` h ON h.`id` = k.`hakedis_id` WHERE k.`sut_kabul_id` = ? AND h.`durum` <> 'iptal'", id) > 0)
            throw new Hata("Bu tank lotundaki süt hakedişe girdi; silinemez.");
        // Kalemlerin üreticileri silmeden önce okunur (silinince antibiyotik sayacı düzeltilemez kalırdı)
        var ureticiler = app.Db.KolonTam("SELECT DISTINCT `uretici_id` FROM `sut_kabul_kalem` WHERE `sut_kabul_id` = ?", id);
        // Deletes only the items; the tank row itself is not deleted here.
        app.Db.Sorgu("DELETE FROM `sut_kabul_kalem` WHERE `sut_kabul_id` = ?", id);
        // Runs after the delete so that positive results from this tank no longer count toward
        // each producer's total.
        foreach (var u in ureticiler)
            UreticiAntibiyotik(app, u);
    }

    /// <summary>
    /// Re-derives every item of a tank (kg or litre, status, price, amount) and writes them back,
    /// then stores tank totals, averages, remaining milk, status and loss. A missing tank is
    /// ignored.
    /// </summary>
    public static void TankYenile(Uygulama app, long id)
    {
        var t = Satir(app, "sut_kabul", id);
        if (t is null) return;
        // The tariff is chosen by the tank's animal type and date, not per item.
        var tarife = TarifeBul(app, t.Metin("hayvan_turu"), t.Metin("tarih"));
        // Density defaults to 1.03, and a zero setting is replaced so that the kg-to-litre
        // division cannot divide by zero.
        decimal yog = app.SektorAyarOndalik("yogunluk", 1.03m); if (yog == 0) yog = 1.03m;

        decimal toplam = 0, ret = 0, tutar = 0, yagT = 0, yagL = 0, protT = 0, protL = 0;
        var etkilenenUreticiler = new List<long>();
        foreach (var kl in app.Db.Satirlar("SELECT * FROM `sut_kabul_kalem` WHERE `sut_kabul_id` = ? ORDER BY `id`", id))
        {
            // Null or empty quantities count as 0.
            decimal kg = Cevir.NullVeyaBos(kl["kg"]) ? 0 : kl.Ondalik("kg");
            decimal litre = Cevir.NullVeyaBos(kl["litre"]) ? 0 : kl.Ondalik("litre");
            // Eksik olan kg ya da litre yoğunlukla tamamlanır
            if (litre <= 0 && kg > 0) litre = Yuvarla(kg / yog, 1);
            // kg 103 at density 1.03 gives litre 100.0 on the line above; litre 50 gives kg 51.5
            // here.
            if (kg <= 0 && litre > 0) kg = Yuvarla(litre * yog, 1);

            // An empty status counts as plain acceptance.
            string durum = kl.Metin("kabul_durumu") is { Length: > 0 } kd ? kd : "kabul";
            string? neden = kl.Metin("ret_nedeni") is { Length: > 0 } rn ? rn : null;
            // Pozitif antibiyotik kalemi → ret; limit dışı → şartlı kabul. Ret tutar/litre toplamına girmez.
            if (kl.Metin("antibiyotik") == "pozitif") { durum = "ret"; neden = "antibiyotik"; }
            else if (durum == "kabul" && LimitDisi(app, kl).Count > 0) durum = "sartli";
            // A positive antibiotic result overrides any manual status and reason. A manual
            // "sartli" status is kept, since the limit test only downgrades "kabul".
            if (durum == "ret" && neden is null) neden = "diger";
            // Rejected items without a reason get "diger", and non-rejected items lose any stale
            // reason.
            if (durum != "ret") neden = null;

            var uretici = Satir(app, "uretici", kl.Tam("uretici_id"));
            var f = SutFiyati(tarife, kl, uretici);
            // Litre 100 at a unit price of 12.345 gives 1234.50. Rejected items are priced at zero
            // but still store their unit price.
            decimal kalemTutar = durum == "ret" ? 0 : Yuvarla(litre * f.Birim, 2);

            // Client-entered derived fields on the item are overwritten here.
            app.Db.Guncelle("sut_kabul_kalem", new Kayit
            {
                ["kg"] = kg, ["litre"] = litre, ["kabul_durumu"] = durum, ["ret_nedeni"] = neden,
                ["birim_fiyat"] = f.Birim, ["prim_ceza"] = f.PrimCeza, ["tutar"] = kalemTutar,
            }, kl.Id);

            // Rejected litres go only into ret_litre, not into accepted totals, amounts or
            // averages.
            if (durum == "ret") { ret += litre; }
            else
            {
                toplam += litre; tutar += kalemTutar;
                // Fat and protein averages are weighted by litre over items that have a value. For
                // example, 100 L at 3.6 and 300 L at 4.0 give 1560 / 400 = 3.9.
                if (!Cevir.NullVeyaBos(kl["yag"])) { yagT += litre * kl.Ondalik("yag"); yagL += litre; }
                if (!Cevir.NullVeyaBos(kl["protein"])) { protT += litre * kl.Ondalik("protein"); protL += litre; }
            }
            // Keeps each producer once for the counter refresh.
            if (!etkilenenUreticiler.Contains(kl.Tam("uretici_id"))) etkilenenUreticiler.Add(kl.Tam("uretici_id"));
        }

        decimal kullanilan = app.Db.DegerOndalik("SELECT COALESCE(SUM(`miktar`),0) FROM `uretim_tuketim` WHERE `kaynak` = 'sut' AND `sut_kabul_id` = ?", id);
        decimal cig = t.Ondalik("cig_satis_litre");
        // Remaining = accepted − consumed − raw milk sold, for example 500 − 320 − 100 = 80.
        decimal kalan = Yuvarla(toplam - kullanilan - cig, 1);

        // Durum: pozitif → ret; kalan sıfıra inince otomatik kapanır; kapanışta sayım farkı kayıp sayılır
        string tankDurum = t.Metin("durum") is { Length: > 0 } td ? td : "acik";
        object? kapanisSayim = t["kapanis_sayim_litre"];
        // A positive tank becomes "ret" whatever its state. An open tank closes itself when it had
        // milk, something was drawn and at most 0.5 L remains, with its count set to 0.
        if (t.Metin("tank_antibiyotik") == "pozitif") tankDurum = "ret";
        else if (tankDurum == "acik" && toplam > 0 && kalan <= 0.5m && kullanilan + cig > 0) { tankDurum = "kapandi"; kapanisSayim = 0m; }
        decimal kayip = 0;
        // Loss is what should remain minus what was counted, never below 0. For example, kalan
        // 12.4 with a count of 10 gives 2.4; on auto-close, the count of 0 makes loss equal kalan.
        if (tankDurum == "kapandi")
            kayip = Yuvarla(Math.Max(0m, kalan - Cevir.Ondalik(kapanisSayim)), 1);
        // A rejected tank shows no remaining milk. This is set after loss is computed, so a
        // rejected tank records no loss.
        if (tankDurum == "ret") kalan = 0;

        // The average unit price is 0 when nothing was accepted. Averages with no contributing
        // items are stored as null.
        app.Db.Guncelle("sut_kabul", new Kayit
        {
            ["toplam_litre"] = Yuvarla(toplam, 1), ["ret_litre"] = Yuvarla(ret, 1), ["toplam_tutar"] = Yuvarla(tutar, 2),
            ["ort_yag"] = yagL > 0 ? Yuvarla(yagT / yagL, 2) : null, ["ort_protein"] = protL > 0 ? Yuvarla(protT / protL, 2) : null,
            ["ort_birim_fiyat"] = toplam > 0 ? Yuvarla(tutar / toplam, 4) : 0m,
            ["kullanilan_litre"] = Yuvarla(kullanilan, 1), ["kalan_litre"] = kalan, ["durum"] = tankDurum,
            ["kapanis_sayim_litre"] = kapanisSayim, ["kayip_litre"] = kayip,
        }, id);

        // Runs after the item statuses are written, so counters see this tank's final antibiotic
        // results.
        foreach (var u in etkilenenUreticiler)
            UreticiAntibiyotik(app, u);
    }

    /// <summary>Üreticinin son 90 günde pozitif çıkan teslimat sayısı; eşiğe ulaşınca blokaj. Blokaj kaldırıldıysa yalnız sonraki teslimler sayılır.</summary>
    public static void UreticiAntibiyotik(Uygulama app, long uid)
    {
        var u = Satir(app, "uretici", uid);
        // Unknown producers are ignored.
        if (u is null) return;

        // Counts positive items from tanks dated within the last 90 days.
        string sql = "SELECT COUNT(*) FROM `sut_kabul_kalem` k JOIN `sut_kabul` t ON t.`id` = k.`sut_kabul_id` WHERE k.`uretici_id` = ? AND k.`antibiyotik` = 'pozitif' AND t.`tarih` >= ?";
        var pr = new List<object?> { uid, TarihEkle(Bugun(), -90) };
        // After a block is lifted, only items created after the lift time count, which is why
        // UreticiOnce records that time.
        if (!Cevir.Bos(u["blokaj_kaldirma"])) { sql += " AND k.`olusturma` > ?"; pr.Add(u.Metin("blokaj_kaldirma")); }
        long sayi = app.Db.DegerTam(sql, pr.ToArray());

        var g = new Kayit { ["antibiyotik_sayisi"] = sayi };
        // The threshold defaults to 3. A value of 0 or less turns off automatic blocking, though
        // the counter is still written.
        long esik = app.SektorAyarTam("antibiyotik_blokaj_esigi", 3);
        // Only active producers are auto-blocked, so suspended or passive producers keep their
        // status.
        if (esik > 0 && sayi >= esik && u.Metin("durum") == "aktif")
            g["durum"] = "blokeli";
        app.Db.Guncelle("uretici", g, uid);
        // Otomatik blokaj denetim kaydına yazılır
        if (g.ContainsKey("durum"))
            app.KayitEkle("guncelle", "uretici", uid, $"Son 90 günde {sayi.ToString(Inv)} antibiyotik pozitif teslim: üretici otomatik bloke edildi.");
    }

    /// <summary>Üretici kaydedilmeden önce: antibiyotik alanları istemciden alınmaz; blokajı yalnız yönetici kaldırır, kaldırılınca sayaç sıfırlanır.</summary>
    public static Kayit UreticiOnce(Kayit u, Kayit? eski, Uygulama app)
    {
        // Counter and lift time always come from the stored row, or start at 0 and null for new
        // producers, so form values cannot change them.
        u["antibiyotik_sayisi"] = eski is not null ? eski.Tam("antibiyotik_sayisi") : 0L;
        u["blokaj_kaldirma"] = eski?["blokaj_kaldirma"];
        // Lifting a block needs an admin. It stamps the lift time and zeroes the counter, so
        // earlier positives are no longer counted.
        if (eski is not null && eski.Metin("durum") == "blokeli" && u.Metin("durum") != "blokeli")
        {
            if (!app.Kimlik.Yonetici) throw new Hata("Antibiyotik blokajını yalnızca yönetici kaldırabilir.");
            u["blokaj_kaldirma"] = Tr.Simdi();
            u["antibiyotik_sayisi"] = 0L;
        }
        return u;
    }

    /// <summary>
    /// The producer balance is credit minus debit over all ledger rows, rounded to 2 places.
    /// </summary>
    public static decimal UreticiBakiye(Uygulama app, long uid)
        => Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(`alacak`),0) - COALESCE(SUM(`borc`),0) FROM `cari_hareket` WHERE `uretici_id` = ?", uid), 2);

    /// <summary>Müşteri cari bakiyesi: borç - alacak; <paramref name="haricSevk"/>: düzenlenen sevkiyatın hareketleri hariç tutulur</summary>
    public static decimal MusteriBakiye(Uygulama app, long mid, long? haricSevk = null)
    {
        string sql = "SELECT COALESCE(SUM(`borc`),0) - COALESCE(SUM(`alacak`),0) FROM `cari_hareket` WHERE `musteri_id` = ?";
        // Without a positive haricSevk, the whole balance is used. Otherwise rows of that shipment
        // are excluded, and the IS NULL branch keeps unlinked rows, which `<>` alone would drop.
        return haricSevk is not null and > 0
            ? Yuvarla(app.Db.DegerOndalik(sql + " AND (`sevkiyat_id` IS NULL OR `sevkiyat_id` <> ?)", mid, haricSevk), 2)
            : Yuvarla(app.Db.DegerOndalik(sql, mid), 2);
    }

    /// <summary>Üreticiye gönderilen süt kabul mesajı.</summary>
    public static string KabulMesaji(Uygulama app, Kayit k, Kayit t, Kayit u)
    {
        string ad = u.Metin("ad_soyad");
        string tarih = Tr.TarihBicim(t["tarih"]);
        // Any shift other than "aksam" is shown as morning.
        string vardiya = t.Metin("vardiya") == "aksam" ? "akşam" : "sabah";
        string litre = L(k["litre"], 1);
        // Fat, protein and acidity are left out only when the value is null.
        string yag = k["yag"] is null ? string.Empty : ", yağ %" + L(k["yag"], 2);
        string protein = k["protein"] is null ? string.Empty : ", protein %" + L(k["protein"], 2);
        string shs = k["asitlik_sh"] is null ? string.Empty : ", asitlik " + L(k["asitlik_sh"], 1) + " SH";
        // An unknown status leaves the verdict text empty.
        string durum = k.Metin("kabul_durumu") switch { "kabul" => "kabul edildi", "sartli" => "şartlı kabul edildi", "ret" => "REDDEDİLDİ", _ => string.Empty };
        // The company name setting is appended, or nothing if it is unset.
        return $"Sayın {ad}, {tarih} {vardiya} teslimatınız: {litre} L{yag}{protein}{shs} — {durum}. {app.Ayar("firma_adi", string.Empty)}";
    }

    // ============================================================ Girdi lotları

    public static decimal GirdiKullanilan(Uygulama app, long id)
        => app.Db.DegerOndalik("SELECT COALESCE(SUM(`miktar`),0) FROM `uretim_tuketim` WHERE `kaynak` = 'girdi' AND `girdi_lot_id` = ?", id)
         + app.Db.DegerOndalik("SELECT COALESCE(SUM(`adet`),0) FROM `mamul_lot` WHERE `ambalaj_lot_id` = ?", id);

    /// <summary>
    /// Derives used and remaining quantity for an input lot before save, and refuses an entered
    /// quantity below what was already used.
    /// </summary>
    public static Kayit GirdiOnce(Kayit g, Kayit? eski, Uygulama app)
    {
        decimal kul = eski is not null ? GirdiKullanilan(app, eski.Id) : 0;
        // Allows a 0.0001 tolerance: with 12.5 used, an entry of 12.49995 still passes.
        if (g.Ondalik("miktar") + 0.0001m < kul)
            throw new Hata($"Bu lottan {Tr.SayiKisa(kul, 3)} {g.Metin("birim")} kullanıldı; giriş miktarı bunun altına düşürülemez.");
        g["kullanilan"] = Yuvarla(kul, 3);
        decimal kalan = Yuvarla(g.Ondalik("miktar") - kul, 3);
        g["kalan_miktar"] = kalan;
        // Status flips only between "kullanimda" and "tukendi", and other statuses stay as
        // entered. A missing status is treated as "kullanimda" but is written only when it flips.
        string dr = g.MetinVeyaNull("durum") ?? "kullanimda";
        if (dr == "kullanimda" && kalan <= 0) g["durum"] = "tukendi";
        else if (dr == "tukendi" && kalan > 0) g["durum"] = "kullanimda";
        return g;
    }

    public static void GirdiSilOnce(Kayit g, Uygulama app)
    {
        // Any production or packaging use blocks deletion.
        if (GirdiKullanilan(app, g.Id) > 0)
            throw new Hata("Bu girdi lotu üretimde ya da paketlemede kullanıldı; silinemez (izlenebilirlik). Durumunu \"Tükendi\" ya da \"İmha\" yapın.");
    }

    /// <summary>Girdi lotunun kullanılan/kalan miktarı üretim ve paketlemeden yeniden türetilir.</summary>
    public static void GirdiYenile(Uygulama app, long id)
    {
        // Missing lots are ignored. Uses the same status flip rule as GirdiOnce, based on freshly
        // summed usage.
        var g = Satir(app, "girdi_lot", id);
        if (g is null) return;
        decimal kul = GirdiKullanilan(app, id);
        decimal kalan = Yuvarla(g.Ondalik("miktar") - kul, 3);
        string durum = g.Metin("durum");
        if (durum == "kullanimda" && kalan <= 0) durum = "tukendi";
        else if (durum == "tukendi" && kalan > 0) durum = "kullanimda";
        app.Db.Guncelle("girdi_lot", new Kayit { ["kullanilan"] = Yuvarla(kul, 3), ["kalan_miktar"] = kalan, ["durum"] = durum }, id);
    }

    /// <summary>FEFO önerisi: aynı türden, verilen tarihte SKT'si geçmemiş ve kalanı olan girdi lotları, en yakın SKT önce.</summary>
    public static List<Kayit> FefoGirdi(Uygulama app, string tur, string tarih)
        => app.Db.Satirlar("SELECT * FROM `girdi_lot` WHERE `tur` = ? AND `durum` = 'kullanimda' AND `kalan_miktar` > 0 AND (`skt` IS NULL OR `skt` >= ?) " +
                           "ORDER BY CASE WHEN `skt` IS NULL THEN 1 ELSE 0 END, `skt` ASC, `id` ASC", tur, Gun(tarih));

    // ============================================================ Üretim partisi

    /// <summary>Ürünün uygulanan asgari olgunlaşma süresi: çiğ sütten üretiliyorsa en az <see cref="CigSutGun"/> gün.</summary>
    public static int MinGun(Kayit urun)
    {
        // An empty cig_sutten value keeps the product's own minimum; otherwise the larger of that
        // minimum and CigSutGun applies.
        int min = (int)urun.Tam("min_olgunlasma_gun");
        return Cevir.Bos(urun["cig_sutten"]) ? min : Math.Max(min, CigSutGun);
    }

    /// <summary>
    /// Parses KarisimDeseni matches into type-to-share pairs. Names are lowercased with Tr.TrKucuk
    /// and ç becomes c (e.g. "Keçi" gives "keci"). Comma decimals are accepted, so "12,5" gives
    /// 12.5, and a repeated type keeps its last value.
    /// </summary>
    public static Dictionary<string, decimal> KarisimCoz(string? metin)
    {
        var sonuc = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (Match m in KarisimDeseni.Matches(metin ?? string.Empty))
            sonuc[Tr.TrKucuk(m.Groups[1].Value).Replace('ç', 'c')] = decimal.Parse(m.Groups[2].Value.Replace(',', '.'), Inv);
        return sonuc;
    }

    /// <summary>Ürünün süt türü payları; karışımsa toplamı 100.</summary>
    public static Dictionary<string, decimal> UrunPaylari(Kayit urun)
    {
        string tur = urun.MetinVeyaNull("sut_turu") ?? "inek";
        if (tur != "karisik")
        {
            // A single type gets the full 100, and an empty type counts as "inek".
            string anahtar = tur.Length > 0 ? tur : "inek";
            return new Dictionary<string, decimal> { [anahtar] = 100 };
        }
        var pay = KarisimCoz(urun.Metin("sut_karisim"));
        // A mixed product whose blend text yields nothing gets 25 for each key of Turler.
        return pay.Count > 0 ? pay : Turler.Keys.ToDictionary(x => x, _ => 25m);
    }

    /// <summary>Aday tanklar: türü uyan, açık, kalanı olan ve üretim tarihinden sonra olmayan lotlar; miktar paylara göre en eski tanktan dağıtılır.</summary>
    public static TankOneri TankOnerisi(Uygulama app, Kayit urun, decimal litre, string tarih)
    {
        var pay = UrunPaylari(urun);
        var adaylar = new Dictionary<long, Kayit>();
        // Candidates are open tanks with milk left, dated on or before the production date, oldest
        // first; a tank whose type has no share is skipped.
        foreach (var t in app.Db.Satirlar("SELECT * FROM `sut_kabul` WHERE `durum` = 'acik' AND `kalan_litre` > 0 AND `tarih` <= ? ORDER BY `tarih` ASC, `id` ASC", Gun(tarih)))
            if (pay.ContainsKey(t.Metin("hayvan_turu")))
                adaylar[t.Id] = t;
        var secim = new Dictionary<long, decimal>();
        decimal toplamPay = pay.Values.Sum();
        // Shares are scaled by their sum, so they need not total 100. An all-zero sum is
        // treated as 100.
        if (toplamPay == 0) toplamPay = 100;
        foreach (var (tur, yuzde) in pay)
        {
            // For 1000 L with shares inek 60 and keci 40, the targets are 600 and 400 L.
            decimal kalan = litre * yuzde / toplamPay;
            foreach (var (tankId, tank) in adaylar)
            {
                // Filling a type stops once 0.05 L or less is still needed.
                if (tank.Metin("hayvan_turu") != tur || kalan <= 0.05m) continue;
                // Needing 600 L from tanks holding 250 and 500 L takes 250, then 350. The
                // unrounded amount is subtracted while the rounded one is stored.
                decimal a = Math.Min(tank.Ondalik("kalan_litre"), kalan);
                secim[tankId] = Yuvarla(a, 1);
                kalan -= a;
            }
        }
        // If the tanks hold too little, the selection simply falls short; no error is raised.
        return new TankOneri(adaylar, secim);
    }

    /// <summary>Reçetedeki yüzdelere göre girdi miktarı ve FEFO lot önerisi.</summary>
    public static List<GirdiOneri> GirdiOnerisi(Uygulama app, Kayit urun, decimal litre, string tarih)
    {
        var sonuc = new List<GirdiOneri>();
        foreach (var (alan, tur, birim, ad) in Recete)
        {
            decimal oran = urun.Ondalik(alan);
            if (oran <= 0) continue;
            // The recipe rate is a percentage of milk litres: 0.02 with 1000 L gives 0.2.
            decimal miktar = Yuvarla(oran * litre / 100, 3);
            var adaylar = FefoGirdi(app, tur, tarih);
            // Suggests the first FEFO lot with enough remaining, otherwise the first lot in FEFO
            // order, or null when there are no lots.
            long? oneri = adaylar.FirstOrDefault(x => x.Ondalik("kalan_miktar") >= miktar)?.Id
                         ?? (adaylar.Count > 0 ? adaylar[0].Id : (long?)null);
            sonuc.Add(new GirdiOneri(alan, tur, birim, ad, miktar, adaylar, oneri));
        }
        return sonuc;
    }

    /// <summary>Partinin tükettiği süt tankları ve girdi lotları (izlenebilirlik).</summary>
    public static Kaynaklar PartiKaynaklari(Uygulama app, long id)
    {
        var h = new Kaynaklar();
        foreach (var r in app.Db.Satirlar("SELECT `kaynak`, `sut_kabul_id`, `girdi_lot_id` FROM `uretim_tuketim` WHERE `uretim_partisi_id` = ?", id))
        {
            // Any non-"girdi" row with a tank id counts as milk. Rows whose id column is empty are
            // skipped.
            if (r.Metin("kaynak") != "girdi" && !Cevir.Bos(r["sut_kabul_id"])) h.Sut.Add(r.Tam("sut_kabul_id"));
            else if (r.Metin("kaynak") == "girdi" && !Cevir.Bos(r["girdi_lot_id"])) h.Girdi.Add(r.Tam("girdi_lot_id"));
        }
        return h;
    }

    /// <summary>
    /// Maps a type code to its display name, falling back to the code itself.
    /// </summary>
    private static string TurAdi(string tur) => tur == "karisik" ? "karışık" : Turler.TryGetValue(tur, out var ad) ? ad : tur;
}
