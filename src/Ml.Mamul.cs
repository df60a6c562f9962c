/*
 * Hooks that run around saving and deleting mamul_lot records. MamulOnce runs before a save. For
 * an existing lot it locks the identity fields and re-derives stock and status. For a new lot it
 * checks the batch state, packing date, maturation minimum, remaining batch weight and packaging
 * stock, then fills SKT, lot number, prices and cost per kg. MamulSonra and MamulSilSonra refresh
 * the batch and packaging lots after a save or delete, and MamulSilOnce blocks deleting lots that
 * appear in shipment lines. MamulYenile recomputes stock outside a save, and RafOmruYuzde reports
 * remaining shelf life.
 */
using System;
using System.Linq;
using CY.Veri;

namespace MandiraLot
{
    public static partial class Ml
    {
        /// <summary>Mamul lot kaydından önce çağrılır; lot no/SKT hesaplanır.</summary>
        public static Kayit MamulOnce(Kayit m, Kayit? eski, Uygulama app)
        {
            // Edit path: the lot already exists, so only stock, weight checks and status are
            // re-derived.
            if (eski is not null)
            {
                // Restores every MamulSabit field from the stored row, so an edit cannot change
                // the batch, product, lot number, dates, unit or cost; the batch lookup below
                // reads the restored parti_id.
                foreach (string s in MamulSabit) m[s] = eski[s];
                (long sevk, decimal kg) = MamulHareket(app, eski.Id);
                // Remaining count is the new adet minus the count MamulHareket returns; e.g. adet
                // 50 with 30 out gives 20, while lowering adet to 25 gives -5 and throws below.
                long kalanAdet = m.Tam("adet") - sevk;
                m["kalan_adet"] = kalanAdet;
                // Floored at zero and rounded to 2 decimals, so remaining kg never goes negative.
                m["kalan_kg"] = Yuvarla(Math.Max(0m, m.Ondalik("net_kg") - kg), 2);
                // Raising adet always passes this check; only lowering it under the count already
                // out fails.
                if (kalanAdet < 0)
                    throw new Hata($"Bu lottan {sevk.ToString(Inv)} adet sevk edildi; adet bunun altına düşürülemez.");
                var part = Satir(app, "uretim_partisi", m["parti_id"]);
                // The batch capacity query runs only when net_kg grows, so shrinking or unchanged
                // weight skips it.
                if (part is not null && m.Ondalik("net_kg") > eski.Ondalik("net_kg"))
                {
                    // Sums the weight of the batch's other lots, excluding this one, so its old
                    // weight is not counted against itself.
                    decimal digerleri = app.Db.DegerOndalik("SELECT COALESCE(SUM(`net_kg`),0) FROM `mamul_lot` WHERE `parti_id` = ? AND `id` <> ?",
                        part.Id, eski.Id);
                    // Allows 2% plus 0.01 kg over what is left; e.g. a 100 kg batch with 60 kg in
                    // other lots caps this lot at 40 × 1.02 + 0.01 = 40.81 kg.
                    if (m.Ondalik("net_kg") > (PartiKg(part) - digerleri) * 1.02m + 0.01m)
                        throw new Hata($"Partide paketlenebilecek {L(PartiKg(part) - digerleri, 1)} kg var.");
                }
                // When the incoming record gives no durum, the stored status is used.
                string? durum = m.MetinVeyaNull("durum") ?? eski.Metin("durum");
                // Only satista and tukendi switch automatically with stock; blokeli, karantina and
                // other states stay as they are.
                if (durum == "satista" && kalanAdet <= 0) m["durum"] = "tukendi";
                else if (durum == "tukendi" && kalanAdet > 0) m["durum"] = "satista";
                return m;
            }
            // New-lot path: the batch and its product must both exist, and either one missing
            // gives the same message.
            Kayit parti = Satir(app, "uretim_partisi", m["parti_id"]) ?? throw new Hata("Paketlenecek üretim partisini seçin.");
            Kayit urun = Satir(app, "urun", parti["urun_id"]) ?? throw new Hata("Paketlenecek üretim partisini seçin.");
            // Batches in uygunsuz, imha or uretimde cannot be packed; only the uygunsuz message
            // adds the quality-release hint.
            if (parti.Metin("durum") is "uygunsuz" or "imha" or "uretimde")
                throw new Hata($"{parti.Metin("parti_no")} partisi \"{parti.Metin("durum") switch { "uygunsuz" => "uygunsuz", "imha" => "imha", _ => "üretimde" }}\" durumunda; paketlenemez." +
                    (parti.Metin("durum") == "uygunsuz" ? " Kalite sorumlusu serbest bırakmalıdır." : ""));
            // An empty packing date defaults to today.
            string tarih = Gun(m.Metin("paketleme_tarihi") is { Length: > 0 } pakTarih ? pakTarih : Bugun());
            // Compared as ordinal strings against Bugun(), so a packing date later than today is
            // rejected.
            if (string.CompareOrdinal(tarih, Bugun()) > 0) throw new Hata("Paketleme tarihi ileri bir tarih olamaz.");
            // asgari olgunlaşma süresi (Peynir Tebliği)
            if (!parti["min_bitis"].Bos() && string.CompareOrdinal(tarih, parti.Metin("min_bitis")) < 0)
            {
                // Days still left until min_bitis, used only in the messages.
                int gun = GunFark(tarih, parti["min_bitis"]);
                // Products flagged cig_sutten are hard-blocked before min_bitis, with no
                // administrator override.
                if (!urun["cig_sutten"].Bos())
                    throw new Hata($"Çiğ sütten üretilen peynir en az {CigSutGun} gün olgunlaştırılmadan paketlenemez ve sevk edilemez (TGK Peynir Tebliği). " +
                        $"{parti.Metin("parti_no")} için {gun} gün kaldı ({Tr.TarihBicim(parti["min_bitis"])}). Bu kilit hiçbir yetkiyle aşılamaz.");
                // For other products, early packing passes only for an administrator who gives a
                // non-blank kilit_gerekcesi after trimming.
                if (!app.Kimlik.Yonetici || m.Metin("kilit_gerekcesi").Trim().Length == 0)
                    throw new Hata($"Minimum olgunlaşma süresi dolmadı ({gun} gün kaldı, {Tr.TarihBicim(parti["min_bitis"])}). Erken paketlemeyi yalnız yönetici, gerekçe yazarak yapabilir.");
            }
            m["paketleme_tarihi"] = tarih;
            m["urun_id"] = urun.Id;
            m["uretim_tarihi"] = parti["tarih"];
            // A missing or non-positive net_kg is derived from adet × paket_kg; e.g. 40 packs of
            // 0.5 kg give 20.00 kg.
            if (m.Ondalik("net_kg") <= 0) m["net_kg"] = Yuvarla(m.Tam("adet") * urun.Ondalik("paket_kg"), 2);
            // Sums every saved lot of the batch; the lot being created is not yet among them.
            decimal pakKg = app.Db.DegerOndalik("SELECT COALESCE(SUM(`net_kg`),0) FROM `mamul_lot` WHERE `parti_id` = ?", parti.Id);
            decimal kalan = PartiKg(parti) - pakKg;
            // Uses the same 2% plus 0.01 kg tolerance as the edit path.
            if (m.Ondalik("net_kg") > kalan * 1.02m + 0.01m)
                throw new Hata($"{parti.Metin("parti_no")} partisinde paketlenebilecek {L(Math.Max(0m, kalan), 1)} kg kaldı; {L(m["net_kg"], 1)} kg istendi.");
            if (!m["ambalaj_lot_id"].Bos())
            {
                Kayit? ambalaj = Satir(app, "girdi_lot", m["ambalaj_lot_id"]);
                // Needs one packaging unit per piece; a packaging id with no matching row raises
                // no error.
                if (ambalaj is not null && ambalaj.Ondalik("kalan_miktar") < m.Tam("adet"))
                    throw new Hata($"Ambalaj lotunda ({ambalaj.Metin("girdi_adi")}) {Tr.SayiKisa(ambalaj.Ondalik("kalan_miktar"), 0)} adet kaldı.");
            }
            // SKT is the packing date plus the product's raf_omru_gun days.
            m["skt"] = TarihEkle(tarih, (int)urun.Tam("raf_omru_gun"));
            m["lot_no"] = MamulLotNo(app, urun, parti, tarih);
            // A new lot starts with all of its count and weight remaining.
            m["kalan_adet"] = m.Tam("adet");
            m["kalan_kg"] = m.Ondalik("net_kg");
            m["satis_birimi"] = urun.Metin("satis_birimi") is { Length: > 0 } birim ? birim : "kg";
            // List price falls back to the product when it is null or non-positive, but VAT only
            // when it is null, so an explicit 0 VAT is kept.
            if (m["liste_fiyati"] is null || m.Ondalik("liste_fiyati") <= 0) m["liste_fiyati"] = urun.Ondalik("liste_fiyati");
            if (m["kdv_orani"] is null) m["kdv_orani"] = urun.Ondalik("kdv_orani");
            decimal partiKg = PartiKg(parti);
            // Batch cost is milk plus inputs plus overhead minus by-product income; dividing by
            // batch kg gives cost per kg, or 0 when batch kg is 0.
            decimal toplamMaliyet = parti.Ondalik("sut_maliyeti") + parti.Ondalik("girdi_maliyeti") + parti.Ondalik("genel_gider") - parti.Ondalik("yan_urun_geliri");
            decimal temel = partiKg > 0 ? toplamMaliyet / partiKg : 0m;
            if (!m["ambalaj_lot_id"].Bos() && m.Ondalik("net_kg") > 0)
            {
                Kayit? ambalaj = Satir(app, "girdi_lot", m["ambalaj_lot_id"]);
                // Adds packaging cost spread over the weight; e.g. unit price 2, 40 packs and 20
                // kg add 4.00 per kg. The net_kg > 0 guard above prevents division by zero.
                temel += (ambalaj?.Ondalik("birim_fiyat") ?? 0m) * m.Tam("adet") / m.Ondalik("net_kg");
            }
            m["kg_maliyet"] = Yuvarla(temel, 2);
            // At creation only satista, blokeli or karantina may be chosen; any other value
            // becomes satista.
            if (!(m.Metin("durum") is "satista" or "blokeli" or "karantina")) m["durum"] = "satista";
            m["etiket_basildi"] = 0L;
            return m;
        }

