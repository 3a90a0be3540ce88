using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TalbeRel.Koffee;
using Xunit;

namespace Koffee.Tests
{
    /// <summary>The status window from the toolbar: in flight, at the space centre and in the editor; its input lock.</summary>
    public class StatusWindowTests
    {
        const string Data = "tests/Koffee.Tests/Data/Status/";
        const string Status = "load " + Data + "status.sfs\n";
        const string App = "click TalbeRel/Koffee/Icons/KoffeeApp\n";
        const string Station = Status + "focus Status Station\n";
        const string DeadlyOn = "settings open\nsettings set DeadlyGameParameters.DeadlyEnabled True\nsettings accept\n";


        // ---- the jobs, run from the start ----

        [Fact]
        public void FlightWindowSummarisesTheStationJumpsToAttentionSwitchesServicesAndDeparts()
        {
            var run = KoffeeHostRun.Run(Station + App + "screen\nclick Crystal Growth — No scientist assigned\nscreen\n" +
                "event KoffeeExperimentManager ModuleKoffeeExperimentManager AssignEngineer\nevent KoffeeLab ModuleScienceConverter StartResourceConverter\n" +
                "event KoffeeCrystalGrowth ModuleKoffeeExperiment AssignScientist\nevent KoffeeCrystalGrowth ModuleKoffeeExperiment StartExperiment\nrun 60\n" +
                "click Summary\nclick ▶ Koffee Forecast\nclick ▶ Personnel\nclick ▶ Vessel Services\n" +
                "click Turn Off#2\nscreen\nprint vessel\nclick Reports\nscreen\nclick Work\n" +
                "click Crew\nscreen\nclick EVA for Repairs\nprint vessels\n");
            run.AssertClean();
            var screens = run.Each("screen");
            // Summary: 130 cups aboard, the container set up but not started, one attention line for it.
            Assert.Contains("Status Station — Survival reserve: ", screens[0]);
            Assert.Contains("Koffee aboard: 130\n  Experiments: 0 running, 0 stopped, 0 completed\n  1 ready to start, 0 in an unknown state", screens[0]);
            // The attention line jumps to the experiment, opened.
            Assert.Contains("[x] Experiments  [ ] Crew\n  [▼ Crystal Growth — Ready to start]", screens[1]);
            Assert.Contains("Valid situations: In space low", screens[1]);
            // Running: counts, coffee time, labs, slots; the forecast: Ada (materials chemistry 1, level 0) makes 6 RP/h × Komfort
            // 0.508, so the 24 RP last to UT 29300, past her boost to 11800: cups at 11800 and 22600.
            Assert.Contains("Experiments: 1 running, 0 stopped, 0 completed", screens[2]);
            Assert.Contains("Koffee needed to finish: 2\n  Ada Kerman: 2 Koffee needed (boost left: 02:59:00)\n  Engineer Bill Kerman: 0 Koffee", screens[2]);
            Assert.Contains("Bill Kerman — Engineer — Kaffeinated — 2 h 59 min", screens[2]);
            Assert.Contains("Jebediah Kerman — Pilot — Not Kaffeinated\n  Managing engineer: Bill Kerman\n  Laboratories\n  Koffee Station Laboratory — Slots: 2", screens[2]);
            // The second "off" is the air service's: air goes off, climate stays on.
            Assert.Contains("Climate — 1 of 1 on\n  [(Turn On)]  [Turn Off]\n  Air — 0 of 1 on", screens[2]);
            Assert.Contains("[ ] ▶ Emergency Support", screens[2]);
            Assert.Matches(@"KoffeeAirScrubber \[\d+\] crew: ; \n    ModuleKomfortService: .*\[ToggleService: Turn On\]", run.After("print vessel"));
            // Reports: the station's two stores.
            Assert.Contains("Manager 1 · Status Station", screens[3]);
            Assert.Contains("Manager Lite 1 · Status Station", screens[3]);
            // Crew: only the best engineer can depart, and leaves with the cabin's kits.
            Assert.Contains("[ ] Bill Kerman\n  Engineer, level 2\n  [KoffeeStatus]\n  [EVA for Repairs]", screens[4]);
            Assert.Single(Regex.Matches(screens[4], "EVA for Repairs"));
            Assert.Contains("Bill Kerman: EVA ORBITING at Kerbin, loaded, crew Bill Kerman", run.After("print vessels"));
        }

