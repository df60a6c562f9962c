/*
 * Shared constants and small types of the Ml partial class. They include label and short-code maps
 * for species and collection points, account movement types with their side and direction, recipe
 * fields, lot status labels, settlement field names, a null-or-empty helper and two records.
 */
using System;
using System.Collections.Generic;
using CY.Veri;

namespace MandiraLot
{
    public static partial class Ml
    {
        /// <summary>
        /// Invariant culture used for number text such as the shipped count in MamulOnce messages.
        /// </summary>
        public static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>Ortak kaydet seçeneği: sessiz + denetimsiz.</summary>
        public static readonly KaydetSecenek SessizDenetimsiz = new() { Sessiz = true, Denetim = false };

        /// <summary>
        /// Turler and TurKod share the same four keys; the keys use keci without ç, while
        /// KarisimDeseni also matches keçi.
        /// </summary>
        public static readonly Dictionary<string, string> Turler = new(StringComparer.Ordinal) { ["inek"] = "İnek", ["koyun"] = "Koyun", ["keci"] = "Keçi", ["manda"] = "Manda" };
        public static readonly Dictionary<string, string> TurKod = new(StringComparer.Ordinal) { ["inek"] = "IN", ["koyun"] = "KY", ["keci"] = "KC", ["manda"] = "MN" };
        /// <summary>
        /// Noktalar and NoktaKod share the same three keys.
        /// </summary>
        public static readonly Dictionary<string, string> Noktalar = new(StringComparer.Ordinal) { ["kapi"] = "Mandıra kapısı", ["tanker"] = "Tanker güzergâhı", ["koy_tanki"] = "Köy soğutma tankı" };
        public static readonly Dictionary<string, string> NoktaKod = new(StringComparer.Ordinal) { ["kapi"] = "KAP", ["tanker"] = "TNK", ["koy_tanki"] = "KOY" };

        /// <summary>Cari hareket türleri. taraf: musteri | uretici | her; yon: borc | alacak.</summary>
        public static readonly Dictionary<string, CariTur> CariTurler = new(StringComparer.Ordinal)
        {
            ["tahsilat"] = new("Tahsilat", "musteri", "alacak"),
            ["satis"] = new("Satış (irsaliye)", "musteri", "borc"),
            ["iade"] = new("Müşteri iadesi", "musteri", "alacak"),
            ["hakedis_alacak"] = new("Süt parası hakedişi", "uretici", "alacak"),
            ["odeme"] = new("Süt parası ödemesi", "uretici", "borc"),
            ["avans"] = new("Üreticiye avans", "uretici", "borc"),
            ["yem_satisi"] = new("Yem satışı", "uretici", "borc"),
            ["ilac_malzeme"] = new("İlaç / malzeme satışı", "uretici", "borc"),
            ["acilis_borc"] = new("Açılış / düzeltme (borç)", "her", "borc"),
            ["acilis_alacak"] = new("Açılış / düzeltme (alacak)", "her", "alacak"),
        };

        /// <summary>Reçete: (ürün alanı, stok kartı kodu, birim, etiket).</summary>
        public static readonly (string alan, string kod, string birim, string etiket)[] Recete =
        {
            ("recete_maya_ml", "maya", "ml", "Peynir mayası"),
            ("recete_kultur_g", "kultur", "g", "Starter kültür"),
            ("recete_cacl2_g", "kalsiyum_klorur", "g", "Kalsiyum klorür"),
            ("recete_tuz_kg", "tuz", "kg", "Tuz"),
        };

        /// <summary>
        /// Status labels for finished lots; MamulOnce switches only between satista and tukendi
        /// automatically and allows satista, blokeli or karantina when a lot is created.
        /// </summary>
        public static readonly Dictionary<string, string> MamulDurum = new(StringComparer.Ordinal)
        {
            ["satista"] = "Satışta", ["blokeli"] = "Blokeli", ["karantina"] = "Karantina",
            ["geri_cagrildi"] = "Geri çağrıldı", ["tukendi"] = "Tükendi", ["imha"] = "İmha",
        };

        /// <summary>
        /// Settlement field names kept as a fixed private list, like MamulSabit for lots.
        /// </summary>
        private static readonly string[] HakedisSabit = { "uretici_id", "baslangic", "bitis", "litre", "brut_tutar", "nakliye_kesintisi", "stopaj", "bagkur", "mahsup", "devreden_borc" };

        /// <summary>
        /// Delegates entirely to Cevir.NullVeyaBos.
        /// </summary>
        internal static bool DegerYok(object? x) => Cevir.NullVeyaBos(x);

        public sealed record CariTur(string Etiket, string Taraf, string Yon);

        public sealed partial record HakedisHesap(Kayit Uretici, long TeslimGun, decimal Litre, decimal? OrtYag, decimal? OrtProtein, decimal BrutTutar, decimal PrimCeza, decimal NakliyeKesintisi, decimal Stopaj, decimal Bagkur, decimal Mahsup, decimal DevredenBorc, decimal Net);
    }
}
