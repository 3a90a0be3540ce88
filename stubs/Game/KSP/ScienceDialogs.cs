// Stand-in for the game: the science dialogs - the experiment results dialog with its pages and buttons, and the
// pick of a part to move data to. They are UGUI objects; the host reads them with Lines() and clicks their buttons.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>One result shown in the results dialog, with what its buttons do.</summary>
public class ExperimentResultDialogPage
{
    public Part host;
    public ScienceData pageData;
    public float xmitDataScalar, xmitBonus;
    public bool showTransmitWarning, showReset;
    public string transmitWarningMessage;
    public ScienceLabSearch labSearch;
    public Callback<ScienceData> OnDiscardData, OnKeepData, OnTransmitData, OnSendToLab;

    public ExperimentResultDialogPage(Part host, ScienceData experimentData, float xmitDataScalar, float xmitBonus, bool showTransmitWarning,
        string transmitWarningMessage, bool showResetOption, ScienceLabSearch labSearch, Callback<ScienceData> onDiscardData,
        Callback<ScienceData> onKeepData, Callback<ScienceData> onTransmitData, Callback<ScienceData> onSendToLab)
    {
        this.host = host; pageData = experimentData; this.xmitDataScalar = xmitDataScalar; this.xmitBonus = xmitBonus;
        this.showTransmitWarning = showTransmitWarning; this.transmitWarningMessage = transmitWarningMessage ?? ""; showReset = showResetOption;
        this.labSearch = labSearch; OnDiscardData = onDiscardData; OnKeepData = onKeepData; OnTransmitData = onTransmitData; OnSendToLab = onSendToLab;
    }

    /// <summary>The science the data brings when recovered (scalar 1) or transmitted, at the game's science rewards.</summary>
    internal float ScienceValue(float xmitScalar)
    {
        var subject = ResearchAndDevelopment.GetSubjectByID(pageData?.subjectID);
        return subject == null ? 0f : ResearchAndDevelopment.GetScienceValue(pageData.dataAmount, pageData.scienceValueRatio, subject, xmitScalar)
            * (HighLogic.CurrentGame?.Parameters.Career.ScienceGainMultiplier ?? 1f);
    }
    /// <summary>The lab data the result is worth in the lab found for it (0 without one); written to the data.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float UpdatePageLabValue()
    {
        var lab = labSearch?.NextLabForData;
        float value = lab != null && pageData != null ? lab.DataValue(pageData, out _, out _) : 0f;
        if (pageData != null) pageData.labValue = value;
        return value;
    }
}

