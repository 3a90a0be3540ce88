// The host's loop and commands. The game's objects and rules live in the stand-in (stubs/Game); this file only starts
// it, advances its clock frame by frame, and turns each typed command into what a player's click or key would do.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using UnityEngine;

namespace KoffeeHost
{
    /// <summary>
    /// Drives the game from typed commands. Start must run once before Execute; each command does
    /// its work and then usually runs one zero-time frame so behaviours react, as after a real
    /// click. Every line of output goes through Say, and every problem goes through Fail, whose
    /// count becomes the exit status in Main.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Receives every line the host prints: log entries, messages, dialogs and command results.
        /// </summary>
        readonly TextWriter output;
        /// <summary>
        /// Mod assembly names from the command line, and extra GameData directories as typed
        /// (absolute, or relative to the working directory or to root).
        /// </summary>
        readonly List<string> mods, gameData;
        /// <summary>
        /// root is the nearest ancestor directory holding the solution file, and relative command
        /// paths resolve under it; saves is handed to GamePersistence.RootPath in Start.
        /// </summary>
        readonly string root, saves;
        /// <summary>
        /// Raised by Fail only; Main returns 1 when it is not zero after the session.
        /// </summary>
        public int Failures { get; private set; }
        /// <summary>
        /// Run in order at the end of every Frame, after the GUI pass, so they see what that frame
        /// posted.
        /// </summary>
        readonly List<Action> frameWatchers = new List<Action>();
        /// <summary>
        /// Each open dialog is reported once: HashSet.Add returns false for a dialog already seen,
        /// which filters it out on later frames.
        /// </summary>
        readonly HashSet<PopupDialog> dialogsShown = new HashSet<PopupDialog>();
        /// <summary>
        /// How many entries of ScreenMessages.Posted have been echoed already; the watcher resumes
        /// from here each frame.
        /// </summary>
        int messagesShown;
        /// <summary>
        /// Numbers are parsed and printed with a dot, whatever the machine's locale, so command
        /// files and output read the same everywhere.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Only records its arguments; nothing is loaded until Start. The sequences are copied to
        /// lists once, and a null gameData becomes an empty list.
        /// </summary>
        public Host(TextWriter output, IEnumerable<string> mods, string saves, IEnumerable<string> gameData = null)
        {
            this.output = output;
            this.mods = mods.ToList();
            this.gameData = (gameData ?? Enumerable.Empty<string>()).ToList();
            this.saves = saves;
            root = FindRoot();
        }

