using CY.Veri;
using static CY.Veri.Sorgu;

namespace MandiraLot;

public static partial class Ml
{
}
