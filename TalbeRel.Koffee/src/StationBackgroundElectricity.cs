/*
 * Chooses whether station experiments draw background electricity through a BRP adapter loaded by
 * reflection or through the stock path, and stamps saved experiment modules with the schema and
 * provider in use. Initialize runs the selection, and Kind and ProviderId report stock until it
 * has been initialized. Migrate reads an existing stamp, lets StationPowerSaveContinuity rebase
 * the container state for the current provider, writes the result back and then restamps.
 * StationBackgroundPowerPlan gathers per-part charge rates for one planning pass.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace TalbeRel.Koffee
{
    internal static class StationBackgroundElectricity
    {
        internal const string SchemaKey = "koffeePowerSchema";
        internal const string ProviderKey = "koffeePowerProvider";

        private static readonly StationPowerProviderSelection selection = new StationPowerProviderSelection();

        internal static IStationBackgroundElectricity Provider { get; private set; }
        internal static StationPowerProviderKind Kind => selection.Initialized ? selection.Provider : StationPowerProviderKind.Stock;
        internal static string ProviderId => Kind == StationPowerProviderKind.Brp ? "brp" : "stock";

        internal static void Initialize()
        {
            selection.Initialize(() =>
            {
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                return StationBrpApi.Compatible(assemblies, out string detail) ? Activate(assemblies, detail) : Stock(detail);
            });
            // Any non-empty Failure from the selector is logged as an error, since the message
            // states that stock was selected.
            if (selection.Failure != "") Debug.LogError($"[Koffee] Background electricity: stock selected at startup. {selection.Failure}");
        }

        private static bool Activate(Assembly[] assemblies, string detail)
        {
            // SingleOrDefault throws if more than one assembly is named Koffee.BRP. Each ?. step
            // yields null when the assembly, the type or a public static Create is missing, so
            // Provider stays null and the check below throws.
            object handle = assemblies.SingleOrDefault(a => a.GetName().Name == "Koffee.BRP")
                ?.GetType("TalbeRel.Koffee.Brp.BrpPowerProvider")?.GetMethod("Create", BindingFlags.Static | BindingFlags.Public)?.Invoke(null, null);
            Provider = handle as IStationBackgroundElectricity;
            if (Provider == null) throw new InvalidOperationException("BRP is loaded but the Koffee.BRP adapter could not initialize.");
            Debug.Log($"[Koffee] Background electricity: BRP; selection fixed until KSP exits. {detail}");
            return true;
        }

        private static bool Stock(string detail)
        {
            Debug.Log($"[Koffee] Background electricity: stock. {detail}");
            return false;
        }

        internal static bool Migrate(ProtoPartSnapshot part, ExperimentContainerState state, double now, out ExperimentContainerState updated)
        {
            updated = state;
            ProtoPartModuleSnapshot module = Module(part);
            if (module?.moduleValues == null) return false;
            ConfigNode m = module.moduleValues;
            // A duplicated schema or provider value makes the stamp ambiguous, so "invalid" is
            // passed in place of the schema value.
            bool ambiguous = m.GetValues(SchemaKey).Length > 1 || m.GetValues(ProviderKey).Length > 1;
            StationPowerSaveContinuity continuity = new((ambiguous ? "invalid" : m.GetValue(SchemaKey)), m.GetValue(ProviderKey), Kind, now);
            updated = continuity.Rebase(state);
            // When Rebase returns the same instance, nothing is written or restamped, and the call
            // still counts as success.
            if (ReferenceEquals(updated, state)) return true;
            // Stamping only after a successful write means a failed write keeps the old stamp in
            // place for a later attempt.
            if (!ExperimentContainerSnapshotAdapter.Write(part, updated, out _)) return false;
            Stamp(part);
            return true;
        }

        internal static void Stamp(ProtoPartSnapshot part)
        {
            // Requires a part that carries the experiment module, because the result of Module is
            // dereferenced without a null check.
            ConfigNode m = Module(part).moduleValues;
            m.SetValue(SchemaKey, "1", true);
            m.SetValue(ProviderKey, ProviderId, true);
        }

        /// <summary>
        /// Matches either the snapshot's moduleName or the "name" value inside its saved node.
        /// </summary>
        private static ProtoPartModuleSnapshot Module(ProtoPartSnapshot part) => part.modules.FirstOrDefault(m => m.moduleName == "ModuleKoffeeExperiment" || m.moduleValues?.GetValue("name") == "ModuleKoffeeExperiment");
    }

    internal sealed class StationBackgroundWork
    {
        internal Guid ContainerId;
        internal Guid RunId;
        internal uint LaboratoryFlightId;
        internal double RemainingSeconds;
        internal bool SharedStockLaboratory;
    }

    internal sealed class StationBackgroundPowerPlan
    {
        internal readonly System.Collections.Generic.List<StationBackgroundWork> Work = new();
        internal readonly System.Collections.Generic.Dictionary<uint, double> Consumers = new();
        /// <summary>
        /// Factor scales every tariff added after it is set.
        /// </summary>
        internal double Factor = 1, NextUT = double.PositiveInfinity;
        internal double Rate => Consumers.Values.Sum();
        internal void Add(ProtoPartSnapshot part, bool laboratory = false)
        {
            if (part == null) return;
            var consumer = part.partPrefab?.Modules?.OfType<ModuleKoffeePowerConsumer>().FirstOrDefault();
            // A part without a ModuleKoffeePowerConsumer contributes a rate of 0.
            double rate = laboratory ? consumer?.laboratoryElectricChargePerSecond ?? 0 : consumer?.electricChargePerSecond ?? 0;
            if (!ExperimentContainerState.Finite(rate) || rate < 0) throw new InvalidOperationException("Invalid background electrical tariff.");
            // Each persistentId keeps only its largest scaled rate. For example, adding a part at
            // 0.5 and then as a laboratory at 2, with Factor 1, stores 2 rather than 2.5, and Rate
            // sums these per-part maxima.
            Consumers[part.persistentId] = Math.Max(Consumers.TryGetValue(part.persistentId, out double r) ? r : 0, rate * Factor);
        }
    }
}
