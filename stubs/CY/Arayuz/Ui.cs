// Stand-in for the host framework (CY.Arayuz): the widget factory. Each widget is the simplest real WPF
// element its callers allow (text blocks, borders, stack panels, grids, buttons, combo boxes).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace CY.Arayuz;

/// <summary>Widget factory of the screens.</summary>
public static class Ui
{
    // ---------------------------------------------------------------- colours

    /// <summary>The named colours the module uses (kirmizi, sari, yesil, ...); unknown names are grey.</summary>
    internal static Color Renk(string? ad) => ad switch
    {
        "kirmizi" => Color.FromRgb(0xc6, 0x28, 0x28),
        "sari" => Color.FromRgb(0xc9, 0x9a, 0x06),
        "yesil" => Color.FromRgb(0x2e, 0x7d, 0x32),
        "mavi" => Color.FromRgb(0x15, 0x65, 0xc0),
        "turuncu" => Color.FromRgb(0xe6, 0x6a, 0x00),
        "turkuaz" => Color.FromRgb(0x00, 0x83, 0x8f),
        "mor" => Color.FromRgb(0x6a, 0x1b, 0x9a),
        _ => Color.FromRgb(0x75, 0x75, 0x75),
    };

    internal static SolidColorBrush Firca(string? ad) => new(Renk(ad));

    /// <summary>A pale background of the named colour (badges, coloured table rows).</summary>
    internal static SolidColorBrush AcikFirca(string? ad) { var r = Renk(ad); return new(Color.FromArgb(0x30, r.R, r.G, r.B)); }

    /// <summary>Anything a registered function returns, as an element: elements as they are, the rest as text.</summary>
    internal static UIElement Oge(object? nesne) => nesne switch
    {
        SayfaIcerigi s => s.Icerik,
        UIElement e => e,
        null => new TextBlock(),
        _ => new TextBlock { Text = Convert.ToString(nesne, System.Globalization.CultureInfo.CurrentCulture), TextWrapping = TextWrapping.Wrap },
    };

    // ---------------------------------------------------------------- text

    /// <summary>Plain text: soluk = grey, kalin = bold, sar = wraps.</summary>
    public static FrameworkElement Yazi(string metin, bool soluk = false, double boyut = 13, bool kalin = false, bool sar = false, bool italik = false)
        => new TextBlock
        {
            Text = metin, FontSize = boyut, Foreground = soluk ? Brushes.DimGray : Brushes.Black,
            FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal, FontStyle = italik ? FontStyles.Italic : FontStyles.Normal,
            TextWrapping = sar ? TextWrapping.Wrap : TextWrapping.NoWrap,
        };

    public static TextBlock Ipucu(string metin)
        => new() { Text = metin, FontSize = 12, Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap };

    public static UIElement UstBaslik(string metin)
        => new TextBlock { Text = metin, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 0) };

    /// <summary>A coloured strip: tur is "hata", "uyari" or "bilgi".</summary>
    public static UIElement Uyari(string metin, string tur = "uyari")
    {
        var renk = tur switch { "hata" => "kirmizi", "bilgi" => "mavi", _ => "sari" };
        return new Border
        {
            Background = AcikFirca(renk), BorderBrush = Firca(renk), BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(10, 6, 10, 6),
            Child = new TextBlock { Text = metin, TextWrapping = TextWrapping.Wrap },
        };
    }

    /// <summary>Empty-state text (the icon name is not drawn).</summary>
    public static UIElement Bos(string metin, string ikon)
        => new TextBlock { Text = metin, Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 16, 8, 16), TextAlignment = TextAlignment.Center };

    /// <summary>A badge: text on a pale background of the colour; kucuk = tighter padding.</summary>
    public static FrameworkElement Rozet(string metin, string renk, bool kucuk = false)
        => new Border
        {
            Background = AcikFirca(renk), CornerRadius = new CornerRadius(8), HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center, Padding = kucuk ? new Thickness(6, 1, 6, 1) : new Thickness(8, 2, 8, 2),
            Child = new TextBlock { Text = metin, Foreground = Firca(renk), FontSize = kucuk ? 11.5 : 12.5, FontWeight = FontWeights.SemiBold },
        };

    /// <summary>A link: a text block holding a hyperlink that runs the action.</summary>
    public static FrameworkElement Baglanti(string metin, Action tikla)
    {
        var baglanti = new Hyperlink(new Run(metin));
        baglanti.Click += (_, _) => tikla();
        return new TextBlock(baglanti) { VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>Two lines in one cell; the lower one in the brush resource altFirca (e.g. "DangerBrush"), else grey.</summary>
    public static object IkiSatir(string ust, string? alt, bool kalin = false, string? altFirca = null)
    {
        var yig = new StackPanel();
        yig.Children.Add(new TextBlock { Text = ust, FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal });
        if (!string.IsNullOrEmpty(alt))
        {
            var altYazi = new TextBlock { Text = alt, FontSize = 11.5, Foreground = Brushes.DimGray };
            if (altFirca != null) altYazi.SetResourceReference(TextBlock.ForegroundProperty, altFirca);
            yig.Children.Add(altYazi);
        }
        return yig;
    }

    public static object Kalin(string metin) => new TextBlock { Text = metin, FontWeight = FontWeights.SemiBold };

    /// <summary>Text of mixed parts: strings, and (text, bold) tuples.</summary>
    public static UIElement ZenginYazi(params object[] parcalar)
    {
        var yazi = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        foreach (var p in parcalar)
        {
            if (p is ValueTuple<string, bool> t)
                yazi.Inlines.Add(new Run(t.Item1) { FontWeight = t.Item2 ? FontWeights.SemiBold : FontWeights.Normal });
            else
                yazi.Inlines.Add(new Run(Convert.ToString(p)));
        }
        return yazi;
    }

    // ---------------------------------------------------------------- controls

    /// <summary>A button; stil is ana, ikincil, hayalet, basari or tehlike (the icon name is not drawn).</summary>
    public static Button Buton(string metin, string stil, string? ikon, Action tikla, string? ipucu = null)
    {
        var b = new Button { Content = metin, Padding = new Thickness(10, 4, 10, 4), ToolTip = ipucu, Cursor = Cursors.Hand };
        switch (stil)
        {
            case "ana": b.SetResourceReference(Control.BackgroundProperty, "AnaBrush"); b.Foreground = Brushes.White; break;
            case "basari": b.SetResourceReference(Control.BackgroundProperty, "OkBrush"); b.Foreground = Brushes.White; break;
            case "tehlike": b.SetResourceReference(Control.BackgroundProperty, "DangerBrush"); b.Foreground = Brushes.White; break;
            case "hayalet": b.Background = Brushes.Transparent; b.BorderBrush = Brushes.Transparent; break;
        }
        b.Click += (_, _) => tikla();
        return b;
    }

    /// <summary>A segment: a border whose child panel holds one radio button per option, in order.</summary>
    public static Border Segment(IEnumerable<(string Etiket, bool Secili, Action Tikla)> secenekler)
    {
        var grup = Guid.NewGuid().ToString("N");
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (etiket, secili, tikla) in secenekler)
        {
            var r = new RadioButton { Content = etiket, GroupName = grup, IsChecked = secili, Margin = new Thickness(0, 0, 12, 0) };
            r.Checked += (_, _) => tikla();
            panel.Children.Add(r);
        }
        return new Border { Child = panel, Padding = new Thickness(0, 4, 0, 4) };
    }

    public static MetinAlani Metin(string? etiket, string? deger = null, string? ipucu = null) => new(etiket, deger, ipucu);

    public static SayiAlani Sayi(string? etiket, decimal? deger = null, int basamak = 2, string? birim = null, bool sagaYasla = true, decimal? min = null)
        => new(etiket, deger, basamak, birim, sagaYasla, min);

    public static TarihAlani Tarih(string? etiket, DateTime? deger) => new(etiket, deger);

    public static SecimAlani Secim(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili = null, string? bosMetin = null, bool aranabilir = false)
        => new(etiket, secenekler, secili, bosMetin, aranabilir);

    public static SecimAlani Secim(string? etiket, IReadOnlyDictionary<string, string> secenekler, string? secili = null, string? bosMetin = null)
        => new(etiket, secenekler.Select(kv => new SecimOgesi(kv.Key, kv.Value)), secili, bosMetin, false);

    public static AramaliSecimAlani AramaliSecim(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili, string? bosMetin)
        => new(etiket, secenekler, secili, bosMetin);

    public static OnayAlani OnayKutusu(string etiket, bool deger) => new(etiket, deger);

    // ---------------------------------------------------------------- layout

    public static Yigin Dikey(double aralik, params UIElement?[] ogeler) => YiginKur(Orientation.Vertical, aralik, ogeler);

    public static Yigin Yatay(double aralik, params UIElement?[] ogeler) => YiginKur(Orientation.Horizontal, aralik, ogeler);

    private static Yigin YiginKur(Orientation yon, double aralik, UIElement?[] ogeler)
    {
        var y = new Yigin(yon, aralik);
        foreach (var o in ogeler) if (o != null) y.Children.Add(o);
        return y;
    }

    /// <summary>A card: a framed border with an optional title row (title left, action right) above the content.</summary>
    public static Border Kart(UIElement icerik, string? baslik = null, UIElement? eylem = null)
    {
        var ic = new DockPanel();
        if (baslik != null || eylem != null)
        {
            var ust = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(ust, Dock.Top);
            if (eylem != null) { DockPanel.SetDock(eylem, Dock.Right); ust.Children.Add(eylem); }
            ust.Children.Add(new TextBlock { Text = baslik ?? "", FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            ic.Children.Add(ust);
        }
        ic.Children.Add(icerik);
        return new Border
        {
            Child = ic, Background = Brushes.White, BorderBrush = Brushes.Gainsboro, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(12),
        };
    }

    /// <summary>A titled section (group box).</summary>
    public static object Bolum(string baslik, UIElement icerik)
        => new GroupBox { Header = baslik, Content = icerik, Padding = new Thickness(8) };

    /// <summary>Equal cells, sutun per row.</summary>
    public static UIElement Izgara(IEnumerable<UIElement> ogeler, int sutun = 3)
    {
        var izgara = new UniformGrid { Columns = Math.Max(1, sutun) };
        foreach (var o in ogeler)
        {
            if (o is FrameworkElement fe) fe.Margin = new Thickness(0, 0, 8, 8);
            izgara.Children.Add(o);
        }
        return izgara;
    }

    /// <summary>Equal cells at least enKucuk wide, at most sutun per row, aralik apart; rows are filled evenly.</summary>
    public static UIElement DengeliIzgara(IEnumerable<UIElement> ogeler, int sutun = 4, double aralik = 16, double enKucuk = 200)
    {
        var liste = ogeler.ToList();
        int satir = Math.Max(1, (int)Math.Ceiling(liste.Count / (double)Math.Max(1, sutun)));
        var izgara = new UniformGrid { Columns = Math.Max(1, (int)Math.Ceiling(liste.Count / (double)satir)) };
        foreach (var o in liste)
        {
            if (o is FrameworkElement fe) { fe.Margin = new Thickness(0, 0, aralik, aralik); fe.MinWidth = enKucuk; }
            izgara.Children.Add(o);
        }
        return izgara;
    }

    /// <summary>A form: a 12-column grid, each field taking 12, 6, 4 or 3 columns; a field that does not fit starts a new row.</summary>
    public static UIElement Form(params (UIElement Oge, AlanGenisligi Genislik)[] alanlar)
    {
        var izgara = new Grid();
        for (int i = 0; i < 12; i++) izgara.ColumnDefinitions.Add(new ColumnDefinition());
        int sutun = 0, satir = 0;
        izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        foreach (var (oge, genislik) in alanlar)
        {
            int kapla = genislik switch { AlanGenisligi.Yarim => 6, AlanGenisligi.UcteBir => 4, AlanGenisligi.Ceyrek => 3, _ => 12 };
            if (sutun + kapla > 12)
            {
                sutun = 0; satir++;
                izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            if (oge is FrameworkElement fe) fe.Margin = new Thickness(0, 0, 10, 10);
            Grid.SetRow(oge, satir);
            Grid.SetColumn(oge, sutun);
            Grid.SetColumnSpan(oge, kapla);
            izgara.Children.Add(oge);
            sutun += kapla;
        }
        return izgara;
    }

    /// <summary>A progress bar, oran from 0 to 1.</summary>
    public static FrameworkElement IlerlemeCubugu(double oran, string renk, double yukseklik)
        => new ProgressBar { Minimum = 0, Maximum = 1, Value = Math.Clamp(oran, 0, 1), Height = yukseklik, Foreground = Firca(renk) };

    /// <summary>A stat card: title, big value, optional small line, with a coloured left edge.</summary>
    public static UIElement Istatistik(string baslik, string deger, string ikon, string renk, string? alt = null)
    {
        var yig = new StackPanel();
        yig.Children.Add(new TextBlock { Text = baslik, FontSize = 12, Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap });
        yig.Children.Add(new TextBlock { Text = deger, FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = Firca(renk), TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrEmpty(alt))
            yig.Children.Add(new TextBlock { Text = alt, FontSize = 11.5, Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap });
        return new Border
        {
            Child = yig, Background = Brushes.White, BorderBrush = Firca(renk), BorderThickness = new Thickness(4, 1, 1, 1),
            CornerRadius = new CornerRadius(4), Padding = new Thickness(10, 8, 10, 8),
        };
    }

    // ---------------------------------------------------------------- table

    /// <summary>
    /// A table as one grid: a header row, the rows (cells are text or elements, null is empty), an optional
    /// bold totals row. onTikla gets the row index of a clicked row; satirRengi gives a row's colour name.
    /// cizgili shades every other row; yatayKaydir puts the table in a horizontal scroller.
    /// </summary>
    public static UIElement Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<object?[]> satirlar, object?[]? toplamSatiri = null,
        Action<int>? onTikla = null, string? emptyText = null, bool cizgili = true, Func<int, string?>? satirRengi = null, bool yatayKaydir = false)
    {
        var sutun = sutunlar.ToList();
        var satir = satirlar.ToList();
        var izgara = new Grid();
        foreach (var s in sutun)
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = s.Genislik(), MinWidth = s.MinWidth });
        // Grid row → data row index, for the rows a click opens.
        var satirlarinIndisi = new Dictionary<int, int>();

        void SatirEkle(IReadOnlyList<object?> hucreler, Brush? zemin, bool kalin, int? tiklanan)
        {
            int r = izgara.RowDefinitions.Count;
            izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var arka = new Border { Background = zemin ?? Brushes.Transparent, BorderBrush = Brushes.Gainsboro, BorderThickness = new Thickness(0, 0, 0, 1) };
            Grid.SetRow(arka, r);
            Grid.SetColumnSpan(arka, Math.Max(1, sutun.Count));
            izgara.Children.Add(arka);
            for (int c = 0; c < sutun.Count && c < hucreler.Count; c++)
            {
                var hucre = hucreler[c];
                if (hucre == null) continue;
                var oge = hucre as UIElement ?? new TextBlock
                {
                    Text = Convert.ToString(hucre), TextWrapping = TextWrapping.Wrap,
                    FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal,
                    TextAlignment = sutun[c].Sag ? TextAlignment.Right : TextAlignment.Left,
                };
                if (oge is FrameworkElement fe)
                {
                    fe.Margin = new Thickness(6, 4, 6, 4);
                    fe.VerticalAlignment = VerticalAlignment.Center;
                    if (sutun[c].Sag) fe.HorizontalAlignment = HorizontalAlignment.Right;
                }
                Grid.SetRow(oge, r);
                Grid.SetColumn(oge, c);
                izgara.Children.Add(oge);
            }
            if (tiklanan is { } i && onTikla != null)
            {
                arka.Cursor = Cursors.Hand;
                satirlarinIndisi[r] = i;
            }
        }

        SatirEkle(sutun.Select(s => (object?)s.Baslik).ToList(), Brushes.WhiteSmoke, true, null);
        for (int i = 0; i < satir.Count; i++)
        {
            var renk = satirRengi?.Invoke(i);
            Brush? zemin = renk != null ? AcikFirca(renk) : cizgili && i % 2 == 1 ? new SolidColorBrush(Color.FromRgb(0xfa, 0xfa, 0xfa)) : null;
            SatirEkle(satir[i], zemin, false, i);
        }
        if (toplamSatiri != null) SatirEkle(toplamSatiri, Brushes.WhiteSmoke, true, null);

        if (onTikla != null)
        {
            // A click anywhere in a row opens it; buttons and check boxes in cells handle their own clicks.
            izgara.MouseLeftButtonUp += (_, e) =>
            {
                var d = e.OriginalSource as DependencyObject;
                while (d != null && (d is not UIElement u || VisualTreeHelper.GetParent(u) != izgara))
                    d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
                if (d is UIElement hucre && satirlarinIndisi.TryGetValue(Grid.GetRow(hucre), out var i)) onTikla(i);
            };
        }

        UIElement sonuc = izgara;
        if (satir.Count == 0)
        {
            var yig = new StackPanel();
            yig.Children.Add(izgara);
            yig.Children.Add(new TextBlock { Text = emptyText ?? "Kayıt yok.", Foreground = Brushes.DimGray, Margin = new Thickness(6, 8, 6, 8) });
            sonuc = yig;
        }
        if (!yatayKaydir) return sonuc;
        var kaydirici = new ScrollViewer { Content = sonuc, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        // The wheel scrolls the page, not this sideways scroller: pass it on to the parent.
        kaydirici.PreviewMouseWheel += (_, e) =>
        {
            if (VisualTreeHelper.GetParent(kaydirici) is not UIElement ust) return;
            e.Handled = true;
            ust.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.MouseWheelEvent });
        };
        return kaydirici;
    }
}
