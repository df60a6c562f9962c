// Stand-in for the host framework (CY.Veri): the application context (database, session, settings,
// the save pipeline, lists, demo and self-tests).
using System.IO;
using System.Security.Cryptography;
using CY.Arayuz;

namespace CY.Veri;

/// <summary>A table's module facts, read from its COMMENT ("kalem=...; gorunum=...; islem=...; belge=name:Title").</summary>
public sealed record TabloBilgisi(string Ad, string? Kalem, string? Gorunum,
    IReadOnlyList<string> Islemler, IReadOnlyList<(string Ad, string Baslik)> Belgeler);

/// <summary>The application: what every rule, page and document gets.</summary>
public class Uygulama
{
    private static readonly string[] HostTablolari = ["ayar", "sistem_kullanici", "islem_kaydi"];
    private readonly Dictionary<string, TabloBilgisi> tabloBilgileri = new(StringComparer.Ordinal);

    public Uygulama(ArayuzSektoru sektor, Veritabani db)
    {
        Sektor = sektor;
        Db = db;
    }

    public ArayuzSektoru Sektor { get; }
    public Davranis Davranis { get; } = new();
    public Veritabani Db { get; }
    public Kimlik Kimlik { get; } = new();

    /// <summary>Raised by Bildir with (tur, mesaj); tur is "basari", "uyari" or "hata".</summary>
    public event Action<string, string>? Bildirildi;

    /// <summary>
    /// Prepares the app as the program and the tests do: connects (baglanti, else env CY_VERITABANI),
    /// applies Sema.sql from the program folder, lets the sector register its behaviour and opens the
    /// session (the first active administrator, else a transient one).
    /// </summary>
    public static Uygulama Hazirla(ArayuzSektoru sektor, string? baglanti = null)
    {
        baglanti ??= Environment.GetEnvironmentVariable("CY_VERITABANI");
        if (string.IsNullOrWhiteSpace(baglanti)) throw new Hata("Veritabanı bağlantısı yok: CY_VERITABANI ortam değişkenini ayarlayın.");
        var app = new Uygulama(sektor, new Veritabani(baglanti));
        var sema = Path.Combine(AppContext.BaseDirectory, "Sema.sql");
        if (!File.Exists(sema)) throw new Hata("Sema.sql bulunamadı: " + sema);
        app.Db.Betik(File.ReadAllText(sema));
        sektor.Davranislar(app.Davranis);
        app.Kimlik.OturumAc(app.Db.Satir("SELECT * FROM `sistem_kullanici` WHERE `rol` = 'yonetici' AND `aktif` = 1 ORDER BY `id` LIMIT 1")
            ?? new Kayit { ["id"] = null, ["rol"] = "yonetici", ["ad"] = "Yönetici" });
        return app;
    }

    // ---------------------------------------------------------------- save pipeline

    /// <summary>
    /// Saves a row in one transaction: on update the stored row is merged under the given fields;
    /// KaydetOnce hooks; the real, non-generated columns are written; the line items are synced when
    /// given; the row is re-read for the KaydetSonra hooks; the audit log is written unless Denetim is off.
    /// Returns the id.
    /// </summary>
    public long Kaydet(string tablo, Kayit veri, long? id = null, IEnumerable<Kayit>? kalemler = null, KaydetSecenek? secenek = null)
    {
        secenek ??= new KaydetSecenek();
        long sonuc = 0;
        Db.Islem(() =>
        {
            Kayit? eski = null;
            var k = new Kayit();
            if (id is > 0)
            {
                eski = Db.Satir("SELECT * FROM " + Db.Q(tablo) + " WHERE `id` = ?", id.Value)
                    ?? throw new Hata("Kayıt bulunamadı: " + tablo + " #" + id.Value);
                foreach (var kv in eski) k[kv.Key] = kv.Value;
            }
            foreach (var kv in veri) k[kv.Key] = kv.Value;
            var liste = kalemler?.Select(x => x.Kopya()).ToList();

            foreach (var once in Davranis.Kancalar(Davranis.KaydetOnceler, tablo))
                k = once(k, eski, this, liste);

            var alanlar = Yazilacak(tablo, k);
            if (eski == null) sonuc = Db.Ekle(tablo, alanlar);
            else { sonuc = eski.Id; Db.Guncelle(tablo, alanlar, sonuc); }

            if (liste != null) KalemleriYaz(tablo, sonuc, liste);

            var son = Db.Satir("SELECT * FROM " + Db.Q(tablo) + " WHERE `id` = ?", sonuc)!;
            foreach (var sonra in Davranis.Kancalar(Davranis.KaydetSonralar, tablo))
                sonra(son, eski, this, liste);

            if (secenek.Denetim) KayitEkle(eski == null ? "ekle" : "guncelle", tablo, sonuc, GorunumAdi(tablo, sonuc));
        });
        return sonuc;
    }

