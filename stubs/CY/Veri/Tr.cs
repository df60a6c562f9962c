// Stand-in for the host framework (CY.Veri): Turkish formatting, date strings and the clock.
using System.Globalization;
using System.Text;

namespace CY.Veri;

/// <summary>Turkish formatting (1.234,56 · 14.12.2026 · 0224 555 01 00) and yyyy-MM-dd date strings.</summary>
public static class Tr
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly NumberFormatInfo Sayi = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = ".", NumberGroupSizes = [3], NegativeSign = "-" };
    private static readonly string[] Aylar = ["Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık"];
    private static readonly string[] Gunler = ["Pazar", "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi"];

    public static string Bugun() => Saat.Bugun.ToString("yyyy-MM-dd", Inv);

    public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    public static string AyBasi() => new DateTime(Saat.Bugun.Year, Saat.Bugun.Month, 1).ToString("yyyy-MM-dd", Inv);

    /// <summary>Adds days ("day"/"gun"), months ("month"/"ay") or years ("year"/"yil"); returns yyyy-MM-dd. Unreadable input comes back unchanged.</summary>
    public static string TarihEkle(string tarih, int miktar, string birim = "day")
    {
        if (Cevir.Tarih(tarih) is not { } t) return tarih;
        t = birim switch
        {
            "month" or "ay" => t.AddMonths(miktar),
            "year" or "yil" => t.AddYears(miktar),
            _ => t.AddDays(miktar),
        };
        return t.ToString("yyyy-MM-dd", Inv);
    }

    /// <summary>Whole days from bas to bit (negative when bit is earlier); 0 when either is unreadable.</summary>
    public static int GunFarki(string bas, string bit)
        => Cevir.Tarih(bas) is { } a && Cevir.Tarih(bit) is { } b ? (b.Date - a.Date).Days : 0;

    /// <summary>14.12.2026; "" when empty, the text itself when unreadable.</summary>
    public static string TarihBicim(this object? tarih)
        => Cevir.Tarih(tarih) is { } t ? t.ToString("dd.MM.yyyy", Inv) : Cevir.Metin(tarih);

    /// <summary>14.12.2026 09:30; "" when empty.</summary>
    public static string TarihSaatBicim(object? tarih)
        => Cevir.Tarih(tarih) is { } t ? t.ToString("dd.MM.yyyy HH:mm", Inv) : Cevir.Metin(tarih);

    /// <summary>14 Aralık 2026, with the day name ("14 Aralık 2026 Pazartesi") when gunAdi is true.</summary>
    public static string TarihUzun(string tarih, bool gunAdi)
    {
        if (Cevir.Tarih(tarih) is not { } t) return tarih;
        var s = t.Day.ToString(Inv) + " " + Aylar[t.Month - 1] + " " + t.Year.ToString(Inv);
        return gunAdi ? s + " " + Gunler[(int)t.DayOfWeek] : s;
    }

    /// <summary>1.234,56 with exactly basamak decimals; "" when empty, the text itself when not a number.</summary>
    public static string SayiBicim(object? sayi, int basamak = 0)
    {
        if (Cevir.NullVeyaBos(sayi)) return "";
        if (!Cevir.SayisalMi(sayi)) return Cevir.Metin(sayi);
        var d = Math.Round(Cevir.Ondalik(sayi), basamak, MidpointRounding.AwayFromZero);
        return d.ToString("N" + basamak.ToString(Inv), Sayi);
    }

    /// <summary>Like SayiBicim but with at most basamak decimals (trailing zeros dropped): 1.234,5.</summary>
    public static string SayiKisa(object? sayi, int basamak = 2)
    {
        var s = SayiBicim(sayi, basamak);
        if (basamak > 0 && Cevir.SayisalMi(sayi) && s.Contains(',')) s = s.TrimEnd('0').TrimEnd(',');
        return s == "-0" ? "0" : s;
    }

    /// <summary>1.234,56 TL, or with the given symbol: 1.234,56 ₺.</summary>
    public static string ParaBicim(object? tutar, string? simge = null)
        => SayiBicim(Cevir.Ondalik(tutar), 2) + " " + (simge ?? "TL");

    /// <summary>An amount in Turkish words: "bin iki yüz otuz dört Türk lirası elli altı kuruş".</summary>
    public static string Yaziyla(decimal tutar)
    {
        tutar = Math.Round(tutar, 2, MidpointRounding.AwayFromZero);
        var eksi = tutar < 0;
        tutar = Math.Abs(tutar);
        var lira = (long)decimal.Truncate(tutar);
        var kurus = (int)((tutar - lira) * 100m);
        var s = SayiYazi(lira) + " Türk lirası";
        if (kurus > 0) s += " " + SayiYazi(kurus) + " kuruş";
        return eksi ? "eksi " + s : s;
    }

    private static string SayiYazi(long n)
    {
        if (n == 0) return "sıfır";
        string[] birler = ["", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz"];
        string[] onlar = ["", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan"];
        string[] basamaklar = ["", "bin", "milyon", "milyar", "trilyon", "katrilyon"];
        var parcalar = new List<string>();
        for (int i = 0; n > 0; i++, n /= 1000)
        {
            int uc = (int)(n % 1000);
            if (uc == 0) continue;
            var grup = new List<string>();
            int yuz = uc / 100, on = uc / 10 % 10, bir = uc % 10;
            if (yuz > 0) grup.Add(yuz == 1 ? "yüz" : birler[yuz] + " yüz");
            if (on > 0) grup.Add(onlar[on]);
            // "bin", not "bir bin"
            if (bir > 0 && !(i == 1 && uc == 1)) grup.Add(birler[bir]);
            if (i > 0) grup.Add(basamaklar[i]);
            parcalar.Insert(0, string.Join(" ", grup));
        }
        return string.Join(" ", parcalar);
    }

    public static string TrKucuk(string metin) => metin.Replace('I', 'ı').Replace('İ', 'i').ToLowerInvariant();

    public static string TrBuyuk(string metin) => metin.Replace('i', 'İ').Replace('ı', 'I').ToUpperInvariant();

    /// <summary>The text cut to at most uzunluk characters, ending in "…" when cut.</summary>
    public static string Kisalt(string metin, int uzunluk)
        => metin.Length <= uzunluk ? metin : metin[..Math.Max(0, uzunluk - 1)].TrimEnd() + "…";

    /// <summary>0224 555 01 00 / 0532 123 45 67; other input comes back as given.</summary>
    public static string TelefonBicim(string? telefon)
    {
        var r = UlusalRakamlar(telefon);
        if (r == null) return telefon ?? "";
        return r[..4] + " " + r[4..7] + " " + r[7..9] + " " + r[9..];
    }

    /// <summary>90 and ten digits (905321234567) for links; "" when the number is not a Turkish one.</summary>
    public static string TelefonUluslararasi(string telefon)
        => UlusalRakamlar(telefon) is { } r ? "90" + r[1..] : "";

    /// <summary>The number as 11 digits starting with 0, or null.</summary>
    private static string? UlusalRakamlar(string? telefon)
    {
        var sb = new StringBuilder();
        foreach (var c in telefon ?? "") if (char.IsAsciiDigit(c)) sb.Append(c);
        var r = sb.ToString();
        if (r.Length == 12 && r.StartsWith("90", StringComparison.Ordinal)) r = "0" + r[2..];
        else if (r.Length == 10 && r[0] != '0') r = "0" + r;
        return r.Length == 11 && r[0] == '0' ? r : null;
    }
}

/// <summary>The clock.</summary>
public static class Saat
{
    public static DateTime Simdi => DateTime.Now;
    public static DateTime Bugun => DateTime.Today;
}

/// <summary>Imported with `using static` by some files; has no members.</summary>
public static class Sorgu { }
