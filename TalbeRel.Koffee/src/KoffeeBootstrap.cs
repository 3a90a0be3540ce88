/*
 * Sets up the mod once per game session, starting at the main menu: it loads configuration,
 * subscribes to game events and installs Harmony patch groups, each under its own id
 * "TalbeRel.Koffee.<subsystem>". Every load and every install is wrapped on its own, so a failure
 * is logged and the remaining steps still run. Teardown in OnDestroy runs in reverse: it removes
 * event subscriptions only when they were fully added, unpatches each group that was installed,
 * and runs some subsystem shutdowns before or after particular unpatches. Update flushes the BRP
 * log guard every frame.
 */
namespace TalbeRel.Koffee;

using HarmonyLib;
using UnityEngine;

/// <summary>Owns the startup hook and the installation of Koffee adapters.</summary>
[KSPAddon(KSPAddon.Startup.MainMenu, true)]
public class KoffeeBootstrap : MonoBehaviour
{
    private const string HarmonyRoot = "TalbeRel.Koffee";

    /// <summary>
    /// The first Awake to run claims this static slot; any later copy destroys itself, and
    /// OnDestroy does nothing for a component that is not the owner.
    /// </summary>
    private static KoffeeBootstrap instance;
    /// <summary>
    /// Each patch group stays null when its install failed, because Install returns null then;
    /// OnDestroy uses ?. so failed groups are skipped.
    /// </summary>
    private Harmony scienceHarmony;
    private Harmony solarHarmony;
    private Harmony labHarmony;
    private Harmony engineeringHarmony;
    private Harmony tooltipHarmony;
    private Harmony salaryRecoveryHarmony;
    private Harmony recoveryHarmony;
    private Harmony selectionHarmony;
    private Harmony dbsHarmony;
    private Harmony systemHeatHarmony;
    private Harmony parameterHarmony;
    private Harmony deadlyHarmony;
    private Harmony brpLogHarmony;
    /// <summary>
    /// Set only after all three core subscriptions were added, so OnDestroy removes only handlers
    /// that InitializeCore actually registered.
    /// </summary>
    private bool coreInitialized;
    private bool scienceInitialized;

    private void Awake()
    {
        if (instance != null && instance != this)
        {
            // Only this duplicate component is removed; the instance that already exists keeps its
            // subscriptions and patches.
            Destroy(this);
            return;
        }

        instance = this;
        // Keeps the object across scene changes, so its patches and event handlers stay in place
        // for the whole session.
        DontDestroyOnLoad(gameObject);
        Debug.Log("[Koffee] Mod cargado correctamente.");
        salaryRecoveryHarmony = Install("SalaryRecovery", SalaryRecoveryUI.Install);
        parameterHarmony = Install("GameParameters", KoffeeParameterDialog.Install);
        deadlyHarmony = Install("Deadly", DeadlyRestrictions.Install);
        // Configuration loads run before the core events and the remaining patch groups are
        // installed; a failing loader is logged and the later steps still run.
        LoadConfigurations();
        InitializeCore();
        brpLogHarmony = Install("BrpLogging", StationBrpLogGuard.Install);
        StationBackgroundElectricity.Initialize();
        dbsHarmony = Install("DynamicBatteryStorage", StationDbsIntegration.Initialize);
        systemHeatHarmony = Install("SystemHeat", KomfortSystemHeat.Initialize);
        InitializeScience();
        solarHarmony = Install("SolarAcquisition", StationSolarPublication.Install);
        InitializeLab();
        InitializeEngineering();
        tooltipHarmony = Install("ScientistTooltip", ScientistTooltipPatches.Install);
        recoveryHarmony = Install("StationRecovery", StationRecoveryPatches.Install);
        selectionHarmony = Install(
            "ExperimentSelection", ExperimentSelectionLaunchChecks.Install);
    }

    /// <summary>
    /// Runs every frame, so log output held by the BRP guard is written out at most one frame late.
    /// </summary>
    private void Update() { StationBrpLogGuard.Flush(); }

