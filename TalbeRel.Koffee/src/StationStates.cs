/*
 * Small station state enums: deadly supply notices from shortage through first death, Komfort data
 * availability, laboratory state, lab capability and power provider kind.
 */
namespace TalbeRel.Koffee
{
    internal enum DeadlyNotice { None, Shortage, Critical, FirstDeath }
    internal enum KomfortAvailability { NoData, Disabled, NotApplicable, Current, LastKnown }
    internal enum LabState { Inactive, NoScientists, NoData, Ready, Investigating }
    internal enum StationLabCapability { StationBasic, BiGEn, MaPhyTec, Astronomy }
    internal enum StationPowerProviderKind { Stock, Brp }
}
