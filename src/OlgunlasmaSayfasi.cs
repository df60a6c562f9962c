/*
 * Builds the ripening dashboard for cheese batches that are ripening or ready, grouped by storage
 * room, with temperature badges, an editable weight and brine-salt table per room, and summary
 * counters. Ciz reads the batches once into a per-room dictionary and then walks the active rooms.
 * For each room it collects Girdi records that the room's save button hands to TartimKaydet.
 * TartimKaydet and HazirIsaretle change batch rows and then call b.Yenile, which redraws the whole
 * page from fresh data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace MandiraLot;

/// <summary>Olgunlaşma panosu: odalardaki olgunlaşan partiler, oda sıcaklığı, salamura kontrolü.</summary>
public static class OlgunlasmaSayfasi
{
    /// <summary>
    /// Formats the integer counters in the summary cards so they do not follow the user's culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Pairs a batch id with its two input fields. The fields are created while drawing, but their
    /// values are read only when the save button is clicked.
    /// </summary>
    private sealed record Girdi(long PartiId, SayiAlani Tartim, SayiAlani Tuz);

    /// <summary>
    /// Builds the page's root element and returns it. Each call re-queries the database, so every
    /// refresh shows the current batch states.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var bugun = Ml.Bugun();
        // Maps room id to that room's batches. The SQL ORDER BY keeps each room's list sorted by
        // ripening start, then id.
        var partiler = new Dictionary<long, List<Kayit>>();
        foreach (var p in app.Db.Satirlar(
                     "SELECT * FROM `uretim_partisi` WHERE `durum` IN ('olgunlasiyor','hazir') ORDER BY `olgunlasma_bas` ASC, `id` ASC"))
        {
            var oda = p.Tam("depo_oda_id");
            if (!partiler.TryGetValue(oda, out var liste))
            {
                partiler[oda] = liste = [];
            }

            liste.Add(p);
        }

        // Only batches whose room appears in this list are drawn. Batches in an inactive room, or
        // a room of another type, count nowhere on the page.
        var odalar = app.Db.Satirlar(
            "SELECT * FROM `depo_oda` WHERE `aktif` = 1 AND `tur` IN ('salamura_odasi','olgunlasma_odasi','soguk_depo') ORDER BY `kod`");
        // Batches whose depo_oda_id reads as 0 are shown under a pseudo-room with id 0, appended
        // after the real rooms. It has no temperature section.
        if (partiler.ContainsKey(0))
        {
            odalar.Add(new Kayit { ["id"] = 0L, ["kod"] = "—", ["ad"] = "Oda atanmamış partiler" });
        }

        // Opens a new product-lot form prefilled with the batch id. The batch is announced and the
        // page refreshed only when YeniKayit returns something, so a cancelled form changes
        // nothing.
        void MamulAc(long pid)
        {
            if (Gezgin.YeniKayit("mamul_lot", new { PartiId = pid }) is not null)
            {
                KayitIslemleri.Duyur("uretim_partisi", pid);
                b.Yenile();
            }
        }

        var yonetici = app.Kimlik.Yonetici;
        var bloklar = new List<System.Windows.UIElement>();
        // Page-wide totals, summed across all rooms and shown in the summary cards.
        var toplamKg = 0m;
        var kilitli = 0;
        var paketlenebilir = 0;
        foreach (var oda in odalar)
        {
            var odaId = oda.Tam("id");
            // A room without batches gets an empty list, so its table shows the empty message.
            var odaPartileri = partiler.GetValueOrDefault(odaId) ?? [];
            var ek = new WrapPanel();
            // Temperature badges and the target range exist only for real rooms.
            if (odaId != 0)
            {
                var son = Ml.OdaSonOlcum(app, odaId);
                var mPeriyot = oda.Tam("olcum_periyodu_saat");
                void EkBaslik(UIElement e)
                {
                    if (e is FrameworkElement fe)
                    {
                        fe.Margin = new Thickness(0, 0, 6, 4);
                    }

                    ek.Children.Add(e);
                }

                // A missing or non-positive measurement period falls back to 8 hours.
                var periyot = mPeriyot > 0 ? mPeriyot : 8;
                if (son is null)
                {
                    EkBaslik(Ui.Rozet("Sıcaklık kaydı yok", "kirmizi", true));
                }
                else
                {
                    // Hours since the last reading. An unparseable time falls back to now, giving
                    // 0 hours, so it is never flagged late. Example: a reading 10 hours old with
                    // an 8-hour period shows the red badge "Ölçüm gecikti (10 sa)".
                    var saat = (decimal)(Saat.Simdi - (Cevir.Tarih(son["tarih_saat"]) ?? Saat.Simdi)).TotalHours;
                    EkBaslik(Ui.Rozet(Ml.L(son["olculen_deger"], 1) + " °C",
                        son.Tam("uygun") == 1 ? "yesil" : "kirmizi", true));
                    EkBaslik(Ui.Rozet(saat > periyot ? "Ölçüm gecikti (" + Ml.L(saat, 0) + " sa)" : Tr.TarihSaatBicim(son["tarih_saat"]),
                        saat > periyot ? "kirmizi" : "gri", true));
                }

                // A missing target limit is shown as 0.
                EkBaslik(Ui.Yazi(
                    "Hedef " + Ml.L(oda["hedef_sicaklik_min"] ?? 0, 1) + " / " + Ml.L(oda["hedef_sicaklik_max"] ?? 0, 1) + " °C",
                    true, 12, false, true));
            }

            var satirlar = new List<object[]>();
            var girdiler = new List<Girdi>();
            var odaKg = 0m;
            foreach (var p in odaPartileri)
            {
                var urun = Ml.Satir(app, "urun", p["urun_id"]);
                // Batches whose product row is missing are skipped entirely, so they add to no kg
                // total or counter.
                if (urun is null)
                {
                    continue;
                }

                // Only the unpackaged weight counts toward the room and page totals. Example: a
                // 120 kg batch with 30 kg packaged adds 90 kg.
                var kalanKg = Ml.PartiKg(p) - p.Ondalik("paketlenen_kg");
                odaKg += kalanKg;
                var minGun = Ml.MinGun(urun);
                // gun counts days from ripening start to today, and kalanKilit counts days from
                // today to min_bitis. A missing date gives 0, and a kalanKilit of 0 counts as
                // unlocked.
                var gun = Cevir.Bos(p["olgunlasma_bas"]) ? 0 : Ml.GunFark(p["olgunlasma_bas"], bugun);
                var kalanKilit = Cevir.Bos(p["min_bitis"]) ? 0 : Ml.GunFark(bugun, p["min_bitis"]);
                // Every drawn batch goes into exactly one of the two counters.
                if (kalanKilit > 0)
                {
                    kilitli++;
                }
                else
                {
                    paketlenebilir++;
                }

                var cigSut = urun.Bool("cig_sutten");
                var pid = p.Id;

                UIElement eylem;
                if (kalanKilit > 0)
                {
                    var uyari = Ui.Yazi((cigSut ? "60 gün kilidi" : "Kilitli") + ": " + kalanKilit + " gün", true, 12, false, false);
                    // A locked raw-milk batch never gets an early-pack button. A locked
                    // pasteurised batch gets one only when the user is a manager, and it opens the
                    // same lot form as normal packing.
                    eylem = cigSut || !yonetici
                        ? uyari
                        : Ui.Yatay(6, uyari, Ui.Buton("Erken paketle", "hayalet", "kutu", () => MamulAc(pid),
                            "Yalnız yönetici, gerekçe yazarak"));
                }
                else
                {
                    // Once the lock has passed, Paketle is always offered. "Hazır" is added only
                    // while the batch is still olgunlasiyor; for hazir batches the second item is
                    // null.
                    eylem = Ui.Yatay(6,
                        Ui.Buton("Paketle", "basari", "kutu", () => MamulAc(pid)),
                        p.Metin("durum") == "olgunlasiyor"
                            ? Ui.Buton("Hazır", "hayalet", null,
                                () => HazirIsaretle(app, b, pid))
                            : null);
                }

                var fireYuzde = p.Ondalik("fire_yuzde");
                // The waste warning applies only when the product has a positive target, and then
                // only when the batch's waste percentage exceeds it.
                var fireUyari = urun.Ondalik("hedef_fire") > 0 && fireYuzde > urun.Ondalik("hedef_fire");
                // Both inputs start empty, and the tooltip shows the last stored value instead.
                // Fields left blank are skipped on save, so they do not overwrite data.
                var kgAlan = Ui.Sayi(null, null, 1, null, false);
                kgAlan.SabitBasamak = false;
                kgAlan.Width = 96;
                kgAlan.ToolTip = p.Ondalik("son_tartim_kg") > 0 ? "Son tartım " + Ml.L(p["son_tartim_kg"], 1) + " kg" : "Güncel kg";
                var tuzAlan = Ui.Sayi(null, null, 1, "%", false);
                tuzAlan.SabitBasamak = false;
                tuzAlan.Width = 96;
                tuzAlan.ToolTip = p["salamura_tuz"] is not null ? "Son ölçüm %" + Ml.L(p["salamura_tuz"], 1) : "Salamura tuzu";
                girdiler.Add(new Girdi(pid, kgAlan, tuzAlan));
                var tuzHucre = new StackPanel();
                tuzHucre.Children.Add(tuzAlan);
                // The ordinal string comparison gives date order only because both values are
                // assumed to share the same year-first text format. The badge appears on or after
                // the due date.
                if (!Cevir.Bos(p["salamura_sonraki"]) && string.CompareOrdinal(p.Metin("salamura_sonraki"), bugun) <= 0)
                {
                    var r = Ui.Rozet("kontrol zamanı", "turuncu", true);
                    r.Margin = new Thickness(0, 4, 0, 0);
                    tuzHucre.Children.Add(r);
                }

                var urunHucre = new WrapPanel();
                urunHucre.Children.Add(Ui.Yazi(urun.Metin("ad") + " ", false, 13, false, false));
                if (cigSut)
                {
                    urunHucre.Children.Add(Ui.Rozet("çiğ süt", "turuncu", true));
                }

                // The cell order must match the column list of the table built below.
                satirlar.Add([
                    Ui.IkiSatir(p.Metin("parti_no"), Cevir.Bos(p["raf_konum"]) ? null : p.Metin("raf_konum")),
                    urunHucre,
                    MlArayuz.IlerlemeSatiri(gun, minGun, (int)urun.Tam("hedef_olgunlasma_gun"),
                        gun + ". gün · en erken " + Tr.TarihBicim(p["min_bitis"]) + " · hedef " + Tr.TarihBicim(p["planlanan_bitis"])),
                    Ml.L(p["cikan_yas_kg"], 1),
                    kgAlan,
                    p.Ondalik("son_tartim_kg") > 0
                    ? Ui.Rozet("%" + Ml.L(fireYuzde, 1), fireUyari ? "kirmizi" : "yesil", true)
                    : (object)"—",
                    tuzHucre,
                    eylem
                ]);
            }

            toplamKg += odaKg;
            var kapasite = oda.Ondalik("kapasite_kg");
            // Occupancy is the unpackaged kg over capacity. Example: 450 kg in a 600 kg room shows
            // "(%75 dolu)". It is omitted when capacity is 0.
            var baslik = (oda.Metin("kod") + " " + oda.Metin("ad")).Trim() + " · " + Ml.L(odaKg, 0) + " kg" +
                         (kapasite > 0 ? " (%" + Ml.L(odaKg / kapasite * 100, 0) + " dolu)" : string.Empty);
            var tablo = Ui.Tablo([
                new TabloSutunu("Parti", false, "Auto"),
                new TabloSutunu("Ürün", false, "1.4*"),
                new TabloSutunu("Gün sayacı", false, "2*", 180),
                new TabloSutunu("Giriş kg", true, "Auto"),
                new TabloSutunu("Güncel kg"),
                new TabloSutunu("Fire", true, "Auto"),
                new TabloSutunu("Salamura tuz"),
                new TabloSutunu("")
            ], satirlar, null, null, "Bu odada olgunlaşan parti yok.");
            var sicaklik = Ui.Sayi(null, null, 1, "°C");
            sicaklik.SabitBasamak = false;
            sicaklik.Width = 110;
            var duzeltici = Ui.Metin(null, null, "Limit dışıysa düzeltici faaliyet");
            duzeltici.Width = 300;
            // The lambda captures this room's id and girdiler list, and reads the temperature and
            // corrective-action fields when it is clicked. Each room's button therefore saves only
            // its own batches.
            var kaydetBtn = Ui.Buton("Tartım / ölçümleri kaydet", "ana", "kaydet",
                () => TartimKaydet(app, b, odaId, girdiler, sicaklik.Deger, duzeltici.Deger));
            UIElement altEylem;
            // The pseudo-room gets only the save button. TartimKaydet ignores temperature for room
            // 0 anyway.
            if (odaId != 0)
            {
                var etiket = Ui.Yazi("Oda sıcaklığı", true, 13, false, true);
                etiket.VerticalAlignment = VerticalAlignment.Center;
                altEylem = Ui.Yatay(8, etiket, sicaklik, duzeltici, kaydetBtn);
            }
            else
            {
                altEylem = kaydetBtn;
            }

            if (altEylem is FrameworkElement fm)
            {
                fm.Margin = new Thickness(14, 4, 14, 14);
            }

            if (ek.Children.Count > 0)
            {
                ek.Margin = new Thickness(14, 12, 14, 4);
            }

            bloklar.Add(Ui.Kart(Ui.Dikey(8, ek.Children.Count > 0 ? ek : null, tablo, altEylem), baslik));
        }

        // The empty-state card appears only when there are no rooms and no unassigned batches,
        // because the pseudo-room would otherwise be counted.
        if (odalar.Count == 0)
        {
            bloklar.Add(Ui.Kart(Ui.Bos("Tanımlı salamura / olgunlaşma odası yok. Üretim › Odalar ve depolar ekranından ekleyin.", "depo")));
        }

        var ozet = Ui.Izgara(
        [
            Ui.Istatistik("Olgunlaşmadaki ürün", Ml.L(toplamKg, 0) + " kg", "saat", "mor"),
            Ui.Istatistik("Kilitli parti", kilitli.ToString(Inv), "kilit", "gri", "Minimum süre dolmadı"),
            Ui.Istatistik("Paketlenebilir parti", paketlenebilir.ToString(Inv), "kutu", "yesil")
        ]);
        var panel = Ui.Dikey(16, ozet);
        foreach (var blok in bloklar)
        {
            panel.Children.Add(blok);
        }

        panel.Children.Add(Ui.Ipucu(
            "Çiğ sütten üretilen peynirde en az 60 gün olgunlaştırma TGK Peynir Tebliği gereğidir; " +
            "bu kilit hiçbir yetkiyle aşılamaz. Pastörize ürünlerde minimum süreden önce paketlemeyi yalnız yönetici " +
            "gerekçe yazarak yapabilir. Fire = (giriş kg − güncel kg) / giriş kg."));
        return panel;
    }

    /// <summary>Tartım ve tuz ölçümlerini kaydeder (boş bırakılanlar atlanır), fire kontrolü yapar.</summary>
    private static void TartimKaydet(Uygulama app, SayfaBaglami b, long odaId,
        List<Girdi> girdiler, decimal? sicaklik, string? duzeltici)
    {
        // One today value is used for every row saved in this call.
        var bugun = Ml.Bugun();
        var kayit = 0;
        var uyari = new List<string>();
        // If Dene returns false, the method returns before notifying or refreshing.
        if (!KayitIslemleri.Dene(app, () =>
            {
                // Every batch update, quality log and room temperature entry is made inside this
                // single Islem call.
                app.Db.Islem(() =>
                {
                    foreach (var g in girdiler)
                    {
                        var p = Ml.Satir(app, "uretim_partisi", g.PartiId);
                        // The batch is re-read because its state may have changed since the page
                        // was drawn. Batches that have left olgunlasiyor or hazir are skipped.
                        if (p is null || (p.Metin("durum") != "olgunlasiyor" && p.Metin("durum") != "hazir"))
                        {
                            continue;
                        }

                        var deger = new Kayit();
                        var tartim = g.Tartim.Deger;
                        // Only a positive weight is stored. A zero or blank weight leaves the
                        // previous weighing as it is.
                        if (tartim is { } tGercek && tGercek > 0)
                        {
                            deger["son_tartim_kg"] = tGercek;
                            deger["son_tartim_tarihi"] = bugun;
                        }

                        var tuz = g.Tuz.Deger;
                        // Any entered salt value, including 0, updates the batch and also writes a
                        // separate quality record tied to the batch and room.
                        if (tuz is { } tuzGercek)
                        {
                            deger["salamura_tuz"] = tuzGercek;
                            deger["salamura_kontrol"] = bugun;
                            app.Kaydet("kalite_kaydi", new Kayit
                            {
                                ["kayit_turu"] = "salamura_tuz",
                                ["tarih_saat"] = Tr.Simdi(),
                                ["depo_oda_id"] = odaId != 0 ? odaId : null,
                                ["parti_id"] = g.PartiId,
                                ["olculen_deger"] = tuzGercek,
                                ["aciklama"] = "Olgunlaşma panosundan salamura kontrolü"
                            }, secenek: KaydetSecenek.SessizSecenek);
                        }

                        // A row with no weight and no salt is neither saved nor counted.
                        if (deger.Count == 0)
                        {
                            continue;
                        }

                        app.Kaydet("uretim_partisi", deger, g.PartiId);
                        kayit++;
                        // The batch is reloaded after saving, and the waste check uses whatever
                        // fire_yuzde the saved row now holds. The null-forgiving operator assumes
                        // the row still exists inside the same Islem.
                        var guncel = Ml.Satir(app, "uretim_partisi", g.PartiId)!;
                        var u = Ml.Satir(app, "urun", guncel["urun_id"]);
                        if (u is not null && u.Ondalik("hedef_fire") > 0 && guncel.Ondalik("fire_yuzde") > u.Ondalik("hedef_fire"))
                        {
                            uyari.Add(guncel.Metin("parti_no") + " firesi %" + Ml.L(guncel["fire_yuzde"], 1) +
                                      " (hedef %" + Ml.L(u["hedef_fire"], 1) + ")");
                        }
                    }

                    // The room temperature is logged once per save, and only for a real room. A
                    // blank or whitespace corrective action is stored as null, otherwise it is
                    // trimmed.
                    if (sicaklik is not null && odaId != 0)
                    {
                        app.Kaydet("kalite_kaydi", new Kayit
                        {
                            ["kayit_turu"] = "oda_sicakligi",
                            ["tarih_saat"] = Tr.Simdi(),
                            ["depo_oda_id"] = odaId,
                            ["olculen_deger"] = sicaklik,
                            ["duzeltici_faaliyet"] = string.IsNullOrWhiteSpace(duzeltici) ? null : duzeltici.Trim()
                        }, secenek: KaydetSecenek.SessizSecenek);
                        kayit++;
                    }
                });
            }))
        {
            return;
        }

        // The count covers updated batches plus the temperature entry. Example: two weighings and
        // one temperature give "3 kayıt güncellendi." Any waste overrun turns the message into a
        // warning listing each affected batch.
        app.Bildir(uyari.Count > 0 ? "uyari" : "basari", kayit + " kayıt güncellendi." +
            (uyari.Count > 0 ? " Hedef fireyi aşan: " + string.Join("; ", uyari) : string.Empty));
        // Announces both tables with id 0 rather than per row, since several rows may have
        // changed.
        KayitIslemleri.Duyur("uretim_partisi", 0);
        KayitIslemleri.Duyur("kalite_kaydi", 0);
        b.Yenile();
    }

    /// <summary>
    /// Moves a ripening batch to hazir, but only after its minimum ripening date. Batches already
    /// hazir, or missing, are left untouched without any message.
    /// </summary>
    private static void HazirIsaretle(Uygulama app, SayfaBaglami b, long pid)
    {
        var p = Ml.Satir(app, "uretim_partisi", pid);
        if (p is null || p.Metin("durum") != "olgunlasiyor")
        {
            return;
        }

        if (!KayitIslemleri.Dene(app, () =>
            {
                // The check runs on the batch row read before Dene. When today sorts before
                // min_bitis, the Hata is thrown ahead of Kaydet, so the status stays olgunlasiyor.
                if (string.CompareOrdinal(Ml.Bugun(), p.Metin("min_bitis")) < 0)
                {
                    throw new Hata(p.Metin("parti_no") + " minimum olgunlaşma süresini doldurmadı (" +
                                   Tr.TarihBicim(p["min_bitis"]) + ").");
                }

                app.Kaydet("uretim_partisi", new Kayit { ["durum"] = "hazir" }, pid);
            }))
        {
            return;
        }

        app.Bildir("basari", p.Metin("parti_no") + " hazır olarak işaretlendi; paketlemeye açıldı.");
        KayitIslemleri.Duyur("uretim_partisi", pid);
        b.Yenile();
    }
}
