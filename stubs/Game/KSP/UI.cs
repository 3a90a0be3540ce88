// Stand-in for the game: localization, screen messages, popup dialogs, the message inbox, the application launcher
// (toolbar) and the crew and text tooltips.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

namespace KSP.Localization
{
    /// <summary>Text by tag from the Localization nodes of GameData: one child node per language (en-us, ...) holding
    /// `#Tag = text`, with &lt;&lt;1&gt;&gt;, &lt;&lt;2&gt;&gt;... for the arguments. A tag with no entry comes back with its
    /// arguments, `#Tag(a, b)`, so the values stay readable.</summary>
    public static class Localizer
    {
        public static string CurrentLanguage { get; set; } = "en-us";
        static Dictionary<string, string> tags;
        static int readFrom = -1;
        static string readLanguage;
        static readonly Regex Placeholder = new Regex(@"<<(\d+)>>");

        // Read again whenever the database or the language changed since the last read.
        static Dictionary<string, string> Tags
        {
            get
            {
                int count = GameDatabase.Instance.root.Count;
                if (tags != null && count == readFrom && readLanguage == CurrentLanguage) return tags;
                tags = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var node in GameDatabase.Instance.GetConfigNodes("Localization"))
                    foreach (var language in node.GetNodes(CurrentLanguage))
                        foreach (var v in language.values) tags[v.name] = v.value.Replace("\\n", "\n");
                readFrom = count; readLanguage = CurrentLanguage;
                return tags;
            }
        }

        public static string Format(string template, params object[] args)
        {
            if (template == null) return "";
            args ??= Array.Empty<object>();
            if (Tags.TryGetValue(template, out string text)) return Fill(text, args);
            if (template.StartsWith("#", StringComparison.Ordinal))
                return args.Length == 0 ? template : template + "(" + string.Join(", ", args.Select(Text)) + ")";
            return Fill(template, args);
        }
        static string Text(object arg) => Convert.ToString(arg, CultureInfo.CurrentCulture) ?? "";
        static string Fill(string text, object[] args) => Placeholder.Replace(text, m =>
            int.TryParse(m.Groups[1].Value, out int i) && i >= 1 && i <= args.Length ? Text(args[i - 1]) : m.Value);
    }
}

public static class LocalizationStringExtensions
{
    /// <summary>The name without its grammatical-gender suffix ("Mun^N" gives "Mun").</summary>
    public static string LocalizeRemoveGender(this string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        int mark = text.IndexOf('^');
        return mark < 0 ? text : text.Substring(0, mark);
    }
}

public enum ScreenMessageStyle { UPPER_LEFT, UPPER_CENTER }

public class ScreenMessage
{
    public readonly string message;
    public readonly float duration;
    public readonly ScreenMessageStyle style;
    public readonly double postedUT;
    public readonly float postedTime;
    public ScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        this.message = message ?? ""; this.duration = duration; this.style = style;
        postedUT = Planetarium.GetUniversalTime(); postedTime = Time.time;
    }
    public bool Showing => Time.time < postedTime + duration;
}

/// <summary>Messages posted on screen, kept in order with the time they were posted until the host clears them.</summary>
public static class ScreenMessages
{
    public static readonly List<ScreenMessage> Posted = new List<ScreenMessage>();
    public static ScreenMessage PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        var m = new ScreenMessage(message, duration, style);
        Posted.Add(m);
        return m;
    }
    public static IEnumerable<string> Lines() => Posted.Select(m => "[" + m.style + ", UT " + m.postedUT.ToString("0", CultureInfo.InvariantCulture)
        + (m.Showing ? "" : ", gone") + "] " + GuiScreen.Strip(m.message).Replace("\n", " / "));
    public static void Clear() => Posted.Clear();
}

public class UISkinDef : UnityEngine.Object { }

public class DialogGUIBase
{
    public string OptionText = "";
}

public class DialogGUIButton : DialogGUIBase
{
    public Callback onOptionSelected;
    public bool DismissOnSelect = true;
    public DialogGUIButton(string optionText, Callback onSelected) { OptionText = optionText ?? ""; onOptionSelected = onSelected; }
}

