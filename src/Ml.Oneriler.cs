/*
 * Holds data shapes only: two positional records and a class carrying two lists of long values.
 */
using System.Collections.Generic;
using System.Windows;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace MandiraLot;

public static partial class Ml
{
    /// <summary>
    /// Record equality compares the dictionary references, not their entries, and the dictionaries
    /// stay mutable.
    /// </summary>
    public sealed record TankOneri(Dictionary<long, Kayit> Tanklar, Dictionary<long, decimal> Oneri);

    public sealed record GirdiOneri(string Alan, string Tur, string Birim, string Ad, decimal Miktar, List<Kayit> Lotlar, long? Secili);

    public sealed class Kaynaklar
    {
        /// <summary>
        /// Get-only, so callers fill these lists in place.
        /// </summary>
        public List<long> Sut { get; } = new();
        public List<long> Girdi { get; } = new();
    }
}
