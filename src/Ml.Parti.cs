using System;
using System.Collections.Generic;
using System.Linq;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace MandiraLot;

/// <summary>
/// Üretim partileri, tüketim satırları ve mamul lotlar. Partinin sütü tank lotlarından çekilir.
/// Maliyet, randıman sapması, olgunlaşma tarihleri ve pastörizasyon kuralları burada hesaplanır.
/// </summary>
public static partial class Ml
{
    /// <summary>Üretim partisini ve tüketim satırlarını hesaplar. Partinin sütü, tank
    /// lotlarından çekilen sütün toplamıdır. Maliyet kalemlerinde lot birim fiyatları kullanılır.
    /// Randıman sapması, olgunlaşma tarihleri ve pastörizasyon kuralları bu hesapta
    /// belirlenir.</summary>
    public static Kayit PartiHesapla(Uygulama app, Kayit p, List<Kayit> kalemler, Kayit? eski)
    {
        var urun = Satir(app, "urun", p["urun_id"]) ?? throw new Hata("Üretilecek ürünü seçin.");
        // Düzenlemede eski kaydın tüketimleri, lotların kalanına geri sayılır.
        // Yoksa satırlar "lot yetersiz" diye reddedilir.
        var geriAlinan = new Dictionary<string, decimal>(StringComparer.Ordinal);
        if (eski is not null)
        {
            foreach (var o in app.Db.Satirlar("SELECT * FROM `uretim_tuketim` WHERE `uretim_partisi_id` = ?", eski.Id))
            {
                // The key format must stay the same as the one built in the loop ("sut:" or
                // "girdi:" followed by the id), or returned quantities will never be found.
                var anahtar = o.Metin("kaynak") == "girdi" ? "girdi:" + o.Tam("girdi_lot_id").ToString(Inv) : "sut:" + o.Tam("sut_kabul_id").ToString(Inv);
                geriAlinan[anahtar] = geriAlinan.GetValueOrDefault(anahtar) + o.Ondalik("miktar");
            }
        }
        var tarih = p.Metin("tarih") is { Length: > 0 } t ? t : Bugun();
        string gun = Gun(tarih);
        var karisim = UrunPaylari(urun); // ürünün harmanlanan sütleri ve reçete payları
        decimal toplamSut = 0, yagli = 0, agYagli = 0, sutTutari = 0, girdiTutari = 0;
        var sutKg = new Dictionary<string, decimal>(StringComparer.Ordinal);   // harmandaki sütler
        var tukSut = new Dictionary<string, decimal>(StringComparer.Ordinal);  // seçilen tank lotlarının tükettikleri
        var tukGirdi = new Dictionary<string, decimal>(StringComparer.Ordinal);// seçilen girdi lotlarının tükettikleri
        var uyarilar = new List<string>();

        for (int i = 0; i < kalemler.Count; i++)
        {
            var k = kalemler[i];
            var satir = (i + 1).ToString(Inv) + ". satır";
            var kaynak = k.Metin("kaynak") == "girdi" ? "girdi" : "sut";
            decimal miktar = k.Ondalik("miktar");
            if (miktar <= 0) throw new Hata(satir + ": miktar sıfırdan büyük olmalı.");

            if (kaynak == "sut")
            {
                // Sütte tüketilen miktar, tank lotlarının kalanından ve bu satırlardan
                // toplanır (aynı lot iki kez seçilirse ihtiyaç toplam üzerinden denetlenir).
                var lot = Satir(app, "sut_kabul", k["sut_kabul_id"])
                          ?? throw new Hata(satir + ": süt satırında tank lotu seçilmelidir.");
                string lotNo = lot.Metin("tank_lot_no");
                if (lot.Metin("durum") == "ret")
                    throw new Hata(satir + ": " + lotNo + " reddedilmiş (antibiyotik pozitif) tank lotu; üretimde kullanılamaz.");
                // Dates are compared as ordinal strings. This only works if both values use the
                // same sortable day format that Gun produces.
                if (string.CompareOrdinal(lot.Metin("tarih"), gun) > 0)
                    throw new Hata(satir + ": " + lotNo + " partiden sonraki bir tarihte kabul edilmiş.");
                string anahtar = "sut:" + lot.Id.ToString(Inv);
                // A closed tank lot is accepted only when the batch being edited already drew from
                // it. Its returned quantity is what makes it usable again.
                if (lot.Metin("durum") == "kapandi" && !geriAlinan.ContainsKey(anahtar))
                    throw new Hata(satir + ": " + lotNo + " kapatılmış (boşaltılmış) tank lotu.");
                if (!karisim.ContainsKey(lot.Metin("hayvan_turu")))
                    throw new Hata(satir + ": " + urun.Metin("ad") + " " + TurAdi(urun.Metin("sut_turu")) +
                                   " sütünden yapılır; " + lotNo + " " + Tr.TrKucuk(TurAdi(lot.Metin("hayvan_turu"))) + " sütü tankı.");
                tukSut[anahtar] = tukSut.GetValueOrDefault(anahtar) + miktar;
                // The quantity the old record consumed is added back, so re-saving an unchanged
                // batch does not count its own consumption twice.
                decimal kalan = lot.Ondalik("kalan_litre") + geriAlinan.GetValueOrDefault(anahtar);
                // The check runs on the running total for this lot across all rows. It allows 0.05
                // L of slack against rounding in the stored remaining volume.
                if (tukSut[anahtar] > kalan + 0.05m)
                    throw new Hata(satir + ": " + lotNo + " tank lotunda kullanılabilir süt " + L(kalan, 1) +
                                   " L; " + L(tukSut[anahtar], 1) + " L istendi.");

                toplamSut += miktar;
                if (lot["ort_yag"] is not null) { agYagli += miktar * lot.Ondalik("ort_yag"); yagli += miktar; }
                sutTutari += miktar * lot.Ondalik("ort_birim_fiyat"); // lotun ortalama birim fiyatından
                string tur = lot.Metin("hayvan_turu");
                sutKg[tur] = sutKg.GetValueOrDefault(tur) + miktar;
            }
            else
            {
                var lot = Satir(app, "girdi_lot", k["girdi_lot_id"])
                          ?? throw new Hata(satir + ": girdi satırında girdi lotu seçilmelidir.");
                string anahtar = "girdi:" + lot.Id.ToString(Inv);
                if (lot.Metin("durum") is "karantina" or "imha")
                    throw new Hata(satir + ": " + lot.Metin("girdi_adi") + " (" + lot.Metin("lot_kayit_no") + ") " +
                                   (lot.Metin("durum") == "karantina" ? "karantinada" : "imha edilmiş") + "; kullanılamaz.");
                if (!lot["skt"].Bos() && string.CompareOrdinal(lot.Metin("skt"), gun) < 0)
                    throw new Hata(satir + ": " + lot.Metin("girdi_adi") + " lotunun SKT'si geçmiş (" + Tr.TarihBicim(lot["skt"]) + "); kullanılamaz.");
                tukGirdi[anahtar] = tukGirdi.GetValueOrDefault(anahtar) + miktar;
                decimal kalan = lot.Ondalik("kalan_miktar") + geriAlinan.GetValueOrDefault(anahtar);
                // Ingredient stock gets a much tighter slack than milk (0.0001). Units such as kg
                // or pieces are compared at three-decimal precision.
                if (tukGirdi[anahtar] > kalan + 0.0001m)
                    throw new Hata(satir + ": " + lot.Metin("girdi_adi") + " (" + lot.Metin("lot_kayit_no") + ") lotunda " +
                                   Tr.SayiKisa(kalan, 3) + " " + lot.Metin("birim") + " kaldı.");
                girdiTutari += miktar * lot.Ondalik("birim_fiyat");
            }
        }

        // At least one milk row is required. This also guarantees that toplamSut is nonzero for
        // the divisions that follow.
        if (toplamSut <= 0) throw new Hata("Partiye en az bir tank lotundan süt çekilmelidir.");

        // Harmandaki sütlerin gerçek oranı ürün reçetesinden sapıyorsa uyarı verilir
        // (kayıt durdurulmaz).
        if (urun.Metin("sut_turu") == "karisik")
        {
            decimal hedefToplam = karisim.Values.Sum();
            // With all recipe shares at zero, the total falls back to 100 so the division below
            // cannot fail. Every target share then counts as 0%.
            if (hedefToplam == 0) hedefToplam = 100;
            foreach (var (tur, hedefPay) in karisim)
            {
                decimal gercekPay = sutKg.GetValueOrDefault(tur) / toplamSut * 100;
                decimal istenen = hedefPay / hedefToplam * 100;
                if (Math.Abs(gercekPay - istenen) > 5)
                    uyarilar.Add("Süt karışımı: " + Tr.TrKucuk(TurAdi(tur)) + " payı %" + L(gercekPay, 1) +
                                 " (ürün kartı: %" + L(istenen, 1) + ").");
            }
        }

        p["kullanilan_sut_litre"] = Yuvarla(toplamSut, 1);
        // The fat average is weighted only by litres from lots that have a fat value. Lots with no
        // value are left out of both the numerator and the denominator.
        p["ort_yag"] = yagli > 0 ? Yuvarla(agYagli / yagli, 2) : null;
        p["sut_maliyeti"] = Yuvarla(sutTutari, 2);
        p["girdi_maliyeti"] = Yuvarla(girdiTutari, 2);
        p["genel_gider"] = Yuvarla(toplamSut * app.SektorAyarOndalik("genel_gider_litre", 1.4m), 2);
        p["yan_urun_geliri"] = Yuvarla(p.Ondalik("pas_litre") * app.SektorAyarOndalik("pas_fiyati", 0.35m), 2);

        // Randıman sapma denetimi: aynı sütten beklenenden belirgin az çıkan ürün,
        // sütte tüketim ölçüm/hata göstergesidir.
        decimal cikan = p.Ondalik("cikan_yas_kg"), hedefR = urun.Ondalik("hedef_randiman");
        p["randiman_sapma"] = null;
        if (cikan > 0 && hedefR > 0)
        {
            // Yield here is litres of milk per kg of product, so less product means a higher
            // figure. That is why a positive deviation gets the "less product than expected"
            // wording. Example: 1000 L over 125 kg gives 8.00 against a target of 7.00, so the
            // deviation is +14.3%.
            decimal randiman = toplamSut / cikan;
            decimal sapma = Yuvarla((randiman - hedefR) / hedefR * 100, 1);
            p["randiman_sapma"] = sapma;
            if (Math.Abs(sapma) > app.SektorAyarOndalik("randiman_sapma_esigi", 8m))
                uyarilar.Add("Randıman " + L(randiman, 2) + " L/kg, hedef " + L(hedefR, 2) + " L/kg (sapma %" + L(sapma, 1) + ")" +
                             (sapma > 0 ? ": aynı sütten beklenenden az ürün çıktı." : "."));
        }

        // Pastörizasyon: ürün "çiğ sütten" işaretli değilse koşul sağlanmalı.
        // İşaretliyken partide pastörizasyon girildiyse uyarı verilir.
        bool cigSutten = !urun["cig_sutten"].Bos();
        bool haccpUygun = true;
        if (!cigSutten)
        {
            decimal minS = app.SektorAyarOndalik("past_min_sicaklik", 72m);
            long minSn = app.SektorAyarTam("past_min_sure", 15);
            if (p["pastorize"].Bos())
            {
                haccpUygun = false;
                uyarilar.Add("Ürün pastörize sütten yapılmalı; partide pastörizasyon işaretlenmedi.");
            }
            else if (p.Ondalik("past_sicaklik") < minS || p.Tam("past_sure_sn") < minSn)
            {
                haccpUygun = false;
                uyarilar.Add("Pastörizasyon " + L(p.Ondalik("past_sicaklik"), 1) + " °C / " + p.Tam("past_sure_sn").ToString(Inv) +
                             " sn; en az " + L(minS, 1) + " °C / " + minSn.ToString(Inv) + " sn olmalı.");
            }
        }
        else if (!p["pastorize"].Bos())
            uyarilar.Add("Ürün kartı \"çiğ sütten\" işaretli, partide pastörizasyon girildi; ürün kartını kontrol edin.");

        p["haccp_uygun"] = haccpUygun ? 1L : 0L;

        // Uygunsuz parti yalnız kalite yetkilisi tarafından, gerekçe yazılarak açılabilir.
        // HACCP koşulu sağlanmayan parti uygunsuza düşer.
        string durum = p.Metin("durum"); if (durum is not { Length: > 0 }) durum = "uretimde";
        bool kaliteci = Yetkili(app, "kalite");
        string gerekce = p.Metin("serbest_birakma").Trim();
        // Reopening a batch that was nonconforming is blocked unless the user has quality
        // authority and has written a reason. Staying "uygunsuz" or moving to "imha" is always
        // allowed.
        if (eski is not null && eski.Metin("durum") == "uygunsuz" &&
            !(durum is "uygunsuz" or "imha") && (!kaliteci || gerekce.Length == 0))
            throw new Hata("Uygunsuz parti yalnız kalite sorumlusu ya da yönetici tarafından, serbest bırakma gerekçesi yazılarak açılabilir.");
        // A HACCP failure forces the status to "uygunsuz" unless a quality officer enters a
        // reason. The status is also left alone when it is already "uygunsuz" or "imha".
        if (!haccpUygun && !(gerekce.Length > 0 && kaliteci) && !(durum is "uygunsuz" or "imha"))
            durum = "uygunsuz";

        // Çıkan yaş kg girilmiş üretimdeki parti, ürünün en az olgunlaşma günü varsa
        // "olgunlasiyor", yoksa "hazir" olur.
        int minGun = MinGun(urun);
        // Only a batch still "uretimde" moves forward automatically. Any status set by hand, or
        // forced earlier, is kept as it is.
        if (durum == "uretimde" && cikan > 0) durum = minGun > 0 ? "olgunlasiyor" : "hazir";
        p["durum"] = durum;

        // Olgunlaşma penceresi: başlangıç yoksa çıkan yaş günüyle başlatılır; min/planlanan bitiş
        // minimum süreden ve ürünün hedef süresinden hesaplanır; salamurada sonraki kontrol.
        var olBas = p.MetinVeyaNull("olgunlasma_bas");
        // A ripening start date is set only once wet output has been entered. Otherwise, with no
        // explicit start, all ripening dates stay null.
        if (string.IsNullOrEmpty(olBas) && cikan > 0) olBas = gun;
        if (string.IsNullOrEmpty(olBas)) olBas = null;
        p["olgunlasma_bas"] = olBas;
        p["min_bitis"] = olBas != null ? TarihEkle(olBas, minGun) : null;
        // The planned end is never earlier than the minimum end, because the larger of the minimum
        // and target days is used.
        p["planlanan_bitis"] = olBas != null ? TarihEkle(olBas, Math.Max(minGun, (int)urun.Tam("hedef_olgunlasma_gun"))) : null;
        p["salamura_sonraki"] = !p["salamura_kontrol"].Bos() ? TarihEkle(p["salamura_kontrol"], (int)app.SektorAyarTam("salamura_kontrol_gun", 7)) : null;

        // Salamura tuzu aralık dışındaysa bilgi uyarısı (kayıt reddedilmez, uyarı verilir).
        if (!p["salamura_tuz"].NullVeyaBos())
        {
            decimal tzMin = app.SektorAyarOndalik("salamura_tuz_min", 10m), tzMax = app.SektorAyarOndalik("salamura_tuz_max", 14m);
            if (p.Ondalik("salamura_tuz") < tzMin || p.Ondalik("salamura_tuz") > tzMax)
                uyarilar.Add("Salamura tuzu %" + L(p["salamura_tuz"], 1) + "; işletme aralığı %" + L(tzMin, 1) + "–" + L(tzMax, 1) + ".");
        }

        p["uyarilar"] = uyarilar.Count > 0 ? string.Join("\n", uyarilar) : null;
        return p;
    }

