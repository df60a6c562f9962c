/*
 * Builds the milk module's printable documents by writing into a document builder: intake receipts
 * for the lines of a tank lot, a producer settlement slip, and product lot labels. Each public
 * method takes a builder, the record to print and the application. It loads related rows through
 * Ml.Satir or direct SQL and formats values with the Tr helpers. Fis fills a single content block
 * and is reused by SutAlimFisleri, which lays out two compact receipts per row. UrunEtiketi checks
 * product data and lot status before printing, and once labels are laid out it writes a flag back
 * to the lot row.
 */
using CY.Belge;
using CY.Veri;
using System.Globalization;

using static CY.Belge.BelgeBicim;

namespace MandiraLot;

/// <summary>Süt modülü belgeleri: süt alım fişleri, üretici hakediş pusulası ve ürün etiketi.</summary>
public static class MlBelgeler
{
    /// <summary>
    /// Turns null into an empty string before escaping, so callers can pass fields that may be
    /// missing without checking them first.
    /// </summary>
    static string K(string s) => Kacis(s ?? string.Empty);

    /// <summary>Tek teslim kalemi için süt alım fişi. Kompakt baskıda imza alanları tek satırlık tabloya basılır.</summary>
    public static void Fis(BelgeIcerigi b, Uygulama app, Kayit k, Kayit t, bool kompakt = false)
    {
        // The producer row may be null. Every access below falls back to an empty string, so an
        // unknown producer still yields a row whose trimmed label is empty.
        var uretici = Ml.Satir(app, "uretici", k["uretici_id"]);
        // An empty or unrecognised status maps to an empty string, so the decision row then prints
        // only the bold markers.
        var kabul = k.Metin("kabul_durumu") switch { "kabul" => "KABUL", "sartli" => "ŞARTLI KABUL", "ret" => "RET", _ => "" };
        // Acidity and temperature are optional and print a dash when null. The rejection reason is
        // appended only when the status is "ret" and a reason is set, using the field's display
        // text from app.Goster. Any shift value other than "aksam" prints as morning.
        var satirlar = new List<(string Etiket, string Deger)>
        {
            ("Üretici", K(((uretici?.Metin("kod") ?? "") + " " + (uretici?.Metin("ad_soyad") ?? "")).Trim())),
            ("Tarih / vardiya", Tr.TarihBicim(t["tarih"]) + " " + (t.Metin("vardiya") == "aksam" ? "Akşam" : "Sabah")),
            ("Tank lotu", t.Metin("tank_lot_no")),
            ("Miktar", Ml.L(k["litre"]) + " L (" + Ml.L(k["kg"]) + " kg)"),
            ("Yağ / protein", Ml.Yuzde(k["yag"], 2) + " / " + Ml.Yuzde(k["protein"], 2)),
            ("Asitlik / sıcaklık", (k["asitlik_sh"] != null ? Ml.L(k["asitlik_sh"]) + " SH" : "—") + " / " + (k["sicaklik_c"] != null ? Ml.L(k["sicaklik_c"]) + " °C" : "—")),
            ("Antibiyotik", k.Metin("antibiyotik") switch { "negatif" => "Negatif", "pozitif" => "POZİTİF", "yapilmadi" => "Yapılmadı", _ => "—" }),
            ("Karar", "**" + kabul + "**" + (k.Metin("kabul_durumu") == "ret" && !Cevir.Bos(k["ret_nedeni"]) ? " (" + app.Goster("sut_kabul_kalem", "ret_nedeni", k["ret_nedeni"]) + ")" : ""))
        };
        // Money rows are added only for lines that are not rejected, so a rejected delivery's
        // receipt shows no price or amount.
        if (k.Metin("kabul_durumu") != "ret")
        {
            // The unit price uses four decimals, the same precision as the TL/L column on the
            // settlement slip.
            satirlar.Add(("Birim fiyat", Tr.SayiBicim(k.Ondalik("birim_fiyat"), 4) + " TL/L"));
            satirlar.Add(("Tutar", "**" + Tr.ParaBicim(k["tutar"]) + "**"));
        }
        b.TanimTablosu(satirlar);
        // In compact mode the signature area becomes a one-row table with two empty cells, which
        // keeps two receipts side by side.
        if (kompakt) b.Tablo(new[] { "Teslim eden", "Teslim alan" }, new[] { new[] { "", "" } }, null, null, null, 26);
        else b.Imzalar("Teslim eden", "Teslim alan");
    }

