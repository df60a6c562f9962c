// Stand-in for the host framework (CY.Arayuz): the small types the screens build with (page content,
// table column, choice item, field width) and the field controls, each a plain WPF panel or control.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CY.Arayuz;

/// <summary>A page with header extras: a subtitle and action buttons shown beside the title.</summary>
public sealed class SayfaIcerigi(UIElement icerik, string? baslik = null)
{
    public UIElement Icerik { get; } = icerik;
    public string? Baslik { get; set; } = baslik;
    public string? AltBaslik { get; set; }
    public List<UIElement> Aksiyonlar { get; } = [];
}

/// <summary>
/// A table column. WidthChars: "Auto", a star width such as "2*", or pixels such as "34" (null = "1*").
/// A string converts to a column: "Başlık", or "Başlık:sag" for a right-aligned one.
/// </summary>
public sealed record TabloSutunu(string Baslik, bool Sag = false, string? WidthChars = null, double MinWidth = 0)
{
    public static implicit operator TabloSutunu(string tanim)
        => tanim.EndsWith(":sag", StringComparison.Ordinal)
            ? new TabloSutunu(tanim[..^4], true)
            : new TabloSutunu(tanim);

    /// <summary>The grid column width this column asks for.</summary>
    internal GridLength Genislik()
    {
        var w = WidthChars?.Trim();
        if (string.IsNullOrEmpty(w)) return new GridLength(1, GridUnitType.Star);
        if (w.Equals("Auto", StringComparison.OrdinalIgnoreCase)) return GridLength.Auto;
        if (w.EndsWith('*'))
            return new GridLength(w.Length == 1 ? 1 : double.Parse(w[..^1], CultureInfo.InvariantCulture), GridUnitType.Star);
        return new GridLength(double.Parse(w, CultureInfo.InvariantCulture));
    }
}

/// <summary>One option of a choice field: stored value and shown label.</summary>
public sealed record SecimOgesi(string Deger, string Etiket);

/// <summary>How much of a form row a field takes.</summary>
public enum AlanGenisligi { Tam, Yarim, UcteBir, Ceyrek }

