/*
 * Holds the milk payment (hakediş) and quality-record rules, plus the parsing, date and formatting
 * helpers they use. HakedisHesapla groups accepted intake lines that belong to no payment record
 * by producer, totals them and applies deductions and an offset. HakedisOlustur saves drafts from
 * those totals. HakedisOnce and HakedisSonra check and follow up status changes around a save, and
 * HakedisSilOnce undoes the links before a delete. Ledger rows are written through CariSistem,
 * which raises a per-thread flag while it saves. KaliteOnce fills limits, flags out-of-limit
 * readings and controls when a quality record may be closed.
 */
using System.Globalization;
using CY.Veri;

namespace MandiraLot;

/// <summary>
/// Süt kabulünden hakedişe ve kalite kaydına kadar işlem kuralları ile ortak yardımcılar.
/// </summary>
public static partial class Ml
{
    public const int CigSutGun = 60;

    /// <summary>
    /// Per-thread flag read and written through SistemKaydi. Each thread starts with false.
    /// </summary>
    [ThreadStatic]
    static bool _sistemKaydi;

    /// <summary>
    /// Per-thread cache used by Bellek. It stays null until the first call on that thread creates
    /// it, because a ThreadStatic initializer would only run for one thread.
    /// </summary>
    [ThreadStatic]
    static Dictionary<string, object>? _bellek;

    /// <summary>
    /// Rounds halves away from zero. For example, 2.345 becomes 2.35 and -2.345 becomes -2.35,
    /// where the default banker's rounding would give 2.34.
    /// </summary>
    public static decimal Yuvarla(decimal x, int basamak) => Math.Round(x, basamak, MidpointRounding.AwayFromZero);

    public static string Gun(object? s)
    {
        var a = Cevir.Metin(s);
        // Keeps only the first 10 characters, which is the yyyy-MM-dd part of a "yyyy-MM-dd HH:mm"
        // text. Shorter text is returned unchanged.
        return a.Length < 10 ? a : a[..10];
    }

    public static string Metin(object? d) => Cevir.Metin(d).Trim();

    /// <summary>Sayı okur: boş/ayrıştırılamaz 'null'; ondalık ayırıcı olarak virgül de kabul edilir.</summary>
    public static decimal? Sayi(object? d)
    {
        // Boxed decimal values are returned as they are, and integer or double values are
        // converted. Only other inputs go through text parsing.
        if (d is decimal ondalik) return ondalik;
        if (d is long or int or double) return Cevir.Ondalik(d);
        // Spaces are removed first, so "1 000" parses as 1000.
        var t = Metin(d).Replace(" ", string.Empty, StringComparison.Ordinal);
        if (t == string.Empty) return null;
        // When a comma is present, dots are treated as thousands separators. For example,
        // "1.234,5" becomes "1234,5" and then "1234.5", giving 1234.5. Text without a comma, such
        // as "12.5", keeps its dot as the decimal point.
        if (t.Contains(',', StringComparison.Ordinal)) t = t.Replace(".", string.Empty, StringComparison.Ordinal).Replace(',', '.');
        return decimal.TryParse(t, NumberStyles.Float, Inv, out var n) ? n : (decimal?)null;
    }

    /// <summary>Bugünün yyyy-MM-dd hâli.</summary>
    public static string Bugun() => Tr.Bugun();
    public static string TarihEkle(object? t, int gun) => Tr.TarihEkle(Gun(t), gun);
    public static int GunFark(object? a, object? b) => Tr.GunFarki(Gun(a), Gun(b));

    /// <summary>
    /// A null role becomes empty text, so the role checks below compare against text rather than
    /// null.
    /// </summary>
    public static string Rol(Uygulama app) => app.Kimlik.Rol ?? string.Empty;

