/*
 * Builds WPF elements for a record-tracking module: ripening progress bars, a fixed-choice segment
 * control, summary panels for producer, customer, tank, batch and product-lot records, and two
 * dashboard widgets. The detail methods read fields from the given Kayit and, where needed, run
 * parameterised SQL through app.Db. They turn the values into Ui.Istatistik cards, lay the cards
 * out in two-column grids, and wrap them in a titled section. Some cost and balance cards appear
 * only when Ml.Yetkili allows it. Clicks go through Gezgin to open records, pages or reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;
using Cevir = CY.Veri.Cevir;

namespace MandiraLot
{
    /// <summary>
    /// Modül arayüz yardımcıları.
    /// </summary>
    public static class MlArayuz
    {
        // ---------------------------------------------------- olgunlaşma göstergeleri

        /// <summary>
        /// Olgunlaşma ilerleme çubuğu: en erken paketlenebilecek gün (min_olg) sınırına göre.
        /// </summary>
        public static FrameworkElement Ilerleme(int gecen, int min, int hedef, double genislik = 0)
        {
            // Ml.Ilerleme turns the day counts into a fill ratio, a colour and the day count shown
            // in the tooltip, so the tooltip may differ from the hedef argument.
            var (oran, renk, hedefGun) = Ml.Ilerleme(gecen, min, hedef);
            var cubuk = Ui.IlerlemeCubugu(oran, renk, 8);
            cubuk.ToolTip = $"{gecen} / {hedefGun} gün";
            cubuk.VerticalAlignment = VerticalAlignment.Center;
            cubuk.MinWidth = 80;
            // A fixed width is applied only for a positive value; the default 0 leaves sizing to
            // the layout, with the 80 minimum still in force.
            if (genislik > 0) cubuk.Width = genislik;
            return cubuk;
        }

        /// <summary>Izgara/liste hücreleri için: ilerleme çubuğu + "x / y gün" etiketi.</summary>
        public static FrameworkElement IlerlemeSatiri(int gecen, int min, int hedef, string alt)
        {
            // Each call builds a new bar, so the bar and its caption under it are stacked in their
            // own panel and never shared between cells.
            var yig = new StackPanel();
            yig.Children.Add(Ilerleme(gecen, min, hedef));
            var yz = Ui.Yazi(alt, true, 11.5, false, true);
            yz.Margin = new Thickness(0, 3, 0, 0);
            yig.Children.Add(yz);
            return yig;
        }

        /// <summary>Önceden sabit secenek kümesi (segment denetimi) — hareket türü gibi sabit seçimler için.</summary>
        public static Border SecimDugmeleri(IEnumerable<(string Anahtar, string Etiket)> secenekler,
            string? secili, Action<string> secildi)
        {
            // The options are materialised once so that the index used below follows the same
            // order the labels were given to the segment.
            var liste = secenekler.ToList();
            // The segment gets no-op actions here; the real handlers are attached afterwards so
            // each button can report its own key instead of its label.
            var kutu = Ui.Segment(liste.Select(s => (s.Etiket, s.Anahtar == secili, new Action(() => { }))));
            // If the segment's child is not a Panel, no handler is attached and picking an option
            // calls nothing.
            var panel = kutu.Child as Panel;
            if (panel != null)
            {
                int i = 0;
                // This assumes the segment creates one RadioButton per option, in option order, so
                // the running counter lines each button up with its entry in liste.
                foreach (var dugme in panel.Children.OfType<RadioButton>())
                {
                    // The key is copied into a local so each lambda captures its own value rather
                    // than the shared counter.
                    string anahtar = liste[i++].Anahtar;
                    dugme.Checked += (_, _) => secildi(anahtar);
                }
            }
            return kutu;
        }

        // ---------------------------------------------------- detay panelleri (Widgets)

        private static Button IzlemeDugmesi(string etiket, string tur, long id) =>
            Ui.Buton(etiket, "ikincil", "hedef", () => Gezgin.Sayfa("lot-izleme", new { Tur = tur, Id = id }));

        /// <summary>
        /// Puts elements side by side in a WrapPanel, overwriting each FrameworkElement's margin
        /// with 8 right and 6 bottom so wrapped rows stay spaced; other UIElements are added with
        /// no margin change.
        /// </summary>
        private static UIElement Satir(params UIElement[] ogeler)
        {
            var s = new WrapPanel();
            foreach (var o in ogeler)
            {
                if (o is FrameworkElement fe) fe.Margin = new Thickness(0, 0, 8, 6);
                s.Children.Add(o);
            }
            return s;
        }

        /// <summary>Üretici özeti: 30 günlük süt/yağ, blokaj durumu, antibiyotik, cari bakiye.</summary>
        public static object UreticiDetay(Kayit u, Uygulama app)
        {
            // Totals the producer's last 30 days, leaving out lines marked 'ret'. l is accepted
            // litres and g counts distinct intake dates. yt and yl cover only lines with a fat
            // value, so yt / yl is a litre-weighted fat average. For example, 100 L at 4.0 plus 50
            // L at 3.4 gives 570 / 150 = 3.80.
            long uid = u.Id;
            var son = app.Db.Satir(
                "SELECT COALESCE(SUM(k.`litre`),0) AS l, COUNT(DISTINCT t.`tarih`) AS g, " +
                "SUM(CASE WHEN k.`yag` IS NOT NULL THEN k.`litre` * k.`yag` ELSE 0 END) AS yt, " +
                "SUM(CASE WHEN k.`yag` IS NOT NULL THEN k.`litre` ELSE 0 END) AS yl " +
                "FROM `sut_kabul_kalem` k JOIN `sut_kabul` t ON t.`id` = k.`sut_kabul_id` " +
                "WHERE k.`uretici_id` = ? AND k.`kabul_durumu` <> 'ret' AND t.`tarih` >= ?",
                uid, Ml.TarihEkle(Ml.Bugun(), -30));
            // The positive count comes from the record's own field, not from this query; the
            // card's threshold caption comes from the sector setting, defaulting to 3.
            long anti = u.Tam("antibiyotik_sayisi");
            var ist = new List<UIElement>
            {
                Ui.Istatistik("Son 30 gün teslim", Ml.L(son?["l"] ?? 0, 0) + " L", "damla", "mavi",
                    (son?.Tam("g") ?? 0) + " gün"),
                Ui.Istatistik("Ortalama yağ (30 gün)",
                    (son?.Ondalik("yl") ?? 0) > 0 ? "%" + Ml.L((son!.Ondalik("yt") / son.Ondalik("yl")), 2) : "—",
                    "sut", "turkuaz"),
                Ui.Istatistik("Antibiyotik pozitif (90 gün)", anti.ToString(Ml.Inv), "uyari",
                    anti > 0 ? "kirmizi" : "yesil", "Eşik: " + app.SektorAyarTam("antibiyotik_blokaj_esigi", 3)),
            };
            // The balance card is added only when Ml.Yetkili passes for these two names, so the
            // grid can hold three or four cards.
            if (Ml.Yetkili(app, "muhasebe", "sut_kabul"))
            {
                decimal bak = Ml.UreticiBakiye(app, uid);
                // The amount is shown without its sign. The sign sets the colour and caption
                // instead: positive is green with the first caption, negative is orange with the
                // second, and zero is green with "Kapalı".
                ist.Add(Ui.Istatistik("Cari bakiye", CY.Veri.Tr.ParaBicim(Math.Abs(bak)), "cuzdan",
                    bak >= 0 ? "yesil" : "turuncu",
                    bak > 0 ? "Mandıranın borcu" : bak < 0 ? "Üreticinin yem/avans borcu" : "Kapalı"));
            }
            // When the status is not 'blokeli' the warning slot receives null.
            var yig = Ui.Dikey(10,
                u.Metin("durum") == "blokeli"
                    ? Ui.Uyari("Üretici antibiyotik nedeniyle BLOKELİ: süt kabulü yapılamaz. Blokajı yalnız yönetici kaldırabilir (durumu \"Aktif\" yapın).", "hata") : null,
                Satir(IzlemeDugmesi("Lot izleme (ileri)", "uretici", uid)),
                Ui.Izgara(ist, 2));
            return Ui.Bolum("Özet", yig);
        }

        /// <summary>Müşteri özeti: bakiye, risk kullanımı, son tahsilat + giden lotlar bağlantısı.</summary>
        public static object MusteriDetay(Kayit m, Uygulama app)
        {
            decimal bakiye = Ml.MusteriBakiye(app, m.Id);
            decimal limit = m.Ondalik("risk_limiti");
            // Picks the single latest collection; several on one date are ordered by id, so the
            // most recently inserted wins.
            var tah = app.Db.Satir(
                "SELECT `tarih`, `tutar` FROM `cari_hareket` WHERE `musteri_id` = ? AND `tur` = 'tahsilat' ORDER BY `tarih` DESC, `id` DESC LIMIT 1",
                m.Id);
            var yig = Ui.Dikey(10,
                Ui.Izgara(new UIElement[]
                {
                    Ui.Istatistik("Bakiye", CY.Veri.Tr.ParaBicim(bakiye), "cuzdan", bakiye > 0 ? "turuncu" : "yesil",
                        bakiye > 0 ? "Müşterinin borcu" : "Alacak yok"),
                    Ui.Istatistik("Risk kullanımı",
                        limit > 0 ? "%" + Ml.L(bakiye / limit * 100, 0) : "Limit yok", "kalkan",
                        limit > 0 && bakiye > limit ? "kirmizi" : "mavi",
                        limit > 0 ? "Limit " + CY.Veri.Tr.ParaBicim(limit) : null),
                    Ui.Istatistik("Son tahsilat", tah != null ? CY.Veri.Tr.TarihBicim(tah["tarih"]) : "—", "para",
                        "yesil", tah != null ? CY.Veri.Tr.ParaBicim(tah["tutar"]) : null),
                }, 2),
                Satir(IzlemeDugmesi("Bu müşteriye giden lotlar", "musteri", m.Id)));
            return Ui.Bolum("Özet", yig);
        }

        /// <summary>Tank özeti: kabul/ret, ort. yağ-protein, kullanım/kayıp, beslediği partiler.</summary>
        public static object TankDetay(Kayit t, Uygulama app)
        {
            // A closed tank's last card shows the loss recorded at closing; an open tank's shows
            // the litres still in it, always green.
            bool kapali = t.Metin("durum") == "kapandi";
            var ist = new UIElement[]
            {
                Ui.Istatistik("Kabul edilen", Ml.L(t["toplam_litre"], 1) + " L", "damla", "mavi",
                    "Ret: " + Ml.L(t["ret_litre"], 1) + " L"),
                Ui.Istatistik("Ort. yağ / protein", Ml.Yuzde(t["ort_yag"], 2) + " / " + Ml.Yuzde(t["ort_protein"], 2), "sut", "turkuaz"),
                Ui.Istatistik("Kullanılan / çiğ satış", Ml.L(t["kullanilan_litre"], 1) + " / " + Ml.L(t["cig_satis_litre"], 1) + " L", "fabrika", "mor"),
                Ui.Istatistik(kapali ? "Kayıp (kapanışta)" : "Tankta kalan",
                    Ml.L(kapali ? t["kayip_litre"] : t["kalan_litre"], 1) + " L", kapali ? "uyari" : "depo",
                    kapali && t.Ondalik("kayip_litre") > 0 ? "turuncu" : "yesil"),
            };
            // Lists the batches that drew from this tank. Consumption lines with kaynak 'sut'
            // pointing at the tank id are summed per batch, oldest batch first.
            var partiler = app.Db.Satirlar(
                "SELECT p.`id`, p.`parti_no`, p.`tarih`, p.`urun_id`, SUM(u.`miktar`) AS litre " +
                "FROM `uretim_tuketim` u JOIN `uretim_partisi` p ON p.`id` = u.`uretim_partisi_id` " +
                "WHERE u.`kaynak` = 'sut' AND u.`sut_kabul_id` = ? " +
                "GROUP BY p.`id`, p.`parti_no`, p.`tarih`, p.`urun_id` ORDER BY p.`tarih`", t.Id);
            // The row-click handler indexes partiler, which works because Select keeps the query's
            // row order.
            var tablo = Ui.Tablo(
                new TabloSutunu[] { new TabloSutunu("Parti"), "Tarih", new TabloSutunu("Ürün", false, "2*"), "Litre:sag" },
                partiler.Select(r => new object[]
                {
                    r.Metin("parti_no"), CY.Veri.Tr.TarihBicim(r["tarih"]), app.GorunumAdi("urun", r.Tam("urun_id")),
                    Ml.L(r["litre"], 1) + " L",
                }).ToList(),
                null,
                i => Gezgin.Ac("uretim_partisi", partiler[i].Id),
                "Henüz üretimde kullanılmadı.");
            var yig = Ui.Dikey(10,
                t.Metin("durum") == "ret"
                    ? Ui.Uyari("Tank antibiyotik pozitif: süt imha edilmeli, üretimde kullanılamaz.", "hata") : null,
                Ui.Izgara(ist, 2),
                Ui.UstBaslik("Bu tanktan süt çeken partiler"),
                tablo,
                Satir(IzlemeDugmesi("Lot izleme", "tank", t.Id)));
            return Ui.Bolum("Tank özeti", yig);
        }

        /// <summary>Parti özeti: randıman vs hedef (sapma kırmızı), maliyet, olgunlaşma.</summary>
        public static object PartiDetay(Kayit p, Uygulama app)
        {
            // Randıman is litres of milk per kg of fresh output. For example, 1,000 L giving 125
            // kg is 8.00 L/kg. Zero output yields 0, which the card shows as "—" instead of
            // dividing.
            var urun = Ml.Satir(app, "urun", p["urun_id"]);
            decimal cikan = p.Ondalik("cikan_yas_kg");
            decimal randiman = cikan > 0 ? p.Ondalik("kullanilan_sut_litre") / cikan : 0m;
            decimal? sapma = p.OndalikVeyaNull("randiman_sapma");
            // The card turns red only when the stored deviation exists and its magnitude exceeds
            // the sector threshold, 8 by default.
            decimal esik = app.SektorAyarOndalik("randiman_sapma_esigi", 8m);
            var ist = new List<UIElement>
            {
                Ui.Istatistik("Randıman", randiman > 0 ? Ml.L(randiman, 2) + " L/kg" : "—", "olcu",
                    sapma.HasValue && Math.Abs(sapma.Value) > esik ? "kirmizi" : "yesil",
                    "Hedef " + Ml.L(urun?["hedef_randiman"] ?? 0, 2) +
                        (sapma.HasValue ? " · sapma %" + Ml.L(sapma, 1) : "")),
                Ui.Istatistik("Süt / çıkan", Ml.L(p["kullanilan_sut_litre"], 0) + " L → " + Ml.L(cikan, 1) + " kg", "sut", "mavi",
                    p["ort_yag"] != null ? "Süt yağı %" + Ml.L(p["ort_yag"], 2) : null),
            };
            // Total and per-kg cost cards need Ml.Yetkili for these two names. The per-kg caption
            // says the net figure follows the last weighing when son_tartim_kg is positive.
            if (Ml.Yetkili(app, "muhasebe", "kalite"))
            {
                ist.Add(Ui.Istatistik("Toplam maliyet", CY.Veri.Tr.ParaBicim(p["toplam_maliyet"]), "hesap", "turuncu",
                    "Süt " + CY.Veri.Tr.ParaBicim(p["sut_maliyeti"]) + " · girdi " + CY.Veri.Tr.ParaBicim(p["girdi_maliyeti"])));
                ist.Add(Ui.Istatistik("Kg maliyeti", CY.Veri.Tr.ParaBicim(p["net_kg_maliyet"]), "para", "mor",
                    p.Ondalik("son_tartim_kg") > 0 ? "Son tartıma göre (net)" : "Yaş kg üzerinden"));
            }
            var yig = Ui.Dikey(10);
            // Warnings go first: the nonconformity banner, then any free-text warnings stored on
            // the batch, then the stats grid.
            if (p.Metin("durum") == "uygunsuz")
                yig.Children.Add(Ui.Uyari("Parti UYGUNSUZ: paketleme ve sevkiyat kapalı. Kalite sorumlusu düzeltici faaliyetle \"serbest bırakma gerekçesi\" yazıp durumu değiştirebilir.", "hata"));
            if (!Cevir.Bos(p["uyarilar"]))
                yig.Children.Add(Ui.Uyari(p.Metin("uyarilar"), "uyari"));
            yig.Children.Add(Ui.Izgara(ist, 2));
            // The ripening block needs a start date, a status of olgunlasiyor or hazir, and a
            // product row; otherwise it is omitted entirely.
            if (!Cevir.Bos(p["olgunlasma_bas"]) && (p.Metin("durum") is "olgunlasiyor" or "hazir") && urun != null)
            {
                int gecen = Ml.GunFark(p["olgunlasma_bas"], Ml.Bugun());
                int min = Ml.MinGun(urun);
                // The dates are compared as text with ordinal ordering; the batch stays locked
                // while today's text sorts before min_bitis.
                bool kilitli = string.CompareOrdinal(Ml.Bugun(), p.Metin("min_bitis")) < 0;
                yig.Children.Add(Ui.UstBaslik("Olgunlaşma"));
                yig.Children.Add(IlerlemeSatiri(gecen, min, (int)urun.Tam("hedef_olgunlasma_gun"),
                    gecen + ". gün · en erken paketleme " + CY.Veri.Tr.TarihBicim(p["min_bitis"]) +
                    " · planlanan " + CY.Veri.Tr.TarihBicim(p["planlanan_bitis"])));
                if (kilitli)
                {
                    // The hint counts the days from today to min_bitis, with a stronger wording
                    // for products flagged cig_sutten.
                    yig.Children.Add(Ui.Ipucu((urun.Bool("cig_sutten") ? "Çiğ süt peyniri: 60 gün kilidi (aşılamaz), " : "Minimum süre kilidi, ") +
                        Ml.GunFark(Ml.Bugun(), p["min_bitis"]) + " gün kaldı."));
                }
                else
                {
                    // Packing is offered only once the minimum-date lock has passed.
                    yig.Children.Add(Satir(Ui.Buton("Paketle (mamul lot oluştur)", "ana", "kutu",
                        () =>
                        {
                            // KayitIslemleri.Duyur is called for this batch only when
                            // Gezgin.YeniKayit returns a non-null result; a null result skips it.
                            if (Gezgin.YeniKayit("mamul_lot", new { PartiId = p.Id }) != null)
                                KayitIslemleri.Duyur("uretim_partisi", p.Id);
                        })));
                }
            }
            yig.Children.Add(Satir(IzlemeDugmesi("Lot izleme (geri / ileri)", "parti", p.Id)));
            return Ui.Bolum("Randıman, maliyet ve olgunlaşma", yig);
        }

        /// <summary>Mamul özeti; geri çağırılmışsa durum şeridi.</summary>
        public static object MamulDetay(Kayit l, Uygulama app)
        {
            // Ml.RafOmruYuzde may return null, which shows as "—".
            var raf = Ml.RafOmruYuzde(app, l);
            // skt is the number of days from today to the expiry date, or null when no expiry is
            // stored.
            int? skt = Cevir.Bos(l["skt"]) ? null : Ml.GunFark(Ml.Bugun(), l["skt"]);
            var ist = new UIElement[]
            {
                Ui.Istatistik("Kalan stok", l.Tam("kalan_adet") + " adet", "kutu", "mavi", Ml.L(l["kalan_kg"], 1) + " kg"),
                Ui.Istatistik("SKT / TETT", CY.Veri.Tr.TarihBicim(l["skt"]), "takvim",
                    skt is < 0 ? "kirmizi" : skt <= 15 ? "turuncu" : "yesil",
                    skt != null ? (skt < 0 ? "SKT geçti" : skt + " gün kaldı") : null),
                Ui.Istatistik("Kalan raf ömrü", raf != null ? "%" + Ml.L(raf, 0) : "—", "saat", "turkuaz"),
            };
            var yig = Ui.Dikey(10,
                l.Metin("durum") == "geri_cagrildi"
                    ? Ui.Uyari("Bu lot GERİ ÇAĞRILDI: satış ve sevkiyat kilitli.", "hata") : null,
                Ui.Izgara(ist, 2),
                Satir(IzlemeDugmesi("Lot izleme", "mamul", l.Id)));
            return Ui.Bolum("Stok ve raf ömrü", yig);
        }

        // =========================================================== PANO GÖSTERGELERİ

        /// <summary>Süt & Kabul panosunun üstü: bugünkü iki vardiya, tanklar ve süt dengesi.</summary>
        public static object PanoSut(Uygulama app)
        {
            string bugun = Ml.Bugun();
            // Sabah / akşam vardiyasının özeti.
            var satirlar = new List<object[]>();
            foreach (var (vardiya, etiket) in new[] { ("sabah", "Sabah"), ("aksam", "Akşam") })
            {
                // Totals today's intake for one shift. yt sums litres × average fat per intake, so
                // yt / litre is volume-weighted. Intakes without ort_yag add litres but no fat.
                var o = app.Db.Satir("SELECT COALESCE(SUM(`toplam_litre`),0) AS l, COALESCE(SUM(`ret_litre`),0) AS r, " +
                                     "COALESCE(SUM(`toplam_litre` * COALESCE(`ort_yag`,0)),0) AS yt " +
                                     "FROM `sut_kabul` WHERE `tarih` = ? AND `vardiya` = ?", bugun, vardiya);
                decimal litre = o.Ondalik("l");
                satirlar.Add([
                    etiket,
                    Ml.L(litre, 0) + " L",
                    litre > 0 ? "%" + Ml.L(o.Ondalik("yt") / litre, 2) : "—",
                    o.Ondalik("r") > 0 ? Ui.Rozet(Ml.L(o["r"], 0) + " L", "kirmizi", true) : (object)"—",
                ]);
            }
            var bugunTablo = Ui.Tablo(new TabloSutunu[] { "Bugün", "Kabul:sag", "Ort. yağ:sag", "Ret:sag" },
                satirlar, null, null, "Kayıt bulunamadı.");

            // Tanklardaki bekleyen süt (en eski önce).
            var tanklar = app.Db.Satirlar(
                "SELECT * FROM `sut_kabul` WHERE `durum` = 'acik' AND `kalan_litre` > 0 ORDER BY `tarih`, `id` LIMIT 6");
            var tankSatir = tanklar.Select(t =>
            {
                // The arrival time is taken as 18:00 for the evening shift and 07:00 otherwise. If
                // the text does not parse, it falls back to now, giving 0 hours.
                var giris = Cevir.Tarih(t.Metin("tarih") + (t.Metin("vardiya") == "aksam" ? " 18:00:00" : " 07:00:00")) ?? Saat.Simdi;
                decimal saat = (decimal)(Saat.Simdi - giris).TotalHours;
                return new object[]
                {
                    Ui.Baglanti(t.Metin("tank_lot_no"), () => Gezgin.Ac("sut_kabul", t.Id)),
                    Ml.L(t["kalan_litre"], 0) + " L",
                    saat > 24 ? Ui.Rozet(Ml.L(saat, 0) + " saat", "kirmizi", true) : Ui.Rozet(Ml.L(Math.Max(0, saat), 0) + " saat", "yesil", true),
                };
            }).ToList();
            var tankTablo = Ui.Tablo(new TabloSutunu[] { new TabloSutunu("Tank lotu", false, "2*"), "Kalan:sag", "Bekleme:sag" },
                tankSatir, null, null, "Açık tank yok.");

            // Bu ayın süt dengesi — kayıp yüzde eşiği aşarsa kırmızı.
            var denge = Ml.SutDengesi(app, CY.Veri.Tr.AyBasi(), bugun);
            decimal kayipEsigi = app.SektorAyarOndalik("sut_kayip_esigi", 1.5m);
            var sutPerf = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            var baslik = Ui.Yazi("Süt dengesi (bu ay): kayıp ", false, 13, false, true);
            baslik.VerticalAlignment = VerticalAlignment.Center;
            sutPerf.Children.Add(baslik);
            var rozet = Ui.Rozet(Ml.L(denge.Kayip, 0) + " L · %" + Ml.L(denge.KayipYuzde, 2),
                denge.KayipYuzde > kayipEsigi ? "kirmizi" : "yesil", true);
            rozet.Margin = new Thickness(4, 0, 8, 0);
            sutPerf.Children.Add(rozet);
            sutPerf.Children.Add(Ui.Baglanti("ayrıntı", () => Gezgin.Rapor("sut-dengesi")));

            var yig = Ui.Dikey(10,
                bugunTablo,
                Ui.UstBaslik("Tanklarda bekleyen süt"),
                tankTablo,
                sutPerf);
            yig.Margin = new Thickness(0, 0, 0, 12);
            return yig;
        }

        /// <summary>Olgunlaşan partiler: planlanan bitişi en yakın 8 parti.</summary>
        public static object PanoOlgunlasma(Uygulama app)
        {
            string bugun = Ml.Bugun();
            var satirlar = new List<object[]>();
            var idler = new List<long>();
            // Takes at most eight ripening or ready batches with a start date, soonest planned end
            // first.
            foreach (var p in app.Db.Satirlar(
                "SELECT * FROM `uretim_partisi` WHERE `durum` IN ('olgunlasiyor','hazir') AND `olgunlasma_bas` IS NOT NULL " +
                "ORDER BY `planlanan_bitis` ASC LIMIT 8"))
            {
                var urun = Ml.Satir(app, "urun", p["urun_id"]);
                // Batches whose product row is missing are skipped, so the table can show fewer
                // than eight rows. idler is filled only after a row is added, so it stays aligned
                // with satirlar.
                if (urun == null) continue;
                int gecen = Ml.GunFark(p["olgunlasma_bas"], bugun);
                int kalan = Ml.GunFark(bugun, p["min_bitis"]);
                // A positive count of days to min_bitis gives a grey lock badge, for example
                // "Kilitli: 3 gün". Otherwise the batch reads "Hazır" once today reaches the
                // planned end, and "Paketlenebilir" before it.
                var durum = kalan > 0 ? Ui.Rozet((urun.Bool("cig_sutten") ? "60 gün kilidi: " : "Kilitli: ") + kalan + " gün", "gri", true)
                    : string.CompareOrdinal(bugun, p.Metin("planlanan_bitis")) >= 0 ? Ui.Rozet("Hazır", "yesil", true)
                    : Ui.Rozet("Paketlenebilir", "sari", true);
                satirlar.Add([p.Metin("parti_no"), urun.Metin("ad"),
                    Ilerleme(gecen, Ml.MinGun(urun), (int)urun.Tam("hedef_olgunlasma_gun")), gecen + ". gün", durum]);
                idler.Add(p.Id);
            }
            var tablo = Ui.Tablo(
                new TabloSutunu[]
                {
                    new TabloSutunu("Parti"), new TabloSutunu("Ürün", false, "2*"), new TabloSutunu("Olgunlaşma", false, "1.4*"),
                    new TabloSutunu("Gün", true), new TabloSutunu("Durum"),
                },
                satirlar, null,
                i => Gezgin.Ac("uretim_partisi", idler[i]),
                "Olgunlaşan parti yok.");
            var ac = Ui.Baglanti("Olgunlaşma panosu", () => Gezgin.Sayfa("olgunlasma"));
            ac.Margin = new Thickness(12, 0, 0, 12);
            return Ui.Dikey(10, tablo, ac);
        }
    }
}