    private static void LoadConfigurations()
    {
        KoffeeBootstrap.Load("core settings", KoffeeSettingsLoader.Load);
        KoffeeBootstrap.Load("science experiment registry", ScienceExperimentRegistryLoader.Load);
        KoffeeBootstrap.Load("science settings", ScienceSettingsLoader.Load);
        KoffeeBootstrap.Load("science report policies", ScienceReportPolicy.Load);
        KoffeeBootstrap.Load("engineering settings", EngineeringSettingsLoader.Load);
        KoffeeBootstrap.Load("engineering targets", EngineeringTargetLoader.Load);
        KoffeeBootstrap.Load("station experiment catalog", StationExperimentCatalogLoader.Load);
    }

    /// <summary>
    /// Any exception from a loader is logged and swallowed, so one bad configuration does not stop
    /// the loaders after it.
    /// </summary>
    private static void Load(string name, System.Action load)
    {
        try { load(); }
        catch (System.Exception error)
        {
            Debug.LogError(
                "[Koffee] Failed to load " + name +
                "; safe defaults remain active: " + error);
        }
    }

    private void InitializeCore()
    {
        try
        {
            GameEvents.onGameSceneLoadRequested.Add(OnSceneLoadRequested);
            GameEvents.onLevelWasLoadedGUIReady.Add(OnLevelReady);
            GameEvents.OnTechnologyResearched.Add(OnTechnologyResearched);
            coreInitialized = true;
            Debug.Log("[Koffee] Core services initialized.");
        }
        catch (System.Exception error)
        {
            // The exception may come after any number of successful Add calls, so all three
            // handlers are removed and coreInitialized stays false.
            GameEvents.onGameSceneLoadRequested.Remove(OnSceneLoadRequested);
            GameEvents.onLevelWasLoadedGUIReady.Remove(OnLevelReady);
            GameEvents.OnTechnologyResearched.Remove(OnTechnologyResearched);
            Debug.LogError("[Koffee] Failed to initialize core services: " + error);
        }
    }

    private void InitializeScience()
    {
        // All five science adapters share one group, so a failure in any of them makes Install
        // unpatch the whole group and return null.
        scienceHarmony = Install("Science", harmony =>
        {
            ScienceExperimentPatches.Install(harmony);
            ScienceReportPatches.Install(harmony);
            ScienceReportDialog.Install(harmony);
            SpaceObjectSciencePatches.Install(harmony);
            EvaKoffeeSources.Install(harmony);
        });
        // When the science patches failed, the EVA handler is never subscribed and
        // scienceInitialized stays false.
        if (scienceHarmony == null) { return; }

        try
        {
            GameEvents.onCrewOnEva.Add(OnCrewOnEva);
            scienceInitialized = true;
            Debug.Log("[Koffee] Science services initialized.");
        }
        catch (System.Exception error)
        {
            Debug.LogError("[Koffee] Failed to subscribe science events: " + error);
            // Rolls back the science patches so they are not left active without the EVA handler
            // they are paired with.
            scienceHarmony.UnpatchAll(HarmonyRoot + ".Science");
            scienceHarmony = null;
        }
    }

    private void InitializeLab()
    {
        labHarmony = Install("Lab", LabPatches.Install);
    }

    private void InitializeEngineering()
    {
        engineeringHarmony = Install("Engineering", EngineeringPatches.Install);
    }

    private static Harmony Install(string subsystem, System.Action<Harmony> install)
    {
        // For example, "Science" gives "TalbeRel.Koffee.Science", which is the id that OnDestroy
        // uses to unpatch this group.
        var id = HarmonyRoot + "." + subsystem;
        var harmony = new Harmony(id);
        // Clears any patches already registered under this id before installing, so a repeat
        // install does not add a second copy.
        harmony.UnpatchAll(id);
        try
        {
            install(harmony);
            Debug.Log("[Koffee] " + subsystem + " adapters initialized.");
            return harmony;
        }
        catch (System.Exception error)
        {
            // Removes any patches the installer applied before it threw, so a group is either
            // fully installed or absent.
            harmony.UnpatchAll(id);
            Debug.LogError(
                "[Koffee] Failed to initialize " + subsystem +
                " adapters; other subsystems remain active: " + error);
            return null;
        }
    }