    /// <summary>Parti kaydından önce çalışır. Düzenlemede eski kaynak lotlar belleğe alınır.
    /// Paketlenen kg ve adet eski kayıttan korunur. Paketlenmiş bir parti geri açılmaz.
    /// Ardından parti hesaplanır.</summary>
    public static Kayit PartiOnce(Kayit p, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        if (eski is not null)
            Bellek("parti:" + eski.Id.ToString(Inv), PartiKaynaklari(app, eski.Id));
        kalemler ??= eski is null ? new List<Kayit>()
            : app.Db.Satirlar("SELECT * FROM `uretim_tuketim` WHERE `uretim_partisi_id` = ?", eski.Id);
        // Packaged quantities come only from the old record, never from form input.
        // PartiPaketYenile derives them from the finished-goods lots.
        p["paketlenen_kg"] = eski?["paketlenen_kg"] ?? 0;
        p["paketlenen_adet"] = eski?["paketlenen_adet"] ?? 0;
        // A packaged batch whose status was set back to an earlier stage stays "paketlendi" as
        // long as it really has packaged kg.
        if (eski is not null && eski.Metin("durum") == "paketlendi" && p.Metin("durum") is "uretimde" or "olgunlasiyor" or "hazir"
            && eski.Ondalik("paketlenen_kg") > 0)
            p["durum"] = "paketlendi";
        return PartiHesapla(app, p, kalemler, eski);
    }