        [Fact]
        public void RosterGroupsTheCrewAndGoToVesselSavesAndFliesOrSaysWhyNot()
        {
            var run = KoffeeHostRun.Run(Status + App + "click ▶ Status Station (4)\nclick ▶ Bob Kerman\nclick ▶ Unclear assignment (1)\n" +
                "click ▶ Other status (1)\nscreen\n" + DeadlyOn + "run 60000 7\nrun 1\nscreen\nrun 20000 7\nrun 1\nclick ▶ Status Lander — Air shortage (1)\n" +
                "click ▶ Valentina Kerman\nscreen\n" + DeadlyOn.Replace("True", "False") + "click Go to Vessel\nframes 1\nscreen\n" +
                "click Go to Vessel#2\nframes 1\nprint scene\nprint vessel\n");
            run.AssertClean();
            var screens = run.Each("screen");
            // Available, the ships by name with their comfort, then a kerbal assigned to no ship and a missing one.
            Assert.Contains("[▶ Available (3)]\n  Not applicable\n" +
                "  [▶ Salvage Hulk (1)]  [Go to Vessel]\n  Komfort: 16.7 %  [komfort_bar 16.7 %]\n" +
                "  [▶ Status Lander (1)]  [Go to Vessel]\n  Komfort: 16.7 %  [komfort_bar 16.7 %]\n" +
                "  [▼ Status Station (4)]  [Go to Vessel]\n  Komfort: 50.8 %  [komfort_bar 50.8 %]\n  [▶ Ada Kerman]", screens[0]);
            // Kaffeinated Bob shows the coffee icon; Sam and Gus below show none.
            Assert.Matches(@"\[▼ Bob Kerman\]\n  Scientist, level 2\n  \[KoffeeStatus\]\n  Bob Kerman — Scientist, level 2\n" +
                @"  Assigned\n  [\w ]+ \(primary\), [\w ]+ \(secondary\)", screens[0]);
            Assert.Contains("Physics: ", screens[0]);
            Assert.Contains("[▼ Unclear assignment (1)]\n  [▶ Sam Kerman]\n  Pilot, level 1\n  Assigned\n" +
                "  [▼ Other status (1)]\n  [▶ Gus Kerman]\n  Engineer, level 0\n  Missing", screens[0]);
            // Deadly mode on: the warp stops at the shortage notice, UT 53000; 12800 of the lander's 64800 s of air are left.
            Assert.Contains("[▶ Status Lander — Air shortage (1)]  [Go to Vessel]\n  Komfort: 16.7 %  [komfort_bar 16.7 %]\n  Air quality  [air_quality 19.8 %]", screens[1]);
            Assert.Contains("Health: stable", screens[1]);
            // UT 73000, out of air since 65800: 7200 of 21600 health points lost; 4 started days of salary since UT 0.
            Assert.Contains("[▼ Valentina Kerman]\n  Pilot, level 2\n  [deadly_progress 66.7 %]\n  Valentina Kerman — Pilot, level 2\n  Health: worsening\n" +
                "  Assigned\n  Salary owed: 40.00 funds at 10.00 per day (level 2)", screens[2]);
            // Mode off: no warning or air row. The hulk is not the player's own: refused with the reason, the buttons answer again.
            Assert.DoesNotMatch("Air (shortage|quality)", screens[3]);
            Assert.Contains("engineering.\n  This vessel is not yours to fly.\n", screens[3]);
            Assert.DoesNotContain("(Go to Vessel)", screens[3]);
            // The lander: the game is saved into the saves folder, then a flight starts focused on it.
            Assert.Contains("scene: FLIGHT", run.After("print scene"));
            Assert.StartsWith("Status Lander (LANDED at Mun", run.After("print vessel"));
            string saved = File.ReadAllText(Path.Combine(run.Dir, "saves", "default", "persistent.sfs"));
            Assert.Contains("name = Salvage Hulk", saved);
            Assert.Contains("name = Status Lander", saved);
        }