/// <summary>Field value helpers.</summary>
public static class Alan
{
    private static readonly string[] Bicimler =
        ["yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "dd.MM.yyyy", "d.M.yyyy", "dd/MM/yyyy", "yyyyMMdd"];

    /// <summary>A date in any of the usual forms as "yyyy-MM-dd"; null when empty or unreadable.</summary>
    public static string? TarihCoz(string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return null;
        return DateTime.TryParseExact(metin.Trim(), Bicimler, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
            ? t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : null;
    }
}

/// <summary>
/// A stack of elements with a fixed gap between them (collapsed children take no gap). Horizontal stacks
/// centre their children vertically.
/// </summary>
public sealed class Yigin(Orientation yon, double aralik) : Panel
{
    public Orientation Yon { get; } = yon;
    public double Aralik { get; } = aralik;

    protected override Size MeasureOverride(Size sinir)
    {
        bool dikey = Yon == Orientation.Vertical;
        var cocukSiniri = dikey ? new Size(sinir.Width, double.PositiveInfinity) : new Size(double.PositiveInfinity, sinir.Height);
        double boy = 0, en = 0;
        int n = 0;
        foreach (UIElement c in InternalChildren)
        {
            if (c.Visibility == Visibility.Collapsed) continue;
            c.Measure(cocukSiniri);
            boy += (n++ > 0 ? Aralik : 0) + (dikey ? c.DesiredSize.Height : c.DesiredSize.Width);
            en = Math.Max(en, dikey ? c.DesiredSize.Width : c.DesiredSize.Height);
        }
        return dikey ? new Size(en, boy) : new Size(boy, en);
    }

    protected override Size ArrangeOverride(Size boyut)
    {
        bool dikey = Yon == Orientation.Vertical;
        double konum = 0;
        int n = 0;
        foreach (UIElement c in InternalChildren)
        {
            if (c.Visibility == Visibility.Collapsed) continue;
            if (n++ > 0) konum += Aralik;
            var d = c.DesiredSize;
            c.Arrange(dikey
                ? new Rect(0, konum, boyut.Width, d.Height)
                : new Rect(konum, Math.Max(0, (boyut.Height - d.Height) / 2), d.Width, d.Height));
            konum += dikey ? d.Height : d.Width;
        }
        return boyut;
    }
}

/// <summary>Base of the labelled fields: a vertical panel with an optional small label above the control.</summary>
public abstract class EtiketliAlan : StackPanel
{
    protected EtiketliAlan(string? etiket)
    {
        if (!string.IsNullOrEmpty(etiket))
            Children.Add(new TextBlock { Text = etiket, FontSize = 12, Margin = new Thickness(0, 0, 0, 3), Foreground = Brushes.DimGray });
    }
}

/// <summary>A text field; the hint shows in grey while the box is empty.</summary>
public sealed class MetinAlani : EtiketliAlan
{
    public MetinAlani(string? etiket, string? deger, string? ipucu) : base(etiket)
    {
        Kutu = new TextBox { Text = deger ?? "", Padding = new Thickness(3) };
        if (string.IsNullOrEmpty(ipucu)) { Children.Add(Kutu); return; }
        var ipucuYazi = new TextBlock
        {
            Text = ipucu, Foreground = Brushes.Gray, IsHitTestVisible = false,
            Margin = new Thickness(6, 4, 0, 0), Visibility = Kutu.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed,
        };
        Kutu.TextChanged += (_, _) => ipucuYazi.Visibility = Kutu.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var kat = new Grid();
        kat.Children.Add(Kutu);
        kat.Children.Add(ipucuYazi);
        Children.Add(kat);
    }

    public TextBox Kutu { get; }
    public string? Deger => Kutu.Text;
}

/// <summary>
/// A number field. Accepts "1234,5" (Turkish) and "1234.5"; with SabitBasamak the text is rewritten to
/// the given number of decimals when the box loses focus. A value below min reads as min.
/// </summary>
public sealed class SayiAlani : EtiketliAlan
{
    private static readonly CultureInfo TrKultur = CultureInfo.GetCultureInfo("tr-TR");
    private readonly int basamak;
    private readonly decimal? min;

    public SayiAlani(string? etiket, decimal? deger, int basamak, string? birim, bool sagaYasla, decimal? min) : base(etiket)
    {
        this.basamak = basamak;
        this.min = min;
        Kutu = new TextBox
        {
            Text = deger?.ToString("F" + basamak, TrKultur) ?? "", Padding = new Thickness(3),
            TextAlignment = sagaYasla ? TextAlignment.Right : TextAlignment.Left,
        };
        Kutu.LostFocus += (_, _) => { if (SabitBasamak && Deger is { } d) Kutu.Text = d.ToString("F" + this.basamak, TrKultur); };
        if (string.IsNullOrEmpty(birim)) { Children.Add(Kutu); return; }
        var satir = new DockPanel();
        var birimYazi = new TextBlock { Text = birim, Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(birimYazi, Dock.Right);
        satir.Children.Add(birimYazi);
        satir.Children.Add(Kutu);
        Children.Add(satir);
    }

    public TextBox Kutu { get; }
    public bool SabitBasamak { get; set; } = true;

    public decimal? Deger
    {
        get
        {
            if (!CY.Veri.Cevir.SayisalMi(Kutu.Text)) return null;
            var d = CY.Veri.Cevir.Ondalik(Kutu.Text);
            return min is { } m && d < m ? m : d;
        }
    }
}

/// <summary>A choice field (combo box of SecimOgesi); the empty text, when given, is a first option worth null.</summary>
public class SecimAlani : EtiketliAlan
{
    public SecimAlani(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili, string? bosMetin, bool aranabilir) : base(etiket)
    {
        var ogeler = new List<SecimOgesi>();
        if (bosMetin != null) ogeler.Add(new SecimOgesi("", bosMetin));
        ogeler.AddRange(secenekler);
        Kutu = new ComboBox { ItemsSource = ogeler, DisplayMemberPath = nameof(SecimOgesi.Etiket), IsEditable = aranabilir };
        TextSearch.SetTextPath(Kutu, nameof(SecimOgesi.Etiket));
        Kutu.SelectedItem = ogeler.FirstOrDefault(o => o.Deger == (secili ?? "")) ?? (bosMetin != null ? ogeler[0] : null);
        Children.Add(Kutu);
    }

    public ComboBox Kutu { get; }
    public string? SeciliDeger => Kutu.SelectedItem is SecimOgesi o && o.Deger != "" ? o.Deger : null;
}

/// <summary>A choice field the user can type into to find an option by its label.</summary>
public sealed class AramaliSecimAlani(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili, string? bosMetin)
    : SecimAlani(etiket, secenekler, secili, bosMetin, true);

/// <summary>A date field (date picker).</summary>
public sealed class TarihAlani : EtiketliAlan
{
    public TarihAlani(string? etiket, DateTime? deger) : base(etiket)
    {
        Kutu = new DatePicker { SelectedDate = deger };
        Children.Add(Kutu);
    }

    public DatePicker Kutu { get; }
    public DateTime? Deger => Kutu.SelectedDate;
}

/// <summary>A check box.</summary>
public sealed class OnayAlani : CheckBox
{
    public OnayAlani(string etiket, bool deger)
    {
        Content = etiket;
        IsChecked = deger;
        VerticalAlignment = VerticalAlignment.Bottom;
    }

    public bool? Deger => IsChecked;
}
