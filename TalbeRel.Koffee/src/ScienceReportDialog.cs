/*
 * Adds a "save to Manager" row to the stock experiment results dialog and keeps it in step with
 * the page being shown. Harmony postfixes on DisplayResult and SetPage attach this component and
 * refresh it. LateUpdate then refreshes it about five times a second. Each refresh asks
 * ScienceReportDialogAction.Preview for a status string, which hides the row, shows it disabled
 * with a reason, or enables it. The row is built on first need by cloning the stock Keep button.
 * Its click saves the page's report and then closes that page. The first exception during a
 * refresh turns the feature off for that dialog.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using KSP.UI;
using KSP.UI.Screens.Flight.Dialogs;
using KSP.UI.TooltipTypes;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TalbeRel.Koffee
{
    internal sealed class ScienceReportDialog : MonoBehaviour
    {
        /// <summary>
        /// Reflection handles on private members of the stock dialog, resolved once when the type
        /// loads: KeepButton is read only by Create, Pages and RemovePage only by Save.
        /// </summary>
        private static readonly FieldInfo KeepButton = AccessTools.Field(typeof(ExperimentsResultDialog), "btnKeep");
        private static readonly FieldInfo Pages = AccessTools.Field(typeof(ExperimentsResultDialog), "pages");
        private static readonly MethodInfo RemovePage = AccessTools.DeclaredMethod(typeof(ExperimentsResultDialog), "removePage");
        private ExperimentsResultDialog dialog;
        private GameObject row;
        private Button button;
        private TextMeshProUGUI label;
        private TooltipController_Text tooltip;
        private Image led;
        private float nextRefresh;
        /// <summary>
        /// Latches after the first exception in Refresh; from then on Refresh returns at once for
        /// this component's lifetime and the row stays hidden.
        /// </summary>
        private bool failed;

        /// <summary>
        /// Both patches are postfixes, and the handler is chosen by the stock method's name:
        /// DisplayResult goes to Displayed, SetPage to PageChanged.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            string[] names = { "DisplayResult", "SetPage" };
            foreach (string name in names)
                harmony.Patch(AccessTools.DeclaredMethod(typeof(ExperimentsResultDialog), name), postfix: new HarmonyMethod(typeof(ScienceReportDialog), name == "DisplayResult" ? "Displayed" : "PageChanged"));
        }

        /// <summary>
        /// DisplayResult returns the dialog it opened; an existing component is reused so a dialog
        /// never gets a second row.
        /// </summary>
        private static void Displayed(ExperimentsResultDialog __result)
        {
            if (__result == null) return;
            var report = __result.GetComponent<ScienceReportDialog>() ?? __result.gameObject.AddComponent<ScienceReportDialog>();
            report.dialog = __result;
            report.Refresh();
        }

        /// <summary>
        /// Only dialogs that Displayed already equipped are refreshed; this never adds a component.
        /// </summary>
        private static void PageChanged(ExperimentsResultDialog __instance)
        {
            var report = __instance.GetComponent<ScienceReportDialog>();
            if (report != null) report.Refresh();
        }

        private void LateUpdate()
        {
            // Throttles to one refresh per 0.2 s of unscaled time, so updates continue while the
            // game is paused or warped; a refresh at 10.00 s skips every frame until 10.20 s.
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.20f;
            Refresh();
        }

        private void Refresh()
        {
            if (failed || dialog == null) return;
            try
            {
                IScienceDataContainer ignored;
                ModuleKoffeeScienceStore receiver;
                // The source out value is not used here; receiver is read only when the status is
                // DialogReady.
                string status = ScienceReportDialogAction.Preview(dialog.currentPage, out ignored, out receiver);
                // Hidden pages never trigger Create, so reports this feature does not handle leave
                // the dialog layout untouched.
                if (status == "DialogHidden")
                {
                    if (row != null) row.SetActive(false);
                    return;
                }
                if (row == null) Create();
                row.SetActive(true);
                // Every status other than DialogReady leaves the button disabled and shows that
                // status string as the text key for its reason.
                bool ready = status == "DialogReady";
                button.interactable = ready;
                led.color = ready ? new Color(0.18f, 0.9f, 0.25f) : new Color(0.13f, 0.28f, 0.14f);
                string state = ready ? ScienceReportUI.Text("DialogReady", receiver.Context) : ScienceReportUI.Text(status);
                label.text = ScienceReportUI.Text("SaveToManager") + "\n" + state;
                tooltip.SetText(ScienceReportUI.Text("SaveToManager") + "\n" + state);
            }
            catch (Exception exception)
            {
                // Create throws when the dialog lacks its expected layout or tooltip; that lands
                // here, and the stock buttons stay usable.
                failed = true;
                if (row != null) row.SetActive(false);
                Debug.LogError("[Koffee] Optional Manager dialog button unavailable; stock controls remain available: " + exception);
            }
        }

        /// <summary>
        /// Requires the dialog root to have both a VerticalLayoutGroup and a ContentSizeFitter,
        /// because the new row relies on them to be stacked and to grow the dialog.
        /// </summary>
        private void Create()
        {
            Button keep = (Button)KeepButton.GetValue(dialog);
            RectTransform dialogRect = (RectTransform)dialog.transform;
            if (dialogRect.GetComponent<VerticalLayoutGroup>() == null || dialogRect.GetComponent<ContentSizeFitter>() == null)
                throw new InvalidOperationException("Stock result dialog no longer has its fitted vertical layout.");
            // Forces a layout pass so the corners measured next reflect the dialog's current size.
            Canvas.ForceUpdateCanvases();

            Vector3[] corners = new Vector3[4];
            dialogRect.GetWorldCorners(corners);
            // corners[1] and corners[2] are the top-left and top-right corners, so this is the
            // midpoint of the top edge.
            Vector3 top = (corners[1] + corners[2]) * 0.5f;
            // Moving the pivot to the top edge, then shifting the position back by how far that
            // edge moved, keeps the dialog visually still; once the fitter adds the 62-unit row,
            // the dialog grows downward only.
            dialogRect.pivot = new Vector2(dialogRect.pivot.x, 1f);
            dialogRect.GetWorldCorners(corners);
            dialogRect.position += top - (corners[1] + corners[2]) * 0.5f;

            // As a child of the layout group, the row is stacked below the stock content, and its
            // LayoutElement pins it at 62 units with no flexible growth.
            row = new GameObject("Koffee Manager action", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            RectTransform rowRect = (RectTransform)row.transform;
            rowRect.SetParent(dialogRect, false);
            rowRect.sizeDelta = new Vector2(dialogRect.rect.width, 62f);
            LayoutElement rowLayout = row.GetComponent<LayoutElement>();
            rowLayout.minHeight = rowLayout.preferredHeight = 62f;
            rowLayout.flexibleHeight = 0f;
            row.GetComponent<Image>().color = new Color(0.12f, 0.14f, 0.16f, 0.98f);

            // The clone keeps the Keep button's styling and tooltip component; a fresh
            // ButtonClickedEvent drops any listeners copied from the stock button.
            button = Instantiate<Button>(keep, rowRect, false);
            button.name = "Save stock report to Manager";
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(Save);
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            // Every copied graphic, including inactive children, is switched off, and then only
            // the root Image is turned back on as a plain white tinted surface.
            foreach (Graphic graphic in button.GetComponentsInChildren<Graphic>(true))
                graphic.enabled = false;
            RectTransform buttonRect = (RectTransform)button.transform;
            buttonRect.anchorMin = Vector2.zero;
            buttonRect.anchorMax = Vector2.one;
            buttonRect.offsetMin = new Vector2(8f, 7f);
            buttonRect.offsetMax = new Vector2(-8f, -7f);
            (button.GetComponent<LayoutElement>() ?? button.gameObject.AddComponent<LayoutElement>()).ignoreLayout = true;
            Image buttonImage = button.GetComponent<Image>() ?? button.gameObject.AddComponent<Image>();
            buttonImage.enabled = true;
            buttonImage.sprite = null;
            buttonImage.overrideSprite = null;
            buttonImage.type = Image.Type.Simple;
            buttonImage.color = Color.white;
            buttonImage.raycastTarget = true;
            button.targetGraphic = buttonImage;
            button.transition = Selectable.Transition.ColorTint;
            var colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1f, 0.95f, 0.85f);
            colors.pressedColor = new Color(0.8f, 0.83f, 0.85f);
            colors.disabledColor = new Color(0.55f, 0.57f, 0.59f);
            colors.colorMultiplier = 1f;
            button.colors = colors;

            // An 8-unit orange stripe runs along the left edge. A 14×14 rim sits centred 20 units
            // in from the right edge, spanning 27 to 13 units from it. The LED inside is inset 3
            // units, leaving 8×8, and Refresh sets its colour.
            Image stripe = ImageChild("Orange stripe", buttonRect, new Color(1f, 0.39f, 0.06f));
            stripe.rectTransform.anchorMin = new Vector2(0f, 0f);
            stripe.rectTransform.anchorMax = new Vector2(0f, 1f);
            stripe.rectTransform.pivot = new Vector2(0f, .5f);
            stripe.rectTransform.sizeDelta = new Vector2(8f, 0f);
            Image ledRim = ImageChild("LED rim", buttonRect, new Color(0.15f, 0.18f, 0.19f));
            ledRim.rectTransform.anchorMin = ledRim.rectTransform.anchorMax = new Vector2(1f, .5f);
            ledRim.rectTransform.anchoredPosition = new Vector2(-20f, 0f);
            ledRim.rectTransform.sizeDelta = new Vector2(14f, 14f);
            led = ImageChild("Green LED", ledRim.rectTransform, Color.white);
            led.rectTransform.anchorMin = Vector2.zero;
            led.rectTransform.anchorMax = Vector2.one;
            led.rectTransform.offsetMin = new Vector2(3f, 3f);
            led.rectTransform.offsetMax = new Vector2(-3f, -3f);

            GameObject labelObject = new GameObject("Manager action label", typeof(RectTransform), typeof(TextMeshProUGUI));
            labelObject.transform.SetParent(buttonRect, false);
            label = labelObject.GetComponent<TextMeshProUGUI>();
            // The label borrows font and material from the first text found in the dialog, so it
            // matches the stock typeface.
            TextMeshProUGUI stockText = dialog.GetComponentInChildren<TextMeshProUGUI>(true);
            label.font = stockText.font;
            label.fontSharedMaterial = stockText.fontSharedMaterial;
            label.fontSize = 14f;
            label.color = new Color(0.08f, 0.10f, 0.12f);
            label.raycastTarget = false;
            label.richText = false;
            label.alignment = TextAlignmentOptions.MidlineLeft;
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.rectTransform.anchorMin = Vector2.zero;
            label.rectTransform.anchorMax = Vector2.one;
            // The 18-unit left offset clears the stripe, and the 38-unit right offset clears the
            // LED rim.
            label.rectTransform.offsetMin = new Vector2(18f, 3f);
            label.rectTransform.offsetMax = new Vector2(-38f, -3f);
            // The tooltip comes from the cloned Keep button; without one, Create throws and
            // Refresh turns the feature off.
            tooltip = button.GetComponent<TooltipController_Text>() ?? button.GetComponentInChildren<TooltipController_Text>(true);
            if (tooltip == null) throw new InvalidOperationException("Stock Keep button has no text tooltip template.");
            button.gameObject.SetActive(true);
        }

        /// <summary>
        /// The image ignores raycasts, so clicks on decorations reach the button underneath.
        /// </summary>
        private static Image ImageChild(string name, RectTransform parent, Color color)
        {
            GameObject child = new GameObject(name, typeof(RectTransform), typeof(Image));
            child.transform.SetParent(parent, false);
            Image image = child.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Runs on click. ScienceReportDialogAction.Save rechecks everything, so a stale enabled
        /// button only refreshes the row. On success, each stock event is fired in its own try, so
        /// a failing listener cannot block the other event or the page removal.
        /// </summary>
        private void Save()
        {
            ExperimentResultDialogPage page = dialog.currentPage;
            if (page == null || !ScienceReportDialogAction.Save(page))
            {
                Refresh();
                return;
            }

            try { GameEvents.OnExperimentStored.Fire(page.pageData); }
            catch (Exception exception) { Debug.LogError("[Koffee] Stored report observer failed: " + exception); }
            try { GameEvents.OnROCExperimentStored.Fire(page.pageData); }
            catch (Exception exception) { Debug.LogError("[Koffee] Stored ROC report observer failed: " + exception); }
            try
            {
                // The page is removed only if the dialog still lists it, because a listener may
                // already have closed it.
                if (dialog != null && ((System.Collections.Generic.List<ExperimentResultDialogPage>)Pages.GetValue(dialog)).Contains(page))
                    RemovePage.Invoke(dialog, new object[] { page });
            }
            catch (Exception exception) { Debug.LogError("[Koffee] Report stored; closing result page failed: " + exception); }
        }
    }
}
