/*
 * Tracks and persists a module's remaining service life. RemainingFor reads it from the module or
 * from a saved node and clamps it. Capture wraps that value with a writer that goes to a supplied
 * callback, else to the node, else to the module field. Callers use NextBoundary to find when life
 * runs out and Spend to consume it, each accepted spend writing back.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace TalbeRel.Koffee {
/// Remaining service life of a module with a positive finite lifetime, kept
/// within 0..lifetime and written back to the module or to a saved node. A
/// stored value of -1 stands for the full lifetime.
internal sealed class KomfortServiceLife {
 internal double Remaining;
 private readonly Action<double> store;
 private KomfortServiceLife(double remaining, Action<double> store) {
  Remaining = remaining; this.store = store;
 }
 internal static double RemainingFor(ModuleKomfortService module, ConfigNode saved = null) {
  // A lifetime that is not positive, including NaN, or not finite means unlimited life, returned
  // as infinity so Capture yields null.
  if (!(module.lifetimeSeconds > 0) || !ExperimentContainerState.Finite(module.lifetimeSeconds)) return double.PositiveInfinity;
  double raw = module.lifeRemainingSeconds;
  // A present but unparseable saved value means no life left; an absent key keeps the module's
  // field.
  if (saved != null && saved.HasValue("lifeRemainingSeconds") && !double.TryParse(saved.GetValue("lifeRemainingSeconds"), NumberStyles.Float, CultureInfo.InvariantCulture, out raw)) return 0;
  // Checked before the range test, so -1 gives the full lifetime rather than 0.
  if (raw == -1) return module.lifetimeSeconds;
  if (!ExperimentContainerState.Finite(raw) || raw < 0) return 0;
  // Example: lifetime 3600 and stored 5000 give 3600.
  return Math.Min(raw, module.lifetimeSeconds);
 }
 internal static KomfortServiceLife Capture(ModuleKomfortService module, ConfigNode saved = null, Action<double> write = null) {
  double remaining = RemainingFor(module, saved);
  if (double.IsPositiveInfinity(remaining)) return null;
  return new KomfortServiceLife(remaining, value => {
   if (write != null) { write(value); return; }
   if (saved == null) module.lifeRemainingSeconds = value;
   else saved.SetValue("lifeRemainingSeconds", value.ToString("R", CultureInfo.InvariantCulture), true);
  });
 }
 internal double NextBoundary(double ut) {
  double boundary = ut + Remaining;
  // Infinity when nothing remains, or when Remaining is too small to change ut; at ut 1e17, adding
  // 1 rounds back to ut.
  return Remaining > 0 && boundary > ut ? boundary : double.PositiveInfinity;
 }
 /// <summary>
 /// Such a remainder would never yield a boundary, so it is spent at once.
 /// </summary>
 internal void ExpireUnrepresentableRemainder(double ut) { if (Remaining > 0 && ut + Remaining <= ut) Spend(Remaining); }
 internal void Spend(double seconds) {
  // Zero, negative and non-finite spends are ignored, so Remaining only falls and floors at 0.
  if (seconds <= 0 || !ExperimentContainerState.Finite(seconds)) return;
  Remaining = Math.Max(0, Remaining - seconds);
  store(Remaining);
 }
}
} // namespace TalbeRel.Koffee
