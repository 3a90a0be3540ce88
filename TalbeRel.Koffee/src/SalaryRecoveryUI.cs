/*
 * Adds salary lines to the mission recovery dialog. Install passes the Harmony instance to
 * SalaryPaymentCapture, then adds postfixes to the dialog's crew and parts content builders. Those
 * postfixes only act on dialogs that Attach has given a receipt, and Attach also replaces the
 * dialog's earned and total funds with the receipt's values. The crew postfix places one text row
 * under each paid kerbal's widget plus a closing total row, and the funds postfix adds one
 * breakdown row to the resources panel. Both find their rows by object name, so a repeated refresh
 * reuses rows instead of duplicating them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using KSP.Localization;
using KSP.UI.Screens;
using KSP.UI.Screens.SpaceCenter.MissionSummaryDialog;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace TalbeRel.Koffee
{
    internal static class SalaryRecoveryUI
    {
        internal static void Install(Harmony harmony)
        {
            SalaryPaymentCapture.Install(harmony);
            harmony.Patch(
                AccessTools.Method(typeof(MissionRecoveryDialog), "updateCrewWindowContent"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(SalaryRecoveryUI), nameof(Crew))));
            harmony.Patch(
                AccessTools.Method(typeof(MissionRecoveryDialog), "updatePartsWindowContent"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(SalaryRecoveryUI), nameof(Funds))));
        }

        internal static void Attach(MissionRecoveryDialog dialog, SalaryRecoveryReceipt receipt)
        {
            // ConditionalWeakTable.Add throws on an existing key, so any earlier receipt for this
            // dialog is removed first and the newest one wins.
            Receipts.Remove(dialog);
            Receipts.Add(dialog, receipt);
            dialog.fundsEarned = receipt.NetFunds;
            dialog.totalFunds = receipt.TotalFunds;
            PartsAvailable.SetValue(dialog, true);
        }

        private static void Crew(MissionRecoveryDialog __instance)
        {
            if (!Receipts.TryGetValue(__instance, out SalaryRecoveryReceipt receipt)) return;
            try
            {
                var widgets = AccessTools.Field(typeof(MissionRecoveryDialog), "crewWidgets").GetValue(__instance) as IEnumerable<CrewWidget>;
                if (widgets == null) return;
                RectTransform parent = (RectTransform)CrewContainer.GetValue(__instance);
                foreach (CrewWidget widget in widgets)
                {
                    if (widget == null || widget.crew == null) continue;
                    // Rows are matched to widgets by kerbal name; a kerbal with no receipt row
                    // gets nothing added.
                    SalaryRecoveryRow row = receipt.Crew.Find(c => c.Name == widget.crew.name);
                    if (row == null) continue;
                    // The row's object name carries its Id, so a rebuild of the crew window finds
                    // the existing row; either way it is moved to sit directly after its kerbal's
                    // widget.
                    Transform existing = parent.Find("KoffeeSalary:" + row.Id);
                    if (existing == null)
                        existing = AddRow(parent, widget.statusField, "KoffeeSalary:" + row.Id, row.Text);
                    existing.SetSiblingIndex(widget.RTrf.GetSiblingIndex() + 1);
                }

                // The total row copies the tab header's styling, is created once, and is moved to
                // the end on every call so it stays below all crew rows.
                if (parent.Find("KoffeeSalaryTotal") == null)
                    AddRow(parent, (TextMeshProUGUI)Header.GetValue(__instance), "KoffeeSalaryTotal", receipt.TotalText);
                parent.Find("KoffeeSalaryTotal").SetAsLastSibling();
                LayoutRebuilder.MarkLayoutForRebuild(parent);
            }
            catch (Exception error)
            {
                // The error is logged and swallowed, so a failure here leaves the stock dialog
                // working.
                Debug.LogError("[Koffee] Salary crew summary failed: " + error);
            }
        }

        /// <summary>
        /// Builds a text row anchored to the parent's top edge and stretched across its width,
        /// copying font, material, size and colour from template, with a height fitted to the
        /// wrapped text.
        /// </summary>
        private static Transform AddRow(RectTransform parent, TextMeshProUGUI template, string name, string value)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(LayoutElement), typeof(TextMeshProUGUI));
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(.5f, 1f);
            TextMeshProUGUI text = go.GetComponent<TextMeshProUGUI>();
            text.font = template.font;
            text.fontSharedMaterial = template.fontSharedMaterial;
            text.fontSize = template.fontSize;
            text.color = template.color;
            text.alignment = TextAlignmentOptions.TopLeft;
            text.enableWordWrapping = true;
            text.raycastTarget = false;
            // Margins are left 12, top 4, right 12, bottom 6; the 24 taken from the width below is
            // the left plus right margin.
            text.margin = new Vector4(12f, 4f, 12f, 6f);
            text.text = value;
            // The width is floored at 180 so an unlaid-out parent still gets a usable wrap width;
            // for example, a 0-wide parent wraps at 156 and the row height is the preferred text
            // height plus 14.
            float width = Math.Max(180f, parent.rect.width);
            float height = text.GetPreferredValues(value, width - 24f, float.PositiveInfinity).y + 14f;
            rect.sizeDelta = new Vector2(0f, height);
            LayoutElement layout = go.GetComponent<LayoutElement>();
            layout.minHeight = layout.preferredHeight = height;
            layout.flexibleWidth = 1f;
            return rect;
        }

        private static void Funds(MissionRecoveryDialog __instance)
        {
            if (!Receipts.TryGetValue(__instance, out SalaryRecoveryReceipt receipt)) return;
            try
            {
                RectTransform parent = (RectTransform)ResourceContainer.GetValue(__instance);
                // Added once per dialog; the text shows the recovered funds, the charge negated
                // (so 300 charged appears as -300), and the net funds.
                if (parent.Find("KoffeeSalaryFunds") == null)
                    AddRow(parent, (TextMeshProUGUI)Header.GetValue(__instance), "KoffeeSalaryFunds",
                        Localizer.Format("#Koffee_Salary_RecoveryFunds", SalaryRecoveryRow.Number(receipt.RecoveredFunds), SalaryRecoveryRow.Number(-receipt.Charged), SalaryRecoveryRow.Number(receipt.NetFunds)));
                LayoutRebuilder.MarkLayoutForRebuild(parent);
            }
            catch (Exception error)
            {
                Debug.LogError("[Koffee] Salary funds summary failed: " + error);
            }
        }

        private static readonly FieldInfo CrewContainer = AccessTools.Field(typeof(MissionRecoveryDialog), "wContainerCrew");
        private static readonly FieldInfo ResourceContainer = AccessTools.Field(typeof(MissionRecoveryDialog), "wContainerResources");
        private static readonly FieldInfo Header = AccessTools.Field(typeof(MissionRecoveryDialog), "tabHeaderField");
        private static readonly FieldInfo PartsAvailable = AccessTools.Field(typeof(MissionRecoveryDialog), "PartsModeAvailable");
        /// <summary>
        /// Weak keys mean a receipt lives only as long as its dialog does, so closed dialogs need
        /// no explicit cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<MissionRecoveryDialog, SalaryRecoveryReceipt> Receipts = new ConditionalWeakTable<MissionRecoveryDialog, SalaryRecoveryReceipt>();
    }
}