        /// <summary>Kayıttan sonra: partiyi ve ambalaj lotunu yeniler.</summary>
        public static void MamulSonra(Kayit m, Kayit? eski, Uygulama app)
        {
            PartiPaketYenile(app, m.Tam("parti_id"));
            // Refreshes both the new and the previous packaging lot, so changing ambalaj_lot_id
            // updates both; zeros are dropped and a repeated id is refreshed once.
            foreach (long g in new[] { m.Tam("ambalaj_lot_id"), eski?.Tam("ambalaj_lot_id") ?? 0 }.Where(g => g != 0).Distinct())
                GirdiYenile(app, g);
        }

        public static void MamulSilOnce(Kayit m, Uygulama app)
        {
            // A lot referenced by any sevkiyat_kalem row cannot be deleted.
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `sevkiyat_kalem` WHERE `mamul_lot_id` = ?", m.Id) > 0)
                throw new Hata("Bu lot sevk edildi; silinemez (izlenebilirlik). Durumunu değiştirin.");
            // Clears the link from quality records before the delete so they are kept.
            app.Db.Sorgu("UPDATE `kalite_kaydi` SET `mamul_lot_id` = NULL WHERE `mamul_lot_id` = ?", m.Id);
        }

        public static void MamulSilSonra(Kayit m, Uygulama app)
        {
            PartiPaketYenile(app, m.Tam("parti_id"));
            if (!m["ambalaj_lot_id"].Bos()) GirdiYenile(app, m.Tam("ambalaj_lot_id"));
        }

