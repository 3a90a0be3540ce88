/*
 * Lets an opted-in Koffee lab take over parts of the stock science converter and shows its
 * progress. LabPatches uses Harmony to wrap BaseConverter.FixedUpdate with BeginUpdate and a
 * finalizer and to replace GetScientists. It also patches ResourceConverter.ProcessRecipe with a
 * prefix, a postfix, and a transpiler that routes the processed interval through Adjust before the
 * inputs are debited. Every hook looks up the lab via LabIntegration, so converters without one
 * run stock code. LabWork holds the pure time and progress checks, LabTransitions tracks one lab's
 * status, and LabDisplay turns remaining times and cups into an autonomy time and a label key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using KSP.Localization;
using UnityEngine;

namespace TalbeRel.Koffee {
	/// <summary>
	/// Display helpers for laboratory autonomy and its time labels.
	/// </summary>
	static class LabDisplay {
		/// <summary>
		/// Simulates slots consuming cups. Negative times clamp to zero, each idle slot takes one
		/// cup first, and then the slots finishing soonest each get another full duration per cup
		/// until the cups run out. Returns the latest finish, NaN with no slots, and 0 when
		/// duration is not a finite positive number. Example: remaining [0, 30], 3 cups, duration
		/// 100 gives 100, then 130, then 200.
		/// </summary>
		internal static double Autonomy(IEnumerable<double> remainingTimes, double cups, double duration) {
			if (!LabWork.Positive(duration)) return 0;
			double[] remaining = remainingTimes.Select(value => Math.Max(0, value)).ToArray();
			if (remaining.Length == 0) return double.NaN;
			// Cups are floored and capped at int.MaxValue, so only whole cups count.
			long cyclesLeft = (long)Math.Min(int.MaxValue, Math.Floor(Math.Max(0, cups)));
			for (int i = 0; i < remaining.Length && cyclesLeft > 0; i++) if (remaining[i] <= 0) { remaining[i] = duration; cyclesLeft--; }
			while (cyclesLeft > 0) {
				double first = remaining.Where(value => value > 0).DefaultIfEmpty(0).Min();
				if (first <= 0) break;
				for (int i = 0; i < remaining.Length && cyclesLeft > 0; i++)
					if (remaining[i] == first) { remaining[i] += duration; cyclesLeft--; }
			}
			return remaining.Max();
		}

		/// <summary>
		/// NaN means no crew; otherwise the key is chosen for zero, under a minute, minutes only,
		/// whole hours, or both. Example: 3725 s is 62 whole minutes, giving hours "1", minutes
		/// "02" and the Both key; 7200 s gives the Hours key.
		/// </summary>
		internal static string TimeKey(double seconds, out string hours, out string minutes) {
			hours = minutes = "";
			if (double.IsNaN(seconds)) return "#Koffee_Lab_Time_NoCrew";
			if (seconds <= 0) return "#Koffee_Lab_Time_Zero";
			if (seconds < 60) return "#Koffee_Lab_Time_Less";
			double wholeMinutes = Math.Floor(seconds / 60), wholeHours = Math.Floor(wholeMinutes / 60);
			hours = wholeHours.ToString("0", CultureInfo.InvariantCulture);
			minutes = (wholeMinutes % 60).ToString(wholeMinutes >= 60 ? "00" : "0", CultureInfo.InvariantCulture);
			return wholeMinutes < 60 ? "#Koffee_Lab_Time_Minutes" : wholeMinutes % 60 != 0 ? "#Koffee_Lab_Time_Both" : "#Koffee_Lab_Time_Hours";
		}
	}

	/// <summary>
	/// Status transitions for one laboratory part. Becoming ready clears blocked
	/// states, while an investigating state stays until a new condition arrives.
	/// </summary>
	sealed class LabTransitions {
		internal LabState State { get; private set; } = LabState.Ready;
		/// <summary>
		/// A non-ready condition replaces the state outright. Ready only clears Inactive,
		/// NoScientists or NoData, so Investigating survives it.
		/// </summary>
		internal void SetCondition(LabState condition) {
			if (condition != LabState.Ready) { State = condition; return; }
			if (State == LabState.Inactive || State == LabState.NoScientists ||
				State == LabState.NoData) State = LabState.Ready;
		}
		/// <summary>
		/// After progress, the status reads as researching until a blocking condition arrives.
		/// </summary>
		internal void ConfirmProgress() { State = LabState.Investigating; }
		/// <summary>
		/// A blocking condition passed in takes priority over the stored state; otherwise the
		/// stored state chooses researching or available.
		/// </summary>
		internal string StatusKey(LabState condition) {
			if (condition == LabState.NoScientists) return "#Koffee_Lab_NoScientists";
			if (condition == LabState.NoData) return "#Koffee_Lab_NoData";
			if (condition == LabState.Inactive) return "#Koffee_Lab_Inactive";
			return State == LabState.Investigating ? "#Koffee_Lab_Researching" : "#Koffee_Lab_Available";
		}
	}

	static class LabIntegration {
		/// <summary>
		/// Only an exact ModuleScienceConverter, not a subclass, with non-null part and partInfo is
		/// eligible; the lab module found on that part may still be null.
		/// </summary>
		internal static ModuleKoffeeLab FindOptedInLab(PartModule module) {
			return module is ModuleScienceConverter && module.GetType() == typeof(ModuleScienceConverter) && module.part != null &&
				module.part.partInfo != null ? module.part.FindModuleImplementing<ModuleKoffeeLab>() : null;
		}
	}

	/// <summary>
	/// Host seam for laboratories: stock converter hooks through which an opted-in
	/// lab adjusts its recipe, scientists and processed interval.
	/// </summary>
	static class LabPatches {
		static readonly MethodInfo GetScientists = AccessTools.DeclaredMethod(typeof(ModuleScienceConverter), "GetScientists");
		static readonly FieldInfo LastUpdateTime = AccessTools.Field(typeof(BaseConverter), "lastUpdateTime");
		/// <summary>
		/// Returns the converter's last native update UT.
		/// </summary>
		internal static double UpdateEndUT(ModuleScienceConverter converter) { return (double)LastUpdateTime.GetValue(converter); }
		/// <summary>
		/// AdjustRecipe throws when ProcessRecipe's IL does not have the expected shape, so
		/// patching can fail here.
		/// </summary>
		internal static void Install(Harmony harmony) {
			harmony.Patch(AccessTools.DeclaredMethod(typeof(BaseConverter), "FixedUpdate"),
				new HarmonyMethod(typeof(LabPatches), "BeginUpdate"), null, null,
				new HarmonyMethod(typeof(LabPatches), "FinishUpdate"));
			harmony.Patch(GetScientists, new HarmonyMethod(typeof(LabPatches), "ActiveScientists"));
			harmony.Patch(AccessTools.DeclaredMethod(typeof(ResourceConverter), "ProcessRecipe"),
				new HarmonyMethod(typeof(LabPatches), "BeginRecipe"), new HarmonyMethod(typeof(LabPatches), "ReportPower"),
				new HarmonyMethod(typeof(LabPatches), "AdjustRecipe"), null);
			Debug.Log("[Koffee] Lab hooks installed: ResourceConverter.ProcessRecipe / BaseConverter.FixedUpdate.");
		}
		static ModuleKoffeeLab Find(PartModule module) { return LabIntegration.FindOptedInLab(module); }
		/// <summary>
		/// Lets StationLaboratoryPower substitute the recipe before stock processing uses it.
		/// </summary>
		static void BeginRecipe(PartModule resModule, ref ConversionRecipe recipe) { recipe = StationLaboratoryPower.Recipe(recipe, resModule); }
		/// <summary>
		/// After processing, shows the no-electricity pause message when the lab reports that power
		/// is blocked.
		/// </summary>
		static void ReportPower(PartModule resModule, ref ConverterResults __result) {
			if (Find(resModule)?.PowerBlocked ?? false)
				__result.Status = Localizer.Format("#Koffee_Station_Pause_NoElectricity");
		}
		/// <summary>
		/// As a finalizer it runs even when FixedUpdate throws, so the lab can close the update
		/// that BeginUpdate opened.
		/// </summary>
		static void FinishUpdate(BaseConverter __instance) { Find(__instance)?.Finish(true); }
		static void BeginUpdate(BaseConverter __instance) { Find(__instance)?.BeginUpdate(); }
		/// <summary>
		/// Returning false skips stock GetScientists and uses the lab's contribution; converters
		/// without a lab run stock code.
		/// </summary>
		static bool ActiveScientists(ModuleScienceConverter __instance, ref float __result) {
			ModuleKoffeeLab lab = Find(__instance);
			if (lab == null) return true;
			__result = lab.ScientistContribution(__instance.scientistBonus);
			return false;
		}
		/// <summary>
		/// Called from the injected IL. On failure the lab is finished and the error logged; the
		/// interval becomes 0 when StationLaboratoryPower is enabled for the module, otherwise the
		/// stock interval is kept.
		/// </summary>
		static double Adjust(double interval, double efficiency, double delta, PartModule module) {
			ModuleKoffeeLab lab = Find(module);
			if (lab == null) return interval;
			try { return lab.Reserve((ModuleScienceConverter)module, interval, efficiency, delta); }
			catch (Exception error) {
				lab.Finish(true);
				lab.LogError("Lab Koffee bonus failed; stock processing preserved: " + error);
				return StationLaboratoryPower.Enabled(module) ? 0 : interval;
			}
		}
		/// <summary>
		/// Inserts the Adjust call just before the second place where ProcessRecipe reads
		/// recipe.Inputs followed by Count. The delta and module arguments are taken from the
		/// argument load before the first store to local 3 and the one after the
		/// OnResourceConverterOutput load. An unexpected local layout or missing markers throw
		/// instead of emitting code.
		/// </summary>
		static IEnumerable<CodeInstruction> AdjustRecipe(IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod) {
			var code = new List<CodeInstruction>(instructions); var locals = __originalMethod.GetMethodBody().LocalVariables;
			// Local 1 is passed to Adjust as efficiency and local 3 as the interval.
			if (locals.Count != 29 || locals[1].LocalType != typeof(double) || locals[3].LocalType != typeof(double)) throw new InvalidOperationException("Unknown ProcessRecipe locals.");
			var inputs = AccessTools.PropertyGetter(typeof(ConversionRecipe), "Inputs"); var count = AccessTools.PropertyGetter(typeof(System.Collections.Generic.List<ResourceRatio>), "Count");
			int debit = -1, calls = 0;
			for (int i = 1; i + 6 < code.Count; i++) if (code[i].Calls(inputs) && code[i + 3].Calls(count)) { calls++; if (calls == 2) debit = i - 1; }
			int deltaIndex = code.FindIndex(c => c.opcode == OpCodes.Stloc_3) - 1, outputIndex = code.FindIndex(c => c.opcode == OpCodes.Ldsfld && c.operand is FieldInfo && ((FieldInfo)c.operand).Name == "OnResourceConverterOutput") + 1;
			if (calls != 2 || debit < 0 || deltaIndex < 0 || outputIndex <= 0 || !code[debit].IsLdarg() || !code[deltaIndex].IsLdarg() || !code[outputIndex].IsLdarg()) throw new InvalidOperationException("Unknown ProcessRecipe input debit boundary.");
			// Pushes interval, efficiency, delta and the module into Adjust and stores the result
			// back as the interval.
			var call = new List<CodeInstruction> { new CodeInstruction(OpCodes.Ldloc_3), new CodeInstruction(OpCodes.Ldloc_1), new CodeInstruction(code[deltaIndex].opcode, code[deltaIndex].operand), new CodeInstruction(code[outputIndex].opcode, code[outputIndex].operand), new CodeInstruction(OpCodes.Call, AccessTools.DeclaredMethod(typeof(LabPatches), "Adjust")), new CodeInstruction(OpCodes.Stloc_3) };
			// Labels on the original instruction move to the inserted block, so jumps to that
			// point run Adjust first.
			call[0].labels.AddRange(code[debit].labels); code[debit].labels.Clear(); code.InsertRange(debit, call);
			return code;
		}
	}

	/// <summary>Pure temporal gates for Lab Koffee.</summary>
	static class LabWork {
		/// <summary>
		/// True only for finite values above zero; NaN and both infinities are rejected.
		/// </summary>
		internal static bool Positive(double value) { return value > 0 && !double.IsNaN(value) && !double.IsInfinity(value); }
		/// <summary>
		/// Equal in value to interval × efficiency; interval 10, efficiency 0.5 and delta 4 give 4
		/// × (5 / 4) = 5.
		/// </summary>
		internal static double Effective(double interval, double efficiency, double delta) =>
			// Stock's converter visibly processes a recipe transaction as one whole delta;
			// only efficiency is narrowed once and the delta itself is retained.
			delta * (interval * efficiency / delta);
		/// <summary>
		/// Join authored activation time with the native recipe interval. Works for
		/// boundaries before, inside, or after one physics step, including preparation
		/// boundaries on an idle lab.
		/// </summary>
		internal static double Coverage(double activationStartUT, double activationEndUT, double intervalStartUT, double intervalEndUT) {
			// Empty or inverted ranges give zero; otherwise the result is the overlap length, so
			// activation 5–15 and interval 10–20 overlap by 5.
			if (activationEndUT <= activationStartUT || intervalEndUT <= intervalStartUT) return 0;
			return Math.Max(0, Math.Min(intervalEndUT, activationEndUT) - Math.Max(intervalStartUT, activationStartUT));
		}
		/// <summary>
		/// Progress needs data, contribution and factor of at least 1e-9, positive finite used and
		/// produced values, used within data, and output within cap. The float subtraction or
		/// addition must also actually change a value, which rejects steps too small for float
		/// precision.
		/// </summary>
		internal static bool CanAdvance(double factor, float data, float stored, double contribution, double used, double produced, int cap) =>
			data >= 1e-9 && contribution >= 1e-9 && factor >= 1e-9 && Positive(used) && Positive(produced) &&
			used <= data && produced + stored <= cap && (data - (float)used != data || stored + (float)produced != stored);
	}
}