    /// <summary>
    /// A manager passes every check. Anyone else needs an exact, case-sensitive match with one of
    /// the given roles, so an empty role list grants nothing to non-managers.
    /// </summary>
    public static bool Yetkili(Uygulama app, params string[] roller) => app.Kimlik.Yonetici || roller.Contains(Rol(app));

    /// <summary>
    /// With no argument the flag is only read. With a value it is set first and then returned.
    /// </summary>
    public static bool SistemKaydi(bool? ac = null)
    {
        if (ac.HasValue) _sistemKaydi = ac.Value;
        return _sistemKaydi;
    }

    /// <summary>
    /// With a value, the value is stored under the key and then read back. When the key is missing
    /// or holds another type, a fresh T is returned without being stored, so changes to it are kept
    /// only if it is passed back in later.
    /// </summary>
    public static T Bellek<T>(string anahtar, T? deger = null) where T : class, new()
    {
        _bellek ??= new Dictionary<string, object>(StringComparer.Ordinal);
        if (deger != null) _bellek[anahtar] = deger;
        return _bellek.TryGetValue(anahtar, out var o) && o is T t ? t : new T();
    }

    public static Kayit? Satir(Uygulama app, string tablo, object? id)
    {
        // An empty or non-numeric id returns null without running a query. The id itself is sent
        // as a parameter.
        if (Cevir.Bos(id) || !Cevir.SayisalMi(id)) return null;
        return app.Db.Satir("SELECT * FROM " + app.Db.Q(tablo) + " WHERE `id` = ?", Cevir.Tam(id));
    }

    public static string? Whatsapp(string? tel, string mesaj)
    {
        // A blank phone number gives empty text and therefore a null link. The message is
        // percent-encoded for the query string.
        string t = string.IsNullOrWhiteSpace(tel) ? string.Empty : Tr.TelefonUluslararasi(tel);
        return t.Length > 0 ? "https://wa.me/" + t + "?text=" + Uri.EscapeDataString(mesaj) : null;
    }

    public static string L(object? x, int b = 1) => Tr.SayiBicim(Cevir.Ondalik(x), b);

    /// <summary>
    /// Null shows a dash. Any other value is formatted with a leading "%" sign.
    /// </summary>
    public static string Yuzde(object? x, int b = 2) => x != null ? "%" + L(x, b) : "—";

    public static string AySonu(string tarih)
    {
        // Uses the date part only, and ParseExact throws unless it is exactly yyyy-MM-dd. In a
        // leap year, February yields its 29th.
        var t = DateTime.ParseExact(Gun(tarih), "yyyy-MM-dd", Inv);
        return new DateTime(t.Year, t.Month, DateTime.DaysInMonth(t.Year, t.Month)).ToString("yyyy-MM-dd", Inv);
    }

    public static string OncekiAyBasi(string tarih)
    {
        var t = DateTime.ParseExact(Gun(tarih), "yyyy-MM-dd", Inv);
        // Steps back from the first of the month, so a January date yields December 1 of the
        // previous year.
        return new DateTime(t.Year, t.Month, 1).AddMonths(-1).ToString("yyyy-MM-dd", Inv);
    }

    /// <summary>Dönem adı: 01-15 → ".../1"; 16→ay sonu → ".../2"; tam ay → yyyy-MM; diğer → tarih aralığı.</summary>
    public static string DonemAdi(string bas, string bit)
    {
        var pre = bas.Length >= 7 ? bas[..7] : bas;
        // Short names are only produced when both dates are full and fall in the same month. Other
        // ranges fall through to the formatted range text.
        if (bit.Length >= 10 && bas.Length >= 10 && bit[..7] == pre)
        {
            // Characters 8–9 are the day of month.
            int g1 = int.Parse(bas.Substring(8, 2), Inv), g2 = int.Parse(bit.Substring(8, 2), Inv);
            if (g1 == 1 && g2 == 15) return pre + "/1";
            // The day-16-to-month-end check uses the real last day, so February's second half ends
            // on the 28th or 29th.
            if (g1 == 16 && bit == AySonu(bas)) return pre + "/2";
            // A range from the 1st to the month's end gives the bare yyyy-MM name.
            if (g1 == 1 && bit == AySonu(bas)) return pre;
        }
        return Tr.TarihBicim(bas) + " – " + Tr.TarihBicim(bit);
    }

