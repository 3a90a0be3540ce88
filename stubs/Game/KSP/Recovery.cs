// Stand-in for the game: vessel recovery and its mission recovery dialog (crew, parts and funds, science earned).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using KSP.UI.Screens;
using KSP.UI.Screens.SpaceCenter.MissionSummaryDialog;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Recovers vessels: when onVesselRecovered fires it opens the recovery dialog, lets the game's systems credit
/// the recovery (onVesselRecoveryProcessing), tells that they are done (onVesselRecoveryProcessingComplete) and fills
/// the dialog's crew and parts tabs. The dialog stays open until the player closes it.</summary>
[KSPScenario(ScenarioCreationOptions.AddToAllGames, GameScenes.SPACECENTER, GameScenes.FLIGHT, GameScenes.TRACKSTATION, GameScenes.EDITOR)]
public class VesselRecovery : ScenarioModule
{
    public override void OnAwake() => GameEvents.onVesselRecovered.Add(OnVesselRecovered);
    protected void OnDestroy() => GameEvents.onVesselRecovered.Remove(OnVesselRecovered);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnVesselRecovered(ProtoVessel pv, bool quick)
    {
        if (pv == null) return;
        var dialog = MissionRecoveryDialog.Create(pv);
        // Whole value back when the vessel is down on the home body, none from anywhere else.
        var body = FlightGlobals.Bodies.FirstOrDefault(b => b.flightGlobalsIndex == pv.orbitSnapShot?.ReferenceBodyIndex);
        float recoveryFactor = (pv.landed || pv.splashed) && body != null && body == FlightGlobals.GetHomeBody() ? 1f : 0f;
        GameEvents.onVesselRecoveryProcessing.Fire(pv, dialog, recoveryFactor);
        GameEvents.onVesselRecoveryProcessingComplete.Fire(pv, dialog, recoveryFactor);
        dialog.Display();
    }
}

namespace KSP.UI.Screens
{
    /// <summary>The mission recovery dialog: the crew brought home, the parts and funds recovered (career games), and a
    /// widget for each science subject credited. It outlives scene changes until closed.</summary>
    public class MissionRecoveryDialog : MonoBehaviour
    {
        public static MissionRecoveryDialog Instance { get; private set; }
        public float scienceEarned, totalScience;
        public double fundsEarned, totalFunds;
        ProtoVessel vessel;
        List<ScienceSubjectWidget> scienceWidgets = new List<ScienceSubjectWidget>();
        List<CrewWidget> crewWidgets = new List<CrewWidget>();
        RectTransform wContainerCrew, wContainerResources, wContainerScience;
        TextMeshProUGUI tabHeaderField, totalsField;
        bool PartsModeAvailable;

        internal static MissionRecoveryDialog Create(ProtoVessel pv)
        {
            if (Instance != null) Destroy(Instance.gameObject);
            var go = new GameObject("MissionRecoveryDialog", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            DontDestroyOnLoad(go);
            var dialog = go.AddComponent<MissionRecoveryDialog>();
            dialog.vessel = pv;
            dialog.totalScience = ResearchAndDevelopment.Instance?.Science ?? 0f;
            dialog.totalFunds = Funding.Instance?.Funds ?? 0d;
            dialog.PartsModeAvailable = Funding.Instance != null;
            dialog.tabHeaderField = ScienceUI.Label(go.transform, "Header", "Mission recovery: " + pv.vesselName);
            dialog.wContainerCrew = Container(go.transform, "Crew");
            dialog.wContainerResources = Container(go.transform, "Parts");
            dialog.wContainerScience = Container(go.transform, "Science");
            dialog.totalsField = ScienceUI.Label(go.transform, "Totals", "");
            ScienceUI.Button(go.transform, "Close", "Close", () => Destroy(go));
            Instance = dialog;
            return dialog;
        }
        static RectTransform Container(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(VerticalLayoutGroup));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        public void AddDataWidget(ScienceSubjectWidget widget)
        {
            if (widget == null) return;
            scienceWidgets.Add(widget);
            widget.transform.SetParent(wContainerScience, false);
        }
        internal void Display()
        {
            updateCrewWindowContent();
            if (PartsModeAvailable) updatePartsWindowContent();
        }
        /// <summary>Fills the crew tab: a widget for each kerbal recovered.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void updateCrewWindowContent()
        {
            foreach (Transform child in wContainerCrew) Destroy(child.gameObject);
            crewWidgets.Clear();
            ScienceUI.Label(wContainerCrew, "CrewTitle", "Crew recovered");
            foreach (var crew in vessel.GetVesselCrew()) crewWidgets.Add(CrewWidget.Create(crew, wContainerCrew));
        }
        /// <summary>Fills the parts tab: each part recovered, then the funds.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void updatePartsWindowContent()
        {
            foreach (Transform child in wContainerResources) Destroy(child.gameObject);
            ScienceUI.Label(wContainerResources, "PartsTitle", "Parts recovered");
            foreach (var p in vessel.protoPartSnapshots) ScienceUI.Label(wContainerResources, "Part", p.partInfo?.title ?? p.partName);
            ScienceUI.Label(wContainerResources, "Funds", "Funds earned: " + fundsEarned.ToString("N0") + "  Total funds: " + totalFunds.ToString("N0"));
        }

        /// <summary>What the dialog shows, line by line, buttons in brackets.</summary>
        public IEnumerable<string> Lines()
        {
            totalsField.text = "Science earned: " + scienceEarned.ToString("0.0") + "  Total science: " + totalScience.ToString("0.0");
            return ScienceUI.Lines(transform);
        }
        protected void OnDestroy() { if (Instance == this) Instance = null; }
    }
}

namespace KSP.UI.Screens.SpaceCenter.MissionSummaryDialog
{
    /// <summary>A recovered kerbal's row on the recovery dialog.</summary>
    public class CrewWidget : MonoBehaviour
    {
        public ProtoCrewMember crew;
        public TextMeshProUGUI nameField, statusField;
        public RectTransform RTrf => (RectTransform)transform;
        internal static CrewWidget Create(ProtoCrewMember crew, Transform parent)
        {
            var go = new GameObject("CrewWidget", typeof(RectTransform), typeof(HorizontalLayoutGroup));
            go.transform.SetParent(parent, false);
            var widget = go.AddComponent<CrewWidget>();
            widget.crew = crew;
            widget.nameField = ScienceUI.Label(go.transform, "Name", crew.name);
            widget.statusField = ScienceUI.Label(go.transform, "Status", crew.trait + ", level " + crew.experienceLevel);
            return widget;
        }
    }

    /// <summary>A science subject's row on the recovery dialog: the data recovered and the science it earned.</summary>
    public class ScienceSubjectWidget : MonoBehaviour
    {
        public ScienceSubject subject;
        public static ScienceSubjectWidget Create(ScienceSubject subject, float data, float science, MissionRecoveryDialog host)
        {
            var go = new GameObject("ScienceSubjectWidget", typeof(RectTransform), typeof(HorizontalLayoutGroup));
            var widget = go.AddComponent<ScienceSubjectWidget>();
            widget.subject = subject;
            ScienceUI.Label(go.transform, "Title", subject?.title ?? "");
            ScienceUI.Label(go.transform, "Values", "data " + data.ToString("0.#") + ", science " + science.ToString("0.0"));
            return widget;
        }
    }
}
