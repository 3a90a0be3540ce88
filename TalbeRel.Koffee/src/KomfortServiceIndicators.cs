/*
 * Drives a part's indicator lamps from its service state. The constructor looks up the part's
 * optional emergency-support module and binds three semicolon-separated transform lists to roles
 * 0, 1 and 2 (green, amber, red), collecting every material of their renderers. SetEnabled
 * recomputes each lamp's emissive and base color, but returns early when its inputs match the last
 * call unless forced. Dispose destroys the collected materials, so no SetEnabled call should
 * follow it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TalbeRel.Koffee {
/// Integrated service lighting. A green bank shows nominal service, an amber
/// bank shows overload or a worn-out service, and a red bank shows exhausted
/// emergency nuclear fuel. Renderer materials are instanced per part and are
/// destroyed on disposal.
internal sealed class KomfortServiceIndicators : IDisposable {
 /// <summary>
 /// One entry per material, holding its original _Color so a dimmed lamp can be restored, and its
 /// role index.
 /// </summary>
 private readonly List<(Material Material, Color BaseColor, int Role)> lights = new List<(Material, Color, int)>();
 /// <summary>
 /// Null until the first SetEnabled, so the first call never matches the cached state and always
 /// paints the lamps.
 /// </summary>
 private bool? enabled;
 private bool overloaded, wornOut, fuelEmpty;
 private readonly ModuleEmergencySupport emergency;
 internal KomfortServiceIndicators(Part part, string greenNames, string orangeNames, string darkNames) {
  // Without ModuleEmergencySupport this stays null, which SetEnabled reads as fuel not exhausted.
  emergency = part.Modules.OfType<ModuleEmergencySupport>().FirstOrDefault();
  // The shared set makes a renderer found under several lists keep the first role bound, so green
  // wins over amber and amber over red.
  var bound = new HashSet<Renderer>();
  Bind(part, greenNames, 0, bound);
  Bind(part, orangeNames, 1, bound);
  Bind(part, darkNames, 2, bound);
 }
 private void Bind(Part part, string names, int role, HashSet<Renderer> bound) {
  // Empty entries from doubled or trailing semicolons are dropped, and names that match no
  // transform are skipped.
  foreach (string configured in names.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries)) {
   var transform = part.FindModelTransform(configured.Trim());
   if (transform == null) continue;
   foreach (var renderer in transform.GetComponentsInChildren<Renderer>(true)) {
    if (!bound.Add(renderer)) continue;
    foreach (var material in renderer.materials) {
     // A material lacking the emissive color is switched to the stock emissive shader; if that
     // shader is not found, the material gets no lamp.
     if (!material.HasProperty("_EmissiveColor")) {
      var shader = Shader.Find("KSP/Emissive/Specular");
      if (shader == null) continue;
      material.shader = shader;
     }
     // Read after any shader swap, so the base color comes from the material as it will be
     // painted.
     Color color = material.HasProperty("_Color") ? material.GetColor("_Color") : Color.white;
     material.SetTexture("_Emissive", Texture2D.whiteTexture);
     lights.Add((material, color, role));
    }
   }
  }
 }
 internal void SetEnabled(bool value, bool overCapacity, bool force = false, bool exhausted = false) {
  bool fuelLost = emergency?.NuclearFuelExhausted ?? false;
  // The fuel state comes from the module on every call, so a change in it alone repaints the
  // lamps.
  if (!force && enabled == value && overloaded == overCapacity && wornOut == exhausted && fuelEmpty == fuelLost) return;
  foreach (var light in lights) {
   if (light.Material == null) continue;
   // Red signals exhausted emergency fuel; unlit lamps are dimmed to a small
   // fraction of their base color.
   bool on = light.Role == 2 ? fuelLost : value && ((light.Role == 0 && !exhausted && !fuelLost) || (light.Role == 1 && (overCapacity || exhausted)));
   // Example: value true, overCapacity true, exhausted false, fuel present: green is lit, amber is
   // lit, red is black.
   light.Material.SetColor("_EmissiveColor",
    on ? (light.Role == 2 ? new Color(1, 0, 0, 1) : light.Role == 1 ? new Color(1, 0.35f, 0.02f, 1) : new Color(0.15f, 1, 0.05f, 1)) : Color.black);
   // Dimming keeps alpha; a base of (0.5, 0.5, 0.5, 1) becomes (0.02, 0.02, 0.02, 1).
   if (light.Material.HasProperty("_Color"))
    light.Material.SetColor("_Color",
     on ? light.BaseColor : new Color(light.BaseColor.r * 0.04f, light.BaseColor.g * 0.04f, light.BaseColor.b * 0.04f, light.BaseColor.a));
  }
  enabled = value; overloaded = overCapacity; wornOut = exhausted; fuelEmpty = fuelLost;
 }
 public void Dispose() {
  foreach (var light in lights) if (light.Material != null) UnityEngine.Object.Destroy(light.Material);
  lights.Clear();
 }
}
} // namespace TalbeRel.Koffee