namespace KSP.UI.Screens.Flight.Dialogs
{
    /// <summary>The results dialog: one page per result, shown one at a time. A button runs the page's callback for its
    /// data and closes the page; the dialog closes with its last page.</summary>
    public class ExperimentsResultDialog : MonoBehaviour
    {
        public static ExperimentsResultDialog Instance { get; private set; }
        List<ExperimentResultDialogPage> pages = new List<ExperimentResultDialogPage>();
        public ExperimentResultDialogPage currentPage { get; private set; }
        Button btnDiscard, btnKeep, btnTransmit, btnLab, btnPrev, btnNext;
        TextMeshProUGUI titleField, resultField, valuesField, pageField;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ExperimentsResultDialog DisplayResult(ExperimentResultDialogPage page)
        {
            if (Instance == null) Instance = Create();
            Instance.pages.Add(page);
            Instance.SetPage(page);
            return Instance;
        }
        static ExperimentsResultDialog Create()
        {
            var go = new GameObject("ExperimentsResultDialog", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            var dialog = go.AddComponent<ExperimentsResultDialog>();
            ((RectTransform)go.transform).sizeDelta = new Vector2(420, 300);
            var root = go.transform;
            dialog.pageField = ScienceUI.Label(root, "Page", "");
            dialog.titleField = ScienceUI.Label(root, "Title", "");
            dialog.resultField = ScienceUI.Label(root, "Result", "");
            dialog.valuesField = ScienceUI.Label(root, "Values", "");
            var buttons = ScienceUI.Row(root, "Buttons");
            dialog.btnDiscard = ScienceUI.Button(buttons, "Discard", "Discard", () => dialog.Press(p => p.OnDiscardData));
            dialog.btnKeep = ScienceUI.Button(buttons, "Keep", "Keep", () => dialog.Press(p => p.OnKeepData));
            // The Keep button carries a text tooltip, as the game's does.
            dialog.btnKeep.gameObject.AddComponent(typeof(KSP.UI.TooltipTypes.TooltipController_Text));
            dialog.btnTransmit = ScienceUI.Button(buttons, "Transmit", "Transmit", () => dialog.Press(p => p.OnTransmitData));
            dialog.btnLab = ScienceUI.Button(buttons, "Lab", "Send to Lab", () => dialog.Press(p => p.OnSendToLab));
            var paging = ScienceUI.Row(root, "Paging");
            dialog.btnPrev = ScienceUI.Button(paging, "Previous", "Previous", () => dialog.Turn(-1));
            dialog.btnNext = ScienceUI.Button(paging, "Next", "Next", () => dialog.Turn(1));
            return dialog;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPage(ExperimentResultDialogPage page)
        {
            if (page == null || !pages.Contains(page)) return;
            currentPage = page;
            Refresh();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void removePage(ExperimentResultDialogPage page)
        {
            int index = pages.IndexOf(page);
            if (index < 0) return;
            pages.RemoveAt(index);
            if (pages.Count == 0) { currentPage = null; Destroy(gameObject); }
            else if (currentPage == page) SetPage(pages[Math.Min(index, pages.Count - 1)]);
            else Refresh();
        }
        internal bool Shows(ScienceData data) => pages.Any(p => p.pageData == data);

        void Press(Func<ExperimentResultDialogPage, Callback<ScienceData>> button)
        {
            var page = currentPage;
            if (page == null) return;
            button(page)?.Invoke(page.pageData);
            if (this != null && pages.Contains(page)) removePage(page);
        }
        void Turn(int step)
        {
            int index = pages.IndexOf(currentPage) + step;
            if (index >= 0 && index < pages.Count) SetPage(pages[index]);
        }
        void Refresh()
        {
            var page = currentPage;
            if (page == null) return;
            var data = page.pageData;
            pageField.text = "Experiment results (" + (pages.IndexOf(page) + 1) + "/" + pages.Count + ")";
            titleField.text = data?.title ?? "";
            resultField.text = data?.extraResultString ?? "";
            resultField.gameObject.SetActive(!string.IsNullOrEmpty(resultField.text));
            float lab = page.UpdatePageLabValue();
            valuesField.text = "Recovery: " + page.ScienceValue(1f).ToString("0.0") + " science  Transmit: "
                + page.ScienceValue(page.xmitDataScalar * (1f + page.xmitBonus)).ToString("0.0") + " science  Lab: " + lab.ToString("0") + " data"
                + (page.showTransmitWarning && page.transmitWarningMessage != "" ? "  " + page.transmitWarningMessage : "");
            ScienceUI.SetLabel(btnDiscard, page.showReset ? "Reset" : "Discard");
            btnTransmit.interactable = ScienceUtil.GetBestTransmitter(page.host?.vessel) != null;
            btnLab.interactable = lab > 0f;
            btnPrev.transform.parent.gameObject.SetActive(pages.Count > 1);
        }

        /// <summary>What the dialog shows, line by line, buttons in brackets (parentheses when disabled).</summary>
        public IEnumerable<string> Lines() => ScienceUI.Lines(transform);
        protected void OnDestroy() { if (Instance == this) Instance = null; }
    }
}

/// <summary>The pick of a part to move items to: a button for each part that can take them, and Cancel. The one
/// active pick is dismissed by a new one.</summary>
public class PartItemTransfer : MonoBehaviour
{
    public enum DismissAction { Interrupted, Cancelled, ItemMoved }
    public static PartItemTransfer Instance { get; private set; }
    protected Part sourcePart;
    protected Callback<DismissAction, Part> onDismiss;

    public static void DismissActive() { if (Instance != null) Instance.Dismiss(DismissAction.Interrupted, null); }
    protected static T Open<T>(string title, Part source, IEnumerable<Part> targets, Callback<DismissAction, Part> onDismiss) where T : PartItemTransfer
    {
        DismissActive();
        var go = new GameObject(typeof(T).Name, typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
        var transfer = go.AddComponent<T>();
        transfer.sourcePart = source; transfer.onDismiss = onDismiss;
        ScienceUI.Label(go.transform, "Title", title);
        var list = targets.ToList();
        foreach (var target in list)
        {
            string label = target.partInfo?.title ?? target.name;
            if (list.Count(p => (p.partInfo?.title ?? p.name) == label) > 1) label += " [" + target.persistentId + "]";
            ScienceUI.Button(go.transform, "Target", label, () => transfer.Dismiss(DismissAction.ItemMoved, target));
        }
        ScienceUI.Button(go.transform, "Cancel", "Cancel", () => transfer.Dismiss(DismissAction.Cancelled, null));
        Instance = transfer;
        return transfer;
    }
    protected void Dismiss(DismissAction action, Part target)
    {
        if (Instance == this) Instance = null;
        Destroy(gameObject);
        onDismiss?.Invoke(action, target);
    }
    public IEnumerable<string> Lines() => ScienceUI.Lines(transform);
    protected void OnDestroy() { if (Instance == this) Instance = null; }
}

/// <summary>Picks the part that science data moves to: another live part of the vessel with a science container.</summary>
public class ExperimentTransfer : PartItemTransfer
{
    internal IScienceDataContainer container;
    public static ExperimentTransfer Create(Part partFrom, IScienceDataContainer container, Callback<DismissAction, Part> onDismiss)
    {
        var targets = partFrom?.vessel?.parts.Where(p => p != null && p != partFrom && p.State != PartStates.DEAD && p.Modules.OfType<ModuleScienceContainer>().Any())
            ?? Enumerable.Empty<Part>();
        var transfer = Open<ExperimentTransfer>("Transfer science from " + (partFrom?.partInfo?.title ?? "") + " to:", partFrom, targets, onDismiss);
        transfer.container = container;
        return transfer;
    }
}

/// <summary>Builds the science dialogs' UGUI objects and reads them back as text.</summary>
internal static class ScienceUI
{
    internal static TextMeshProUGUI Label(Transform parent, string name, string text)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        var label = go.GetComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }
    internal static RectTransform Row(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(HorizontalLayoutGroup));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }
    internal static Button Button(Transform parent, string name, string text, Action onClick)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
        go.transform.SetParent(parent, false);
        var button = go.GetComponent<Button>();
        button.targetGraphic = go.GetComponent<Image>();
        Label(go.transform, "Label", text);
        button.onClick.AddListener(onClick);
        return button;
    }
    internal static void SetLabel(Button button, string text) => button.GetComponentInChildren<TextMeshProUGUI>(true).text = text;

    /// <summary>The texts of the active objects under the root in order; a button is its enabled label texts in brackets
    /// (parentheses when it can't be pressed), and a horizontal row is one line.</summary>
    internal static List<string> Lines(Transform root)
    {
        var lines = new List<string>();
        if (root == null || !root.gameObject.activeSelf) return lines;
        var button = root.GetComponent<Button>();
        if (button != null && button.enabled)
        {
            string text = string.Join(" ", root.GetComponentsInChildren<TextMeshProUGUI>(false).Where(t => t.enabled && t.text != "").Select(t => t.text.Replace("\n", " / ")));
            lines.Add(button.interactable ? "[" + text + "]" : "(" + text + ")");
            return lines;
        }
        foreach (var t in root.GetComponents<TextMeshProUGUI>()) if (t.enabled && t.text != "") lines.Add(t.text.Replace("\n", " / "));
        var children = new List<string>();
        foreach (Transform child in root) children.AddRange(Lines(child));
        if (root.GetComponent<HorizontalLayoutGroup>() != null) { if (children.Count > 0) lines.Add(string.Join("  ", children)); }
        else lines.AddRange(children);
        return lines;
    }
}