    /// <summary>Tank lotundaki teslim kalemlerinin süt alım fişleri; fişler iki sütunda yan yana, kalem sırasıyla basılır.</summary>
    public static void SutAlimFisleri(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var kalemler = app.Kalemler("sut_kabul", kayit.Id);
        // With no lines, only a note is printed and the tank header is skipped.
        if (kalemler.Count == 0) { b.Not("Bu tank lotunda teslim yok."); return; }
        // Reloads the tank row and falls back to the passed record when the lookup returns
        // nothing.
        var tank = Ml.Satir(app, "sut_kabul", kayit.Id) ?? kayit;
        b.Kutu("Tank lotu " + tank.Metin("tank_lot_no"), new[] { Tr.TarihBicim(tank["tarih"]) + " · " + (tank.Metin("vardiya") == "aksam" ? "Akşam" : "Sabah") + " vardiyası · "
            + Ml.Noktalar.GetValueOrDefault(tank.Metin("toplama"), "") + " · " + Ml.Turler.GetValueOrDefault(tank.Metin("hayvan_turu"), "") + " sütü · kabul edilen " + Ml.L(tank["toplam_litre"]) + " L" });
        // Each line is reloaded as a full row, and the item as returned by Kalemler is kept when
        // the lookup fails.
        var tumu = kalemler.Select(k => Ml.Satir(app, "sut_kabul_kalem", k.Id) ?? k).ToList();
        // Receipts are paired. With 5 lines, i takes 0, 2 and 4, and the last row has only a left
        // receipt because sag is null.
        for (var i = 0; i < tumu.Count; i += 2)
        {
            var sol = tumu[i];
            var sag = i + 1 < tumu.Count ? tumu[i + 1] : null;
            b.IkiSutun(s => s.Kutu("Süt alım fişi", x => Fis(x, app, sol, tank, kompakt: true)),
                       s => { if (sag != null) s.Kutu("Süt alım fişi", x => Fis(x, app, sag, tank, kompakt: true)); });
        }
    }