        /// <summary>Stok düzeltmeleri: kalan_adet/kalan_kg ve durumu sevkten türet.</summary>
        public static void MamulYenile(Uygulama app, long id)
        {
            Kayit? m = Satir(app, "mamul_lot", id);
            // A missing lot is ignored without error.
            if (m is null) return;
            (long sevk, decimal kg) = MamulHareket(app, id);
            long kalanAdet = m.Tam("adet") - sevk;
            string durum = m.Metin("durum");
            if (durum == "satista" && kalanAdet <= 0) durum = "tukendi";
            else if (durum == "tukendi" && kalanAdet > 0) durum = "satista";
            // Writes only the three stock fields, using the same status rule as the edit path of
            // MamulOnce.
            app.Db.Guncelle("mamul_lot", new Kayit { ["kalan_adet"] = kalanAdet, ["kalan_kg"] = Yuvarla(Math.Max(0m, m.Ondalik("net_kg") - kg), 2), ["durum"] = durum }, id);
        }

        /// <summary>SKT'ye kalan raf ömrünün % kaçı.</summary>
        public static decimal? RafOmruYuzde(Uygulama app, Kayit lot, string? tarih = null)
        {
            // Returns null when the product is missing, raf_omru_gun is not positive, or skt is
            // empty.
            long omur = Satir(app, "urun", lot["urun_id"])?.Tam("raf_omru_gun") ?? 0;
            if (omur <= 0 || lot["skt"].Bos()) return null;
            // Days from tarih (default today) to skt, floored at 0, as a percentage of shelf life;
            // e.g. 15 days left of 60 gives 25.0.
            return Yuvarla(Math.Max(0m, GunFark(tarih ?? Bugun(), lot["skt"])) / omur * 100, 1);
        }
    }
}