        [Fact]
        public void EditorPreviewsTheComfortAndCrewOfTheShipBeingBuilt()
        {
            var run = KoffeeHostRun.Run(Status + "scene EDITOR\n" + App + "click Vessel\nscreen\n" +
                "build KoffeeCabin KoffeeClimateUnit KoffeeAirScrubber\nseat Dan_Kerman KoffeeCabin\nseat Lisa_Kerman KoffeeCabin\nframes 1\nscreen\n" +
                "build longAntenna\nscreen\nclick Crew\nscreen\nclick Lisa Kerman — Scientist — Assigned to this craft\nscreen\n");
            run.AssertClean();
            var screens = run.Each("screen");
            Assert.Contains("No craft to evaluate.", screens[0]);
            // 0.5 × 2 seats / (3 a kerbal × 2 crew) + 0.1 each for climate and air (4 each); no antenna under CommNet, then one: +0.1.
            Assert.Contains("Komfort: 36.7 %\n  Crew: 2\n  No antenna for a home connection, so the home bonus is not counted.", screens[1]);
            Assert.Contains("Komfort: 46.7 %\n  Crew: 2\n  Assumes a home connection through the craft's antenna.", screens[2]);
            // The crew tab: engineers and scientists free or seated here (not Bill on the station, not Kim on the hulk).
            Assert.Matches(@"\[x\] Dan Kerman — Engineer — Assigned to this craft\n  \[ \] Lisa Kerman — Scientist — Assigned to this craft\n" +
                @"  Dan Kerman — Engineer, level 1\n  Assigned to this craft\n  \w+: \d+/10 \(", screens[3]);
            Assert.Contains("Potential at full Komfort:", screens[3]);
            Assert.DoesNotContain("Bill Kerman", screens[3]);
            Assert.DoesNotContain("Kim Kerman", screens[3]);
            Assert.Matches(@"Lisa Kerman — Scientist, level 1\n  Assigned to this craft\n  [\w ]+ \(primary\), ", screens[4]);
            Assert.Contains("Astronomy: ", screens[4]);
        }

        [Fact]
        public void InputLockFollowsThePointerOverTheWindowAndTheButtonGoesWithTheScene()
        {
            const string over = "pointer 1500 950\nprint locks\n";
            var run = KoffeeHostRun.Run(Status + App + over + "pointer 1500 100\nprint locks\n" + over + "click 1\nprint locks\n" +
                "scene EDITOR\n" + App + over + "scene FLIGHT\n" + App + over + "scene TRACKSTATION\nscreen\nprint locks\nscene SPACECENTER\nscreen\n");
            run.AssertClean();
            var locks = run.Each("print locks");
            Assert.Equal("lock TalbeRel.Koffee.StatusWindow: KEYBOARD, MAIN_MENU, KSC_UI", locks[0]);
            Assert.Equal("", locks[1]);     // the pointer left the window
            Assert.Equal("", locks[3]);     // the window was closed under the pointer
            Assert.Equal("lock TalbeRel.Koffee.StatusWindow: KEYBOARD, MAIN_MENU, EDITOR_UI", locks[4]);
            Assert.Equal("lock TalbeRel.Koffee.StatusWindow: KEYBOARD, MAIN_MENU", locks[5]);
            Assert.Equal("", locks[6]);
            var screens = run.Each("screen");
            Assert.Equal("", screens[0]);   // no button at the tracking station
            Assert.Equal("toolbar 1. [off] TalbeRel/Koffee/Icons/KoffeeApp", screens[1].Trim());
        }

        // ---- the rules and error paths they rest on ----