    /// <summary>Deletes a row in one transaction: SilOnce hooks, its line items, the row, SilSonra hooks, audit.</summary>
    public void Sil(string tablo, long id)
    {
        Db.Islem(() =>
        {
            var k = Db.Satir("SELECT * FROM " + Db.Q(tablo) + " WHERE `id` = ?", id)
                ?? throw new Hata("Kayıt bulunamadı: " + tablo + " #" + id);
            var ad = GorunumAdi(tablo, id);
            foreach (var once in Davranis.Kancalar(Davranis.SilOnceler, tablo)) once(k, this);
            if (TabloBilgi(tablo).Kalem is { } kalem)
                Db.Sorgu("DELETE FROM " + Db.Q(kalem) + " WHERE " + Db.Q(tablo + "_id") + " = ?", id);
            Db.Sorgu("DELETE FROM " + Db.Q(tablo) + " WHERE `id` = ?", id);
            foreach (var sonra in Davranis.Kancalar(Davranis.SilSonralar, tablo)) sonra(k, this);
            KayitEkle("sil", tablo, id, ad);
        });
    }

    /// <summary>The line items of a row (from the table's kalem=), by id.</summary>
    public List<Kayit> Kalemler(string tablo, long id)
    {
        var kalem = TabloBilgi(tablo).Kalem ?? throw new Hata(tablo + " tablosunun kalem tablosu yok.");
        return Db.Satirlar("SELECT * FROM " + Db.Q(kalem) + " WHERE " + Db.Q(tablo + "_id") + " = ? ORDER BY `id`", id);
    }

    /// <summary>
    /// The fields to write: every key that is a real, non-generated column (id aside; blank text in a
    /// non-text column as null). Virtual fields and "_renk" are skipped; any other unknown key is an error.
    /// </summary>
    private Kayit Yazilacak(string tablo, Kayit k)
    {
        var kolonlar = Db.Kolonlar(tablo);
        var sanal = Davranis.Kancalar(Davranis.Sanallar, tablo).Select(s => s.Alan).ToHashSet();
        var alanlar = new Kayit();
        foreach (var (ad, deger) in k)
        {
            if (ad == "id" || ad == "_renk" || sanal.Contains(ad)) continue;
            if (!kolonlar.TryGetValue(ad, out var kolon)) throw new Hata(tablo + " tablosunda " + ad + " alanı yok.");
            if (kolon.Uretilmis) continue;
            bool metinKolonu = kolon.Tur.Contains("char") || kolon.Tur.Contains("text") || kolon.Tur == "enum";
            alanlar[ad] = !metinKolonu && deger is string s && s.Trim().Length == 0 ? null : deger;
        }
        return alanlar;
    }

    /// <summary>Syncs the line items: rows with an id are updated, the rest inserted; the parent's other rows are deleted.</summary>
    private void KalemleriYaz(string tablo, long id, List<Kayit> liste)
    {
        var kalem = TabloBilgi(tablo).Kalem ?? throw new Hata(tablo + " tablosunun kalem tablosu yok.");
        var ust = tablo + "_id";
        var tutulan = new List<long>();
        foreach (var k in liste)
        {
            var alanlar = Yazilacak(kalem, k);
            alanlar[ust] = id;
            if (!Cevir.Bos(k["id"])) { Db.Guncelle(kalem, alanlar, k.Id); tutulan.Add(k.Id); }
            else tutulan.Add(Db.Ekle(kalem, alanlar));
        }
        var sql = "DELETE FROM " + Db.Q(kalem) + " WHERE " + Db.Q(ust) + " = ?";
        if (tutulan.Count > 0) sql += " AND `id` NOT IN (" + string.Join(",", tutulan.Select(_ => "?")) + ")";
        Db.Sorgu(sql, [id, .. tutulan.Cast<object?>()]);
    }

    // ---------------------------------------------------------------- lists and forms (for the window)

    /// <summary>The table's rows (newest first) with its ListeKosul applied, its Sanal fields added and its colour under "_renk".</summary>
    public List<Kayit> Liste(string tablo)
    {
        var sql = "SELECT * FROM " + Db.Q(tablo);
        var p = new List<object?>();
        if (Davranis.ListeKosullari.TryGetValue(tablo, out var kosulFn) && kosulFn(this) is { Count: > 0 } kosul)
        {
            sql += " WHERE " + string.Join(" AND ", kosul.Keys.Select(a => Db.Q(a) + " <=> ?"));
            p.AddRange(kosul.Values.Select(v => v is ":kullanici" ? Kimlik.KullaniciId : v));
        }
        var satirlar = Db.Satirlar(sql + " ORDER BY `id` DESC", [.. p]);
        var sanallar = Davranis.Kancalar(Davranis.Sanallar, tablo);
        Davranis.SatirRenkleri.TryGetValue(tablo, out var renk);
        foreach (var s in satirlar)
        {
            foreach (var (alan, hesap) in sanallar) s[alan] = hesap(s, this);
            if (renk != null) s["_renk"] = renk(s, this);
        }
        return satirlar;
    }

