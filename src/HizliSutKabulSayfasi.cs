/*
 * Builds the quick milk-receiving page for one shift. It first works out which open tank lot the
 * page is about, taking it from an id parameter or from the shift, collection point and species
 * selections, and it may find none. The form records one producer delivery with its analysis
 * values and a decision. Saving writes the lot's existing lines plus the new one, creating the lot
 * header if none is open, then shows a notification and redraws the page on that lot. Below the
 * form are the lot's deliveries with per-line receipt and WhatsApp actions, the lot totals, and
 * producers who came recently but not yet to this lot. The page parameters are the only state kept
 * between redraws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using Button = System.Windows.Controls.Button;
using Border = System.Windows.Controls.Border;

namespace MandiraLot;

/// <summary>Sabah ve akşam vardiyası hızlı süt kabul ekranı: teslim girişi, analiz, kabul/şartlı/ret, tank lotu, fiş.</summary>
public static class HizliSutKabulSayfasi
{
    /// <summary>
    /// Used wherever an id is turned into text, for option values and page parameters, so the
    /// digits do not depend on the user's culture settings.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Draws the page in one pass. The lot, shift, point and species come from the parameters in
    /// `b`. The save button and the top button redraw the page through `yenidenAc` instead of
    /// changing the controls in place.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var bugun = Ml.Bugun();
        Kayit? tank = null;
        var tankIdRaw = Ml.Metin(b.Al("id", null));
        // The id parameter is used only if it is numeric and points at a row whose `durum` is
        // "acik". A closed lot's id is ignored, and the page falls back to the selection
        // parameters.
        if (Cevir.SayisalMi(tankIdRaw))
        {
            var hedef = Ml.Satir(app, "sut_kabul", tankIdRaw);
            if (hedef != null && hedef.Metin("durum") == "acik") tank = hedef;
        }
        var vardTalep = Ml.Metin(b.Al("vardiya", null));
        var topTalep = Ml.Metin(b.Al("toplama", null));
        var turTalep = Ml.Metin(b.Al("tur", null));

        // When a lot was found, its own shift, point, species and date win over the request.
        // Otherwise invalid values fall back to defaults, and the shift follows the clock: at
        // 12:59 it is "sabah", at 13:00 it is "aksam".
        string vardiya = tank?.Metin("vardiya") ?? (vardTalep is "sabah" or "aksam" ? vardTalep : (Saat.Simdi.Hour < 13 ? "sabah" : "aksam"));
        string toplama = tank?.Metin("toplama") ?? (Ml.Noktalar.ContainsKey(topTalep) ? topTalep : "kapi");
        string tur = tank?.Metin("hayvan_turu") ?? (Ml.Turler.ContainsKey(turTalep) ? turTalep : "inek");
        string tarih = tank?.Metin("tarih") ?? bugun;

        // Runs only when no lot came from the id. It takes the newest open lot (highest id)
        // matching all four keys, or leaves `tank` null so that the first save creates one.
        tank ??= app.Db.Satir(
            "SELECT * FROM `sut_kabul` WHERE `tarih` = ? AND `vardiya` = ? AND `toplama` = ? AND `hayvan_turu` = ? AND `durum` = 'acik' ORDER BY `id` DESC LIMIT 1",
            tarih, vardiya, toplama, tur);

        SecimAlani vSec = Ui.Secim(null,
            new Dictionary<string, string> { ["sabah"] = "Sabah vardiyası", ["aksam"] = "Akşam vardiyası" }, vardiya);
        vSec.Width = 170;
        SecimAlani tSec = Ui.Secim(null, Ml.Noktalar, toplama);
        tSec.Width = 190;
        SecimAlani hSec = Ui.Secim(null, Ml.Turler, tur);
        hSec.Width = 120;
        // The top button passes a null lot id, so the redraw finds the lot from the chosen
        // selections alone.
        Border ustKart = Ui.Kart(Ui.Yatay(8, vSec, tSec, hSec,
            Ui.Buton("Tank lotunu aç", "ikincil", "yenile", () => yenidenAc(vSec.SeciliDeger ?? "sabah", tSec.SeciliDeger ?? "kapi", hSec.SeciliDeger ?? "inek", null))));

        Yigin icerik = Ui.Dikey(16, [ustKart]);
        // The delivery lines are read once here, before any save, and they feed the table further
        // down.
        var gelenler = tank != null ? app.Kalemler("sut_kabul", tank.Id) : new List<Kayit>();
        if (tank != null)
        {
            icerik.Children.Add(Ui.Kart(Ui.Yatay(8,
                Ui.ZenginYazi("Açık tank lotu: ", (tank.Metin("tank_lot_no"), true),
                    $" · {Tr.TarihBicim(tank["tarih"])} {(tank.Metin("vardiya") == "aksam" ? "akşam" : "sabah")} · {Ml.Noktalar.GetValueOrDefault(tank.Metin("toplama"), "")} · {Ml.Turler.GetValueOrDefault(tank.Metin("hayvan_turu"), "")} sütü — "),
                Ui.Baglanti("tank kartı", () => Gezgin.Ac("sut_kabul", tank.Id)))));
        }
        else
        {
            // With no open lot, this shows the lot number that the first delivery will open,
            // computed from the same four keys.
            icerik.Children.Add(Ui.Uyari($"Bu vardiya için açık tank lotu yok; ilk teslimle {Ml.TankLotNo(app, tarih, vardiya, toplama, tur)} numaralı tank lotu açılacak.", "bilgi"));
        }

        // --- Teslim formu
        var uretici = app.Db.Satirlar("SELECT `id`, `kod`, `ad_soyad`, `koy_mahalle`, `durum` FROM `uretici` WHERE `durum` <> 'pasif' ORDER BY `ad_soyad`");
        // Each option's value is the producer id in invariant text; the save handler turns it back
        // into a number. Blocked and non-active producers stay in the list and carry a text
        // marker.
        AramaliSecimAlani uSec = Ui.AramaliSecim("Üretici", uretici.Select(u => new SecimOgesi(u.Id.ToString(Inv),
            u.Metin("kod") + " · " + u.Metin("ad_soyad") + (Cevir.Bos(u["koy_mahalle"]) ? "" : $" ({u.Metin("koy_mahalle")})") + (u.Metin("durum") == "blokeli" ? " — BLOKELİ" : u.Metin("durum") != "aktif" ? " — askıda" : ""))), null, "Üretici seçin…");
        SayiAlani miktar = Ui.Sayi("Miktar", null, 1);
        string birim = "litre";
        // `birim` is a local that the button callback updates. The save handler reads it at click
        // time to decide which of kg or litre gets the amount.
        UIElement birimSecici = Alan("Birim", MlArayuz.SecimDugmeleri([("litre", "Litre"), ("kg", "Kg (kantar)")], birim, x => birim = x));

        MetinAlani guzergah = Ui.Metin("Güzergâh / köy tankı");
        MetinAlani yag = Ui.Metin("Yağ %", null, "3,80"), protein = Ui.Metin("Protein %", null, "3,25"),
            asitlik = Ui.Metin("Asitlik (SH)", null, "7,2"), sicaklik = Ui.Metin("Sıcaklık °C", null, "4,5");

        // Like `birim`, these three hold the current button choices and are read only when the
        // save button is clicked. The initial values match the buttons that start selected.
        string antibiyotik = "negatif", alkol = "uygun", karar = "kabul";
        UIElement abSecici = Alan("Antibiyotik testi", MlArayuz.SecimDugmeleri([("negatif", "Negatif"), ("pozitif", "POZİTİF"), ("yapilmadi", "Yapılmadı")], antibiyotik, x => antibiyotik = x));
        UIElement alSecici = Alan("Alkol testi", MlArayuz.SecimDugmeleri([("uygun", "Uygun"), ("pihtilasti", "Pıhtılaştı"), ("yapilmadi", "Yapılmadı")], alkol, x => alkol = x));
        UIElement kararSecici = Alan("Karar", MlArayuz.SecimDugmeleri([("kabul", "Kabul"), ("sartli", "Şartlı"), ("ret", "Ret")], karar, x => karar = x));
        SecimAlani retNedeni = Ui.Secim("Ret nedeni (ret ise)", new Dictionary<string, string>
        {
            ["asitlik"] = "Asitlik", ["sicaklik"] = "Sıcaklık", ["su_katkisi"] = "Su katkısı",
            ["koku_renk"] = "Koku / renk", ["alkol"] = "Alkol testi", ["diger"] = "Diğer",
        }, null, "—");

        // The route field appears only when saving would create a new lot away from the "kapi"
        // point. Otherwise an empty Border keeps the grid slot, because the route is only written
        // into a new lot's header.
        var form = Ui.Form(
            new(uSec, AlanGenisligi.Tam),
            new(miktar, AlanGenisligi.UcteBir),
            new(birimSecici, AlanGenisligi.UcteBir),
            new(tank != null || toplama == "kapi" ? (UIElement)new Border() : guzergah, AlanGenisligi.UcteBir),
            new(yag, AlanGenisligi.Ceyrek),
            new(protein, AlanGenisligi.Ceyrek),
            new(asitlik, AlanGenisligi.Ceyrek),
            new(sicaklik, AlanGenisligi.Ceyrek),
            new(abSecici, AlanGenisligi.Yarim),
            new(alSecici, AlanGenisligi.Yarim),
            new(kararSecici, AlanGenisligi.Yarim),
            new(retNedeni, AlanGenisligi.Yarim));

        var kaydet = Ui.Buton("Teslimi kaydet", "ana", "kaydet", () =>
        {
            long uretId = Cevir.Tam(uSec.SeciliDeger);
            decimal? m = miktar.Deger;
            // A missing or zero producer id, an empty amount or an amount of zero or less stops
            // the save with an error. Nothing is written.
            if (uretId == 0 || m == null || m <= 0) { app.Bildir("hata", "Üretici seçin ve miktar girin."); return; }
            // This line has no price or amount fields, which is why the notification later reads
            // the stored row for `tutar`.
            var kalem = new Kayit
            {
                ["uretici_id"] = uretId,
                ["kg"] = birim == "kg" ? m : null,
                ["litre"] = birim == "litre" ? m : null,
                ["yag"] = Ml.Sayi(yag.Deger),
                ["protein"] = Ml.Sayi(protein.Deger),
                ["asitlik_sh"] = Ml.Sayi(asitlik.Deger),
                ["sicaklik_c"] = Ml.Sayi(sicaklik.Deger),
                ["antibiyotik"] = antibiyotik,
                ["alkol"] = alkol,
                ["kabul_durumu"] = karar,
                ["ret_nedeni"] = string.IsNullOrEmpty(retNedeni.SeciliDeger) ? null : retNedeni.SeciliDeger,
            };
            // The lot's current lines are fetched again at click time and the new line is added,
            // so the save receives the full set of lines rather than only the new one.
            var tumKalemler = tank != null ? app.Kalemler("sut_kabul", tank.Id) : new List<Kayit>();
            tumKalemler.Add(kalem);
            long tankId = 0;
            // If the save fails, the handler stops here: no notification, no broadcast and no
            // redraw.
            if (!KayitIslemleri.Dene(app, () =>
            {
                // For an existing lot the header is an empty Kayit passed with `tank.Id`. For a
                // new lot the header carries the four keys, the route and the open status, and the
                // id from `Kaydet` becomes `tankId`.
                var baslik = tank == null ? new Kayit
                {
                    ["tarih"] = tarih,
                    ["vardiya"] = vardiya,
                    ["toplama"] = toplama,
                    ["hayvan_turu"] = tur,
                    ["guzergah"] = string.IsNullOrWhiteSpace(guzergah.Deger) ? null : guzergah.Deger.Trim(),
                    ["durum"] = "acik",
                } : new Kayit();
                tankId = app.Kaydet("sut_kabul", baslik, tank?.Id, tumKalemler);
            })) return;

            // Bildirim için: son kalemi ve üreticinin durumunu tazele
            var son = app.Db.Satir("SELECT * FROM `sut_kabul_kalem` WHERE `sut_kabul_id` = ? ORDER BY `id` DESC LIMIT 1", tankId)!;
            var ur = Ml.Satir(app, "uretici", uretId)!;
            string ozet = $"{ur.Metin("ad_soyad")}: {Ml.L(son["litre"], 1)} L" + (son["yag"] != null ? $" · yağ %{Ml.L(son["yag"], 2)}" : "") + (son["asitlik_sh"] != null ? $" · {Ml.L(son["asitlik_sh"], 1)} SH" : "");
            // The antibiotic result is checked before the decision. A "pozitif" line therefore
            // gets the rejection message whatever `kabul_durumu` says, and the message also shows
            // the producer's count and blocked status.
            if (son.Metin("antibiyotik") == "pozitif")
                app.Bildir("hata", $"ANTİBİYOTİK POZİTİF: {ur.Metin("ad_soyad")} sütü reddedildi ve tanka eklenmedi. Son 90 günde pozitif sayısı: {ur.Tam("antibiyotik_sayisi")}" + (ur.Metin("durum") == "blokeli" ? ". Üretici BLOKE edildi; yeni kabul yapılamaz." : "."));
            else if (son.Metin("kabul_durumu") == "ret")
                app.Bildir("uyari", "Ret kaydedildi: " + ozet);
            else if (son.Metin("kabul_durumu") == "sartli")
            {
                // The out-of-limit items found for the saved line are listed in parentheses. The
                // suffix is left out when the list is empty.
                var limit = Ml.LimitDisi(app, son);
                app.Bildir("uyari", "Şartlı kabul" + (limit.Count > 0 ? " (" + string.Join(", ", limit) + ")" : "") + ": " + ozet);
            }
            else
                app.Bildir("basari", "Kabul edildi: " + ozet + " · " + Tr.ParaBicim(son["tutar"]));
            KayitIslemleri.Duyur("sut_kabul", tankId);
            // Passing the saved `tankId` makes the redraw open this exact lot, including one that
            // was just created.
            yenidenAc(vardiya, toplama, tur, tankId);
        });
        kaydet.MinHeight = 40;
        kaydet.HorizontalAlignment = HorizontalAlignment.Left;
        kaydet.Padding = new Thickness(22, 6, 22, 6);

        Yigin formKart = Ui.Dikey(12, [
            form,
            kaydet,
            Ui.Ipucu($"Antibiyotik pozitif süt otomatik reddedilir ve tanka girmez. Asitlik > {Ml.L(app.SektorAyarOndalik("max_asitlik_sh", 8), 1)} SH, sıcaklık > {Ml.L(app.SektorAyarOndalik("max_sut_sicaklik", 8), 1)} °C ya da alkol testinde pıhtılaşma varsa \"kabul\" kararı şartlı kabule çevrilir. Birim fiyat geçerli tarifeden hesaplanır."),
        ]);
        icerik.Children.Add(Ui.Kart(formKart, "Teslim girişi"));

        // --- Bu vardiya teslimleri özeti
        int retSayisi = 0;
        // Collects every producer with a line in this lot. The "not yet delivered" list below uses
        // it to leave them out.
        var gelenUreticiler = new HashSet<long>();
        var kalemSatirlari = new List<object?[]>();
        foreach (var kal in gelenler)
        {
            var ur = Ml.Satir(app, "uretici", kal["uretici_id"]);
            gelenUreticiler.Add(kal.Tam("uretici_id"));
            // A WhatsApp link is built only when the producer row exists and `whatsapp_izin` is
            // true. The `tank!` is sound because `gelenler` is empty whenever `tank` is null, so
            // the loop body never runs without a lot.
            var wa = ur?.Bool("whatsapp_izin") == true ? Ml.Whatsapp(ur.Metin("telefon"), Ml.KabulMesaji(app, kal, tank!, ur)) : null;
            // Copied into a local so that each row's receipt button prints its own line.
            long kalemId = kal.Id;
            if (kal.Metin("kabul_durumu") == "ret") retSayisi++;
            Yigin islemler = Ui.Yatay(4,
                Ui.Buton("Fiş", "hayalet", "yazdir", () => FisYazdir(app, kalemId)),
                wa != null ? Ui.Buton("WhatsApp", "hayalet", "whatsapp", () => Ileti.Baglanti(wa)) : null);
            // The first cell is a running number that starts at 1, taken from how many rows are
            // already in the list.
            kalemSatirlari.Add([
                (kalemSatirlari.Count + 1).ToString(Inv), ur?.Metin("ad_soyad") ?? "?", Ml.L(kal["litre"], 1),
                kal["yag"] != null ? Ml.L(kal["yag"], 2) : "—", kal["protein"] != null ? Ml.L(kal["protein"], 2) : "—",
                kal["asitlik_sh"] != null ? Ml.L(kal["asitlik_sh"], 1) : "—", kal["sicaklik_c"] != null ? Ml.L(kal["sicaklik_c"], 1) : "—",
                Ui.Rozet(kal.Metin("antibiyotik") switch { "negatif" => "Negatif", "pozitif" => "POZİTİF", _ => "—" }, kal.Metin("antibiyotik") switch { "negatif" => "yesil", "pozitif" => "kirmizi", _ => "gri" }, true),
                Ui.Rozet(kal.Metin("kabul_durumu") switch { "kabul" => "Kabul", "sartli" => "Şartlı", "ret" => "Ret", _ => "" }, kal.Metin("kabul_durumu") switch { "kabul" => "yesil", "sartli" => "sari", "ret" => "kirmizi", _ => "gri" }, true),
                Tr.SayiBicim(kal.Ondalik("birim_fiyat"), 4), Tr.ParaBicim(kal["tutar"]), islemler
            ]);
        }

        if (tank != null)
        {
            // Runs after the save button was built. Because that handler reads `tank` when
            // clicked, it sees this refreshed row, whose Id is unchanged.
            tank = Ml.Satir(app, "sut_kabul", tank.Id)!; // toplamlar tazelensin
            icerik.Children.Add(Ui.DengeliIzgara((UIElement[])[
                Ui.Istatistik("Kabul edilen", $"{Ml.L(tank["toplam_litre"], 1)} L", "sut", "mavi"),
                Ui.Istatistik("Ortalama yağ", Ml.Yuzde(tank["ort_yag"], 2), "damla", "turkuaz", tank["ort_protein"] != null ? "Protein %" + Ml.L(tank["ort_protein"], 2) : null),
                Ui.Istatistik("Teslim / ret", $"{kalemSatirlari.Count} / {retSayisi}", "kullanicilar", retSayisi > 0 ? "turuncu" : "yesil", retSayisi > 0 ? Ml.L(tank["ret_litre"], 1) + " L ret" : null),
                Ui.Istatistik("Süt bedeli", Tr.ParaBicim(tank["toplam_tutar"]), "para", "yesil", "Ort. " + Tr.SayiBicim(tank.Ondalik("ort_birim_fiyat"), 4) + " TL/L"),
            ]));
        }

        var gelenTablo = Ui.Tablo(
            [new TabloSutunu("#", false, "Auto"), new TabloSutunu("Üretici", false, "2*"), "Litre:sag", "Yağ:sag", "Prot.:sag", "SH:sag", "°C:sag", new TabloSutunu("Antibiyotik", false, "Auto"), new TabloSutunu("Karar", false, "Auto"), "Fiyat:sag", "Tutar:sag", new TabloSutunu("", false, "Auto")],
            kalemSatirlari, null, null, "Bu tank lotunda henüz teslim yok.", true, null, true);
        icerik.Children.Add(Ui.Kart(gelenTablo, "Bu vardiyanın teslimleri"));

        // --- Son 7 günde bu vardiyaya süt getirip bu tank lotuna henüz getirmeyen düzenli üreticiler
        var duzenliGelmedi = app.Db.Satirlar(@"SELECT DISTINCT u.`id`, u.`ad_soyad`, u.`telefon`, u.`koy_mahalle` FROM `sut_kabul_kalem` k JOIN `sut_kabul` t ON t.`id` = k.`sut_kabul_id` JOIN `uretici` u ON u.`id` = k.`uretici_id` WHERE t.`vardiya` = ? AND t.`hayvan_turu` = ? AND t.`tarih` >= ? AND t.`tarih` < ? AND u.`durum` = 'aktif' ORDER BY u.`ad_soyad`", vardiya, tur, Ml.TarihEkle(tarih, -7), tarih)
            .Where(u => !gelenUreticiler.Contains(u.Id)).Select(u => new object?[] { u.Metin("ad_soyad"), u.Metin("koy_mahalle"), Cevir.Bos(u["telefon"]) ? "—" : Tr.TelefonBicim(u.Metin("telefon")) }).ToList();
        icerik.Children.Add(Ui.Kart(Ui.Tablo([new TabloSutunu("Üretici", false, "2*"), "Köy", "Telefon"], duzenliGelmedi, null, null, "Düzenli üreticilerin hepsi süt getirdi.", true, null, false), "Henüz süt getirmeyen düzenli üreticiler"));

        var sayfa = new SayfaIcerigi(icerik)
        {
            AltBaslik = $"{Tr.TarihUzun(tarih, false)} · {(vardiya == "aksam" ? "Akşam" : "Sabah")} vardiyası",
        };
        // The batch print action exists only when a lot is open. Its id is copied into a local for
        // the button callback.
        if (tank != null)
        {
            var tankId = tank.Id;
            sayfa.Aksiyonlar.Add(Ui.Buton("Vardiya fişlerini yazdır", "hayalet", "yazdir", () => Gezgin.Yazdir("sut_kabul", tankId, "sut-alim-fisleri")));
        }
        return sayfa;

        // Clears every parameter first, so values from an earlier request do not carry over. It
        // sets the three selections, and adds `id` only when a positive lot id is given. A null or
        // zero id leaves the redraw to find the lot by the selections.
        void yenidenAc(string v, string tp, string tr, long? tankId) // seçimlerle aynı ekranı yeniden aç
        {
            b.Parametreler.Clear();
            b.Parametreler["vardiya"] = v;
            b.Parametreler["toplama"] = tp;
            b.Parametreler["tur"] = tr;
            if (tankId is > 0) b.Parametreler["id"] = tankId.Value.ToString(Inv);
            b.Yenile();
        }
    }

    /// <summary>
    /// Puts a small label above a control that has no caption of its own. It is used for the
    /// button-group selectors so they line up with the captioned form fields.
    /// </summary>
    static UIElement Alan(string etiket, UIElement icerik)
    {
        var dis = new System.Windows.Controls.StackPanel();
        var baslik = Ui.Yazi(etiket, false, 12.5, true, true);
        baslik.Margin = new Thickness(0, 0, 0, 6);
        dis.Children.Add(baslik);
        dis.Children.Add(icerik);
        return dis;
    }

    /// <summary>Tek bir teslim kalemi için süt alım fişini PDF olarak çıkarır.</summary>
    static void FisYazdir(Uygulama app, long kalemId)
    {
        // Returns without output if the line or its lot row cannot be read. The document date
        // falls back to today when the lot date does not convert. The PDF name joins the lot
        // number and the line id, so each delivery's receipt gets its own name.
        var kal = Ml.Satir(app, "sut_kabul_kalem", kalemId);
        var tank = kal != null ? Ml.Satir(app, "sut_kabul", kal["sut_kabul_id"]) : null;
        if (kal == null || tank == null) return;
        var yazici = BelgeServisi.Yazici(app, "Süt alım fişi", tank.Metin("tank_lot_no"), null, Cevir.Tarih(tank["tarih"]) ?? DateTime.Today);
        yazici.SayfaBoyutu = SayfaBoyutu.Ozel;
        MlBelgeler.Fis(yazici, app, kal, tank);
        DisaAktar.Pdf(app, yazici, "Süt alım fişi - " + tank.Metin("tank_lot_no") + " - " + kalemId.ToString(Inv));
    }
}
