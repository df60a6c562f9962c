// Stand-in for the host framework (CY.Veri): demo data generators (one seeded Random).
using System.Globalization;
using System.Text;

namespace CY.Veri;

/// <summary>Demo values drawn from one seeded Random: numbers, Turkish names, addresses, phones and valid TCKN/VKN/IBAN.</summary>
public static class Demo
{
    private const int Tohum = 20260101;
    private static Random rastgele = new(Tohum);

    private static readonly string[] Adlar =
        ["Ahmet", "Mehmet", "Mustafa", "Ali", "Hüseyin", "Hasan", "İbrahim", "İsmail", "Osman", "Yusuf", "Murat", "Ömer", "Ramazan", "Halil", "Süleyman",
         "Ayşe", "Fatma", "Emine", "Hatice", "Zeynep", "Elif", "Meryem", "Şerife", "Zehra", "Sultan", "Hanife", "Merve", "Özlem", "Gülsüm", "Esra"];
    private static readonly string[] Soyadlar =
        ["Yılmaz", "Kaya", "Demir", "Şahin", "Çelik", "Yıldız", "Yıldırım", "Öztürk", "Aydın", "Özdemir", "Arslan", "Doğan", "Kılıç", "Aslan", "Çetin",
         "Kara", "Koç", "Kurt", "Özkan", "Şimşek", "Polat", "Korkmaz", "Karaca", "Güneş", "Erdoğan", "Tekin", "Akın", "Bulut", "Uçar", "Ateş"];
    private static readonly string[] Mahalleler = ["Cumhuriyet", "Atatürk", "Yeni", "Fatih", "Hürriyet", "İstiklal", "Gazi", "Yunus Emre", "Mimar Sinan", "Kurtuluş"];
    private static readonly string[] Sokaklar = ["Lale", "Gül", "Menekşe", "Çınar", "Ihlamur", "Papatya", "Zambak", "Söğüt", "Akasya", "Manolya"];
    private static readonly string[] Bankalar = ["00010", "00012", "00015", "00046", "00062", "00064", "00067", "00111"];
    private static readonly string[] CepKodlari = ["530", "532", "533", "535", "536", "541", "542", "543", "544", "505", "506", "552", "553", "555"];

    /// <summary>Starts the sequence again (each demo load draws the same values).</summary>
    public static void Sifirla() => rastgele = new Random(Tohum);

    /// <summary>A whole number from min to max, both included.</summary>
    public static long Sayi(long min, long max) => rastgele.NextInt64(min, max + 1);

    /// <summary>A number from min to max rounded to basamak decimals.</summary>
    public static decimal Ondalik(decimal min, decimal max, int basamak)
        => Math.Round(min + (max - min) * (decimal)rastgele.NextDouble(), basamak, MidpointRounding.AwayFromZero);

    /// <summary>True with the given percent chance.</summary>
    public static bool Olasilik(int yuzde) => rastgele.Next(100) < yuzde;

    public static T Sec<T>(IReadOnlyList<T> liste) => liste[rastgele.Next(liste.Count)];

    /// <summary>An 11-digit Turkish identity number with valid check digits.</summary>
    public static string Tckn()
    {
        var d = new int[11];
        d[0] = rastgele.Next(1, 10);
        for (int i = 1; i < 9; i++) d[i] = rastgele.Next(10);
        int tek = d[0] + d[2] + d[4] + d[6] + d[8], cift = d[1] + d[3] + d[5] + d[7];
        d[9] = ((tek * 7 - cift) % 10 + 10) % 10;
        d[10] = d.Take(10).Sum() % 10;
        return string.Concat(d);
    }

    /// <summary>A 10-digit tax number with a valid check digit.</summary>
    public static string Vkn()
    {
        var d = new int[10];
        for (int i = 0; i < 9; i++) d[i] = rastgele.Next(10);
        int toplam = 0;
        for (int i = 0; i < 9; i++)
        {
            int t = (d[i] + 9 - i) % 10;
            int v = t * (1 << (9 - i)) % 9;
            if (t != 0 && v == 0) v = 9;
            toplam += v;
        }
        d[9] = (10 - toplam % 10) % 10;
        return string.Concat(d);
    }

    /// <summary>A mobile number as 11 digits: 05321234567.</summary>
    public static string Telefon()
    {
        var sb = new StringBuilder("0" + Sec(CepKodlari));
        for (int i = 0; i < 7; i++) sb.Append(rastgele.Next(10));
        return sb.ToString();
    }

    /// <summary>A Turkish IBAN (TR, 26 characters, no spaces) with valid check digits.</summary>
    public static string Iban()
    {
        var hesap = new StringBuilder(Sec(Bankalar) + "0");
        for (int i = 0; i < 16; i++) hesap.Append(rastgele.Next(10));
        // mod 97 of BBAN + "TR00", letters as numbers (T = 29, R = 27)
        int kalan = 0;
        foreach (var c in hesap + "292700") kalan = (kalan * 10 + (c - '0')) % 97;
        return "TR" + (98 - kalan).ToString("00", CultureInfo.InvariantCulture) + hesap;
    }

    public static string AdSoyad() => Sec(Adlar) + " " + Sec(Soyadlar);

    /// <summary>ad.soyad@ornek.example from a name (Turkish letters as ASCII).</summary>
    public static string Eposta(string adSoyad)
    {
        var sb = new StringBuilder();
        foreach (var c in Tr.TrKucuk(adSoyad.Trim()))
            sb.Append(c switch { 'ç' => 'c', 'ğ' => 'g', 'ı' => 'i', 'ö' => 'o', 'ş' => 's', 'ü' => 'u', ' ' => '.', _ => c });
        return sb.ToString() + "@ornek.example";
    }

    /// <summary>An address in the given province: "Lale Sok. No: 12, Cumhuriyet Mah., Bursa".</summary>
    public static string Adres(string il)
        => Sec(Mahalleler) + " Mah. " + Sec(Sokaklar) + " Sok. No: " + Sayi(1, 120).ToString(CultureInfo.InvariantCulture) + ", " + il;
}