public class MultiOptionDialog
{
    public string name, message, title;
    public UISkinDef UISkinDef;
    public DialogGUIBase[] Options;
    public MultiOptionDialog(string name, string msg, string windowTitle, UISkinDef skin, params DialogGUIBase[] options)
    {
        this.name = name ?? ""; message = msg ?? ""; title = windowTitle ?? ""; UISkinDef = skin; Options = options ?? Array.Empty<DialogGUIBase>();
    }
}

/// <summary>A dialog on screen: it stays open until dismissed; choosing one of its buttons runs the button's callback
/// and, unless the button says otherwise, dismisses the dialog. A scene change dismisses every dialog not spawned to
/// persist across scenes.</summary>
public class PopupDialog : MonoBehaviour
{
    static readonly List<PopupDialog> open = new List<PopupDialog>();
    public MultiOptionDialog dialogToDisplay;
    public bool persistAcrossScenes, isModal;
    public string titleExtra = "";
    public static IReadOnlyList<PopupDialog> Open => open.Where(d => d != null).ToList();

    public static PopupDialog SpawnPopupDialog(Vector2 anchorMin, Vector2 anchorMax, MultiOptionDialog dialog, bool persistAcrossScenes, UISkinDef skin, bool isModal = true, string titleExtra = "")
    {
        var go = new GameObject(dialog?.name ?? "PopupDialog");
        if (persistAcrossScenes) DontDestroyOnLoad(go);
        var popup = go.AddComponent<PopupDialog>();
        popup.dialogToDisplay = dialog ?? new MultiOptionDialog("", "", "", skin);
        popup.persistAcrossScenes = persistAcrossScenes; popup.isModal = isModal; popup.titleExtra = titleExtra ?? "";
        open.Add(popup);
        return popup;
    }
    public void Dismiss() { if (this != null) Destroy(gameObject); }
    protected void OnDestroy() => open.Remove(this);
    public static void ClearAll() { foreach (var d in open.Where(d => !d.persistAcrossScenes).ToArray()) d.Dismiss(); }

    /// <summary>Chooses the button with this label on the newest open dialog that has one; false when none has.</summary>
    public static bool Choose(string label)
    {
        string wanted = (label ?? "").Trim();
        for (int i = open.Count - 1; i >= 0; i--)
        {
            var d = open[i];
            var button = d.dialogToDisplay.Options.OfType<DialogGUIButton>()
                .FirstOrDefault(b => string.Equals(GuiScreen.Strip(b.OptionText), wanted, StringComparison.OrdinalIgnoreCase));
            if (button == null) continue;
            if (button.DismissOnSelect) d.Dismiss();
            button.onOptionSelected?.Invoke();
            return true;
        }
        return false;
    }
    public static IEnumerable<string> Lines()
    {
        foreach (var d in Open)
        {
            yield return "=== " + GuiScreen.Strip(d.dialogToDisplay.title) + " ===";
            foreach (var line in d.dialogToDisplay.message.Split('\n')) if (GuiScreen.Strip(line).Length > 0) yield return "  " + GuiScreen.Strip(line);
            yield return "  " + string.Join("  ", d.dialogToDisplay.Options.Select(o => "[" + GuiScreen.Strip(o.OptionText) + "]"));
        }
    }
}

namespace KSP.UI.Screens
{
    public class MessageSystemButton
    {
        public enum MessageButtonColor { GREEN, YELLOW }
        public enum ButtonIcons { ALERT, MESSAGE }
    }

    /// <summary>The message inbox of the running game: it lives in the game's save (a MESSAGESYSTEM node of MESSAGE
    /// nodes) and is shown while the application launcher exists.</summary>
    public class MessageSystem : MonoBehaviour
    {
        public class Message
        {
            public string title, message;
            public MessageSystemButton.MessageButtonColor color;
            public MessageSystemButton.ButtonIcons icon;
            public double UT;
            public Message(string title, string message, MessageSystemButton.MessageButtonColor color, MessageSystemButton.ButtonIcons icon)
            {
                this.title = title ?? ""; this.message = message ?? ""; this.color = color; this.icon = icon; UT = Planetarium.GetUniversalTime();
            }
        }

        static readonly List<Message> inbox = new List<Message>();
        static Game inboxGame;
        bool ready;
        public static MessageSystem Instance { get; private set; }
        public static bool Ready => Instance != null && Instance.ready;
        public static IReadOnlyList<Message> Inbox { get { TakeGame(); return inbox; } }