    /// <summary>Parti kaydedildikten sonra çalışır. Tüketim satırlarına lot birim maliyetleri
    /// yazılır. Eski ve yeni kaynak lotların kalanı yenilenir. Pastörizasyon koşulu sağlanmayan
    /// partiye kalite kaydı açılır.</summary>
    public static void PartiSonra(Kayit p, Kayit? eski, Uygulama app)
    {
        long id = p.Id;

        // Düzenlemede eski kaynak lotlar PartiOnce'ta belleğe alınmıştı.
        // Onların kalanı da yenilenir.
        var k = eski is null ? new Kaynaklar() : Bellek<Kaynaklar>("parti:" + id.ToString(Inv), null);
        // The union of old and new lots is refreshed. Otherwise a lot removed from the batch would
        // keep the consumption it no longer has.
        var sutLotlar = new List<long>(k.Sut);
        var girdiLotlar = new List<long>(k.Girdi);
        foreach (var o in app.Db.Satirlar("SELECT * FROM `uretim_tuketim` WHERE `uretim_partisi_id` = ?", id))
        {
            decimal miktar = o.Ondalik("miktar");
            if (o.Metin("kaynak") == "girdi")
            {
                var lot = Satir(app, "girdi_lot", o["girdi_lot_id"]);
                decimal birim = lot?.Ondalik("birim_fiyat") ?? 0;
                app.Db.Guncelle("uretim_tuketim",
                    new Kayit { ["sut_kabul_id"] = null, ["birim"] = lot?["birim"], ["birim_maliyet"] = birim, ["tutar"] = Yuvarla(miktar * birim, 2) },
                    o.Id);
                girdiLotlar.Add(o.Tam("girdi_lot_id"));
            }
            else
            {
                var lot = Satir(app, "sut_kabul", o["sut_kabul_id"]);
                decimal birim = lot?.Ondalik("ort_birim_fiyat") ?? 0;
                app.Db.Guncelle("uretim_tuketim",
                    new Kayit { ["kaynak"] = "sut", ["girdi_lot_id"] = null, ["birim"] = "L", ["birim_maliyet"] = birim, ["tutar"] = Yuvarla(miktar * birim, 2) },
                    o.Id);
                sutLotlar.Add(o.Tam("sut_kabul_id"));
            }
        }
        // Id 0 marks a row with no lot. Distinct makes sure each lot is recalculated only once.
        foreach (long lotId in sutLotlar.Where(x => x != 0).Distinct()) TankYenile(app, lotId);
        foreach (long lotId in girdiLotlar.Where(x => x != 0).Distinct()) GirdiYenile(app, lotId);

        // Pastörizasyon koşulu sağlanmamış parti otomatik olarak kaliteye düşer (HACCP).
        // Ürün "çiğ sütten" işaretliyse parti HACCP uygun sayıldığından kayıt açılmaz.
        if (p.Tam("haccp_uygun") == 0 && app.Db.DegerTam(
            "SELECT COUNT(*) FROM `kalite_kaydi` WHERE `parti_id` = ? AND `kayit_turu` = 'pastorizasyon'", id) == 0)
            app.Kaydet("kalite_kaydi", new Kayit
            {
                ["kayit_turu"] = "pastorizasyon",
                ["tarih_saat"] = Gun(p["tarih"]) + " 08:00:00",
                ["parti_id"] = id,
                ["olculen_deger"] = p.Ondalik("past_sicaklik"),
                ["birim"] = "°C",
                ["alt_limit"] = app.SektorAyarOndalik("past_min_sicaklik", 72),
                ["aciklama"] = p.Metin("parti_no") + " partisinde pastörizasyon koşulu sağlanmadı (kayıt otomatik açıldı). Parti paketlemeye kapatıldı.",
                ["durum"] = "acik",
            }, null, null, KaydetSecenek.SessizSecenek);
    }

