/*
 * Lists the fields MamulOnce restores from the stored row when a lot is edited.
 */
namespace MandiraLot
{
    public static partial class Ml
    {
        private static readonly string[] MamulSabit = { "parti_id", "urun_id", "lot_no", "uretim_tarihi", "paketleme_tarihi", "skt", "satis_birimi", "kg_maliyet" };
    }
}
