/*
 * Writes throttled per-part heat diagnostics to the Unity log while Enabled is set. Report adds up
 * applied energy and slice time for a part. It emits a full snapshot at most once per second,
 * every 0.2 s when the part is near its temperature limit, or at once when the thermal state
 * string changes. SystemHeatPublished separately limits publish lines to one per second unless the
 * source power crosses zero. Both share one Entry per part in a dictionary capped at 2048 parts;
 * Destroyed logs the pending energy and last snapshot, then drops the entry. Every exception is
 * swallowed, and only the first one is reported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace TalbeRel.Koffee {
	static class KomfortThermalDiagnostics {
		/// <summary>
		/// Checked first by every logging method; while false, nothing is recorded or accumulated.
		/// </summary>
		internal static bool Enabled = false;
		/// <summary>
		/// Set by the first caught exception so that only one warning is logged until Clear resets
		/// it.
		/// </summary>
		static bool failed;
		/// <summary>
		/// Wall-clock seconds from the high-resolution stopwatch, not game UT, so throttling
		/// follows real time; the delegate can be replaced.
		/// </summary>
		internal static Func<double> Clock = () => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
		/// <summary>
		/// Next and NextPublish are the earliest Clock times for the next Report and publish lines.
		/// Energy and Seconds sum the slices since the last Report line. PublishedPower starts as
		/// NaN, which never compares equal to zero.
		/// </summary>
		sealed class Entry { internal double Next, Energy, Seconds, NextPublish; internal double PublishedPower = double.NaN; internal string Last = "", State = ""; }
		static readonly Dictionary<Part, Entry> entries = new Dictionary<Part, Entry>();

		internal static void Clear() { entries.Clear(); failed = false; }
		/// <summary>
		/// Nine significant digits in invariant culture, so values keep their precision and use '.'
		/// as the decimal mark whatever the player's locale.
		/// </summary>
		static string N(double value) => value.ToString("G9", CultureInfo.InvariantCulture);
		/// <summary>
		/// Flattens line breaks so each log record stays on a single line.
		/// </summary>
		static string Text(string value) => value.Replace("\r", " ").Replace("\n", " ");

		internal static void SystemHeatPublished(Part part, double sourcePower, double nativePower, double loopTemperature, int loopId) {
			if (!Enabled) return;
			try {
				Entry entry;
				// An unknown part gets an entry only while fewer than 2048 parts are tracked;
				// beyond that, new parts are silently skipped.
				if (!entries.TryGetValue(part, out entry)) {
					if (entries.Count >= 2048) return;
					entries.Add(part, entry = new Entry());
				}
				double now = Clock();
				// Skips the line while within one second of the last publish and the power stayed
				// on the same side of zero; a drop from 5 kW to 0 kW logs immediately.
				if (now < entry.NextPublish && sourcePower == 0 == (entry.PublishedPower == 0)) return;
				entry.NextPublish = now + 1;
				entry.PublishedPower = sourcePower;
				Debug.Log("[Koffee][ClimateHeat] backend=SystemHeat stage=published part=" + part.persistentId +
					" sampleUT=" + N(Planetarium.GetUniversalTime()) + " sourceKW=" + N(sourcePower) +
					" nativeSystemKW=" + N(nativePower) + " stepSeconds=" + N(TimeWarp.fixedDeltaTime) +
					" loopID=" + loopId + " loopK=" + N(loopTemperature) + " outletTargetK=350 (AddFlux published; loop temperature is latest native snapshot, not cabin temperature)");
			} catch (Exception error) { Failed(error); }
		}

		internal static void Report(Part part, double served, double perKerbal, double seconds, double energy, string state) {
			if (!Enabled) return;
			try {
				Entry entry;
				if (!entries.TryGetValue(part, out entry)) {
					if (entries.Count >= 2048) return;
					entries.Add(part, entry = new Entry());
				}
				// Energy and seconds accumulate on every call, including throttled ones, so the
				// since-log totals cover every slice since the previous line.
				entry.Energy += energy;
				entry.Seconds += seconds;
				double now = Clock();
				// A changed state string forces a line even inside the throttle interval.
				if (now < entry.Next && entry.State == state) return;
				entry.State = state;
				// Flags a part whose internal or skin temperature has reached 90% of its positive
				// limit; with maxTemp 2000 K it is hot from 1800 K.
				bool hot = part.maxTemp > 0 && part.temperature >= 0.9 * part.maxTemp ||
					part.skinMaxTemp > 0 && part.skinTemperature >= 0.9 * part.skinMaxTemp;
				// Each thermal link becomes the remote persistent id, or 'none', followed by its
				// contact area; a part without thermal data reports 'unavailable'.
				string links = part.ptd == null ? "unavailable" : string.Join(";", part.ptd.thermalLinks.Select(l =>
					(l.remotePart == null ? "none" : l.remotePart.persistentId.ToString(CultureInfo.InvariantCulture)) +
					":contactArea=" + N(l.contactArea)));
				entry.Last = "sampleUT=" + N(Planetarium.GetUniversalTime()) + " vessel=" + part.vessel.id + ":" + Text(part.vessel.vesselName) +
					" part=" + part.persistentId + " flightID=" + part.flightID +
					" name=" + Text(part.partInfo?.name ?? part.name) + " parent=" + (part.parent == null ? "none" : part.parent.persistentId.ToString(CultureInfo.InvariantCulture)) +
					" attach=" + part.attachMode + " loaded=" + part.vessel.loaded + " packed=" + part.vessel.packed +
					" warp=" + TimeWarp.WarpMode + "/" + N(TimeWarp.CurrentRate) + " served=" + N(served) +
					" perKerbalKW=" + N(perKerbal) + " sliceSeconds=" + N(seconds) +
					" sliceAppliedKJ=" + N(energy) + " sliceAppliedKW=" + N(energy / seconds) +
					" sinceLogAppliedKJ=" + N(entry.Energy) + " sinceLogSliceSeconds=" + N(entry.Seconds) +
					" internalK=" + N(part.temperature) + " maxInternalK=" + N(part.maxTemp) + " skinK=" + N(part.skinTemperature) +
					" maxSkinK=" + N(part.skinMaxTemp) + " thermalMass=" + N(part.thermalMass) +
					" heatConductivity=" + N(part.heatConductivity) + " parentInternalK=" +
					(part.parent == null ? "unavailable" : N(part.parent.temperature)) +
					" stockConductionNative=" + N(part.thermalConductionFlux) +
					" stockConvectionNative=" + N(part.thermalConvectionFlux) +
					" stockRadiationNative=" + N(part.thermalRadiationFlux) +
					" thermalLinks=[" + links + "] hot=" + hot +
					" backend=" + (KomfortSystemHeat.Present ? "SystemHeat" : "Stock") + " thermalState=" + state +
					" stockLastUT=" + N(part.vessel.lastUT);
				// When SystemHeat is present, every 'Applied' label in the snapshot is renamed
				// 'Queued', because that energy is queued for native integration rather than
				// applied.
				if (KomfortSystemHeat.Present) entry.Last = entry.Last.Replace("Applied", "Queued");
				Debug.Log("[Koffee][ClimateHeat] " + entry.Last + " (paid slice; SystemHeat energy is queued for native integration; stock fields are latest native snapshots)");
				// Accumulators reset only after a line is written, so the next line reports only
				// what arrived since.
				entry.Energy = entry.Seconds = 0;
				// The next allowed line comes 0.2 s later for a hot part and 1 s later otherwise.
				entry.Next = now + (hot ? .2 : 1);
			} catch (Exception error) { Failed(error); }
		}

		internal static void Destroyed(Part part) {
			if (!Enabled) return;
			try {
				Entry entry;
				// Parts that were never reported have no entry and produce no death line.
				if (!entries.TryGetValue(part, out entry)) return;
				Debug.Log("[Koffee][ClimateHeat] event=onPartDie eventUT=" + N(Planetarium.GetUniversalTime()) +
					" part=" + part.persistentId + " internalK=" + N(part.temperature) + " skinK=" + N(part.skinTemperature) +
					" pendingAppliedKJ=" + N(entry.Energy) + " lastLoggedSnapshot=[" + entry.Last +
					"] (stock death event; cause not inferred)");
				// Removing the entry frees a slot under the 2048 cap.
				entries.Remove(part);
			} catch (Exception error) { Failed(error); }
		}

		/// <summary>
		/// Only the first failure is logged; later ones are dropped until Clear. The warning call
		/// is itself guarded, so diagnostics never throw into the caller.
		/// </summary>
		static void Failed(Exception error) {
			if (failed) return;
			failed = true;
			try { Debug.LogWarning("[Koffee][ClimateHeat] Diagnostics unavailable; heat unchanged: " + error); } catch (Exception) { }
		}
	}
}
