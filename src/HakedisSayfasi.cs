/*
 * Builds the milk settlement page for one period, given as "yyyy-MM-dd" bounds. A filter card
 * picks the period. A table lists each producer's unsettled milk from Ml.HakedisHesapla, with
 * checkboxes for creating draft settlements. A second table lists the period's existing
 * settlements, whose checked rows can be approved, marked paid or marked exported. Every action
 * announces the changed tables and redraws through b.Yenile. Two toolbar actions export the
 * period's settlements, found by Donemdeki, as an e-Müstahsil table and a bank transfer list.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace MandiraLot;

/// <summary>Süt hakediş sayfası: dönemde hakedişe girmemiş süt için üreticiye göre litre, yağ, brüt, nakliye/stopaj/Bağ-Kur kesintileri ve cariden mahsup;
/// taslak hakediş oluşturma, onay/ödeme işaretleme, e-Müstahsil ve banka EFT listeleri. Onay yalnız yöneticiye açıktır.</summary>
public static class HakedisSayfasi
{
    /// <summary>
    /// Fixed culture keeps date patterns and decimal output independent of the machine's regional
    /// settings; Tl then swaps the dot for a comma.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Overlap test on "yyyy-MM-dd" strings, which sort correctly as text: a settlement matches if
    /// it starts on or before the period end and ends on or after the period start. One placeholder
    /// is generated per status, and the argument order (bit, bas, then statuses) follows the
    /// placeholders.
    /// </summary>
    private static List<Kayit> Donemdeki(Uygulama app, string bas, string bit, params string[] durumlar)
        => app.Db.Satirlar("SELECT * FROM `sut_hakedis` WHERE `baslangic` <= ? AND `bitis` >= ? AND `durum` IN (" + string.Join(",", durumlar.Select(_ => "?")) + ") ORDER BY `id`", [bit, bas, .. durumlar]);

    /// <summary>
    /// Two decimals, comma separator, no grouping: 1234.5 becomes "1234,50".
    /// </summary>
    private static string Tl(object? x) => Cevir.Ondalik(x).ToString("0.00", Inv).Replace('.', ',');

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var (oncekiBas, oncekiBit) = Ml.OncekiDonem();
        // A missing or unparsable bound falls back to the matching bound of the previous period.
        var bas = Alan.TarihCoz(Ml.Metin(b.Al("bas"))) ?? oncekiBas; var bit = Alan.TarihCoz(Ml.Metin(b.Al("bit"))) ?? oncekiBit;
        // Ordinal comparison is valid because both strings have the same fixed-width date format;
        // reversed bounds are swapped.
        if (string.CompareOrdinal(bit, bas) < 0) (bas, bit) = (bit, bas);
        // Clears every page parameter so only the new bounds survive, then redraws the page with
        // them.
        void TekDoneme(string yeniBas, string yeniBit) { b.Parametreler.Clear(); b.Parametreler["bas"] = yeniBas; b.Parametreler["bit"] = yeniBit; b.Yenile(); }
        var bugun = Ml.Bugun();
        var oncekiAy = Ml.OncekiAyBasi(bugun);
        // The first eight characters of today's string are "yyyy-MM-", so appending "01", "15" or
        // "16" gives a day of the current month; the third preset does the same for the previous
        // month's second half.
        var hazirDonemler = new[]
        {
            (bugun[..8] + "01", bugun[..8] + "15"),                       // ayın ilk yarısı
            (bugun[..8] + "16", Ml.AySonu(bugun)),                        // ayın ikinci yarısı
            (oncekiAy[..8] + "16", Ml.AySonu(oncekiAy)),                  // önceki ikinci yarı
        };
        // The preset whose bounds equal the current period is drawn with the "ana" style, the rest
        // as "hayalet".
        Button DonemDugmesi((string Bas, string Bit) d) => Ui.Buton(Ml.DonemAdi(d.Bas, d.Bit), d.Bas == bas && d.Bit == bit ? "ana" : "hayalet", null, () => TekDoneme(d.Bas, d.Bit));
        // ParseExact throws unless bas and bit are exactly in "yyyy-MM-dd" form.
        var basG = Ui.Tarih(null, DateTime.ParseExact(bas, "yyyy-MM-dd", Inv));
        basG.Width = 150;
        var bitG = Ui.Tarih(null, DateTime.ParseExact(bit, "yyyy-MM-dd", Inv));
        bitG.Width = 150;
        var donem = Ui.Yazi("Dönem", true, 13.0, false, true);
        donem.VerticalAlignment = VerticalAlignment.Center;
        var filtre = new WrapPanel();
        // Hesapla reads both pickers at click time, and an empty picker becomes today's date. The
        // presets are added in the order: previous second half, first half, second half.
        foreach (UIElement oge in new[] { donem, basG, bitG, Ui.Buton("Hesapla", "ikincil", "hesap", () => TekDoneme(basG.Deger?.ToString("yyyy-MM-dd", Inv) ?? DateTime.Today.ToString("yyyy-MM-dd", Inv), bitG.Deger?.ToString("yyyy-MM-dd", Inv) ?? DateTime.Today.ToString("yyyy-MM-dd", Inv))), DonemDugmesi(hazirDonemler[2]), DonemDugmesi(hazirDonemler[0]), DonemDugmesi(hazirDonemler[1]) })
        {
            if (oge is FrameworkElement f) f.Margin = new Thickness(0, 0, 8, 4);
            filtre.Children.Add(oge);
        }
        var gorunum = Ui.Dikey(16, Ui.Kart(filtre));

        var hesap = Ml.HakedisHesapla(app, bas, bit);
        if (hesap.Count > 0)
        {
            var secimler = new List<(long UretId, CheckBox On)>();
            var satirlar = new List<object?[]>();
            // Totals cover every listed producer, not only the checked ones.
            decimal litreTop = 0, brutTop = 0, naklTop = 0, stopTop = 0, bagTop = 0, mahTop = 0, netTop = 0;
            var idler = new List<long>();
            foreach (var (uretId, h) in hesap)
            {
                litreTop += h.Litre; brutTop += h.BrutTutar; naklTop += h.NakliyeKesintisi; stopTop += h.Stopaj; bagTop += h.Bagkur; mahTop += h.Mahsup; netTop += h.Net;
                // Every producer starts checked, so creating without changes includes all of them.
                var onay = new CheckBox { IsChecked = true, ToolTip = "Seç" };
                secimler.Add((uretId, onay));
                // idler stays parallel to satirlar, so a click on row i opens producer idler[i];
                // the total row is passed separately and is not part of this list.
                idler.Add(uretId);
                // The premium/penalty sub-line turns red when negative, and carried-over debt is
                // shown under the offset only when positive. An "IBAN yok" badge marks producers
                // without an IBAN.
                satirlar.Add([onay, h.Uretici.Metin("ad_soyad"), h.TeslimGun.ToString(Inv), Ml.L(h.Litre, 1), Ml.Yuzde(h.OrtYag, 2),
                    Ui.IkiSatir(Tr.ParaBicim(h.BrutTutar, "₺"), "prim/ceza " + Tr.ParaBicim(h.PrimCeza, "₺"), false, h.PrimCeza < 0 ? "DangerBrush" : "OkBrush"),
                    Tr.ParaBicim(h.NakliyeKesintisi, "₺"), Tr.ParaBicim(h.Stopaj, "₺"), Tr.ParaBicim(h.Bagkur, "₺"),
                    h.DevredenBorc > 0 ? Ui.IkiSatir(Tr.ParaBicim(h.Mahsup, "₺"), "devreden " + Tr.ParaBicim(h.DevredenBorc, "₺"), false, "DangerBrush") : Tr.ParaBicim(h.Mahsup, "₺"),
                    Ui.Kalin(Tr.ParaBicim(h.Net, "₺")), Cevir.Bos(h.Uretici["iban"]) ? Ui.Rozet("IBAN yok", "turuncu", true) : null]);
            }
            object?[] toplamSatir = [null, Ui.Kalin("Toplam"), null, Ui.Kalin(Ml.L(litreTop, 1)), null, Ui.Kalin(Tr.ParaBicim(brutTop, "₺")), Tr.ParaBicim(naklTop, "₺"), Tr.ParaBicim(stopTop, "₺"), Tr.ParaBicim(bagTop, "₺"), Tr.ParaBicim(mahTop, "₺"), Ui.Kalin(Tr.ParaBicim(netTop, "₺")), null];

            var tablo = Ui.Tablo([new TabloSutunu(string.Empty, false, "34"), new TabloSutunu("Üretici", false, "2*", 150), "Gün:sag", "Litre:sag", "Yağ:sag", "Brüt:sag",
                "Nakliye:sag", "Stopaj:sag", "Bağ-Kur:sag", "Yem/avans mahsubu:sag", "Net ödenecek:sag", new TabloSutunu(string.Empty, false, "Auto")],
                satirlar, toplamSatir, i => Gezgin.Ac("uretici", idler[i]), "Kayıt bulunamadı.", true, null, true);

            void Olustur()
            {
                // The selection is read when the button is clicked, not when the table is drawn.
                var secili = secimler.Where(s => s.On.IsChecked == true).Select(s => s.UretId).ToList();
                int adet = 0;
                // The empty-selection error is thrown inside Dene, so it is reported like any
                // other failure. When Dene returns false, nothing is announced or redrawn.
                // Creation runs inside app.Db.Islem, and adet is the count of items HakedisOlustur
                // returns.
                if (!KayitIslemleri.Dene(app, () =>
                {
                    if (secili.Count == 0) throw new Hata("Hakediş için en az bir üretici seçin.");
                    app.Db.Islem(() => adet = Ml.HakedisOlustur(app, bas, bit, secili).Count);
                })) return;
                app.Bildir("basari", adet + " üretici için taslak hakediş oluşturuldu; süt kalemleri hakedişe bağlandı. Yönetici onayıyla cariye işlenir.");
                KayitIslemleri.Duyur("sut_hakedis", 0);
                b.Yenile();
            }
            var toplubuton = Ui.Buton("Seçilenler için taslak hakediş oluştur", "ana", "onay", Olustur);
            gorunum.Children.Add(Ui.Kart(tablo, "Hakedişe girmemiş süt — " + Ml.DonemAdi(bas, bit), toplubuton));
        }
        else gorunum.Children.Add(Ui.Kart(Ui.Bos("Bu dönemde hakedişe girmemiş kabul edilmiş süt yok.", "cuzdan")));

        // Taslaklar — yalnız yönetici onaylar
        var taslaklar = Donemdeki(app, bas, bit, "taslak", "onaylandi", "odendi");
        if (taslaklar.Count > 0)
        {
            var secimler = new List<(Kayit Satir, CheckBox On)>();
            var satirlar = new List<object?[]>();
            decimal toplam = 0;
            foreach (var k in taslaklar)
            {
                // The net total sums every listed settlement regardless of status.
                toplam += k.Ondalik("net_odenecek");
                var onay = new CheckBox { ToolTip = "Seç" };
                secimler.Add((k, onay));
                // hid is copied per iteration, so each link and print button keeps its own row's
                // id.
                var hid = k.Id;
                var emDurum = k.Metin("e_mustahsil_durum");
                // The Kesintiler column adds transport, withholding and Bağ-Kur. Any status other
                // than taslak or onaylandi is shown as Ödendi.
                satirlar.Add(
                [
                    onay, Ui.Baglanti(k.Metin("no"), () => Gezgin.Ac("sut_hakedis", hid)), app.GorunumAdi("uretici", k.Tam("uretici_id")), k.Metin("donem"),
                    Ml.L(k["litre"], 1), Tr.ParaBicim(k["brut_tutar"], "₺"),
                    Tr.ParaBicim(k.Ondalik("nakliye_kesintisi") + k.Ondalik("stopaj") + k.Ondalik("bagkur"), "₺"), Tr.ParaBicim(k["mahsup"], "₺"), Ui.Kalin(Tr.ParaBicim(k["net_odenecek"], "₺")),
                    Ui.Rozet(k.Metin("durum") switch { "taslak" => "Taslak", "onaylandi" => "Onaylandı", _ => "Ödendi" }, k.Metin("durum") switch { "taslak" => "sari", "onaylandi" => "mavi", _ => "yesil" }, true),
                    Ui.Rozet(emDurum switch { "hazir" => "Hazır", "disa_aktarildi" => "Aktarıldı", "duzenlendi" => "Düzenlendi", _ => "—" },
                        emDurum switch { "hazir" => "sari", "disa_aktarildi" => "mavi", "duzenlendi" => "yesil", _ => "gri" }, true),
                    Ui.Buton("Pusula", "hayalet", "yazdir", () => Gezgin.Yazdir("sut_hakedis", hid, "hakedis-pusulasi"))
                ]);
            }
            // Each checked row is re-read from the database before the action. Rows that no longer
            // exist or are in the wrong state are skipped silently and not counted: approve needs
            // taslak, paid needs onaylandi, and export needs an e-Müstahsil state of hazir.
            void Islem(string islem)
            {
                int tam = 0; var hatalar = new List<string>();
                foreach (var (hak, on) in secimler)
                {
                    if (on.IsChecked != true) continue;
                    var satir = Ml.Satir(app, "sut_hakedis", hak.Id); if (satir is null) continue;
                    if (islem == "onayla" && satir.Metin("durum") != "taslak") continue;
                    if (islem == "odendi" && satir.Metin("durum") != "onaylandi") continue;
                    if (islem == "disa" && satir.Metin("e_mustahsil_durum") != "hazir") continue;
                    Kayit degisiklik = islem switch
                    {
                        "onayla" => new Kayit { ["durum"] = "onaylandi" },
                        "odendi" => new Kayit { ["durum"] = "odendi", ["odeme_tarihi"] = Ml.Bugun() },
                        _ => new Kayit { ["e_mustahsil_durum"] = "disa_aktarildi" }
                    };
                    // Errors are caught per row, so one failed save does not stop the remaining
                    // rows; validation errors are joined from all their messages.
                    try
                    {
                        app.Kaydet("sut_hakedis", degisiklik, satir.Id);
                        tam++;
                    }
                    catch (DogrulamaHatasi ex) { hatalar.Add(satir.Metin("no") + ": " + string.Join(" ", ex.Hatalar.Values)); }
                    catch (Hata ex) { hatalar.Add(satir.Metin("no") + ": " + ex.Message); }
                }
                // Any error turns the notice into a warning, with duplicate messages removed.
                app.Bildir(hatalar.Count > 0 ? "uyari" : "basari", tam + " hakediş güncellendi." + (hatalar.Count > 0 ? " " + string.Join(" ", hatalar.Distinct()) : string.Empty));
                KayitIslemleri.Duyur("sut_hakedis", 0);
                // cari_hareket is announced too, since settlement status changes can affect
                // producer accounts.
                KayitIslemleri.Duyur("cari_hareket", 0);
                b.Yenile();
            }
            Button? onayla = null, odendi = null, disa = null;
            // onayla stays null for users without Yonetici, so only managers get the approve
            // button.
            if (app.Kimlik.Yonetici) onayla = Ui.Buton("Seçilenleri onayla", "ana", "onay", () => Islem("onayla"));
            odendi = Ui.Buton("Ödendi işaretle", "basari", "para", () => Islem("odendi"));
            disa = Ui.Buton("e-Müstahsil: aktarıldı", "ikincil", "gonder", () => Islem("disa"));
            var eylemler = Ui.Yatay(6, onayla, odendi, disa);
            // Twelve cells line up with the twelve columns, with the total placed under Net.
            object?[] toplamSatir = [null, null, null, null, null, null, null, Ui.Kalin("Toplam"), Ui.Kalin(Tr.ParaBicim(toplam, "₺")), null, null, null];
            var tablo = Ui.Tablo([new TabloSutunu(string.Empty, false, "34"), new TabloSutunu("No"), new TabloSutunu("Üretici", false, "2*", 140), new TabloSutunu("Dönem"),
                "Litre:sag", "Brüt:sag", "Kesintiler:sag", "Mahsup:sag", "Net:sag",
                new TabloSutunu("Durum"), new TabloSutunu("e-Müstahsil"), new TabloSutunu(string.Empty, false, "Auto")],
                satirlar, toplamSatir, null, "Kayıt bulunamadı.", true, null, true);
            gorunum.Children.Add(Ui.Kart(tablo, "Dönemin hakedişleri", eylemler));
        }

        // Rates come from sector settings, defaulting to 1 when unset.
        gorunum.Children.Add(Ui.Ipucu("Brüt = dönemdeki kabul/şartlı kabul kalemlerinin tutarı (laboratuvar sonuçları sonradan girildiyse fiyat yeniden hesaplanmış olur). "
            + $"Nakliye = litre × üretici kesintisi; stopaj %{Tr.SayiKisa(app.SektorAyarOndalik("stopaj_orani", 1m), 4)} ve Bağ-Kur %{Tr.SayiKisa(app.SektorAyarOndalik("bagkur_orani", 1m), 4)} yalnız tabi üreticilere. "
            + "Mahsup = üreticinin yem/avans borcu (cari eksi bakiye), kesintiler sonrası tutarı aşamaz; aşan kısım sonraki döneme devreder. "
            + "e-Müstahsil listesi GİB portalına ya da entegratöre yüklemek için hazır veridir; makbuz bu programdan gönderilmez."));

        var icerik = new SayfaIcerigi(gorunum) { AltBaslik = Ml.DonemAdi(bas, bit) };
        icerik.Aksiyonlar.Add(Ui.Buton("e-Müstahsil listesi", "hayalet", "indir", () => EMustahsil(app, bas, bit), "Onaylı ve ödenmiş hakedişler"));
        icerik.Aksiyonlar.Add(Ui.Buton("Banka EFT listesi", "hayalet", "indir", () => Eft(app, bas, bit), "Onaylı, ödenmemiş hakedişler"));
        return icerik;
    }

    /// <summary>
    /// Each row holds sixteen cells in the same order as the headers.
    /// </summary>
    private static void EMustahsil(Uygulama app, string bas, string bit)
    {
        string[] basliklar = ["Sıra", "Makbuz tarihi", "TCKN/VKN", "Ad soyad / ünvan", "Köy / ilçe", "Mal cinsi", "Miktar", "Birim", "Birim fiyat", "Brüt tutar",
            "Stopaj oranı", "Stopaj", "SGK (Bağ-Kur) oranı", "SGK kesintisi", "Net tutar", "Hakediş no"];
        var satirlar = new List<IReadOnlyList<object?>>();
        int sira = 0;
        foreach (var k in Donemdeki(app, bas, bit, "onaylandi", "odendi"))
        {
            // The producer may be missing, in which case its text fields export as empty strings.
            var u = Ml.Satir(app, "uretici", k["uretici_id"]);
            // Unit price is gross divided by litres, e.g. 1500 over 100 L gives 15.0000; zero
            // litres gives 0 instead of dividing.
            decimal birim = k.Ondalik("litre") > 0 ? k.Ondalik("brut_tutar") / k.Ondalik("litre") : 0;
            // A null animal-type list counts as "inek". Each comma-separated entry is mapped
            // through Ml.Turler, and unknown names are kept as written.
            var turler = (u?.MetinVeyaNull("hayvan_turleri") ?? "inek").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(t => Ml.Turler.GetValueOrDefault(t.Trim(), t.Trim())).ToList();
            // The receipt date is the period end. Trim drops the separator when village or
            // district is empty, so "" and "X" give "X". A rate is printed only for producers
            // flagged as subject to it. Net here is gross minus withholding and Bağ-Kur, without
            // transport or offset.
            satirlar.Add(
            [
                ++sira, Tr.TarihBicim(k["bitis"]), u?.Metin("tckn_vkn") ?? string.Empty, u?.Metin("ad_soyad") ?? string.Empty,
                ((u?.Metin("koy_mahalle") ?? string.Empty) + " / " + (u?.Metin("ilce") ?? string.Empty)).Trim(' ', '/'),
                "Çiğ süt (" + (turler.Count > 0 ? string.Join("-", turler) : "inek") + ")", Ml.Yuvarla(k.Ondalik("litre"), 1).ToString("0.0", Inv).Replace('.', ','), "LT",
                Ml.Yuvarla(birim, 4).ToString("0.0000", Inv).Replace('.', ','), Tl(k["brut_tutar"]), u is not null && u.Bool("stopaj_tabi") ? Tr.SayiKisa(app.SektorAyarOndalik("stopaj_orani", 1m), 4) : "0", Tl(k["stopaj"]),
                u is not null && u.Bool("bagkur_tabi") ? Tr.SayiKisa(app.SektorAyarOndalik("bagkur_orani", 1m), 4) : "0", Tl(k["bagkur"]), Tl(k.Ondalik("brut_tutar") - k.Ondalik("stopaj") - k.Ondalik("bagkur")), k.Metin("no")
            ]);
        }
        DisaAktar.Tablo(app, "e-mustahsil-" + bas + "-" + bit, "e-Müstahsil", basliklar, satirlar);
    }

    private static void Eft(Uygulama app, string bas, string bit)
    {
        var satirlar = new List<IReadOnlyList<object?>>();
        // Only approved settlements are listed, and those with a net of zero or less are skipped.
        foreach (var k in Donemdeki(app, bas, bit, "onaylandi"))
        {
            var u = Ml.Satir(app, "uretici", k["uretici_id"]);
            if (k.Ondalik("net_odenecek") <= 0) continue;
            // The account holder's name falls back to the producer's name. The settlement's own
            // IBAN wins over the producer's, and spaces are removed.
            satirlar.Add([u?.Metin("hesap_sahibi") is { Length: > 0 } hs ? hs : u?.Metin("ad_soyad") ?? string.Empty, (k.Metin("iban") is { Length: > 0 } kiban ? kiban : u?.Metin("iban") ?? string.Empty).Replace(" ", string.Empty), Tl(k["net_odenecek"]), "Süt parası " + k.Metin("donem") + " " + k.Metin("no")]);
        }
        DisaAktar.Tablo(app, "eft-listesi-" + bas + "-" + bit, "EFT listesi", ["Alıcı adı", "IBAN", "Tutar", "Açıklama"], satirlar);
    }
}
