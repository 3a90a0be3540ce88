/*
 * Keeps one station experiment container per part in flight and drives its whole life cycle.
 * OnLoad reads and checks the saved run state, the single held result and the launch research
 * budget, and OnSave writes them back. Update runs each frame: it registers a missing container,
 * delivers a finished result to a manager's science store, rebases the research checkpoint during
 * environment pauses, and recomputes every part action window field and which events are offered.
 * Player events pass through StationExperimentCommands, and the internal Try methods change the
 * run by replacing the state object with one returned by the state's own methods. While a saved
 * node is held as incompatible, every changing method refuses to act and OnSave writes that node
 * back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using KSP.Localization;
using KSP.UI.Screens.Flight.Dialogs;

namespace TalbeRel.Koffee
{
    /// <summary>
    /// Implements IScienceDataContainer, so stock review, transmit, lab and transfer code see at
    /// most one ScienceData here through GetData, GetScienceCount and the result dialog callbacks.
    /// </summary>
    public sealed class ModuleKoffeeExperiment : PartModule, IScienceDataContainer
    {
        /// <summary>
        /// Persisted, but OnLoad replaces the saved value with the prefab's id whenever
        /// editorExperimentFamily is empty, so only family parts can keep a saved choice.
        /// </summary>
        [KSPField(isPersistant = true)]
        public string experimentID = "";

        /// <summary>
        /// Not persisted. An empty value marks a part whose experiment is fixed by its prefab;
        /// editor saves then leave experimentID out of the node.
        /// </summary>
        [KSPField]
        public string editorExperimentFamily = "";

        /// <summary>
        /// OnLoad passes both the node and the current value to SurfaceCapability, and OnSave
        /// always writes this value explicitly, so it survives every save path, the editor path
        /// included.
        /// </summary>
        [KSPField(isPersistant = true)]
        public bool surfaceEnabled = true;

        /// <summary>
        /// Meaningful only while Running: OnLoad restores it only for a Running state, and OnSave
        /// writes true only in that status.
        /// </summary>
        [KSPField(isPersistant = true)]
        public bool manuallyPaused;

        /// <summary>
        /// Holds a key made by CandidateKey, such as "1234:Name", or an empty string when nobody
        /// can be chosen. Update rewrites it each frame and AssignScientist looks the candidate up
        /// by this key.
        /// </summary>
        [KSPField(guiActive = true, guiName = " ", groupName = "ScientistAssignment",
            groupDisplayName = "#Koffee_Experiment_SelectScientist", groupStartCollapsed = false),
            UI_ChooseOption(scene = UI_Scene.Flight, affectSymCounterparts = UI_Scene.None)]
        public string scientistCandidate = "";

        [KSPField(guiActive = true, guiName = " ")]
        public string experimentSpacer = " ";

        /// <summary>
        /// This field and every other display string down to equipmentDisplay are not persisted;
        /// Update recomputes them all in each loaded flight frame.
        /// </summary>
        [KSPField(guiActive = true, guiName = "#Koffee_Experiment_Status")]
        public string experimentStatus = "";

        [KSPField(guiActive = true, guiName = "#Koffee_Manager_Scientist")]
        public string scientistDisplay = "";

        [KSPField(guiActive = true, guiName = "#Koffee_Lab_RequiredCapability")]
        public string laboratoryRequirementDisplay = "";

        [KSPField(guiActive = true, guiName = "#Koffee_Manager_Laboratory")]
        public string laboratoryDisplay = "";

        [KSPField(guiActive = true, guiName = "#Koffee_Manager_Slot")]
        public string slotDisplay = "";

        [KSPField(guiActive = true, guiName = "#Koffee_Manager_Progress")]
        public string progressDisplay = "";

        [KSPField(guiActive = true, guiName = "#Koffee_Manager_Remaining")]
        public string remainingDisplay = "";

        [KSPField(guiActive = true, guiName = "#Koffee_Manager_Pause")]
        public string pauseDisplay = "";

        [KSPField(guiActive = true, guiName = "#Koffee_Research_SpecialtiesLabel",
            groupName = "ScientistAssignment")]
        public string specialtiesDisplay = "";

        [KSPField(guiActive = true, guiName = "#Koffee_Research_CategoryLabel")]
        public string categoryDisplay = "";

        [KSPField(guiActive = true, guiName = "#Koffee_Research_WorkerLabel",
            groupName = "ScientistAssignment")]
        public string researchWorkerDisplay = "";

        [KSPField(guiActive = true, guiName = "#Koffee_Research_RateLabel")]
        public string rateDisplay = "";

        [KSPField(guiActive = true, guiName = "#Koffee_Research_EffectiveTimeLabel")]
        public string effectiveTimeDisplay = "";

        [KSPField(guiActive = true, guiName = "#Koffee_Environment_Bodies")]
        public string bodiesDisplay = "";

        [KSPField(guiActive = true, guiName = "#Koffee_Environment_Atmosphere")]
        public string atmosphereDisplay = "";

        [KSPField(guiActive = true, guiName = "#Koffee_Environment_Surface")]
        public string surfaceDisplay = "";

        [KSPField(guiActive = true, guiName = "#Koffee_Environment_Context")]
        public string contextDisplay = "";

        [KSPField(guiActive = true, guiName = "#Koffee_Equipment_Required")]
        public string equipmentDisplay = "";

        /// <summary>
        /// OnSave writes the two keys together, and OnLoad accepts them only as a pair; the
        /// experiment key ties the budget to one experiment id.
        /// </summary>
        private const string LaunchBudgetKey = "launchResearchPointsRequired";
        private const string LaunchExperimentKey = "launchResearchExperimentId";

        /// <summary>
        /// The experiment id that launchBudget belongs to. ResearchBudget and EnsureLaunchBudget
        /// use the budget only while this equals the id being asked about.
        /// </summary>
        private string launchExperiment = "";
        /// <summary>
        /// Research points fixed once in flight for this container; 0 means no budget has been
        /// fixed yet, and OnSave writes nothing while it stays at 0.
        /// </summary>
        private double launchBudget;
        /// <summary>
        /// Null when no container is registered yet or when the saved state could not be used. Its
        /// Status decides which commands, events and displays apply.
        /// </summary>
        private ExperimentContainerState state;
        /// <summary>
        /// A copy of the saved node made before it was parsed. While it is non-null,
        /// EnsureRegistered, EnsureLaunchBudget and every Try method return early, and OnSave
        /// writes this copy instead of current values.
        /// </summary>
        private ConfigNode incompatibleState;
        /// <summary>
        /// Update hands a finished result only to a manager whose assignedEngineer equals this name
        /// and whose crew still includes a valid engineer of this name.
        /// </summary>
        [KSPField(isPersistant = true)]
        public string responsibleEngineer = "";
        /// <summary>
        /// Compared with the manager part's persistentId when Update looks for the science store
        /// that receives a finished result.
        /// </summary>
        [KSPField(isPersistant = true)]
        public uint responsibleManagerId;
        /// <summary>
        /// Time.realtimeSinceStartup value before which Update makes no new delivery attempt, so
        /// tries are spaced 2 seconds of real time apart.
        /// </summary>
        private double nextReportDelivery;
        /// <summary>
        /// The one result this container holds. Once OnLoad has passed ValidateScienceState, it is
        /// non-null exactly when the state is Finalized.
        /// </summary>
        private ScienceData scienceData;
        /// <summary>
        /// Set while the stock result dialog is open. ReviewData will not open a second one, and
        /// every dialog callback clears it again.
        /// </summary>
        private KSP.UI.Screens.Flight.Dialogs.ExperimentsResultDialog resultsDialog;
        /// <summary>
        /// Latch for LogError. It is reset only when the part starts in the editor, so each module
        /// logs at most one error in flight.
        /// </summary>
        private bool diagnosticLogged;
        /// <summary>
        /// Set by OnLoad for a run saved as Running. RebaseCheckpoint, TryStartRun, TryFinalize,
        /// DiscardResult and editor start clear it.
        /// </summary>
        private bool checkpointRebasePending;
        /// <summary>
        /// Last text built by TracePersonnelSelector, kept so an unchanged snapshot is not handled
        /// twice.
        /// </summary>
        private string personnelTraceSnapshot = "";
        /// <summary>
        /// This flag and ElectricalWorkReady are set back to false at the start of every OnLoad, so
        /// their values never carry over a reload.
        /// </summary>
        internal bool ElectricityBlocked;
        internal bool ElectricalWorkReady;

        internal ExperimentContainerState State
        {
            get { return state; }
        }

        internal bool HasIncompatibleState
        {
            get { return incompatibleState != null; }
        }

        internal bool CheckpointRebasePending
        {
            get { return checkpointRebasePending; }
        }

        internal ScienceData ScienceData
        {
            get { return scienceData; }
        }

        /// <summary>
        /// Never returns null: with no state it yields an empty array, so callers can enumerate it
        /// without a check.
        /// </summary>
        public IReadOnlyList<TelescopeCapture> TelescopeObservations
        {
            get { return state?.TelescopeObservations ?? Array.Empty<TelescopeCapture>(); }
        }

        /// <summary>
        /// Loading runs in a fixed order: it cancels any pending animation preparation, loads the
        /// base fields, chooses the experiment id, clears all run data, reads the container state
        /// and any held result, and then checks the launch budget keys. A failure at any stage
        /// leaves state and scienceData null and keeps a copy of the node for OnSave. For example,
        /// a node with a valid Running state and one matching ScienceData node is loaded as
        /// Finalized by ValidateScienceState.
        /// </summary>
        public override void OnLoad(ConfigNode node)
        {
            // Cancelling first means no animation preparation started before a reload can finish
            // against the newly loaded state.
            StationExperimentAnimationPreparation.Cancel(this);
            ElectricityBlocked = false;
            ElectricalWorkReady = false;
            base.OnLoad(node);
            surfaceEnabled = StationExperimentEnvironment.SurfaceCapability(node, surfaceEnabled);
            // A node with this name is applied through base.OnLoad and SurfaceCapability only;
            // returning here keeps the current run state, budget and result as they are.
            if (node.name == "CURRENTUPGRADE")
            {
                return;
            }

            // Parts without an editor family always take their experiment id from the part prefab,
            // so a saved id cannot move them to another experiment.
            experimentID = string.IsNullOrEmpty(editorExperimentFamily)
                ? FixedExperimentId()
                : node.GetValue("experimentID") ?? experimentID;
            // Everything is cleared before reading, so if the node holds no state, or a check
            // fails below, nothing from an earlier load stays behind.
            state = null;
            launchBudget = 0d;
            launchExperiment = "";
            incompatibleState = null;
            scienceData = null;
            manuallyPaused = false;
            // The copy is taken before the codec reads the node, so any failure below can keep the
            // untouched original for OnSave to write back verbatim.
            var originalState = node.CreateCopy();
            // Three outcomes are handled: Valid fills restored, Invalid gives an error text, and
            // any other result means no container state was saved, which is only a problem if a
            // ScienceData node is present.
            var readResult = ExperimentContainerStateCodec.Read(node, experimentID, out var restored,
                out var error);
            if (readResult == ExperimentContainerReadResult.Valid)
            {
                state = restored;
                // A manual pause is only restored for a Running container; in any other status a
                // saved pause flag is ignored.
                manuallyPaused = state?.Status == ExperimentContainerStatus.Running
                    && bool.TryParse(node.GetValue("manuallyPaused"), out var paused) && paused;
                // Both the parsing of ScienceData and ValidateScienceState can throw, and either
                // one makes the whole container incompatible.
                try
                {
                    var dataNodes = node.GetNodes("ScienceData");
                    // At most one result is held per container; a second ScienceData node makes
                    // the whole saved state unusable rather than picking one of them.
                    if (dataNodes.Length > 1)
                    {
                        throw new InvalidOperationException("Container contains more than one ScienceData node.");
                    }
                    if (dataNodes.Length == 1)
                    {
                        scienceData = new ScienceData(dataNodes[0]);
                    }
                    // This call may turn a Running state that already holds data into Finalized,
                    // or it may throw when status, data and subject do not agree.
                    ValidateScienceState();
                }
                catch (Exception exception)
                {
                    state = null;
                    scienceData = null;
                    // A container whose science state fails validation keeps its saved node
                    // unchanged and runs with a null state, so no later step can overwrite or lose
                    // that data.
                    incompatibleState = originalState;
                    LogError("Container science state was preserved but disabled: " + exception.Message);
                    return;
                }
                // A run loaded in Running status waits for a checkpoint rebase, so time spent
                // while the vessel was unloaded is handled by that rebase and not credited
                // directly.
                checkpointRebasePending = state?.Status == ExperimentContainerStatus.Running;
            }
            else if (readResult == ExperimentContainerReadResult.Invalid)
            {
                // The codec rejected the node, so the untouched copy is held and the container
                // stays disabled with a null state.
                incompatibleState = originalState;
                LogError("Container state was preserved but disabled: " + error);
            }
            else if (node.GetNodes("ScienceData").Length != 0)
            {
                // A result with no container state to back it cannot be matched to any run, so the
                // node is held unchanged rather than dropped.
                incompatibleState = originalState;
                LogError("ScienceData exists without a registered container state.");
            }
            // These keys are checked even after the Invalid branch, and a bad pair replaces any
            // state that was loaded as valid above.
            if (node.HasValue(LaunchBudgetKey) || node.HasValue(LaunchExperimentKey))
            {
                // Both launch keys must appear exactly once, name this experiment, and hold a
                // finite positive number; otherwise everything loaded above is discarded and the
                // raw node is preserved.
                if (node.GetValues(LaunchBudgetKey).Length != 1
                    || node.GetValues(LaunchExperimentKey).Length != 1
                    || node.GetValue(LaunchExperimentKey) != experimentID
                    || !double.TryParse(node.GetValue(LaunchBudgetKey), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out launchBudget)
                    || !ExperimentContainerState.Finite(launchBudget)
                    || launchBudget <= 0)
                {
                    state = null;
                    scienceData = null;
                    incompatibleState = originalState;
                    LogError("Invalid launch research budget was preserved but disabled.");
                    return;
                }
                // The id is recorded only after every check has passed, so a budget that failed
                // the checks never counts as fixed.
                launchExperiment = experimentID;
            }
        }

        /// <summary>
        /// In flight, start fixes the budget, registers a missing container and refreshes the
        /// window at once. In the editor it instead wipes every piece of run data that a craft
        /// loaded from a flight save could carry.
        /// </summary>
        public override void OnStart(StartState startState)
        {
            base.OnStart(startState);
            // In the editor no run state exists; clearing it here keeps a craft loaded from a
            // flight save from carrying a run or budget into a new launch.
            if (startState == StartState.Editor)
            {
                launchBudget = 0d;
                launchExperiment = "";
                state = null;
                manuallyPaused = false;
                incompatibleState = null;
                diagnosticLogged = false;
                checkpointRebasePending = false;
                scienceData = null;
                return;
            }
            // Scenes other than the editor and flight only run the base start.
            if (!HighLogic.LoadedSceneIsFlight)
            {
                return;
            }
            // The budget is fixed before registration; both steps return early while an
            // incompatible node is held.
            EnsureLaunchBudget();
            EnsureRegistered();
            // Running Update right away fills the window fields before the first frame would.
            Update();
        }

        public override void OnSave(ConfigNode node)
        {
            base.OnSave(node);
            // These markers come before both early returns, so editor saves and incompatible saves
            // carry them as well.
            node.SetValue("koffeePowerSchema", "1", true);
            node.SetValue("koffeePowerProvider", StationBackgroundElectricity.ProviderId, true);
            node.SetValue("surfaceEnabled", surfaceEnabled.ToString(), true);
            // Old ScienceData nodes are removed first so the node never holds more than one
            // result, which OnLoad would reject.
            node.RemoveNodes("ScienceData");
            // Editor saves strip launch budget, container state and pause flag, so each launch
            // starts unregistered and fixes its budget again in flight.
            if (HighLogic.LoadedSceneIsEditor)
            {
                node.RemoveValues(LaunchBudgetKey);
                node.RemoveValues(LaunchExperimentKey);
                ExperimentContainerStateCodec.Remove(node);
                // Only family parts need the chosen id in the node, because fixed parts get their
                // id from the prefab on every load.
                if (!string.IsNullOrEmpty(editorExperimentFamily))
                {
                    node.SetValue("experimentID", experimentID, true);
                }
                node.RemoveValues("manuallyPaused");
                return;
            }
            // While the state is incompatible, the preserved node is written back unchanged and
            // nothing from this session is saved.
            if (incompatibleState != null)
            {
                ExperimentContainerStateCodec.CopyRaw(incompatibleState, node);
                return;
            }
            // Flight saves fix the budget and register a container first, so the written node
            // carries both even if Update has not run since load.
            if (HighLogic.LoadedSceneIsFlight)
            {
                EnsureLaunchBudget();
                EnsureRegistered();
            }
            if (launchBudget > 0)
            {
                // The "R" round-trip format with invariant culture lets OnLoad parse back exactly
                // the same double on any locale.
                node.SetValue(LaunchBudgetKey,
                    launchBudget.ToString("R", CultureInfo.InvariantCulture), true);
                node.SetValue(LaunchExperimentKey, launchExperiment, true);
            }
            // The container state is written first and the result after it; OnLoad checks the two
            // against each other when they are read back.
            if (state != null)
            {
                ExperimentContainerStateCodec.Write(node, state);
                // The pause flag is only saved as true while Running, matching the rule OnLoad
                // uses to restore it.
                node.SetValue("manuallyPaused",
                    (manuallyPaused && state.Status == ExperimentContainerStatus.Running)
                        .ToString(), true);
            }
            // AddNode follows the earlier RemoveNodes, so the saved node holds exactly one
            // ScienceData whenever a result is held.
            if (scienceData != null)
            {
                scienceData.Save(node.AddNode("ScienceData"));
            }
        }

        /// <summary>
        /// Each frame in flight, Update registers a missing container, tries to deliver a finished
        /// result, rebases the checkpoint while the run is paused, then rebuilds the scientist
        /// selector, all display fields and event visibility from a fresh runtime snapshot. It does
        /// nothing outside flight or while the vessel is unloaded.
        /// </summary>
        public void Update()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null || !vessel.loaded)
            {
                return;
            }

            // Registration is retried every frame, so a part that had no flightID at start gets
            // its container as soon as it has one.
            EnsureRegistered();
            // A finalized, non-physical result is moved to the responsible manager's science
            // store, tried at most every 2 seconds of real time, and only while the recorded
            // engineer is still a valid crew member on the vessel.
            if (scienceData != null && state?.Status == ExperimentContainerStatus.Finalized
                && !ScienceReportPolicy.Physical(this)
                && Time.realtimeSinceStartup >= nextReportDelivery)
            {
                nextReportDelivery = Time.realtimeSinceStartup + 2f;
                // All three conditions must hold together. For example, if the recorded engineer
                // has left the vessel, no manager matches and the result stays here until the next
                // try two seconds later.
                var manager = ExperimentManagerService.Managers(vessel)
                    .FirstOrDefault(m => m.part.persistentId == responsibleManagerId
                        && m.assignedEngineer == responsibleEngineer
                        && vessel.GetVesselCrew().Any(c => c.name == responsibleEngineer && ExperimentManagerService.ValidEngineer(c)));
                // With no matching manager, or a manager part without a store, nothing moves and
                // the attempt is simply repeated later.
                var store = manager?.part.FindModuleImplementing<ModuleKoffeeScienceStore>();
                if (store != null)
                {
                    ScienceReportTransfer.Move(new[] { this }, store, scienceData, false);
                }
            }

            // The review event is refreshed after the delivery attempt, so the review button
            // reflects whether a result is still held here.
            RefreshReviewEvent();

            // Environment pauses rebase the checkpoint each frame, so paused time is never
            // credited as research time.
            if (state?.Status == ExperimentContainerStatus.Running
                && state.HasContextBinding && !state.WorkComplete()
                && StationExperimentCatalogLoader.Current.TryGet(experimentID, out var environmentDefinition))
            {
                // Any reason other than None counts as an environment pause here, and this path
                // has no exception for electricity.
                var currentPauseReason = StationExperimentEnvironment.Evaluate(environmentDefinition, state,
                    vessel, StationExperimentRuntime.CurrentSituation(vessel), part);
                if (currentPauseReason != StationExperimentPauseReason.None)
                {
                    RebaseCheckpoint(Planetarium.GetUniversalTime(),
                        StationExperimentRuntime.CurrentBody(vessel), StationExperimentRuntime.CurrentSituation(vessel));
                }
            }
            // The snapshot is captured with candidates included, and only the entry whose Module
            // is this instance is used; it is null when the runtime returns no entry for it.
            var snapshot = StationExperimentRuntime.Capture(vessel, this, includeCandidates: true)
                .FirstOrDefault(e => e.Module == this);
            // A lack of electricity is left out of the rebase here, so that pause reason does not
            // move the checkpoint on this path.
            if (snapshot != null && snapshot.State?.Status == ExperimentContainerStatus.Running
                && !snapshot.WorkComplete && snapshot.PauseReason != StationExperimentPauseReason.None
                && snapshot.PauseReason != StationExperimentPauseReason.NoElectricity)
            {
                RebaseCheckpoint(Planetarium.GetUniversalTime(),
                    StationExperimentRuntime.CurrentBody(vessel),
                    StationExperimentRuntime.CurrentSituation(vessel));
            }

            bodiesDisplay = StationExperimentEnvironment.Bodies(snapshot?.Definition);
            atmosphereDisplay = StationExperimentEnvironment.Atmosphere(experimentID);
            surfaceDisplay = StationExperimentEnvironment.Surface(state);
            contextDisplay = StationExperimentEnvironment.Context(state);
            equipmentDisplay = StationExperimentEquipment.Description(snapshot?.Definition);
            // Available is the only status in which the assign, release, discard and start events
            // can be offered.
            bool personnelInstalled = snapshot?.State?.Status == ExperimentContainerStatus.Available;
            // With no snapshot the candidate list is empty, and the code below then falls back to
            // the empty key and the None label.
            var candidates = snapshot?.SelectableScientists.ToArray() ?? Array.Empty<StationScientistCandidate>();
            // If the selected key is no longer offered, the current assignment's scientist and
            // laboratory is preferred, then the first candidate, then an empty key.
            if (!candidates.Any(c => CandidateKey(c) == scientistCandidate))
            {
                var maintained = candidates.FirstOrDefault(c => c.Scientist.name == state?.AssignedKerbalName
                    && c.Seat.persistentId == state?.AssignedLaboratoryPersistentId);
                // The candidate type's default has a null Scientist, so this check tells whether a
                // match was found. Example: offered keys "12:A" and "34:B", a run assigned to B in
                // lab 34, and an old key "12:C" gives the key "34:B".
                scientistCandidate = maintained.Scientist != null
                    ? CandidateKey(maintained)
                    : candidates.Length > 0 ? CandidateKey(candidates[0]) : "";
            }
            bool lifecycleVisible = snapshot?.State?.Status == ExperimentContainerStatus.Running;
            // The selector is shown only in Available or Running status and is hidden in every
            // other status, including when there is no snapshot.
            Fields["scientistCandidate"].guiActive = personnelInstalled || lifecycleVisible;
            // While running, the selector is locked to the assigned scientist so the choice cannot
            // drift from the active run.
            if (lifecycleVisible)
            {
                // Built in the same form as CandidateKey, from the state's laboratory id and
                // kerbal name; lab 34 and kerbal B give "34:B".
                scientistCandidate = state.AssignedLaboratoryPersistentId
                    .ToString(CultureInfo.InvariantCulture) + ":" + state.AssignedKerbalName;
                StationPersonnelSelector.Refresh(Fields["scientistCandidate"], new[] { scientistCandidate },
                    new[] { state.AssignedKerbalName }, false);
            }
            else
            {
                // With no candidates, a single option with an empty key and the None label is
                // offered, so the control always has at least one entry.
                StationPersonnelSelector.Refresh(Fields["scientistCandidate"],
                    candidates.Length == 0 ? new[] { "" } : candidates.Select(CandidateKey).ToArray(),
                    candidates.Length == 0 ? new[] { None() } : candidates.Select(c => c.Scientist.name).ToArray(),
                    personnelInstalled);
            }
            // The localization key ends in the status name. A null state gives "Incompatible", a
            // manually paused Running run gives "Paused", and Finalized gives
            // "#Koffee_Experiment_Status_Finalized".
            experimentStatus = Localizer.Format("#Koffee_Experiment_Status_"
                + (state == null ? "Incompatible" : (lifecycleVisible && manuallyPaused ? "Paused" : state.Status.ToString())));
            scientistDisplay = string.IsNullOrEmpty(state?.AssignedKerbalName)
                ? None() : state.AssignedKerbalName;
            laboratoryRequirementDisplay = snapshot?.Definition == null
                ? None() : KoffeeResearchDisplay.Laboratory(snapshot.Definition.LabCapability);
            laboratoryDisplay = snapshot?.AssignedLaboratory?.part.partInfo?.title ?? None();
            // The stored slot counts from zero and is shown counting from one, so slot 0 appears
            // as "1".
            slotDisplay = state?.HasSlotBinding == true
                ? (state.AssignedLaboratorySlot + 1).ToString(CultureInfo.InvariantCulture) : None();
            // Example: 150 accumulated of 600 required points shows "25.0 %". A missing snapshot
            // or a non-positive requirement shows None, so the code never divides by zero.
            progressDisplay = snapshot == null || snapshot.RequiredPoints <= 0 ? None()
                : (100d * snapshot.AccumulatedPoints
                    / snapshot.RequiredPoints).ToString("0.0", CultureInfo.CurrentCulture) + " %";
            // When no candidate has the current key, this is the default value, and a null
            // scientist is passed to the presentation.
            var displayedCandidate = candidates.FirstOrDefault(c => CandidateKey(c) == scientistCandidate);
            var presentation = new StationResearchPresentation(this, snapshot?.Definition, snapshot?.State,
                displayedCandidate.Scientist);
            specialtiesDisplay = KoffeeResearchDisplay.Specialties(presentation.Profile);
            categoryDisplay = presentation.Category.HasValue
                ? KoffeeResearchDisplay.Category(presentation.Category.Value) : KoffeeResearchDisplay.Unknown;
            researchWorkerDisplay = presentation.Profile == null ? KoffeeResearchDisplay.Unknown
                : Localizer.Format("#Koffee_Research_Worker",
                    presentation.Affinity.ToString(CultureInfo.InvariantCulture),
                    presentation.Level.ToString(CultureInfo.InvariantCulture));
            // A rate of 0 or less shows Unknown; any other rate is shown per minute with one
            // decimal in the player's culture.
            rateDisplay = presentation.RatePerMinute > 0
                ? presentation.RatePerMinute.ToString("0.0", CultureInfo.CurrentCulture) + " RP/min"
                : KoffeeResearchDisplay.Unknown;
            effectiveTimeDisplay = presentation.RemainingSeconds.HasValue
                ? KerbalWorkState.FormatDuration(presentation.RemainingSeconds.Value)
                : KoffeeResearchDisplay.Unknown;
            // Remaining time is only shown when work is complete or the run is active and not
            // paused, because a paused run has no meaningful finish time.
            remainingDisplay = presentation.Complete || (lifecycleVisible && snapshot != null
                && snapshot.PauseReason == StationExperimentPauseReason.None)
                    ? effectiveTimeDisplay : KoffeeResearchDisplay.Unknown;
            pauseDisplay = snapshot == null ? None() : StationExperimentEquipment.PauseText(snapshot.PauseReason,
                snapshot.Definition);
            // An empty string means the solar acquisition is ready; any other value replaces the
            // pause text with its error message.
            string solarReadiness = personnelInstalled && snapshot?.Definition != null
                ? StationSolarAcquisition.Readiness(snapshot.Definition, vessel, part,
                    Planetarium.GetUniversalTime())
                : "";
            if (solarReadiness != "")
            {
                pauseDisplay = StationSolarAcquisition.Error(solarReadiness);
            }
            // Outside a run, the normalization above always picks a candidate's key whenever one
            // is offered, so this is false in Available status only when no candidate is offered.
            bool hasValidCandidate = candidates.Any(c => CandidateKey(c) == scientistCandidate);
            bool telescopeObservation = snapshot?.Definition != null
                && StationTelescopeObservation.Required(snapshot.Definition);
            // Opening a telescope observation needs an experiment that requires one and an empty
            // readiness result.
            SetEvent("OpenTelescopeObservation",
                telescopeObservation && StationTelescopeObservation.Readiness(this) == "");
            SetEvent("DiscardTelescopeObservation",
                telescopeObservation && personnelInstalled && state?.TelescopeCapture != null);
            SetEvent("AssignScientist", personnelInstalled && hasValidCandidate);
            SetEvent("ReleaseScientist", personnelInstalled && state.HasAssignment);
            // Stop and Resume rule each other out through manuallyPaused, and comparing with false
            // also hides both when there is no snapshot.
            SetEvent("StopExperiment", lifecycleVisible && !manuallyPaused
                && snapshot?.WorkComplete == false);
            SetEvent("ResumeExperiment", lifecycleVisible && manuallyPaused
                && snapshot?.WorkComplete == false);
            // A pending animation preparation hides Start, shows Cancel and replaces whatever
            // pause text was set above.
            bool animationPreparation = StationExperimentAnimationPreparation.Pending(this);
            SetEvent("CancelAnimationPreparation", animationPreparation);
            if (animationPreparation)
            {
                pauseDisplay = Localizer.Format("#Koffee_Animation_Preparing");
            }
            // Start needs an Available container with an assignment, a solar readiness of empty or
            // "LidClosed", a recorded capture when a telescope observation is required, and a
            // manager that Select returns at the current time.
            SetEvent("StartExperiment", !animationPreparation && personnelInstalled && state.HasAssignment
                && (solarReadiness == "" || solarReadiness == "LidClosed")
                && (!telescopeObservation || state.TelescopeCapture != null)
                && ExperimentManagerService.Select(vessel, Planetarium.GetUniversalTime(), false,
                    out _) != null);
        }

        [KSPEvent(guiActive = true, guiName = "#Koffee_Telescope_Open")]
        public void OpenTelescopeObservation()
        {
            StationTelescopeObservation.Open(this);
        }

        /// <summary>
        /// A capture is discarded only while the container is Available and no incompatible node is
        /// held; the window is refreshed either way.
        /// </summary>
        [KSPEvent(guiActive = true, guiName = "#Koffee_Telescope_Discard")]
        public void DiscardTelescopeObservation()
        {
            if (state?.Status == ExperimentContainerStatus.Available && incompatibleState == null)
            {
                state = state.DiscardTelescopeCapture();
            }
            Update();
        }

        /// <summary>
        /// Every check must pass before the state is touched: the flight scene, a loaded vessel, a
        /// live part still on the vessel, the matching container and revision, the definition's
        /// telescope rules, and the target body. The status rule accepts an Available container, or
        /// a container in another status that already holds a capture. On success the event is
        /// published with the new state's container id.
        /// </summary>
        internal bool TryRecordTelescopeCapture(Guid containerId, long revision,
            TelescopeCapture capture)
        {
            // A capture is accepted only for the same container and revision it was opened for, so
            // a capture from an earlier state cannot be applied after the container has changed.
            if (!HighLogic.LoadedSceneIsFlight || vessel?.loaded != true
                || state == null || incompatibleState != null || state.ContainerId != containerId
                || state.Revision != revision
                || (state.Status != ExperimentContainerStatus.Available && state.TelescopeCapture == null)
                || part.State == PartStates.DEAD || !vessel.parts.Contains(part)
                || !StationExperimentCatalogLoader.Current.TryGet(experimentID, out var definition)
                || !StationTelescopeObservation.Required(definition)
                || !StationTelescopeObservation.CaptureMatches(capture, definition)
                || !definition.AllowsBody(capture.Target)
                || StationTelescopeObservation.Readiness(this) != "")
            {
                return false;
            }
            // The state rejects a capture it cannot accept by throwing InvalidOperationException,
            // which is reported as a refused capture.
            try
            {
                state = state.RecordTelescopeCapture(capture);
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            TelescopeObservationEvents.Publish(state.ContainerId, experimentID, capture);
            return true;
        }

        /// <summary>
        /// Calls to this method and TracePersonnel are compiled only when
        /// KOFFEE_PERSONNEL_DIAGNOSTICS is defined; they vanish otherwise.
        /// </summary>
        [System.Diagnostics.Conditional("KOFFEE_PERSONNEL_DIAGNOSTICS")]
        private void TracePersonnelSelector(string observedCandidate,
            StationScientistCandidate[] candidates)
        {
            // Any exception while building the trace is swallowed, so diagnostics never throw into
            // the code that calls them.
            try
            {
                var field = Fields["scientistCandidate"];
                var choice = field.uiControlFlight as UI_ChooseOption;
                string snapshot = "observed=" + observedCandidate
                    + "; effective=" + scientistCandidate
                    + "; candidates=[" + string.Join(",", candidates.Select(CandidateKey)) + "]"
                    + "; options=[" + string.Join(",", choice?.options ?? Array.Empty<string>()) + "]"
                    + "; display=[" + string.Join(",", choice?.display ?? Array.Empty<string>()) + "]"
                    + "; enabled=" + choice?.controlEnabled
                    + "; " + PersonnelState();
                // An unchanged snapshot is skipped so tracing each frame does not repeat itself.
                if (snapshot == personnelTraceSnapshot)
                {
                    return;
                }
                personnelTraceSnapshot = snapshot;
            }
            catch (Exception)
            {
            }
        }

        private string PersonnelState()
        {
            return "status=" + state?.Status
                + "; assigned=" + (state?.AssignedKerbalName ?? "<none>")
                + "; lab=" + state?.AssignedLaboratoryPersistentId
                + "; slot=" + state?.AssignedLaboratorySlot
                + "; paused=" + manuallyPaused;
        }

        [System.Diagnostics.Conditional("KOFFEE_PERSONNEL_DIAGNOSTICS")]
        private void TracePersonnel(string action, string details, bool includePeers)
        {
            try
            {
                // Peers list every experiment module on the vessel, this one included, each as id,
                // container id and personnel state.
                string peers = includePeers && vessel?.parts != null
                    ? string.Join(" | ", vessel.parts.SelectMany(p => p.Modules.OfType<ModuleKoffeeExperiment>())
                        .Select(m => m.experimentID + ":" + m.state?.ContainerId + ":" + m.PersonnelState()))
                    : "";
                UnityEngine.Debug.Log("[Koffee][PersonnelTrace] " + action
                    + "; UT=" + Planetarium.GetUniversalTime().ToString("R", CultureInfo.InvariantCulture)
                    + "; vessel=" + vessel?.vesselName
                    + "; flightID=" + part?.flightID
                    + "; experiment=" + experimentID
                    + "; container=" + state?.ContainerId + "; run=" + state?.RunId
                    + "; " + PersonnelState() + "; " + details
                    + (includePeers ? "; peers=[" + peers + "]" : ""));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The localized placeholder shown wherever a value is missing.
        /// </summary>
        private static string None()
        {
            return Localizer.Format("#Koffee_Manager_None");
        }

        /// <summary>
        /// The key joins the laboratory seat's persistentId and the scientist name, for example
        /// "1234:Name", so one scientist in two labs gives two separate choices.
        /// </summary>
        private static string CandidateKey(StationScientistCandidate candidate)
        {
            // Both parts use the invariant culture, so the same seat and scientist always give the
            // same key on any locale.
            return candidate.Seat.persistentId.ToString(CultureInfo.InvariantCulture)
                + ":" + candidate.Scientist.name;
        }

        /// <summary>
        /// An event name with no matching event is ignored instead of throwing.
        /// </summary>
        private void SetEvent(string name, bool enabled)
        {
            if (Events[name] != null)
            {
                Events[name].active = enabled;
            }
        }

        /// <summary>
        /// Only failures show a message, for 5 seconds; Update always runs afterwards, so the
        /// window reflects the command's outcome either way.
        /// </summary>
        private void Notify(bool success, string error)
        {
            if (!success)
            {
                ScreenMessages.PostScreenMessage(error, 5f, ScreenMessageStyle.UPPER_LEFT);
            }
            Update();
        }

        [KSPEvent(guiActive = true, guiName = "#Koffee_PAW_Assign", groupName = "ScientistAssignment",
            groupDisplayName = "#Koffee_Experiment_SelectScientist", groupStartCollapsed = false)]
        public void AssignScientist()
        {
            // A fresh snapshot is used instead of the one from the last frame. If the selected key
            // matches no candidate, an empty name and seat id 0 are passed on and the command
            // decides the outcome.
            var snapshot = StationExperimentRuntime.Capture(vessel, null, true)
                .FirstOrDefault(e => e.Module == this);
            var candidate = snapshot == null
                ? default(StationScientistCandidate)
                : snapshot.SelectableScientists.FirstOrDefault(c => CandidateKey(c) == scientistCandidate);
            // Guid.Empty stands for no container when the state is null.
            bool success = StationExperimentCommands.Assign(this, state?.ContainerId ?? Guid.Empty,
                candidate.Scientist?.name ?? "", candidate.Seat?.persistentId ?? 0, out string error);
            Notify(success, error);
        }

        [KSPEvent(guiActive = true, guiName = "#Koffee_Station_Clear", groupName = "ScientistAssignment",
            groupDisplayName = "#Koffee_Experiment_SelectScientist", groupStartCollapsed = false)]
        public void ReleaseScientist()
        {
            bool success = StationExperimentCommands.ClearAssignment(this, state?.ContainerId ?? Guid.Empty, out string error);
            Notify(success, error);
        }

        [KSPEvent(guiActive = true, guiName = "#Koffee_Animation_Cancel")]
        public void CancelAnimationPreparation()
        {
            StationExperimentAnimationPreparation.Cancel(this);
        }

        /// <summary>
        /// Cancelling on destroy keeps a pending animation preparation from outliving its module.
        /// </summary>
        private void OnDestroy()
        {
            StationExperimentAnimationPreparation.Cancel(this);
        }

        [KSPEvent(guiActive = true, guiName = "#Koffee_Station_Start")]
        public void StartExperiment()
        {
            bool success = StationExperimentCommands.Start(this, state?.ContainerId ?? Guid.Empty, out string error);
            Notify(success, error);
        }

        [KSPEvent(guiActive = true, guiName = "#Koffee_Station_Stop")]
        public void StopExperiment()
        {
            bool success = StationExperimentCommands.SetPaused(this, state?.ContainerId ?? Guid.Empty, true, out string error);
            Notify(success, error);
        }

        [KSPEvent(guiActive = true, guiName = "#Koffee_Station_Resume")]
        public void ResumeExperiment()
        {
            bool success = StationExperimentCommands.SetPaused(this, state?.ContainerId ?? Guid.Empty, false, out string error);
            Notify(success, error);
        }

        /// <summary>
        /// Resuming requires the equipment to pass its check, while pausing is always allowed on a
        /// Running, unfinished run.
        /// </summary>
        internal bool TrySetPaused(bool paused, double now, out string error)
        {
            // The error is preset so that every early return reports an unavailable container.
            error = Localizer.Format("#Koffee_Station_Error_ContainerUnavailable");
            if (state?.Status != ExperimentContainerStatus.Running || incompatibleState != null
                || !ExperimentContainerState.Finite(now)
                || !StationExperimentCatalogLoader.Current.TryGet(experimentID, out var definition)
                || state.WorkComplete())
            {
                return false;
            }
            if (!paused)
            {
                // Only resuming is checked against the equipment; a failed check returns that
                // pause text and leaves the pause flag unchanged.
                var reason = StationExperimentEquipment.Evaluate(definition, vessel, part);
                if (reason != StationExperimentPauseReason.None)
                {
                    error = StationExperimentEquipment.PauseText(reason, definition);
                    return false;
                }
            }
            // The checkpoint is only rebased when the pause state really changes, so repeated
            // clicks do not move it.
            if (manuallyPaused != paused)
            {
                manuallyPaused = paused;
                // The notification receives ManuallyPaused when pausing, and the current
                // environment reason when resuming.
                StationExperimentNotifications.Observe(state, vessel.vesselName ?? "",
                    paused ? StationExperimentPauseReason.ManuallyPaused
                        : StationExperimentEnvironment.Evaluate(definition, state,
                            vessel, StationExperimentRuntime.CurrentSituation(vessel), part));
                // On resume, rebasing to now keeps the manually paused interval out of the
                // credited research time.
                RebaseCheckpoint(now, StationExperimentRuntime.CurrentBody(vessel),
                    StationExperimentRuntime.CurrentSituation(vessel));
            }
            error = "";
            return true;
        }


        [KSPEvent(guiActive = true, guiName = "#Koffee_Station_ReviewExperiment")]
        public void ReviewExperiment()
        {
            ReviewData();
        }
        /// <summary>
        /// Assignment works only on an Available container and needs a kerbal whose name, trait and
        /// level pass the definition's personnel rules; the laboratory id is stored with the
        /// assignment.
        /// </summary>
        internal bool TryAssignScientist(ProtoCrewMember kerbal, StationExperimentDefinition definition,
            uint laboratoryPersistentId, out string error)
        {
            error = "";
            if (state == null || incompatibleState != null || state.Status != ExperimentContainerStatus.Available)
            {
                error = Localizer.Format("#Koffee_Station_Error_ContainerUnavailable");
                return false;
            }
            if (kerbal == null || !StationPersonnelRules.Valid(kerbal.name, kerbal.trait, kerbal.experienceLevel,
                    definition.Personnel.Trait, definition.Personnel.MinimumLevel))
            {
                error = Localizer.Format("#Koffee_Station_Error_PersonnelRequirement");
                return false;
            }
            // The kerbal name also serves as the display name.
            state = state.Assign(kerbal.name, kerbal.name, laboratoryPersistentId);
            return true;
        }

        internal bool TryClearScientist(out string error)
        {
            error = "";
            // The same error is reported for any status other than Available, and also for a
            // missing or incompatible state.
            if (state == null || incompatibleState != null
                || state.Status != ExperimentContainerStatus.Available)
            {
                error = Localizer.Format("#Koffee_Station_Error_ClearAfterStart");
                return false;
            }
            state = state.ClearAssignment();
            return true;
        }

        /// <summary>
        /// Checks run in a fixed order: readiness, research preparation, telescope capture,
        /// environment, biome, and the surface and solar captures. The state is replaced only after
        /// every check has passed, so a failure at any step leaves the container exactly as it was.
        /// Captured readings are added to the started run, the run is bound to its surface or
        /// situation, and both continuity observers see the new state.
        /// </summary>
        internal bool TryStartRun(double now, string body, string situation,
            int laboratorySlot, out string error)
        {
            error = "";
            if (state == null || incompatibleState != null
                || state.Status != ExperimentContainerStatus.Available || !state.HasAssignment)
            {
                error = Localizer.Format("#Koffee_Station_Error_ContainerNotReady");
                return false;
            }
            // Research preparation fixes the budget and checks the scientist before any
            // environment capture is taken.
            if (!TryPrepareResearch(now, out var definition, out var scientist, out var profile, out double required))
            {
                error = Localizer.Format("#Koffee_Station_Error_ContainerNotReady");
                return false;
            }
            if (!StationTelescopeObservation.Matches(state, definition))
            {
                error = Localizer.Format("#Koffee_Telescope_CaptureRequired");
                return false;
            }
            var reason = StationExperimentEnvironment.Evaluate(definition, state, vessel, situation, part);
            if (reason != StationExperimentPauseReason.None)
            {
                error = StationExperimentEquipment.PauseText(reason, definition);
                return false;
            }
            string biome = "";
            bool interior = false;
            // Only landed runs need a biome; a failed lookup stops the start because the surface
            // context cannot be verified.
            if (situation == "SrfLanded" && !StationExperimentEnvironment.TryBiome(
                    vessel.mainBody, vessel.latitude, vessel.longitude, out biome, out interior))
            {
                error = Localizer.Format("#Koffee_Station_Pause_SurfaceContextUnverified");
                return false;
            }
            // The surface capture writes its own error text through the out parameter.
            if (!StationSurfaceAcquisition.TryCapture(definition, vessel, part, now,
                out var surfaceCapture, out error))
            {
                return false;
            }
            // Either reading may be null, and only readings that are present are recorded below.
            var temperature = StationExperimentReadings.Capture(definition, vessel, part, now);
            var pressure = StationExperimentReadings.CapturePressure(definition, vessel, part, now);
            // The run id is created before the solar capture so that capture is bound to this run.
            var runId = Guid.NewGuid();
            if (!StationSolarAcquisition.TryCapture(definition, vessel, part, runId, now, body,
                situation, out var solarCapture, out error))
            {
                return false;
            }
            // Captured readings are recorded only after Start, so they belong to the new run.
            state = state.Start(runId, now, body, situation, laboratorySlot,
                definition.ScienceCategory, required, profile.Score(definition.ScienceCategory),
                scientist.experienceLevel);
            if (temperature != null)
            {
                state = state.RecordTemperature(temperature);
            }
            if (pressure != null)
            {
                state = state.RecordPressure(pressure);
            }
            if (surfaceCapture != null)
            {
                state = state.RecordSurfaceCapture(surfaceCapture);
            }
            if (solarCapture != null)
            {
                state = state.RecordSolarCapture(solarCapture);
            }
            // Landed runs bind to the body and biome; orbital runs bind to their situation only
            // when there is no solar capture requirement.
            if (situation == "SrfLanded")
            {
                state = state.BindSurface(body, biome, interior);
            }
            else if (!StationSolarAcquisition.Required(definition)
                && ExperimentContainerState.CanBindSituation(situation))
            {
                state = state.BindSituation(body, situation);
            }
            // The continuity observers receive the state after binding, so they record the context
            // the run actually started in.
            StationSurfaceContinuity.Observe(state, vessel);
            StationEquipmentContinuity.Observe(state, definition, vessel, part,
                StationExperimentEquipment.Capture(vessel));
            // A new run has nothing to rebase and begins unpaused; the start is then reported to
            // KoffeeLonapse.
            checkpointRebasePending = false;
            manuallyPaused = false;
            KoffeeLonapse.ExperimentStarted(this);
            return true;
        }

        /// <summary>
        /// Without a usable state this does nothing; otherwise the state returned by Checkpoint
        /// replaces the current one.
        /// </summary>
        internal void ApplyCheckpoint(double now, double creditedUT, bool verified,
            string body, string situation)
        {
            if (state == null || incompatibleState != null)
            {
                return;
            }
            state = state.Checkpoint(now, creditedUT, verified, body, situation);
        }

        /// <summary>
        /// Returns false when no usable state exists or when the state refuses positive points. A
        /// credit of 0 points counts as success even if the state comes back unchanged.
        /// </summary>
        internal bool ApplyResearchCheckpoint(double now, StationResearchCredit credit,
            bool verified, string body, string situation, int level)
        {
            if (state == null || incompatibleState != null)
            {
                return false;
            }
            var next = state.CheckpointResearch(now, credit.Points, credit.CoveredSeconds,
                verified, body, situation, level);
            // An unchanged state despite positive points means the credit was refused, and that is
            // reported as failure.
            if (ReferenceEquals(next, state) && credit.Points > 0d)
            {
                return false;
            }
            state = next;
            return true;
        }

        /// <summary>
        /// Checks that the assigned scientist is aboard and qualified, that a specialty profile
        /// exists, and that a finite, positive budget can be found; every out value is reset first,
        /// so a failure returns nulls and 0. In write mode it also records the scientist's level,
        /// requires level history that covers now, and fixes the launch budget. With readOnly set
        /// it only reads.
        /// </summary>
        internal bool TryPrepareResearch(double now, out StationExperimentDefinition definition,
            out ProtoCrewMember scientist, out ScientistSpecialtyProfile profile,
            out double required, bool readOnly = false)
        {
            definition = null;
            scientist = null;
            profile = null;
            required = 0d;
            if (state == null || !ScientistLevelHistory.Time(now)
                || !StationExperimentCatalogLoader.Current.TryGet(experimentID, out definition))
            {
                return false;
            }
            // The scientist is looked up by the assigned name among the vessel crew; a missing
            // kerbal gives null, which ValidScientist then receives.
            scientist = vessel?.GetVesselCrew().FirstOrDefault(c => c.name == state.AssignedKerbalName);
            if (!StationExperimentRuntime.ValidScientist(scientist, definition)
                || !KerbalSpecialtyScenario.TryGetScientistProfile(state.AssignedKerbalName, out profile))
            {
                return false;
            }
            if (!readOnly)
            {
                KerbalSpecialtyScenario.ObserveScientistLevelAtCheckpoint(scientist);
            }
            // In write mode the scientist's level history must cover now; read-only checks skip
            // recording and this test.
            if (!readOnly && !KerbalSpecialtyScenario.TryGetScientistLevelSegments(
                scientist.name, now, now, out _))
            {
                return false;
            }
            try
            {
                if (!readOnly)
                {
                    // Fixing the budget first means write mode returns the same budget that later
                    // saves will hold.
                    EnsureLaunchBudget();
                }
                required = ResearchBudget(definition);
                if (!ExperimentContainerState.Finite(required) || required <= 0d)
                {
                    return false;
                }
                // The rate is computed only so that invalid inputs throw ArgumentException and the
                // preparation fails.
                StationResearchMath.RatePerHour(profile.Score(definition.ScienceCategory),
                    scientist.experienceLevel);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// The pending flag is cleared even when no usable state exists, so a disabled container
        /// never keeps a rebase waiting.
        /// </summary>
        internal void RebaseCheckpoint(double now, string body, string situation)
        {
            if (state != null && incompatibleState == null)
            {
                state = state.RebaseCheckpoint(now, body, situation);
            }
            checkpointRebasePending = false;
        }

        /// <summary>
        /// Returns false with an empty error when the run is not ready to finalize. Otherwise it
        /// builds the result, or reuses a held one, and any exception becomes a false return with
        /// the exception message as the error.
        /// </summary>
        internal bool TryFinalize(StationExperimentDefinition definition, double now,
            out string error)
        {
            error = "";
            if (state == null || incompatibleState != null
                || state.Status != ExperimentContainerStatus.Running || !state.WorkComplete())
            {
                return false;
            }
            try
            {
                // If a result already exists, for example one returned after a transfer, the run
                // is finalized from it instead of creating a second result.
                if (scienceData != null)
                {
                    state = FinalizedStateFromExistingData(state, scienceData, now);
                    RefreshReviewEvent();
                    return true;
                }
                // The body is matched by exact ordinal name against the checkpoint body, and a
                // missing body aborts finalization through the catch below.
                var body = FlightGlobals.Bodies.FirstOrDefault(candidate => candidate != null
                    && string.Equals(candidate.bodyName, state.CheckpointBody, StringComparison.Ordinal));
                if (body == null)
                {
                    throw new InvalidOperationException("Certified celestial body is unavailable.");
                }
                // Without a vessel the position falls back to latitude and longitude 0.
                var result = StationScienceResultFactory.Create(state, definition, body,
                    vessel?.latitude ?? 0d, vessel?.longitude ?? 0d, part.flightID, now);
                scienceData = result.Data;
                state = result.State;
                StationExperimentNotifications.Observe(state, vessel?.vesselName ?? "",
                    StationExperimentPauseReason.ResultAvailable);
                checkpointRebasePending = false;
                RefreshReviewEvent();
                // Listener failures are logged but do not undo finalization, since the result
                // already exists.
                try
                {
                    GameEvents.OnExperimentDeployed.Fire(result.Data);
                }
                catch (Exception exception)
                {
                    Debug.LogError("[Koffee] Station ScienceData was finalized, but an OnExperimentDeployed listener failed: " + exception);
                }
                return true;
            }
            catch (Exception exception)
            {
                error = exception.Message;
                LogError("Station experiment could not be finalized: " + exception);
                return false;
            }
        }

        /// <summary>
        /// Each call returns a new array holding either the one result or nothing, which matches
        /// GetScienceCount.
        /// </summary>
        public ScienceData[] GetData()
        {
            return scienceData != null ? new[] { scienceData } : new ScienceData[0];
        }
        public int GetScienceCount()
        {
            return scienceData != null ? 1 : 0;
        }
        /// <summary>
        /// A station container is never offered as rerunnable to stock science code.
        /// </summary>
        public bool IsRerunnable()
        {
            return false;
        }

        /// <summary>
        /// Opens the stock result dialog only when a result can be reviewed and no dialog is
        /// already open. The four callbacks handle discard, keep, transmit and lab, and each of
        /// them clears resultsDialog again.
        /// </summary>
        public void ReviewData()
        {
            if (!CanReview() || resultsDialog != null)
            {
                return;
            }
            var data = scienceData;
            var page = new ExperimentResultDialogPage(part, data, data.baseTransmitValue,
                data.transmitBonus, false, "", true, new ScienceLabSearch(vessel, data),
                DiscardResult, KeepResult, TransmitResult, SendResultToLab);
            page.UpdatePageLabValue();
            resultsDialog = KSP.UI.Screens.Flight.Dialogs.ExperimentsResultDialog.DisplayResult(page);
            PartItemTransfer.DismissActive();
        }
        /// <summary>
        /// Only the held result, compared by reference, opens the dialog; any other data is
        /// ignored.
        /// </summary>
        public void ReviewDataItem(ScienceData data)
        {
            if (data == scienceData)
            {
                ReviewData();
            }
        }

        /// <summary>
        /// Ignores data that is not the held result, and ignores everything when the report policy
        /// calls for physical recovery.
        /// </summary>
        public void DumpData(ScienceData data)
        {
            if (data != scienceData
                || ScienceReportPolicy.Physical(this))
            {
                return;
            }
            // A stock transfer of the result spends it, so the same data cannot be collected and
            // kept at once.
            MarkExtracted("StockTransfer", Planetarium.GetUniversalTime());
        }

        /// <summary>
        /// Accepts returned data only when nothing is held and the status is Finalized; otherwise
        /// the data is dropped without effect.
        /// </summary>
        public void ReturnData(ScienceData data)
        {
            // Returned data is only accepted into an empty, finalized container.
            if (data == null || scienceData != null || state?.Status != ExperimentContainerStatus.Finalized)
            {
                return;
            }
            scienceData = data;
            RefreshReviewEvent();
        }

        /// <summary>
        /// Review needs both a Finalized state and a held result.
        /// </summary>
        private bool CanReview()
        {
            return state?.Status == ExperimentContainerStatus.Finalized && scienceData != null;
        }
        /// <summary>
        /// Keeping only closes the dialog; the result and the state stay as they were.
        /// </summary>
        private void KeepResult(ScienceData data)
        {
            resultsDialog = null;
            RefreshReviewEvent();
        }
        /// <summary>
        /// Discarding drops the held result, resets the state's result, closes the dialog and
        /// clears any pending rebase.
        /// </summary>
        private void DiscardResult(ScienceData data)
        {
            if (data != scienceData || state?.Status != ExperimentContainerStatus.Finalized)
            {
                return;
            }
            // Only an inert Finalized container is recreated; active experiments
            // cannot reach this callback or modify their persisted state.
            state = state.ResetResult();
            scienceData = null;
            resultsDialog = null;
            checkpointRebasePending = false;
            RefreshReviewEvent();
        }
        private void TransmitResult(ScienceData data)
        {
            if (data != scienceData || !CanReview())
            {
                return;
            }
            if (ScienceReportPolicy.Physical(this))
            {
                ScienceReportUI.Message("PhysicalRecovery");
                return;
            }
            // With no transmitter on the vessel, a 3 second message is shown and the result is
            // kept.
            var transmitter = ScienceUtil.GetBestTransmitter(vessel);
            if (transmitter == null)
            {
                ScreenMessages.PostScreenMessage(Localizer.Format("#Koffee_Station_NoTransmitter"), 3f,
                    ScreenMessageStyle.UPPER_LEFT);
                resultsDialog = null;
                RefreshReviewEvent();
                return;
            }
            // Once handed to the transmitter the result is marked spent, so it cannot be sent
            // twice.
            transmitter.TransmitData(new List<ScienceData> { data });
            // The state records the spend with the kind "Transmission" and the current universal
            // time.
            MarkExtracted("Transmission", Planetarium.GetUniversalTime());
        }
        /// <summary>
        /// Like transmitting, this refuses physical results; the hand-off to the lab is done by
        /// ScienceReportPatches.SendToLab.
        /// </summary>
        private void SendResultToLab(ScienceData data)
        {
            if (data != scienceData || !CanReview())
            {
                return;
            }
            if (ScienceReportPolicy.Physical(this))
            {
                ScienceReportUI.Message("PhysicalRecovery");
                return;
            }
            resultsDialog = null;
            ScienceReportPatches.SendToLab(this, data);
            RefreshReviewEvent();
        }

        /// <summary>
        /// Records a spend with a fresh receipt id and then drops the held result. With no
        /// Finalized state or no result it does nothing, so a second call records nothing.
        /// </summary>
        private void MarkExtracted(string kind, double now)
        {
            if (state?.Status != ExperimentContainerStatus.Finalized || scienceData == null)
            {
                return;
            }
            state = state.MarkSpent(Guid.NewGuid(), kind, now);
            scienceData = null;
            resultsDialog = null;
            RefreshReviewEvent();
        }

        /// <summary>
        /// Finalizes a run from data it already holds. Example: with no solar capture and a
        /// telescope target T, the body is T and the situation is "InSpaceHigh"; with neither
        /// capture, both come from the checkpoint.
        /// </summary>
        private ExperimentContainerState FinalizedStateFromExistingData(
            ExperimentContainerState running, ScienceData data, double now)
        {
            // The solar capture takes precedence, then the telescope target, then the checkpoint
            // body.
            var body = running.SolarCapture?.Body ?? running.TelescopeCapture?.Target
                ?? running.CheckpointBody;
            // Telescope runs are always certified as "InSpaceHigh".
            var situation = running.SolarCapture?.Situation
                ?? (running.TelescopeCapture == null ? running.CheckpointSituation : "InSpaceHigh");
            if (string.IsNullOrWhiteSpace(data.subjectID)
                || string.IsNullOrWhiteSpace(body) || string.IsNullOrWhiteSpace(situation))
            {
                throw new InvalidOperationException("Recovered ScienceData has no certified context.");
            }
            return running.FinalizeRun(data.subjectID, body, situation, "", "", now);
        }

        /// <summary>
        /// Called only from OnLoad inside its try block: every exception here makes the loaded
        /// state incompatible there, and a null state passes without checks.
        /// </summary>
        private void ValidateScienceState()
        {
            if (state == null)
            {
                return;
            }
            // A save that holds data while still Running is finalized here at the last checkpoint
            // time, then the start time, then 0.
            if (state.Status == ExperimentContainerStatus.Running && scienceData != null)
            {
                state = FinalizedStateFromExistingData(state, scienceData,
                    state.LastCheckpointUT ?? state.StartUT ?? 0d);
            }
            // Finalized status and held data must agree both ways.
            if ((state.Status == ExperimentContainerStatus.Finalized) != (scienceData != null))
            {
                throw new InvalidOperationException("Container state and ScienceData disagree.");
            }
            if (scienceData != null && !string.Equals(scienceData.subjectID, state.ResultSubjectId,
                StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Persisted ScienceData subject does not match its receipt.");
            }
            if (scienceData != null && state.TelescopeCapture != null)
            {
                var body = FlightGlobals.GetBodyByName(state.TelescopeCapture.Target);
                // Telescope results must name a body that is not a star, with the subject id built
                // as experimentID + "@" + body + "InSpaceHigh".
                if (body == null || body.isStar
                    || scienceData.subjectID != experimentID + "@" + body.name + "InSpaceHigh")
                {
                    throw new InvalidOperationException("ScienceData does not belong to the captured target.");
                }
            }
        }

        /// <summary>
        /// Events is read null-conditionally, so this is harmless before the module's events exist.
        /// </summary>
        private void RefreshReviewEvent()
        {
            var review = Events?["ReviewExperiment"];
            if (review != null)
            {
                review.active = CanReview() && resultsDialog == null;
            }
        }

        /// <summary>
        /// Once a run leaves Available its budget is the one stored in the state; before that a
        /// valid launch budget for this experiment wins over the catalog value times the duration
        /// multiplier.
        /// </summary>
        internal double ResearchBudget(StationExperimentDefinition definition)
        {
            if (state != null && state.Status != ExperimentContainerStatus.Available)
            {
                return state.ResearchPointsRequired;
            }
            if (launchBudget > 0 && launchExperiment == definition.Id)
            {
                return launchBudget;
            }
            // Example: a catalog value of 600 points with a duration multiplier of 1.5 gives 900;
            // without rate settings the multiplier is 1.
            double factor = KoffeeResearchRates.Current?.DurationMultiplier ?? 1d;
            return definition.ResearchPointsRequired * factor;
        }

        /// <summary>
        /// The budget is fixed once per experiment in flight, so later changes to rate settings do
        /// not change it for this container.
        /// </summary>
        private void EnsureLaunchBudget()
        {
            // Returns early outside flight, while an incompatible node is held, when a budget for
            // this id is already fixed, or when the catalog lacks the experiment.
            if (!HighLogic.LoadedSceneIsFlight || incompatibleState != null
                || (launchBudget > 0 && launchExperiment == experimentID)
                || !StationExperimentCatalogLoader.Current.TryGet(experimentID, out var definition))
            {
                return;
            }
            // Once a run has left Available, ResearchBudget returns the run's stored requirement,
            // so the fixed budget then equals the run's budget.
            double required = ResearchBudget(definition);
            if (!ExperimentContainerState.Finite(required) || required <= 0d)
            {
                return;
            }
            launchBudget = required;
            launchExperiment = experimentID;
        }

        /// <summary>
        /// Creates a container only when none exists and no incompatible node is held. An unknown
        /// or blank experiment id is logged once, and creation is tried again on later calls.
        /// </summary>
        private void EnsureRegistered()
        {
            if (state != null || incompatibleState != null)
            {
                return;
            }
            // A part without a flightID is not registered yet, since no container should be
            // created for it.
            if (part == null || part.flightID == 0)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(experimentID)
                || !StationExperimentCatalogLoader.Current.TryGet(experimentID, out _))
            {
                LogError("Container has unknown station experimentID '" + experimentID + "'.");
                return;
            }
            // The registration receives Guid.NewGuid as the source of the container id.
            state = ExperimentContainerRegistration.Register(null, experimentID, Guid.NewGuid);
            UnityEngine.Debug.Log("[Koffee] Registered station experiment container "
                + state.ContainerId.ToString("N") + " for " + experimentID
                + "; flightID=" + part.flightID + ".");
        }

        /// <summary>
        /// Returns the experiment id from this part's prefab, used for parts without an editor
        /// family.
        /// </summary>
        private string FixedExperimentId()
        {
            var prefab = part?.partInfo?.partPrefab;
            // On the prefab itself, or with no prefab, the current id is kept.
            if (prefab == null || prefab == part)
            {
                return experimentID ?? "";
            }
            var modules = prefab.Modules.OfType<ModuleKoffeeExperiment>().ToArray();
            // The prefab's id is only used when the prefab has exactly one such module, so the
            // match is never ambiguous.
            return modules.Length == 1 ? modules[0].experimentID ?? "" : experimentID ?? "";
        }

        /// <summary>
        /// Writes errors with the "[Koffee]" prefix.
        /// </summary>
        private void LogError(string message)
        {
            // Only the first error per module instance is logged, which keeps repeated calls each
            // frame from filling the log.
            if (diagnosticLogged)
            {
                return;
            }
            diagnosticLogged = true;
            UnityEngine.Debug.LogError("[Koffee] " + message);
        }
    }
}
