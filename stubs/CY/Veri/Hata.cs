// Stand-in for the host framework (CY.Veri): the application errors and the save options.
namespace CY.Veri;

/// <summary>An application error whose message is shown to the user.</summary>
public class Hata : Exception
{
    public Hata(string mesaj) : base(mesaj) { }
}

/// <summary>A validation error: one message per column (from database constraint errors).</summary>
public class DogrulamaHatasi : Hata
{
    public DogrulamaHatasi(IReadOnlyDictionary<string, string> hatalar) : base(string.Join(" ", hatalar.Values))
        => Hatalar = hatalar;

    public IReadOnlyDictionary<string, string> Hatalar { get; }
}

/// <summary>Options of Uygulama.Kaydet: Sessiz (no notice), Denetim (write the audit log, on by default).</summary>
public class KaydetSecenek
{
    public bool Sessiz { get; set; }
    public bool Denetim { get; set; } = true;

    /// <summary>A fresh quiet option (audit on).</summary>
    public static KaydetSecenek SessizSecenek => new() { Sessiz = true };
}
