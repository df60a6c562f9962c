/*
 * Holds shipment types: per-lot pricing results, a wizard session's selected lot ids kept only in
 * memory, and a partial price record with a Tarifesiz flag.
 */
using System.Collections.Generic;
using CY.Veri;
using static CY.Veri.Sorgu;

namespace MandiraLot;

public static partial class Ml
{
    public sealed record SevkHesap(Kayit Lot, Kayit Urun, long Adet, decimal Kg, string Birim, decimal Fiyat,
        decimal KdvOrani, decimal Iskonto, decimal Ara, decimal Net, decimal Kdv);

    // Sevk sihirbazı oturumu (yalnız RAM; DB'ye dokunmaz)
    public sealed class SevkBellek { public List<long> Lot { get; set; } = new(); }

    public sealed partial record Fiyat(decimal Birim, decimal PrimCeza, bool Tarifesiz);
}
