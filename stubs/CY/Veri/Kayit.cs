// Stand-in for the host framework (CY.Veri): a record (column → value) and a list filter.
namespace CY.Veri;

/// <summary>A row or a set of fields: column name → value. Reading a missing column gives null.</summary>
public class Kayit : Dictionary<string, object?>
{
    public Kayit() : base(StringComparer.Ordinal) { }

    public Kayit(IDictionary<string, object?> alanlar) : base(alanlar, StringComparer.Ordinal) { }

    /// <summary>The column's value, or null when the column is missing.</summary>
    public new object? this[string alan]
    {
        get => TryGetValue(alan, out var v) ? v : null;
        set => base[alan] = value;
    }

    public long Id => Cevir.Tam(this["id"]);

    public string Metin(string alan) => Cevir.Metin(this[alan]);

    public string? MetinVeyaNull(string alan) => Cevir.NullVeyaBos(this[alan]) ? null : Cevir.Metin(this[alan]);

    public long Tam(string alan) => Cevir.Tam(this[alan]);

    public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);

    public decimal? OndalikVeyaNull(string alan) => Cevir.NullVeyaBos(this[alan]) ? null : Cevir.Ondalik(this[alan]);

    public bool Bool(string alan) => !Cevir.Bos(this[alan]);

    /// <summary>A shallow copy.</summary>
    public Kayit Kopya() => new(this);
}

/// <summary>A list filter: column → value; the value ":kullanici" stands for the signed-in user's id.</summary>
public class Kosul : Dictionary<string, object?>
{
    public Kosul() : base(StringComparer.Ordinal) { }
}