        static MessageSystem() => GameEvents.onGameStateSave.Add(Save);
        protected void Awake() { Instance = this; TakeGame(); }
        protected void OnDestroy() { if (Instance == this) Instance = null; }
        internal void SetReady() => ready = true;

        public void AddMessage(Message message, bool animate) { TakeGame(); if (message != null) inbox.Add(message); }
        public List<Message> FindMessages(Func<Message, bool> match) { TakeGame(); return inbox.Where(match).ToList(); }
        public static IEnumerable<string> Lines() => Inbox.Select(m => "[" + m.color + " " + m.icon + ", UT " + m.UT.ToString("0", CultureInfo.InvariantCulture)
            + "] " + GuiScreen.Strip(m.title) + ": " + GuiScreen.Strip(m.message).Replace("\n", " / "));

        static void TakeGame()
        {
            var game = HighLogic.CurrentGame;
            if (game == inboxGame) return;
            inbox.Clear();
            inboxGame = game;
            foreach (var n in game?.config?.GetNode("MESSAGESYSTEM")?.GetNodes("MESSAGE") ?? Array.Empty<ConfigNode>())
            {
                Enum.TryParse(n.GetValue("color"), out MessageSystemButton.MessageButtonColor color);
                Enum.TryParse(n.GetValue("icon"), out MessageSystemButton.ButtonIcons icon);
                var m = new Message(Unescape(n.GetValue("title")), Unescape(n.GetValue("message")), color, icon);
                double.TryParse(n.GetValue("UT"), NumberStyles.Float, CultureInfo.InvariantCulture, out m.UT);
                inbox.Add(m);
            }
        }
        static void Save(ConfigNode root)
        {
            TakeGame();
            var node = root.AddNode("MESSAGESYSTEM");
            foreach (var m in inbox)
            {
                var n = node.AddNode("MESSAGE");
                n.AddValue("title", Escape(m.title)); n.AddValue("message", Escape(m.message));
                n.AddValue("color", m.color.ToString()); n.AddValue("icon", m.icon.ToString());
                n.AddValue("UT", m.UT.ToString("R", CultureInfo.InvariantCulture));
            }
        }
        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n");
        static string Unescape(string s) => Regex.Replace(s ?? "", @"\\(.)", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value);
    }

    /// <summary>A toolbar button: a toggle whose on and off states call its callbacks.</summary>
    public class ApplicationLauncherButton : MonoBehaviour
    {
        public Callback onTrue, onFalse, onHover, onHoverOut, onEnable, onDisable;
        public ApplicationLauncher.AppScenes VisibleInScenes;
        public Texture texture;
        public bool IsOn { get; private set; }
        public bool Visible => (VisibleInScenes & ApplicationLauncher.CurrentScene) != 0;
        public void SetTrue(bool makeCall = true) { IsOn = true; if (makeCall) onTrue?.Invoke(); }
        public void SetFalse(bool makeCall = true) { IsOn = false; if (makeCall) onFalse?.Invoke(); }
        /// <summary>The player clicks the button: it toggles.</summary>
        public void Click() { if (IsOn) SetFalse(); else SetTrue(); }
    }

    /// <summary>The toolbar of the game scenes. Made at each scene load (it readies the message inbox with it) and gone
    /// with the scene; it tells onGUIApplicationLauncherReady and onGUIApplicationLauncherDestroyed. Buttons show in the
    /// scenes their AppScenes allow (the editor counts as both VAB and SPH).</summary>
    public class ApplicationLauncher : MonoBehaviour
    {
        [Flags] public enum AppScenes { SPACECENTER = 1, FLIGHT = 2, MAPVIEW = 4, VAB = 8, SPH = 16 }
        readonly List<ApplicationLauncherButton> buttons = new List<ApplicationLauncherButton>();
        public static ApplicationLauncher Instance { get; private set; }
        public static bool Ready { get; private set; }

        internal static AppScenes CurrentScene
        {
            get
            {
                switch (HighLogic.LoadedScene)
                {
                    case GameScenes.SPACECENTER: return AppScenes.SPACECENTER;
                    case GameScenes.FLIGHT: return MapView.MapIsEnabled ? AppScenes.MAPVIEW : AppScenes.FLIGHT;
                    case GameScenes.EDITOR: return AppScenes.VAB | AppScenes.SPH;
                    default: return 0;
                }
            }
        }