    /// <summary>Bugünü kapsayan yarım ay döneminden bir önceki (önceki ayın 16–sonu ya da bu ayın 01–15).</summary>
    public static (string Bas, string Bit) OncekiDonem(string? bugun = null)
    {
        string t = bugun ?? Bugun();
        // On day 15 or earlier, the previous half-period is the second half of the previous month.
        // b[..8] is "yyyy-MM-", so appending "16" gives its start.
        if (int.Parse(t.Substring(8, 2), Inv) <= 15)
        {
            var b = OncekiAyBasi(t);
            return (b[..8] + "16", AySonu(b));
        }

        // From day 16 on, the previous half-period is the current month's 1st–15th.
        return (t[..8] + "01", t[..8] + "15");
    }

    /// <summary>Eski/yeni aynıysa false; sayısal ise tolerans altı ayrı sayılmaz.</summary>
    public static bool Farkli(object? e, object? n, decimal tolerans)
    {
        // If either side is numeric, both sides are compared as numbers and only a gap strictly
        // above the tolerance counts. For example, 10.0004 against 10 with a tolerance of 0.001 is
        // not different.
        if (Cevir.SayisalMi(e) || Cevir.SayisalMi(n)) return Math.Abs(Cevir.Ondalik(e) - Cevir.Ondalik(n)) > tolerans;
        return Cevir.Metin(e) != Cevir.Metin(n);
    }

    /// <summary>Yalnız sistemin otomatik yazdığı kasa/cari satırı.</summary>
    public static long CariSistem(Uygulama app, Kayit veri, long? id = null, List<Kayit>? kalem = null, KaydetSecenek? secenek = null)
    {
        // The finally block clears the flag even when the save throws, so it does not stay on for
        // later work on this thread.
        SistemKaydi(true);
        try { return app.Kaydet("cari_hareket", veri, id, kalem, secenek); }
        finally { SistemKaydi(false); }
    }

