// Stand-in for the host framework (CY.Arayuz): the sector module base, its brand, its screen scenarios
// and the page context. Plain classes, no WPF, so the tests can use them.
using CY.Veri;

namespace CY.Arayuz;

/// <summary>A sector module that plugs into the host: brand, texts, registrations, screen scenarios.</summary>
public abstract class ArayuzSektoru
{
    public abstract Marka Marka { get; }
    public virtual string SektorSatiri => Marka.Sektor;
    public virtual string GirisBasligi => Marka.Slogan;
    public virtual string FirmaEtiketi => "Firma";
    public virtual string FirmaOrnegi => "";
    public virtual string DemoFirmaAdi => "";
    public virtual void Davranislar(Davranis d) { }
    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) => [];
}

public sealed class Marka
{
    public string Ad { get; set; } = "";
    public string AsciiAd { get; set; } = "";
    public string UrunKodu { get; set; } = "";
    public string Sektor { get; set; } = "";
    public string Slogan { get; set; } = "";
    public string Renk { get; set; } = "#1d5f8a";
    public string Ikon { get; set; } = "";
    public string Surum { get; set; } = "";
    public IReadOnlyList<string> GirisMaddeleri { get; set; } = [];
}

/// <summary>A named screen: Hedef is "s:&lt;page&gt;", Parametreler an anonymous object.</summary>
public sealed record EkranSenaryosu(string Ad, string Hedef, object Parametreler);

/// <summary>What a page or report gets: its parameters (snake_case keys) and a way to redraw.</summary>
public sealed class SayfaBaglami
{
    public SayfaBaglami(IDictionary<string, string>? parametreler = null, Action? yenile = null)
    {
        if (parametreler != null) foreach (var kv in parametreler) Parametreler[kv.Key] = kv.Value;
        YenileIstegi = yenile;
    }

    public Dictionary<string, string> Parametreler { get; } = new(StringComparer.Ordinal);

    /// <summary>Set by the window: draws the page again with the current parameters.</summary>
    public Action? YenileIstegi { get; set; }

    public string? Al(string anahtar, string? varsayilan = null)
        => Parametreler.TryGetValue(anahtar, out var v) && v != "" ? v : varsayilan;

    public void Yenile() => YenileIstegi?.Invoke();

    /// <summary>Anonymous-object properties as parameters: PartiId → parti_id, values as invariant text.</summary>
    public static Dictionary<string, string> ParametreCoz(object? nesne)
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        if (nesne == null) return d;
        if (nesne is IDictionary<string, string> hazir) { foreach (var kv in hazir) d[kv.Key] = kv.Value; return d; }
        foreach (var p in nesne.GetType().GetProperties())
        {
            var deger = p.GetValue(nesne);
            if (deger == null) continue;
            d[YilanAdi(p.Name)] = Convert.ToString(deger, System.Globalization.CultureInfo.InvariantCulture) ?? "";
        }
        return d;
    }

    /// <summary>PartiId → parti_id; names already in snake_case stay as they are.</summary>
    public static string YilanAdi(string ad)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < ad.Length; i++)
        {
            var c = ad[i];
            if (char.IsUpper(c)) { if (i > 0 && ad[i - 1] != '_') sb.Append('_'); sb.Append(char.ToLowerInvariant(c)); }
            else sb.Append(c);
        }
        return sb.ToString();
    }
}
