// Stand-in for the host framework (CY.Belge): page size of a document.
namespace CY.Belge;

/// <summary>Page size: A4 (the default) or Ozel, a narrow 80 mm receipt roll.</summary>
public enum SayfaBoyutu
{
    A4,
    Ozel
}