    public static void PartiSilOnce(Kayit p, Uygulama app)
    {
        long id = p.Id;
        // A batch with finished-goods lots cannot be deleted, so traceability is kept.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `mamul_lot` WHERE `parti_id` = ?", id) > 0)
            throw new Hata("Bu partiden mamul lot oluşturuldu; parti silinemez (izlenebilirlik).");
        // Sources are read before the rows are deleted. After deletion the lots are refreshed so
        // their consumption is released.
        var k = PartiKaynaklari(app, id);
        app.Db.Sorgu("DELETE FROM `uretim_tuketim` WHERE `uretim_partisi_id` = ?", id);
        // Quality records are unlinked rather than deleted, so the record itself survives.
        app.Db.Sorgu("UPDATE `kalite_kaydi` SET `parti_id` = NULL WHERE `parti_id` = ?", id);
        foreach (long lotId in k.Sut.Distinct()) TankYenile(app, lotId);
        foreach (long lotId in k.Girdi.Distinct()) GirdiYenile(app, lotId);
    }

    /// <summary>Paketleme hedefi kg: önce fiili üretim tartımı (son_tartim_kg),
    /// tartım yoksa çıkan yaş kg.</summary>
    public static decimal PartiKg(Kayit parti) => parti.Ondalik("son_tartim_kg") > 0 ? parti.Ondalik("son_tartim_kg") : parti.Ondalik("cikan_yas_kg");

