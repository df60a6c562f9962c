// Stand-in for the host framework (CY.Arayuz): running a save with error reporting, announcing changes
// to the open views, opening links and asking yes/no questions.
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Save helpers of the screens.</summary>
public static class KayitIslemleri
{
    /// <summary>Raised by Duyur: (table, row id; 0 = any row). The main window redraws its view.</summary>
    public static event Action<string, long>? Degisti;

    /// <summary>Runs the action; a DogrulamaHatasi or Hata is reported through app.Bildir("hata", ...) and gives false.</summary>
    public static bool Dene(Uygulama app, Action islem)
    {
        try
        {
            islem();
            return true;
        }
        catch (DogrulamaHatasi h)
        {
            app.Bildir("hata", h.Hatalar.Count > 0 ? string.Join(" ", h.Hatalar.Values) : h.Message);
        }
        catch (Hata h)
        {
            app.Bildir("hata", h.Message);
        }
        return false;
    }

    /// <summary>Dene for a dialog: the error shows in the dialog's own text (hataYazi) instead of the main window.</summary>
    internal static bool Dene(Uygulama app, TextBlock hataYazi, Action islem)
    {
        void Goster(string tur, string mesaj) { if (tur == "hata") hataYazi.Text = mesaj; }
        app.Bildirildi += Goster;
        try { return Dene(app, islem); }
        finally { app.Bildirildi -= Goster; }
    }

    /// <summary>Tells the open views that rows of the table changed.</summary>
    public static void Duyur(string tablo, long id = 0) => Degisti?.Invoke(tablo, id);
}

/// <summary>Messages to the user and outside links.</summary>
public static class Ileti
{
    /// <summary>Opens a link (e.g. wa.me) with the system's handler.</summary>
    public static void Baglanti(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>A yes/no question; true for yes. The message box shows its own button texts, so evet/hayir go into the text.</summary>
    public static bool Sor(string mesaj, string baslik, string evet, string hayir)
        => MessageBox.Show(mesaj + "\n\n" + "Evet: " + evet + " · Hayır: " + hayir, baslik, MessageBoxButton.YesNo, MessageBoxImage.Question)
           == MessageBoxResult.Yes;
}
