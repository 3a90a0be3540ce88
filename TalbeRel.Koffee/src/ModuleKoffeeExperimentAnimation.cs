/*
 * Opens and closes a part's stock ModuleAnimateGeneric animation to follow station experiment
 * work, and reports whether it rests fully open. Every use first resolves the stock module and
 * clip through TryState, which needs one unambiguous match for animationName and shuts the module
 * off for good after an exception. Refresh runs at flight start and then at most every 0.2 seconds
 * of real time. It decides whether a preparation request or a running experiment needs this
 * animation. While one does, stock manual control is locked and the animation is ordered open;
 * when the need ends it is ordered closed and the saved manual-control setting is put back.
 */
using System;
using System.Linq;
using UnityEngine;

namespace TalbeRel.Koffee
{
    public sealed class ModuleKoffeeExperimentAnimation : PartModule
    {
        // A stock ModuleAnimateGeneric with open and closed end states.
        [KSPField] public string animationName = "";
        /// <summary>
        /// True while Refresh is driving the animation; manualAllowed then holds the stock
        /// allowManualControl value that must be restored afterwards.
        /// </summary>
        private bool automatic;
        private bool manualAllowed;
        /// <summary>
        /// Shared by TryState and Resolve, so at most one error is logged per module instance
        /// whatever goes wrong.
        /// </summary>
        private bool diagnosed;
        /// <summary>
        /// Set only when Resolve throws, after which TryState fails at once. A false result from
        /// Resolve does not set it, so a missing or ambiguous animation is checked again on every
        /// call.
        /// </summary>
        private bool broken;
        /// <summary>
        /// Real-time stamp before which Update skips its Refresh.
        /// </summary>
        private float nextVisualRefresh;
        // Resolve stock behaviour; absence cannot affect experiment progress.
        internal bool TryState(out ModuleAnimateGeneric stock, out AnimationState state)
        {
            stock = null;
            state = null;
            if (broken) return false;
            try
            {
                return Resolve(out stock, out state);
            }
            catch (Exception error)
            {
                broken = true;
                if (!diagnosed) Debug.LogError("[Koffee] Experiment animation disabled: " + error);
                diagnosed = true;
                return false;
            }
        }
        private bool Resolve(out ModuleAnimateGeneric stock, out AnimationState state)
        {
            stock = null;
            state = null;
            if (part == null || string.IsNullOrWhiteSpace(animationName)) return false;
            // Koffee and stock readers must name exactly one animation.
            var koffee = part.Modules.OfType<ModuleKoffeeExperimentAnimation>()
                .Where(m => m.animationName == animationName).ToArray();
            var stockModules = part.Modules.OfType<ModuleAnimateGeneric>()
                .Where(m => m.animationName == animationName).ToArray();
            var clips = part.FindModelAnimators(animationName);
            // All checks must pass: one Koffee module and one stock module for this name, one
            // animator, and the stock module's animation must be that same animator, so the clip
            // read here is the one Toggle moves.
            if (koffee.Length == 1 && stockModules.Length == 1
                && clips != null && clips.Length == 1 && clips[0] != null
                && ReferenceEquals(stockModules[0].GetAnimation(), clips[0]))
            {
                var clip = clips[0][animationName];
                // Only a clip with a finite, positive length is accepted.
                if (clip != null && clip.length > 0f
                    && !float.IsNaN(clip.length) && !float.IsInfinity(clip.length))
                {
                    stock = stockModules[0];
                    state = clip;
                    return true;
                }
            }

            if (!diagnosed)
                Debug.LogError("[Koffee] Unavailable or ambiguous experiment animation '"
                    + animationName + "', part " + part.flightID + ".");
            diagnosed = true;
            return false;
        }
        internal bool Open
        {
            get
            {
                ModuleAnimateGeneric stock; AnimationState state;
                // A clip still moving, or with NaN or infinite progress, reads as not open even
                // when its progress is 1.
                return TryState(out stock, out state) && !stock.IsMoving()
                    && !float.IsNaN(stock.Progress) && !float.IsInfinity(stock.Progress)
                    && stock.Progress >= 1f;
            }
        }
        /// <summary>
        /// Returns null for a null part, or when no module or more than one module uses the clip
        /// name.
        /// </summary>
        internal static ModuleKoffeeExperimentAnimation Find(Part part, string clip)
        {
            var matches = part?.Modules.OfType<ModuleKoffeeExperimentAnimation>()
                .Where(m => m.animationName == clip).ToArray();
            return matches != null && matches.Length == 1 ? matches[0] : null;
        }
        internal static ModuleKoffeeExperimentAnimation For(
            StationExperimentDefinition definition,
            Part instrument)
        {
            // A non-empty explicit clip picks the module by name. Without one, only
            // GlobalEngineeringPopulation readings fall back to the instrument's single animation
            // module, and every other reading gets none.
            string explicitClip = StationExperimentAnimationPreparation.Clip(definition);
            if (explicitClip != "") return Find(instrument, explicitClip);
            if (definition.ResultReading
                != StationResultReading.GlobalEngineeringPopulation) return null;
            var modules = instrument?.Modules
                .OfType<ModuleKoffeeExperimentAnimation>().ToArray();
            return modules != null && modules.Length == 1 ? modules[0] : null;
        }
        private void Order(bool open)
        {
            ModuleAnimateGeneric stock; AnimationState state;
            if (!TryState(out stock, out state)) return;
            bool moving = stock.IsMoving();
            // A moving clip is toggled only when its direction disagrees with the request, where
            // positive speed counts as opening. A resting clip is toggled when it is not yet at
            // the requested end. Example: closing with speed -1 and open true gives false != true,
            // so Toggle reverses it.
            bool toggleNeeded = moving
                ? state.speed > 0f != open
                : open ? stock.Progress < 1f : stock.Progress > 0f;
            if (!toggleNeeded) return;
            // Manual control, and animation while shielded when closing, are switched on just for
            // Toggle so those stock settings cannot block it. The finally block restores both
            // values even if Toggle throws.
            bool manual = stock.allowManualControl;
            bool shielded = stock.allowAnimationWhileShielded;
            try
            {
                stock.allowManualControl = true;
                if (!open) stock.allowAnimationWhileShielded = true;
                stock.Toggle();
            }
            finally
            {
                stock.allowManualControl = manual;
                stock.allowAnimationWhileShielded = shielded;
            }
        }
        internal void Refresh()
        {
            if (!HighLogic.LoadedSceneIsFlight) return;
            var vessel = part?.vessel;
            if (vessel == null || !vessel.loaded || vessel.packed) return;
            // Requested work overrides stock GUI and action-group state.
            bool requested = StationExperimentAnimationPreparation.Requests(this)
                || StationExperimentRuntime.Capture(vessel, null, true)
                    .Any(s => s.Definition != null
                        && s.State?.Status == ExperimentContainerStatus.Running
                        && !s.WorkComplete && !s.Module.manuallyPaused
                        && s.PauseReason == StationExperimentPauseReason.None
                        && For(
                            s.Definition,
                            StationExperimentReadings.RequiredInstrument(
                            s.Definition, vessel, s.Module.part)) == this);
            // The request above holds for a preparation request, or for any running, unfinished,
            // unpaused experiment whose required instrument maps to this module through For.
            ModuleAnimateGeneric stock; AnimationState state;
            if (!TryState(out stock, out state)) return;
            // The stock setting is saved once, on the first request and before it is locked, so
            // later refreshes never save the locked value.
            if (requested && !automatic)
            {
                manualAllowed = stock.allowManualControl;
                automatic = true;
            }
            if (automatic) stock.allowManualControl = false;
            // While automatic, every refresh re-issues the order, which undoes stock GUI or
            // action-group toggles. When the request ends, one close order is issued in this pass
            // before control is handed back.
            if (requested || automatic) Order(requested);
            if (!requested && automatic)
            {
                stock.allowManualControl = manualAllowed;
                automatic = false;
            }
        }
        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            if (!HighLogic.LoadedSceneIsFlight) return;
            Refresh();
            // Without requested work, a flight start always orders the animation closed.
            if (!automatic) Order(false);
        }
        private void Update()
        {
            // Recover from stock show/hide and action transitions.
            if (Time.realtimeSinceStartup < nextVisualRefresh) return;
            nextVisualRefresh = Time.realtimeSinceStartup + 0.2f;
            Refresh();
        }
        private void OnDestroy()
        {
            // Hands manual control back if the module is destroyed while it is still driving the
            // animation.
            if (automatic && TryState(out var stock, out var state))
                stock.allowManualControl = manualAllowed;
        }
    }
}
