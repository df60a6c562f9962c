using CY.Veri;
using MandiraLot;
using MySqlConnector;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MandiraLot.Tests;

/// <summary>
/// Testlerin ortak demo veritabanı: CY_VERITABANI sunucusunda ayrı bir `&lt;ad&gt;_test` veritabanını
/// boşaltıp programın kendi hazırlığıyla (Sema.sql, MandiraLotSektoru.Davranislar, oturum) açar ve
/// demo verisini yükler.
/// </summary>
public sealed class DemoVeritabani
{
    public Uygulama App { get; }

    public DemoVeritabani()
    {
        var ana = Environment.GetEnvironmentVariable("CY_VERITABANI")
            ?? throw new InvalidOperationException("CY_VERITABANI ayarlı değil; testleri tests/calistir.sh ile çalıştırın.");
        var b = new MySqlConnectionStringBuilder(ana);
        var ad = (b.Database is { Length: > 0 } d ? d : "mandiralot") + "_test";
        b.Database = "";
        using (var c = new MySqlConnection(b.ConnectionString))
        {
            c.Open();
            using var k = c.CreateCommand();
            k.CommandText = $"DROP DATABASE IF EXISTS `{ad}`; CREATE DATABASE `{ad}` CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci";
            k.ExecuteNonQuery();
        }
        b.Database = ad;
        Environment.SetEnvironmentVariable("CY_CIKTI", Directory.CreateTempSubdirectory("mandiralot-cikti").FullName);
        App = Uygulama.Hazirla(new MandiraLotSektoru(), b.ConnectionString);
        App.DemoYukle();
    }

    /// <summary>Gövdeyi bir işlem içinde çalıştırır ve her durumda geri alır.</summary>
    public void GeriAlarak(Action<Uygulama> govde) => App.Db.GeriAlarak(() => govde(App));

    /// <summary>Gövdeyi verilen rolle (oturumdaki kullanıcı kimliğiyle) çalıştırır.</summary>
    public void Rolle(string rol, Action govde)
        => Oturumla(new Kayit { ["id"] = App.Kimlik.Kullanici?.Id, ["rol"] = rol, ["ad"] = "Test " + rol }, govde);

    /// <summary>Gövdeyi verilen kullanıcı satırıyla çalıştırır; önceki oturum her durumda geri gelir.</summary>
    public void Oturumla(Kayit kullanici, Action govde)
    {
        var onceki = App.Kimlik.Kullanici;
        App.Kimlik.OturumAc(kullanici);
        try { govde(); }
        finally { App.Kimlik.OturumAc(onceki); }
    }
}

[CollectionDefinition("demo")]
public sealed class DemoKoleksiyonu : ICollectionFixture<DemoVeritabani> { }