    /// <summary>Üretici hakediş pusulası: üretici ve dönem bilgisi, teslim kalemleri, kesintiler ve net ödenecek tutar.</summary>
    public static void HakedisPusulasi(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // May be null. The table below guards every field with ?.
        var uretici = Ml.Satir(app, "uretici", kayit["uretici_id"]);
        var durum = kayit.Metin("durum") switch { "taslak" => "TASLAK", "onaylandi" => "Onaylandı", "odendi" => "Ödendi", "iptal" => "İptal", _ => "" };
        // Joins each line to its tank lot for date, shift and lot number. Sorting shift descending
        // puts "sabah" before "aksam" on the same date, and line id breaks remaining ties.
        var kalemler = app.Db.Satirlar("SELECT k.*, t.`tarih` AS t_tarih, t.`vardiya`, t.`tank_lot_no` FROM `sut_kabul_kalem` k JOIN `sut_kabul` t ON t.`id` = k.`sut_kabul_id` WHERE k.`hakedis_id` = ? ORDER BY t.`tarih`, t.`vardiya` DESC, k.`id`", kayit.Id);
        // The slip's own IBAN is used when non-empty, otherwise the producer's. Village and
        // district are trimmed of spaces and slashes, so a missing part leaves no stray " / ".
        b.IkiSutun(sol => sol.Kutu("Üretici", x => x.TanimTablosu(new[] {
            ("Ad soyad", K(((uretici?.Metin("kod") ?? "") + " " + (uretici?.Metin("ad_soyad") ?? "")).Trim())),
            ("TCKN / VKN", uretici?.Metin("tckn_vkn")),
            ("Köy / ilçe", K(((uretici?.Metin("koy_mahalle") ?? "") + " / " + (uretici?.Metin("ilce") ?? "")).Trim(new[] { ' ', '/' }))),
            ("IBAN", (kayit.Metin("iban") is { Length: > 0 } iban ? iban : uretici?.Metin("iban")))
        })), sag => sag.Kutu("Hakediş", x => x.TanimTablosu(new[] {
            ("Hakediş no", kayit.Metin("no") + " (" + durum + ")"),
            ("Dönem", kayit.Metin("donem") + " · " + Tr.TarihBicim(kayit["baslangic"]) + " – " + Tr.TarihBicim(kayit["bitis"])),
            ("Teslim", kayit.Tam("teslim_gun") + " gün · " + Ml.L(kayit["litre"]) + " L"),
            ("Ortalama yağ / protein", Ml.Yuzde(kayit["ort_yag"], 2) + " / " + Ml.Yuzde(kayit["ort_protein"], 2))
        }, 1)));
        // An empty result still produces one row of eight cells, keeping the column count intact.
        // The shift is shortened to A or S.
        b.Tablo(new[] { "Tarih", "Tank lotu", "Litre", "Yağ %", "Protein %", "SHS", "TL/L", "Tutar" }, kalemler.Count == 0
            ? new[] { new[] { "Kalem bulunamadı.", "", "", "", "", "", "", "" } }
            : kalemler.Select(r => new[] { Tr.TarihBicim(r["t_tarih"]) + " " + (r.Metin("vardiya") == "aksam" ? "A" : "S"), r.Metin("tank_lot_no"), Ml.L(r["litre"]), r["yag"] != null ? Ml.L(r["yag"], 2) : "—", r["protein"] != null ? Ml.L(r["protein"], 2) : "—", r["shs"] != null ? Tr.SayiBicim(r.Ondalik("shs")) : "—", Tr.SayiBicim(r.Ondalik("birim_fiyat"), 4) , Tr.ParaBicim(r["tutar"]) }).ToList(),
            new[] { 2, 3, 4, 5, 6, 7 });
        // All amounts are read as stored on the slip, and the net is not recomputed here. The
        // premium/penalty row has no minus sign because it is already included in the gross.
        b.Toplamlar(new[] {
            ("Brüt süt bedeli", Tr.ParaBicim(kayit["brut_tutar"])),
            ("İçindeki kalite prim / ceza payı", Tr.ParaBicim(kayit["prim_ceza"])),
            ("Nakliye kesintisi", "− " + Tr.ParaBicim(kayit["nakliye_kesintisi"])),
            ("Gelir vergisi stopajı", "− " + Tr.ParaBicim(kayit["stopaj"])),
            ("Bağ-Kur kesintisi", "− " + Tr.ParaBicim(kayit["bagkur"])),
            ("Yem / avans mahsubu", "− " + Tr.ParaBicim(kayit["mahsup"])),
            ("NET ÖDENECEK", Tr.ParaBicim(kayit["net_odenecek"]))
        });
        // The note is built in order: amount in words, carried-over debt only when positive, the
        // e-Müstahsil number or a notice, then the payment date, else the planned date, else
        // nothing.
        b.Not("Yazıyla: " + Tr.Yaziyla(kayit.Ondalik("net_odenecek")) + "." + (kayit.Ondalik("devreden_borc") > 0 ? " Mahsup edilemeyen " + Tr.ParaBicim(kayit["devreden_borc"]) + " yem/avans borcu sonraki döneme devreder." : "")
            + (!Cevir.Bos(kayit["e_mustahsil_no"]) ? " e-Müstahsil makbuz no: " + K(kayit.Metin("e_mustahsil_no")) + "." : " e-Müstahsil makbuzu ayrıca düzenlenir.")
            + (!Cevir.Bos(kayit["odeme_tarihi"]) ? " Ödeme tarihi: " + Tr.TarihBicim(kayit["odeme_tarihi"]) + "."
                : (!Cevir.Bos(kayit["odeme_plan"]) ? " Planlanan ödeme: " + Tr.TarihBicim(kayit["odeme_plan"]) + "." : "")));
        b.Imzalar("Üretici", "Mandıra yetkilisi");
    }