    /// <summary>
    /// Belirtilen aralıkta hakedişe girmemiş kabul edilmiş süt kalemlerini üreticiye göre toplar;
    /// kesintileri hesaplar ve üreticinin borcunu net tutarı aşmayacak kadar mahsup eder.
    /// </summary>
    public static Dictionary<long, HakedisHesap> HakedisHesapla(Uygulama app, string bas, string bit, long? uid = null)
    {
        // Only lines accepted or conditionally accepted and not yet tied to a payment count. The
        // date range is inclusive on both ends. HakedisSonra claims lines with the same filter, so
        // saved totals match the lines that get linked.
        string sql_satir = "SELECT k.*, t.`tarih` AS t_tarih FROM `sut_kabul_kalem` k JOIN `sut_kabul` t ON t.`id` = k.`sut_kabul_id` WHERE t.`tarih` >= ? AND t.`tarih` <= ? AND k.`kabul_durumu` IN ('kabul','sartli') AND k.`hakedis_id` IS NULL";
        var p = new List<object?> { bas, bit };
        // The producer filter applies only when uid is positive.
        if (uid is > 0) { sql_satir += " AND k.`uretici_id` = ?"; p.Add(uid.Value); }
        var grup = new Dictionary<long, List<Kayit>>();
        // Sorting by date and then id keeps each producer's list in delivery order.
        foreach (var r in app.Db.Satirlar(sql_satir + " ORDER BY t.`tarih`, k.`id`", [.. p]))
        {
            long id = r.Tam("uretici_id");
            if (!grup.TryGetValue(id, out var l)) grup[id] = l = [];
            l.Add(r);
        }

        // Both rates are percentages that are divided by 100 below. They default to 1 when the
        // setting is absent.
        decimal stopajOrani = app.SektorAyarOndalik("stopaj_orani", 1m), bagkurOrani = app.SektorAyarOndalik("bagkur_orani", 1m);
        var sonuc = new Dictionary<long, HakedisHesap>();
        foreach (var (uretici_id, satir) in grup)
        {
            var u = Satir(app, "uretici", uretici_id);
            // Producers whose row cannot be read are left out of the result.
            if (u == null) continue;
            decimal litre = 0, brut = 0, prim = 0, yagA = 0, yagL = 0, pA = 0, pL = 0;
            var gun = new HashSet<string>(StringComparer.Ordinal);
            foreach (var k in satir)
            {
                decimal kl = k.Ondalik("litre"); litre += kl;
                brut += k.Ondalik("tutar");
                prim += kl * k.Ondalik("prim_ceza");
                // Fat and protein averages are weighted by litres only over lines that carry the
                // value. For example, 100 L at 3.5 plus 50 L with no fat reading gives an average
                // of 3.5, not 2.33.
                if (k["yag"] != null) { yagA += kl * k.Ondalik("yag"); yagL += kl; }
                if (k["protein"] != null) { pA += kl * k.Ondalik("protein"); pL += kl; }
                // Distinct intake dates become the delivery-day count.
                gun.Add(k.Metin("t_tarih"));
            }
            brut = Yuvarla(brut, 2);
            // The transport deduction is charged per litre.
            decimal nak = Yuvarla(litre * u.Ondalik("nakliye_kesintisi"), 2);
            // Withholding applies only when the producer's flag is non-empty. A gross of 10000 at
            // a 1% rate gives 100.
            decimal stp = !Cevir.Bos(u["stopaj_tabi"]) ? Yuvarla(brut * stopajOrani / 100m, 2) : 0;
            decimal bag = !Cevir.Bos(u["bagkur_tabi"]) ? Yuvarla(brut * bagkurOrani / 100m, 2) : 0;
            decimal net = Yuvarla(brut - nak - stp - bag, 2);
            // A negative producer balance becomes the amount to offset. For example, a balance of
            // -300 gives 300, and a positive balance gives 0.
            decimal alacak = Math.Max(0, -UreticiBakiye(app, uretici_id));
            // The offset never exceeds a positive net. With net 1000 and 300 owed, the offset is
            // 300, the carry-over is 0 and the payable is 700. With a negative net, nothing is
            // offset and the full 300 carries over.
            decimal mahsup = Yuvarla(Math.Min(Math.Max(0, net), alacak), 2);
            // The bonus/penalty total is reported here but does not enter the net.
            sonuc[uretici_id] = new HakedisHesap(u, gun.Count, Yuvarla(litre, 1), yagL > 0 ? Yuvarla(yagA / yagL, 2) : (decimal?)null, pL > 0 ? Yuvarla(pA / pL, 2) : (decimal?)null,
                brut, Yuvarla(prim, 2), nak, stp, bag, mahsup, Yuvarla(alacak - mahsup, 2), Yuvarla(net - mahsup, 2));
        }
        return sonuc;
    }

    /// <summary>
    /// Dönemde hesaplanan her üretici (ya da yalnız verilenler) için taslak hakediş kaydı
    /// oluşturur; yeni kayıtların kimliklerini döndürür.
    /// </summary>
    public static List<long> HakedisOlustur(Uygulama app, string bas, string bit, ICollection<long>? ureticiler = null)
    {
        var sonuc = new List<long>();
        // Totals are computed for every producer and then filtered, so a null list keeps all of
        // them.
        foreach (var (uretici_id, h) in HakedisHesapla(app, bas, bit))
        {
            if (ureticiler != null && !ureticiler.Contains(uretici_id)) continue;
            sonuc.Add(app.Kaydet("sut_hakedis", new Kayit
            {
                ["uretici_id"] = uretici_id, ["baslangic"] = bas, ["bitis"] = bit,
                ["teslim_gun"] = h.TeslimGun, ["litre"] = h.Litre, ["ort_yag"] = h.OrtYag, ["ort_protein"] = h.OrtProtein,
                ["brut_tutar"] = h.BrutTutar, ["prim_ceza"] = h.PrimCeza, ["nakliye_kesintisi"] = h.NakliyeKesintisi, ["stopaj"] = h.Stopaj, ["bagkur"] = h.Bagkur, ["mahsup"] = h.Mahsup, ["devreden_borc"] = h.DevredenBorc,
                ["durum"] = "taslak",
            }, secenek: KaydetSecenek.SessizSecenek));
        }
        return sonuc;
    }

