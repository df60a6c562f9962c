/*
 * Builds the production-batch wizard page from the page parameters product, litre and date. Until
 * a product and a positive litre amount are both set, it shows only the selection card. After that
 * it asks Ml for tank and input-lot suggestions and builds editable tables for milk per tank,
 * input lots and a process form. PartiSatiri and PartiKalemleri read the controls again each time
 * they are called, so both preview and save use the values on screen at click time. Preview sends
 * them to Ml.PartiHesapla without storing anything; save sends them to app.Kaydet, reloads the
 * saved row to report its status, and opens it.
 */
using CY.Arayuz;
using CY.Veri;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MandiraLot;

// Üretim partisi sihirbazı:
//   1) Süt: açık tank lotları FEFO ile dağıtılır (öneri en eski tanktan başlar,
//      her tankın çekilecek litresi düzenlenebilir)
//   2) Girdiler: reçete × litre / 100; lotlar SKT sırasıyla önerilir,
//      iki boş satır ek girdi seçimi olarak kalır.
//   3) Proses kaydı; önizleme randıman, maliyet ve en erken paketleme tarihini gösterir.
// İş mantığı Ml.PartiHesapla'da.
public static class PartiSihirbaziSayfasi
{
    /// <summary>
    /// Invariant culture keeps ids, litres and dates in one fixed form in parameters and display
    /// keys, e.g. 12.5 rather than 12,5, whatever the user's locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Accepts one or two hour digits, a colon and two minute digits, e.g. "9:30" or "09:30"; any
    /// other text, such as "930", becomes null, so that column is saved empty instead of holding a
    /// malformed time.
    /// </summary>
    internal static string SaatVeyaNull(string s) { return Regex.IsMatch(Ml.Metin(s), @"^\d{1,2}:\d{2}$") ? Ml.Metin(s) : null; }

    /// <summary>
    /// The page is rebuilt from scratch on every b.Yenile, so all control state below lives only
    /// until the next refresh.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var urunler = app.Db.Satirlar("SELECT `id`, `kod`, `ad` FROM `urun` WHERE `aktif` = 1 ORDER BY `ad`");
        string up = Ml.Metin(b.Al("urun"));
        // The product is looked up only when the parameter is numeric; otherwise urun stays null
        // and the early return below shows just the selection card.
        Kayit urun = Cevir.SayisalMi(up) ? Ml.Satir(app, "urun", up) : null;
        decimal litre = Ml.Sayi(b.Al("litre")) ?? 0m;
        // The date falls back to today and must be in yyyy-MM-dd form, because the next lines
        // parse it exactly with that pattern and compare it as a string.
        string tarih = Alan.TarihCoz(Ml.Metin(b.Al("tarih"))) ?? Ml.Bugun();
        var uSec = Ui.Secim(null, urunler.Select(u => new SecimOgesi(u.Id.ToString(Inv), u.Metin("kod") + " · " + u.Metin("ad"))), urun?.Id.ToString(Inv), "Ürün seçin…");
        uSec.Width = 300;
        var lGir = Ui.Sayi(null, litre > 0 ? litre : null, 1, "L");
        lGir.SabitBasamak = false; lGir.Width = 150; lGir.ToolTip = "Hedef süt litresi";
        var tGir = Ui.Tarih(null, DateTime.ParseExact(tarih, "yyyy-MM-dd", Inv)); tGir.Width = 150;
        var secim = Ui.Kart(Ui.Yatay(8, uSec, lGir, tGir, Ui.Buton("Önerileri getir", "ikincil", "ileri", () =>
        {
            // Clearing first means a product or litre value the user emptied is not carried over
            // from the previous render; the date is always written, defaulting to today.
            b.Parametreler.Clear();
            if (!string.IsNullOrEmpty(uSec.SeciliDeger)) b.Parametreler["urun"] = uSec.SeciliDeger;
            if (lGir.Deger is { } gl && gl > 0) b.Parametreler["litre"] = gl.ToString(Inv);
            b.Parametreler["tarih"] = (tGir.Deger ?? DateTime.Today).ToString("yyyy-MM-dd", Inv);
            b.Yenile();
        })));
        // Both a product and litres above zero are needed, because the suggestions and recipe
        // amounts are scaled by the litre figure.
        if (urun == null || litre <= 0) return Ui.Dikey(16, secim, Ui.Kart(Ui.Bos("Ürünü ve kazana alınacak süt miktarını seçin; sistem açık tank lotlarını en eskiden başlayarak dağıtır ve reçeteden girdi lotlarını SKT sırasıyla önerir.", "fabrika")));

