/*
 * Drives a headless host through text scripts and checks what it prints: each command is echoed as
 * "> command", and its output follows until the next echo. Most tests prefix Station, so the
 * science save is loaded and the station is focused before their own commands. They then assert on
 * the exit code, on output slices cut at echoed commands, and sometimes on a saved .sfs file
 * parsed back as a ConfigNode. Charge sums every ElectricCharge amount in a slice, so spending is
 * checked as a total or a difference. The last few tests call the lab display, lab state, upgrade
 * gate and experiment registry helpers directly, without a host.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TalbeRel.Koffee;
using Xunit;

namespace Koffee.Tests
{
    /// <summary>Science reports, report stores, labs and Koffee-gated stock experiments, run from the host on a station
    /// with two report stores, two labs, stock instruments, an asteroid and a comet (Data/Science/science.sfs).</summary>
    public class ScienceReportTests
    {
        /// <summary>
        /// Ends in a newline, so whatever a test appends starts as a command on its own line.
        /// </summary>
        const string Station = "load tests/Koffee.Tests/Data/Science/science.sfs\nfocus Science Station\n";
        /// <summary>
        /// The start of the caption on the results-page button that saves into a store; tests
        /// append a store's name to click that button or to find it on a screen.
        /// </summary>
        const string Ready = "Save to Manager / Saves to ";

        /// <summary>
        /// Tests that need another save, extra game data or an edited config call KoffeeHostRun
        /// themselves instead of this helper.
        /// </summary>
        static KoffeeHostRun.Result Run(string script) => KoffeeHostRun.Run(Station + script);
        /// <summary>The commands that run an experiment and show its results page.</summary>
        static string Deploy(string part) => "event " + part + " ModuleScienceExperiment DeployExperiment\nframes 3\n";
        /// <summary>The ElectricCharge on the vessel that "print vessel" shows.</summary>
        static double Charge(string printed) => Regex.Matches(printed, @"ElectricCharge ([0-9.]+)/")
            .Sum(m => double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));

        [Fact]
        public void LabLockedBehindAPartUpgradeOffersItsCapabilityOnlyOnceTheUpgradeIsResearched()
        {
            // Uses the career save rather than the station, with an extra game-data folder that
            // holds the upgrade-gated lab part; the research commands come between the two builds.
            var run = KoffeeHostRun.RunWith(@"load tests/Koffee.Tests/Data/Selector/career.sfs
scene EDITOR
build KoffeeUpgradeLab KoffeeLab
frames 3
print craft
research basicScience
research spaceExploration
build KoffeeUpgradeLab
print craft
", new[] { "--gamedata", "tests/Koffee.Tests/Data/Science/UpgradeLab" });
            // Checked as an exact 0 rather than with the output as the message, so any failure in
            // the editor frames fails the test.
            Assert.Equal(0, run.Code);   // a Koffee lab in the editor has no vessel and runs its frames without a failure
            // Splitting on the echoed command makes index 1 the output of the first "print craft"
            // only, taken before any research.
            var before = run.Output.Split("> print craft\n")[1];
            Assert.Contains("Needs the Koffee Lab Operations upgrade to run station experiments.", before);
            // Only the part built after the research takes the upgrade; the first one stays locked.
            var after = run.After("print craft");
            // The later print lists both labs, so it must carry the new lab's capability line and
            // the old lab's lock message together.
            Assert.Contains("Lab capabilities: ", after);
            Assert.Contains("Needs the Koffee Lab Operations upgrade to run station experiments.", after);
        }

        [Fact]
        public void ReportStoresAreRenamedReviewedTransmittedAndMovedBetweenStores()
        {
            // The script collects both kept results into Manager 1, renames the cabin's store,
            // moves one report to it, and then tries Transfer All twice: first to the storage
            // unit, which is refused, then to the cabin. The spaces around " Cabin Store " in the
            // typed name are dropped, since later captions read "Cabin Store".
            var run = Run(Deploy("mk1pod") + "click Keep\n" + Deploy("sensorThermometer") + "click Keep\n" + @"event KoffeeExperimentManager ModuleScienceContainer CollectAllEvent
event KoffeeCabin ModuleKoffeeScienceStore RenameStore
type  Cabin Store 
click Save Name
click Transfer
click → Cabin Store · Science Station [bbbbbb]
event KoffeeExperimentManager ModuleKoffeeScienceStore TransferAll
click Experiment Storage Unit
event KoffeeExperimentManager ModuleKoffeeScienceStore TransferAll
click Koffee Crew Cabin
print vessel
click Transmit
print science
click Review
screen
");
            // Passing the whole output as the message puts the full log in the test report when
            // the script fails.
            Assert.True(run.Code == 0, run.Output);
            Assert.Contains("2 report(s) moved, 0 not moved.", run.After("event KoffeeExperimentManager ModuleScienceContainer CollectAllEvent"));
            Assert.Contains("1 report(s) moved, 0 not moved.", run.After("click → Cabin Store · Science Station [bbbbbb]"));
            // The part picker offers every part with a container; one without a report store is refused.
            Assert.Contains("Choose a different Manager on the same vessel.", run.After("click Experiment Storage Unit"));
            Assert.Contains("1 report(s) moved, 0 not moved.", run.After("click Koffee Crew Cabin"));
            // Three moves at 20 ElectricCharge each, out of 1950 on the station.
            Assert.Equal(1890, Charge(run.After("print vessel")), 2);
            // Transmit works on the first report in the cabin's store, the crew report, which is
            // why it is missing from the screen below.
            Assert.Contains("science: 5.00", run.After("print science"));
            string screen = run.After("screen");
            // Manager 1's header is followed straight away by the cabin store's header, so after
            // both moves it holds no report rows.
            Assert.Contains("Manager 1 · Science Station [aaaaaa]\n  [Rename]  [Receive Reports Here]  [Transfer All]\n  Cabin Store · Science Station [bbbbbb]", screen);
            Assert.Contains("Cabin Store · Science Station [bbbbbb]\n  [Rename]  [Receive Reports Here]  [Transfer All]\n  Temperature Scan in space near Kerbin", screen);
            Assert.DoesNotContain("Crew Report", screen);
            // Review opens the results page on the one report still stored, hence "(1/1)".
            Assert.Contains("Experiment results (1/1)\nTemperature Scan in space near Kerbin", screen);
        }

        [Fact]
        public void StockCollectIntoAReportStoreMovesEveryReportButSamplesForOneChargeOrNothing()
        {
            // Three kept results are collected into the station manager, then the lander, with too
            // little charge, tries the same collect into its cabin.
            var run = Run(Deploy("mk1pod") + "click Keep\n" + Deploy("sensorThermometer") + "click Keep\n" + Deploy("GooExperiment") + "click Keep\n" + @"event KoffeeExperimentManager ModuleScienceContainer CollectAllEvent
print vessel
event KoffeeExperimentManager ModuleKoffeeScienceStore ReviewReports
screen
focus Mun Lander
" + Deploy("sensorThermometer") + @"click Keep
event KoffeeCabin ModuleScienceContainer CollectAllEvent
print vessel
");
            Assert.True(run.Code == 0, run.Output);
            // Two reports moved; the Goo sample is left in its canister.
            Assert.Contains("2 report(s) moved, 1 not moved.", run.After("event KoffeeExperimentManager ModuleScienceContainer CollectAllEvent"));
            // Index 1 runs from the station's print up to the lander's print, and index 2 holds
            // the lander's print.
            var printed = run.Output.Split("> print vessel\n");
            string station = printed[1];
            // 1950 less one 20-charge collect gives 1930: the collect is charged once for its two
            // moved reports.
            Assert.Equal(1930, Charge(station), 2);
            // The Goo part still offers Review Data, so its sample stayed in the canister.
            Assert.Contains("GooExperiment [300205] crew: ; \n    ModuleScienceExperiment: [ReviewDataEvent: Review Data]", station);
            Assert.Contains("Manager 1 · Science Station [aaaaaa]\n  [Rename]  [Receive Reports Here]  [Transfer All]\n  Crew Report in space near Kerbin\n  [Review]  [Transmit]  [Lab]  [Transfer]\n  Temperature Scan in space near Kerbin", run.After("screen"));
            // The lander has 10 ElectricCharge: nothing moves and nothing is spent.
            Assert.Contains("Not enough electric charge.", run.After("event KoffeeCabin ModuleScienceContainer CollectAllEvent"));
            string lander = printed[2];
            Assert.Equal(10, Charge(lander), 2);
            Assert.Contains("sensorThermometer [303201] crew: ; \n    ModuleScienceExperiment: [ReviewDataEvent: Review Data]", lander);
        }

        [Fact]
        public void SaveToManagerMovesTheResultIntoThePreferredStore()
        {
            // Station power is checked after the save button moves the result; the store is then
            // reviewed, and finally Goo is run to see how a sample's page treats the save button.
            var run = Run(Deploy("mk1pod") + "screen\nevent KoffeeCabin ModuleKoffeeScienceStore ReceiveHere\nframes 15\nscreen\nclick " + Ready
                + "Manager Lite 1 · Science Station [bbbbbb]\nprint vessel\nevent KoffeeCabin ModuleKoffeeScienceStore ReviewReports\nscreen\n"
                + Deploy("GooExperiment") + "screen\n");
            Assert.True(run.Code == 0, run.Output);
            // Skip(1) drops the text before the first screen, so screens[i] is the output of
            // screen number i + 1.
            var screens = run.Output.Split("> screen\n").Skip(1).ToArray();
            // The earliest store receives until another is marked "receive here".
            Assert.Contains("[" + Ready + "Manager 1 · Science Station [aaaaaa]]", screens[0]);
            Assert.Contains("[" + Ready + "Manager Lite 1 · Science Station [bbbbbb]]", screens[1]);
            Assert.Contains("1 report(s) moved, 0 not moved.", run.After("click " + Ready + "Manager Lite 1 · Science Station [bbbbbb]"));
            // One move at 20 charge, out of 1950.
            Assert.Equal(1930, Charge(run.After("print vessel")), 2);
            // Saving into a store closes the results page, so the review screen shows only the
            // store.
            Assert.DoesNotContain("Experiment results", screens[2]);
            Assert.Contains("Manager Lite 1 · Science Station [bbbbbb]\n  [Rename]  [Receive Reports Here]  [Transfer All]\n  Crew Report in space near Kerbin", screens[2]);
            // A sample can't go to a store: the row stays, disabled, with the reason.
            Assert.Contains("(Save to Manager / This report cannot be kept in a Manager.)", screens[3]);
        }

        [Fact]
        public void PhysicalSamplesAreNeitherTransmittedNorStoredNorSentToALab()
        {
            // Goo and the crew report are both kept, then the stock storage unit collects and the
            // stock antenna transmits, so stock paths are checked against a sample.
            var run = Run(Deploy("GooExperiment") + "click Keep\n" + Deploy("mk1pod") + @"click Keep
event ScienceBox ModuleScienceContainer CollectAllEvent
event longAntenna ModuleDataTransmitter StartTransmission
print science
event GooExperiment ModuleScienceExperiment ReviewDataEvent
screen
click Transmit
print science
print vessel
");
            Assert.True(run.Code == 0, run.Output);
            // Only one report is stored: the stock collect also leaves the Goo sample in its
            // canister.
            Assert.Contains("[Experiment Storage Unit] 1 science reports stored", run.After("event ScienceBox ModuleScienceContainer CollectAllEvent"));
            // The antenna sends every report of the vessel but the sample, which stays in its canister.
            Assert.Equal("[log] [Communotron 16] transmitted Crew Report in space near Kerbin", run.After("event longAntenna ModuleDataTransmitter StartTransmission").Trim());
            // Bracketed buttons are enabled and parenthesised ones disabled, so Transmit is still
            // offered here while Send to Lab is not.
            Assert.Contains("Mystery Goo Observation in space near Kerbin\nRecovery: 10.0 science  Transmit: 3.0 science  Lab: 0 data\n[Reset]  [Keep]  [Transmit]  (Send to Lab)", run.After("screen"));
            // Both "print science" lines read 5.00: the crew report sent by the antenna added
            // science, and the refused Transmit click added none.
            Assert.Equal(2, run.Lines.Count(l => l == "science: 5.00"));
            // Transmit from its page is refused too: the sample is still in the canister, to be recovered.
            Assert.Contains("[message] This result must be recovered physically.", run.After("click Transmit"));
            Assert.Contains("GooExperiment [300205] crew: ; \n    ModuleScienceExperiment: [ReviewDataEvent: Review Data]", run.After("print vessel"));
        }

        [Fact]
        public void ALabTakesEachSubjectOnceAtThePluginsValueAndTheLedgerIsSaved()
        {
            // The crew report goes straight to a lab from its page. The thermometer result is
            // saved into Manager 1 and sent to a lab picked from the store. The game is then saved
            // and loaded, and the pod is run again to see the ledger take effect.
            var run = Run(Deploy("mk1pod") + "screen\nclick Send to Lab\n" + Deploy("sensorThermometer") + "click " + Ready + @"Manager 1 · Science Station [aaaaaa]
event KoffeeExperimentManager ModuleKoffeeScienceStore ReviewReports
click Lab
screen
click Mobile Processing Lab MPL-LG-2 [300211] · 10 data
print vessel
save $TMP/ledger.sfs
load $TMP/ledger.sfs
" + Deploy("mk1pod") + "screen\n");
            Assert.True(run.Code == 0, run.Output);
            var screens = run.Output.Split("> screen\n").Skip(1).ToArray();
            Assert.Contains("Lab: 6 data\n[Reset]  [Keep]  [Transmit]  [Send to Lab]", screens[0]);
            // Sending without a picker gives the crew report to the Koffee lab, as the ledger
            // entry below shows.
            Assert.Contains("The lab accepted the report: 6 data.", run.After("click Send to Lab"));
            // Both labs would take the temperature scan; the player picks the stock one.
            Assert.Contains("Temperature Scan in space near Kerbin\n  [Review]  [Transmit]  [Lab]  [Transfer]\n  [Koffee Station Laboratory [300203] · 10 data]\n  [Mobile Processing Lab MPL-LG-2 [300211] · 10 data]", screens[1]);
            Assert.Contains("The lab accepted the report: 10 data.", run.After("click Mobile Processing Lab MPL-LG-2 [300211] · 10 data"));
            // A move into the store and two lab acceptances at 20 ElectricCharge each.
            Assert.Equal(1890, Charge(run.After("print vessel")), 2);
            // The file comes from the run's temporary directory, which is what $TMP names in the
            // script.
            string saved = File.ReadAllText(Path.Combine(run.Dir, "ledger.sfs"));
            // The ledger is the one SCENARIO under GAME with that name. Each ACCEPTED entry is
            // joined as subject, source part, lab part and data, so both the order and the lab
            // picked for each subject are checked.
            var ledger = ConfigNode.Parse(saved).GetNode("GAME").GetNodes("SCENARIO").Single(n => n.GetValue("name") == "ScienceLabLedgerScenario");
            Assert.Equal(new[] { "crewReport@KerbinInSpaceLow:300200:300203:6", "temperatureScan@KerbinInSpaceLow:300201:300211:10" },
                ledger.GetNodes("ACCEPTED").Select(a => a.GetValue("subjectID") + ":" + a.GetValue("source") + ":" + a.GetValue("lab") + ":" + a.GetValue("data")));
            // After loading the save, the page shows that no lab takes the subject again.
            Assert.Contains("Crew Report in space near Kerbin\nRecovery: 0.0 science  Transmit: 0.0 science  Lab: 0 data\n[Reset]  [Keep]  [Transmit]  (Send to Lab)", screens[2]);
        }

        [Fact]
        public void AnUnreadableLabLedgerIsKeptAsLoadedAndStopsLabAcceptance()
        {
            // Builds its own save in a fresh temporary directory, so the unreadable ledger never
            // touches the shared science save.
            string dir = KoffeeHostRun.TempDir(), file = Path.Combine(dir, "opaque.sfs");
            string save = File.ReadAllText(Path.Combine(KoffeeHostRun.Root, "tests/Koffee.Tests/Data/Science/science.sfs"));
            // Inserts a ledger SCENARIO just before FLIGHTSTATE. This relies on the save holding a
            // tab-indented "FLIGHTSTATE" line; without it no ledger is added and the error check
            // fails.
            File.WriteAllText(file, save.Replace("\tFLIGHTSTATE\n", "\tSCENARIO\n\t{\n\t\tname = ScienceLabLedgerScenario\n\t\tscene = 7, 5, 8, 6\n\t\tschema = 2\n\t\tfuture = kept\n\t}\n\tFLIGHTSTATE\n"));
            // The save, load and save again show that the ledger survives a full round trip as it
            // was loaded.
            var run = KoffeeHostRun.Run("load " + file + "\nfocus Science Station\n" + Deploy("mk1pod") + "screen\nsave $TMP/a.sfs\nload $TMP/a.sfs\nsave $TMP/b.sfs\n");
            Assert.Contains("[error] [Koffee] Invalid lab ledger preserved; lab acceptance disabled.", run.Output);
            Assert.Contains("Lab: 0 data\n[Reset]  [Keep]  [Transmit]  (Send to Lab)", run.After("screen"));
            var ledger = ConfigNode.Parse(File.ReadAllText(Path.Combine(run.Dir, "b.sfs"))).GetNode("GAME").GetNodes("SCENARIO").Single(n => n.GetValue("name") == "ScienceLabLedgerScenario");
            // Every value comes back by name and in order, including the unknown "future" key.
            Assert.Equal(new[] { "name", "scene", "schema", "future" }, ledger.values.Select(v => v.name));
        }

        [Fact]
        public void KoffeeGatedExperimentsAndSamplesRunOnlyWithAScientistWhoHasKoffee()
        {
            // First Jebediah tries a sample on EVA; then Lisa samples the asteroid and the comet,
            // keeps both results and runs the station's pod and thermometer. The Mun Probe's pod
            // is tried with Gene, and on the Mun Lander the pod runs with no scientist, then its
            // manager is switched off and the thermometer is tried.
            var run = Run(@"eva Jebediah_Kerman
event PotatoRoid ModuleAsteroid TakeSampleEVAEvent
board Jebediah_Kerman crewCabin
eva Lisa_Kerman
event PotatoRoid ModuleAsteroid TakeSampleEVAEvent
event PotatoComet ModuleComet TakeSampleEVAEvent
event kerbalEVA ModuleScienceContainer ReviewDataEvent
screen
click Keep
click Keep
board Lisa_Kerman mk1pod
" + Deploy("mk1pod") + "click Keep\n" + Deploy("sensorThermometer") + @"click Keep
print vessel
focus Mun Probe
" + Deploy("mk1pod") + @"print vessel
focus Mun Lander
event mk1pod ModuleScienceExperiment DeployExperiment
event KoffeeCabin ModuleKoffeeScienceStore ToggleManager
event sensorThermometer ModuleScienceExperiment DeployExperiment
");
            Assert.True(run.Code == 0, run.Output);
            // A pilot on EVA takes no sample; a scientist pays one cup for the first and then works on it.
            Assert.Contains("No scientist aboard to run this experiment.", run.Output.Split("> board Jebediah_Kerman")[0]);
            Assert.Contains("Consumed 1 whole cup(s) for Lisa Kerman", run.After("event PotatoRoid ModuleAsteroid TakeSampleEVAEvent"));
            Assert.Contains("Lisa Kerman already Kaffeinated", run.After("event PotatoComet ModuleComet TakeSampleEVAEvent"));
            Assert.Contains("Experiment results (2/2)\nComet Sample in space near Kerbin's Snowball", run.After("screen"));
            // Exactly one purchase in the whole run: Lisa's later pod run aboard the station buys
            // no second cup.
            Assert.Single(run.Lines, l => l.Contains("Consumed 1 whole cup(s)"));
            // The thermometer needs an operating report store instead of Koffee.
            var printed = run.Output.Split("> print vessel\n");
            // The cabin's Koffee reads one cup below its capacity.
            Assert.Contains("KoffeeCabin [300202] crew: ; ElectricCharge 100.00/100.00, Koffee 9.00/10.00", printed[1]);
            // The slice between the two focus commands keeps the probe's checks apart from the
            // lander's output.
            string probe = run.Output.Split("> focus Mun Probe")[1].Split("> focus Mun Lander")[0];
            Assert.Contains("[message] Gene Kerman needs Koffee to run this experiment.", probe);
            // The pod still offers Deploy, so a refused run leaves the experiment unrun.
            Assert.Contains("mk1pod [304200] crew: Gene Kerman; ElectricCharge 50.00/50.00\n    ModuleScienceExperiment: [DeployExperiment: Deploy]\n", probe);
            Assert.Contains("[message] No scientist aboard to run this experiment.", run.After("event mk1pod ModuleScienceExperiment DeployExperiment"));
            Assert.Contains("[message] Experiment Manager is switched off", run.After("event sensorThermometer ModuleScienceExperiment DeployExperiment"));
        }

        [Fact]
        public void TheKoffeeLabResearchesFasterOnStationPowerAndBuysCupsOnlyWhileItAdvances()
        {
            // The lab's station-power rate set apart from its recipe's 1.5 ElectricCharge a second, as a modder edits its config.
            var run = EngineeringTests.RunInstalled(Station + @"event KoffeeLab ModuleScienceConverter StartResourceConverter
run 2
print vessel
" + Deploy("sensorThermometer") + "click Send to Lab\n" + Deploy("mk1pod") + @"click Keep
event KoffeeExperimentManager ModuleScienceContainer CollectAllEvent
event KoffeeExperimentManager ModuleKoffeeScienceStore ReviewReports
click Lab
click Mobile Processing Lab MPL-LG-2 [300211] · 6 data
frames 3
print vessel
run 10
print vessel
event Large.Crewed.Lab ModuleScienceConverter StartResourceConverter
run 600 3
save $TMP/lab.sfs
", gameData => EngineeringTests.Edit(gameData, "TalbeRel/Koffee/Parts/Station/KoffeeLab.cfg",
                cfg => cfg.Replace("laboratoryElectricChargePerSecond = 1.5", "laboratoryElectricChargePerSecond = 2")));
            // The edit swaps the lab's 1.5 for 2 in the installed copy of its config before the
            // run starts.
            Assert.True(run.Code == 0, run.Output);
            string idle = run.Output.Split("> print vessel\n")[1];
            // The lab's status is read while it is started but holds no data.
            Assert.Contains("ModuleKoffeeLab: Koffee Status: No data; Koffee Autonomy: 390 h", idle);
            // Marks the lab's acceptance of the 10-data report. Bob may buy a cup only after it,
            // once the lab has data to advance on.
            int data = Array.FindIndex(run.Lines, l => l.Contains("The lab accepted the report: 10 data."));
            Assert.DoesNotContain(run.Lines.Take(data), l => l.Contains("for Bob Kerman"));
            Assert.Contains(run.Lines.Skip(data), l => l.Contains("Consumed 1 whole cup(s) for Bob Kerman"));
            var printed = run.Output.Split("> print vessel\n");
            // printed[3] is the print after "run 10", when the lab is researching and its autonomy
            // has fallen from the idle 390 h.
            Assert.Contains("ModuleKoffeeLab: Koffee Status: Researching; Koffee Autonomy: 386 h 59 min", printed[3]);
            // Ten seconds of research draw the lab's 2 ElectricCharge a second through station power, and not the recipe's.
            Assert.Equal(20, Charge(printed[2]) - Charge(printed[3]), 1);
            // For each saved ModuleScienceLab, divides storedScience by dataStored to get science
            // per datum, in the order the vessels and parts appear in the save.
            var labs = ConfigNode.Parse(File.ReadAllText(Path.Combine(run.Dir, "lab.sfs"))).GetNode("GAME").GetNode("FLIGHTSTATE").GetNodes("VESSEL")
                .SelectMany(v => v.GetNodes("PART")).SelectMany(p => p.GetNodes("MODULE")).Where(m => m.GetValue("name") == "ModuleScienceLab")
                .Select(m => double.Parse(m.GetValue("storedScience"), CultureInfo.InvariantCulture) / double.Parse(m.GetValue("dataStored"), CultureInfo.InvariantCulture)).ToArray();
            // Bob (level 2) with Koffee against Ada (level 2) in the stock lab: half again as much science per datum, over the 610.12 s
            // since his report (six frames, run 10 and the 600 s at warp) against her 600 s.
            Assert.Equal(1.5 * 610.12 / 600, labs[0] / labs[1], 0.001);
        }

        [Fact]
        public void TheLabShowsHowLongItsKoffeeLastsAndWhetherItResearches()
        {
            Assert.Equal(50, LabDisplay.Autonomy(new[] { 10d, 30d }, 2, 20));
            Assert.Equal(40, LabDisplay.Autonomy(new[] { 0d, -5d }, 3.9, 20));
            // An empty crew list yields the autonomy that TimeKey turns into the no-crew key.
            Assert.Equal("#Koffee_Lab_Time_NoCrew", LabDisplay.TimeKey(LabDisplay.Autonomy(new double[0], 5, 20), out _, out _));
            Assert.Equal("#Koffee_Lab_Time_Zero", LabDisplay.TimeKey(LabDisplay.Autonomy(new[] { 0d }, 0, 20), out _, out _));
            // 59 s is below a minute, so only "less than a minute" can be shown.
            Assert.Equal("#Koffee_Lab_Time_Less", LabDisplay.TimeKey(59, out _, out _));
            Assert.Equal("#Koffee_Lab_Time_Minutes", LabDisplay.TimeKey(600, out _, out string minutes));
            Assert.Equal("10", minutes);
            // 3720 s is 62 minutes, which is 1 h 2 min; the minutes come back two-digit, as "02".
            Assert.Equal("#Koffee_Lab_Time_Both", LabDisplay.TimeKey(3720, out string hours, out minutes));
            Assert.Equal("1 02", hours + " " + minutes);
            // At exactly 7200 s the minutes are zero, so the hours-only key is chosen.
            Assert.Equal("#Koffee_Lab_Time_Hours", LabDisplay.TimeKey(7200, out _, out _));
            // A fresh lab reads Available while Ready and turns to Researching only after
            // ConfirmProgress. Going to NoData clears that, so the next Ready shows Available
            // again until progress is confirmed once more.
            var lab = new LabTransitions();
            Assert.Equal("#Koffee_Lab_Available", lab.StatusKey(LabState.Ready));
            lab.ConfirmProgress();
            lab.SetCondition(LabState.Ready);
            Assert.Equal("#Koffee_Lab_Researching", lab.StatusKey(LabState.Ready));
            lab.SetCondition(LabState.NoData);
            Assert.Equal("#Koffee_Lab_NoData", lab.StatusKey(LabState.NoData));
            lab.SetCondition(LabState.Ready);
            Assert.Equal("#Koffee_Lab_Available", lab.StatusKey(LabState.Ready));
        }

        [Fact]
        public void UpgradeGateAndCapabilitiesReadOnlyExactValues()
        {
            // Adds one experimentExecutionEnabled value per argument, so duplicates and an empty
            // node can be built.
            ConfigNode Node(params string[] values)
            {
                var node = new ConfigNode("MODULE");
                foreach (var v in values) node.AddValue("experimentExecutionEnabled", v);
                return node;
            }
            // Only a single value spelled exactly "True" enables execution. Two values, another
            // spelling, no value or a null node all read as false.
            Assert.True(ModuleKoffeeLab.ReadExecutionFlag(Node("True")));
            Assert.False(ModuleKoffeeLab.ReadExecutionFlag(Node("True", "True")));
            Assert.False(ModuleKoffeeLab.ReadExecutionFlag(Node("yes")));
            Assert.False(ModuleKoffeeLab.ReadExecutionFlag(Node()));
            Assert.False(ModuleKoffeeLab.ReadExecutionFlag(null));
            // The capability list may be split by commas, semicolons and spaces, but names must
            // match case exactly, as "bigen" shows, and a null list has none.
            Assert.True(ModuleKoffeeLab.HasCapability("StationBasic, BiGEn;MaPhyTec", StationLabCapability.MaPhyTec));
            Assert.False(ModuleKoffeeLab.HasCapability("StationBasic, bigen", StationLabCapability.BiGEn));
            Assert.False(ModuleKoffeeLab.HasCapability(null, StationLabCapability.StationBasic));
        }

        [Fact]
        public void AnotherModRegistersExperimentIdsExactlyAsWritten()
        {
            // A blank id throws. Lookups are case-sensitive, and a null id is simply not
            // contained.
            Assert.Throws<ArgumentException>(() => ScienceExperimentKoffeeRegistry.Register(" "));
            ScienceExperimentKoffeeRegistry.Register("otherModScan");
            Assert.True(ScienceExperimentKoffeeRegistry.Contains("otherModScan"));
            Assert.False(ScienceExperimentKoffeeRegistry.Contains("OtherModScan"));
            Assert.False(ScienceExperimentKoffeeRegistry.Contains(null));
        }
    }
}
