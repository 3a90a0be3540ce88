/*
 * Talks to an optional Lonapse assembly through reflection. Find scans the loaded assemblies for
 * Lonapse.LonapseApi with ApiVersion 1 or more and bool-typed Trigger, Cancel and Available
 * members, and caches them. Any mismatch leaves them null without a retry. Trigger invokes the
 * event only when Available reads true and returns whether it was handled; Cancel forwards an
 * event id. Both swallow exceptions.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace TalbeRel.Koffee {
	/// <summary>
	/// Optional bridge to Lonapse's public API, found by reflection at runtime.
	/// </summary>
	static class LonapseBridge {
		static bool searched;
		static MethodInfo trigger, cancel;
		static PropertyInfo available;

		static void Find() {
			if (searched) return;
			// Set before the search, so a failed or throwing search is never repeated.
			searched = true;
			try {
				foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
					if (assembly.GetName().Name != "Lonapse") continue;
					var api = assembly.GetType("Lonapse.LonapseApi", false);
					// A missing type or a version below 1 ends the search for good.
					if (api == null || !(api.GetProperty("ApiVersion")?.GetValue(null, null) is int version) || version < 1) return;
					MethodInfo method = api.GetMethod("Trigger", BindingFlags.Public | BindingFlags.Static, null, new[] {
						typeof(string), typeof(Vessel), typeof(ProtoCrewMember), typeof(IDictionary<string, double>),
						typeof(IDictionary<string, string>) }, null);
					MethodInfo cancelMethod = api.GetMethod("Cancel", BindingFlags.Public | BindingFlags.Static, null,
						new[] { typeof(string) }, null);
					PropertyInfo readiness = api.GetProperty("Available", BindingFlags.Public | BindingFlags.Static);
					if (method?.ReturnType != typeof(bool) || cancelMethod?.ReturnType != typeof(bool) ||
						readiness?.PropertyType != typeof(bool)) return;
					trigger = method;
					cancel = cancelMethod;
					available = readiness;
					return;
				}
			} catch (Exception) { cancel = null; trigger = null; available = null; }
		}

		internal static bool Trigger(string eventId, Vessel vessel, ProtoCrewMember kerbal) {
			Find();
			bool ready = false, handled = false;
			try {
				object value = available?.GetValue(null, null);
				if (value is bool) ready = (bool)value;
				if (ready) {
					// Both dictionary parameters are passed as null.
					value = trigger?.Invoke(null, new object[] { eventId, vessel, kerbal, null, null });
					if (value is bool) handled = (bool)value;
				}
				return handled;
			} catch (Exception) { return false; }
		}

		internal static void Cancel(string eventId) {
			Find();
			try { cancel?.Invoke(null, new object[] { eventId }); } catch (Exception) { }
		}
	}
}
