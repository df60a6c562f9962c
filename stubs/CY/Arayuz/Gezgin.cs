// Stand-in for the host framework (CY.Arayuz): navigation inside the main window (a table's list, a record,
// a page, a report), the plain field dialog for new and edited rows (with a grid of their line items),
// and printing a document.
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Navigation: what the window shows next.</summary>
public static class Gezgin
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static Uygulama App => Baslat.App ?? throw new Hata("Uygulama başlatılmadı.");

    /// <summary>Shows a record: its fields, virtual fields, line items, detail panels, open actions and documents, edit, delete.</summary>
    public static void Ac(string tablo, long id) => Baslat.Pencere?.Goster(Baslik(tablo), () => KayitCiz(tablo, id));

    /// <summary>Runs a registered page; the anonymous object's properties become its parameters (PartiId → parti_id).</summary>
    public static void Sayfa(string ad, object? parametreler = null)
    {
        var app = App;
        if (!app.Davranis.Sayfalar.TryGetValue(ad, out var ciz)) { app.Bildir("hata", "Sayfa bulunamadı: " + ad); return; }
        var baglam = new SayfaBaglami(SayfaBaglami.ParametreCoz(parametreler), () => Baslat.Pencere?.YenileIste());
        Baslat.Pencere?.Goster(Baslik(ad), () => ciz(app, baglam));
    }

    /// <summary>Runs a registered report.</summary>
    public static void Rapor(string ad)
    {
        var app = App;
        if (!app.Davranis.Raporlar.TryGetValue(ad, out var ciz)) { app.Bildir("hata", "Rapor bulunamadı: " + ad); return; }
        var baglam = new SayfaBaglami(null, () => Baslat.Pencere?.YenileIste());
        Baslat.Pencere?.Goster(Baslik(ad), () => ciz(app, baglam));
    }

    /// <summary>A dialog of the new-record defaults (FormOnce); saved through Kaydet. Returns the saved row, or null when cancelled.</summary>
    public static Kayit? YeniKayit(string tablo, object? varsayilanlar)
    {
        var app = App;
        var ilk = new Kayit();
        foreach (var kv in SayfaBaglami.ParametreCoz(varsayilanlar)) ilk[kv.Key] = kv.Value;
        var degerler = app.FormVarsayilan(tablo, ilk);
        long? id = AlanDiyalogu(app, tablo, degerler, null, "Yeni kayıt · " + Baslik(tablo));
        if (id == null) return null;
        KayitIslemleri.Duyur(tablo, id.Value);
        return Satir(app, tablo, id.Value);
    }

    /// <summary>Prints a document of a row (BelgeServisi.Yazdir) and opens the written file.</summary>
    public static void Yazdir(string tablo, long id, string belge)
    {
        var app = App;
        string yol = "";
        if (!KayitIslemleri.Dene(app, () => yol = CY.Belge.BelgeServisi.Yazdir(app, tablo, id, belge))) return;
        Process.Start(new ProcessStartInfo(yol) { UseShellExecute = true });
    }

    // ---------------------------------------------------------------- views

    /// <summary>Shows a table's list (from app.Liste: list filter, virtual fields, row colour).</summary>
    internal static void Liste(string tablo) => Baslat.Pencere?.Goster(Baslik(tablo), () => ListeCiz(tablo));

    private static object ListeCiz(string tablo)
    {
        var app = App;
        var satirlar = app.Liste(tablo);
        var secenekler = Sutunlar(app, tablo).ToDictionary(s => s.Ad, s => s.Secenekler);
        var alanlar = satirlar.SelectMany(s => s.Select(kv => kv.Key)).Where(a => a != "_renk").Distinct().ToList();
        var gorunum = Ui.Tablo(
            alanlar.Select(a => new TabloSutunu(a, false, "Auto")),
            satirlar.Select(s => alanlar.Select(a => (object?)Metin(s[a], secenekler.GetValueOrDefault(a))).ToArray()).ToList(),
            null, i => Ac(tablo, satirlar[i].Id), "Kayıt yok.", true, i => satirlar[i]["_renk"] as string, true);
        var icerik = new SayfaIcerigi(gorunum) { AltBaslik = satirlar.Count + " kayıt" };
        icerik.Aksiyonlar.Add(Ui.Buton("Yeni kayıt", "ana", null, () => { if (YeniKayit(tablo, null) is { } k) Ac(tablo, k.Id); }));
        return icerik;
    }

    private static object KayitCiz(string tablo, long id)
    {
        var app = App;
        var satir = app.Liste(tablo).FirstOrDefault(s => s.Id == id) ?? Satir(app, tablo, id);
        if (satir == null) return new SayfaIcerigi(Ui.Uyari("Kayıt bulunamadı.", "hata"));
        var bilgi = app.TabloBilgi(tablo);
        var sutunlar = Sutunlar(app, tablo).ToDictionary(s => s.Ad, s => s.Secenekler);

        // Fields (virtual fields come with the list row).
        var alanlar = satir.Where(kv => kv.Key != "_renk")
            .Select(kv => new object?[] { kv.Key, Metin(kv.Value, sutunlar.GetValueOrDefault(kv.Key)) }).ToList();
        var gorunum = Ui.Dikey(16, Ui.Kart(Ui.Tablo(["Alan", new TabloSutunu("Değer", false, "3*")], alanlar), "Alanlar"));

        if (bilgi.Kalem != null)
        {
            var kalemler = app.Kalemler(tablo, id);
            var kalemAlanlari = kalemler.SelectMany(k => k.Select(kv => kv.Key)).Distinct().ToList();
            gorunum.Children.Add(Ui.Kart(Ui.Tablo(kalemAlanlari.Select(a => new TabloSutunu(a, false, "Auto")),
                kalemler.Select(k => kalemAlanlari.Select(a => (object?)Metin(k[a], null)).ToArray()).ToList(),
                null, null, "Kalem yok.", true, null, true), "Kalemler"));
        }

        if (app.Davranis.Detaylar.TryGetValue(tablo, out var detaylar))
            foreach (var detay in detaylar) gorunum.Children.Add(Ui.Oge(detay(satir, app)));

        var icerik = new SayfaIcerigi(gorunum) { AltBaslik = app.GorunumAdi(tablo, id) };
        // Record actions: "s:<page>" opens the page with the row id as parameter id.
        for (int i = 0; i < bilgi.Islemler.Count; i++)
        {
            var hedef = bilgi.Islemler[i];
            if (!app.IslemAcik(tablo, i, satir)) continue;
            if (hedef.StartsWith("s:", StringComparison.Ordinal))
            {
                var sayfa = hedef[2..];
                icerik.Aksiyonlar.Add(Ui.Buton(Baslik(sayfa), "ikincil", "ileri",
                    () => Sayfa(sayfa, new Dictionary<string, string> { ["id"] = id.ToString(Inv) })));
            }
        }
        foreach (var (ad, baslik) in bilgi.Belgeler)
            if (app.BelgeAcik(ad, satir))
                icerik.Aksiyonlar.Add(Ui.Buton(baslik, "hayalet", "yazdir", () => Yazdir(tablo, id, ad)));
        icerik.Aksiyonlar.Add(Ui.Buton("Düzenle", "ikincil", null, () =>
        {
            var kayitli = Satir(app, tablo, id);
            if (kayitli == null || AlanDiyalogu(app, tablo, kayitli, id, "Düzenle · " + app.GorunumAdi(tablo, id)) == null) return;
            app.Bildir("basari", "Kayıt güncellendi.");
            KayitIslemleri.Duyur(tablo, id);
        }));
        icerik.Aksiyonlar.Add(Ui.Buton("Sil", "tehlike", null, () =>
        {
            if (!Ileti.Sor(app.GorunumAdi(tablo, id) + " silinsin mi?", "Sil", "Sil", "Vazgeç")) return;
            if (!KayitIslemleri.Dene(app, () => app.Sil(tablo, id))) return;
            app.Bildir("basari", "Kayıt silindi.");
            Liste(tablo);
            KayitIslemleri.Duyur(tablo, id);
        }));
        return icerik;
    }

    // ---------------------------------------------------------------- field dialog

    /// <summary>The table's columns (cached by the data layer), with their option labels.</summary>
    private static IEnumerable<KolonBilgisi> Sutunlar(Uygulama app, string tablo) => app.Db.Kolonlar(tablo).Values;

    /// <summary>A column the dialog writes: not id, olusturma or a generated column.</summary>
    private static bool Yazilir(KolonBilgisi k) => k.Ad is not ("id" or "olusturma") && !k.Uretilmis;

    /// <summary>
    /// The writable columns as text or choice fields, filled from degerler, and for a table with line items a grid of
    /// them. On OK the changed fields (all filled ones for a new row) and, when touched, the items are saved with
    /// app.Kaydet; an error shows in the dialog and keeps it open. Returns the id, or null.
    /// </summary>
    private static long? AlanDiyalogu(Uygulama app, string tablo, Kayit degerler, long? id, string baslik)
    {
        var sutunlar = Sutunlar(app, tablo).Where(Yazilir).ToList();
        var alanlar = new List<(KolonBilgisi Sutun, string Ilk, Func<string> Oku)>();
        var form = new List<(UIElement, AlanGenisligi)>();
        foreach (var s in sutunlar)
        {
            string ilk = Metin(degerler[s.Ad], null);
            if (s.Secenekler != null)
            {
                var secim = Ui.Secim(s.Ad, s.Secenekler, ilk, "—");
                alanlar.Add((s, ilk, () => secim.SeciliDeger ?? ""));
                form.Add((secim, AlanGenisligi.Yarim));
            }
            else
            {
                var metin = Ui.Metin(s.Ad, ilk, s.Tur);
                alanlar.Add((s, ilk, () => metin.Deger ?? ""));
                form.Add((metin, AlanGenisligi.Yarim));
            }
        }

        var icerik = Ui.Dikey(12, Ui.Form([.. form]));
        Func<List<Kayit>?>? kalemOku = null;
        if (app.TabloBilgi(tablo).Kalem is { } kalem)
        {
            var (izgara, oku) = KalemIzgarasi(app, tablo, kalem, id);
            icerik.Children.Add(Ui.Kart(izgara, "Kalemler"));
            kalemOku = oku;
        }

        var hataYazi = new TextBlock { Foreground = Ui.Firca("kirmizi"), TextWrapping = TextWrapping.Wrap };
        var pencere = new Window
        {
            Title = baslik, Width = 760, Height = 640, Owner = Baslat.Pencere,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        long? sonuc = null;
        var tamam = Ui.Buton("Kaydet", "ana", "kaydet", () =>
        {
            var veri = new Kayit();
            foreach (var (s, ilk, oku) in alanlar)
            {
                var yeni = oku().Trim();
                if (id == null ? yeni.Length == 0 : yeni == ilk) continue;
                veri[s.Ad] = Donustur(yeni, s.Tur);
            }
            var kalemler = kalemOku?.Invoke();
            if (KayitIslemleri.Dene(app, hataYazi, () => sonuc = app.Kaydet(tablo, veri, id, kalemler))) pencere.DialogResult = true;
        });
        var vazgec = Ui.Buton("Vazgeç", "hayalet", null, () => pencere.DialogResult = false);
        var alt = Ui.Yatay(8, tamam, vazgec);
        alt.Margin = new Thickness(12);
        DockPanel.SetDock(alt, Dock.Bottom);
        DockPanel.SetDock(hataYazi, Dock.Bottom);
        hataYazi.Margin = new Thickness(12, 0, 12, 0);
        var kok = new DockPanel();
        kok.Children.Add(alt);
        kok.Children.Add(hataYazi);
        kok.Children.Add(new ScrollViewer { Content = icerik, Padding = new Thickness(12) });
        pencere.Content = kok;
        return pencere.ShowDialog() == true ? sonuc : null;
    }

    /// <summary>
    /// The line items of the row (none for a new one) as an editable grid: one column per writable item column but
    /// the parent's id (option columns as choices), rows added and removed. Oku gives the rows to save, converted like
    /// the header fields (stored rows with their id, new rows with their filled cells), or null when untouched.
    /// </summary>
    private static (UIElement Gorunum, Func<List<Kayit>?> Oku) KalemIzgarasi(Uygulama app, string tablo, string kalem, long? id)
    {
        var sutunlar = Sutunlar(app, kalem).Where(s => Yazilir(s) && s.Ad != tablo + "_id").ToList();
        var veri = new DataTable();
        veri.Columns.Add("id");
        foreach (var s in sutunlar) veri.Columns.Add(s.Ad);
        if (id != null)
            foreach (var k in app.Kalemler(tablo, id.Value))
                veri.Rows.Add([k.Id.ToString(Inv), .. sutunlar.Select(s => Metin(k[s.Ad], null))]);
        bool dokunuldu = false;
        veri.RowChanged += (_, _) => dokunuldu = true;
        veri.RowDeleted += (_, _) => dokunuldu = true;

        var izgara = new DataGrid
        {
            ItemsSource = veri.DefaultView, AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = true,
            SelectionMode = DataGridSelectionMode.Single, MinHeight = 120, MaxHeight = 260,
        };
        foreach (var s in sutunlar)
            izgara.Columns.Add(s.Secenekler == null
                ? new DataGridTextColumn { Header = s.Ad, Binding = new Binding(s.Ad) }
                : new DataGridComboBoxColumn
                {
                    Header = s.Ad, SelectedValueBinding = new Binding(s.Ad),
                    SelectedValuePath = nameof(SecimOgesi.Deger), DisplayMemberPath = nameof(SecimOgesi.Etiket),
                    ItemsSource = new[] { new SecimOgesi("", "—") }.Concat(s.Secenekler.Select(kv => new SecimOgesi(kv.Key, kv.Value))).ToList(),
                });
        var ekle = Ui.Buton("Satır ekle", "ikincil", null, () => veri.Rows.Add(veri.NewRow()));
        var sil = Ui.Buton("Seçili satırı sil", "hayalet", null, () => { if (izgara.SelectedItem is DataRowView r) { r.Row.Delete(); dokunuldu = true; } });

        List<Kayit>? Oku()
        {
            izgara.CommitEdit(DataGridEditingUnit.Row, true);
            if (!dokunuldu) return null;
            var liste = new List<Kayit>();
            foreach (DataRow r in veri.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                var k = new Kayit();
                bool kayitli = r["id"] is string kid && kid.Length > 0;
                if (kayitli) k["id"] = Cevir.Tam(r["id"]);
                foreach (var s in sutunlar)
                {
                    var yeni = (r[s.Ad] as string ?? "").Trim();
                    if (kayitli || yeni.Length > 0) k[s.Ad] = Donustur(yeni, s.Tur);
                }
                liste.Add(k);
            }
            return liste;
        }
        return (Ui.Dikey(8, izgara, Ui.Yatay(8, ekle, sil)), Oku);
    }

    /// <summary>
    /// Dialog text to a value of the column's SQL type: numbers as decimal/long (comma or dot), dates read as
    /// yyyy-MM-dd or dd.MM.yyyy (with a time for date-times), empty as null, the rest as text.
    /// </summary>
    private static object? Donustur(string metin, string tur)
    {
        if (metin.Length == 0) return null;
        if (tur is "date" or "datetime" or "timestamp" && Cevir.Tarih(metin) is { } t)
            return t.ToString(tur == "date" ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", Inv);
        bool tamSayi = tur is "tinyint" or "smallint" or "mediumint" or "int" or "bigint";
        bool ondalik = tur is "decimal" or "double" or "float";
        if ((tamSayi || ondalik) && Cevir.SayisalMi(metin))
        {
            var d = Cevir.Ondalik(metin);
            return tamSayi && d == decimal.Truncate(d) ? (long)d : d;
        }
        return metin;
    }

    // ---------------------------------------------------------------- helpers

    private static Kayit? Satir(Uygulama app, string tablo, long id)
        => app.Db.Satir("SELECT * FROM " + app.Db.Q(tablo) + " WHERE `id` = ?", id);

    /// <summary>A value as text: option labels from the column comment, numbers and dates invariant, null as "".</summary>
    private static string Metin(object? deger, Dictionary<string, string>? secenekler)
    {
        var m = deger switch
        {
            null or DBNull => "",
            DateTime t => t.ToString("yyyy-MM-dd HH:mm:ss", Inv),
            IFormattable f => f.ToString(null, Inv),
            _ => deger.ToString() ?? "",
        };
        return secenekler != null && secenekler.TryGetValue(m, out var etiket) ? etiket : m;
    }

    /// <summary>A destination name as a title: "hizli-sut-kabul" / "sut_kabul" → "Hizli sut kabul" / "Sut kabul".</summary>
    internal static string Baslik(string ad)
    {
        var m = ad.Replace('-', ' ').Replace('_', ' ');
        return m.Length == 0 ? m : char.ToUpperInvariant(m[0]) + m[1..];
    }
}