    /// <summary>Ürün lotu etiketi. Zorunlu etiket bilgisi eksikse ya da lot basılamaz durumdaysa etiket yerine uyarı basılır;
    /// aksi halde en fazla 12 etiket iki sütunda basılır ve lot etiketi basıldı olarak işaretlenir.</summary>
    public static void UrunEtiketi(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var urun = Ml.Satir(app, "urun", kayit["urun_id"]);
        // Without a product card nothing is printed and the lot is not flagged.
        if (urun == null) { b.Not("Ürün kartı bulunamadı."); return; }
        // Each missing item is listed escaped under the warning heading, and the method returns
        // before any label is printed.
        var eksikler = Ml.EtiketEksikleri(app, urun);
        if (eksikler.Count > 0)
        {
            b.Kutu("Etiket basılamaz: zorunlu bilgi eksik", new[] { "Türk Gıda Kodeksi Etiketleme Yönetmeliği gereği şu bilgiler tamamlanmalı:" }.Concat(eksikler.Select(e => "• " + K(e))));
            return;
        }
        // Lots in these states print a warning instead of labels. The status shows its display
        // name from Ml.MamulDurum, or the raw code when none is found.
        if (kayit.Metin("durum") is "geri_cagrildi" or "imha" or "karantina" or "blokeli")
        { b.Kutu("Etiket basılamaz", new[] { $"Lot \"{Ml.MamulDurum.GetValueOrDefault(kayit.Metin("durum"), kayit.Metin("durum"))}\" durumunda." }); return; }
        var paket = urun.Ondalik("paket_kg");
        // A package under 1 kg prints in grams, for example 0.25 → 250 g; otherwise it prints in
        // kg with up to three decimals.
        var net = paket < 1m ? Tr.SayiKisa(paket * 1000m, 0) + " g" : Tr.SayiKisa(paket, 3) + " kg";
        // Tenekede net miktar, lotun net kg'ının adede bölünmesiyle bulunur.
        if (urun.Metin("ambalaj") == "teneke" && kayit.Tam("adet") > 0 && kayit.Ondalik("net_kg") > 0)
            net = "Süzme ağırlık " + Tr.SayiKisa(kayit.Ondalik("net_kg") / kayit.Tam("adet"), 2) + " kg";
        // Ayardaki onay numarasının "TR" ön eki atılır; etikette ön ek bir kez basılır.
        var onayKod = System.Text.RegularExpressions.Regex.Replace(app.SektorAyarMetin("isletme_onay_no", ""), @"^TR[-\s]*", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
        var tarihAdi = urun.Metin("tarih_turu") == "stt" ? "Son tüketim tarihi" : "Tavsiye edilen tüketim tarihi";
        // Uses the remaining count when positive, else the total, clamped to 1–12. A remaining
        // count of 30 prints 12, and both being 0 still prints 1.
        var adet = Math.Max(1, Math.Min(12, (int)(kayit.Tam("kalan_adet") > 0 ? kayit.Tam("kalan_adet") : kayit.Tam("adet"))));
        // An empty result means the barcode is left off each label.
        var svg = Ml.Ean13Svg(urun.Metin("barkod"), 38);
        var firmaAdi = app.Ayar("firma_adi") ?? "";
        var firmaAdres = app.Ayar("firma_adres") ?? "";
        var firmaTel = app.Ayar("firma_telefon") ?? "";
        // One label's content, passed to both columns so every label in the run is identical.
        void Ic(BelgeIcerigi e)
        {
            e.Paragraf("**" + K(Tr.TrBuyuk(urun.Metin("ad"))) + "**", bold: false, boyut: 11f);
            e.Paragraf((Cevir.Bos(urun["cografi_isaret"]) ? "" : K(urun.Metin("cografi_isaret")) + " · ") + "Onay işareti: **TR " + K(onayKod) + "**");
            // Alerjenler bileşen metninde vurgulanır.
            e.Paragraf("**Bileşenler:** " + Ml.AlerjenVurgula(urun.Metin("bilesenler"), urun.Metin("alerjen"), K));
            e.Paragraf("Net miktar: **" + K(net) + "** · Parti no: **" + K(kayit.Metin("lot_no")) + "**\nÜretim tarihi: " + Tr.TarihBicim(kayit["uretim_tarihi"]) + " · " + tarihAdi + ": **" + Tr.TarihBicim(kayit["skt"]) + "**\nSaklama: " + K(urun.Metin("saklama_kosulu")) + " arasında muhafaza ediniz.");
            if (!Cevir.Bos(urun["beslenme"])) e.Paragraf("**Beslenme bildirimi (100 g):** " + K(urun.Metin("beslenme")));
            e.Paragraf("**Üretici:** " + K(firmaAdi) + " · " + K(firmaAdres) + (firmaTel.Length > 0 ? " · Tel: " + Tr.TelefonBicim(firmaTel) : ""));
            if (svg.Length > 0) e.Svg(svg, yukseklikMm: 40f);
        }
        b.Not($"{adet} etiket · {K(urun.Metin("ad"))} · lot {K(kayit.Metin("lot_no"))}. Termal etiket yazıcıda tek etiket, A4'te 2 sütun basılır.");
        // Labels are laid out two per row. With adet = 5 there are three rows, and the last has an
        // empty right column.
        for (var i = 0; i < adet; i += 2)
        {
            var ikinci = i + 1 < adet;
            b.IkiSutun(s => s.Kutu(urun.Metin("kod"), Ic), s => { if (ikinci) s.Kutu(urun.Metin("kod"), Ic); });
        }
        // Reached only after labels are laid out, because each warning path returns earlier and
        // leaves the flag unchanged.
        app.Db.Guncelle("mamul_lot", new Kayit { ["etiket_basildi"] = 1L }, kayit.Id);
    }

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