    public static Kayit HakedisOnce(Kayit h, Kayit? eski, Uygulama app)
    {
        // An empty status is read as draft.
        string yeni = h.Metin("durum") is { Length: > 0 } s ? s : "taslak";
        if (eski != null)
        {
            string esk = eski.Metin("durum");
            // A paid or cancelled record can only be saved again with the same status.
            if (esk == "odendi" && yeni != "odendi") throw new Hata("Ödenmiş hakediş değiştirilemez.");
            if (esk == "iptal" && yeni != "iptal") throw new Hata("İptal edilen hakediş yeniden açılamaz; yeni hakediş hazırlayın.");
            foreach (var c in HakedisSabit)
            {
                bool kilit = c is "uretici_id" or "baslangic" or "bitis";
                // Producer and period fields are locked in every status. The other fixed fields
                // are locked only once the old status is approved or paid. Numeric changes of
                // 0.001 or less are ignored.
                if (!Farkli(eski[c], h[c], 0.001m) || (!kilit && esk is not "onaylandi" and not "odendi")) continue;
                throw new Hata(kilit ? "Hakedişin üreticisi ve dönemi değiştirilemez; taslağı silip yeniden hazırlayın." : "Onaylanmış hakedişte tutarlar değiştirilemez; önce iptal edin.");
            }
            if (esk == "taslak" && yeni == "onaylandi")
            {
                if (!app.Kimlik.Yonetici) throw new Hata("Süt parası hakedişini yalnızca yönetici onaylar.");
                // Approval stamps the approving user and the current time.
                h["onaylayan"] = app.Kimlik.KullaniciId; h["onay_tarihi"] = Tr.Simdi();
            }
            else if (esk == "taslak" && yeni == "odendi") throw new Hata("Hakediş ödenmeden önce yönetici tarafından onaylanmalıdır.");
            else if (esk == "onaylandi" && yeni == "odendi")
            {
                if (!Yetkili(app, "muhasebe")) throw new Hata("Ödeme işaretini yönetici ya da muhasebe yapar.");
                // Payment date defaults to today if none was given.
                if (h["odeme_tarihi"].Bos()) h["odeme_tarihi"] = Bugun();
            }
            else if (esk == "onaylandi" && yeni == "taslak") throw new Hata("Onaylı hakediş taslağa çevrilemez; iptal edin.");
            else if (esk == "onaylandi" && yeni == "iptal" && !app.Kimlik.Yonetici) throw new Hata("Onaylı hakedişi yalnızca yönetici iptal edebilir.");
            // Once approved or paid, the approval stamp is taken from the stored record, replacing
            // whatever the update carried.
            if (esk is "onaylandi" or "odendi") { h["onaylayan"] = eski["onaylayan"]; h["onay_tarihi"] = eski["onay_tarihi"]; }
            return h;
        }

        // A new record always starts as a draft with its approval and payment stamps cleared,
        // whatever status was sent.
        h["durum"] = "taslak"; h["onaylayan"] = h["onay_tarihi"] = h["odeme_tarihi"] = null;
        long uid = h.Tam("uretici_id");
        var u = Satir(app, "uretici", uid) ?? throw new Hata("Üretici seçin.");
        string bas = h.Metin("baslangic"), bit = h.Metin("bitis");
        // Dates are compared as text, which orders correctly for yyyy-MM-dd values.
        if (bas.Length == 0 || bit.Length == 0 || string.CompareOrdinal(bit, bas) < 0) throw new Hata("Hakediş dönemi geçersiz.");
        // Two periods overlap when the existing start is no later than the new end and the
        // existing end is no earlier than the new start. For example, an existing 1–15 record
        // blocks a new 10–31 record. Cancelled records do not block.
        var cakisan = app.Db.Satir("SELECT `no` FROM `sut_hakedis` WHERE `uretici_id` = ? AND `durum` <> 'iptal' AND `baslangic` <= ? AND `bitis` >= ? LIMIT 1", uid, bit, bas);
        if (cakisan != null) throw new Hata(u.Metin("ad_soyad") + " için bu dönemle çakışan " + cakisan.Metin("no") + " hakedişi var.");

        // Amounts are computed from intake only when no positive gross was supplied. No eligible
        // lines means an error.
        if (h.Ondalik("brut_tutar") <= 0)
        {
            if (!HakedisHesapla(app, bas, bit, uid).TryGetValue(uid, out var v))
                throw new Hata("Bu dönemde " + u.Metin("ad_soyad") + " için hakedişe girmemiş kabul edilmiş süt yok.");
            h["teslim_gun"] = v.TeslimGun; h["litre"] = v.Litre; h["ort_yag"] = v.OrtYag; h["ort_protein"] = v.OrtProtein;
            h["brut_tutar"] = v.BrutTutar; h["prim_ceza"] = v.PrimCeza; h["nakliye_kesintisi"] = v.NakliyeKesintisi;
            h["stopaj"] = v.Stopaj; h["bagkur"] = v.Bagkur; h["mahsup"] = v.Mahsup; h["devreden_borc"] = v.DevredenBorc;
        }
        if (h["iban"].Bos()) h["iban"] = u["iban"];
        if (h.Metin("donem").Length == 0) h["donem"] = DonemAdi(bas, bit);
        // The planned payment date is the period end plus the configured number of days, 5 by
        // default.
        if (h["odeme_plan"].Bos()) h["odeme_plan"] = TarihEkle(bit, (int)app.SektorAyarTam("hakedis_odeme_gun", 5));
        return h;
    }

