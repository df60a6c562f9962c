// Stand-in for the host framework (CY.Veri): the database connection (MariaDB through MySqlConnector).
using System.Globalization;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace CY.Veri;

/// <summary>
/// One MySqlConnector connection. SQL takes `?` placeholders bound in order. DATE values come back as
/// yyyy-MM-dd text, DATETIME as yyyy-MM-dd HH:mm:ss text, flags (TINYINT(1)) and integers as long.
/// Islem is a transaction; nested calls use savepoints, so a failing inner call undoes only itself.
/// </summary>
public class Veritabani : IDisposable
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly MySqlConnection baglanti;
    private MySqlTransaction? islem;
    private int derinlik;
    private readonly Dictionary<string, Dictionary<string, KolonBilgisi>> kolonlar = new(StringComparer.Ordinal);

    public Veritabani(string baglantiMetni)
    {
        baglanti = new MySqlConnection(baglantiMetni);
        baglanti.Open();
    }

    public void Dispose() => baglanti.Dispose();

    public Kayit? Satir(string sql, params object?[] p) => Oku(sql, p, 1).FirstOrDefault();

    public List<Kayit> Satirlar(string sql, params object?[] p) => Oku(sql, p, int.MaxValue);

    /// <summary>The first column of the first row, or null.</summary>
    public object? Deger(string sql, params object?[] p)
    {
        var k = Satir(sql, p);
        return k == null || k.Count == 0 ? null : k.Values.First();
    }

    public long DegerTam(string sql, params object?[] p) => Cevir.Tam(Deger(sql, p));

    public decimal DegerOndalik(string sql, params object?[] p) => Cevir.Ondalik(Deger(sql, p));

    /// <summary>The first column of every row as whole numbers.</summary>
    public List<long> KolonTam(string sql, params object?[] p)
        => Oku(sql, p, int.MaxValue).Select(k => Cevir.Tam(k.Values.FirstOrDefault())).ToList();

    /// <summary>Runs a statement; returns the affected row count.</summary>
    public int Sorgu(string sql, params object?[] p)
    {
        using var k = Komut(sql, p);
        return Calistir(() => k.ExecuteNonQuery());
    }

    /// <summary>A plain UPDATE of the given columns of one row (no hooks).</summary>
    public void Guncelle(string tablo, Kayit veri, long id)
    {
        if (veri.Count == 0) return;
        var atama = string.Join(", ", veri.Keys.Select(a => Q(a) + " = ?"));
        Sorgu("UPDATE " + Q(tablo) + " SET " + atama + " WHERE `id` = ?", [.. veri.Values, id]);
    }

    /// <summary>A plain INSERT; returns the new id.</summary>
    public long Ekle(string tablo, Kayit veri)
    {
        var sql = veri.Count == 0
            ? "INSERT INTO " + Q(tablo) + " () VALUES ()"
            : "INSERT INTO " + Q(tablo) + " (" + string.Join(", ", veri.Keys.Select(Q)) + ") VALUES (" + string.Join(", ", veri.Keys.Select(_ => "?")) + ")";
        using var k = Komut(sql, [.. veri.Values]);
        return Calistir(() => { k.ExecuteNonQuery(); return k.LastInsertedId; });
    }

    /// <summary>Runs the action in a transaction (a savepoint when nested): committed when it returns, undone when it throws.</summary>
    public void Islem(Action islem) => IslemCalistir(islem, false);

    /// <summary>Runs the action in a transaction (a savepoint when nested) that is always undone.</summary>
    public void GeriAlarak(Action islem) => IslemCalistir(islem, true);

    private void IslemCalistir(Action govde, bool geriAl)
    {
        if (derinlik == 0)
        {
            islem = baglanti.BeginTransaction();
            derinlik = 1;
            try
            {
                govde();
                if (geriAl) islem.Rollback(); else islem.Commit();
            }
            catch
            {
                try { islem.Rollback(); } catch (MySqlException) { }
                throw;
            }
            finally
            {
                derinlik = 0;
                islem.Dispose();
                islem = null;
            }
            return;
        }

        var ad = "sp" + derinlik.ToString(Inv);
        Sorgu("SAVEPOINT " + ad);
        derinlik++;
        try
        {
            govde();
            Sorgu((geriAl ? "ROLLBACK TO SAVEPOINT " : "RELEASE SAVEPOINT ") + ad);
        }
        catch
        {
            try { Sorgu("ROLLBACK TO SAVEPOINT " + ad); } catch (MySqlException) { }
            throw;
        }
        finally { derinlik--; }
    }

    /// <summary>Quotes an identifier: `ad`.</summary>
    public string Q(string ad) => "`" + ad.Replace("`", "``") + "`";

    /// <summary>The LIKE pattern for a search text: %text% with %, _ and \ escaped.</summary>
    public string AraDegeri(string metin)
        => "%" + metin.Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";

    /// <summary>A LIKE clause on the column with one `?` (pass AraDegeri's result).</summary>
    public string AraIfadesi(string kolon) => kolon + " LIKE ?";

    /// <summary>Runs a whole SQL script (several statements) as one command.</summary>
    public void Betik(string sql)
    {
        using var k = Komut(sql, []);
        Calistir(() => k.ExecuteNonQuery());
        kolonlar.Clear();
    }

    /// <summary>A table's columns (cached): name, type, generated or not, comment.</summary>
    public IReadOnlyDictionary<string, KolonBilgisi> Kolonlar(string tablo)
    {
        if (kolonlar.TryGetValue(tablo, out var d)) return d;
        d = new Dictionary<string, KolonBilgisi>(StringComparer.Ordinal);
        foreach (var s in Satirlar("SELECT `COLUMN_NAME`, `DATA_TYPE`, `EXTRA`, `IS_GENERATED`, `COLUMN_COMMENT` FROM `information_schema`.`COLUMNS` "
                     + "WHERE `TABLE_SCHEMA` = DATABASE() AND `TABLE_NAME` = ? ORDER BY `ORDINAL_POSITION`", tablo))
        {
            var uretilmis = s.Metin("IS_GENERATED") == "ALWAYS" || s.Metin("EXTRA").Contains("GENERATED", StringComparison.OrdinalIgnoreCase);
            d[s.Metin("COLUMN_NAME")] = new KolonBilgisi(s.Metin("COLUMN_NAME"), s.Metin("DATA_TYPE").ToLowerInvariant(), uretilmis, s.Metin("COLUMN_COMMENT"));
        }
        if (d.Count == 0) throw new Hata("Tablo bulunamadı: " + tablo);
        kolonlar[tablo] = d;
        return d;
    }

    private List<Kayit> Oku(string sql, object?[]? p, int en)
    {
        using var k = Komut(sql, p);
        return Calistir(() =>
        {
            var sonuc = new List<Kayit>();
            using var r = k.ExecuteReader();
            while (sonuc.Count < en && r.Read())
            {
                var satir = new Kayit();
                for (int i = 0; i < r.FieldCount; i++)
                    satir[r.GetName(i)] = r.IsDBNull(i) ? null : Donustur(r.GetValue(i), r.GetDataTypeName(i));
                sonuc.Add(satir);
            }
            return sonuc;
        });
    }

    /// <summary>Database value → record value: DATE → yyyy-MM-dd, DATETIME → yyyy-MM-dd HH:mm:ss, flags and integers → long.</summary>
    private static object? Donustur(object deger, string tur) => deger switch
    {
        DateTime t => tur.Equals("DATE", StringComparison.OrdinalIgnoreCase) ? t.ToString("yyyy-MM-dd", Inv) : t.ToString("yyyy-MM-dd HH:mm:ss", Inv),
        bool b => b ? 1L : 0L,
        sbyte or byte or short or ushort or int or uint or long => Convert.ToInt64(deger, Inv),
        TimeSpan s => s.ToString(@"hh\:mm\:ss", Inv),
        _ => deger,
    };

    private MySqlCommand Komut(string sql, object?[]? p)
    {
        // A lone null argument arrives as a null array: it is one null parameter.
        p ??= [null];
        var k = baglanti.CreateCommand();
        k.CommandText = sql;
        k.Transaction = islem;
        foreach (var v in p)
            k.Parameters.Add(new MySqlParameter { Value = v switch { null => DBNull.Value, bool b => b ? 1 : 0, _ => v } });
        return k;
    }

    /// <summary>Runs a database call; constraint errors come out as DogrulamaHatasi keyed by column.</summary>
    private static T Calistir<T>(Func<T> f)
    {
        try { return f(); }
        catch (MySqlException h) when (KisitHatasi(h) is { } d) { throw d; }
    }

    private static DogrulamaHatasi? KisitHatasi(MySqlException h)
    {
        string Bul(string desen) => Regex.Match(h.Message, desen) is { Success: true } m ? m.Groups[1].Value : "";
        var kolon = Bul(@"[Cc]olumn '([^']+)'");
        if (kolon.Length == 0) kolon = Bul(@"[Cc]olumn (?:`[^`]*`\.)*`([^`]+)`");
        if (kolon.Length == 0) kolon = Bul(@"for key '(?:[^'.]*\.)?([^']+)'");
        if (kolon.Length == 0) kolon = Bul(@"FOREIGN KEY \(`([^`]+)`\)");
        if (kolon.Length == 0) kolon = Bul(@"CONSTRAINT `([^`]+)`");
        string? mesaj = h.Number switch
        {
            1062 => "Bu değer zaten kayıtlı: " + Bul(@"entry '([^']*)'") + " (" + kolon + ").",
            1048 or 1364 => kolon + " boş bırakılamaz.",
            1452 or 1216 => kolon + ": seçilen kayıt bulunamadı.",
            1451 or 1217 => "Bu kayda bağlı başka kayıtlar var.",
            4025 => kolon + ": değer koşulu sağlamıyor.",
            1406 => kolon + ": değer çok uzun.",
            1264 or 1265 or 1292 or 1366 => kolon + ": geçersiz değer.",
            _ => null,
        };
        if (mesaj == null) return null;
        return new DogrulamaHatasi(new Dictionary<string, string> { [kolon.Length > 0 ? kolon : "genel"] = mesaj });
    }
}

/// <summary>A table column: name, SQL data type (lower case), generated or not, COMMENT.</summary>
public sealed record KolonBilgisi(string Ad, string Tur, bool Uretilmis, string Yorum)
{
    /// <summary>A "value=Label, value=Label" COMMENT as a map; null for any other comment.</summary>
    public Dictionary<string, string>? Secenekler { get; } = SecenekCoz(Yorum);

    private static Dictionary<string, string>? SecenekCoz(string yorum)
    {
        if (yorum.Length == 0) return null;
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var parca in yorum.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            int esit = parca.IndexOf('=');
            if (esit <= 0) return null;
            d[parca[..esit].Trim()] = parca[(esit + 1)..].Trim();
        }
        return d;
    }
}
