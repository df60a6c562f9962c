/*
 * Declares two private members of the shared partial class: a fixed list of nine field names, and
 * a case-insensitive regex that lazily allows up to six non-digit characters between species and
 * number, accepting dot or comma decimals.
 */
using System.Text.RegularExpressions;

namespace MandiraLot
{
    public static partial class Ml
    {
        private static readonly string[] KabulHesaplananlar =
        {
            "toplam_litre", "ret_litre", "ort_yag", "ort_protein", "toplam_tutar", "ort_birim_fiyat",
            "kullanilan_litre", "kalan_litre", "kayip_litre",
        };

        /// <summary>"inek 80, koyun 20" biçimindeki karışım metninden tür ve oranı yakalar.</summary>
        private static readonly Regex KarisimDeseni = new(@"(inek|koyun|keçi|keci|manda)\D{0,6}?(\d+(?:[.,]\d+)?)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
