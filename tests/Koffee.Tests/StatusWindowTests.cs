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
            var run = KoffeeHostRun.Run(Station + App + "screen\nclick Crystal Growth — #Koffee_Station_Pause_NoScientistAssigned\nscreen\n" +
                "event KoffeeExperimentManager ModuleKoffeeExperimentManager AssignEngineer\nevent KoffeeLab ModuleScienceConverter StartResourceConverter\n" +
                "event KoffeeCrystalGrowth ModuleKoffeeExperiment AssignScientist\nevent KoffeeCrystalGrowth ModuleKoffeeExperiment StartExperiment\nrun 60\n" +
                "click #Koffee_Flight_Summary\nclick ▶ #Koffee_Flight_Forecast\nclick ▶ #Koffee_Flight_Personnel\nclick ▶ #Koffee_Komfort_VesselServices\n" +
                "click #Koffee_Komfort_ServiceOff#2\nscreen\nprint vessel\nclick #Koffee_Reports_Title\nscreen\nclick #Koffee_Reports_Work\n" +
                "click #Koffee_Crew_Tab\nscreen\nclick #Koffee_EvaMaintenance_Depart\nprint vessels\n");
            run.AssertClean();
            var screens = run.Each("screen");
            // Summary: 130 cups aboard, the container set up but not started, one attention line for it.
            Assert.Contains("Status Station — #Koffee_Flight_SurvivalReserve(", screens[0]);
            Assert.Contains("#Koffee_UI_Aboard(130)\n  #Koffee_Flight_Counts(0, 0, 0)\n  #Koffee_Flight_OtherCounts(1, 0)", screens[0]);
            // The attention line jumps to the experiment, opened.
            Assert.Contains("[x] #Koffee_Flight_Experiments", screens[1]);
            Assert.Contains("[▼ Crystal Growth — #Koffee_Flight_State_Ready]", screens[1]);
            Assert.Contains("#Koffee_Station_ValidSituations(#Koffee_Environment_Situation_InSpaceLow", screens[1]);
            // Running: counts, the supply forecast from the kaffeinated scientist and engineer, crew coffee time, labs and slots.
            Assert.Contains("#Koffee_Flight_Counts(1, 0, 0)", screens[2]);
            Assert.Contains("#Koffee_Research_TotalSupply(", screens[2]);
            Assert.Contains("#Koffee_Research_EngineerSupply(Bill Kerman, ", screens[2]);
            Assert.Contains("Bill Kerman — Engineer — #Koffee_UI_Kaffeinated — #Koffee_Lab_Time_Both(2, 59)", screens[2]);
            Assert.Contains("Jebediah Kerman — Pilot — #Koffee_UI_NotKaffeinated", screens[2]);
            Assert.Contains("#Koffee_Flight_ManagerEngineer(Bill Kerman)", screens[2]);
            Assert.Contains("Koffee Station Laboratory — #Koffee_Station_Slots(2)", screens[2]);
            // The second "off" is the air service's: air goes off, climate stays on.
            Assert.Contains("#Koffee_Komfort_ServiceClimate — #Koffee_Komfort_EnabledCount(1, 1)", screens[2]);
            Assert.Contains("#Koffee_Komfort_ServiceAir — #Koffee_Komfort_EnabledCount(0, 1)", screens[2]);
            Assert.Contains("[ ] ▶ #Koffee_Health_Service", screens[2]);
            Assert.Matches(@"KoffeeAirScrubber \[\d+\] crew: ; \n    ModuleKomfortService: .*\[ToggleService: #Koffee_Komfort_ServiceOn\]", run.After("print vessel"));
            // Reports: the station's two stores.
            Assert.Contains("Manager 1 · Status Station", screens[3]);
            Assert.Contains("Manager Lite 1 · Status Station", screens[3]);
            // Crew: only the best engineer can depart, and leaves with the cabin's kits.
            Assert.Contains("[ ] Bill Kerman\n  #Koffee_Crew_ProfessionLevel(Engineer, 2)\n  [KoffeeStatus]\n  [#Koffee_EvaMaintenance_Depart]", screens[4]);
            Assert.Single(Regex.Matches(screens[4], "Depart"));
            Assert.Contains("Bill Kerman: EVA ORBITING at Kerbin, loaded, crew Bill Kerman", run.After("print vessels"));
        }

        [Fact]
        public void RosterGroupsTheCrewAndGoToVesselSavesAndFliesOrSaysWhyNot()
        {
            var run = KoffeeHostRun.Run(Status + App + "click ▶ Status Station (4)\nclick ▶ Bob Kerman\nclick ▶ #Koffee_Crew_Group_Unknown (1)\n" +
                "click ▶ #Koffee_Crew_Group_Other (1)\nscreen\nclick #Koffee_Crew_GoToVessel\nframes 1\nscreen\n" +
                "click #Koffee_Crew_GoToVessel#2\nframes 1\nprint scene\nprint vessel\n");
            run.AssertClean();
            var screens = run.Each("screen");
            // Available, the ships by name with their comfort, then a kerbal assigned to no ship and a missing one.
            Assert.Contains("[▶ #Koffee_Crew_Group_Available (3)]\n  #Koffee_Crew_NotApplicable\n" +
                "  [▶ Salvage Hulk (1)]  [#Koffee_Crew_GoToVessel]\n  #Koffee_Crew_Komfort(16.7 %)  [komfort_bar 16.7 %]\n" +
                "  [▶ Status Lander (1)]  [#Koffee_Crew_GoToVessel]\n  #Koffee_Crew_Komfort(16.7 %)  [komfort_bar 16.7 %]\n" +
                "  [▼ Status Station (4)]  [#Koffee_Crew_GoToVessel]\n  #Koffee_Crew_Komfort(50.8 %)  [komfort_bar 50.8 %]\n  [▶ Ada Kerman]", screens[0]);
            // Kaffeinated Bob shows the coffee icon; Sam and Gus below show none.
            Assert.Contains("[▼ Bob Kerman]\n  #Koffee_Crew_ProfessionLevel(Scientist, 2)\n  [KoffeeStatus]\n  #Koffee_Crew_Row(Bob Kerman, Scientist, 2)\n" +
                "  #Koffee_Crew_OtherState(Assigned)\n  #Koffee_Research_Specialties(", screens[0]);
            Assert.Contains("#Koffee_Research_Category_Physics: ", screens[0]);
            Assert.Contains("[▼ #Koffee_Crew_Group_Unknown (1)]\n  [▶ Sam Kerman]\n  #Koffee_Crew_ProfessionLevel(Pilot, 1)\n  #Koffee_Crew_OtherState(Assigned)\n" +
                "  [▼ #Koffee_Crew_Group_Other (1)]\n  [▶ Gus Kerman]\n  #Koffee_Crew_ProfessionLevel(Engineer, 0)\n  #Koffee_Crew_OtherState(Missing)", screens[0]);
            // The hulk is not the player's own: refused with the reason, the buttons answer again.
            Assert.Contains("#Koffee_Crew_KomfortHelp\n  #Koffee_Crew_FlightUnowned\n", screens[1]);
            Assert.DoesNotContain("(#Koffee_Crew_GoToVessel)", screens[1]);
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
            var run = KoffeeHostRun.Run(Status + "scene EDITOR\n" + App + "click #Koffee_Research_VesselTab\nscreen\n" +
                "build KoffeeCabin KoffeeClimateUnit KoffeeAirScrubber\nseat Dan_Kerman KoffeeCabin\nseat Lisa_Kerman KoffeeCabin\nframes 1\nscreen\n" +
                "build longAntenna\nscreen\nclick #Koffee_EditorCrew_Tab\nscreen\nclick Lisa Kerman — Scientist — #Koffee_EditorCrew_Assigned\nscreen\n");
            run.AssertClean();
            var screens = run.Each("screen");
            Assert.Contains("#Koffee_EditorKomfort_NoShip", screens[0]);
            // Two seated of three seats, climate and air; no antenna under CommNet, then one.
            Assert.Matches(@"#Koffee_EditorKomfort_Value\([0-9.]+ %\)\n  #Koffee_EditorKomfort_Crew\(2\)\n  #Koffee_EditorKomfort_AssumptionNoAntenna", screens[1]);
            Assert.Contains("#Koffee_EditorKomfort_Crew(2)\n  #Koffee_EditorKomfort_AssumptionHome", screens[2]);
            // The crew tab: engineers and scientists free or seated here (not Bill on the station, not Kim on the hulk).
            Assert.Contains("[x] Dan Kerman — Engineer — #Koffee_EditorCrew_Assigned\n  [ ] Lisa Kerman — Scientist — #Koffee_EditorCrew_Assigned\n" +
                "  #Koffee_EditorCrew_Level(Dan Kerman, Engineer, 1)\n  #Koffee_EditorCrew_Assigned\n  #Koffee_Engineering_Score(", screens[3]);
            Assert.Contains("#Koffee_EditorCrew_PotentialHelp", screens[3]);
            Assert.DoesNotContain("Bill Kerman", screens[3]);
            Assert.DoesNotContain("Kim Kerman", screens[3]);
            Assert.Contains("#Koffee_EditorCrew_Level(Lisa Kerman, Scientist, 1)\n  #Koffee_EditorCrew_Assigned\n  #Koffee_Research_Specialties(", screens[4]);
            Assert.Contains("#Koffee_Research_Category_Astronomy: ", screens[4]);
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
            const string go = "click #Koffee_Crew_GoToVessel\nframes 1\nprint scene\nscreen\n";
            // A probe of a part no longer installed blocks every flight, not only its own.
            var fleet = KoffeeHostRun.Run("load " + Data + "fleet.sfs\n" + App + go);
            fleet.AssertClean();
            Assert.Contains("scene: SPACECENTER", fleet.After("print scene"));
            Assert.Contains("#Koffee_Crew_FlightInvalidFleet\n", fleet.After("screen"));
            // A file where the saves folder should be: the save fails, nothing starts, the button answers again.
            var unsaved = KoffeeHostRun.Run(Status + "save $TMP/saves\n" + App + "click #Koffee_Crew_GoToVessel#3\nframes 1\nprint scene\nscreen\n");
            Assert.DoesNotContain("[fail]", unsaved.Output);
            Assert.Contains("[error] [Koffee] Roster flight transition failed", unsaved.Output);
            Assert.Contains("scene: SPACECENTER", unsaved.After("print scene"));
            Assert.Contains("#Koffee_Crew_FlightFailed\n", unsaved.After("screen"));
            Assert.Contains("[▶ Status Station (4)]  [#Koffee_Crew_GoToVessel]", unsaved.After("screen"));
        }

        [Fact]
        public void EmergencySupportSwitchesOnlyWhileDeadlyModeIsOn()
        {
            const string open = "click ▶ #Koffee_Komfort_VesselServices\nclick ▶ #Koffee_Health_Service\n";
            var run = KoffeeHostRun.Run(Station + App + open + "screen\n" + DeadlyOn + "screen\nclick #Koffee_Komfort_ServiceOn#5\nrun 1\nscreen\nprint vessel\n");
            run.AssertClean();
            var screens = run.Each("screen");
            Assert.Contains("#Koffee_Health_SupportHelp\n  [(#Koffee_Komfort_ServiceOn)]", screens[0]);
            Assert.Contains("#Koffee_Health_SupportHelp\n  [#Koffee_Komfort_ServiceOn]", screens[1]);
            Assert.Contains("#Koffee_Health_SupportHelp\n  [#Koffee_Komfort_ServiceOff]", screens[2]);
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