    /// <summary>Partinin paketlenmiş miktarı, mamul lotlardan türetilir (izlenebilirlikte tek kaynak);
    /// hedefe ulaşılınca durum otomatik "paketlendi" olur.</summary>
    public static void PartiPaketYenile(Uygulama app, long partiId)
    {
        var p = Satir(app, "uretim_partisi", partiId);
        if (p is null) return;
        decimal kg = app.Db.DegerOndalik("SELECT COALESCE(SUM(`net_kg`),0) FROM `mamul_lot` WHERE `parti_id` = ?", partiId);
        long adet = app.Db.DegerTam("SELECT COALESCE(SUM(`adet`),0) FROM `mamul_lot` WHERE `parti_id` = ?", partiId);
        var durum = p.Metin("durum");
        // A 2% tolerance is applied. Example: with a target of 100 kg, 98 kg packaged counts as
        // complete. Falling back below that threshold returns the batch to "hazir".
        if (durum is "olgunlasiyor" or "hazir" && kg > 0 && kg >= PartiKg(p) * 0.98m)
            durum = "paketlendi";
        else if (durum == "paketlendi" && kg < PartiKg(p) * 0.98m)
            durum = "hazir";
        app.Db.Guncelle("uretim_partisi",
            new Kayit { ["paketlenen_kg"] = Yuvarla(kg, 2), ["paketlenen_adet"] = adet, ["durum"] = durum }, partiId);
    }

