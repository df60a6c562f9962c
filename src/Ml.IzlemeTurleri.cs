using System;
using System.Collections.Generic;

namespace MandiraLot
{
    public static partial class Ml
    {
        /// <summary>Lot izleme tür kodları ↔ kategori adı.</summary>
        public static readonly Dictionary<string, string> IzleTurleri = new(StringComparer.Ordinal)
        {
            ["mamul"] = "Mamul lot", ["parti"] = "Üretim partisi", ["tank"] = "Tank lotu",
            ["girdi"] = "Girdi lotu", ["uretici"] = "Üretici", ["musteri"] = "Müşteri",
        };
    }
}
