/*
 * Declares the data shapes used by the analysis side of Ml. These are a HakedisHesap
 * deconstructor, records for a backward trace from a Parti to tanks, input lots and quality
 * records, a forward trace keyed by long ids, and two mutable accumulators, MusteriIz and Denge.
 */
using System;
using System.Collections.Generic;
using CY.Veri;
using static CY.Veri.Sorgu;

namespace MandiraLot;

public static partial class Ml
{
    // === Üretici hakediş ===
    public sealed partial record HakedisHesap
    {
        /// <summary>
        /// Unpacks all 13 values in this fixed order, so any tuple or positional pattern written
        /// against it depends on the order. Reordering or adding out parameters shifts every
        /// caller. OrtYag and OrtProtein are nullable and may come out empty.
        /// </summary>
        public void Deconstruct(out Kayit Uretici, out long TeslimGun,
            out decimal Litre, out decimal? OrtYag, out decimal? OrtProtein,
            out decimal BrutTutar, out decimal PrimCeza,
            out decimal NakliyeKesintisi, out decimal Stopaj, out decimal Bagkur, out decimal Mahsup,
            out decimal DevredenBorc, out decimal Net)
        {
            Uretici = this.Uretici; TeslimGun = this.TeslimGun;
            Litre = this.Litre; OrtYag = this.OrtYag; OrtProtein = this.OrtProtein;
            BrutTutar = this.BrutTutar; PrimCeza = this.PrimCeza;
            NakliyeKesintisi = this.NakliyeKesintisi; Stopaj = this.Stopaj; Bagkur = this.Bagkur; Mahsup = this.Mahsup;
            DevredenBorc = this.DevredenBorc; Net = this.Net;
        }
    }

    // === Parti geriye izlenebilirlik ===
    public sealed record SutIz(Kayit Tank, decimal Miktar, List<Kayit> Kalemler);
    public sealed record GirdiIz(Kayit Lot, decimal Miktar);
    public sealed record GeriIz(Kayit Parti, Kayit Urun, List<SutIz> Sut, List<GirdiIz> Girdi, List<Kayit> Kalite);

    // === İLERİYE İZLEME: lot → giden ürün → sevk → müşteri ===
    public sealed record IleriIz(Dictionary<long, Kayit> Mamul, List<Kayit> Sevk, Dictionary<long, MusteriIz> Musteriler);

    /// <summary>
    /// Accumulates totals for one customer: Son, Adet and Kg are settable for repeated updates.
    /// Lotlar cannot be replaced but is a mutable list that starts empty.
    /// </summary>
    public sealed class MusteriIz
    {
        public Kayit Musteri { get; init; }
        public string Son { get; set; } = "";
        public long Adet { get; set; }
        public decimal Kg { get; set; }
        public List<string> Lotlar { get; } = new();
    }

    // === Denge/kayıp yardımcıları ===
    public sealed class Denge
    {
        public decimal Kabul { get; set; }
        public decimal Islenen { get; set; }
        public decimal Cig { get; set; }
        public decimal Imha { get; set; }
        public decimal Kalan { get; set; }
        public decimal Kayip { get; set; }
        public decimal RetKalem { get; set; }
        public decimal Fark { get; set; }
        public decimal KayipYuzde { get; set; }
        /// <summary>
        /// Keys are compared ordinally, so keys that differ only in case are separate days.
        /// </summary>
        public Dictionary<string, Denge> Gunler { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Adds each argument to its matching total, with ret going to RetKalem. Fark, KayipYuzde
        /// and Gunler are left untouched.
        /// </summary>
        public void Ekle(decimal kabul, decimal islenen, decimal cig,
            decimal imha, decimal kalan, decimal kayip, decimal ret)
        { Kabul += kabul; Islenen += islenen; Cig += cig; Imha += imha; Kalan += kalan; Kayip += kayip; RetKalem += ret; }
    }
}