    /// <summary>Olgunlaşma ilerleme değerlendirmesi: (oran, renk anahtarı, kullanılan hedef gün).</summary>
    public static (double Oran, string Renk, int Hedef) Ilerleme(int gecen, int min, int hedef)
    {
        // The target is at least the minimum and at least 1, so the division is safe.
        hedef = Math.Max(Math.Max(hedef, min), 1);
        // The percentage is clamped to 3–100, so a freshly started batch still shows a visible
        // sliver.
        int yuzde = (int)Math.Min(100, Math.Max(3, Math.Round(gecen / (double)hedef * 100, MidpointRounding.AwayFromZero)));
        string renk = gecen < min ? "gri" : (gecen < hedef ? "sari" : "yesil");
        return (yuzde / 100d, renk, hedef);
    }

    /// <summary>Mamul lot numarası: ürün kodu + parti no + üretim tarihi (ggaa).
    /// Aynı numara zaten varsa sonuna sıra eklenir.</summary>
    public static string MamulLotNo(Uygulama app, Kayit urun, Kayit parti, string? pt)
    {
        DateTime tarih = pt.Tarih() ?? Saat.Bugun;
        string temel = urun.Metin("kod") + "-" + parti.Metin("parti_no") + "-" + tarih.ToString("ddMM", Inv);
        string no = temel;
        int sira = 1;
        // Suffixes start at /2. Example: if "K-12-0503" exists, the next number is "K-12-0503/2".
        while (app.Db.DegerTam("SELECT COUNT(*) FROM `mamul_lot` WHERE `lot_no` = ?", no) > 0)
        { sira++; no = temel + "/" + sira.ToString(Inv); }
        return no;
    }