        var oneri = Ml.TankOnerisi(app, urun, litre, tarih);
        var girdiOnerisi = Ml.GirdiOnerisi(app, urun, litre, tarih);

        // Süt: tank bazında düzenlenebilir çekim
        var girdiSecenekleri = app.Db.Satirlar("SELECT * FROM `girdi_lot` WHERE `durum` = 'kullanimda' AND `kalan_miktar` > 0 ORDER BY CASE WHEN `skt` IS NULL THEN 1 ELSE 0 END, `skt`, `id`")
            .Where(g => Cevir.Bos(g["skt"]) || string.CompareOrdinal(Ml.Gun(g["skt"]), tarih) >= 0)
            .Select(g => new SecimOgesi(g.Id.ToString(Inv), g.Metin("girdi_adi") + " · " + (g.Metin("tedarikci_lot_no") is { Length: > 0 } tl ? tl : g.Metin("lot_kayit_no")) + " · kalan " + Tr.SayiKisa(g["kalan_miktar"]) + " " + g.Metin("birim") + (Cevir.Bos(g["skt"]) ? "" : " · SKT " + Tr.TarihBicim(g["skt"])))).ToList();
        // tankIdler keeps the suggestion order next to the dictionary, so saved milk items follow
        // the table rows in the same order.
        var tankGirdileri = new Dictionary<long, SayiAlani>();
        var tankSatirlari = new List<object[]>();
        var tankIdler = new List<long>();
        foreach (var (tid, tank) in oneri.Tanklar)
        {
            // Tanks outside the suggested split start empty and count as 0 in the total until the
            // user types an amount.
            decimal? o = oneri.Oneri.TryGetValue(tid, out var r) ? r : null;
            // Age runs from the acceptance date to today, not to the batch date: 0 days gives no
            // badge, 1 day a yellow badge, 2 or more a red one.
            int yas = Ml.GunFark(tank["tarih"], Ml.Bugun());
            var gir = Ui.Sayi(null, o, 1); gir.SabitBasamak = false; gir.Width = 110;
            tankGirdileri[tid] = gir; tankIdler.Add(tid);
            var kabulHucresi = new System.Windows.Controls.WrapPanel();
            // Any shift value other than "aksam" is shown as morning.
            kabulHucresi.Children.Add(Ui.Yazi(Tr.TarihBicim(tank["tarih"]) + " " + (tank.Metin("vardiya") == "aksam" ? "akşam" : "sabah") + " ", false, 13));
            if (yas >= 1) kabulHucresi.Children.Add(Ui.Rozet(yas + " gün", yas >= 2 ? "kirmizi" : "sari", true));
            // The cell order must match the seven column definitions of the tank table.
            tankSatirlari.Add(new object[]{ Ui.Baglanti(tank.Metin("tank_lot_no"), () => Gezgin.Ac("sut_kabul", tid)), kabulHucresi, Ml.Turler.GetValueOrDefault(tank.Metin("hayvan_turu"), string.Empty), Ml.L(tank["kalan_litre"]), Ml.Yuzde(tank["ort_yag"]), Tr.SayiBicim(tank.Ondalik("ort_birim_fiyat"), 4), gir });
        }
        // A mixed-milk product shows its blend text, or "tanımsız" when that text is empty; other
        // products name their single milk type.
        string turBilgi = urun.Metin("sut_turu") == "karisik" ? ("Karışım: " + (urun.Metin("sut_karisim") is { Length: > 0 } km ? km : "tanımsız")) : (Ml.Turler.GetValueOrDefault(urun.Metin("sut_turu"), string.Empty) + " sütü (başka tür seçilemez)");
        var dagitimYazi = Ui.Ipucu(string.Empty);
        // The distributed figure is the sum of the current tank inputs, e.g. 300 + 200 against a
        // 600 L target reads "500 / 600 L".
        void Toplam() => dagitimYazi.Text = turBilgi + ". Öneri en eski tanktan başlar (FEFO); antibiyotik pozitif ya da kapatılmış tanklar listelenmez. Dağıtılan: " + Ml.L(tankGirdileri.Values.Sum(k => k.Deger ?? 0m)) + " / " + Ml.L(litre) + " L.";
        Toplam();
        // The total refreshes only when a box loses focus, so the text lags while the user is
        // still typing.
        foreach (var gy in tankGirdileri.Values) gy.Kutu.LostFocus += (x, e) => Toplam();
        var tankTablo = Ui.Kart(Ui.Dikey(8, Ui.Tablo(new[] { new TabloSutunu("Tank lotu", false, "Auto"), new TabloSutunu("Kabul", false, "1.4*"), "Tür", "Kalan (L):sag", "Yağ:sag", "TL/L:sag", new TabloSutunu("Çekilecek (L)", true) }, tankSatirlari, null, null, "Bu ürünün süt türünde açık tank lotu yok.", true, null, true), dagitimYazi), "2 · Süt (tank lotları)");

