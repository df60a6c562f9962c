/*
 * Builds a WPF lot traceability page from the page context's `tur`, `id` and `q` parameters. It
 * shows one of four views: search hits across six tables, the latest packaged finished lots, a
 * not-found warning, or the full chain for one starting record. The full chain lists production
 * batches with their tank lots, producers, input lots and HACCP records going back, and finished
 * lots, shipments and affected customers going forward. Navigation rewrites `b.Parametreler` and
 * calls `b.Yenile()`, so each search or row click runs `Ciz` again with new parameters.
 * `GeriCagir` starts a recall inside `app.Db.Islem`, and `Rapor` writes the same chains to a PDF.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace MandiraLot;

public static class LotIzlemeSayfasi
{
    /// <summary>
    /// Ids and counts are formatted with the invariant culture, so an id written into the page
    /// parameters is plain digits that `Cevir.SayisalMi`/`Cevir.Tam` can read back on the next
    /// render.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Maps an older `v` parameter, which holds table names, to the `tur` keys the page uses. It is
    /// consulted only when `tur` is not already a known key. The ordinal comparer means case must
    /// match exactly.
    /// </summary>
    private static readonly Dictionary<string, string> VHarita = new(StringComparer.Ordinal)
    {
        ["mamul_lot"] = "mamul", ["uretim_partisi"] = "parti", ["sut_kabul"] = "tank",
        ["girdi_lot"] = "girdi", ["uretici"] = "uretici", ["musteri"] = "musteri"
    };

    /// <summary>
    /// Returns a plain layout for the search, recent-lots and not-found views, and a `SayfaIcerigi`
    /// with a subtitle and a report action only when a chain is drawn.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var turler = Ml.IzleTurleri;
        var tur = Ml.Metin(b.Al("tur"));
        var sId = Ml.Metin(b.Al("id"));
        // A missing or non-numeric id becomes 0, and 0 is treated below as "no starting record".
        long id = Cevir.SayisalMi(sId) ? Cevir.Tam(sId) : 0;
        string q = Ml.Metin(b.Al("q"));
        // Example: with `tur` empty and `v=sut_kabul`, `tur` becomes "tank". A valid `tur` is
        // never overridden by `v`.
        if (!turler.ContainsKey(tur) && VHarita.TryGetValue(Ml.Metin(b.Al("v")), out var eskiTur))
        {
            tur = eskiTur;
        }

        var ara = Ui.Metin(null, q, "Lot no, parti no, tank lotu, girdi lotu, üretici ya da müşteri");
        ara.Width = 460;

        // Clears every parameter, including `tur` and `id`, so a new search always goes through
        // the search branch instead of staying on the current record. An empty or blank box leaves
        // no parameters, which shows the recent-lots view.
        void Sorgula()
        {
            b.Parametreler.Clear();
            if (!string.IsNullOrWhiteSpace(ara.Deger))
            {
                b.Parametreler["q"] = ara.Deger.Trim();
            }

            b.Yenile();
        }

        // Replaces all parameters with just the type and id. This drops `q`, so the reloaded page
        // skips the search and goes straight to the chain.
        void Al(string t, long i)
        {
            b.Parametreler.Clear();
            b.Parametreler["tur"] = t;
            b.Parametreler["id"] = i.ToString(Inv);
            b.Yenile();
        }

        ara.Kutu.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Sorgula(); };
        var giris = Ui.Kart(Ui.Yatay(8, ara, Ui.Buton("İzle", "ana", "ara", () => Sorgula())));

        // Searching happens only when there is a query and no usable start. If `tur` and `id` are
        // already valid, `q` is ignored.
        if (q.Length > 0 && (!turler.ContainsKey(tur) || id == 0))
        {
            var db = app.Db;
            // The search value is computed once and reused for every placeholder in all six
            // queries.
            string p = db.AraDegeri(q);
            var bulunan = new List<(string, long, string)>();
            void Ara(string t, string sql, Func<Kayit, string> ad)
            {
                // The number of `?` in the built SQL decides how many copies of `p` are bound. The
                // `girdi` query joins three `AraIfadesi` conditions, so it binds as many values as
                // those three fragments have placeholders.
                int qs = sql.Count(c => c == '?');
                // Each table contributes at most 10 rows, so the hit list holds at most 60
                // entries.
                foreach (var r in db.Satirlar(sql + " LIMIT 10", Enumerable.Repeat<object>(p, qs).ToArray()))
                {
                    bulunan.Add((t, r.Id, ad(r)));
                }
            }

            Ara("mamul", "SELECT `id`, `lot_no` FROM `mamul_lot` WHERE " + db.AraIfadesi("`lot_no`"), r => r.Metin("lot_no"));
            Ara("parti", "SELECT `id`, `parti_no` FROM `uretim_partisi` WHERE " + db.AraIfadesi("`parti_no`"), r => r.Metin("parti_no"));
            Ara("tank", "SELECT `id`, `tank_lot_no` FROM `sut_kabul` WHERE " + db.AraIfadesi("`tank_lot_no`") + " OR " + db.AraIfadesi("`fis_no`"), r => r.Metin("tank_lot_no"));
            // The label uses the supplier lot number and falls back to the internal record number
            // when the supplier lot is empty.
            Ara("girdi", "SELECT `id`, `girdi_adi`, `lot_kayit_no`, `tedarikci_lot_no` FROM `girdi_lot` WHERE " + db.AraIfadesi("`lot_kayit_no`") + " OR " + db.AraIfadesi("`tedarikci_lot_no`") + " OR " + db.AraIfadesi("`girdi_adi`"), r => r.Metin("girdi_adi") + " · " + (r.Metin("tedarikci_lot_no") is { Length: > 0 } tp ? tp : r.Metin("lot_kayit_no")));
            Ara("uretici", "SELECT `id`, `ad_soyad`, `kod` FROM `uretici` WHERE " + db.AraIfadesi("`ad_soyad`") + " OR " + db.AraIfadesi("`kod`"), r => r.Metin("kod") + " · " + r.Metin("ad_soyad"));
            Ara("musteri", "SELECT `id`, `unvan` FROM `musteri` WHERE " + db.AraIfadesi("`unvan`"), r => r.Metin("unvan"));

            // With exactly one hit, `tur` and `id` are set locally and execution falls through to
            // the chain view without a reload. Zero or several hits show the table, and zero shows
            // its empty message.
            if (bulunan.Count == 1)
            {
                (tur, id, _) = bulunan[0];
            }
            else
            {
                // The badge text is looked up in `turler` by the tag given to `Ara`, so every tag
                // used above must be a key there. Clicking row k calls `Al` with that hit's type
                // and id.
                var sonucTablo = Ui.Tablo(
                    [new TabloSutunu("Tür"), new TabloSutunu("Kayıt", false, "3*")],
                    bulunan.Select(x => (object[])[Ui.Rozet(turler[x.Item1], "mavi"), x.Item3]).ToList(),
                    null, k => Al(bulunan[k].Item1, bulunan[k].Item2),
                    "Eşleşen kayıt bulunamadı.", false, null, false);
                return Ui.Dikey(16, giris, Ui.Kart(sonucTablo, "Arama sonuçları"));
            }
        }

        // Reached when there is neither a query nor a valid start. It lists the 8 finished lots
        // with the highest ids, and a click opens the chain for that lot as type "mamul".
        if (!turler.ContainsKey(tur) || id == 0)
        {
            var son = app.Db.Satirlar("SELECT * FROM `mamul_lot` ORDER BY `id` DESC LIMIT 8");
            var sonTablo = Ui.Tablo(
                [new TabloSutunu("Mamul lot"), new TabloSutunu("Ürün", false, "2*"), "Paketleme", new TabloSutunu("Durum")],
                son.Select(l => (object[])[l.Metin("lot_no"), app.GorunumAdi("urun", l.Tam("urun_id")), Tr.TarihBicim(l["paketleme_tarihi"]),
                    Ui.Rozet(Ml.MamulDurum.GetValueOrDefault(l.Metin("durum"), l.Metin("durum")), l.Metin("durum") == "geri_cagrildi" ? "kirmizi" : "gri")]).ToList(),
                null, k => Al("mamul", son[k].Id),
                "Henüz mamul lot yok.", true, null, false);
            return Ui.Dikey(16, giris, Ui.Kart(sonTablo, "Son paketlenen lotlar"),
                Ui.Ipucu("5996 sayılı Kanun izlenebilirlik yükümlülüğü (bir adım geri, bir adım ileri) için: başlangıç noktası girin; sistem tüm zinciri tek ekranda gösterir."));
        }

        // An empty `Baslik` is how an unresolvable type/id pair is detected.
        var coz = Ml.IzleCoz(app, tur, id);
        if (coz.Baslik.Length == 0)
        {
            return Ui.Dikey(16, giris, Ui.Uyari("Kayıt bulunamadı."));
        }

        // Both directions start from the same `coz.Kimlikler`. The backward result has one entry
        // per production batch, and each entry carries its own tank (`Sut`), input (`Girdi`) and
        // HACCP (`Kalite`) lists.
        var geriAgac = Ml.IzleGeri(app, coz.Kimlikler);
        var ileri = Ml.IzleIleri(app, coz.Kimlikler);

        var icerik = Ui.Dikey(16, giris);

        // The tank-lot figure sums each batch's list, so a tank lot used in two batches counts
        // twice. Negative per-customer kg is clamped to zero before summing: a customer at -5 kg
        // adds 0, not -5.
        icerik.Children.Add(Ui.DengeliIzgara([
            Ui.Istatistik("Üretim partisi", geriAgac.Count.ToString(Inv), "fabrika", "mor"),
            Ui.Istatistik("Tank lotu", geriAgac.Sum(g => g.Sut.Count).ToString(Inv), "sut", "mavi"),
            Ui.Istatistik("Mamul lot", ileri.Mamul.Count.ToString(Inv), "kutu", "turuncu"),
            Ui.Istatistik("Etkilenen müşteri", ileri.Musteriler.Count.ToString(Inv), "bina", ileri.Musteriler.Count > 0 ? "kirmizi" : "yesil",
                Ml.L(ileri.Musteriler.Values.Sum(m => Math.Max(0m, m.Kg)), 1) + " kg piyasada")
        ]));

        // The recall card appears only for the "kalite" permission and when there are finished
        // lots. `GeriCagir` checks both again when clicked.
        if (Ml.Yetkili(app, "kalite") && ileri.Mamul.Count > 0)
        {
            var gerekce = Ui.Metin(null, null, "Gerekçe (ör. antibiyotik kalıntısı şüphesi, müşteri şikâyeti)");
            gerekce.Width = 460;
            // `gerekce.Deger` is read when the button is clicked, not when the page is drawn, so
            // text typed afterwards is used.
            var buton = Ui.Buton("Geri çağırma başlat", "tehlike", "uyari", () => GeriCagir(app, b, coz.Baslik, ileri, gerekce.Deger!));
            icerik.Children.Add(Ui.Kart(Ui.Dikey(10, Ui.Yatay(8, gerekce, buton), Ui.Ipucu(
                "Zincirdeki " + ileri.Mamul.Count + " mamul lot \"geri çağrıldı\" durumuna alınır (satış ve sevkiyat kilitlenir), kalite kaydı açılır. "
                + "Resmi bildirim (il/ilçe tarım müdürlüğü) ayrıca yapılmalıdır.")), "Geri çağırma"));
        }

        // Geri izleme: mamul lot → paketleme partisi → pastörizasyon → süt tank lotu → üreticiler
        foreach (var g in geriAgac)
        {
            var p = g.Parti;
            var urun = g.Urun;
            var baslik = new WrapPanel();
            baslik.Children.Add(Ui.Baglanti(p.Metin("parti_no"), () => Gezgin.Ac("uretim_partisi", p.Id)));
            var ozet = Ui.Yazi(
                " · " + (urun?.Metin("ad") ?? string.Empty) + " · " + Tr.TarihBicim(p["tarih"])
                + " · " + Ml.L(p["kullanilan_sut_litre"], 0) + " L → " + Ml.L(p["cikan_yas_kg"], 1) + " kg"
                + " · pastörizasyon " + ((urun?.Bool("cig_sutten") == true) ? "yok (çiğ süt ürünü)"
                    : Ml.L(p["past_sicaklik"] ?? 0, 1) + " °C / " + p.Tam("past_sure_sn") + " sn") + " ", false, 13, false, false);
            ozet.VerticalAlignment = VerticalAlignment.Center;
            baslik.Children.Add(ozet);
            // Any `haccp_uygun` value other than 1 is shown as nonconforming in red.
            baslik.Children.Add(Ui.Rozet(p.Tam("haccp_uygun") == 1 ? "HACCP uygun" : "HACCP uygunsuz", p.Tam("haccp_uygun") == 1 ? "yesil" : "kirmizi"));

            // The batch section has the header, a tank-lot table whose producer column is built by
            // `UreticiSatirlari`, and an input-lot table where a missing expiry date shows a dash.
            var bolum = Ui.Dikey(10, baslik, Ui.UstBaslik("Süt (tank lotları ve üreticiler)"),
                Ui.Tablo([new TabloSutunu("Tank lotu"), new TabloSutunu("Kabul"), new TabloSutunu("Partide", true), new TabloSutunu("Üreticiler (litre, yağ, antibiyotik)", false, "3*")],
                    g.Sut.Select(s => (object[])[
                        Ui.Baglanti(s.Tank.Metin("tank_lot_no"), () => Gezgin.Ac("sut_kabul", s.Tank.Id)),
                        Tr.TarihBicim(s.Tank["tarih"]), Ml.L(s.Miktar, 0) + " L",
                        Ui.Yazi(string.Join("\n", UreticiSatirlari(app, s.Kalemler)), false, 12, false, true)
                    ]).ToList(), null, null, "Kayıt bulunamadı.", true, null, false),
                Ui.UstBaslik("Girdi ve ambalaj lotları"),
                Ui.Tablo([new TabloSutunu("Kayıt"), new TabloSutunu("Girdi", false, "2*"), new TabloSutunu("Tedarikçi", false, "1.4*"), "Tedarikçi lot", "SKT",
                    "Miktar:sag"],
                    g.Girdi.Select(x => (object[])[
                        Ui.Baglanti(x.Lot.Metin("lot_kayit_no"), () => Gezgin.Ac("girdi_lot", x.Lot.Id)),
                        x.Lot.Metin("girdi_adi"), x.Lot.Metin("tedarikci"), x.Lot.Metin("tedarikci_lot_no"),
                        Cevir.Bos(x.Lot["skt"]) ? "—" : Tr.TarihBicim(x.Lot["skt"]), Tr.SayiKisa(x.Miktar, 3) + " " + x.Lot.Metin("birim")
                    ]).ToList(), null, null, "Girdi kaydı yok.", true, null, true));
            // The HACCP table is added only when the batch has records, unlike the tank and input
            // tables, which show empty messages.
            if (g.Kalite.Count > 0)
            {
                bolum.Children.Add(Ui.UstBaslik("Partinin HACCP kayıtları"));
                bolum.Children.Add(Ui.Tablo([new TabloSutunu("Zaman"), new TabloSutunu("Kayıt"), "Değer:sag", new TabloSutunu("Sonuç"), new TabloSutunu("Düzeltici faaliyet", false, "3*")],
                    g.Kalite.Select(k => (object[])[
                        Tr.TarihSaatBicim(k["tarih_saat"]), app.Goster("kalite_kaydi", "kayit_turu", k["kayit_turu"]),
                        k["olculen_deger"] is null ? "—" : Ml.L(k["olculen_deger"], 2) + " " + k.Metin("birim"),
                        Ui.Rozet(k.Tam("uygun") == 1 ? "Uygun" : "Limit dışı", k.Tam("uygun") == 1 ? "yesil" : "kirmizi"),
                        Tr.Kisalt(k.Metin("duzeltici_faaliyet"), 80)
                    ]).ToList(), null, null, "Kayıt bulunamadı.", true, null, false));
            }
            icerik.Children.Add(Ui.Kart(bolum, "Geri izleme · " + p.Metin("parti_no")));
        }

        // With no batches, only the forward chain follows, and this card explains why the backward
        // part is empty.
        if (geriAgac.Count == 0)
        {
            icerik.Children.Add(Ui.Kart(Ui.Bos("Bu başlangıç noktasından üretim partisine ulaşılamadı (henüz üretimde kullanılmamış).", "hedef")));
        }

        // İleri izleme: mamul lotlar ve müşteriler
        var mamulListe = ileri.Mamul.Values.ToList();
        // `mamulListe` is a fixed list taken from `ileri.Mamul.Values`, so row index k in the
        // click handler points at the same lot that was drawn in row k.
        var mamulTablo = Ui.Tablo(
            [new TabloSutunu("Mamul lot"), new TabloSutunu("Ürün", false, "2*"), "Paketleme", "SKT",
                "Adet / kalan:sag", new TabloSutunu("Durum")],
            mamulListe.Select(l => (object[])[
                l.Metin("lot_no"), app.GorunumAdi("urun", l.Tam("urun_id")), Tr.TarihBicim(l["paketleme_tarihi"]),
                Tr.TarihBicim(l["skt"]), l.Tam("adet") + " / " + l.Tam("kalan_adet"),
                Ui.Rozet(Ml.MamulDurum.GetValueOrDefault(l.Metin("durum"), l.Metin("durum")), l.Metin("durum") == "geri_cagrildi" ? "kirmizi" : l.Metin("durum") == "satista" ? "yesil" : "gri")
            ]).ToList(), null, k => Gezgin.Ac("mamul_lot", mamulListe[k].Id), "Paketlenmiş mamul lot yok.", true, null, true);
        var sevkTablo = Ui.Tablo(
            ["Tarih", new TabloSutunu("İrsaliye"), new TabloSutunu("Tür"), new TabloSutunu("Müşteri", false, "2*"), new TabloSutunu("Lot"),
                "Adet:sag", "Kg:sag"],
            ileri.Sevk.Select(r =>
            {
                // Unknown document types are shown as their raw value. Returns ("iade") get a
                // yellow badge and everything else blue.
                string turAdi = r.Metin("belge_turu") switch { "satis" => "Satış", "iade" => "İade", "numune" => "Numune", "imha" => "İmha", var t => t };
                return (object[])[
                    Tr.TarihBicim(r["s_tarih"]), r.Metin("belge_no"), Ui.Rozet(turAdi, r.Metin("belge_turu") == "iade" ? "sari" : "mavi"),
                    Cevir.Bos(r["musteri_id"]) ? "—" : app.GorunumAdi("musteri", r.Tam("musteri_id")),
                    ileri.Mamul.TryGetValue(r.Tam("mamul_lot_id"), out var ml) ? ml.Metin("lot_no") : string.Empty,
                    r.Tam("adet").ToString(Inv), Ml.L(r["kg"], 1)
                ];
            }).ToList(), null, k => Gezgin.Ac("sevkiyat", ileri.Sevk[k].Tam("sevkiyat_id")), "Sevkiyat yok.", true, null, true);
        var musteriler = ileri.Musteriler.Values.ToList();
        // A missing customer record shows "?", and its link does nothing. The WhatsApp cell holds
        // a button only when `Ml.Whatsapp` returns a value, otherwise the cell is null.
        var musteriTablo = Ui.Tablo(
            [new TabloSutunu("Müşteri", false, "2*"), new TabloSutunu("Yetkili", false, "1.3*"), "Telefon", new TabloSutunu("Lotlar", false, "2*"),
                "Net adet:sag", "Net kg:sag", "Son sevk", new TabloSutunu(string.Empty)],
            musteriler.Select(m => (object[])[
            Ui.Baglanti(m.Musteri?.Metin("unvan") ?? "?", () => { if (m.Musteri is not null) Gezgin.Ac("musteri", m.Musteri.Id); }),
            m.Musteri?.Metin("yetkili"), Cevir.Bos(m.Musteri?["telefon"]) ? "—" : Tr.TelefonBicim(m.Musteri!.Metin("telefon")),
            string.Join(", ", m.Lotlar), m.Adet.ToString(Inv), Ml.L(m.Kg, 1), Tr.TarihBicim(m.Son),
            Ml.Whatsapp(m.Musteri?.Metin("telefon"), Ml.GeriCagirmaMesaji(app, m)) is { } wa ? Ui.Buton("WhatsApp", "hayalet", "whatsapp",
                () => Ileti.Baglanti(wa)) : null!
            ]).ToList(), null, null, "Piyasaya çıkan ürün yok.", true, null, true);
        icerik.Children.Add(Ui.Kart(Ui.Dikey(10, mamulTablo, Ui.UstBaslik("Sevkiyatlar"), sevkTablo, Ui.UstBaslik("Etkilenen müşteriler"), musteriTablo), "İleri izleme"));

        // The resolved title becomes the subtitle, and the report button reuses the chain results
        // already loaded here without querying again.
        var sonuc = new SayfaIcerigi(icerik) { AltBaslik = coz.Baslik };
        sonuc.Aksiyonlar.Add(Ui.Buton("İzlenebilirlik raporu (A4)", "hayalet", "yazdir", () => Rapor(app, coz.Baslik, geriAgac, ileri)));
        return sonuc;
    }

    /// <summary>
    /// Produces one line per producer item, shared by the screen and the PDF. An item with
    /// `antibiyotik` "pozitif" and `kabul_durumu` "ret" ends in ", AB+, ret)". An item with null
    /// `yag` leaves out the fat part, and anything other than "pozitif" gives "AB−".
    /// </summary>
    private static IEnumerable<string> UreticiSatirlari(Uygulama app, List<Kayit> kalemler)
    {
        return kalemler.Select(k => app.GorunumAdi("uretici", k.Tam("uretici_id")) + " (" + Ml.L(k["litre"], 0) + " L"
            + (k["yag"] is null ? string.Empty : ", %" + Ml.L(k["yag"], 2)) + ", "
            + (k.Metin("antibiyotik") == "pozitif" ? "AB+" : "AB−") + (k.Metin("kabul_durumu") == "ret" ? ", ret" : string.Empty) + ")");
    }

    /// <summary>
    /// Steps run in a fixed order: permission check, non-empty check, user confirmation, the
    /// writes, then the notices and reload. Any failed step returns before the next one.
    /// </summary>
    private static void GeriCagir(Uygulama app, SayfaBaglami b, string baslik, Ml.IleriIz ileri, string gerekce)
    {
        if (!Ml.Yetkili(app, "kalite"))
        {
            app.Bildir("hata", "Geri çağırmayı kalite sorumlusu ya da yönetici başlatır."); return;
        }

        if (ileri.Mamul.Count == 0)
        {
            app.Bildir("uyari", "Bu zincirde paketlenmiş mamul lot yok; geri çağrılacak ürün bulunmuyor."); return;
        }

        if (!Ileti.Sor("Bu zincirdeki tüm mamul lotlar geri çağrılacak ve satışa kapatılacak. Emin misiniz?", "Geri çağırma", "Geri çağır", "Vazgeç"))
        {
            return;
        }

        // If `KayitIslemleri.Dene` returns false, the method leaves without the success notice,
        // change announcements or refresh.
        if (!KayitIslemleri.Dene(app, () => app.Db.Islem(() =>
        {
            var lotlar = new List<string>();
            foreach (var l in ileri.Mamul.Values)
            {
                var durum = l.Metin("durum");
                // Lots already recalled or destroyed are not written again, but they are still
                // listed in the quality record's description.
                if (durum != "geri_cagrildi" && durum != "imha")
                {
                    app.Kaydet("mamul_lot", new Kayit { ["durum"] = "geri_cagrildi" }, l.Id);
                }
                lotlar.Add(l.Metin("lot_no"));
            }

            // Uses the same clamp to zero as the statistic card, so the recorded kg matches the
            // "kg piyasada" figure shown.
            decimal sevkKg = ileri.Musteriler.Values.Sum(m => Math.Max(0, m.Kg));
            // `First()` has an element because of the count check above. The quality record links
            // only the first lot and its batch, and the other lots appear only in the description
            // text.
            var ilk = ileri.Mamul.Values.First();
            long kalite = app.Kaydet("kalite_kaydi", new Kayit
            {
                ["kayit_turu"] = "geri_cagirma",
                ["tarih_saat"] = Tr.Simdi(),
                ["parti_id"] = ilk.Tam("parti_id"),
                ["mamul_lot_id"] = ilk.Id,
                ["durum"] = "acik",
                ["aciklama"] = "Geri çağırma — başlangıç: " + baslik + ". Lotlar: " + string.Join(", ", lotlar) + ". Gerekçe: " + (string.IsNullOrWhiteSpace(gerekce) ? "belirtilmedi" : gerekce.Trim())
            }, null, null, KaydetSecenek.SessizSecenek);
            // The customer count and rounded kg are written afterwards with `Guncelle`, keyed by
            // the id that `Kaydet` returned for the new record.
            app.Db.Guncelle("kalite_kaydi", new Kayit { ["etkilenen_musteri"] = (long)ileri.Musteriler.Count, ["sevk_edilen_kg"] = Ml.Yuvarla(sevkKg, 1) }, kalite);
        })))
        {
            return;
        }

        app.Bildir("basari", ileri.Mamul.Count + " mamul lot geri çağrıldı ve satışa kapatıldı; " + ileri.Musteriler.Count + " müşteri etkilendi. Müşteri listesi ve mesaj şablonu aşağıdadır.");
        // Both changed tables are announced after a successful write. Then `b.Yenile()` redraws
        // this page so the lots show as recalled.
        KayitIslemleri.Duyur("mamul_lot");
        KayitIslemleri.Duyur("kalite_kaydi");
        b.Yenile();
    }

    /// <summary>
    /// Writes the backward and forward chains as text tables, then exports them. Free-text fields
    /// go through `BelgeBicim.Kacis`. The trailing integer arrays list zero-based indexes of the
    /// quantity columns, for example `[5, 6]` are Adet and Kg.
    /// </summary>
    private static void Rapor(Uygulama app, string baslik, List<Ml.GeriIz> geri, Ml.IleriIz ileri)
    {
        var y = BelgeServisi.Yazici(app, "Lot izlenebilirlik raporu", baslik, null, DateTime.Today);
        y.Kutu("İzlenebilirlik raporu", "Başlangıç: " + BelgeBicim.Kacis(baslik) + " · Rapor zamanı: " + Tr.TarihSaatBicim(Tr.Simdi()));
        foreach (var g in geri)
        {
            var p = g.Parti;
            var urun = g.Urun;
            y.Bolum("Geri izleme · " + p.Metin("parti_no"));
            y.Paragraf(BelgeBicim.Kacis(p.Metin("parti_no") + " · " + (urun?.Metin("ad") ?? string.Empty) + " · " + Tr.TarihBicim(p["tarih"])
                + " · " + Ml.L(p["kullanilan_sut_litre"], 0) + " L → " + Ml.L(p["cikan_yas_kg"], 1) + " kg · pastörizasyon "
                + ((urun?.Bool("cig_sutten") == true) ? "yok (çiğ süt ürünü)" : Ml.L(p["past_sicaklik"] ?? 0, 1) + " °C / " + p.Tam("past_sure_sn") + " sn"))
                + " · **" + (p.Tam("haccp_uygun") == 1 ? "HACCP uygun" : "HACCP uygunsuz") + "**");
            // The tank table is always written, even when empty. Input and HACCP tables below are
            // written only when they have rows.
            y.Tablo(["Tank lotu", "Kabul", "Partide", "Üreticiler (litre, yağ, antibiyotik)"],
                g.Sut.Select(s => (IReadOnlyList<string>)[
                    s.Tank.Metin("tank_lot_no"), Tr.TarihBicim(s.Tank["tarih"]), Ml.L(s.Miktar, 0) + " L",
                    BelgeBicim.Kacis(string.Join("\n", UreticiSatirlari(app, s.Kalemler)))]).ToList(), [2]);
            if (g.Girdi.Count > 0)
            {
                y.Tablo(["Kayıt", "Girdi", "Tedarikçi", "Tedarikçi lot", "SKT", "Miktar"],
                    g.Girdi.Select(x => (IReadOnlyList<string>)[
                        x.Lot.Metin("lot_kayit_no"), BelgeBicim.Kacis(x.Lot.Metin("girdi_adi")), BelgeBicim.Kacis(x.Lot.Metin("tedarikci")), x.Lot.Metin("tedarikci_lot_no"),
                        Cevir.Bos(x.Lot["skt"]) ? "—" : Tr.TarihBicim(x.Lot["skt"]), Tr.SayiKisa(x.Miktar, 3) + " " + x.Lot.Metin("birim")]).ToList(), [5]);
            }
            if (g.Kalite.Count > 0)
            {
                y.Tablo(["Zaman", "Kayıt", "Değer", "Sonuç", "Düzeltici faaliyet"],
                    g.Kalite.Select(k => (IReadOnlyList<string>)[
                        Tr.TarihSaatBicim(k["tarih_saat"]), app.Goster("kalite_kaydi", "kayit_turu", k["kayit_turu"]),
                        k["olculen_deger"] is null ? "—" : Ml.L(k["olculen_deger"], 2) + " " + k.Metin("birim"),
                        k.Tam("uygun") == 1 ? "Uygun" : "Limit dışı",
                        BelgeBicim.Kacis(Tr.Kisalt(k.Metin("duzeltici_faaliyet"), 80))]).ToList());
            }
        }

        y.Bolum("İleri izleme");
        // Document types here are labelled through `app.Goster`, not the fixed switch used on
        // screen.
        y.Tablo(["Mamul lot", "Ürün", "Paketleme", "SKT", "Adet / kalan", "Durum"],
            ileri.Mamul.Values.Select(l => (IReadOnlyList<string>)[
                l.Metin("lot_no"), BelgeBicim.Kacis(app.GorunumAdi("urun", l.Tam("urun_id"))), Tr.TarihBicim(l["paketleme_tarihi"]), Tr.TarihBicim(l["skt"]),
                l.Tam("adet") + " / " + l.Tam("kalan_adet"), Ml.MamulDurum.GetValueOrDefault(l.Metin("durum"), l.Metin("durum"))]).ToList(), [4]);
        if (ileri.Sevk.Count > 0)
        {
            y.Tablo(["Tarih", "İrsaliye", "Tür", "Müşteri", "Lot", "Adet", "Kg"],
                ileri.Sevk.Select(r =>
                    (IReadOnlyList<string>)[
                    Tr.TarihBicim(r["s_tarih"]), r.Metin("belge_no"), app.Goster("sevkiyat", "belge_turu", r["belge_turu"]),
                    Cevir.Bos(r["musteri_id"]) ? "—" : BelgeBicim.Kacis(app.GorunumAdi("musteri", r.Tam("musteri_id"))),
                    ileri.Mamul.TryGetValue(r.Tam("mamul_lot_id"), out var ml) ? ml.Metin("lot_no") : string.Empty,
                    r.Tam("adet").ToString(Inv), Ml.L(r["kg"], 1)]).ToList(), [5, 6]);
        }

        y.Bolum("Etkilenen müşteriler");
        // With no customers, a note replaces the table.
        if (ileri.Musteriler.Count == 0)
        {
            y.Not("Piyasaya çıkan ürün yok.");
        }
        else
        {
            y.Tablo(["Müşteri", "Yetkili", "Telefon", "Lotlar", "Net adet", "Net kg", "Son sevk"],
                ileri.Musteriler.Values.Select(m => (IReadOnlyList<string>)[
                    BelgeBicim.Kacis(m.Musteri?.Metin("unvan") ?? "?"), BelgeBicim.Kacis(m.Musteri?.Metin("yetkili") ?? string.Empty),
                    Tr.TelefonBicim(m.Musteri?.Metin("telefon")), string.Join(", ", m.Lotlar), m.Adet.ToString(Inv), Ml.L(m.Kg, 1), Tr.TarihBicim(m.Son)]).ToList(),
                [4, 5]);
        }

        // Two signature fields are added before the document is exported as a PDF named after the
        // starting record's title.
        y.Imzalar("Kalite sorumlusu", "İşletme yetkilisi");
        DisaAktar.Pdf(app, y, "Izlenebilirlik raporu - " + baslik);
    }
}
