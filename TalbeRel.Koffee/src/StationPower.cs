/*
 * Picks the electrical provider once per run and decides whether saved experiment checkpoints must
 * be rebased after loading a save made under the other provider. StationPowerProviderSelection
 * runs the Brp initializer once and falls back to Stock. StationPowerSaveMarker writes and parses
 * the provider stored in a save. StationPowerSaveContinuity compares that marker with the current
 * selection and, when they differ, moves running checkpoints to the load time.
 */
using System;
using System.Runtime.CompilerServices;

namespace TalbeRel.Koffee
{
    internal sealed class StationPowerProviderSelection
    {
        private StationPowerProviderKind provider;
        private bool initializing;

        internal bool Initialized { get; private set; }
        internal string Failure { get; private set; } = "";
        /// <summary>
        /// Reading Provider before Initialize throws, so selection must happen at startup first.
        /// </summary>
        internal StationPowerProviderKind Provider
        {
            get
            {
                if (!Initialized)
                    throw new InvalidOperationException(
                        "Electrical provider has not been selected at startup.");
                return provider;
            }
        }

        /// <summary>
        /// Runs only once: later calls return the cached provider, and a reentrant call throws. A
        /// false result or an exception leaves Stock selected and puts the exception text in
        /// Failure. Initialized is set in finally, so a failed attempt is still final.
        /// </summary>
        internal StationPowerProviderKind Initialize(Func<bool> initializeBrp)
        {
            if (Initialized)
                return provider;
            if (initializeBrp == null)
                throw new ArgumentNullException(nameof(initializeBrp));
            if (initializing)
                throw new InvalidOperationException(
                    "Electrical provider initialization is already in progress.");
            initializing = true;
            provider = StationPowerProviderKind.Stock;
            try {
                if (initializeBrp())
                    provider = StationPowerProviderKind.Brp;
            } catch (Exception e) {
                Failure = e.ToString();
            } finally {
                Initialized = true;
                initializing = false;
            }
            return provider;
        }
    }

    internal readonly struct StationPowerSaveMarker
    {
        internal const string Schema = "1";
        internal StationPowerProviderKind Provider { get; }
        /// <summary>
        /// These two ids, with schema "1", are the only values TryRead accepts.
        /// </summary>
        internal string ProviderId => Provider == StationPowerProviderKind.Brp
            ? "brp" : "stock";
        internal StationPowerSaveMarker(StationPowerProviderKind provider)
        {
            if (provider != StationPowerProviderKind.Stock &&
                provider != StationPowerProviderKind.Brp)
                throw new ArgumentOutOfRangeException(nameof(provider));
            Provider = provider;
        }

        internal static bool TryRead(string schema, string provider,
                                     out StationPowerSaveMarker marker)
        {
            marker = new StationPowerSaveMarker();
            // A save with neither value counts as readable and yields a default marker, whose
            // Provider is the enum's zero value. Any other schema, or a provider id other than the
            // two known ones, fails.
            if (schema == null && provider == null)
                return true;
            if (schema != Schema || (provider != "stock" && provider != "brp"))
                return false;
            marker = new StationPowerSaveMarker(provider == "brp"
                ? StationPowerProviderKind.Brp : StationPowerProviderKind.Stock);
            return true;
        }
    }

    internal sealed class StationPowerSaveContinuity
    {
        internal bool RequiresRebase { get; }
        internal double LoadedUT { get; }

        internal StationPowerSaveContinuity(
            string savedSchema, string savedProvider,
            StationPowerProviderKind selected, double loadedUT)
        {
            if (!ExperimentContainerState.Finite(loadedUT) || loadedUT < 0)
                throw new ArgumentOutOfRangeException(nameof(loadedUT));
            var current = new StationPowerSaveMarker(selected);
            // An unreadable marker or a different provider forces a rebase.
            RequiresRebase = !StationPowerSaveMarker.TryRead(
                savedSchema, savedProvider, out var saved) ||
                saved.Provider != current.Provider;
            LoadedUT = loadedUT;
        }

        internal ExperimentContainerState Rebase(ExperimentContainerState state)
        {
            if (state == null)
                throw new ArgumentNullException(nameof(state));
            // Only running experiments that still have work left are rebased.
            if (!RequiresRebase || state.Status != ExperimentContainerStatus.Running ||
                state.WorkComplete())
                return state;
            // A checkpoint already at the load time and not yet verified is left unchanged.
            if (state.LastCheckpointUT == LoadedUT && !state.CheckpointVerified)
                return state;
            return state.RebaseCheckpoint(LoadedUT, state.CheckpointBody,
                                          state.CheckpointSituation);
        }
    }
}