        // Girdiler: reçete satırları + iki ek satır; lotlar SKT sırasıyla gelir
        var girdiSatirlari = new List<GirdiSatiri>();
        var girdiTabloSatirlari = new List<object[]>();
        foreach (var o in girdiOnerisi)
        {
            var ls = o.Lotlar.Select(l => new SecimOgesi(l.Id.ToString(Inv), (l.Metin("tedarikci_lot_no") is { Length: > 0 } tl ? tl : l.Metin("lot_kayit_no")) + " · " + l.Metin("girdi_adi") + " · kalan " + Tr.SayiKisa(l["kalan_miktar"]) + " " + l.Metin("birim") + (Cevir.Bos(l["skt"]) ? "" : " · SKT " + Tr.TarihBicim(l["skt"])))).ToList();
            // The suggested lot is preselected; when no lot qualifies, the placeholder says so
            // instead of asking for a choice.
            var sec = Ui.Secim(null, ls, o.Secili?.ToString(Inv), ls.Count == 0 ? "Uygun lot yok" : "Lot seçin…", false);
            sec.MinWidth = 260;
            var mik = Ui.Sayi(null, o.Miktar, 3); mik.SabitBasamak = false; mik.Width = 110;
            girdiSatirlari.Add(new GirdiSatiri(sec, mik));
            // The second column keeps the recipe suggestion as fixed text, while mik holds the
            // editable used amount, prefilled with that same suggestion.
            girdiTabloSatirlari.Add(new object[]{ o.Ad, Tr.SayiKisa(o.Miktar) + " " + o.Birim, sec, mik });
        }
        // The two extra rows choose from every in-use, unexpired lot with stock left, not only lots
        // from the recipe, so any ingredient can be added.
        for (int i = 0; i < 2; i++) // ek girdi satırları
        {
            // These rows offer every in-use lot with stock left whose SKT is empty or not before
            // the batch date; the SKT check compares yyyy-MM-dd strings ordinally, and lots
            // without an SKT come last.
            var sec = Ui.Secim(null, girdiSecenekleri, null, "Girdi lotu seçin…", false); sec.MinWidth = 260;
            var mik = Ui.Sayi(null, null, 3); mik.SabitBasamak = false; mik.Width = 110;
            girdiSatirlari.Add(new GirdiSatiri(sec, mik));
            girdiTabloSatirlari.Add(new object[]{ Ui.Yazi("Ek girdi", true, 13, italik: true), "—", sec, mik });
        }
        var girdiTablo = Ui.Kart(Ui.Dikey(8, Ui.Tablo(new[] { new TabloSutunu("Girdi", false, "Auto"), new TabloSutunu("Reçete önerisi", false, "Auto"), new TabloSutunu("Lot (SKT sırasıyla)", false, "3*"), new TabloSutunu("Kullanılan", false, "Auto") }, girdiTabloSatirlari, null, null, "Kayıt bulunamadı.", true, null, true), Ui.Ipucu("Miktarlar ürün kartındaki 100 L reçetesinden (miktar × litre / 100). SKT'si geçmiş, karantinadaki ya da tükenen lot listelenmez.")), "3 · Girdi lotları");

