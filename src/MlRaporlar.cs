/*
 * Builds three read-only report pages for a dairy plant from stored records. Each public method
 * takes its period from the page parameters through Donem, puts a date filter from Filtre at the
 * top, derives its figures and returns a vertical stack of cards, stats and tables. Denge shows
 * totals and a per-day breakdown from Ml.SutDengesi. Karne groups joined delivery rows per
 * producer into KarneVerisi. Skt sorts in-stock lots into day-to-expiry buckets. A click on a
 * table row opens the record at the same index in the list the rows were built from.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using CY.Arayuz;
using CY.Veri;

namespace MandiraLot;

/// <summary>Süt tesisi raporları: süt denge muhasebesi, üretici kalite karnesi, SKT/TETT yaşlandırma. Tüm
/// hesaplar işlemlerden türetilir; kendi toplam alanları tutulmaz.</summary>
public static class MlRaporlar
{
    /// <summary>
    /// Date strings are written and parsed in "yyyy-MM-dd" under this culture, whatever the machine
    /// locale is.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// A missing or unreadable "bas" falls back to the caller's default, and a missing "bit" falls
    /// back to today. Filtre's ParseExact needs both in yyyy-MM-dd form, where ordinal order
    /// matches date order. So a reversed range is swapped instead of rejected.
    /// </summary>
    static (string Bas, string Bit) Donem(SayfaBaglami b, string basVarsayilan)
    {
        string bas = Alan.TarihCoz(Ml.Metin(b.Al("bas", null))) ?? basVarsayilan;
        string bit = Alan.TarihCoz(Ml.Metin(b.Al("bit", null))) ?? Ml.Bugun();
        return string.CompareOrdinal(bit, bas) >= 0 ? (bas, bit) : (bit, bas);
    }

    /// <summary>
    /// The button's closure writes the picked dates back into b.Parametreler and calls b.Yenile, so
    /// the page rebuilds and Donem reads the new range. A cleared picker becomes today.
    /// </summary>
    static UIElement Filtre(SayfaBaglami b, string bas, string bit)
    {
        var basG = Ui.Tarih(null, DateTime.ParseExact(bas, "yyyy-MM-dd", Inv));
        basG.Width = 150;
        var bitG = Ui.Tarih(null, DateTime.ParseExact(bit, "yyyy-MM-dd", Inv));
        bitG.Width = 150;
        var etiket = Ui.Yazi("Dönem", true, 13, false, true);
        etiket.VerticalAlignment = VerticalAlignment.Center;
        return Ui.Kart(Ui.Yatay(8, etiket, basG, bitG,
            Ui.Buton("Göster", "ikincil", "filtre", () =>
            {
                b.Parametreler["bas"] = (basG.Deger ?? DateTime.Today).ToString("yyyy-MM-dd", Inv);
                b.Parametreler["bit"] = (bitG.Deger ?? DateTime.Today).ToString("yyyy-MM-dd", Inv);
                b.Yenile();
            })));
    }

    /// <summary>
    /// Per-producer totals. L holds accepted litres. Yt/Yl and Pt/Pl hold litre-weighted sums of
    /// yag and protein together with the litres that had a reading. Prim sums litre × prim_ceza.
    /// Ab, Ret and N count rows, Gun collects distinct dates, and Shs/Bak keep the raw readings for
    /// plain averages.
    /// </summary>
    sealed class KarneVerisi
    {
        public decimal L, Yt, Yl, Pt, Pl, Prim;
        public int Ab, Ret, N;
        public readonly HashSet<string> Gun = new(StringComparer.Ordinal);
        public readonly List<long> Shs = new(), Bak = new();
    }

    /// <summary>Süt denge muhasebesi — kabul = işlenen + çiğ satış + imha + açık tankta kalan + kayıp.</summary>
    public static object Denge(Uygulama app, SayfaBaglami b)
    {
        var (bas, bit) = Donem(b, Tr.AyBasi());
        var d = Ml.SutDengesi(app, bas, bit);
        // Sector setting with a 1.5 percent default. Both the warning and the red colouring use a
        // strictly-greater test.
        decimal esik = app.SektorAyarOndalik("sut_kayip_esigi", 1.5m);

        var g = Ui.Dikey(16, Filtre(b, bas, bit));

        if (d.KayipYuzde > esik)
            g.Children.Add(Ui.Uyari("Kayıp %" + Ml.L(d.KayipYuzde, 2) + " ile eşiği (%" + Ml.L(esik, 1) + ") aşıyor: kaydı tutulmayan kullanım, ölçüm hatası ya da kaçak olabilir."));

        g.Children.Add(Ui.Izgara(new UIElement[] {
            Ui.Istatistik("Kabul edilen süt", Ml.L(d.Kabul, 0) + " L", "damla", "mavi", "Kalem reti ayrıca: " + Ml.L(d.RetKalem, 0) + " L"),
            Ui.Istatistik("Partilerde işlenen", Ml.L(d.Islenen, 0) + " L", "fabrika", "mor"),
            Ui.Istatistik("Çiğ satış + tank imha", Ml.L(d.Cig + d.Imha, 0) + " L", "gonder", "turuncu"),
            Ui.Istatistik("Açık tanklarda", Ml.L(d.Kalan, 0) + " L", "depo", "turkuaz"),
            Ui.Istatistik("Kayıp (kapanış farkı)", Ml.L(d.Kayip, 0) + " L", "uyari", d.KayipYuzde > esik ? "kirmizi" : "yesil", "%" + Ml.L(d.KayipYuzde, 2)) }, 5));

        var satirlar = d.Gunler.Select(kv =>
        {
            var x = kv.Value;
            // Accepted litres of zero give 0 and avoid a division by zero. For example, 2000 L
            // accepted with 40 L lost gives 2%, which is red against a 1.5 threshold.
            decimal kayipYuzde = x.Kabul > 0 ? x.Kayip / x.Kabul * 100 : 0;
            // Only a positive loss gets a badge, so a zero or negative day loss shows as "0".
            return (object[])[Tr.TarihBicim(kv.Key), Ml.L(x.Kabul, 0), Ml.L(x.Islenen, 0), Ml.L(x.Cig + x.Imha, 0), Ml.L(x.Kalan, 0),
                x.Kayip > 0 ? Ui.Rozet(Ml.L(x.Kayip, 0) + " L · %" + Ml.L(kayipYuzde, 2), kayipYuzde > esik ? "kirmizi" : "sari", true) : "0",
                Ml.L(x.RetKalem, 0)];
        }).ToList();
        g.Children.Add(Ui.Kart(Ui.Tablo(new TabloSutunu[] { "Kabul günü", "Kabul (L):sag", "İşlenen:sag", "Çiğ satış / imha:sag", "Tankta:sag", "Kayıp:sag", "Kalem reti:sag" }, satirlar, emptyText: "Bu dönemde süt kabulü yok."), "Günlük kırılım"));

        g.Children.Add(Ui.Ipucu("Denklem: kabul = işlenen + çiğ satış + tank imha + açık tankta kalan + kayıp. Kayıp, boşaltılıp kapatılan tankta kayıtlara göre kalması gereken ile kapanış sayımı arasındaki farktır."));
        return g;
    }

    /// <summary>Üretici kalite karnesi — dönem teslimatlarının ölçüm özeti ve fiyata etkisi (ceza/prim).</summary>
    public static object Karne(Uygulama app, SayfaBaglami b)
    {
        // The default period is the last 30 days.
        var (bas, bit) = Donem(b, Ml.TarihEkle(Ml.Bugun(), -30));

        // The tariff at the period end can replace this default only with a positive shs_esik_1.
        long esik = 400000;
        var tarife = Ml.TarifeBul(app, "inek", bit);
        if (tarife != null && tarife.Tam("shs_esik_1") > 0) esik = tarife.Tam("shs_esik_1");

        var karneler = new Dictionary<long, KarneVerisi>();
        // The join gives each delivery row its header date, and both period bounds are inclusive.
        foreach (var r in app.Db.Satirlar(
            "SELECT k.*, t.`tarih` AS t_tarih FROM `sut_kabul_kalem` k JOIN `sut_kabul` t ON t.`id` = k.`sut_kabul_id` WHERE t.`tarih` >= ? AND t.`tarih` <= ?", bas, bit))
        {
            long uid = r.Tam("uretici_id");
            if (!karneler.TryGetValue(uid, out var o)) karneler[uid] = o = new KarneVerisi();
            o.N++;
            // Antibiotic and row counts are taken before the rejection check. Rejected rows
            // therefore count in N, Ab and the rejection rate, but add nothing to litres, days,
            // quality or prim.
            if (r.Metin("antibiyotik") == "pozitif") o.Ab++;
            if (r.Metin("kabul_durumu") == "ret") { o.Ret++; continue; }
            decimal litre = r.Ondalik("litre");
            o.L += litre;
            o.Gun.Add(r.Metin("t_tarih"));
            // Only rows with a reading add to the divisor, so a missing reading does not pull the
            // average down. For example, 100 L at 4.0 and 300 L at 3.6 give (400 + 1080) / 400 =
            // 3.7.
            if (r["yag"] != null) { o.Yt += litre * r.Ondalik("yag"); o.Yl += litre; }
            if (r["protein"] != null) { o.Pt += litre * r.Ondalik("protein"); o.Pl += litre; }
            if (r["shs"] != null) o.Shs.Add(r.Tam("shs"));
            if (r["bakteri"] != null) o.Bak.Add(r.Tam("bakteri"));
            o.Prim += litre * r.Ondalik("prim_ceza"); // eksi → ceza, artı → prim
        }
        // Sorted by litres in descending order. onTikla indexes this same list, so row i opens the
        // matching producer.
        var sirali = karneler.OrderByDescending(kv => kv.Value.L).ToList();

        var satirlar = sirali.Select(kv =>
        {
            var k = kv.Value;
            // An unweighted mean of the readings, rounded to a whole number. With no readings it
            // stays null and shows "—".
            long? shs = k.Shs.Count > 0 ? (long)Ml.Yuvarla((decimal)k.Shs.Sum() / k.Shs.Count, 0) : null;
            long? bak = k.Bak.Count > 0 ? (long)Ml.Yuvarla((decimal)k.Bak.Sum() / k.Bak.Count, 0) : null;
            var prim = Ui.Yazi(Tr.ParaBicim(k.Prim, "₺"));
            // Colour follows the sign, and a total of exactly zero uses OkBrush.
            prim.SetResourceReference(TextBlock.ForegroundProperty, k.Prim < 0 ? "DangerBrush" : "OkBrush");
            // The rejection rate is Ret / N × 100, so 2 rejected of 40 rows shows 5.0%.
            return (object[])[app.GorunumAdi("uretici", kv.Key), Ml.L(k.L, 0), k.Gun.Count.ToString(Inv),
                k.Yl > 0 ? "%" + Ml.L(k.Yt / k.Yl, 2) : "—",
                k.Pl > 0 ? "%" + Ml.L(k.Pt / k.Pl, 2) : "—",
                shs.HasValue ? (shs.Value >= esik ? Ui.Rozet(Tr.SayiBicim(shs), "kirmizi", true) : Tr.SayiBicim(shs)) : "—",
                bak.HasValue ? Tr.SayiBicim(bak) : "—",
                k.Ab > 0 ? Ui.Rozet(k.Ab.ToString(Inv), "kirmizi", true) : "0",
                "%" + Ml.L(k.N > 0 ? (decimal)k.Ret / k.N * 100 : 0, 1),
                prim];
        }).ToList();

        var tablo = Ui.Tablo(new TabloSutunu[] { new("Üretici", WidthChars: "2*"), "Litre:sag", "Gün:sag", "Yağ:sag", "Protein:sag", "SHS (ort.):sag", "Bakteri (ort.):sag", "Antibiyotik +:sag", "Ret oranı:sag", "Prim / ceza:sag" },
            satirlar, onTikla: i => Gezgin.Ac("uretici", sirali[i].Key),
            emptyText: "Bu dönemde teslim yok.");

        return Ui.Dikey(16,
            Filtre(b, bas, bit),
            Ui.Kart(tablo, "Üretici kalite karnesi"),
            Ui.Ipucu("Prim/ceza: tarifedeki baz fiyata göre kalite primi ve cezalarının dönem toplamı (soğutma primi ve üreticiye özel fark dahil). SHS kırmızı: tarifedeki 1. ceza eşiği (" + Tr.SayiBicim(esik) + ") aşıldı."));
    }

    /// <summary>SKT/TETT yaşlandırma — stoktaki mamulün raf ömrü durumu ve kilitli stok değeri.</summary>
    public static object Skt(Uygulama app, SayfaBaglami b)
    {
        // Lots are bucketed by days from today to skt, and each bucket sums kg, value and lot
        // count.
        string bugun = Ml.Bugun();
        var aralik = new (string Anah, string Baslik, string Renk)[]
        {
            ("gecti", "SKT geçmiş", "kirmizi"), ("0-7", "0–7 gün", "turuncu"), ("8-15", "8–15 gün", "sari"),
            ("16-30", "16–30 gün", "mavi"), ("30+", "30 gün üstü", "yesil"),
        };
        // Every bucket starts at zero, so the summary shows all five cards even when a bucket is
        // empty.
        var ozet = aralik.ToDictionary(x => x.Anah, _ => (Kg: 0m, Deger: 0m, Adet: 0), StringComparer.Ordinal);

        // Ordered by skt so the nearest expiry comes first. onTikla indexes lotlar, so the rows
        // must keep this order.
        var lotlar = app.Db.Satirlar(
            "SELECT * FROM `mamul_lot` WHERE `kalan_adet` > 0 AND `durum` IN ('satista','blokeli','karantina') ORDER BY `skt` ASC");
        var satirlar = new List<object[]>();
        foreach (var l in lotlar)
        {
            int gun = Ml.GunFark(bugun, l["skt"]);
            // Negative days go to "gecti". A lot 7 days out lands in "0-7", one 8 days out in
            // "8-15", and one 31 days out in "30+". The row badge below uses its own cutoffs: red
            // when past, orange up to 15 days, green otherwise.
            string anah = gun < 0 ? "gecti" : gun <= 7 ? "0-7" : gun <= 15 ? "8-15" : gun <= 30 ? "16-30" : "30+";
            // Value is remaining kg × kg_maliyet, added into both the bucket total and the row.
            decimal deger = l.Ondalik("kalan_kg") * l.Ondalik("kg_maliyet");
            var o = ozet[anah];
            // A value tuple stored in a dictionary cannot be changed in place, so the updated
            // tuple is written back.
            ozet[anah] = (o.Kg + l.Ondalik("kalan_kg"), o.Deger + deger, o.Adet + 1);

            // A null result shows "—" in the shelf-life column.
            var raf = Ml.RafOmruYuzde(app, l);
            satirlar.Add([l.Metin("lot_no"), app.GorunumAdi("urun", l.Tam("urun_id")),
                Cevir.Bos(l["depo_oda_id"]) ? "—" : app.GorunumAdi("depo_oda", l.Tam("depo_oda_id")),
                l.Tam("kalan_adet").ToString(Inv), Ml.L(l["kalan_kg"], 1), Tr.TarihBicim(l["skt"]),
                Ui.Rozet(gun < 0 ? "geçti" : gun + " gün", gun < 0 ? "kirmizi" : gun <= 15 ? "turuncu" : "yesil", true),
                raf.HasValue ? "%" + Ml.L(raf, 0) : "—", Tr.ParaBicim(deger, "₺")]);
        }

        var ozetIz = aralik.Select(a => Ui.Istatistik(a.Baslik, Ml.L(ozet[a.Anah].Kg, 0) + " kg",
            "takvim", a.Renk, ozet[a.Anah].Adet + " lot · " + Tr.ParaBicim(ozet[a.Anah].Deger, "₺"))).ToList<UIElement>();

        var tablo = Ui.Tablo(new TabloSutunu[] { new("Lot", WidthChars: "Auto"), new("Ürün", WidthChars: "2*"),
            new("Depo", WidthChars: "1.4*"), "Adet:sag", "Kg:sag", "SKT / TETT", "Kalan:sag", "Raf ömrü:sag", "Stok değeri:sag" },
            satirlar, onTikla: i => Gezgin.Ac("mamul_lot", lotlar[i].Id), emptyText: "Stokta mamul yok.");

        return Ui.Dikey(16,
            Ui.Izgara(ozetIz, 5),
            Ui.Kart(tablo, "Mamul stok ve SKT yaşlandırma"),
            Ui.Ipucu("Stok değeri: kalan kg × lotun kg maliyeti (süt + girdi + genel gider − yan ürün, ambalaj dahil)."));
    }
}