    public static void HakedisSonra(Kayit h, Kayit? eski, Uygulama app)
    {
        long id = h.Id;
        // Builds the fields shared by every ledger row this record writes, with the saved record's
        // id captured.
        Kayit Ortak() => new() { ["taraf"] = "uretici", ["uretici_id"] = h.Tam("uretici_id"), ["hakedis_id"] = id };

        if (eski == null)
        {
            // Yeni hakediş, dönemdeki bağlanmamış kabul satırlarını üstlenir.
            app.Db.Sorgu("UPDATE `sut_kabul_kalem` SET `hakedis_id` = ? WHERE `hakedis_id` IS NULL AND `uretici_id` = ? AND `kabul_durumu` IN ('kabul','sartli') AND `sut_kabul_id` IN (SELECT `id` FROM `sut_kabul` WHERE `tarih` >= ? AND `tarih` <= ?)",
                id, h.Tam("uretici_id"), h.Metin("baslangic"), h.Metin("bitis"));
        }

        string? eskiDurum = eski?.Metin("durum");
        string yeniDurum = h.Metin("durum");
        // Entering approved writes a receivable for the producer equal to gross minus the three
        // deductions. The offset appears only in the description. For example, 10000 − 200 − 100 −
        // 100 gives 9600.
        if (yeniDurum == "onaylandi" && eskiDurum != "onaylandi")
        {
            decimal borc = Yuvarla(h.Ondalik("brut_tutar") - h.Ondalik("nakliye_kesintisi") - h.Ondalik("stopaj") - h.Ondalik("bagkur"), 2);
            if (borc > 0)
            {
                // The ledger date is the day part of the approval time, or today if that is empty.
                var k = Ortak(); k["tarih"] = Gun(h.Metin("onay_tarihi") is { Length: > 0 } s ? s : Bugun()); k["tur"] = "hakedis_alacak"; k["tutar"] = borc;
                k["aciklama"] = "Süt parası " + h.Metin("donem") + " (" + h.Metin("no") + "), kesintiler sonrası" + (h.Ondalik("mahsup") > 0 ? "; yem/avans mahsubu " + Tr.ParaBicim(h["mahsup"], "₺") : string.Empty);
                CariSistem(app, k, secenek: SessizDenetimsiz);
            }
        }
        // A payment row is written only when entering paid with a positive amount payable.
        if (yeniDurum == "odendi" && eskiDurum != "odendi" && h.Ondalik("net_odenecek") > 0)
        {
            var k = Ortak(); k["tarih"] = Gun(h.Metin("odeme_tarihi") is { Length: > 0 } s ? s : Bugun()); k["tur"] = "odeme"; k["tutar"] = h.Ondalik("net_odenecek"); k["odeme_yontemi"] = "havale_eft";
            k["aciklama"] = "Süt parası ödemesi " + h.Metin("donem") + " (" + h.Metin("no") + ")";
            CariSistem(app, k, secenek: SessizDenetimsiz);
        }
        if (yeniDurum == "iptal" && eskiDurum != "iptal")
        {
            // Cancelling removes every ledger row for this record and frees its intake lines, so a
            // later payment record can claim them.
            app.Db.Sorgu("DELETE FROM `cari_hareket` WHERE `hakedis_id` = ?", id);
            app.Db.Sorgu("UPDATE `sut_kabul_kalem` SET `hakedis_id` = NULL WHERE `hakedis_id` = ?", id);
        }
    }