    private void OnCrewOnEva(GameEvents.FromToAction<Part, Part> change)
    {
        EvaKoffeeSources.OnEva(change);
    }

    private void OnSceneLoadRequested(GameScenes scene)
    {
        // Per-scene caches are cleared on every scene load request, so no state carries over into
        // the next scene.
        ScienceExperimentPatches.Clear();
        StationSolarPublication.Clear();
        EngineeringKoffeeService.Clear();
    }

    private void OnTechnologyResearched(GameEvents.HostTargetAction<RDTech, RDTech.OperationResult> change)
    {
        ExperimentConfigurationResearch.OnResearched(change.host, change.target);
    }

    // Kerbal may load its global technology tree after its ExperimentsList
    // singleton. Reconcile the already discovered registry again at the
    // loaded-scene boundary before gameplay gates or experiment UIs run.
    private void OnLevelReady(GameScenes scene)
    {
        StationExperimentCatalogLoader.ResolvePendingReferences();
    }

    private void OnDestroy()
    {
        // A duplicate that destroyed itself in Awake must not unsubscribe or unpatch on behalf of
        // the owner.
        if (instance != this) { return; }
        if (coreInitialized)
        {
            GameEvents.onGameSceneLoadRequested.Remove(OnSceneLoadRequested);
            GameEvents.onLevelWasLoadedGUIReady.Remove(OnLevelReady);
            GameEvents.OnTechnologyResearched.Remove(OnTechnologyResearched);
        }
        if (scienceInitialized)
        {
            GameEvents.onCrewOnEva.Remove(OnCrewOnEva);
        }
        // Each group is unpatched by its own id, so only that subsystem's patches are removed;
        // groups that were never installed are null and skipped.
        scienceHarmony?.UnpatchAll(HarmonyRoot + ".Science");
        solarHarmony?.UnpatchAll(HarmonyRoot + ".SolarAcquisition");
        labHarmony?.UnpatchAll(HarmonyRoot + ".Lab");
        engineeringHarmony?.UnpatchAll(HarmonyRoot + ".Engineering");
        tooltipHarmony?.UnpatchAll(HarmonyRoot + ".ScientistTooltip");
        salaryRecoveryHarmony?.UnpatchAll(HarmonyRoot + ".SalaryRecovery");
        recoveryHarmony?.UnpatchAll(HarmonyRoot + ".StationRecovery");
        selectionHarmony?.UnpatchAll(HarmonyRoot + ".ExperimentSelection");
        dbsHarmony?.UnpatchAll(HarmonyRoot + ".DynamicBatteryStorage");
        // Disabling a restriction removes its option/details labels and must
        // run before that patch family is removed from the same assembly.
        KoffeeParameterDialog.Shutdown();
        parameterHarmony?.UnpatchAll(HarmonyRoot + ".GameParameters");
        deadlyHarmony?.UnpatchAll(HarmonyRoot + ".Deadly");
        // Revert configuration-loss contributions before the scene store ends
        // or system-heat integration marks its hosts as DBS-owned again.
        StationDbsIntegration.Shutdown();
        systemHeatHarmony?.UnpatchAll(HarmonyRoot + ".SystemHeat");
        KomfortSystemHeat.Shutdown();
        brpLogHarmony?.UnpatchAll(HarmonyRoot + ".BrpLogging");
        // The same caches that OnSceneLoadRequested clears are cleared here as well, so nothing
        // survives the bootstrap.
        ScienceExperimentPatches.Clear();
        StationSolarPublication.Clear();
        EngineeringKoffeeService.Clear();
        coreInitialized = false;
        scienceInitialized = false;
        // Clearing the slot lets a later KoffeeBootstrap claim ownership in its Awake instead of
        // destroying itself.
        instance = null;
    }
}