        public static void Create()
        {
            var go = new GameObject("ApplicationLauncher");
            go.AddComponent<ApplicationLauncher>();
            var inbox = new GameObject("MessageSystem");
            inbox.transform.SetParent(go.transform, false);
            inbox.AddComponent<MessageSystem>().SetReady();
            Ready = true;
            GameEvents.onGUIApplicationLauncherReady.Fire();
        }
        protected void Awake() => Instance = this;
        protected void OnDestroy()
        {
            if (Instance != this) return;
            Instance = null;
            Ready = false;
            GameEvents.onGUIApplicationLauncherDestroyed.Fire();
        }

        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut, Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            var go = new GameObject("ApplicationLauncherButton " + (texture?.name ?? ""));
            go.transform.SetParent(transform, false);
            var b = go.AddComponent<ApplicationLauncherButton>();
            b.onTrue = onTrue; b.onFalse = onFalse; b.onHover = onHover; b.onHoverOut = onHoverOut; b.onEnable = onEnable; b.onDisable = onDisable;
            b.VisibleInScenes = visibleInScenes; b.texture = texture;
            buttons.Add(b);
            if (b.Visible) onEnable?.Invoke();
            return b;
        }
        public void RemoveModApplication(ApplicationLauncherButton button)
        {
            if (button == null || !buttons.Remove(button)) return;
            if (button.Visible) button.onDisable?.Invoke();
            Destroy(button.gameObject);
        }

        /// <summary>The buttons the current scene shows, in the order they were added.</summary>
        public static List<ApplicationLauncherButton> VisibleButtons =>
            Instance == null ? new List<ApplicationLauncherButton>() : Instance.buttons.Where(b => b != null && b.Visible).ToList();
        public static IEnumerable<string> Lines() => VisibleButtons.Select((b, i) => (i + 1) + ". [" + (b.IsOn ? "on" : "off") + "] " + (b.texture?.name ?? "(no icon)"));
        /// <summary>Clicks a shown button by its number (from 1) or by its icon's texture name (the whole url or its last part).</summary>
        public static bool Click(string key)
        {
            var shown = VisibleButtons;
            key = (key ?? "").Trim();
            var b = int.TryParse(key, out int n) ? shown.ElementAtOrDefault(n - 1)
                : shown.FirstOrDefault(x => x.texture != null && (string.Equals(x.texture.name, key, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(x.texture.name.Split('/').Last(), key, StringComparison.OrdinalIgnoreCase)));
            if (b == null) return false;
            b.Click();
            return true;
        }
    }
}

namespace KSP.UI.TooltipTypes
{
    public class TooltipController_Text : MonoBehaviour
    {
        public string textString = "";
        public void SetText(string text) => textString = text ?? "";
    }

    /// <summary>The tooltip of a kerbal in the crew lists: SetTooltip takes its title and description from the kerbal,
    /// and OnTooltipAboutToSpawn puts them into the tooltip as it appears.</summary>
    public class TooltipController_CrewAC : MonoBehaviour
    {
        public string titleString = "", descriptionString = "";
        public bool showTooltip;
        /// <summary>The text of the tooltip as it last appeared; null when it did not.</summary>
        public string shownText;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTooltip(ProtoCrewMember crew)
        {
            showTooltip = crew != null;
            titleString = crew?.name ?? "";
            descriptionString = crew == null ? "" : crew.GetLocalizedTrait() + ", level " + crew.experienceLevel + "\n" + crew.rosterStatus;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool OnTooltipAboutToSpawn()
        {
            shownText = showTooltip ? titleString + "\n" + descriptionString : null;
            return showTooltip;
        }

        /// <summary>Shows the kerbal's tooltip as the crew lists do and returns its text (null when none appears).</summary>
        public static string Show(ProtoCrewMember crew)
        {
            var go = new GameObject("CrewTooltip");
            try
            {
                var tooltip = go.AddComponent<TooltipController_CrewAC>();
                tooltip.SetTooltip(crew);
                tooltip.OnTooltipAboutToSpawn();
                return tooltip.shownText;
            }
            finally { Destroy(go); }
        }
    }
}