    public static void HakedisSilOnce(Kayit h, Uygulama app)
    {
        // Approved or paid records must be cancelled rather than deleted. Other records get the
        // same cleanup as a cancellation before deletion.
        if (h.Metin("durum") is "onaylandi" or "odendi") throw new Hata("Onaylanmış hakediş silinemez; durumunu \"İptal\" yapın.");
        app.Db.Sorgu("DELETE FROM `cari_hareket` WHERE `hakedis_id` = ?", h.Id);
        app.Db.Sorgu("UPDATE `sut_kabul_kalem` SET `hakedis_id` = NULL WHERE `hakedis_id` = ?", h.Id);
    }

    /// <summary>
    /// Boş limitler oda ya da sektör parametresinden doldurulur, limit dışı ölçüm işaretlenir ve
    /// düzeltici faaliyet yazılmadan limit dışı kayıt kapatılamaz. Geri çağırmada etkilenen
    /// müşteri/sevk miktarı elle değiştirilemez; 24 saati geçen kaydı yalnız kalite sorumlusu değiştirir.
    /// </summary>
    public static Kayit KaliteOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // Sets the unit only when none was given.
        void Birim(string s) { if (k["birim"].Bos()) k["birim"] = s; }

        if (eski != null)
        {
            // Records created more than 24 hours ago can be changed only by a manager or the
            // "kalite" role.
            if (Cevir.Tarih(eski["olusturma"]) is { } zaman && zaman < Saat.Simdi.AddDays(-1) && !Yetkili(app, "kalite"))
                throw new Hata("24 saati geçen kalite kaydını yalnızca kalite sorumlusu değiştirebilir (değişiklikler işlem kaydına yazılır).");
        }

