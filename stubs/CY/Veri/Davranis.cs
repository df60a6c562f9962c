// Stand-in for the host framework (CY.Veri): the registry of what a sector module plugs in.
using CY.Arayuz;
using CY.Belge;

namespace CY.Veri;

/// <summary>
/// What ArayuzSektoru.Davranislar registers: per-table hooks, virtual fields, row colours, list
/// filters, form defaults, action/document conditions, panels, pages, reports, documents, demo, self-tests.
/// </summary>
public class Davranis
{
    // ---------------------------------------------------------------- read by the window and documents

    public Dictionary<string, Func<Uygulama, SayfaBaglami, object>> Sayfalar { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object>> Raporlar { get; } = new(StringComparer.Ordinal);

    /// <summary>Panels ordered by Sira (registration order among equals).</summary>
    public List<(int Sira, Func<Uygulama, object> Ciz)> Panolar { get; } = [];
    public Dictionary<string, List<Func<Kayit, Uygulama, object>>> Detaylar { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Action<BelgeYazici, Kayit, Uygulama>> BelgeYazicilar { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Func<Kayit, Uygulama, bool>> BelgeKosullari { get; } = new(StringComparer.Ordinal);
    public List<(string Ad, Action<Uygulama> Calis)> Testler { get; } = [];
    public List<Action<Uygulama>> Demolar { get; } = [];

    // ---------------------------------------------------------------- used by Uygulama

    internal Dictionary<string, List<(string Alan, Func<Kayit, Uygulama, object?> Hesap)>> Sanallar { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, List<Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit>>> KaydetOnceler { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, List<Action<Kayit, Kayit?, Uygulama, List<Kayit>?>>> KaydetSonralar { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, List<Action<Kayit, Uygulama>>> SilOnceler { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, List<Action<Kayit, Uygulama>>> SilSonralar { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, List<Func<Kayit, Uygulama, long?, Kayit>>> FormOnceler { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, Func<Kayit, Uygulama, string?>> SatirRenkleri { get; } = new(StringComparer.Ordinal);
    internal Dictionary<(string Tablo, int Islem), Func<Kayit, Uygulama, bool>> IslemKosullari { get; } = [];
    internal Dictionary<string, Func<Uygulama, Kosul?>> ListeKosullari { get; } = new(StringComparer.Ordinal);

    /// <summary>The hooks registered for a table, in order (empty when none).</summary>
    internal static IReadOnlyList<T> Kancalar<T>(Dictionary<string, List<T>> d, string tablo)
        => d.TryGetValue(tablo, out var l) ? l : [];

    private static void Ekle<T>(Dictionary<string, List<T>> d, string tablo, T f)
    {
        if (!d.TryGetValue(tablo, out var l)) d[tablo] = l = [];
        l.Add(f);
    }

    // ---------------------------------------------------------------- registrations

    /// <summary>A virtual field computed for every listed row.</summary>
    public void Sanal(string tablo, string alan, Func<Kayit, Uygulama, object?> hesap) => Ekle(Sanallar, tablo, (alan, hesap));

    /// <summary>Runs before a save with (record, stored row or null, app, line items); returns the record to continue with.</summary>
    public void KaydetOnce(string tablo, Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit> f) => Ekle(KaydetOnceler, tablo, f);

    /// <summary>Runs after a save with (re-read row, stored row before or null, app, line items).</summary>
    public void KaydetSonra(string tablo, Action<Kayit, Kayit?, Uygulama, List<Kayit>?> f) => Ekle(KaydetSonralar, tablo, f);

    public void SilOnce(string tablo, Action<Kayit, Uygulama> f) => Ekle(SilOnceler, tablo, f);

    public void SilSonra(string tablo, Action<Kayit, Uygulama> f) => Ekle(SilSonralar, tablo, f);

    /// <summary>New-record defaults: (defaults, app, id or null) → defaults.</summary>
    public void FormOnce(string tablo, Func<Kayit, Uygulama, long?, Kayit> f) => Ekle(FormOnceler, tablo, f);

    public void DetayEk(string tablo, Func<Kayit, Uygulama, object> f) => Ekle(Detaylar, tablo, f);

    /// <summary>The row colour ("kirmizi", "sari", "gri", "yesil" or null); a later registration replaces.</summary>
    public void SatirRengi(string tablo, Func<Kayit, Uygulama, string?> f) => SatirRenkleri[tablo] = f;

    /// <summary>Whether record action N (0-based, from the table COMMENT) is open for a row.</summary>
    public void IslemKosulu(string tablo, int islem, Func<Kayit, Uygulama, bool> f) => IslemKosullari[(tablo, islem)] = f;

    /// <summary>A filter for the table's list (null: no filter).</summary>
    public void ListeKosul(string tablo, Func<Uygulama, Kosul?> f) => ListeKosullari[tablo] = f;

    public void PanoOzel(int sira, Func<Uygulama, object> ciz)
    {
        int i = Panolar.FindLastIndex(p => p.Sira <= sira) + 1;
        Panolar.Insert(i, (sira, ciz));
    }

    public void Rapor(string ad, Func<Uygulama, SayfaBaglami, object> ciz) => Raporlar[ad] = ciz;

    public void Sayfa(string ad, Func<Uygulama, SayfaBaglami, object> ciz) => Sayfalar[ad] = ciz;

    public void BelgeKosulu(string belge, Func<Kayit, Uygulama, bool> f) => BelgeKosullari[belge] = f;

    public void BelgeYaz(string belge, Action<BelgeYazici, Kayit, Uygulama> yaz) => BelgeYazicilar[belge] = yaz;

    public void Demo(Action<Uygulama> yukle) => Demolar.Add(yukle);

    public void Test(string ad, Action<Uygulama> calis) => Testler.Add((ad, calis));
}
