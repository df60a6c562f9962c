/*
 * Checks that loading the demo filled every main table, then runs each self-test registered by
 * MlTestler as its own xUnit case on the demo database.
 */
using CY.Veri;
using MandiraLot;

namespace MandiraLot.Tests;

/// <summary>Demo verisi ve programın kendi öz testleri (MlTestler), demo veritabanında.</summary>
[Collection("demo")]
public sealed class VeriTestleri(DemoVeritabani db)
{
    [Fact]
    public void Demo_bos_veritabanina_yuklenir()
    {
        foreach (var tablo in new[] { "uretici", "sut_kabul", "sut_kabul_kalem", "sut_hakedis", "uretim_partisi", "mamul_lot", "musteri", "sevkiyat", "cari_hareket", "kalite_kaydi", "girdi_lot" })
            Assert.True(db.App.Db.DegerTam($"SELECT COUNT(*) FROM `{tablo}`") > 0, tablo + " boş kaldı.");
    }

    /// <summary>
    /// Registers into a throwaway Davranis only to read the test names; each name becomes one
    /// theory row.
    /// </summary>
    public static IEnumerable<object[]> OzTestler()
    {
        var d = new Davranis();
        MlTestler.Kaydet(d);
        return d.Testler.Select(t => new object[] { t.Ad });
    }

    [Theory]
    [MemberData(nameof(OzTestler))]
    public void Oz_test_gecer(string ad) => db.App.TestCalistir(ad);
}
