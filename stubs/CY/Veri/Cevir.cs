// Stand-in for the host framework (CY.Veri): value conversions used on record fields.
using System.Globalization;

namespace CY.Veri;

/// <summary>Converts field values: text, numbers, dates and emptiness tests.</summary>
public static class Cevir
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly string[] TarihBicimleri =
        ["yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm:ss", "dd.MM.yyyy", "dd.MM.yyyy HH:mm", "dd.MM.yyyy HH:mm:ss"];

    /// <summary>The value as text, never null: numbers invariant, flags as 1/0, dates as yyyy-MM-dd[ HH:mm:ss].</summary>
    public static string Metin(object? deger) => deger switch
    {
        null or DBNull => "",
        string s => s,
        bool b => b ? "1" : "0",
        DateTime t => t.TimeOfDay == TimeSpan.Zero ? t.ToString("yyyy-MM-dd", Inv) : t.ToString("yyyy-MM-dd HH:mm:ss", Inv),
        IFormattable f => f.ToString(null, Inv),
        _ => deger.ToString() ?? "",
    };

    /// <summary>The value as a number; empty or unreadable gives 0. Text may use a dot, or a comma with dots as thousands.</summary>
    public static decimal Ondalik(object? deger) => OndalikMi(deger, out var d) ? d : 0m;

    /// <summary>The value as a whole number (fraction cut off); empty gives 0.</summary>
    public static long Tam(object? deger) => (long)decimal.Truncate(Ondalik(deger));

    /// <summary>True when the value is a number or text that reads as one.</summary>
    public static bool SayisalMi(object? deger) => OndalikMi(deger, out _);

    /// <summary>True for null, DBNull, blank text, 0, false and "0".</summary>
    public static bool Bos(this object? deger) => deger switch
    {
        null or DBNull => true,
        string s => s.Trim() is "" or "0",
        bool b => !b,
        _ => SayisalMi(deger) && Ondalik(deger) == 0m,
    };

    /// <summary>True only for null, DBNull and blank text (0 is a value).</summary>
    public static bool NullVeyaBos(this object? deger)
        => deger is null or DBNull || (deger is string s && s.Trim().Length == 0);

    /// <summary>The value as a date-time: DateTime as is, text in yyyy-MM-dd[ HH:mm[:ss]] or dd.MM.yyyy forms; else null.</summary>
    public static DateTime? Tarih(this object? deger)
    {
        if (deger is DateTime t) return t;
        var s = Metin(deger).Trim();
        if (s.Length == 0) return null;
        return DateTime.TryParseExact(s, TarihBicimleri, Inv, DateTimeStyles.None, out var d) ? d : null;
    }

    private static bool OndalikMi(object? deger, out decimal sonuc)
    {
        sonuc = 0m;
        switch (deger)
        {
            case null or DBNull: return false;
            case decimal d: sonuc = d; return true;
            case bool b: sonuc = b ? 1m : 0m; return true;
            case double or float:
                var x = Convert.ToDouble(deger, Inv);
                if (double.IsNaN(x) || double.IsInfinity(x)) return false;
                sonuc = (decimal)x; return true;
            case sbyte or byte or short or ushort or int or uint or long or ulong:
                sonuc = Convert.ToDecimal(deger, Inv); return true;
            case string s:
                s = s.Trim().Replace(" ", "");
                if (s.Length == 0) return false;
                if (decimal.TryParse(s, NumberStyles.Float, Inv, out sonuc)) return true;
                // Turkish form: "1.234,5"
                if (s.Contains(',')) return decimal.TryParse(s.Replace(".", "").Replace(',', '.'), NumberStyles.Float, Inv, out sonuc);
                return false;
            default: return false;
        }
    }
}