    /// <summary>Mamul lottan çıkan miktarı verir. Satış, numune ve imha belgeleri çıkış sayılır.
    /// "Stoka geri" kararıyla iade edilenler geri eklenir.</summary>
    public static (long Adet, decimal Kg) MamulHareket(Uygulama app, long lotId)
    {
        decimal adet = 0, kg = 0;
        foreach (var o in app.Db.Satirlar(
            "SELECT s.`belge_turu`, k.`iade_karari`, COALESCE(SUM(k.`adet`),0) AS a, COALESCE(SUM(k.`kg`),0) AS kg " +
            "FROM `sevkiyat_kalem` k JOIN `sevkiyat` s ON s.`id` = k.`sevkiyat_id` WHERE k.`mamul_lot_id` = ? " +
            "GROUP BY s.`belge_turu`, k.`iade_karari`", lotId))
        {
            // Returns that were not sent back to stock, and other document types, do not affect
            // the outgoing total.
            if (o.Metin("belge_turu") is "satis" or "numune" or "imha")
            { adet += o.Ondalik("a"); kg += o.Ondalik("kg"); }
            else if (o.Metin("belge_turu") == "iade" && o.Metin("iade_karari") == "stoka_geri")
            { adet -= o.Ondalik("a"); kg -= o.Ondalik("kg"); }
        }
        return ((long)Yuvarla(adet, 0), Yuvarla(kg, 2));
    }

    /// <summary>Yeni mamul lot formu için öneriler getirir. Adet ve net kg, partinin paketlenmemiş
    /// kg'sinden hesaplanır. Fiyat ve KDV ürün kartından gelir. Depo, ilk aktif soğuk depodur.</summary>
    public static Kayit MamulFormOnce(Kayit k, Uygulama app, long? id)
    {
        if (id is null && !k["parti_id"].Bos() && Satir(app, "uretim_partisi", k["parti_id"]) is { } parti)
        {
            var lotUrun = Satir(app, "urun", parti["urun_id"]);
            // The remaining kg is never negative, even when packaging has gone past the target.
            decimal kg = Math.Max(0, PartiKg(parti) - parti.Ondalik("paketlenen_kg"));
            if (lotUrun is not null && lotUrun.Ondalik("paket_kg") > 0)
            {
                // Only whole packages are suggested. Example: 10.5 kg with 0.5 kg packages gives
                // 21 pieces and a net of 10.50 kg. Values the user has already filled in are kept.
                k["adet"] ??= (long)Math.Floor(kg / lotUrun.Ondalik("paket_kg"));
                k["net_kg"] ??= Yuvarla(Cevir.Tam(k["adet"]) * lotUrun.Ondalik("paket_kg"), 2);
                k["liste_fiyati"] ??= lotUrun["liste_fiyati"];
                k["kdv_orani"] ??= lotUrun["kdv_orani"];
            }
            // Depo önerisi: ilk aktif soğuk depo.
            k["depo_oda_id"] ??= app.Db.Deger(
                "SELECT `id` FROM `depo_oda` WHERE `tur` = 'soguk_depo' AND `aktif` = 1 ORDER BY `id` LIMIT 1");
        }
        return k;
    }
}
