/*
 * Keeps a flight-scene choose-option control in step with the current options. The part action
 * window is redrawn only when the option or display lists actually change.
 */
using System;
using System.Linq;

namespace TalbeRel.Koffee
{
    internal static class StationPersonnelSelector
    {
        internal static void Refresh(
            BaseField field, string[] options, string[] display, bool editable)
        {
            var control = field?.uiControlFlight as UI_ChooseOption;
            if (control == null)
                return;
            bool optionsChanged = control.options == null ||
                control.display == null ||
                !control.options.SequenceEqual(options, StringComparer.Ordinal) ||
                !control.display.SequenceEqual(display, StringComparer.Ordinal);
            // The enabled state is refreshed on every call, and a single option leaves nothing to
            // choose.
            control.controlEnabled = editable && options.Length > 1;
            if (!optionsChanged)
                return;
            control.options = options;
            control.display = display;
            if (control.partActionItem != null && control.partActionItem.Window != null)
                control.partActionItem.Window.displayDirty = true;
        }
    }
}