        [Fact]
        public void GoToVesselIsRefusedWhenTheFleetCannotLoadOrTheGameCannotBeSaved()
        {
            const string go = "click Go to Vessel\nframes 1\nprint scene\nscreen\n";
            // A probe of a part no longer installed blocks every flight, not only its own.
            var fleet = KoffeeHostRun.Run("load " + Data + "fleet.sfs\n" + App + go);
            fleet.AssertClean();
            Assert.Contains("scene: SPACECENTER", fleet.After("print scene"));
            Assert.Contains("A vessel in this save cannot be loaded, so no flight can be started.\n", fleet.After("screen"));
            // A file where the saves folder should be: the save fails, nothing starts, the button answers again.
            var unsaved = KoffeeHostRun.Run(Status + "save $TMP/saves\n" + App + "click Go to Vessel#3\nframes 1\nprint scene\nscreen\n");
            Assert.DoesNotContain("[fail]", unsaved.Output);
            Assert.Contains("[error] [Koffee] Roster flight transition failed", unsaved.Output);
            Assert.Contains("scene: SPACECENTER", unsaved.After("print scene"));
            Assert.Contains("The flight could not be started.\n", unsaved.After("screen"));
            Assert.Contains("[▶ Status Station (4)]  [Go to Vessel]", unsaved.After("screen"));
        }

        [Fact]
        public void EmergencySupportSwitchesOnlyWhileDeadlyModeIsOn()
        {
            const string open = "click ▶ Vessel Services\nclick ▶ Emergency Support\n";
            var run = KoffeeHostRun.Run(Station + App + open + "screen\n" + DeadlyOn + "screen\nclick Turn On#5\nrun 1\nscreen\nprint vessel\n");
            run.AssertClean();
            var screens = run.Each("screen");
            Assert.Contains("Komfort enabled.\n  [(Turn On)]", screens[0]);
            Assert.Contains("Komfort enabled.\n  [Turn On]", screens[1]);
            Assert.Contains("Komfort enabled.\n  [Turn Off]", screens[2]);
            Assert.Contains("KoffeeEmergencySupport [700011] crew: ; \n    ModuleGenerator: Status: Active", run.After("print vessel"));
        }

        [Fact]
        public void FlightViewResetsItsSelectionsOnlyForAnotherVessel()
        {
            var nav = new KoffeeFlightNavigation();
            Guid station = Guid.NewGuid(), lander = Guid.NewGuid();
            KoffeeStatusSnapshot Snapshot(Guid id, params string[] crew) =>
                new KoffeeStatusSnapshot(true, crew.Select(n => new KoffeeCrewStatus(n, "Scientist", 0)).ToArray(), 0, vesselId: id);
            Assert.True(nav.Reconcile(Snapshot(station, "Ada Kerman", "Bob Kerman")));
            Assert.Equal("Ada Kerman", nav.SelectedCrew);
            nav.SelectedCrew = "Bob Kerman";
            nav.PersonnelOpen = nav.AffinitiesOpen = true;
            nav.ResearchOpen = false;
            // The same vessel keeps the choices.
            Assert.False(nav.Reconcile(Snapshot(station, "Ada Kerman", "Bob Kerman")));
            Assert.Equal("Bob Kerman", nav.SelectedCrew);
            Assert.True(nav.PersonnelOpen && nav.AffinitiesOpen && !nav.ResearchOpen);
            // A selected kerbal who left gives way to the first listed, with the affinities fold closed.
            Assert.False(nav.Reconcile(Snapshot(station, "Ada Kerman")));
            Assert.Equal("Ada Kerman", nav.SelectedCrew);
            Assert.False(nav.AffinitiesOpen);
            Assert.True(nav.PersonnelOpen);
            // Another vessel: the defaults again.
            nav.SupplyOpen = true;
            Assert.True(nav.Reconcile(Snapshot(lander, "Valentina Kerman")));
            Assert.Equal("Valentina Kerman", nav.SelectedCrew);
            Assert.True(nav.ResearchOpen && nav.ConditionsOpen && !nav.PersonnelOpen && !nav.SupplyOpen);
        }
    }
}