        string tur = k.Metin("kayit_turu");
        if (tur == "oda_sicakligi" && !k["depo_oda_id"].Bos())
        {
            var oda = Satir(app, "depo_oda", k["depo_oda_id"]);
            if (oda != null)
            {
                // Empty limits are filled from the room's target range. If the room row is
                // missing, the limits stay as given.
                if (DegerYok(k["alt_limit"])) k["alt_limit"] = oda["hedef_sicaklik_min"] != null ? oda.Ondalik("hedef_sicaklik_min") : null;
                if (DegerYok(k["ust_limit"])) k["ust_limit"] = oda["hedef_sicaklik_max"] != null ? oda.Ondalik("hedef_sicaklik_max") : null;
            }
            Birim("°C");
        }
        else if (tur == "salamura_tuz")
        {
            if (DegerYok(k["alt_limit"])) k["alt_limit"] = app.SektorAyarOndalik("salamura_tuz_min", 10m);
            if (DegerYok(k["ust_limit"])) k["ust_limit"] = app.SektorAyarOndalik("salamura_tuz_max", 14m);
            Birim("%");
        }
        else if (tur == "pastorizasyon")
        {
            if (DegerYok(k["alt_limit"])) k["alt_limit"] = app.SektorAyarOndalik("past_min_sicaklik", 72m);
            Birim("°C");
        }
        else if (tur == "su_klor")
        {
            // Chlorine uses fixed limits instead of settings.
            if (DegerYok(k["alt_limit"])) k["alt_limit"] = 0.2m;
            if (DegerYok(k["ust_limit"])) k["ust_limit"] = 0.5m;
            Birim("ppm");
        }

        object? olculen = k["olculen_deger"];
        // Without a measured value the record counts as within limits. Values equal to a limit
        // pass, so a minimum of 72 fails a reading of 70 but passes 72.
        long uygun = 1;
        if (!DegerYok(olculen))
        {
            if (!DegerYok(k["alt_limit"]) && Cevir.Ondalik(olculen) < k.Ondalik("alt_limit")) uygun = 0;
            if (!DegerYok(k["ust_limit"]) && Cevir.Ondalik(olculen) > k.Ondalik("ust_limit")) uygun = 0;
        }
        k["uygun"] = uygun;

        string duzeltici = k.Metin("duzeltici_faaliyet").Trim();
        string durum = k.MetinVeyaNull("durum") ?? "acik";
        // An out-of-limit record with no corrective action cannot be closed. Closing an open
        // record throws, while a new record or one already closed is silently kept open.
        if (uygun == 0 && duzeltici.Length == 0 && durum == "kapali")
        {
            if (eski != null && eski.Metin("durum") != "kapali")
                throw new Hata("Limit dışı ölçümde düzeltici faaliyet yazılmadan kayıt kapatılamaz.");
            durum = "acik";
        }
        // A new, measured, in-limit record closes itself, except for complaint, recall and
        // inspection records.
        if (eski == null && uygun == 1 && !DegerYok(olculen) && tur is not ("musteri_sikayeti" or "geri_cagirma" or "resmi_denetim"))
            durum = "kapali";
        k["durum"] = durum;
        // Closing without a date stamps today.
        if (durum == "kapali" && k["kapanis_tarihi"].Bos()) k["kapanis_tarihi"] = Bugun();

        if (eski != null && tur == "geri_cagirma")
        {
            // Etkilenen müşteri/sevk miktarı elle düzenlenemez.
            k["etkilenen_musteri"] = eski["etkilenen_musteri"];
            // On update, both recall fields are copied back from the stored record.
            k["sevk_edilen_kg"] = eski["sevk_edilen_kg"];
        }
        return k;
    }

    /// <summary>
    /// Returns the room's latest temperature reading by timestamp, with id breaking ties between
    /// equal timestamps.
    /// </summary>
    public static Kayit OdaSonOlcum(Uygulama app, long odaId) =>
        app.Db.Satir("SELECT * FROM `kalite_kaydi` WHERE `depo_oda_id` = ? AND `kayit_turu` = 'oda_sicakligi' ORDER BY `tarih_saat` DESC, `id` DESC LIMIT 1", odaId);
}