        /// <summary>
        /// Walks up from the build output directory (for example bin/Debug/netX under the project)
        /// to the first directory holding the solution file; if none is found, falls back to the
        /// working directory.
        /// </summary>
        static string FindRoot()
        {
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "Koffee.sln"))) return d.FullName;
            return Directory.GetCurrentDirectory();
        }

        void Say(string text) => output.WriteLine(text);
        /// <summary>
        /// Counts the failure and prints it; execution continues, so one failed command does not
        /// end the session.
        /// </summary>
        void Fail(string text) { Failures++; Say("[fail] " + text); }

        /// <summary>Loads the assemblies and GameData, then starts the main menu.</summary>
        public void Start()
        {
            // Any log type other than Log and Warning is printed as an error.
            Debug.Written += e => Say((e.Type == LogType.Log ? "[log] " : e.Type == LogType.Warning ? "[warning] " : "[error] ") + e.Text);
            // An exception thrown inside a behaviour's message is counted as a failure and is not
            // propagated, so the frame goes on.
            Engine.MessageFailed += (e, mb, message) => Fail("exception in " + mb.GetType().Name + "." + message + ": " + e);
            frameWatchers.Add(() =>
            {
                // The field counter persists across frames, so each posted message is printed
                // exactly once, in posting order.
                for (; messagesShown < ScreenMessages.Posted.Count; messagesShown++) Say("[message] " + GuiScreen.Strip(ScreenMessages.Posted[messagesShown].message));
                foreach (var d in PopupDialog.Open.Where(d => dialogsShown.Add(d)))
                    Say("[dialog] " + GuiScreen.Strip(d.dialogToDisplay.title) + ": " + GuiScreen.Strip(d.dialogToDisplay.message) + " " + string.Join(" ", d.dialogToDisplay.Options.Select(o => "[" + GuiScreen.Strip(o.OptionText) + "]")));
            });
            // Set before any game is loaded or saved, so every save goes under the chosen
            // directory.
            GamePersistence.RootPath = saves;
            string bin = AppContext.BaseDirectory;
            // The game's own assembly is registered before any mod, so mods that reference it can
            // resolve it.
            AssemblyLoader.Add(typeof(Part).Assembly);
            // A plug-in or mod assembly loads when everything it references is installed: the game, the framework,
            // Harmony, and the mods named on the command line.
            // A mod's integrations with other mods (NAME.Integration.OTHER) come with it and load as the rest do.
            var installed = new HashSet<string>(new[] { "Assembly-CSharp", "0Harmony", "Koffee" }.Concat(mods));
            // Finds each mod's integrations by file name in the output directory: for a mod "X",
            // the file X.Integration.Y.dll gives the name X.Integration.Y.
            var integrations = mods.SelectMany(m => Directory.GetFiles(bin, m + ".Integration.*.dll")).Select(Path.GetFileNameWithoutExtension);
            // Load order is the named mods, then their integrations, then the plug-in's three
            // assemblies; Distinct drops a name that appears twice, such as a mod also named in
            // the fixed list.
            foreach (var name in mods.Concat(integrations).Concat(new[] { "Koffee", "Koffee.BRP", "Koffee.Contracts" }).Distinct().ToList())
            {
                string path = Path.Combine(bin, name + ".dll");
                // Only a missing named mod is a failure; a missing integration or plug-in assembly
                // is skipped silently.
                if (!File.Exists(path)) { if (mods.Contains(name)) Fail("mod not found: " + name); continue; }
                // installed never grows while loading, so an integration of mod X with mod Y loads
                // only when Y was also given with --mod.
                var missing = References(path).Where(r => !installed.Contains(r) && !Framework(r)).ToList();
                if (missing.Count > 0) { Say("[host] " + name + " not loaded: needs " + string.Join(", ", missing)); continue; }
                AssemblyLoader.Add(Assembly.LoadFrom(path));
                Say("[host] loaded " + name);
            }
            // Folder order: the game's data, the repository's GameData, each mod's data, then the
            // extra folders.
            var folders = new List<string> { Path.Combine(root, "stubs", "Game", "GameData"), Path.Combine(root, "GameData") };
            folders.AddRange(mods.Select(m => Path.Combine(root, "stubs", m, "GameData")));
            // Extra GameData folders, as a player installs other data (a contract pack).
            foreach (var d in gameData.Select(d => Directory.Exists(d) ? d : Path.Combine(root, d)))
                if (Directory.Exists(d)) folders.Add(d); else Fail("no GameData folder " + d);
            // Folders that don't exist (a mod with no data) are left out rather than passed to the
            // loader.
            GameLoader.Load(folders.Where(Directory.Exists).ToArray());
            HighLogic.LoadScene(GameScenes.MAINMENU);
            // Runs the first zero-time frame so the main menu's behaviours start before any
            // command.
            Settle();
        }

        /// <summary>
        /// Reads the assembly's referenced names from its PE metadata without loading it into the
        /// process. ToList forces the names while the reader is open; a lazy query would run after
        /// using disposes the reader.
        /// </summary>
        static IEnumerable<string> References(string path)
        {
            using var pe = new PEReader(File.OpenRead(path));
            var md = pe.GetMetadataReader();
            return md.AssemblyReferences.Select(h => md.GetString(md.GetAssemblyReference(h).Name)).ToList();
        }
        /// <summary>
        /// Treats netstandard, mscorlib, System and any System.* or Microsoft.* name as always
        /// present.
        /// </summary>
        static bool Framework(string name) => name == "netstandard" || name == "mscorlib" || name == "System" || name.StartsWith("System.") || name.StartsWith("Microsoft.");

        public void Stop() { }

        // ---- time ----

        void Frame(float dt)
        {
            Planetarium.SetUniversalTime(Planetarium.GetUniversalTime() + dt * TimeWarp.CurrentRate);
            Engine.Frame(dt);
            GuiScreen.BeginPass();
            Engine.Gui();
            GuiScreen.EndPass();
            foreach (var w in frameWatchers) w();
        }
        /// <summary>
        /// Runs n frames of the fixed step; game time advances by n × fixedDeltaTime × the current
        /// warp rate.
        /// </summary>
        void Frames(int n) { for (int i = 0; i < n; i++) Frame(Time.fixedDeltaTime); }
        // A frame in which no game time passes: behaviours start and react, as after a click or a scene load.
        void Settle() => Frame(0);
        /// <summary>
        /// Runs in frames until universal time reaches now plus seconds, at warp index warp. With
        /// seconds 1, step 0.02 and rate 1 this takes 50 frames; the last step is shortened so time
        /// lands on the end.
        /// </summary>
        void Run(double seconds, int warp)
        {
            TimeWarp.SetRate(warp, true, false);
            double end = Planetarium.GetUniversalTime() + seconds;
            // The 1e-9 margin stops the loop from running an extra tiny frame when float rounding
            // leaves the end just out of reach.
            while (Planetarium.GetUniversalTime() < end - 1e-9)
            {
                double left = end - Planetarium.GetUniversalTime();
                float step = Time.fixedDeltaTime;
                if (left < step * TimeWarp.CurrentRate) step = (float)(left / TimeWarp.CurrentRate);
                // The lower bound keeps each step positive, so the clock always moves and the loop
                // cannot spin without progress.
                Frame(Math.Max(step, 1e-6f));
                // The game stopped the warp (a notice): the player's run ends here, as they look at what stopped it.
                if (warp > 0 && TimeWarp.CurrentRateIndex < warp) { Say("[host] time warp stopped at UT " + Planetarium.GetUniversalTime().ToString("F0", Inv)); break; }
            }
            // Warp returns to index 0 after every run, whether it finished or was stopped.
            TimeWarp.SetRate(0, true, false);
        }

        // ---- commands ----

        /// <summary>Runs one command line; false ends the session.</summary>
        public bool Execute(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return true;
            Say("> " + line);
            var words = Split(line);
            // The verb is matched case-insensitively; arguments keep their case.
            string verb = words[0].ToLowerInvariant();
            try
            {
                switch (verb)
                {
                    case "quit": return false;
                    case "load": Load(words[1]); break;
                    case "save": Save(words[1]); break;
                    // Scene names parse ignoring case, for example "flight" or "SPACECENTER".
                    case "scene": HighLogic.LoadScene((GameScenes)Enum.Parse(typeof(GameScenes), words[1], true)); Settle(); break;
                    case "focus": Focus(string.Join(" ", words.Skip(1))); break;
                    // run SECONDS [WARP]: the warp index defaults to 0, normal time.
                    case "run": Run(double.Parse(words[1], Inv), words.Length > 2 ? int.Parse(words[2]) : 0); break;
                    case "frames": Frames(int.Parse(words[1])); break;
                    case "screen": Screen(); break;
                    case "event": Press(Module(words[1], words[2]), words[3]); break;
                    case "action": Module(words[1], words[2]).Actions[words[3]].Invoke(new KSPActionParam(KSPActionGroup.None, KSPActionType.Toggle)); Settle(); break;
                    case "field": SetField(Module(words[1], words[2]), words[3], string.Join(" ", words.Skip(4))); Settle(); break;
                    case "click": Click(string.Join(" ", words.Skip(1))); break;
                    case "type": GuiScreen.Type(string.Join(" ", words.Skip(1))); break;
                    case "eva": Eva(Kerbal(words[1])); break;
                    case "board": Board(Kerbal(words[1]), words[2]); break;
                    // The second word is tried as a body first; only if no body has that name is
                    // the whole rest of the line taken as a vessel name.
                    case "target": FlightGlobals.fetch.VesselTarget = (ITargetable)FlightGlobals.GetBodyByName(words[1]) ?? Vessel(string.Join(" ", words.Skip(1))); Settle(); break;
                    case "point": Point(words[1], words[2]); break;
                    // Underscores in the first word become spaces, so names with spaces can be
                    // typed as one word; a null game also counts as a failed hire.
                    case "hire": if ((HighLogic.CurrentGame?.CrewRoster.Hire(words[1].Replace('_', ' '), words[2])) == null) throw new HostError("cannot hire " + words[1]); Settle(); break;
                    case "recover": Vessel(string.Join(" ", words.Skip(1))).Recover(); Settle(); break;
                    case "stage": (FlightGlobals.ActiveVessel ?? throw new HostError("no vessel")).Launch(); Settle(); break;
                    // Parts are added in order; the first one that fails throws, and the parts
                    // already added stay on the ship.
                    case "build": foreach (var name in words.Skip(1)) if (EditorLogic.fetch?.AddPart(name) == null) throw new HostError("cannot add " + name); Settle(); break;
                    case "seat": if (!EditorLogic.fetch.AssignCrew(Kerbal(words[1]), Part(words[2]))) throw new HostError("cannot seat " + words[1]); break;
                    case "launch": EditorLogic.fetch.LaunchVessel(); Settle(); break;
                    case "launchsite": LaunchSite(Resolve(words[1]), words.Skip(2)); break;
                    // Only sets the editor's count; it affects parts added afterwards, and no
                    // frame runs.
                    case "symmetry": EditorLogic.fetch.symmetryCount = int.Parse(words[1]); break;
                    case "craft": Craft(words[1], Resolve(words[2])); break;
                    case "research": Say("research " + words[1] + ": " + (ResearchAndDevelopment.Instance ?? throw new HostError("no R&D")).ResearchTech(words[1])); Settle(); break;
                    case "tooltip": Say(KSP.UI.TooltipTypes.TooltipController_CrewAC.Show(Kerbal(words[1])) ?? "(no tooltip)"); break;
                    case "settings": Settings(words); break;
                    case "contracts": Contracts(null); break;
                    case "accept": Contracts(words[1]); break;
                    case "print": Print(words[1], string.Join(" ", words.Skip(2))); break;
                    case "pointer": Pointer(float.Parse(words[1], Inv), float.Parse(words[2], Inv)); break;
                    default: Fail("unknown command: " + verb); break;
                }
            }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
                // A HostError is an expected command error and prints its message alone; any other
                // exception also shows its type.
                Fail(e is HostError ? e.Message : e.GetType().Name + ": " + e.Message);
            }
            return true;
        }

        /// <summary>
        /// Thrown for a command the game state can't satisfy, so it reads as a plain reason rather
        /// than a crash.
        /// </summary>
        sealed class HostError : Exception { public HostError(string m) : base(m) { } }

        /// <summary>
        /// Splits on whitespace outside double quotes. Quotes are dropped and may sit inside a
        /// word: `focus "My Ship" x` gives focus, My Ship, x, and a"b c" gives one word, ab c.
        /// </summary>
        static string[] Split(string line)
        {
            var words = new List<string>();
            var cur = new System.Text.StringBuilder();
            bool quoted = false;
            foreach (char c in line)
            {
                if (c == '"') { quoted = !quoted; continue; }
                if (char.IsWhiteSpace(c) && !quoted) { if (cur.Length > 0) { words.Add(cur.ToString()); cur.Clear(); } continue; }
                cur.Append(c);
            }
            if (cur.Length > 0) words.Add(cur.ToString());
            return words.ToArray();
        }

        /// <summary>
        /// A rooted path, or one that exists relative to the working directory, is used unchanged;
        /// anything else is taken relative to root.
        /// </summary>
        string Resolve(string path) => Path.IsPathRooted(path) || File.Exists(path) ? path : Path.Combine(root, path);

        void Load(string path)
        {
            // A file that fails to load and a file without a GAME node both end as the same error.
            var node = ConfigNode.Load(Resolve(path))?.GetNode("GAME") ?? throw new HostError("no GAME node in " + path);
            var game = GamePersistence.LoadGameCfg(node, Path.GetFileNameWithoutExtension(path), true, false);
            HighLogic.CurrentGame = game;
            // A save that starts in flight but has no active vessel (index below zero) opens at
            // the space centre instead.
            HighLogic.LoadScene(game.startScene == GameScenes.FLIGHT && game.flightState.activeVesselIdx < 0 ? GameScenes.SPACECENTER : game.startScene);
            Settle();
        }

        void Save(string path)
        {
            GamePersistence.SaveTo(HighLogic.CurrentGame ?? throw new HostError("no game"), path);
            Say("[host] saved " + path);
        }

        /// <summary>
        /// Matches the exact full name; when names repeat, the first vessel in the list wins.
        /// </summary>
        Vessel Vessel(string name) =>
            FlightGlobals.Vessels.FirstOrDefault(v => v.vesselName == name) ?? throw new HostError("no vessel " + name);

        void Focus(string name)
        {
            var v = Vessel(name);
            // In flight the active vessel switches at once. From any other scene, flight starts at
            // that vessel's index among the game's saved vessels.
            if (HighLogic.LoadedSceneIsFlight) FlightGlobals.SetActiveVessel(v);
            else FlightDriver.StartAndFocusVessel(HighLogic.CurrentGame, HighLogic.CurrentGame.flightState.protoVessels.IndexOf(v.protoVessel));
            Settle();
        }

        /// <summary>A part of the active vessel (or of the ship in the editor) by name, name#N or persistentId.</summary>
        Part Part(string spec, List<Part> parts = null)
        {
            // In flight the active vessel's parts come first, then those of the other loaded vessels (within reach of a kerbal on EVA).
            parts ??= HighLogic.LoadedSceneIsEditor ? EditorLogic.fetch.ship.parts : (FlightGlobals.ActiveVessel?.parts ?? new List<Part>())
                .Concat(FlightGlobals.Vessels.Where(v => v.loaded && v != FlightGlobals.ActiveVessel).SelectMany(v => v.parts)).ToList();
            // hash must be above 0, so a spec starting with # is taken whole as a name; an index
            // after # that is not a number throws FormatException.
            int index = 1, hash = spec.LastIndexOf('#');
            string name = spec;
            if (hash > 0) { index = int.Parse(spec.Substring(hash + 1)); name = spec.Substring(0, hash); }
            var found = uint.TryParse(name, out uint id) ? parts.Where(p => p.persistentId == id) : parts.Where(p => p.partInfo?.name == name);
            // The index is 1-based; #0 or a number past the matches finds nothing and fails.
            return found.ElementAtOrDefault(index - 1) ?? throw new HostError("no part " + spec);
        }
        /// <summary>
        /// Takes the first module of that name on the part, so a second module of the same name
        /// can't be reached this way.
        /// </summary>
        PartModule Module(string part, string module) =>
            Part(part).Modules.FirstOrDefault(m => m.moduleName == module) ?? throw new HostError("no module " + module + " on " + part);

        /// <summary>Presses a part menu button that the player sees: an active event shown in this scene, or shown unfocused to
        /// a kerbal on EVA.</summary>
        void Press(PartModule m, string name)
        {
            var e = m.Events[name] ?? throw new HostError("no event " + name + " on " + m.moduleName);
            var active = FlightGlobals.ActiveVessel;
            // && binds tighter than ||: in flight an event shows either on the active vessel when
            // guiActive, or, when the active vessel is a kerbal on EVA, on another vessel's part
            // when guiActiveUnfocused.
            bool shown = e.active && (HighLogic.LoadedSceneIsEditor ? e.guiActiveEditor
                : e.guiActive && m.vessel == active || e.guiActiveUnfocused && active != null && active.isEVA && m.vessel != active);
            if (!shown) throw new HostError("not shown: " + name + " of " + m.moduleName);
            e.Invoke();
            Settle();
        }

        /// <summary>Turns the active vessel so the named transform of its parts faces the body.</summary>
        void Point(string body, string transform)
        {
            var v = FlightGlobals.ActiveVessel ?? throw new HostError("no vessel");
            var target = FlightGlobals.GetBodyByName(body) ?? throw new HostError("no body " + body);
            // The first part, in part order, that has the named transform gives the reference.
            var reference = v.parts.Select(p => p.FindModelTransform(transform)).FirstOrDefault(t => t != null) ?? throw new HostError("no transform " + transform);
            v.PointAt(reference, target.position);
            Settle();
        }

        void SetField(PartModule m, string field, string value)
        {
            var f = m.Fields[field] ?? throw new HostError("no field " + field);
            // A choice in the part menu offers only its listed options.
            if (HighLogic.LoadedSceneIsFlight && f.uiControlFlight is UI_ChooseOption o && o.options != null && Array.IndexOf(o.options, value) < 0)
                throw new HostError("not offered for " + field + ": " + value);
            if (!f.SetValue(value, m)) throw new HostError("bad value for " + field + ": " + value);
        }

        /// <summary>Clicks what shows this label: a dialog option, a GUI button or toggle, a UI button, a toolbar button.</summary>
        void Click(string label)
        {
            // Tried in order, first match wins: an open dialog's option, then a GUI control
            // pressed during the next pass, then a UI button, then a toolbar button.
            if (PopupDialog.Choose(label)) { Settle(); return; }
            GuiScreen.Press(label);
            Settle();
            // GuiScreen.Press only arms the click; the Settle pass above is what lets a control
            // with that label take it.
            if (GuiScreen.PressMatched) return;
            // Disarms an unmatched press so it can't fire in a later frame.
            GuiScreen.CancelPress();
            if (UnityEngine.UI.Button.Click(label) || KSP.UI.Screens.ApplicationLauncher.Click(label)) { Settle(); return; }
            throw new HostError("nothing to click: " + label);
        }

        void Screen()
        {
            // One GUI pass without moving the clock or running an engine frame, so the lines match
            // what is on screen now.
            GuiScreen.BeginPass();
            Engine.Gui();
            GuiScreen.EndPass();
            var dialogs = new[] { KSP.UI.Screens.Flight.Dialogs.ExperimentsResultDialog.Instance?.Lines(), PartItemTransfer.Instance?.Lines() };
            // GUI lines come first, then dialogs, the result and transfer windows when open, then
            // toolbar buttons, prefixed "toolbar".
            foreach (var l in GuiScreen.Lines.Concat(PopupDialog.Lines()).Concat(dialogs.Where(d => d != null).SelectMany(d => d)).Concat(KSP.UI.Screens.ApplicationLauncher.Lines().Select(l => "toolbar " + l))) Say(l);
            foreach (var l in KSP.UI.Screens.MissionRecoveryDialog.Instance?.Lines() ?? Enumerable.Empty<string>()) Say("recovery " + l);
        }

        /// <summary>The player moves the pointer to screen pixel X, Y (from the bottom left, as the engine counts).</summary>
        void Pointer(float x, float y)
        {
            // Only the pointer moves; the Settle frame lets the GUI react, for example with a
            // hover tooltip.
            Input.mousePosition = new Vector3(x, y, 0);
            Settle();
        }

        /// <summary>The kerbal leaves their part of the active vessel through its hatch.</summary>
        void Eva(ProtoCrewMember k)
        {
            // Leaves from the first part of the active vessel that carries the kerbal.
            var from = FlightGlobals.ActiveVessel?.parts.FirstOrDefault(p => p.protoModuleCrew.Contains(k)) ?? throw new HostError(k.name + " is not aboard the active vessel");
            if (FlightEVA.fetch.spawnEVA(k, from, from.airlock, true) == null) throw new HostError(k.name + " cannot go on EVA from " + from.partInfo?.name);
            Settle();
        }

        /// <summary>The kerbal on EVA boards a part (name, name#N or persistentId) of another loaded vessel.</summary>
        void Board(ProtoCrewMember k, string part)
        {
            var eva = FlightGlobals.Vessels.FirstOrDefault(v => v.isEVA && v.GetVesselCrew().Contains(k))?.evaController ?? throw new HostError(k.name + " is not on EVA");
            // Candidate parts are only those of loaded vessels that are not EVA, so name#N counts
            // matches among those vessels alone.
            if (!eva.BoardPart(Part(part, FlightGlobals.VesselsLoaded.Where(v => !v.isEVA).SelectMany(v => v.parts).ToList()))) throw new HostError(k.name + " cannot board " + part);
            Settle();
        }

        /// <summary>Launches a saved craft from the launch site, the kerbals named taking its open seats in turn.</summary>
        void LaunchSite(string file, IEnumerable<string> kerbals)
        {
            var manifest = VesselCrewManifest.FromConfigNode(ConfigNode.Load(file) ?? throw new HostError("no craft " + file));
            // Any stops at the first part manifest that takes the kerbal, so kerbals fill open
            // seats in part order, one per name.
            foreach (var k in kerbals) if (!manifest.PartManifests.Any(p => p.AddCrewToOpenSeat(Kerbal(k)))) throw new HostError("cannot seat " + k);
            new LaunchSiteFacility().Launch(file, manifest);
            Settle();
        }

        /// <summary>The editor's craft: save FILE, load FILE.</summary>
        void Craft(string what, string file)
        {
            var editor = EditorLogic.fetch ?? throw new HostError("not in the editor");
            // Any word other than save or load fails, as does a load the editor refuses.
            if (what == "save") { editor.ship.SaveShip().Save(file); Say("[host] saved craft " + file); }
            else if (what != "load" || !editor.LoadShip(ConfigNode.Load(file) ?? throw new HostError("no craft " + file))) throw new HostError("cannot " + what + " craft " + file);
            Settle();
        }

        /// <summary>
        /// Underscores become spaces, so "First_Last" finds "First Last".
        /// </summary>
        ProtoCrewMember Kerbal(string name) => HighLogic.CurrentGame?.CrewRoster[name.Replace('_', ' ')] ?? throw new HostError("no kerbal " + name);

        /// <summary>Mission control (with the contracts mod): at the space centre the offers are refreshed, or the named
        /// one accepted; then the game's contracts are listed with their goals.</summary>
        void Contracts(string accept)
        {
            // The mod counts as installed only when named with --mod.
            if (!mods.Contains("ContractConfigurator")) throw new HostError("the contracts mod is not installed");
            bool missionControl = HighLogic.LoadedScene == GameScenes.SPACECENTER;
            if (accept != null && !missionControl) throw new HostError("contracts are accepted at the space centre");
            if (accept != null && ContractConfigurator.ContractType.Accept(accept) == null) throw new HostError("no offered contract " + accept);
            // Offers are refreshed only when listing at the space centre; the listing itself works
            // in any scene.
            if (accept == null && missionControl) ContractConfigurator.ContractType.GenerateOffers();
            Settle();
            foreach (var l in ContractConfigurator.ContractType.Lines()) Say(l);
        }

        /// <summary>The difficulty settings menu: open, set NODE.MEMBER VALUE, accept, cancel.</summary>
        void Settings(string[] words)
        {
            // The menu already open, if any; open replaces it with a fresh menu for the current
            // game.
            var menu = DifficultyOptionsMenu.Instance;
            switch (words[1])
            {
                case "open": menu = DifficultyOptionsMenu.OpenForCurrentGame(); foreach (var l in menu.Lines()) Say("  " + l); break;
                case "set":
                    var dot = words[2].IndexOf('.');
                    // NODE.MEMBER splits at the first dot; set needs a menu already open.
                    if (menu == null || !menu.Set(words[2].Substring(0, dot), words[2].Substring(dot + 1), words[3])) throw new HostError("cannot set " + words[2]);
                    break;
                case "accept": case "cancel": (menu ?? throw new HostError("no settings menu")).Dismiss(words[1] == "accept"); break;
                default: throw new HostError("settings open|set|accept|cancel");
            }
            // Runs after every subcommand, so the game reacts to an accept or cancel before the
            // next command.
            Settle();
        }

        void Print(string what, string arg)
        {
            switch (what)
            {
                // An empty argument means the active vessel; PrintVessel fails if there is none.
                case "vessel": PrintVessel(arg == "" ? FlightGlobals.ActiveVessel : Vessel(arg)); break;
                case "craft": PrintCraft(EditorLogic.fetch?.ship ?? throw new HostError("not in the editor")); break;
                case "vessels":
                    foreach (var v in FlightGlobals.Vessels)
                        Say($"{v.vesselName}: {v.vesselType} {v.situation} at {v.mainBody?.bodyName}, {(v.loaded ? "loaded" : "unloaded")}, crew {string.Join(", ", v.GetVesselCrew().Select(c => c.name))}");
                    break;
                case "roster":
                    foreach (var k in HighLogic.CurrentGame.CrewRoster.Kerbals())
                        Say($"{k.name}: {k.trait} level {k.experienceLevel}, {k.type}, {k.rosterStatus}");
                    break;
                // Each of funds, science and reputation prints "none" when its system does not
                // exist in this game, as in a mode without it.
                case "funds": Say("funds: " + (Funding.Instance == null ? "none" : Funding.Instance.Funds.ToString("F2", Inv))); break;
                case "science": Say("science: " + (ResearchAndDevelopment.Instance == null ? "none" : ResearchAndDevelopment.Instance.Science.ToString("F2", Inv))); break;
                case "reputation": Say("reputation: " + (Reputation.Instance == null ? "none" : Reputation.Instance.reputation.ToString("F2", Inv))); break;
                case "inbox": foreach (var l in KSP.UI.Screens.MessageSystem.Lines()) Say(l); break;
                case "messages": foreach (var l in ScreenMessages.Lines()) Say(l); break;
                case "part": PrintPart(Part(arg)); break;
                case "info": PrintInfo(PartLoader.getPartInfoByName(arg) ?? throw new HostError("no part type " + arg)); break;
                case "ut": Say("UT: " + Planetarium.GetUniversalTime().ToString("F2", Inv)); break;
                case "locks": foreach (var l in InputLockManager.lockStack) Say($"lock {l.Key}: {l.Value}"); break;
                case "scene":
                    Say("scene: " + HighLogic.LoadedScene);
                    // Lists every live scenario module, then every live behaviour whose class
                    // carries the KSPAddon attribute.
                    Say("scenarios: " + string.Join(", ", UnityEngine.Object.FindObjectsOfType<ScenarioModule>().Select(m => m.GetType().Name)));
                    Say("addons: " + string.Join(", ", UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.GetType().GetCustomAttribute<KSPAddon>() != null).Select(b => b.GetType().Name)));
                    break;
                default: Fail("unknown print: " + what); break;
            }
        }

        void PrintCraft(ShipConstruct ship)
        {
            // Returns the total cost and gives the dry and fuel parts through the out arguments.
            float cost = ship.GetShipCosts(out float dry, out float fuel);
            Say($"{ship.shipName}: {ship.parts.Count} parts, cost {cost.ToString("F0", Inv)} (dry {dry.ToString("F0", Inv)}, fuel {fuel.ToString("F0", Inv)}), mass {ship.GetTotalMass().ToString("0.###", Inv)} t");
            foreach (var p in ship.parts)
            {
                var fields = p.Modules.SelectMany(m => m.Fields.Where(f => f.guiActiveEditor).Select(f => $"{GuiScreen.Strip(f.guiName)}: {GuiScreen.Strip(f.ToText())}"));
                var textures = p.FindModelComponents<Renderer>().SelectMany(r => r.sharedMaterials).Select(m => m?.mainTexture?.name).Where(n => !string.IsNullOrEmpty(n));
                // symmetryCounterparts excludes the part itself, so three counterparts print
                // "symmetry 4". Texture names are cut after their last '/'.
                Say($"  {p.partInfo?.name} [{p.persistentId}] {p.partInfo?.title}" + (p.symmetryCounterparts.Count > 0 ? $" (symmetry {p.symmetryCounterparts.Count + 1})" : "") + "; " +
                    string.Join("; ", fields.Concat(textures.Select(n => "texture " + n.Substring(n.LastIndexOf('/') + 1)))));
            }
        }

        /// <summary>What a player sees of a part from outside: its temperature, its lamps and lights, the textures and hidden
        /// pieces of its model, its docking ports and attach nodes.</summary>
        void PrintPart(Part p)
        {
            // Inactive children are included throughout (the true argument), so switched-off
            // lamps, lights and hidden pieces are listed too.
            Say($"{p.partInfo?.name} [{p.persistentId}] temperature {p.temperature:F1} K of {p.maxTemp:F0} K");
            foreach (var r in p.GetComponentsInChildren<Renderer>(true))
                foreach (var m in r.sharedMaterials.Where(m => m != null && m.HasProperty("_EmissiveColor")))
                {
                    var c = m.GetColor("_EmissiveColor");
                    // A lamp counts as lit when its emissive red, green and blue add up to more
                    // than zero.
                    Say($"  lamp {r.name}: " + (c.r + c.g + c.b > 0 ? $"lit {c.r:F2},{c.g:F2},{c.b:F2}" : "dark"));
                }
            foreach (var l in p.GetComponentsInChildren<Light>(true))
                Say($"  light {l.name}: " + (l.isActiveAndEnabled ? $"on {l.intensity:F2} {l.color.r:F2},{l.color.g:F2},{l.color.b:F2}" : "off"));
            foreach (var r in p.GetComponentsInChildren<Renderer>(true))
                foreach (var n in r.sharedMaterials.Select(m => m?.mainTexture?.name).Where(n => !string.IsNullOrEmpty(n)))
                    Say($"  texture {r.name}: {n.Substring(n.LastIndexOf('/') + 1)}");
            // The part's own transform is skipped; only inactive child objects count as hidden.
            foreach (var t in p.GetComponentsInChildren<Transform>(true).Where(t => t != p.transform && !t.gameObject.activeSelf)) Say($"  hidden {t.name}");
            foreach (var d in p.Modules.OfType<ModuleDockingNode>())
                Say($"  docking port {d.nodeTransformName}: " + (d.nodeTypes.Count > 0 ? "docks " + string.Join(", ", d.nodeTypes) : "docks nothing"));
            foreach (var n in p.attachNodes) Say($"  node {n.id}: {n.nodeType}, radius {n.radius.ToString("0.####", Inv)}");
        }

        /// <summary>The part type's info, as the editor's parts list shows it: each module's own lines.</summary>
        void PrintInfo(AvailablePart info)
        {
            Say($"{info.name}: {info.title}");
            // A part type without a prefab prints its title line only.
            foreach (var m in info.partPrefab?.Modules ?? new PartModuleList())
            {
                string text = m.GetInfo();
                // Modules with no info text are left out; the text's line breaks become "; " so
                // each module stays on one line.
                if (!string.IsNullOrEmpty(text)) Say($"  {m.GetModuleDisplayName()}: {GuiScreen.Strip(text).Replace("\n", "; ")}");
            }
        }

        void PrintVessel(Vessel v)
        {
            if (v == null) throw new HostError("no vessel");
            Say($"{v.vesselName} ({v.situation} at {v.mainBody?.bodyName}, alt {v.altitude:F0} m)");
            // An unloaded vessel has no live parts, so its saved snapshots are listed instead,
            // with crew and resources but no modules.
            if (!v.loaded)
            {
                foreach (var p in v.protoVessel.protoPartSnapshots)
                    Say($"  {p.partName} [{p.persistentId}] crew: {string.Join(", ", p.protoModuleCrew.Select(c => c.name))}; " +
                        string.Join(", ", p.resources.Select(r => $"{r.resourceName} {r.amount:F2}/{r.maxAmount:F2}")));
                return;
            }
            foreach (var p in v.parts)
            {
                Say($"  {p.partInfo?.name} [{p.persistentId}] crew: {string.Join(", ", p.protoModuleCrew.Select(c => c.name))}; " +
                    string.Join(", ", p.Resources.Select(r => $"{r.resourceName} {r.amount:F2}/{r.maxAmount:F2}")));
                foreach (var m in p.Modules)
                {
                    var fields = m.Fields.Where(f => f.guiActive).Select(f => $"{GuiScreen.Strip(f.guiName)}: {GuiScreen.Strip(f.ToText())}");
                    // Only fields visible in flight and events both active and visible in flight
                    // are shown; a module with neither prints nothing.
                    var events = m.Events.Where(e => e.active && e.guiActive).Select(e => $"[{e.name}: {GuiScreen.Strip(e.guiName)}]");
                    var all = fields.Concat(events).ToList();
                    if (all.Count > 0) Say($"    {m.moduleName}: {string.Join("; ", all)}");
                }
            }
        }
    }
}