        // Proses kaydı
        var odalar = app.Db.Satirlar("SELECT `id`, `kod`, `ad` FROM `depo_oda` WHERE `aktif` = 1 AND `tur` IN ('salamura_odasi','olgunlasma_odasi','soguk_depo') ORDER BY `kod`");
        // Pasteurisation starts ticked unless the product is marked as made from raw milk.
        var pastorize = Ui.OnayKutusu("Pastörize edildi", Cevir.Bos(urun["cig_sutten"]));
        var pastSic = Ui.Sayi("Pastörizasyon °C", null, 1); var mayaSaat = Ui.Metin("Mayalama saati", null, "ss:dd"); var pastSure = Ui.Sayi("Süre (sn)", null, 0, min: 0);
        var mayaSic = Ui.Sayi("Mayalama °C", null, 1); var pihti = Ui.Metin("Pıhtı kesim saati", null, "ss:dd");
        var cikan = Ui.Sayi("Çıkan yaş ürün (kg)", null, 1); var kalip = Ui.Sayi("Kalıp / teneke adedi", null, 0, min: 0); var pas = Ui.Sayi("Peynir altı suyu (L)", null, 1);
        var oda = Ui.Secim("Olgunlaşma / salamura odası", odalar.Select(x => new SecimOgesi(x.Id.ToString(Inv), x.Metin("kod") + " " + x.Metin("ad"))), null, "—");
        var raf = Ui.Metin("Raf / konum"); var @not = Ui.Metin("Not");
        // These fields allow a free number of decimals instead of the fixed precision set above.
        foreach (var alan in new[] { pastSic, mayaSic, cikan, pas }) alan.SabitBasamak = false;
        var ceyrek = AlanGenisligi.Ceyrek;
        var proses = Ui.Kart(Ui.Form(new (System.Windows.UIElement, AlanGenisligi)[] {
            (pastorize, ceyrek), (pastSic, ceyrek), (pastSure, ceyrek), (mayaSaat, ceyrek), (mayaSic, ceyrek), (pihti, ceyrek),
            (cikan, ceyrek), (kalip, ceyrek), (pas, ceyrek), (oda, ceyrek), (raf, ceyrek), (@not, ceyrek) }), "4 · Proses kaydı");

        // A checkbox value of null counts as pasteurised, because only an explicit false writes 0;
        // the long casts drop any fractional part of seconds and mould counts.
        Kayit PartiSatiri() => new Kayit
        {
            ["tarih"] = tarih, ["urun_id"] = urun.Id, ["pastorize"] = pastorize.Deger != false ? 1L : 0L, ["past_sicaklik"] = pastSic.Deger,
            ["past_sure_sn"] = (long?)pastSure.Deger, ["mayalama_saati"] = SaatVeyaNull(mayaSaat.Deger), ["mayalama_sicaklik"] = mayaSic.Deger,
            ["pihti_kesim"] = SaatVeyaNull(pihti.Deger), ["cikan_yas_kg"] = cikan.Deger, ["kalip_adedi"] = (long?)kalip.Deger, ["pas_litre"] = pas.Deger,
            ["depo_oda_id"] = string.IsNullOrEmpty(oda.SeciliDeger) ? null : (object)Cevir.Tam(oda.SeciliDeger),
            ["raf_konum"] = string.IsNullOrWhiteSpace(raf.Deger) ? null : raf.Deger.Trim(),
            ["not"] = string.IsNullOrWhiteSpace(@not.Deger) ? null : @not.Deger.Trim(),
            ["durum"] = "uretimde"
        };

