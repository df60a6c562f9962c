// Stand-in for the host framework (CY.Veri): the signed-in user.
namespace CY.Veri;

/// <summary>The session: the signed-in user row (id, rol, ad, ...) or none.</summary>
public class Kimlik
{
    public Kayit? Kullanici { get; private set; }

    public string? Rol => Kullanici?.MetinVeyaNull("rol");

    public bool Yonetici => Rol == "yonetici";

    /// <summary>The user's id; null for none or for a transient user without an id.</summary>
    public long? KullaniciId => Kullanici == null || Cevir.Bos(Kullanici["id"]) ? null : Kullanici.Id;

    /// <summary>Signs in the given user row; null signs out.</summary>
    public void OturumAc(Kayit? kullanici) => Kullanici = kullanici;
}
