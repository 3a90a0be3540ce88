/*
 * Draws IMGUI progress rows that reveal the left part of a bar texture in proportion to a 0 to 1
 * value. Health, Komfort and Air each wrap Draw in a horizontal row with a label or icon. Draw
 * reserves layout space before checking the event type, so the layout and repaint passes see the
 * same rectangles.
 */
using KSP.Localization;
using UnityEngine;

namespace TalbeRel.Koffee
{
    /// <summary>
    /// Progress bars that expose the left portion of a bar texture in
    /// proportion to the value shown.
    /// </summary>
    internal static class KoffeeStatusBars
    {
        private const string TextureDirectory = "TalbeRel/Koffee/UI/DeadlyMode/";
        private const float Width = 125f, Height = 20f;

        internal static void Health(KoffeeCrewStatus crew)
        {
            GUILayout.BeginHorizontal(GUILayout.Height(Height));
            // A null health fraction draws no bar, but the Kaffeinated icon can still appear in
            // the row.
            Draw("deadly_progress", crew.HealthFraction);
            if (crew.IsKaffeinated)
            {
                var icon = GameDatabase.Instance.GetTexture("TalbeRel/Koffee/UI/KoffeeStatus", false);
                if (icon != null)
                {
                    Rect rect = GUILayoutUtility.GetRect(Height, Height, GUILayout.ExpandWidth(false));
                    Color previous = GUI.color;
                    // The color is forced to white so the icon is drawn untinted, and finally
                    // restores the caller's tint even if drawing throws.
                    try { GUI.color = Color.white; GUI.DrawTexture(rect, icon, ScaleMode.ScaleToFit); }
                    finally { GUI.color = previous; }
                }
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>Comfort meter with its label; only the filled left side of the texture is visible.</summary>
        internal static void Komfort(KomfortStatus status, GUIStyle style)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(Localizer.Format("#Koffee_Crew_Komfort", KoffeeCrewDisplay.Komfort(status)), style,
                GUILayout.ExpandWidth(false));
            Draw("komfort_bar", status.Value);
            GUILayout.EndHorizontal();
        }

        internal static void Air(double? fraction, bool lastKnown, GUIStyle style)
        {
            // When there is no air value, the whole row, label included, is omitted.
            if (!fraction.HasValue) return;
            GUILayout.BeginHorizontal();
            GUILayout.Label(Localizer.Format("#Koffee_Crew_AirQuality"), style, GUILayout.ExpandWidth(false));
            Draw("air_quality", fraction);
            if (lastKnown)
                GUILayout.Label(Localizer.Format("#Koffee_Crew_AirLastKnown"), style, GUILayout.ExpandWidth(false));
            GUILayout.EndHorizontal();
        }

        internal static void Draw(string textureName, double? fraction)
        {
            // A null fraction or a missing texture reserves no space, so the row simply closes up.
            if (!fraction.HasValue) return;
            var progress = GameDatabase.Instance.GetTexture(TextureDirectory + textureName, false);
            if (progress == null) return;
            // The rectangle is reserved on every event before the repaint check; returning earlier
            // during layout would change the layout between passes.
            Rect rect = GUILayoutUtility.GetRect(Width, Height, GUILayout.ExpandWidth(false));
            if (Event.current.type != EventType.Repaint) return;
            // The bar width and texture coordinates scale together, so a fraction of 0.4 draws 50
            // of 125 pixels and shows the left 40% of the texture unstretched.
            var amount = Mathf.Clamp01((float)fraction.Value);
            // A clamped value of zero leaves the reserved space blank.
            if (amount <= 0) return;
            GUI.DrawTextureWithTexCoords(new Rect(rect.x, rect.y, rect.width * amount, rect.height),
                progress, new Rect(0, 0, amount, 1));
        }
    }
}
