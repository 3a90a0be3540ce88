/*
 * Runs scripted host sessions against the comfort, repair and heat saves. It checks screens, part
 * prints, log lines and saved files, then tests the score, rate and maintenance-record code
 * directly. Scripts are plain strings built from the constants below: Station, Repairs and Heat
 * load a save and focus a vessel, App opens the window, and EmergencyOn turns Deadly mode on and
 * then the emergency support. Results are read through AssertClean, Each and After, and the
 * helpers pull numbers and part blocks out of printed text. The heat tests pass "SystemHeat" as a
 * second argument to Run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TalbeRel.Koffee;
using Xunit;

namespace Koffee.Tests
{
    /// <summary>Comfort score, services, wear and EVA repairs, emergency support and the SystemHeat loops.</summary>
    public class KomfortTests
    {
        /// <summary>
        /// A path prefix under the test root that the load lines add a file name to.
        /// </summary>
        const string Data = "tests/Koffee.Tests/Data/Komfort/";
        /// <summary>
        /// Ends in a newline, so it can be joined straight onto the next command.
        /// </summary>
        const string App = "click TalbeRel/Koffee/Icons/KoffeeApp\n";
        const string Station = "load " + Data + "komfort.sfs\nfocus Komfort Station\n";
        const string Repairs = "load " + Data + "repair.sfs\nfocus Komfort Station\n";
        const string Heat = "load " + Data + "heat.sfs\nfocus Heat Station\n";
        /// <summary>
        /// Accepts Deadly mode in the settings first, then opens the Vessel Services and Emergency
        /// Support sections in the app and clicks Turn On.
        /// </summary>
        const string EmergencyOn = "settings open\nsettings set DeadlyGameParameters.DeadlyEnabled True\nsettings accept\n" + App +
            "click ▶ Vessel Services\nclick ▶ Emergency Support\nclick Turn On\n";

        /// <summary>
        /// Takes capture group 1 of the first match. With no match the group is empty and
        /// double.Parse throws, which fails the test.
        /// </summary>
        static double Number(string text, string pattern) =>
            double.Parse(Regex.Match(text, pattern).Groups[1].Value, CultureInfo.InvariantCulture);
        static string Line(string text, string start) => text.Split('\n').FirstOrDefault(l => l.TrimStart().StartsWith(start)) ?? "";
        /// <summary>The lines of a part's entry in "print vessel", from its name to the next part.</summary>
        static string PartOf(string vessel, string part)
        {
            var lines = vessel.Split('\n');
            // Part lines start with two spaces, the name and a space, so a name that is only the
            // prefix of a longer one does not match.
            int i = Array.FindIndex(lines, l => l.StartsWith("  " + part + " "));
            // The block is the part's line plus the lines indented four spaces that follow it. A
            // missing part gives an empty string, which the overheat test relies on.
            return i < 0 ? "" : string.Join("\n", lines.Skip(i).TakeWhile((l, n) => n == 0 || l.StartsWith("    ")));
        }

        // ---- the jobs, run from the start ----

        [Fact]
        public void KomfortScoreCountsSeatsServicesAndHomeLinkLoadedOrNot()
        {
            // The window is opened at the space centre and again after focusing. Screen 0 shows
            // both vessels from their saves, and later screens show the loaded station after each
            // seat setting.
            var run = KoffeeHostRun.Run("load " + Data + "komfort.sfs\n" + App + "screen\nfocus Komfort Station\n" + App + "run 5\nscreen\n" +
                "settings open\nsettings set KomfortGameParameters.SeatsPerKerbal 9\nsettings accept\nrun 1\nscreen\n" +
                "settings open\nsettings set KomfortGameParameters.SeatsPerKerbal 2\nsettings accept\nrun 1\nscreen\n");
            run.AssertClean();
            // Gives one output chunk per screen command, in order.
            var screens = run.Each("screen");
            // At the space centre: the outpost (1 crew, 2 seats, climate and air, no antenna) and the station (5 crew, 7 seats,
            // four services for 4, an antenna home) from their saves.
            Assert.Contains("[▶ Komfort Outpost (1)]  [Go to Vessel]\n  Komfort: 53.3 %", screens[0]);
            // The station scores 0.5 × 7/15 + 4 × 0.08 + 0.1 = 0.653, each service's tenth scaled
            // to the 4 of 5 crew it serves. The outpost scores 0.5 × 2/3 + 0.1 + 0.1 = 0.533.
            Assert.Contains("[▶ Komfort Station (5)]  [Go to Vessel]\n  Komfort: 65.3 %", screens[0]);
            Assert.Contains("Komfort: 65.3 %", screens[1]);
            Assert.Contains("Komfort: 65.3 %", screens[2]);    // 9 seats a kerbal is not a choice: nothing changes
            // 0.5 × 7/10 + 0.32 + 0.1 = 0.77.
            Assert.Contains("Komfort: 77 %", screens[3]);      // 2 seats a kerbal: 7 of 10 seats
        }

        [Fact]
        public void ServicesSwitchDrawPowerWarmTheirPartAndLightTheirLamps()
        {
            // Air is switched off by its event and leisure by its action. Then a one-kerbal craft
            // is built in the editor and its climate unit is toggled there.
            var run = KoffeeHostRun.Run(Station + App + "run 10\nprint vessel\nprint part KoffeeClimateUnit\n" +
                "event KoffeeAirScrubber ModuleKomfortService ToggleService\naction KoffeeLeisureUnit ModuleKomfortService Toggle\n" +
                "run 10\nprint part KoffeeAirScrubber\nprint vessel\nscreen\n" +
                "scene EDITOR\nbuild KoffeeHabitat KoffeeClimateUnit KoffeeAirScrubber longAntenna\nseat Tim_Kerman KoffeeHabitat\n" + App +
                "click Vessel\nevent KoffeeClimateUnit ModuleKomfortService ToggleService\nframes 30\nscreen\n");
            run.AssertClean();
            var vessels = run.Each("print vessel");
            // Captures the manager's ElectricCharge amount, the number before the slash.
            const string charge = @"KoffeeExperimentManager \[500001\] crew: Bill Kerman; ElectricCharge ([0-9.]+)/";
            // "first" is the drop over the first 10 s from a full 200. "second" is the drop over
            // the next 10 s, after air and leisure were switched off.
            double first = 200 - Number(vessels[0], charge), second = Number(vessels[0], charge) - Number(vessels[1], charge);
            Assert.InRange(first, 1.35, 1.45);      // climate, air, hygiene and leisure: 0.14 EC/s
            Assert.InRange(second, 0.75, 0.85);     // climate and hygiene: 0.08 EC/s
            var climate = run.After("print part KoffeeClimateUnit");
            Assert.True(Number(climate, @"temperature ([0-9.]+) K") > 290.05, climate);   // 2 kW for 10 s into 240 kJ/K
            Assert.Contains("lamp Indicator_Green: lit", climate);
            Assert.Contains("lamp Indicator_Amber: lit", climate);   // 5 crew on a service for 4
            var air = run.After("print part KoffeeAirScrubber");
            Assert.Contains("lamp Indicator_Green: dark", air);
            Assert.Contains("lamp Indicator_Amber: dark", air);
            // Turn On is offered on both switched services, so both are off.
            Assert.Contains("[ToggleService: Turn On]", PartOf(vessels[1], "KoffeeAirScrubber"));
            Assert.Contains("[ToggleService: Turn On]", PartOf(vessels[1], "KoffeeLeisureUnit"));
            Assert.Contains("ModuleGenerator: Status: Off", PartOf(vessels[1], "KoffeeEmergencySupport"));
            Assert.DoesNotContain("[ToggleService", PartOf(vessels[1], "KoffeeEmergencySupport"));   // never toggled by hand
            var screens = run.Each("screen");
            // With air and leisure off, two services remain: 0.233 + 2 × 0.08 + 0.1 = 0.493.
            Assert.Contains("Komfort: 49.3 %", screens[0]);
            // Four seats for one kerbal give the full half, 0.5. Air and the home link add 0.1
            // each, which makes 0.7.
            Assert.Contains("Komfort: 70 %", screens[1]);   // 1 crew, 4 seats, air and the antenna's home link
            Assert.Contains("Crew: 1", screens[1]);
        }

        [Fact]
        public void ServicesWearOutWarnOnceStopWarpAndFixedLifeExpires()
        {
            // Warps 250 s at rate 3 on the repair save, then prints, screens and saves the worn
            // state.
            var run = KoffeeHostRun.Run(Repairs + App + "run 1\nscreen\nrun 250 3\nscreen\nprint vessel\nprint part KoffeeAirScrubber\nsave $TMP/worn.sfs\n");
            run.AssertClean();
            var screens = run.Each("screen");
            Assert.Contains("Komfort: 61.3 %", screens[0]);   // the unreadable hygiene record counts at half capacity
            var warp = run.After("run 250 3");
            Assert.Contains("[message] Time warp 1x", warp);
            // The warning dialog appears exactly once over the whole warp.
            Assert.Single(Regex.Matches(warp, Regex.Escape("[dialog] Service Autonomy Low: Koffee Climate Unit on Komfort Station has only 1 h of autonomy left. Send an engineer on EVA to maintain it.")));
            Assert.Contains("Komfort: 49.3 %", screens[1]);   // air worn to half, leisure's 30 s life over
            var vessel = run.After("print vessel");
            // Air reaches zero hours, shows as Degraded, and its amber lamp lights.
            Assert.Contains("0 / 10 h; Maintenance: Degraded, needs maintenance", PartOf(vessel, "KoffeeAirScrubber"));
            Assert.Contains("1.01 / 10 h", PartOf(vessel, "KoffeeClimateUnit"));
            Assert.Contains("Service Autonomy: No data; Maintenance: Maintenance data unreadable", PartOf(vessel, "KoffeeHygieneUnit"));
            Assert.Contains("0 / 0.01 h", PartOf(vessel, "KoffeeLeisureUnit"));
            var air = run.After("print part KoffeeAirScrubber");
            Assert.Contains("lamp Indicator_Green: dark", air);
            Assert.Contains("lamp Indicator_Amber: lit", air);
            Assert.Contains("remainingHours = 12", File.ReadAllText(Path.Combine(run.Dir, "worn.sfs")));   // the unreadable record is kept
        }

        [Fact]
        public void EngineerOnEvaRepairsWithKitAndCupPausesAnotherResumesAndCancelFreesTheService()
        {
            // Jebediah goes out and tries a start, then boards. Bill starts the scrubber, works 10
            // s and pauses. Dan resumes it for 25 s, then starts, cancels and restarts the climate
            // unit.
            var run = KoffeeHostRun.Run(Repairs + "eva Jebediah_Kerman\nevent KoffeeAirScrubber ModuleKomfortService StartMaintenance\nprint vessels\n" +
                "board Jebediah_Kerman KoffeeCabin\neva Bill_Kerman\nevent KoffeeAirScrubber ModuleKomfortService StartMaintenance\nrun 10\nscreen\n" +
                "event KoffeeAirScrubber ModuleKomfortService PauseMaintenance\nrun 5\nprint vessel Komfort Station\n" +
                "board Bill_Kerman KoffeeExperimentManager\neva Dan_Kerman\nevent KoffeeAirScrubber ModuleKomfortService StartMaintenance\nrun 25\n" +
                "event KoffeeClimateUnit ModuleKomfortService StartMaintenance\nrun 3\nevent KoffeeClimateUnit ModuleKomfortService CancelMaintenance\n" +
                "event KoffeeClimateUnit ModuleKomfortService StartMaintenance\nrun 1\nprint vessels\nprint vessel Komfort Station\n");
            run.AssertClean();
            // There are two station prints: one after the pause and one at the end.
            var vessels = run.Each("print vessel Komfort Station");
            // Output of the three scrubber starts, in order: Jebediah's, Bill's and Dan's.
            var starts = run.Each("event KoffeeAirScrubber ModuleKomfortService StartMaintenance");
            Assert.DoesNotContain("Consumed", starts[0]);   // a pilot cannot repair
            Assert.Contains("[log] [Koffee] Consumed 1 whole cup(s) for Bill Kerman", starts[1]);
            Assert.Contains("[log] [Koffee] Consumed 1 whole cup(s) for Dan Kerman", starts[2]);   // resuming takes a cup, not a kit
            var panel = run.After("screen");
            // 10 s of work show as 33 %, so the repair takes 30 s in all, and Dan's 25 s cover the
            // remaining 20.
            Assert.Contains("Maintenance in progress\nKoffee Air Scrubber\n[white]\n[white]\n33 %", panel);
            Assert.Contains("Repair paused — Bill Kerman — 33.3 %", PartOf(vessels[0], "KoffeeAirScrubber"));
            // Bill's grant: 1278 h × (1 + (Maintenance 10 × 0.05 + 0.05 for his cup) × Komfort 0.392), the Komfort of 7 seats for the 4
            // aboard (0.5 × 7/12) and the home link (0.1) with no service powered yet.
            Assert.Contains("1553.3 / 1553.3 h; Maintenance: Operational", PartOf(vessels[1], "KoffeeAirScrubber"));
            // Dan's kit went on the climate unit; after the cancel the unit runs again and a new start needs a kit.
            Assert.Contains("[ToggleService: Turn Off]", PartOf(vessels[1], "KoffeeClimateUnit"));
            Assert.Contains("[dialog] EVA Maintenance: An EVA repair kit is needed for maintenance.", run.Output);
        }

        [Fact]
        public void DepartTakesTheBestEngineerOutWithUpToFourKitsOrNobodyWithoutKits()
        {
            // Clicking EVA for Repairs on the Crew tab sends an engineer out and takes the kits
            // with him.
            var run = KoffeeHostRun.Run(Repairs + App + "click Crew\nclick EVA for Repairs\nprint vessels\nsave $TMP/out.sfs\n");
            run.AssertClean();
            Assert.Contains("Bill Kerman: EVA ORBITING at Kerbin, loaded, crew Bill Kerman", run.After("print vessels"));
            string save = File.ReadAllText(Path.Combine(run.Dir, "out.sfs"));
            // Cuts the save at the first EVA vessel, so the inventory check reads his part.
            string eva = save.Substring(save.IndexOf("type = EVA", StringComparison.Ordinal));
            Assert.Matches(@"partName = evaRepairKit\s+slotIndex = 0\s+quantity = 4", eva);   // his own kit and the cabin's three
            string cabin = save.Substring(save.IndexOf("persistentId = 500002", StringComparison.Ordinal));
            // Only the cabin's own text up to its next PART node is searched, so a kit anywhere
            // else cannot mask one left behind.
            Assert.DoesNotContain("evaRepairKit", cabin.Substring(0, cabin.IndexOf("\n\t\t\tPART\n", StringComparison.Ordinal)));

            // The station save has no kits, so a dialog is shown and nobody leaves.
            var none = KoffeeHostRun.Run(Station + App + "click Crew\nclick EVA for Repairs\nprint vessels\n");
            none.AssertClean();
            Assert.Contains("[dialog] EVA Maintenance: An EVA repair kit is needed for maintenance.", none.Output);
            Assert.DoesNotContain("EVA", none.After("print vessels"));
        }

        [Fact]
        public void EmergencySwitchRunsTheGeneratorSuspendsServicesAndRestoresThemUnloaded()
        {
            // Emergency support goes on and the climate unit is toggled. Then the focus moves
            // away, so the station is unloaded when Deadly mode is switched off and the game is
            // saved.
            var run = KoffeeHostRun.Run(Station + EmergencyOn + "event KoffeeClimateUnit ModuleKomfortService ToggleService\nrun 5\nscreen\n" +
                "print vessel\nprint part KoffeeEmergencySupport\nfocus Komfort Outpost\nsettings open\n" +
                "settings set DeadlyGameParameters.DeadlyEnabled False\nsettings accept\nsave $TMP/after.sfs\n");
            run.AssertClean();
            var screen = run.After("screen");
            Assert.Contains("Komfort: 10 %", screen);
            // Toggling the climate unit by hand during the emergency does not bring it back on.
            Assert.Contains("Climate — 0 of 1 on", screen);   // not back on by hand
            var vessel = run.After("print vessel");
            Assert.Contains("ModuleGenerator: Status: Active", PartOf(vessel, "KoffeeEmergencySupport"));
            // Hygiene shows Turn On, so the emergency suspended it.
            Assert.Contains("[ToggleService: Turn On]", PartOf(vessel, "KoffeeHygieneUnit"));
            Assert.Contains("lamp Indicator_Green: lit", run.After("print part KoffeeEmergencySupport"));
            // Switched off while the station was unloaded: its services come back in its saved state, the generator stops.
            string save = File.ReadAllText(Path.Combine(run.Dir, "after.sfs"));
            int start = save.IndexOf("pid = 7a0d2c1a8e4b4c2e9a1b3c4d5e6f7081", StringComparison.Ordinal);
            // Cuts the save text from the station's pid up to the pid that follows it, so only the
            // station's modules are counted.
            string station = save.Substring(start, save.IndexOf("pid = 7b1e3d2b9f5c4d3fa0b1c2d3e4f50617", StringComparison.Ordinal) - start);
            Assert.Equal(7, Regex.Matches(station, @"serviceEnabled = True|managerEnabled = True").Count);   // 4 services, the manager, 2 stores
            // The restore flag is cleared once the services are back.
            Assert.DoesNotContain("energySupportRestore = True", station);
            Assert.Contains("generatorIsActive = False", station);
        }

        [Fact]
        public void EmergencyReactorShowsFuelWasteAndYearsAndRunsOnlyInAnEmergency()
        {
            // Prints the reactor before the emergency, after 10 s of it, and 2 s after Turn Off.
            // SystemHeat is passed as Run's second argument.
            var run = KoffeeHostRun.Run(Heat + "print vessel\nprint part KoffeeEmergencyReactor#2\n" + EmergencyOn + "run 10\nprint vessel\n" +
                "click Turn Off\nrun 2\nprint vessel\n", "SystemHeat");
            run.AssertClean();
            var vessels = run.Each("print vessel");
            var reactor = PartOf(vessels[0], "KoffeeEmergencyReactor");
            Assert.Contains("Reactor Fuel: 10.000 / 10.000; Reactor Life: 2.2 years; Reactor Waste: 0.000 / 10.000", reactor);
            Assert.Contains("Reactor: False", reactor);
            // The reactor's own EnableReactor controls are hidden, so only the emergency switch
            // drives it.
            Assert.DoesNotContain("[EnableReactor", reactor);   // its own controls are hidden
            Assert.Contains("lamp Indicator_Red: lit", run.After("print part KoffeeEmergencyReactor#2"));   // no fuel left
            reactor = PartOf(vessels[1], "KoffeeEmergencyReactor");
            // During the emergency it runs at full throttle.
            Assert.Contains("Reactor: True; Reactor throttle: 100; Generation: 0.5; Waste heat: 2", reactor);
            Assert.Contains("ModuleSystemHeat: Loop: 1; Loop temperature: 290.0", reactor);
            Assert.Contains("Heat flux: 2", reactor);
            Assert.Contains("Loop: 2; Loop temperature: 290.0", PartOf(vessels[1], "KoffeeEmergencySupport"));
            Assert.Contains("Heat flux: 0.25", PartOf(vessels[1], "KoffeeEmergencySupport"));   // the stock unit's heat, in its loop
            // After Turn Off the reactor is idle again, with no generation and no waste heat.
            Assert.Contains("Reactor: False; Reactor throttle: 100; Generation: 0; Waste heat: 0", PartOf(vessels[2], "KoffeeEmergencyReactor"));
        }

        [Fact]
        public void ClimateHeatGoesIntoTheLoopAndAnOverheatedLoopDestroysThePart()
        {
            // The first toggle switches the climate unit off for the first print. The second turns
            // it on, and 20 more seconds make the loop overheat.
            var run = KoffeeHostRun.Run(Heat + "event KoffeeClimateUnit ModuleKomfortService ToggleService\nrun 20\nprint vessel\n" +
                "event KoffeeClimateUnit ModuleKomfortService ToggleService\nrun 2\nprint vessel\nrun 20\nprint vessels\nprint vessel\n", "SystemHeat");
            run.AssertClean();
            var vessels = run.Each("print vessel");
            Assert.Contains("ModuleSystemHeat: Loop: 0; Loop temperature: 1199.6; Heat flux: 0", PartOf(vessels[0], "KoffeeClimateUnit"));   // off: no heat
            Assert.Contains("Heat flux: 1", PartOf(vessels[1], "KoffeeClimateUnit"));   // 2 crew at 0.5 kW
            Assert.Contains("[log] [Koffee][ClimateHeat] backend=SystemHeat event=overheat part=500202", run.After("run 20"));
            // The destroyed part has no block left in the print.
            Assert.Equal("", PartOf(vessels[2], "KoffeeClimateUnit"));
            // The crew stay aboard when the part is lost.
            Assert.Contains("Heat Station: Station ORBITING at Kerbin, loaded, crew Jebediah Kerman, Bill Kerman", run.After("print vessels"));
        }

        // ---- the rules the jobs rest on ----

        [Fact]
        public void ScoreWeighsSeatsHalfAndEachServiceAndTheHomeLinkATenth()
        {
            // The third option argument is the lab-seats switch.
            var on = new KomfortOptions(true, 3, true);
            // No crew gives null, not a score.
            Assert.Null(KomfortMath.Calculate(0, 4, 0, on, 4, 4, 4, true, 4));
            // With the first option off, the score is 1 whatever the seats.
            Assert.Equal(1d, KomfortMath.Calculate(5, 0, 0, new KomfortOptions(false, 3, true), 0, 0, 0, false));
            // 5 crew at 3 seats each need 15 seats, and 7 give 0.233. Four services for all 4 they
            // serve add 0.08 each, and the home link adds 0.1.
            Assert.Equal(0.5 * 7 / 15 + 4 * 0.08 + 0.1, KomfortMath.Calculate(5, 7, 0, on, 4, 4, 4, true, 4).Value, 9);
            // Lab seats count only with the labs option; services over the crew count once; bad values count nothing.
            Assert.Equal(0.5, KomfortMath.Calculate(2, 0, 6, on, 0, 0, 0, false).Value, 9);
            Assert.Equal(0, KomfortMath.Calculate(2, 0, 6, new KomfortOptions(true, 3, false), 0, 0, 0, false).Value, 9);
            // 40 counts once as 0.1, NaN and -3 count nothing, and the home link adds 0.1, for 0.2
            // in all.
            Assert.Equal(0.2, KomfortMath.Calculate(2, 0, 0, on, 40, double.NaN, -3, true).Value, 9);
            // Seats for 9 cap at 0.5, four services give 0.4 and the home link 0.1, so the total
            // is 1.
            Assert.Equal(1, KomfortMath.Calculate(1, 9, 0, on, 1, 1, 1, true, 1).Value, 9);
            // The factor others use stays within 0.25 and 1; no crew counts as 1; seats outside 1..6 fall back to 3.
            Assert.Equal(1, KomfortMath.Factor(null));
            // Factor clamps to the range 0.25 to 1.
            Assert.Equal(0.25, KomfortMath.Factor(0.1));
            Assert.Equal(1, KomfortMath.Factor(1.5));
            Assert.Equal(3, new KomfortOptions(true, 0, true).Seats);
            Assert.Equal(3, new KomfortOptions(true, 7, true).Seats);
            Assert.Equal(6, new KomfortOptions(true, 6, true).Seats);
        }

        [Fact]
        public void RateIntegralClampsTheLineAndLimitKeepsWithinBudget()
        {
            Assert.Equal(2.125, KomfortRate.Integral(0, 1, 4), 9);          // 0.25 up to a quarter of the span, then the line
            Assert.Equal(5, KomfortRate.Integral(0.5, 0.5, 10), 9);
            Assert.Equal(4, KomfortRate.Integral(2, 3, 4), 9);              // clamped at the upper rate
            Assert.Equal(6, KomfortRate.Integral(0, 1, 6, 1, 1), 9);        // no band: the upper rate
            Func<double, double, double> flat = (a, b) => b - a;
            // The budget of 20 covers the flat span of 10, so the end of the span comes back.
            Assert.Equal(10, KomfortRate.Limit(0, 10, 20, flat));
            // With the flag set, the end is where the integral reaches the budget of 4, within
            // 1e-9 from below.
            double end = KomfortRate.Limit(0, 10, 4, flat, true);
            Assert.InRange(end, 4 - 1e-9, 4);
        }

        /// <summary>
        /// Saves a valid record, then applies the edits. A null value removes the key, a leading
        /// "+" adds a second value, and anything else sets the value.
        /// </summary>
        static ConfigNode Record(params (string Key, string Value)[] changes)
        {
            // The base record has 5 of 50 hours left, with Bill as both engineer and grant
            // engineer.
            var state = new KomfortMaintenanceState { RemainingHours = 5, GrantedHours = 50, Engineer = "Bill Kerman", GrantEngineer = "Bill Kerman", GrantBonus = 0.2, GrantKomfort = 0.5 };
            var node = state.Save();
            foreach (var (key, value) in changes)
                if (value == null) node.RemoveValue(key); else if (key.StartsWith("+")) node.AddValue(key.Substring(1), value); else node.SetValue(key, value);
            return node;
        }

        [Fact]
        public void MaintenanceRecordsReadBackOrAreRefusedWhole()
        {
            Assert.True(KomfortMaintenanceState.TryRead(Record(), out var read));
            Assert.Equal(5, read.RemainingHours);
            Assert.Equal("Bill Kerman", read.GrantEngineer);
            Assert.True(read.LowAutonomy);                                   // 5 of 50 is the 10 % mark
            Assert.True(KomfortMaintenanceState.TryRead(Record(("inProgress", "True"), ("kitsPaid", "True")), out read));
            // All three repair keys may be absent together.
            Assert.True(KomfortMaintenanceState.TryRead(Record(("repairSeconds", null), ("repairStartHours", null), ("repairTargetHours", null)), out _));
            Assert.False(KomfortMaintenanceState.TryRead(Record(("remainingHours", "51")), out _));        // more left than granted
            Assert.False(KomfortMaintenanceState.TryRead(Record(("grantedHours", "0"), ("remainingHours", "0")), out _));
            Assert.False(KomfortMaintenanceState.TryRead(Record(("inProgress", "True")), out _));          // a repair nobody paid for
            Assert.False(KomfortMaintenanceState.TryRead(Record(("inProgress", "True"), ("kitsPaid", "True"), ("engineer", "")), out _));
            Assert.False(KomfortMaintenanceState.TryRead(Record(("+remainingHours", "4")), out _));        // twice
            Assert.False(KomfortMaintenanceState.TryRead(Record(("progressSeconds", "-1")), out _));
            Assert.False(KomfortMaintenanceState.TryRead(Record(("remainingHours", "NaN")), out _));
            Assert.False(KomfortMaintenanceState.TryRead(Record(("version", "2")), out _));
            // A repair target of 60 hours is above the 50 granted.
            Assert.False(KomfortMaintenanceState.TryRead(Record(("repairSeconds", "30"), ("repairStartHours", "5"), ("repairTargetHours", "60")), out _));
            Assert.False(KomfortMaintenanceState.TryRead(Record(("grantBonus", "1.5")), out _));
            Assert.False(KomfortMaintenanceState.TryRead(Record(("lowAutonomyWarned", "maybe")), out _));
            // 5.1 of 50 is just over the 10 % mark, so it is not low.
            Assert.False(new KomfortMaintenanceState { RemainingHours = 5.1, GrantedHours = 50 }.LowAutonomy);
        }

        [Fact]
        public void LowAutonomyWarningOfAnUnloadedVesselComesOnceAtTheSpaceCentre()
        {
            // Nothing is focused, so the repair vessel stays unloaded through both warps.
            var run = KoffeeHostRun.Run("load " + Data + "repair.sfs\nrun 250 3\nrun 200 3\nsave $TMP/ksc.sfs\n");
            run.AssertClean();
            // Over both warps, the warning shows once.
            Assert.Single(Regex.Matches(run.Output, Regex.Escape("[dialog] Service Autonomy Low")));
            Assert.Contains("[message] Time warp 1x", run.After("run 250 3"));
            // The save keeps the remaining hours, just under 1, together with the warned flag.
            Assert.Matches(@"remainingHours = 0\.9[^}]*lowAutonomyWarned = True", File.ReadAllText(Path.Combine(run.Dir, "ksc.sfs")));
        }
    }
}
