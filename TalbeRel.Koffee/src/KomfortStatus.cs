/*
 * Holds an availability state together with an optional 0..1 value and the UT at which that value
 * was observed.
 */
namespace TalbeRel.Koffee {
/// Typed scalar availability consumed by cooperating systems.
internal readonly struct KomfortStatus {
 internal readonly KomfortAvailability Availability;
 internal readonly double? Value, ObservedUT;
 internal KomfortStatus(KomfortAvailability availability, double? value = null, double? observedUT = null) {
  Availability = availability;
  // Example: a Current value of 1.2 becomes null, which also drops ObservedUT.
  Value = (availability == KomfortAvailability.Current || availability == KomfortAvailability.LastKnown) && value.HasValue && ExperimentContainerState.Finite(value.Value) && value.Value >= 0 && value.Value <= 1 ? value : null;
  ObservedUT = Value.HasValue ? observedUT : null;
 }
}
} // namespace TalbeRel.Koffee