        // Milk items are added only for tanks with a positive amount. Input rows need both a
        // positive amount and a chosen lot, so a row with an amount but no lot is dropped.
        // Choosing the same lot in two rows yields two separate items.
        List<Kayit> PartiKalemleri()
        {
            var kalemler = new List<Kayit>();
            foreach (long tankId in tankIdler)
                if (tankGirdileri[tankId].Deger is { } cekilen && cekilen > 0)
                    kalemler.Add(new Kayit { ["kaynak"] = "sut", ["sut_kabul_id"] = tankId, ["miktar"] = cekilen });
            foreach (var gs in girdiSatirlari)
            {
                if (gs.Miktar.Deger is not { } kullanilan || kullanilan <= 0) continue;
                long lotId = Cevir.Tam(gs.Lot.SeciliDeger);
                if (lotId > 0) kalemler.Add(new Kayit { ["kaynak"] = "girdi", ["girdi_lot_id"] = lotId, ["miktar"] = kullanilan });
            }
            return kalemler;
        }

        // The preview stays hidden until the first preview click and then remains visible, showing
        // either the figures or the error.
        var onizleme = new System.Windows.Controls.Border { Visibility = System.Windows.Visibility.Collapsed };
        var dugmeler = Ui.Yatay(8, Ui.Buton("Önizle (randıman ve maliyet)", "ikincil", "hesap", () =>
        {
            onizleme.Visibility = System.Windows.Visibility.Visible;
            try
            {
                var p = Ml.PartiHesapla(app, PartiSatiri(), PartiKalemleri(), null);
                // Total cost is milk plus inputs plus overhead minus whey income, e.g. 4000 + 600
                // + 400 − 200 = 4800 ₺.
                decimal cikanKg = p.Ondalik("cikan_yas_kg"); decimal toplam = p.Ondalik("sut_maliyeti") + p.Ondalik("girdi_maliyeti") + p.Ondalik("genel_gider") - p.Ondalik("yan_urun_geliri");
                // Yield is litres of milk per kg of fresh product, e.g. 1000 L / 160 kg = 6.25
                // L/kg; with no output kg it stays 0, and the card shows a prompt instead of a
                // number.
                decimal kullSut = p.Ondalik("kullanilan_sut_litre"); decimal randiman = cikanKg > 0 ? kullSut / cikanKg : 0;
                // The yield card turns red only when a deviation exists and its absolute value
                // exceeds this threshold, which defaults to 8.
                decimal esik = app.SektorAyarOndalik("randiman_sapma_esigi", 8m);
                var sapma = p.OndalikVeyaNull("randiman_sapma");
                var panel = Ui.Dikey(12,
                    Cevir.Bos(p["uyarilar"]) ? null : Ui.Uyari(p.Metin("uyarilar")),
                    p.Tam("haccp_uygun") == 0 ? Ui.Uyari("Pastörizasyon koşulu sağlanmıyor: parti kaydedilirse UYGUNSUZ olur ve paketlenemez.", "hata") : null,
                    Ui.DengeliIzgara(new System.Windows.UIElement[] {
                        Ui.Istatistik("Süt", Ml.L(p["kullanilan_sut_litre"], 0) + " L", "sut", "mavi", p["ort_yag"] is not null ? "Ort. yağ %" + Ml.L(p["ort_yag"], 2) : null),
                        Ui.Istatistik("Randıman", randiman > 0 ? Ml.L(randiman, 2) + " L/kg" : "Çıkan kg girilmedi", "olcu", sapma is { } r && Math.Abs(r) > esik ? "kirmizi" : "yesil", "Hedef " + Ml.L(urun["hedef_randiman"], 2) + (sapma is { } r2 ? " · sapma %" + Ml.L(r2, 1) : string.Empty)),
                        Ui.Istatistik("Toplam maliyet", Tr.ParaBicim(toplam, "₺"), "hesap", "turuncu", "Süt " + Tr.ParaBicim(p["sut_maliyeti"], "₺") + " + girdi " + Tr.ParaBicim(p["girdi_maliyeti"], "₺") + " + genel " + Tr.ParaBicim(p["genel_gider"], "₺") + " − PAS " + Tr.ParaBicim(p["yan_urun_geliri"], "₺")),
                        Ui.Istatistik("Yaş kg maliyeti", cikanKg > 0 ? Tr.ParaBicim(toplam / cikanKg, "₺") : "—", "para", "mor") }, 4, 16, 200),
                    Ui.Ipucu("En erken paketleme: " + (Cevir.Bos(p["min_bitis"]) ? "—" : Tr.TarihBicim(p["min_bitis"])) + (!Cevir.Bos(urun["cig_sutten"]) ? " (çiğ süt: en az 60 gün)" : string.Empty) + " · planlanan bitiş: " + (Cevir.Bos(p["planlanan_bitis"]) ? "—" : Tr.TarihBicim(p["planlanan_bitis"]))));
                onizleme.Child = Ui.Kart(panel, "Önizleme (kaydedilmedi)");
            }
            catch (DogrulamaHatasi dh) { onizleme.Child = Ui.Uyari(string.Join(" ", dh.Hatalar.Values), "hata"); }
            catch (CY.Veri.Hata eh) { onizleme.Child = Ui.Uyari(eh.Message, "hata"); }
        }), Ui.Buton("Partiyi kaydet", "ana", "kaydet", () =>
        {
            long id = 0;
            // Dene returns false when saving fails, so nothing after it runs; id is set inside the
            // lambda only on success.
            if (!KayitIslemleri.Dene(app, () => id = app.Kaydet("uretim_partisi", PartiSatiri(), null, PartiKalemleri()))) return;
            // The row is read back because the batch number and status are set during saving, not
            // on this page.
            var pr = Ml.Satir(app, "uretim_partisi", id);
            bool uygunsuz = pr.Metin("durum") == "uygunsuz";
            app.Bildir(uygunsuz ? "uyari" : "basari", pr.Metin("parti_no") + " kaydedildi" + (uygunsuz ? " ancak pastörizasyon koşulu sağlanmadığı için UYGUNSUZ işaretlendi; kalite kaydı açıldı." : "; tank ve girdi lotu kalanları düşüldü."));
            // Both the batch table and the milk-acceptance table are announced, since saving
            // reduces tank remainders.
            KayitIslemleri.Duyur("uretim_partisi", id); KayitIslemleri.Duyur("sut_kabul", 0); Gezgin.Ac("uretim_partisi", id);
        }));

        // The preview sits directly under the selection card, so its result appears above the
        // tables it was calculated from.
        return new SayfaIcerigi(Ui.Dikey(16, secim, onizleme, tankTablo, girdiTablo, proses, dugmeler), null) { AltBaslik = urun.Metin("ad") + " · " + Ml.L(litre, 0) + " L süt · " + Tr.TarihBicim(tarih) };
    }

    /// <summary>
    /// Pairs one lot choice with its used amount; recipe rows and the two extra rows share this
    /// shape.
    /// </summary>
    private sealed record GirdiSatiri(SecimAlani Lot, SayiAlani Miktar);
}
