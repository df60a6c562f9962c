/*
 * Follows batch records backward to the milk and inputs that went into them and forward to the
 * lots, shipments and customers that got them out, and builds product label pieces: an EAN-13
 * check digit and SVG barcode, a list of missing mandatory label data and allergen highlighting.
 * IzleCoz turns any starting record into a list of production batch ids. IzleGeri and IzleIleri
 * then take that list and walk backward and forward from it, and GeriCagirmaMesaji turns each
 * customer summary from IzleIleri into a recall text. A daily milk balance and the money figures
 * of a shipment document line are computed here too, all from existing tables by reading only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CY.Veri;

namespace MandiraLot;

/// <summary>Takip ve uygulama-içi etiket hesapları. Tümü okuma — yeni tablo/migrasyon yok; mevcut
/// kayıt bağlarıyla çalışır.</summary>
public static partial class Ml {
    // --- İz Sür (çok kaynaklı; değiştirmenin geriye + ileriye eksiksiz gösterimi) ---
    /// <summary>Bir kaydın partiler üzerinden geriye referans adımı.</summary>
    public static (string Baslik, List<long> Kimlikler) IzleCoz(Uygulama app, string tur, long id) {
        // Collects production batch ids that the record of kind tur leads to; an unknown kind or a
        // missing record leaves both the label and the list empty.
        var parti = new List<long>();
        var etiket = string.Empty;
        switch (tur) {
            case "mamul": {
                var k = Satir(app, "mamul_lot", id);
                if (k != null) { parti.Add(k.Tam("parti_id")); etiket = "Mamul lot " + k.Metin("lot_no"); }
                break;
            } case "parti": {
                var k = Satir(app, "uretim_partisi", id);
                if (k != null) { parti.Add(id); etiket = "Üretim partisi " + k.Metin("parti_no"); }
                break;
            } case "tank": {
                var k = Satir(app, "sut_kabul", id);
                // A tank lot reaches batches only through consumption rows whose source is milk.
                if (k != null) { parti.AddRange(app.Db.KolonTam("SELECT DISTINCT `uretim_partisi_id` FROM `uretim_tuketim` WHERE `kaynak` = 'sut' AND `sut_kabul_id` = ?", id)); etiket = "Tank lotu " + k.Metin("tank_lot_no"); }
                break;
            } case "girdi": {
                var k = Satir(app, "girdi_lot", id);
                // An input lot reaches batches both as a consumed input and as the packaging lot
                // of a finished lot. The label uses the supplier lot number when it is non-empty,
                // otherwise the internal lot record number.
                if (k != null) { parti.AddRange(app.Db.KolonTam("SELECT DISTINCT `uretim_partisi_id` FROM `uretim_tuketim` WHERE `kaynak` = 'girdi' AND `girdi_lot_id` = ?", id)); parti.AddRange(app.Db.KolonTam("SELECT DISTINCT `parti_id` FROM `mamul_lot` WHERE `ambalaj_lot_id` = ?", id)); etiket = "Girdi lotu " + k.Metin("girdi_adi") + " (" + ((k.Metin("tedarikci_lot_no") is { Length: > 0 } tedarikciLot) ? tedarikciLot : k.Metin("lot_kayit_no")) + ")"; }
                break;
            } case "uretici": {
                var k = Satir(app, "uretici", id);
                // Producer rows marked 'ret' are excluded, so a rejected delivery does not tie the
                // producer to a batch.
                if (k != null) { parti.AddRange(app.Db.KolonTam("SELECT DISTINCT ut.`uretim_partisi_id` FROM `uretim_tuketim` ut JOIN `sut_kabul_kalem` k ON k.`sut_kabul_id` = ut.`sut_kabul_id` WHERE ut.`kaynak` = 'sut' AND k.`uretici_id` = ? AND k.`kabul_durumu` <> 'ret'", id)); etiket = "Üretici " + k.Metin("ad_soyad"); }
                break;
            } case "musteri": {
                var k = Satir(app, "musteri", id);
                // Only shipments of document type 'satis' count for a customer.
                if (k != null) { parti.AddRange(app.Db.KolonTam("SELECT DISTINCT l.`parti_id` FROM `sevkiyat_kalem` k JOIN `sevkiyat` s ON s.`id` = k.`sevkiyat_id` JOIN `mamul_lot` l ON l.`id` = k.`mamul_lot_id` WHERE s.`musteri_id` = ? AND s.`belge_turu` = 'satis'", id)); etiket = "Müşteri " + k.Metin("unvan"); }
                break;
            }
        }
        // Zero ids are dropped and duplicates removed, e.g. [5, 0, 5, 7] becomes [5, 7], keeping
        // first-seen order.
        return (etiket, parti.Where(x => x != 0).Distinct().ToList());
    }

    /// <summary>Bir partinin saha/tank/sütçü/yem/ambalaj lot+belge+kabul+kalite (geri uç).</summary>
    public static List<GeriIz> IzleGeri(Uygulama app, IEnumerable<long> partiler) {
        // Builds one GeriIz per existing batch; ids with no batch row are skipped without an
        // entry.
        var r = new List<GeriIz>();
        foreach (var pid in partiler) {
            var parti = Satir(app, "uretim_partisi", pid);
            if (parti == null) { continue; }
            var sut = new List<SutIz>(); var girdi = new List<GirdiIz>();
            foreach (var t in app.Db.Satirlar("SELECT * FROM `uretim_tuketim` WHERE `uretim_partisi_id` = ? ORDER BY `id`", pid)) {
                // Any source other than 'girdi' is treated as milk and looked up in sut_kabul,
                // carrying the consumed amount and all line rows of that acceptance.
                if (t.Metin("kaynak") != "girdi") {
                    var k = Satir(app, "sut_kabul", t["sut_kabul_id"]);
                    if (k != null) { sut.Add(new(k, t.Ondalik("miktar"), app.Db.Satirlar("SELECT * FROM `sut_kabul_kalem` WHERE `sut_kabul_id` = ? ORDER BY `id`", k.Id))); }
                } else {
                    var g = Satir(app, "girdi_lot", t["girdi_lot_id"]);
                    if (g != null) { girdi.Add(new(g, t.Ondalik("miktar"))); }
                }
            }
            // ambalaj lotları paketlerde
            foreach (var a in app.Db.Satirlar("SELECT DISTINCT `ambalaj_lot_id` FROM `mamul_lot` WHERE `parti_id` = ? AND `ambalaj_lot_id` IS NOT NULL", pid)) {
                var lot = Satir(app, "girdi_lot", a["ambalaj_lot_id"]);
                // For packaging, the quantity is the summed unit count of the batch's finished
                // lots that used that lot, or 0 when none.
                if (lot != null) { girdi.Add(new(lot, app.Db.DegerOndalik("SELECT COALESCE(SUM(`adet`),0) FROM `mamul_lot` WHERE `parti_id` = ? AND `ambalaj_lot_id` = ?", pid, lot.Id))); }
            }
            // Quality records are attached in time order, together with the batch's product row.
            r.Add(new GeriIz(parti, Satir(app, "urun", parti["urun_id"]), sut, girdi, app.Db.Satirlar("SELECT * FROM `kalite_kaydi` WHERE `parti_id` = ? ORDER BY `tarih_saat`", pid)));
        }
        return r;
    }

    /// <summary>Partilerin mamul lotları, sevk satırları ve etkilenen müşteriler (ileri uç).</summary>
    public static IleriIz IzleIleri(Uygulama app, List<long> partiler) {
        // Finished lots keyed by id, so a lot is kept once even if reached through several
        // batches.
        var lotlar = new Dictionary<long, Kayit>();
        var sevk = new List<Kayit>();
        var musteriler = new Dictionary<long, MusteriIz>();
        // An empty batch list returns empty results instead of building an invalid IN () clause.
        if (partiler.Count == 0) { return new IleriIz(lotlar, sevk, musteriler); }
        // One ? per batch id; the ids are passed as separate parameters in the same order.
        var partiYerTutucu = string.Join(",", partiler.Select(_ => "?"));
        foreach (var l in app.Db.Satirlar("SELECT * FROM `mamul_lot` WHERE `parti_id` IN (" + partiYerTutucu + ") ORDER BY `paketleme_tarihi`, `id`", [.. partiler.Cast<object>()])) {
            lotlar[l.Id] = l;
        }
        if (lotlar.Count > 0) {
            var lotYerTutucu = string.Join(",", lotlar.Keys.Select(_ => "?"));
            // Every shipment line of these lots is kept in sevk, whatever its document type or
            // customer.
            foreach (var s in app.Db.Satirlar("SELECT k.*, s.`belge_no`, s.`tarih` AS s_tarih, s.`belge_turu`, s.`musteri_id` FROM `sevkiyat_kalem` k JOIN `sevkiyat` s ON s.`id` = k.`sevkiyat_id` WHERE k.`mamul_lot_id` IN (" + lotYerTutucu + ") ORDER BY s.`tarih`, k.`id`", [.. lotlar.Keys.Cast<object>()])) {
                sevk.Add(s);
                // Only sales and returns with a customer feed the per-customer summary.
                if (!s["musteri_id"].Bos() && s.Metin("belge_turu") is "satis" or "iade") {
                    var mid = s.Tam("musteri_id");
                    // A return subtracts: 10 units sold and 3 returned leave Adet at 7, and kg
                    // works the same way.
                    var yon = s.Metin("belge_turu") == "iade" ? -1 : 1;
                    if (!musteriler.TryGetValue(mid, out var m)) { m = new MusteriIz { Musteri = Satir(app, "musteri", mid) }; musteriler[mid] = m; }
                    m.Adet += yon * s.Tam("adet");
                    m.Kg += yon * s.Ondalik("kg");
                    var gun = Gun(s["s_tarih"]);
                    // Keeps the greatest day text by ordinal comparison; a null Son compares lower
                    // than any string, so the first shipment always sets it.
                    if (string.CompareOrdinal(gun, m.Son) > 0) { m.Son = gun; }
                    var lotNo = lotlar[s.Tam("mamul_lot_id")].Metin("lot_no");
                    // Lot numbers are listed once each, in the order they first appear for the
                    // customer.
                    if (!m.Lotlar.Contains(lotNo)) { m.Lotlar.Add(lotNo); }
                }
            }
        }
        return new IleriIz(lotlar, sevk, musteriler);
    }

    /// <summary>Şablon — firma kendi hazır eder ve sorumlusu gönderir; otomatik SMS/e-posta YOK.</summary>
    public static string GeriCagirmaMesaji(Uygulama app, MusteriIz m) {
        // Addresses the contact person when set, otherwise the customer title, otherwise nothing.
        var kim = m.Musteri?.Metin("yetkili");
        var firma = app.Ayar("firma_adi", "mandıramız") ?? "mandıramız";
        // The lot numbers are joined with commas and the company phone setting is appended at the
        // end.
        return $"Sayın {(kim is { Length: > 0 } ? kim : m.Musteri?.Metin("unvan") ?? string.Empty)}, {firma} olarak {string.Join(", ", m.Lotlar)} parti numaralı ürünlerimizi tedbir amacıyla geri çağırıyoruz. Lütfen bu partilerin satışını durdurup ayırın; ekibimiz ürünleri teslim alacaktır. Bilgi: {app.Ayar("firma_telefon", string.Empty)}";
    }

    // --- GS1/EAN-13 ---
    /// <summary>12 hane → denetim basamağıyla 13; 13 hane → denetimi doğrulanmış (yoksa null).</summary>
    public static string Ean13Tamamla(string kod) {
        // Non-digit characters are removed first, so spaces or dashes in the input do not matter.
        var d = new string((kod ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
        // A 13-digit code is valid only if recomputing from its first 12 digits gives the same
        // code.
        if (d.Length == 13) { return Ean13Tamamla(d[..12]) == d ? d : null; }
        if (d.Length != 12) { return null; }
        var t = 0;
        // Digits at odd indexes weigh 3 and even ones 1. For 000000000001 the sum is 3 and the
        // check digit is (10 - 3) % 10 = 7, giving 0000000000017.
        for (var i = 0; i < 12; i++) { t += (d[i] - '0') * (i % 2 == 1 ? 3 : 1); }
        return d + ((10 - t % 10) % 10).ToString(Inv);
    }

    /// <summary>EAN-13 → çizgi kodu SVG.</summary>
    public static string Ean13Svg(string kod, int yukseklik = 38) {
        // An invalid or incomplete code yields an empty string rather than a broken barcode.
        var d = Ean13Tamamla(kod);
        if (d == null) { return string.Empty; }
        // Tables a, b and c give the 7-module pattern of each digit for the left-hand A and B sets
        // and the right-hand set, indexed by the digit value.
        string[] a = ["0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011"];
        string[] b = ["0100111", "0110011", "0011011", "0100001", "0011101", "0111001", "0000101", "0010001", "0001001", "0010111"];
        string[] c = ["1110010", "1100110", "1101100", "1000010", "1011100", "1001110", "1010000", "1000100", "1001000", "1110100"];
        string[] ust = ["LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG", "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL"];
        var bits = new StringBuilder("101");
        // The first digit is not drawn as bars; it selects which of the six left digits use table
        // a and which use table b.
        var desen = ust[d[0] - '0'];
        for (var i = 1; i <= 6; i++) { bits.Append(desen[i - 1] == 'L' ? a[d[i] - '0'] : b[d[i] - '0']); }
        bits.Append("01010");
        for (var i = 7; i <= 12; i++) { bits.Append(c[d[i] - '0']); }
        bits.Append("101");
        // The module string has 95 positions: 3 start, 42 left, 5 middle, 42 right, 3 end. Each 1
        // becomes a 1-unit-wide rect.
        var siyah = new StringBuilder();
        for (var i = 0; i < bits.Length; i++) {
            if (bits[i] == '1') {
                // Start, middle and end guard modules are drawn 5 units longer than the data bars.
                var tasma = i < 3 || (i >= 45 && i < 50) || i >= 92;
                // A 9-unit left margin places the bars from x 9 to 103 inside the 113-wide image.
                siyah.Append("<rect x=\"").Append((9 + i).ToString(Inv)).Append("\" y=\"0\" width=\"1\" height=\"").Append((tasma ? yukseklik + 5 : yukseklik).ToString(Inv)).Append("\"/>");
            }
        }
        // Digits sit 11 units below the bar top; with the default height of 38 that is y 49 in a
        // 51-high image.
        var yaziY = (yukseklik + 11).ToString(Inv);
        var yazi = "<text x=\"2\" y=\"" + yaziY + "\">" + d[0] + "</text>" +
            "<text x=\"33\" y=\"" + yaziY + "\" text-anchor=\"middle\">" + d[1..7] + "</text>" +
            "<text x=\"79\" y=\"" + yaziY + "\" text-anchor=\"middle\">" + d[7..] + "</text>";
        var svgYukseklik = (yukseklik + 13).ToString(Inv);
        return "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"113\" height=\"" + svgYukseklik + "\" viewBox=\"0 0 113 " + svgYukseklik + "\">" +
            "<rect x=\"0\" y=\"0\" width=\"113\" height=\"" + svgYukseklik + "\" fill=\"#fff\"/><g fill=\"#000\">" + siyah + "</g>" +
            "<g font-family=\"monospace\" font-size=\"9\" fill=\"#000\">" + yazi + "</g></svg>";
    }

    /// <summary>Yasal etiket seti için eksikler — yazdırmayı engeller, açıkça belirtir; hiçbiri
    /// sessizce atlanmaz.</summary>
    public static List<string> EtiketEksikleri(Uygulama app, Kayit urun) {
        // An empty list means the label can be printed.
        var eksik = new List<string>();
        // Each pair maps a product field to the name used in the message.
        foreach (var (alan, ad) in new[] { ("bilesenler", "bileşenler"), ("alerjen", "alerjen vurgusu"), ("paket_kg", "net miktar"), ("saklama_kosulu", "saklama koşulu"), ("tarih_turu", "STT/TETT türü") }) {
            if (urun[alan].Bos()) { eksik.Add("ürün kartında " + ad); }
        }
        // The approval number comes from the sector settings and the address from the general
        // settings; whitespace-only values count as missing.
        if (app.SektorAyarMetin("isletme_onay_no", "").Trim().Length == 0) { eksik.Add("Firma ve ayarlar sayfasında işletme onay numarası"); }
        if ((app.Ayar("firma_adres", string.Empty) ?? string.Empty).Trim().Length == 0) { eksik.Add("firma adresi"); }
        return eksik;
    }

    /// <summary>Alerjen ibaresini **…** ile işaretle — aynı sözcükteki çekim eki de vurgulanır
    /// ("süt" → "sütünden" dahil).</summary>
    public static string AlerjenVurgula(string metin, string alerjen, Func<string, string> kacis) {
        // Allergens may be separated by commas or semicolons. Each one is escaped and offered in
        // its given form and its Turkish lower- and upper-case forms, with duplicates removed.
        var alerjenler = alerjen.Split(',', ';').Select(x => x.Trim()).Where(x => x.Length > 0).SelectMany(a => new[] { Regex.Escape(a), Regex.Escape(Tr.TrKucuk(a)), Regex.Escape(Tr.TrBuyuk(a)) }).Distinct().ToList();
        // With no usable allergen the text is only escaped.
        if (alerjenler.Count == 0) { return kacis(metin); }
        // \p{L}* extends a match to the rest of the word, so inflected forms are highlighted too.
        // The given, the Turkish-lowercased and the Turkish-uppercased forms are alternatives,
        // because IgnoreCase with CultureInvariant does not map Turkish İ/ı.
        var desen = new Regex("(" + string.Join("|", alerjenler) + ")\\p{L}*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // The escape function is applied to each piece separately, so the ** markers themselves
        // are never escaped.
        var sb = new StringBuilder();
        int son = 0;
        // For "inek sütü" and allergen "süt" the output is "inek **sütü**".
        foreach (Match m in desen.Matches(metin)) {
            sb.Append(kacis(metin[son..m.Index])).Append("**").Append(kacis(m.Value)).Append("**");
            son = m.Index + m.Length;
        }
        sb.Append(kacis(metin[son..]));
        return sb.ToString();
    }

    // --- gün-sonu süt denetimi ve fire ---
    public static Denge SutDengesi(Uygulama app, string bas, string bit) {
        // One Denge holds the total for the range and each day gets its own Denge, both fed the
        // same figures.
        var d = new Denge();
        foreach (var k in app.Db.Satirlar("SELECT * FROM `sut_kabul` WHERE `tarih` >= ? AND `tarih` <= ? ORDER BY `tarih`", bas, bit)) {
            var gun = k.Metin("tarih");
            // Days are keyed by the raw date text and added as the rows come (ordered by date), so
            // the days come out in date order.
            if (!d.Gunler.TryGetValue(gun, out var g)) { d.Gunler[gun] = g = new Denge(); }
            var toplam = k.Ondalik("toplam_litre"); var isl = k.Ondalik("kullanilan_litre"); var cig = k.Ondalik("cig_satis_litre");
            var durum = k.Metin("durum");
            // Destroyed milk is counted only for rejected acceptances, as total minus processed
            // minus raw sale; remaining milk counts only while open, and recorded loss only once
            // closed.
            var imha = durum == "ret" ? toplam - isl - cig : 0m;
            var kalan = durum == "acik" ? k.Ondalik("kalan_litre") : 0m;
            var kayip = durum == "kapandi" ? k.Ondalik("kayip_litre") : 0m;
            var ret = k.Ondalik("ret_litre");
            d.Ekle(toplam, isl, cig, imha, kalan, kayip, ret);
            g.Ekle(toplam, isl, cig, imha, kalan, kayip, ret);
        }
        // Fark and KayipYuzde are set on the overall total only. With 1000 accepted, 900
        // processed, 50 sold raw and 40 remaining, Fark is 10.
        d.Fark = Yuvarla(d.Kabul - d.Islenen - d.Cig - d.Imha - d.Kalan, 1);
        // With no accepted milk the loss percentage is 0 instead of a division by zero.
        d.KayipYuzde = d.Kabul > 0 ? Yuvarla(d.Kayip / d.Kabul * 100, 2) : 0;
        return d;
    }

    // --- sevk belgesi satırı hesabı ---
    public static SevkHesap SevkSatir(Uygulama app, Kayit k, string tur) {
        var lot = Satir(app, "mamul_lot", k["mamul_lot_id"]);
        var urun = lot != null ? Satir(app, "urun", lot["urun_id"]) : null;
        var adet = k.Tam("adet");
        // A positive kg on the line wins; otherwise kg is count times the product's package
        // weight, rounded to 2 places.
        var kg = k.Ondalik("kg") > 0 ? k.Ondalik("kg") : Yuvarla(adet * (urun?.Ondalik("paket_kg") ?? 0), 2);
        var birim = lot?.MetinVeyaNull("satis_birimi") ?? "kg";
        // Price and VAT rate come from the line when set there, otherwise from the lot, otherwise
        // 0.
        var fiyat = !k["birim_fiyat"].NullVeyaBos() ? k.Ondalik("birim_fiyat") : lot?.Ondalik("liste_fiyati") ?? 0m;
        var kdv = !k["kdv_orani"].NullVeyaBos() ? k.Ondalik("kdv_orani") : lot?.Ondalik("kdv_orani") ?? 0m;
        var iskonto = k.Ondalik("iskonto");
        // Lots sold per unit are priced by count, everything else by kg.
        var matrah = birim == "adet" ? adet : kg;
        // Sample and destruction documents carry no amount.
        var ara = (tur == "numune" || tur == "imha") ? 0m : matrah * fiyat;
        // The percent discount applies before VAT. For 12.5 kg at 80 with 10% discount and 10%
        // VAT: ara 1000, net 900, VAT 90.
        var net = Yuvarla(ara * (1 - iskonto / 100), 2);
        var kdvTutar = Yuvarla(net * kdv / 100, 2);
        return new SevkHesap(lot, urun, adet, kg, birim, fiyat, kdv, iskonto, ara, net, kdvTutar);
    }
}
