/*
 * Game-scoped scenario that owns the scientist specialty, scientist level and engineer affinity
 * persistence for the current game and exposes them through static lookups. OnAwake builds fresh
 * persistence objects and subscribes to crew events. OnLoad fills them from the save and records
 * each scientist's loaded level. Update then reconciles the roster, generating profiles the save
 * lacked. Event handlers and static entry points act only while this instance is current, its
 * specialty data has loaded and its owner is still HighLogic.CurrentGame, so a leftover instance
 * from an earlier game neither answers nor records.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TalbeRel.Koffee
{
    /// <summary>
    /// Created for every game, in the flight, space center, tracking station and editor scenes.
    /// </summary>
    [KSPScenario(ScenarioCreationOptions.AddToAllGames,
        GameScenes.FLIGHT,
        GameScenes.SPACECENTER,
        GameScenes.TRACKSTATION,
        GameScenes.EDITOR)]
    public sealed class KerbalSpecialtyScenario : ScenarioModule
    {
        /// <summary>
        /// Most recently awakened instance; the static lookups read only through it.
        /// </summary>
        private static KerbalSpecialtyScenario current;

        private KerbalSpecialtyPersistence persistence = new
            KerbalSpecialtyPersistence(
                new ScientistSpecialtyGenerator());
        private ScientistLevelPersistence levels =
            new ScientistLevelPersistence();
        private EngineerAffinityPersistence engineering = new
            EngineerAffinityPersistence(
                new EngineerAffinityGenerator());
        /// <summary>
        /// Game this instance belongs to; it is compared with HighLogic.CurrentGame before any
        /// roster work.
        /// </summary>
        private Game owner;
        /// <summary>
        /// Set by OnAwake and OnLoad and kept true until a Reconcile pass finishes, so a pass that
        /// returns early is retried on the next frame.
        /// </summary>
        private bool reconciliationPending;
        private bool subscribed;

        public override void OnAwake()
        {
            base.OnAwake();
            current = this;
            // Fresh objects replace the field initialisers so nothing loaded earlier carries into
            // this game.
            persistence = new KerbalSpecialtyPersistence(new
                ScientistSpecialtyGenerator());
            levels = new ScientistLevelPersistence();
            engineering = new EngineerAffinityPersistence(
                new EngineerAffinityGenerator());
            owner = HighLogic.CurrentGame;
            // Game-scoped scenario subscriptions must never outlive OnDestroy.
            reconciliationPending = true;
            // The flag keeps a repeated OnAwake from registering the handlers twice.
            if (!subscribed)
            {
                GameEvents.onKerbalAddComplete.Add(OnKerbalAddComplete);
                GameEvents.onKerbalLevelUp.Add(OnKerbalLevelUp);
                subscribed = true;
            }
        }

        public override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);
            owner = HighLogic.CurrentGame;
            foreach (string warning in persistence.Load(node))
                UnityEngine.Debug.LogWarning("[Koffee] " + warning);
            foreach (string warning in levels.Load(node))
                UnityEngine.Debug.LogWarning("[Koffee] " + warning);
            foreach (string warning in engineering.Load(node))
                UnityEngine.Debug.LogWarning("[Koffee] " + warning);
            // Levels seen at load are stamped with the save's own UniversalTime rather than the
            // live clock.
            if (owner != null && owner.CrewRoster != null)
            {
                foreach (ProtoCrewMember kerbal in owner.CrewRoster.Kerbals())
                    ObserveLevel(kerbal, false, owner.UniversalTime);
            }
            reconciliationPending = true;
        }

        /// <summary>
        /// Unity calls this every frame; once reconciliation is done, the only cost is one flag
        /// check.
        /// </summary>
        internal void Update()
        {
            if (!reconciliationPending) return;
            Reconcile();
        }

        private void Reconcile()
        {
            // Without loaded specialty data there is nothing to reconcile against, and a
            // superseded instance must not touch the roster.
            if (!persistence.IsLoaded || current != this) return;
            if (owner == null) owner = HighLogic.CurrentGame;
            if (owner == null || owner != HighLogic.CurrentGame ||
                owner.CrewRoster == null) return;
            foreach (ProtoCrewMember kerbal in owner.CrewRoster.Kerbals())
            {
                if (kerbal == null) continue;
                // The scientist call returns an existing profile unchanged and generates one only
                // if none exists and nothing blocks it.
                persistence.EnsureScientistProfile(kerbal.name, kerbal.trait,
                    out _);
                engineering.EnsureEngineerProfile(kerbal.name, kerbal.trait,
                    out _);
                ObserveLevel(kerbal, false);
            }
            // Cleared only after the whole roster has been walked.
            reconciliationPending = false;
        }

        private void OnKerbalAddComplete(ProtoCrewMember crew)
        {
            if (!persistence.IsLoaded || current != this || owner == null ||
                owner != HighLogic.CurrentGame || owner.CrewRoster == null ||
                crew == null || string.IsNullOrEmpty(crew.name)) return;
            // The event's crew object must be the one the roster holds under that name, which
            // rejects a different ProtoCrewMember that shares the name.
            if (!owner.CrewRoster.Exists(crew.name) ||
                owner.CrewRoster[crew.name] != crew) return;
            persistence.EnsureScientistProfile(crew.name, crew.trait, out _);
            engineering.EnsureEngineerProfile(crew.name, crew.trait, out _);
            ObserveLevel(crew, false);
        }

        private void OnKerbalLevelUp(ProtoCrewMember crew)
        {
            if (!persistence.IsLoaded || current != this || owner == null ||
                owner != HighLogic.CurrentGame || owner.CrewRoster == null ||
                crew == null || string.IsNullOrEmpty(crew.name)) return;
            if (!owner.CrewRoster.Exists(crew.name) ||
                owner.CrewRoster[crew.name] != crew) return;
            // Only a level-up is passed on as an effective event.
            ObserveLevel(crew, true);
        }

        private void ObserveLevel(ProtoCrewMember crew, bool effectiveEvent,
            double? loadedUT = null)
        {
            // Only kerbals whose trait is exactly Scientist have tracked levels.
            if (crew == null || crew.trait != "Scientist") return;
            // This frame is only the capture lower bound. The effective engine
            // event must never wait, because Harmony observes it after rewards.
            string warning = loadedUT.HasValue
                ? levels.ObserveLoaded(crew.name, crew.experienceLevel, loadedUT.Value)
                : levels.Observe(crew.name, crew.experienceLevel, ObservationUT(),
                    effectiveEvent);
            if (warning != null)
                UnityEngine.Debug.LogWarning("[Koffee] " + warning);
        }

        private double ObservationUT()
        {
            // The flight Planetarium continues to tick in the editor; gameplay
            // progression belongs to the loaded game's persistent time domain.
            return HighLogic.LoadedSceneIsEditor ? owner?.UniversalTime ?? 0
                : Planetarium.GetUniversalTime();
        }

        public override void OnSave(ConfigNode node)
        {
            base.OnSave(node);
            // persistence.Save would throw here, so the method stops before any profile data is
            // written.
            if (!persistence.IsLoaded)
            {
                UnityEngine.Debug.LogWarning(
                    "[Koffee] Specialty Scenario save requested before load; destination left untouched.");
                return;
            }
            // Reconciling first puts profiles for kerbals added since the last pass into this
            // save, even if no frame has run in between.
            Reconcile();
            persistence.Save(node);
            levels.Save(node);
            engineering.Save(node);
        }

        internal static bool TryGetScientistProfile(string name,
            out ScientistSpecialtyProfile profile)
        {
            profile = null;
            // Ownership is rechecked so that a lookup after a game switch returns false instead of
            // the previous game's profile.
            return current != null && current.persistence.IsLoaded &&
                current.owner != null && current.owner == HighLogic.CurrentGame &&
                current.persistence.TryGetScientistProfile(name, out profile);
        }

        internal static bool TryGetEngineerProfile(string name,
            out EngineerAffinityProfile profile)
        {
            profile = null;
            return current != null && current.engineering.IsLoaded &&
                current.owner != null && current.owner == HighLogic.CurrentGame &&
                current.engineering.TryGetEngineerProfile(name, out profile);
        }

        internal static bool TryGetScientistLevelSegments(string name, double start,
            double end, out IReadOnlyList<ScientistLevelSegment> segments)
        {
            // Failures still hand back an empty list. TryGetScientistProfile is tested first, so
            // current and its owner are known to be non-null before current.owner is read. A
            // request whose end lies beyond the current observation time is refused.
            segments = Array.Empty<ScientistLevelSegment>();
            // The editor Planetarium has its own clock/value. The current game is
            // authoritative for scientist progression.
            double observation = current?.ObservationUT() ?? double.NaN;
            // There is no explicit completion checkpoint. A dock/undock or
            // session transition refreshes upward, but the decision boundary
            // still requires stability through the segment end.
            if (!TryGetScientistProfile(name, out _) ||
                !ScientistLevelHistory.Time(observation) ||
                end > observation || current.owner.CrewRoster == null ||
                !current.owner.CrewRoster.Exists(name)) return false;
            // The kerbal must still be a Scientist, and CanReadUntil must accept its current
            // experience level up to end, before any segments are read.
            ProtoCrewMember crew = current.owner.CrewRoster[name];
            return crew.trait == "Scientist" &&
                current.levels.CanReadUntil(name, crew.experienceLevel, end) &&
                current.levels.TryGetSegments(name, start, end, out segments);
        }

        /// <summary>
        /// Entry point for checkpoints outside the crew events; it applies the same instance,
        /// ownership and roster-identity checks as the handlers, then makes a non-effective
        /// observation.
        /// </summary>
        internal static void ObserveScientistLevelAtCheckpoint(ProtoCrewMember crew)
        {
            if (current == null || !current.persistence.IsLoaded ||
                current.owner == null || current.owner != HighLogic.CurrentGame ||
                current.owner.CrewRoster == null || crew == null ||
                string.IsNullOrEmpty(crew.name)) return;
            if (!current.owner.CrewRoster.Exists(crew.name) ||
                current.owner.CrewRoster[crew.name] != crew) return;
            current.ObserveLevel(crew, false);
        }

        internal void OnDestroy()
        {
            if (subscribed)
            {
                GameEvents.onKerbalAddComplete.Remove(OnKerbalAddComplete);
                GameEvents.onKerbalLevelUp.Remove(OnKerbalLevelUp);
                subscribed = false;
            }
            // Clearing current only when it is this instance keeps a newer scenario, awakened
            // before this one is destroyed, registered.
            if (current == this) current = null;
        }
    }
}
