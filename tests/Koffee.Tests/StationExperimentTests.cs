/*
 * Tests station experiments in two ways. Most facts build host command scripts from small helpers,
 * then read the part menu lines from each "print vessel", the messages, the inbox and the saved
 * files. The last facts call the container state, its codec, the situation rules and the slot
 * allocator directly. Scripts start with Load, or with Station, which also focuses the station and
 * assigns the manager's engineer, so every run begins from the same save. Splitting the output on
 * "> print vessel" numbers the printouts, and index 0 holds everything before the first one.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TalbeRel.Koffee;
using Xunit;

namespace Koffee.Tests
{
    /// <summary>Station experiments on a loaded vessel, run from the host on tests/Koffee.Tests/Data/Station/readings.sfs
    /// (a station in low orbit with reading devices, a base landed on Kerbin, a lab on an orbit from 100 to 400 km).</summary>
    public class StationExperimentTests
    {
        const string Load = "load tests/Koffee.Tests/Data/Station/readings.sfs\n";
        /// <summary>
        /// Most station tests need the manager's engineer, because without one no experiment can
        /// start.
        /// </summary>
        const string Station = Load + "focus Koffee Station\nevent KoffeeExperimentManager ModuleKoffeeExperimentManager AssignEngineer\n";

        /// <summary>
        /// The candidate is written as "id:Name" into the module's field before the event fires. If
        /// the host refuses the candidate, it logs a [fail] line and the event runs with whatever
        /// the field still holds.
        /// </summary>
        static string Assign(string part, string seat) =>
            $"field {part} ModuleKoffeeExperiment scientistCandidate {seat}\nevent {part} ModuleKoffeeExperiment AssignScientist\n";
        static string Start(string part) => $"event {part} ModuleKoffeeExperiment StartExperiment\n";

        /// <summary>The part menu line of a module of the part, from the output of one "print vessel".</summary>
        static string Menu(string printed, string part, string module = "ModuleKoffeeExperiment")
        {
            var lines = printed.Split('\n');
            // The part's own line is indented two spaces and its module lines four, so the search
            // stops at the next part. If the module line is absent, an empty string comes back:
            // Contains assertions on it then fail and DoesNotContain assertions pass.
            int i = Array.FindIndex(lines, l => l.StartsWith("  " + part + " "));
            Assert.True(i >= 0, part + " not printed");
            return lines.Skip(i + 1).TakeWhile(l => l.StartsWith("    ")).FirstOrDefault(l => l.StartsWith("    " + module + ":")) ?? "";
        }
        /// <summary>
        /// Substring(10) drops the "[message] " prefix, leaving only the text shown to the player.
        /// </summary>
        static string[] Messages(KoffeeHostRun.Result run) => run.Lines.Where(l => l.StartsWith("[message] ")).Select(l => l.Substring(10)).ToArray();
        /// <summary>
        /// The invariant culture keeps "12.5" parsing the same under any locale. If the menu has no
        /// progress, the match is empty and double.Parse throws, failing the test.
        /// </summary>
        static double Progress(string menu) => double.Parse(Regex.Match(menu, @"Progress: ([0-9.]+) %").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Lazy matches go from the part's name line to the first ModuleAnimateGeneric after it,
        /// then to that module's first animTime. If nothing matches, the result is an empty string.
        /// </summary>
        static string Animation(string save, string part) =>
            Regex.Match(File.ReadAllText(save), "name = " + part + @"\n(?:.*\n)*?\s*name = ModuleAnimateGeneric\n(?:.*\n)*?\s*animTime = (\S+)").Groups[1].Value;

        [Fact]
        public void ScientistIsAssignedFromTheLabAndCleared()
        {
            // Bob is assigned to the crystal growth container first, so setting him as the
            // thermometry candidate is refused, and Lisa ends up assigned there instead.
            var run = KoffeeHostRun.Run(Station + Assign("KoffeeCrystalGrowth", "400002:Bob Kerman")
                + "field KoffeeThermometryDevice ModuleKoffeeExperiment scientistCandidate 400002:Bob Kerman\n"
                + Assign("KoffeeThermometryDevice", "400021:Lisa Kerman") + "print vessel\n"
                + "event KoffeeCrystalGrowth ModuleKoffeeExperiment ReleaseScientist\nprint vessel\n"
                + Start("KoffeeThermometryDevice") + "print vessel\n");
            // A scientist busy with one container is not offered for another.
            Assert.Contains("[fail] not offered for scientistCandidate: 400002:Bob Kerman", run.Output);
            // Index 1 is the printout taken after both assignments, index 2 the one after crystal
            // growth's scientist was released.
            var assigned = run.Output.Split("> print vessel")[1];
            Assert.Contains("Scientist: Bob Kerman", Menu(assigned, "KoffeeCrystalGrowth"));
            Assert.Contains("Scientist: Lisa Kerman", Menu(assigned, "KoffeeThermometryDevice"));
            Assert.Contains("[ReleaseScientist: Clear Scientist]", Menu(assigned, "KoffeeCrystalGrowth"));
            var cleared = run.Output.Split("> print vessel")[2];
            Assert.Contains("Scientist: None", Menu(cleared, "KoffeeCrystalGrowth"));
            Assert.Contains("Pause reason: No scientist assigned", Menu(cleared, "KoffeeCrystalGrowth"));
            // A started run keeps its scientist: Clear is no longer offered.
            var started = Menu(run.After("print vessel"), "KoffeeThermometryDevice");
            Assert.Contains("Running", started);
            Assert.DoesNotContain("[ReleaseScientist", started);
        }

        [Fact]
        public void RefusedStartSaysWhyAndAReadyRunStarts()
        {
            // The three printouts come first with no engineer, then with the manager switched off,
            // and last after switching it back on and starting the pressure device. Between them,
            // the thermometry and crystal growth starts are tried and refused.
            var run = KoffeeHostRun.Run(Load + "focus Kerbin Base\n"
                + "event KoffeePressureDevice ModuleKoffeeExperiment AssignScientist\nprint vessel\n"
                + "event KoffeePressureDevice ModuleKoffeeExperiment ReleaseScientist\n"
                + "event KoffeeExperimentManager ModuleKoffeeExperimentManager AssignEngineer\n"
                + "event KoffeeThermometryDevice ModuleKoffeeExperiment AssignScientist\n" + Start("KoffeeThermometryDevice")
                + "event KoffeeThermometryDevice ModuleKoffeeExperiment ReleaseScientist\n"
                + "event KoffeeCrystalGrowth ModuleKoffeeExperiment AssignScientist\n" + Start("KoffeeCrystalGrowth")
                + "event KoffeeCrystalGrowth ModuleKoffeeExperiment ReleaseScientist\n"
                + "event KoffeeExperimentManager ModuleKoffeeExperimentManager ToggleManager\n"
                + "event KoffeePressureDevice ModuleKoffeeExperiment AssignScientist\nprint vessel\n"
                + "event KoffeeExperimentManager ModuleKoffeeExperimentManager ToggleManager\n" + Start("KoffeePressureDevice") + "print vessel\n");
            // With no engineer or the manager switched off, Start is not offered; no thermometer aboard, landed
            // without the surface upgrade.
            var refused = run.Each("print vessel");
            Assert.Contains("Status: No engineer assigned", Menu(refused[0], "KoffeeExperimentManager", "ModuleKoffeeExperimentManager"));
            Assert.Contains("Status: Manager off", Menu(refused[1], "KoffeeExperimentManager", "ModuleKoffeeExperimentManager"));
            Assert.All(refused.Take(2), printed => Assert.DoesNotContain("[StartExperiment", Menu(printed, "KoffeePressureDevice")));
            // The messages follow the order of the refused starts: thermometry comes first, then
            // crystal growth.
            Assert.Equal(new[] { "Missing equipment: Koffee Hull Thermometer", "Wrong situation" }, Messages(run));
            var menu = Menu(refused[2], "KoffeePressureDevice");
            Assert.Contains("Status: Running", menu);
            Assert.Contains("Bound surface site: Kerbin / Grasslands", menu);
        }

        [Fact]
        public void ALandedRunInABiomeOfTwoWordsIsBoundToItAndDelivers()
        {
            // Renaming Grasslands to "Grass Lands" in the stub bodies file checks that a biome
            // name with a space survives binding at start and the delivery 6000 seconds later.
            var run = EngineeringTests.RunInstalled(Load + "focus Kerbin Base\nevent KoffeeExperimentManager ModuleKoffeeExperimentManager AssignEngineer\n"
                + "event KoffeePressureDevice ModuleKoffeeExperiment AssignScientist\n" + Start("KoffeePressureDevice") + "run 6000 4\nprint vessel\n",
                gameData => EngineeringTests.Edit(gameData, "../stubs/Game/GameData/Stock/Bodies.cfg", cfg => cfg.Replace("name = Grasslands", "name = Grass Lands")));
            var menu = Menu(run.After("print vessel"), "KoffeePressureDevice");
            Assert.Contains("Status: Result delivered", menu);
            Assert.Contains("Bound surface site: Kerbin / Grass Lands", menu);
        }

        [Fact]
        public void RunIsPausedAndResumedByHandAndItsProgressWaits()
        {
            // The four vessel printouts come before the start, after the crew stops the run, after
            // 30 more seconds paused, and after resuming for 30 seconds.
            var run = KoffeeHostRun.Run(Station + "print vessel\n"
                + Assign("KoffeeCrystalGrowth", "400002:Bob Kerman") + Start("KoffeeCrystalGrowth")
                + "run 30\nevent KoffeeCrystalGrowth ModuleKoffeeExperiment StopExperiment\nprint vessel\nrun 30\nprint vessels\nprint vessel\n"
                + "event KoffeeCrystalGrowth ModuleKoffeeExperiment ResumeExperiment\nrun 30\nprint ut\nprint vessel\n");
            // A container that is not running offers no Stop.
            var printed = run.Each("print vessel");
            Assert.DoesNotContain("[StopExperiment", Menu(printed[0], "KoffeeCrystalGrowth"));
            Assert.Empty(Messages(run));
            var paused = Menu(printed[1], "KoffeeCrystalGrowth");
            Assert.Contains("Status: Paused", paused);
            Assert.Contains("Pause reason: Paused by the crew", paused);
            Assert.Contains("[ResumeExperiment: Resume Experiment]", paused);
            // Progress taken right after stopping must equal progress 30 seconds later, so a
            // paused run gains nothing.
            Assert.Equal(Progress(paused), Progress(Menu(printed[2], "KoffeeCrystalGrowth")));
            var resumed = Menu(printed[3], "KoffeeCrystalGrowth");
            Assert.Contains("Pause reason: None", resumed);
            // The run had 30 seconds before the pause and 30 after resuming, so progress roughly
            // doubles. For example, 0.5 % at the pause must land between 0.8 % and 1.2 %.
            Assert.InRange(Progress(resumed), 2 * Progress(paused) - 0.2, 2 * Progress(paused) + 0.2);
        }

        [Fact]
        public void RunPausesByItselfWithItsReasonAndGoesOnWhenItHoldsAgain()
        {
            var run = KoffeeHostRun.Run(Load + "focus Survey Lab\nevent KoffeeExperimentManager ModuleKoffeeExperimentManager AssignEngineer\n"
                + "event KoffeeCrystalGrowth ModuleKoffeeExperiment AssignScientist\n" + Start("KoffeeCrystalGrowth")
                + "run 1800 4\nprint vessel\nrun 1200 4\nprint vessels\nprint vessel\nrun 9000 4\nprint ut\nprint vessel\nprint inbox\n"
                + "eva \"Wernher Kerman\"\nprint vessel Survey Lab\n"
                + Load + "focus Kerbin Base\nevent KoffeeExperimentManager ModuleKoffeeExperimentManager AssignEngineer\n"
                + "event KoffeePressureDevice ModuleKoffeeExperiment AssignScientist\n" + Start("KoffeePressureDevice")
                + "run 30\nprint vessel Kerbin Base\nrun 60\nprint vessel\n");
            // This split also cuts at "print vessels", "print vessel Survey Lab" and "print vessel
            // Kerbin Base". So index 2 is the vessel list, 3 and 4 are the next two plain
            // printouts, 5 the Survey Lab printout after the EVA, and 6 the Kerbin Base printout.
            string Pause(int i) => Regex.Match(Menu(run.Output.Split("> print vessel")[i], "KoffeeCrystalGrowth"), "Pause reason: ([^;]*)").Groups[1].Value;
            // Above 250 km the run leaves the situation it started in; below it, it goes on; with its one cup
            // drunk, the scientist needs Koffee, said before the changed situation (387 km up); out on EVA he is absent first.
            Assert.Equal("Body or situation changed since the start", Pause(1));
            Assert.Equal("None", Pause(3));
            Assert.Equal("Scientist needs Koffee", Pause(4));
            Assert.Equal("Assigned scientist is not aboard", Pause(5));
            // One notice for each pause, never two at once.
            var notices = Regex.Matches(run.After("print inbox"), @"UT ([0-9]+)\] Station Experiment Paused").Select(m => m.Groups[1].Value).ToArray();
            Assert.Contains("11800", notices);
            // Comparing the notices with their distinct values fails as soon as any UT appears
            // twice, which would mean one pause was announced twice.
            Assert.Equal(notices.Distinct(), notices);
            // The base's charge runs out; the rtg keeps the run going slower.
            var dark = Menu(run.Output.Split("> print vessel")[6], "KoffeePressureDevice");
            var later = Menu(run.After("print vessel"), "KoffeePressureDevice");
            Assert.Contains("Pause reason: No electricity", dark);
            // The later menu line is passed as the message, so a failure shows the progress that
            // was read.
            Assert.True(Progress(later) > Progress(dark), later);
        }

        [Fact]
        public void ResearchFinalizesIntoAResultThatIsReviewedKeptResetOrDelivered()
        {
            // The speed setting is accepted, saved and reloaded before the first run starts.
            // Time(1) is read before the change and Time(2) after the reload.
            var run = KoffeeHostRun.Run(Station + Assign("KoffeeCrystalGrowth", "400002:Bob Kerman") + "print vessel\n"
                + "settings open\nsettings set KoffeeGameParameters.ResearchSpeedMultiplier 2\nsettings accept\n"
                + "save $TMP/speed.sfs\nload $TMP/speed.sfs\nfocus Koffee Station\nprint vessels\nprint vessel\n"
                + Start("KoffeeCrystalGrowth") + Assign("KoffeeThermometryDevice", "400002:Ada Kerman") + Start("KoffeeThermometryDevice")
                + "run 3000 4\nprint vessel\nevent KoffeeCrystalGrowth ModuleKoffeeExperiment ReviewExperiment\nscreen\nclick Transmit\n"
                + "event KoffeeCrystalGrowth ModuleKoffeeExperiment ReviewExperiment\nclick Keep\nprint vessels\nprint vessel\n"
                + "event KoffeeCrystalGrowth ModuleKoffeeExperiment ReviewExperiment\nclick Reset\nprint ut\nprint vessel\n"
                + "event KoffeeExperimentManager ModuleKoffeeScienceStore ReviewReports\nprint messages\nscreen\n");
            // Splitting on "> print vessel\n" skips "print vessels", so indexes count only plain
            // vessel printouts: 3 after the runs, 4 after Keep, 5 after Reset.
            string Time(int i) => Regex.Match(Menu(run.Output.Split("> print vessel\n")[i], "KoffeeCrystalGrowth"), "Estimated time: ([^;]*)").Groups[1].Value;
            // Twice the research speed (in force from the next load) halves the time the run takes.
            Assert.Equal(TimeSpan.Parse(Time(1)).TotalSeconds / 2, TimeSpan.Parse(Time(2)).TotalSeconds, 0);
            var done = run.Output.Split("> print vessel\n")[3];
            Assert.Contains("Status: Result ready", Menu(done, "KoffeeCrystalGrowth"));
            Assert.Contains("Progress: 100.0 %", Menu(done, "KoffeeCrystalGrowth"));
            Assert.Contains("[ReviewExperiment: Review Data]", Menu(done, "KoffeeCrystalGrowth"));
            // The sample comes home; a report goes to the manager's store.
            var dialog = run.Output.Split("> screen\n")[1];
            Assert.Contains("Crystal Growth in space near Kerbin", dialog);
            Assert.Contains("[Reset]  [Keep]  [Transmit]  (Send to Lab)", dialog);
            // Clicking Transmit leaves only this message; Keep and Reset add none.
            Assert.Equal(new[] { "This result must be recovered physically." }, Messages(run));
            // After Keep the result is still ready, and only the later Reset returns the container
            // to Available.
            Assert.Contains("Result ready", Menu(run.Output.Split("> print vessel\n")[4], "KoffeeCrystalGrowth"));
            Assert.Contains("Status: Available", Menu(run.After("print vessel"), "KoffeeCrystalGrowth"));
            // The thermometry run ends on its own by the time of the same printout, with its
            // delivery given as the pause reason.
            Assert.Contains("Status: Result delivered", Menu(done, "KoffeeThermometryDevice"));
            Assert.Contains("Pause reason: Result delivered", Menu(done, "KoffeeThermometryDevice"));
            // The last screen follows ReviewReports on the manager's science store, where the
            // thermometry report was sent.
            Assert.Contains("Hull Thermometry in space near Kerbin", run.After("screen"));
        }

        [Fact]
        public void ManagerTakesAnEngineerAndSwitchesOnAndOff()
        {
            var run = KoffeeHostRun.Run(Load + "focus Koffee Station\nprint vessel\n"
                + "event KoffeeExperimentManager ModuleKoffeeExperimentManager AssignEngineer\nprint vessels\nprint vessel\n"
                + Assign("KoffeeCrystalGrowth", "400002:Bob Kerman") + Start("KoffeeCrystalGrowth") + "run 10\nprint ut\nprint vessel\n"
                + "event KoffeeExperimentManager ModuleKoffeeExperimentManager ToggleManager\nrun 10\nprint vessels\nprint vessel\n"
                + "event KoffeeExperimentManager ModuleKoffeeExperimentManager ToggleManager\n"
                + "event KoffeeExperimentManager ModuleKoffeeExperimentManager ReleaseEngineer\nrun 10\nprint vessel\n");
            // Indexes count plain vessel printouts: 1 before the engineer, 2 after, 3 ten seconds
            // into the run, 4 with the manager off, 5 after it is back on and the engineer
            // released.
            string Manager(int i) => Menu(run.Output.Split("> print vessel\n")[i], "KoffeeExperimentManager", "ModuleKoffeeExperimentManager");
            string Pause(int i) => Regex.Match(Menu(run.Output.Split("> print vessel\n")[i], "KoffeeCrystalGrowth"), "Pause reason: ([^;]*)").Groups[1].Value;
            Assert.Contains("Status: No engineer assigned; Engineer: None", Manager(1));
            Assert.Contains("Systems: No engineer", Manager(1));
            Assert.Contains("Status: Standby; Engineer: Bill Kerman", Manager(2));
            // 100 cups in the tank, 20 in each lab and 10 in the cabin, all reachable from the manager.
            Assert.Contains("Koffee available: 150", Manager(2));
            Assert.Contains("Systems: Bill Kerman — Systems ", Manager(2));
            Assert.Contains("Status: Online", Manager(3));
            // Any seconds are accepted, so the exact number of ticks taken by the 10-second run
            // does not matter.
            Assert.Matches(@"Kaffeinated: 02:59:[0-9]{2}", Manager(3));
            Assert.Contains("Status: Manager off", Manager(4));
            Assert.Equal("Experiment Manager is switched off", Pause(4));
            // Switching the manager back on clears the off reason. Releasing the engineer then
            // gives the run this reason instead.
            Assert.Equal("No engineer assigned", Pause(5));
        }

        [Fact]
        public void SolarRunOpensTheLidThenStartsAndClosesItAfter()
        {
            // The first printout follows the start immediately, while the lid is still opening.
            // The second comes one second later. Toggling the lid animation during the run is then
            // saved to running.sfs.
            var run = KoffeeHostRun.Run(Station + Assign("KoffeeRadiometryDevice", "400002:Bob Kerman") + Start("KoffeeRadiometryDevice")
                + "print vessel\nsave $TMP/opening.sfs\nrun 1\nprint vessels\nprint vessel\n"
                + "event SHOSolarRadiometerRSA ModuleAnimateGeneric Toggle\nsave $TMP/running.sfs\nrun 600 3\nrun 5\nprint ut\nprint vessel\nsave $TMP/done.sfs\n");
            var opening = Menu(run.Output.Split("> print vessel\n")[1], "KoffeeRadiometryDevice");
            Assert.Contains("Pause reason: Opening the instrument lid...", opening);
            Assert.Contains("[CancelAnimationPreparation: Cancel Start]", opening);
            Assert.Contains("Status: Running", Menu(run.Output.Split("> print vessel\n")[2], "KoffeeRadiometryDevice"));
            // The player cannot close the lid while the run needs it.
            Assert.Equal("1", Animation(Path.Combine(run.Dir, "running.sfs"), "SHOSolarRadiometerRSA"));
            Assert.Contains("Result delivered", Menu(run.After("print vessel"), "KoffeeRadiometryDevice"));
            // The lid is saved open while the run needs it and closed in the save written after
            // delivery.
            Assert.Equal("0", Animation(Path.Combine(run.Dir, "done.sfs"), "SHOSolarRadiometerRSA"));
            // No [message] line appears anywhere, so the lid opening and closing alone produce no
            // player message.
            Assert.DoesNotContain("[message]", run.Output);
        }

        [Fact]
        public void ReadingsTakenAtStartAreShownInTheResultsAndSurviveASave()
        {
            // Three runs start first and take their readings; three orbit-based ones follow after
            // 3000 seconds. Then the base's pressure run is started and saved, loaded and saved
            // again.
            var run = KoffeeHostRun.Run(Station + Assign("KoffeeThermometryDevice", "400002:Ada Kerman") + Start("KoffeeThermometryDevice")
                + Assign("KoffeeRadiometryDevice", "400002:Bob Kerman") + Start("KoffeeRadiometryDevice") + "run 1\n"
                + Assign("KoffeeRadiationPressureDevice", "400021:Lisa Kerman") + Start("KoffeeRadiationPressureDevice")
                + "run 3000 4\n"
                + Assign("KoffeeBiomeSurveyDevice", "400002:Ada Kerman") + Start("KoffeeBiomeSurveyDevice")
                + Assign("KoffeeAltimetryDevice", "400002:Bob Kerman") + Start("KoffeeAltimetryDevice")
                + Assign("KoffeeOrbitalBiomeDevice", "400021:Lisa Kerman") + Start("KoffeeOrbitalBiomeDevice")
                + "run 3000 4\nsave $TMP/station.sfs\n"
                + Load + "focus Kerbin Base\nevent KoffeeExperimentManager ModuleKoffeeExperimentManager AssignEngineer\n"
                + "event KoffeePressureDevice ModuleKoffeeExperiment AssignScientist\n" + Start("KoffeePressureDevice")
                + "run 6000 4\nsave $TMP/base.sfs\nload $TMP/base.sfs\nsave $TMP/again.sfs\n");
            Assert.DoesNotContain("[message]", run.Output);
            // Every result value stored in the given save is joined into one string, one result
            // per line.
            string Results(string file) => string.Join("\n", Regex.Matches(File.ReadAllText(Path.Combine(run.Dir, file)), @"result = (.*)").Select(m => m.Groups[1].Value));
            var station = Results("station.sfs");
            // The thermometer's part is at the 290 K (16.85 C) every part starts at.
            Assert.Contains("Hull temperature at start: 290.00 K (16.85 C)", station);
            // In this verbatim pattern \\n matches a backslash followed by n, so the stored result
            // keeps its line breaks escaped inside one save value.
            Assert.Matches(@"Solar radiometry near Kerbin: .*\\n\\nSolar flux 13[0-9]{2}\.[0-9]+ W/m2 \(In space low\), at UT ", station);
            // Flux over c on an absorbing plate, twice that on a mirror, in micropascals.
            Assert.Matches(@"Radiation pressure near Kerbin: .*\\n\\nSolar flux 13[0-9]{2}\.[0-9]+ W/m2; pressure 4\.5[0-9]+ micropascals if absorbed, 9\.0[0-9]+ micropascals if reflected", station);
            // Kerbin's three biomes, all picked, in any order; the equatorial orbit at UT 4001 is over Grasslands (70 m up on
            // a 600 km radius) at longitude 3.14 rad + 4001 s × √(μ/a³) = 195.48869°, that is -164.51131°.
            Assert.Equal(new[] { "Grasslands", "Highlands", "Shores" }, Regex.Match(station, @"picked out three regions below the orbit: (\w+), (\w+) and (\w+)\.").Groups.Values.Skip(1).Select(g => g.Value).Order());
            Assert.Contains("Initial terrain sample on Kerbin: height 70.00 m against a reference radius of 600000 m, at latitude 0.00000, longitude -164.51131.", station);
            Assert.Contains("At the start of the run the station was over Grasslands on Kerbin.", station);
            // 101.325 kPa at sea level, 80 m up with a scale height of 5600 m.
            Assert.Contains("Static pressure at start: 99.88779 kPa", Results("base.sfs"));
            // The results stored in base.sfs must come back unchanged after a load and a second
            // save.
            Assert.Equal(Results("base.sfs"), Results("again.sfs"));
        }

        [Fact]
        public void InboxTellsOfPausesAndCompletionAcrossSaveAndLoad()
        {
            // The run is paused by the crew, resumed, finished, then saved and reloaded before the
            // inbox is printed. So the notices must survive the reload.
            var run = KoffeeHostRun.Run(Station + Assign("KoffeeCrystalGrowth", "400002:Bob Kerman") + Start("KoffeeCrystalGrowth")
                + "run 30\nevent KoffeeCrystalGrowth ModuleKoffeeExperiment StopExperiment\nrun 5\n"
                + "event KoffeeCrystalGrowth ModuleKoffeeExperiment ResumeExperiment\nrun 3000 4\nsave $TMP/a.sfs\nload $TMP/a.sfs\nfocus Koffee Station\nrun 5\nprint inbox\n");
            var inbox = run.After("print inbox").Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // Exactly two entries show that resuming adds no notice of its own: there is one for
            // the pause and one for completion.
            Assert.Equal(2, inbox.Length);
            Assert.StartsWith("[YELLOW MESSAGE, UT 1030] Station Experiment Paused: Crystal Growth on Koffee Station: Paused by the crew", inbox[0]);
            Assert.Matches(@"^\[GREEN ALERT, UT [0-9]+\] Station Experiment Completed: Crystal Growth on Koffee Station: The result is ready to review\.", inbox[1]);
        }

        [Fact]
        public void ContainerStateSurvivesSaveAndLoadAndAMalformedRecordIsKeptAsItWas()
        {
            // The before printout is taken right after stopping, and the after printout after
            // reloading that save. Then a second save, whose container record uses another schema,
            // is loaded and written back out.
            var run = KoffeeHostRun.Run(Station + Assign("KoffeeCrystalGrowth", "400002:Bob Kerman") + Start("KoffeeCrystalGrowth")
                + "run 60\nevent KoffeeCrystalGrowth ModuleKoffeeExperiment StopExperiment\nprint vessel\nsave $TMP/a.sfs\n"
                + "load $TMP/a.sfs\nfocus Koffee Station\nprint vessels\nprint vessel\n"
                + "load tests/Koffee.Tests/Data/Station/incompatible.sfs\nfocus Old Probe\nprint vessel\nsave $TMP/b.sfs\n");
            var before = Menu(run.Output.Split("> print vessel\n")[1], "KoffeeCrystalGrowth");
            var after = Menu(run.Output.Split("> print vessel\n")[2], "KoffeeCrystalGrowth");
            Assert.Contains("Paused", after);
            Assert.Contains("Scientist: Bob Kerman", after);
            // Equal progress shows that the accumulated research was saved and read back without
            // change.
            Assert.Equal(Progress(before), Progress(after));
            Assert.Contains("[error] [Koffee] Container state was preserved but disabled: ", run.Output);
            Assert.Contains("Status: Incompatible state", Menu(run.After("print vessel"), "KoffeeCrystalGrowth"));
            // The exact text, with its tabs, shows that the unreadable record is written back
            // field for field as it was read, not rebuilt.
            Assert.Contains("\t\t\t\t\tname = ModuleKoffeeExperiment\n\t\t\t\t\tschemaVersion = 9\n\t\t\t\t\tcontainerId = 0123456789abcdef0123456789abcdef\n"
                + "\t\t\t\t\tstate = Running\n\t\t\t\t\tassignedKerbalName = Val Kerman\n\t\t\t\t}", File.ReadAllText(Path.Combine(run.Dir, "b.sfs")));
        }

        /// <summary>
        /// Builds a container that is already running, with Bob assigned. New Guids on every call
        /// keep each container distinct; required sets the research the run needs.
        /// </summary>
        static ExperimentContainerState Running(double required = 10) =>
            ExperimentContainerState.CreateAvailable("koffeeCrystalGrowth", Guid.NewGuid()).Assign("Bob Kerman", "Bob Kerman", 400002)
                .Start(Guid.NewGuid(), 1000, "Kerbin", "InSpaceLow", 0, ScienceCategory.MaterialsChemistry, required, 7, 3);

        [Fact]
        public void ContainerLifecycleAllowsOnlyItsOwnSteps()
        {
            var available = ExperimentContainerState.CreateAvailable("koffeeCrystalGrowth", Guid.NewGuid());
            // A container with nobody assigned cannot start.
            Assert.Throws<InvalidOperationException>(() => available.Start(Guid.NewGuid(), 1000, "Kerbin", "InSpaceLow", 0, ScienceCategory.MaterialsChemistry, 10, 7, 3));
            var assigned = available.Assign("Bob Kerman", "Bob Kerman", 400002);
            // Assigning the same kerbal again returns the very same state object, not a new one.
            Assert.Same(assigned, assigned.Assign("Bob Kerman", "Bob Kerman", 400002));
            Assert.False(assigned.ClearAssignment().HasAssignment);
            var running = Running();
            Assert.Throws<InvalidOperationException>(() => running.Assign("Ada Kerman", "Ada Kerman", 400002));
            Assert.Throws<InvalidOperationException>(() => running.ClearAssignment());
            Assert.Throws<InvalidOperationException>(() => running.ResetResult());
            // Each step returns the next state, so a run is checkpointed, finalized into a result
            // and reset in one chain. The reset clears the assignment as well as the result.
            var reset = running.CheckpointResearch(1600, 10, 600, true, "Kerbin", "InSpaceLow", 3)
                .FinalizeRun("koffeeCrystalGrowth@KerbinInSpaceLow", "Kerbin", "InSpaceLow", "", "", 1600).ResetResult();
            Assert.Equal(ExperimentContainerStatus.Available, reset.Status);
            Assert.False(reset.HasAssignment);
        }

        [Fact]
        public void ContainerRecordIsReadBackOrRefusedWithoutGuessing()
        {
            // A checkpoint with 5 research points gives the codec a running state with progress to
            // write and read back.
            var state = Running().CheckpointResearch(1600, 5, 600, true, "Kerbin", "InSpaceLow", 3);
            var node = new ConfigNode("MODULE");
            ExperimentContainerStateCodec.Write(node, state);
            Assert.Equal(ExperimentContainerReadResult.Valid, ExperimentContainerStateCodec.Read(node, "koffeeCrystalGrowth", out var read, out _));
            Assert.Equal(state.ContainerId, read.ContainerId);
            Assert.Equal(ExperimentContainerStatus.Running, read.Status);
            Assert.Equal(5, read.AccumulatedResearchPoints);
            Assert.Equal("Bob Kerman", read.AssignedKerbalName);
            // An empty node is reported as Missing, not Invalid: it has no record at all, rather
            // than a bad one.
            Assert.Equal(ExperimentContainerReadResult.Missing, ExperimentContainerStateCodec.Read(new ConfigNode("MODULE"), "koffeeCrystalGrowth", out _, out _));
            // Another experiment's record, a record of another schema, or a key given twice is not read.
            Assert.Equal(ExperimentContainerReadResult.Invalid, ExperimentContainerStateCodec.Read(node, "koffeeHullThermometry", out var none, out var error));
            // A refused read gives no state and a non-empty error text.
            Assert.Null(none);
            Assert.NotEqual("", error);
            var other = node.CreateCopy();
            other.SetValue("schemaVersion", "4");
            Assert.Equal(ExperimentContainerReadResult.Invalid, ExperimentContainerStateCodec.Read(other, "koffeeCrystalGrowth", out _, out _));
            var twice = node.CreateCopy();
            // Format "N" writes the Guid as 32 hex digits with no hyphens. Adding it gives the
            // node a second containerId value.
            twice.AddValue("containerId", state.ContainerId.ToString("N"));
            Assert.Equal(ExperimentContainerReadResult.Invalid, ExperimentContainerStateCodec.Read(twice, "koffeeCrystalGrowth", out _, out _));
        }

        [Fact]
        public void SituationMaskAllowsOnlyItsOwnSituations()
        {
            // Crystal growth's mask 49 and hull thermometry's 48: only the first allows a landed run.
            Assert.True(StationSituationRules.Allowed(49, "SrfLanded"));
            // 49 and 48 differ only in the lowest bit, so these two assertions show that this bit
            // decides whether a landed run is allowed.
            Assert.False(StationSituationRules.Allowed(48, "SrfLanded"));
            Assert.False(StationSituationRules.Allowed(63, "Orbiting"));
        }

        [Fact]
        public void LabSlotGoesToTheFirstRunThatHoldsIt()
        {
            Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();
            // One lab, part 400002, offers two capabilities, StationBasic and MaPhyTec.
            var labs = new[] { new StationSlotSource(400002, 2, new[] { StationLabCapability.StationBasic, StationLabCapability.MaPhyTec }) };
            var slots = StationSlotAllocator.Allocate(new[] {
                new StationSlotRequest(a, StationLabCapability.StationBasic, 400002, 0),
                new StationSlotRequest(b, StationLabCapability.MaPhyTec, 400002, 0),
                new StationSlotRequest(c, StationLabCapability.BiGEn, 400002, 1) }, labs);
            // The lab offers what both a and b ask for, yet only a, listed first, gets slot 0.
            Assert.Equal(0, slots[a].Slot);
            // A request that gets no slot is missing from the result entirely, not stored with an
            // empty slot. b loses to a, and c asks for a capability the lab does not offer.
            Assert.False(slots.ContainsKey(b));
            Assert.False(slots.ContainsKey(c));
        }
    }
}