    /// <summary>The defaults of a new (or the given) record through the table's FormOnce hooks.</summary>
    public Kayit FormVarsayilan(string tablo, Kayit? varsayilan = null, long? id = null)
    {
        var k = varsayilan?.Kopya() ?? new Kayit();
        foreach (var f in Davranis.Kancalar(Davranis.FormOnceler, tablo)) k = f(k, this, id);
        return k;
    }

    /// <summary>Whether record action N is open for the row (true when no IslemKosulu is registered).</summary>
    public bool IslemAcik(string tablo, int islem, Kayit satir)
        => !Davranis.IslemKosullari.TryGetValue((tablo, islem), out var f) || f(satir, this);

    /// <summary>Whether document D may be printed for the row (true when no BelgeKosulu is registered).</summary>
    public bool BelgeAcik(string belge, Kayit satir)
        => !Davranis.BelgeKosullari.TryGetValue(belge, out var f) || f(satir, this);

    /// <summary>The table's facts from its COMMENT (cached).</summary>
    public TabloBilgisi TabloBilgi(string tablo)
    {
        if (tabloBilgileri.TryGetValue(tablo, out var b)) return b;
        var yorum = Cevir.Metin(Db.Deger("SELECT `TABLE_COMMENT` FROM `information_schema`.`TABLES` WHERE `TABLE_SCHEMA` = DATABASE() AND `TABLE_NAME` = ?", tablo));
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var parca in yorum.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            int esit = parca.IndexOf('=');
            if (esit > 0) d[parca[..esit].Trim()] = parca[(esit + 1)..].Trim();
        }
        string[] Liste(string anahtar) => d.TryGetValue(anahtar, out var v)
            ? v.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries) : [];
        var belgeler = Liste("belge").Select(x => x.IndexOf(':') is var i and > 0 ? (x[..i].Trim(), x[(i + 1)..].Trim()) : (x, x)).ToList();
        b = new TabloBilgisi(tablo, d.GetValueOrDefault("kalem"), d.GetValueOrDefault("gorunum"), Liste("islem"), belgeler);
        tabloBilgileri[tablo] = b;
        return b;
    }

    /// <summary>The module's tables: all tables except the host tables and the line-item tables.</summary>
    public IReadOnlyList<string> Tablolar()
    {
        var hepsi = Db.Satirlar("SELECT `TABLE_NAME` AS `ad` FROM `information_schema`.`TABLES` WHERE `TABLE_SCHEMA` = DATABASE() AND `TABLE_TYPE` = 'BASE TABLE' ORDER BY `TABLE_NAME`")
            .Select(s => s.Metin("ad")).ToList();
        var kalemler = hepsi.Select(t => TabloBilgi(t).Kalem).Where(k => k != null).ToHashSet();
        return hepsi.Where(t => !HostTablolari.Contains(t) && !kalemler.Contains(t)).ToList();
    }

    // ---------------------------------------------------------------- demo and self-tests

    /// <summary>Runs the registered demo loaders in one transaction.</summary>
    public void DemoYukle()
    {
        Demo.Sifirla();
        Db.Islem(() => { foreach (var d in Davranis.Demolar) d(this); });
    }

    /// <summary>Runs the self-test named ad in a transaction that is always undone; a failure comes out as Hata.</summary>
    public void TestCalistir(string ad)
    {
        var test = Davranis.Testler.FirstOrDefault(t => t.Ad == ad);
        if (test.Calis == null) throw new Hata("Test bulunamadı: " + ad);
        Db.GeriAlarak(() => test.Calis(this));
    }

    /// <summary>Fails the running self-test with the message when kosul is false.</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        if (!kosul) throw new Hata(mesaj);
    }

    // ---------------------------------------------------------------- settings, users, audit, display

    /// <summary>The setting's value from the ayar table, or varsayilan.</summary>
    public string? Ayar(string anahtar, string? varsayilan = null)
        => Db.Satir("SELECT `deger` FROM `ayar` WHERE `anahtar` = ?", anahtar)?.MetinVeyaNull("deger") ?? varsayilan;

    public void AyarYaz(string anahtar, string deger)
        => Db.Sorgu("INSERT INTO `ayar` (`anahtar`, `deger`) VALUES (?, ?) ON DUPLICATE KEY UPDATE `deger` = VALUES(`deger`)", anahtar, deger);

    /// <summary>The sector setting "sektor_" + anahtar as a number, or varsayilan when missing or not a number.</summary>
    public decimal SektorAyarOndalik(string anahtar, decimal varsayilan)
        => Ayar("sektor_" + anahtar) is { } s && Cevir.SayisalMi(s) ? Cevir.Ondalik(s) : varsayilan;

    public long SektorAyarTam(string anahtar, long varsayilan)
        => Ayar("sektor_" + anahtar) is { } s && Cevir.SayisalMi(s) ? Cevir.Tam(s) : varsayilan;

    public string SektorAyarMetin(string anahtar, string varsayilan) => Ayar("sektor_" + anahtar) ?? varsayilan;

    /// <summary>Adds an active user with a salted PBKDF2 password hash; returns the id.</summary>
    public long KullaniciOlustur(string ad, string eposta, string parola, string rol)
        => Db.Ekle("sistem_kullanici", new Kayit
        {
            ["ad"] = ad, ["eposta"] = eposta, ["parola_hash"] = ParolaOzeti(parola), ["rol"] = rol, ["aktif"] = 1,
        });

    /// <summary>pbkdf2-sha256$iterations$salt$hash (Base64).</summary>
    public static string ParolaOzeti(string parola)
    {
        const int tekrar = 100_000;
        var tuz = RandomNumberGenerator.GetBytes(16);
        var ozet = Rfc2898DeriveBytes.Pbkdf2(parola, tuz, tekrar, HashAlgorithmName.SHA256, 32);
        return "pbkdf2-sha256$" + tekrar + "$" + Convert.ToBase64String(tuz) + "$" + Convert.ToBase64String(ozet);
    }

    /// <summary>Whether the password matches a hash in the format ParolaOzeti writes.</summary>
    public static bool ParolaDogru(string parola, string? kayitli)
    {
        var p = (kayitli ?? "").Split('$');
        if (p.Length != 4 || p[0] != "pbkdf2-sha256" || !int.TryParse(p[1], out var tekrar) || tekrar <= 0) return false;
        try
        {
            var beklenen = Convert.FromBase64String(p[3]);
            var ozet = Rfc2898DeriveBytes.Pbkdf2(parola, Convert.FromBase64String(p[2]), tekrar, HashAlgorithmName.SHA256, beklenen.Length);
            return CryptographicOperations.FixedTimeEquals(ozet, beklenen);
        }
        catch (FormatException) { return false; }
    }

    /// <summary>Signs in the active user with this e-mail when the password is right; else Hata, and the session stays.</summary>
    public Kayit GirisYap(string eposta, string parola)
    {
        var k = Db.Satir("SELECT * FROM `sistem_kullanici` WHERE `eposta` = ? AND `aktif` = 1", eposta.Trim());
        if (k == null || !ParolaDogru(parola, k.MetinVeyaNull("parola_hash"))) throw new Hata("E-posta veya parola hatalı.");
        Kimlik.OturumAc(k);
        return k;
    }

    /// <summary>Writes the audit log (islem_kaydi) under the signed-in user.</summary>
    public void KayitEkle(string islem, string tablo, long id, string aciklama)
        => Db.Sorgu("INSERT INTO `islem_kaydi` (`kullanici_id`, `islem`, `tablo`, `kayit_id`, `aciklama`) VALUES (?, ?, ?, ?, ?)",
            Kimlik.KullaniciId, islem, tablo, id, aciklama);

    /// <summary>A row's display name: its gorunum= column, else ad/ad_soyad/unvan/no/kod, else "#id"; "" when the row is missing.</summary>
    public string GorunumAdi(string tablo, long id)
    {
        var satir = Db.Satir("SELECT * FROM " + Db.Q(tablo) + " WHERE `id` = ?", id);
        if (satir == null) return "";
        var kolon = TabloBilgi(tablo).Gorunum;
        if (kolon != null && !Cevir.NullVeyaBos(satir[kolon])) return satir.Metin(kolon);
        foreach (var aday in new[] { "ad", "ad_soyad", "unvan", "no", "kod" })
            if (!Cevir.NullVeyaBos(satir[aday])) return satir.Metin(aday);
        return "#" + id;
    }

    /// <summary>The label of an option value from the column COMMENT ("value=Label, ..."), else the value itself.</summary>
    public string Goster(string tablo, string alan, object? deger)
    {
        var metin = Cevir.Metin(deger);
        return Db.Kolonlar(tablo).TryGetValue(alan, out var kolon) && kolon.Secenekler?.GetValueOrDefault(metin) is { } etiket ? etiket : metin;
    }

    /// <summary>Raises Bildirildi.</summary>
    public void Bildir(string tur, string mesaj) => Bildirildi?.Invoke(tur, mesaj);
}
