// Stand-in for the host framework (CY.Arayuz): the program's start and its one main window (a list of
// destinations on the left, the drawn view on the right, notices in a status line).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>The program's start.</summary>
public static class Baslat
{
    /// <summary>The running app (null until Calistir has prepared it).</summary>
    public static Uygulama? App { get; private set; }

    internal static AnaPencere? Pencere { get; private set; }

    /// <summary>
    /// Prepares the app (Uygulama.Hazirla: connect, schema, registrations, session), signs in (or sets up the first
    /// administrator) in the sign-in window, then runs the main window as that user.
    /// </summary>
    public static int Calistir(ArayuzSektoru sektor, string[] args)
    {
        // No shutdown when the sign-in window closes: the main window comes after it.
        var wpf = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        wpf.Resources["OkBrush"] = Ui.Firca("yesil");
        wpf.Resources["DangerBrush"] = Ui.Firca("kirmizi");
        wpf.Resources["AnaBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(sektor.Marka.Renk));
        try
        {
            App = Uygulama.Hazirla(sektor);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, sektor.Marka.Ad, MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
        var app = App;
        // Window level: anything a click throws is reported, the window stays.
        wpf.DispatcherUnhandledException += (_, e) => { app.Bildir("hata", e.Exception.Message); e.Handled = true; };
        if (new GirisPenceresi(app).ShowDialog() != true) return 0;
        Pencere = new AnaPencere(app);
        wpf.MainWindow = Pencere;
        wpf.ShutdownMode = ShutdownMode.OnMainWindowClose;
        return wpf.Run(Pencere);
    }
}

/// <summary>The main window: destinations, the current view with its title and actions, and the status line.</summary>
internal sealed class AnaPencere : Window
{
    private readonly Uygulama app;
    private readonly ListBox hedefler = new() { Width = 250, BorderThickness = new Thickness(0) };
    private readonly TextBlock baslik = new() { FontSize = 20, FontWeight = FontWeights.SemiBold };
    private readonly TextBlock altBaslik = new() { Foreground = Brushes.DimGray, Margin = new Thickness(0, 2, 0, 0) };
    private readonly StackPanel aksiyonlar = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    private readonly ScrollViewer alan = new() { Padding = new Thickness(16), HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    private readonly TextBlock durum = new() { Padding = new Thickness(12, 6, 12, 6), TextWrapping = TextWrapping.Wrap };
    private Func<object?>? ciz;
    private string cizBaslik = "";
    private bool yenilemeBekliyor;

    public AnaPencere(Uygulama app)
    {
        this.app = app;
        var marka = app.Sektor.Marka;
        Title = $"{marka.Ad} {marka.Surum} · {app.Sektor.SektorSatiri}";
        Width = 1320;
        Height = 860;
        Background = new SolidColorBrush(Color.FromRgb(0xf4, 0xf5, 0xf7));

        var sol = new DockPanel { Background = Brushes.White };
        var markaYazi = new TextBlock { Text = marka.Ad, FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(12, 12, 12, 0) };
        markaYazi.SetResourceReference(TextBlock.ForegroundProperty, "AnaBrush");
        var slogan = Ui.Ipucu(marka.Slogan);
        slogan.Margin = new Thickness(12, 2, 12, 10);
        var kullanici = app.Kimlik.Kullanici;
        var oturum = Ui.Ipucu("Oturum: " + kullanici?.Metin("ad") + " (" + app.Kimlik.Rol + ") · " + kullanici?.Metin("eposta"));
        oturum.Margin = new Thickness(12, 0, 12, 10);
        DockPanel.SetDock(markaYazi, Dock.Top);
        DockPanel.SetDock(slogan, Dock.Top);
        DockPanel.SetDock(oturum, Dock.Top);
        sol.Children.Add(markaYazi);
        sol.Children.Add(slogan);
        sol.Children.Add(oturum);
        sol.Children.Add(hedefler);

        var ust = new DockPanel { Margin = new Thickness(16, 12, 16, 0) };
        DockPanel.SetDock(aksiyonlar, Dock.Right);
        ust.Children.Add(aksiyonlar);
        var basliklar = new StackPanel();
        basliklar.Children.Add(baslik);
        basliklar.Children.Add(altBaslik);
        ust.Children.Add(basliklar);

        var sag = new DockPanel();
        DockPanel.SetDock(ust, Dock.Top);
        sag.Children.Add(ust);
        sag.Children.Add(alan);

        var durumCerceve = new Border { Child = durum, Background = Brushes.White, BorderBrush = Brushes.Gainsboro, BorderThickness = new Thickness(0, 1, 0, 0) };
        var kok = new DockPanel();
        DockPanel.SetDock(durumCerceve, Dock.Bottom);
        DockPanel.SetDock(sol, Dock.Left);
        kok.Children.Add(durumCerceve);
        kok.Children.Add(sol);
        kok.Children.Add(sag);
        Content = kok;

        app.Bildirildi += (tur, mesaj) =>
        {
            durum.Text = mesaj;
            durum.Foreground = Ui.Firca(tur switch { "hata" => "kirmizi", "uyari" => "turuncu", "basari" => "yesil", _ => "gri" });
        };
        KayitIslemleri.Degisti += (_, _) => YenileIste();
        HedefleriKur();
        Loaded += (_, _) => Pano();
    }

    // ---------------------------------------------------------------- destinations

    /// <summary>Fills the destination list: dashboard, pages, reports, tables, screen scenarios, tools.</summary>
    private void HedefleriKur()
    {
        hedefler.Items.Clear();
        Grup("Pano");
        Hedef("Pano", Pano);
        Grup("Sayfalar");
        foreach (var ad in app.Davranis.Sayfalar.Keys) Hedef(Gezgin.Baslik(ad), () => Gezgin.Sayfa(ad));
        Grup("Raporlar");
        foreach (var ad in app.Davranis.Raporlar.Keys) Hedef(Gezgin.Baslik(ad), () => Gezgin.Rapor(ad));
        Grup("Kayıtlar");
        foreach (var tablo in app.Tablolar()) Hedef(Gezgin.Baslik(tablo), () => Gezgin.Liste(tablo));
        Grup("Ekran senaryoları");
        try
        {
            foreach (var s in app.Sektor.EkranSenaryolari(app).ToList())
                Hedef(s.Ad, () => Senaryo(s));
        }
        catch (Exception ex) { app.Bildir("hata", "Ekran senaryoları okunamadı: " + ex.Message); }
        Grup("Araçlar");
        Hedef("Demo verisini yükle", DemoYukle);
        Hedef("Öz testleri çalıştır", Testler);
    }

    private void Grup(string metin)
        => hedefler.Items.Add(new ListBoxItem
        {
            Content = metin, IsEnabled = false, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0),
        });

    private void Hedef(string metin, Action ac)
    {
        var oge = new ListBoxItem { Content = metin, Padding = new Thickness(16, 3, 8, 3) };
        // Up, not selection change: clicking the open destination again redraws it.
        oge.PreviewMouseLeftButtonUp += (_, _) => ac();
        hedefler.Items.Add(oge);
    }

    /// <summary>The PanoOzel panels, in order.</summary>
    private void Pano()
        => Goster("Pano", () => Ui.Dikey(16, app.Davranis.Panolar.OrderBy(p => p.Sira).Select(p => Ui.Oge(p.Ciz(app))).ToArray()));

    /// <summary>A screen scenario: "s:&lt;page&gt;" opens the page with the scenario's parameters.</summary>
    private void Senaryo(EkranSenaryosu s)
    {
        if (s.Hedef.StartsWith("s:", StringComparison.Ordinal)) Gezgin.Sayfa(s.Hedef[2..], SayfaBaglami.ParametreCoz(s.Parametreler));
        else app.Bildir("uyari", "Bilinmeyen senaryo hedefi: " + s.Hedef);
    }

    private void DemoYukle()
    {
        if (!Ileti.Sor("Demo verisi yüklensin mi? Kayıtlar mevcut veriye eklenir.", "Demo verisi", "Yükle", "Vazgeç")) return;
        if (!KayitIslemleri.Dene(app, app.DemoYukle)) return;
        app.Bildir("basari", "Demo verisi yüklendi.");
        HedefleriKur();
        KayitIslemleri.Duyur("", 0);
    }

    /// <summary>Runs every registered self-test (each rolled back) and lists pass/fail.</summary>
    private void Testler() => Goster("Öz testler", () =>
    {
        var satirlar = new List<object?[]>();
        int gecen = 0;
        foreach (var (ad, _) in app.Davranis.Testler)
        {
            string? hata = null;
            try { app.TestCalistir(ad); }
            catch (Exception ex) { hata = ex.Message; }
            if (hata == null) gecen++;
            satirlar.Add([ad, Ui.Rozet(hata == null ? "Geçti" : "Kaldı", hata == null ? "yesil" : "kirmizi", true), hata ?? ""]);
        }
        app.Bildir(gecen == satirlar.Count ? "basari" : "hata", $"Öz testler: {gecen} / {satirlar.Count} geçti.");
        return new SayfaIcerigi(Ui.Tablo([new TabloSutunu("Test", false, "2*"), new TabloSutunu("Sonuç", false, "Auto"), new TabloSutunu("Mesaj", false, "2*")],
            satirlar, emptyText: "Kayıtlı test yok.")) { AltBaslik = $"{gecen} / {satirlar.Count} geçti" };
    });

    // ---------------------------------------------------------------- the view

    /// <summary>Draws a view and keeps its drawer, so a refresh draws it again.</summary>
    internal void Goster(string baslikMetni, Func<object?> yeniCiz)
    {
        cizBaslik = baslikMetni;
        ciz = yeniCiz;
        Ciz();
        alan.ScrollToTop();
    }

    /// <summary>A refresh after the current event (Duyur, SayfaBaglami.Yenile); several requests draw once.</summary>
    internal void YenileIste()
    {
        if (yenilemeBekliyor) return;
        yenilemeBekliyor = true;
        Dispatcher.BeginInvoke(() => { yenilemeBekliyor = false; if (ciz != null) Ciz(); });
    }

    private void Ciz()
    {
        baslik.Text = cizBaslik;
        altBaslik.Text = "";
        aksiyonlar.Children.Clear();
        try
        {
            var sonuc = ciz!();
            if (sonuc is SayfaIcerigi s)
            {
                if (s.Baslik != null) baslik.Text = s.Baslik;
                altBaslik.Text = s.AltBaslik ?? "";
                foreach (var a in s.Aksiyonlar)
                {
                    if (a is FrameworkElement fe) fe.Margin = new Thickness(6, 0, 0, 0);
                    aksiyonlar.Children.Add(a);
                }
            }
            alan.Content = Ui.Oge(sonuc);
        }
        catch (Exception ex)
        {
            app.Bildir("hata", ex.Message);
            alan.Content = Ui.Uyari(ex.Message, "hata");
        }
    }
}
