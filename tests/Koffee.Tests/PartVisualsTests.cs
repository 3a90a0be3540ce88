/*
 * Drives the game host with scripted commands and checks printed part state, log lines and screens
 * for part visuals, cabin lighting, configured textures, power-draw info, cues and texture
 * retention while imaging. Each job test passes a newline-separated script to KoffeeHostRun.Run,
 * sometimes with a mod to load. It then checks the exit code and slices of output cut at the
 * echoed commands, or taken through After and Each. The shared script constants load a save from
 * the Data folder and focus a vessel, so a test can append its own commands after them. The last
 * test calls TelescopeParallaxResources.ApiCompatible directly, using small local types shaped
 * like the texture mod's component.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TalbeRel.Koffee;
using UnityEngine;
using Xunit;

namespace Koffee.Tests
{
    /// <summary>Part visuals: docking ports and attach nodes shown with a model piece, cabin lights and window glow, model
    /// textures from the config, the declared power draw in the part info; the cue mod and the texture mod.</summary>
    public class PartVisualsTests
    {
        /// <summary>
        /// Folder of the saves used here; it is concatenated straight into "load" commands, so it
        /// must keep its trailing slash.
        /// </summary>
        const string Data = "tests/Koffee.Tests/Data/Visuals/";
        /// <summary>
        /// Common prefix for scripts: it loads visuals.sfs and focuses the station, and ends in a
        /// newline so further commands can be appended.
        /// </summary>
        const string Visuals = "load " + Data + "visuals.sfs\nfocus Port Station\n";


        // ---- the jobs, run as a player runs them ----

        [Fact]
        public void PortsAndTheirNodesFollowThePickedVariantInTheEditorAndAfterLaunch()
        {
            // The second placement under symmetry 2 creates the twin KoffeeExperimentPort#2. The
            // five print commands give parts[0] to parts[4] in order: the first port as built, the
            // twin after Covered, the first port after Bare, the twin after launch with Connectors
            // picked, and the twin on the station loaded from visuals.sfs.
            var run = KoffeeHostRun.Run("load " + Data + @"sky.sfs
scene EDITOR
build KoffeeExperimentManager
symmetry 2
build KoffeeExperimentPort
print part KoffeeExperimentPort
field KoffeeExperimentPort ModulePartVariants moduleVariantName Covered
print part KoffeeExperimentPort#2
field KoffeeExperimentPort#2 ModulePartVariants moduleVariantName Bare
print part KoffeeExperimentPort
field KoffeeExperimentPort ModulePartVariants moduleVariantName Connectors
launch
print part KoffeeExperimentPort#2
" + Visuals + "print part KoffeeExperimentPort#2\n");
            // A zero exit code means every command was accepted; a refused command ends a run with
            // 1, as the settings test in SalaryRecoveryTests shows.
            Assert.Equal(0, run.Code);
            // Splitting on the echoed "> print part " and skipping the text before the first echo
            // leaves one chunk per print command, in script order.
            var parts = run.Output.Split("\n> print part ").Skip(1).ToArray();
            // As built, the NodeCover piece is hidden, the port docks koffeeExperiment62 and both
            // nodes are stack nodes of radius 0.4.
            Assert.Contains("hidden NodeCover\n  docking port dockingNode: docks koffeeExperiment62\n  node top: Stack, radius 0.4\n  node bottom: Stack, radius 0.4", parts[0]);
            // Covered on one port covers its twin too: no connectors, no docking, both nodes hidden.
            Assert.Contains("hidden ExperimentConnectors\n  docking port dockingNode: docks nothing\n  node top: Dock, radius 0.0001\n  node bottom: Dock, radius 0.0001", parts[1]);
            // Bare: the cover is off, so the bottom node comes back while the port stays hidden.
            Assert.Contains("docks nothing\n  node top: Dock, radius 0.0001\n  node bottom: Stack, radius 0.4", parts[2]);
            // With Connectors picked before launch, the first port prints exactly as it did when
            // freshly built.
            Assert.Contains("hidden NodeCover\n  docking port dockingNode: docks koffeeExperiment62\n  node top: Stack, radius 0.4\n  node bottom: Stack, radius 0.4", parts[3]);
            // A saved Bare port whose config names a cover its model lacks: the bottom node stays hidden.
            Assert.Contains("[error] [Koffee] Missing attach-node disabling transform: Missing_Cover", run.Output);
            Assert.Contains("hidden NodeCover\n  docking port dockingNode: docks nothing\n  node top: Dock, radius 0.0001\n  node bottom: Dock, radius 0.0001", parts[4]);
        }

        [Fact]
        public void CabinWindowsConsoleAndEmittersFollowEachCabinsLightAndStayDarkWithoutPower()
        {
            // The script prints both cabins as saved, then switches the second cabin on with its
            // green channel at 0.5 and toggles the first through its action. It prints both again,
            // then switches on the cabin of the unpowered vessel and runs one second. parts[0] to
            // parts[4] follow that order.
            var run = KoffeeHostRun.Run(Visuals + @"print part KoffeeCabin
print part KoffeeCabin#2
event KoffeeCabin#2 ModuleKoffeeCabinLights LightsOn
field KoffeeCabin#2 ModuleKoffeeCabinLights lightG 0.5
action KoffeeCabin ModuleKoffeeCabinLights ToggleLightAction
print part KoffeeCabin
print part KoffeeCabin#2
focus Flat Cabin
event KoffeeCabin ModuleKoffeeCabinLights LightsOn
run 1
print part KoffeeCabin
");
            Assert.Equal(0, run.Code);
            var parts = run.Output.Split("\n> print part ").Skip(1).ToArray();
            // Saved on in blue: the window glows warm, the console takes the light's colour.
            Assert.Contains("lamp __KF01_Window_Glass_Op: lit 1.00,0.86,0.64\n  lamp __Console_Light_Diffuser: lit 0.50,1.00,2.50", parts[0]);
            // The emitter shines at 0.95 in the light's colour 0.20,0.40,1.00. The console above
            // is that colour times 2.5: 0.20 gives 0.50, 0.40 gives 1.00, and 1.00 gives 2.50.
            Assert.Contains("light KoffeeCabinEmitter: on 0.95 0.20,0.40,1.00", parts[0]);
            Assert.Contains("lamp __KF01_Window_Glass_Op: dark\n  lamp __Console_Light_Diffuser: dark", parts[1]);
            Assert.Contains("light KoffeeCabinEmitter: off", parts[1]);
            // The first cabin, saved on, is dark after its toggle action.
            Assert.Contains("lamp __KF01_Window_Glass_Op: dark\n  lamp __Console_Light_Diffuser: dark", parts[2]);
            // With green set to 0.5 the light's colour is 1.00,0.50,1.00, and the console is again
            // 2.5 times that: 2.50,1.25,2.50. The window's warm colour stays 1.00,0.86,0.64
            // whatever the light's colour is.
            Assert.Contains("lamp __KF01_Window_Glass_Op: lit 1.00,0.86,0.64\n  lamp __Console_Light_Diffuser: lit 2.50,1.25,2.50", parts[3]);
            Assert.Contains("light KoffeeCabinEmitter: on 0.95 1.00,0.50,1.00", parts[3]);
            // Switched on with flat batteries: the cabin light gives nothing, so neither do the windows.
            Assert.Contains("lamp __KF01_Window_Glass_Op: dark\n  lamp __Console_Light_Diffuser: dark", parts[4]);
            Assert.Contains("light KoffeeCabinEmitter: off", parts[4]);
        }

        [Fact]
        public void ContainersTakeTheirTexturesFromTheConfigAndKeepThemWhenAnotherIsMissing()
        {
            // The first print shows a crystal growth part from the loaded station. The editor then
            // builds a plain container and a crystal growth part, so the default and configured
            // textures can be compared.
            var run = KoffeeHostRun.Run(Visuals + @"print part KoffeeCrystalGrowth#2
scene EDITOR
build KoffeeContainer KoffeeCrystalGrowth
print part KoffeeContainer
print part KoffeeCrystalGrowth
");
            Assert.Equal(0, run.Code);
            // A configured texture the game cannot find is reported as an error naming the model
            // piece and the path.
            Assert.Contains("[error] [Koffee] Model texture unavailable: Container_Body / TalbeRel/Koffee/Parts/Experiment_Container_62/Experiment_Container_Teal_Base_color", run.Output);
            // The crystal growth parts still show the yellow body and the materials label, so the
            // missing teal texture leaves the other textures in place.
            Assert.Contains("texture Container_Body: Experiment_Container_Yellow_Base_color\n  texture Container_Label: Label_Materials", run.After("print part KoffeeCrystalGrowth#2"));
            // A plain container shows the base body texture and a blank label.
            Assert.Contains("texture Container_Body: Experiment_Container_Base_color\n  texture Container_Label: Label_Blank", run.After("print part KoffeeContainer"));
            Assert.Contains("texture Container_Body: Experiment_Container_Yellow_Base_color\n  texture Container_Label: Label_Materials", run.After("print part KoffeeCrystalGrowth"));
        }

        [Fact]
        public void PartInfoShowsTheDeclaredDrawAndALaboratoryOnlyTheLaboratoryDraw()
        {
            // This only prints part info, so no exit code is checked. Each assertion reads the
            // text after its own "print info" command.
            var run = KoffeeHostRun.Run("print info KoffeeContainer\nprint info KoffeeLab\nprint info KoffeeTelescope\nprint info KoffeeCabin\n");
            Assert.Contains("ModuleKoffeePowerConsumer: Power for station experiments: 0.05 EC/s", run.After("print info KoffeeContainer"));
            Assert.Contains("ModuleKoffeePowerConsumer: Power as a Koffee lab: 1.5 EC/s", run.After("print info KoffeeLab"));
            // The lab shows its 1.5 EC/s lab draw and not the per-experiment line. The container
            // shows 0.05 EC/s, the telescope 0.1, and the cabin declares no draw at all.
            Assert.DoesNotContain("Power for station experiments", run.After("print info KoffeeLab"));
            Assert.Contains("ModuleKoffeePowerConsumer: Power for station experiments: 0.1 EC/s", run.After("print info KoffeeTelescope"));
            Assert.DoesNotContain("EC/s", run.After("print info KoffeeCabin"));
        }

        /// <summary>
        /// Shared cue script: an experiment deploys on a pod, then crew are assigned and an
        /// experiment is started on the station. Deadly is accepted, emergency support is switched
        /// on and off from the app, and an EVA kerbal starts maintenance over 40 s. The "frames 5"
        /// steps let frames pass between actions.
        /// </summary>
        const string Cues = "load " + Data + @"cues.sfs
focus Dry Pod
event mk1pod ModuleScienceExperiment DeployExperiment
frames 5
focus Cue Station
event KoffeeExperimentManager ModuleKoffeeExperimentManager AssignEngineer
event KoffeeCrystalGrowth ModuleKoffeeExperiment AssignScientist
event KoffeeCrystalGrowth ModuleKoffeeExperiment StartExperiment
frames 5
settings open
settings set DeadlyGameParameters.DeadlyEnabled True
settings accept
click TalbeRel/Koffee/Icons/KoffeeApp
click ▶ Vessel Services
click ▶ Emergency Support
click Turn On
frames 5
click Turn Off
frames 5
eva Bill_Kerman
event KoffeeAirScrubber ModuleKomfortService StartMaintenance
run 40
";

        [Fact]
        public void CuesPlayForCoffeeExperimentsEmergencyAndMaintenanceWithTheCueModAndNothingHappensWithoutIt()
        {
            // The second argument names the mod loaded for this run; the run at the end of the
            // test omits it and uses the same script.
            var run = KoffeeHostRun.Run(Cues, "Lonapse");
            run.AssertClean();
            // Lisa drinks the pod's last cup; leaving the pod withdraws its cue.
            Assert.Contains("[log] [Lonapse] playing koffee.coffee_empty\n[message] Lisa Kerman: That was the last cup of Koffee aboard.", run.After("event mk1pod ModuleScienceExperiment DeployExperiment"));
            Assert.Contains("[log] [Lonapse] cancelled koffee.coffee_empty", run.After("focus Cue Station"));
            Assert.Contains("[message] Ada Kerman: Experiment under way.", run.After("event KoffeeCrystalGrowth ModuleKoffeeExperiment StartExperiment"));
            // Ada and Bill drink on the station within 900 s of Lisa's cup: no second coffee cue.
            Assert.Contains("Consumed 1 whole cup(s) for Bill Kerman", run.Output);
            Assert.DoesNotContain("coffee_drank", run.Output);
            // Emergency support takes the place of routine cues; switching it off withdraws its own cue.
            Assert.Contains("[log] [Lonapse] cancelled koffee.experiment_started", run.After("click Turn On"));
            Assert.Contains("[message] Cue Station: Emergency support is on.", run.Output);
            Assert.Contains("[log] [Lonapse] cancelled koffee.emergency_support", run.After("click Turn Off"));
            Assert.Contains("[message] Cue Station: Emergency support is off. Back to routine.", run.Output);
            Assert.Contains("[message] Bill Kerman: Maintenance done, the service is good for a while.", run.After("run 40"));

            // The same script without the mod still consumes coffee, but prints neither the mod's
            // log lines nor any [message] line.
            var without = KoffeeHostRun.Run(Cues);
            without.AssertClean();
            Assert.Contains("Consumed 1 whole cup(s) for Lisa Kerman", without.Output);
            Assert.DoesNotContain("Lonapse", without.Output);
            Assert.DoesNotContain("[message]", without.Output);
        }

        /// <summary>
        /// Shared telescope script: scientists are assigned to two devices, and the first device's
        /// observation is aimed at Kerbin. After clicking Mun and zooming in three times, it
        /// captures a pair image and is closed. The second device is then aimed at Duna. Each
        /// "screen" is read later through Each.
        /// </summary>
        const string Sky = "load " + Data + @"sky.sfs
focus Far Eye
event KoffeeExperimentManager ModuleKoffeeExperimentManager AssignEngineer
field KoffeePlanetMoonDevice ModuleKoffeeExperiment scientistCandidate 240002:Bob Kerman
event KoffeePlanetMoonDevice ModuleKoffeeExperiment AssignScientist
field KoffeeTelescopeImagingDevice ModuleKoffeeExperiment scientistCandidate 240002:Ada Kerman
event KoffeeTelescopeImagingDevice ModuleKoffeeExperiment AssignScientist
event KoffeePlanetMoonDevice ModuleKoffeeExperiment OpenTelescopeObservation
target Kerbin
point Kerbin TelescopeCameraTransform
frames 2
click Mun
click Zoom In
click Zoom In
click Zoom In
frames 2
click Capture Pair Image
frames 2
screen
click Close
frames 2
event KoffeeTelescopeImagingDevice ModuleKoffeeExperiment OpenTelescopeObservation
target Duna
point Duna TelescopeCameraTransform
frames 2
screen
";

        [Fact]
        public void TelescopeKeepsTheTargetsAndCompanionsTexturesLoadedWhileImagingWithTheTextureMod()
        {
            var run = KoffeeHostRun.Run(Sky, "ParallaxContinued");
            run.AssertClean();
            // Everything before the Close click is the time the first observation was open.
            string imaging = run.Output.Substring(0, run.Output.IndexOf("> click Close", StringComparison.Ordinal));
            Assert.Contains("[log] [Parallax] Kerbin: loaded 2 of 2 textures", imaging);
            Assert.Contains("[log] [Parallax] Mun: loaded 2 of 2 textures", imaging);
            Assert.DoesNotContain("unloaded", imaging);   // far away, yet kept while the telescope images them
            Assert.Contains("Pair image saved.", run.Each("screen")[0]);
            int closed = run.Output.IndexOf("> click Close", StringComparison.Ordinal);
            // This slice runs from the Close click to the second device's event, which covers what
            // happens when imaging stops.
            string after = run.Output.Substring(closed, run.Output.IndexOf("> event KoffeeTelescopeImagingDevice", closed, StringComparison.Ordinal) - closed);
            Assert.Contains("[log] [Parallax] Kerbin: unloaded its textures", after);
            Assert.Contains("[log] [Parallax] Mun: unloaded its textures", after);
            // The regex captures the skip count next to exactly two load requests, one each for
            // Kerbin and Mun. Passing the slice as the message shows it if the count is not
            // positive.
            Assert.True(int.Parse(Regex.Match(after, @"Parallax lease released: visibilitySkips=(\d+) loadRequests=2").Groups[1].Value) > 0, after);
            // Duna has no textures of the mod: the telescope images it all the same.
            Assert.DoesNotContain("target=Duna Loaded", run.Output);
            // The second screen lists Duna, then black, the image, two white rows and "Target in
            // view".
            Assert.Contains("Duna\n  [black]\n  [Koffee STS25 image]\n  [white]\n  [white]\n  Target in view", run.Each("screen")[1]);

            // Without the texture mod the pair image is still saved and no line of the mod
            // appears.
            var without = KoffeeHostRun.Run(Sky);
            without.AssertClean();
            Assert.Contains("Pair image saved.", without.Each("screen")[0]);
            Assert.DoesNotContain("Parallax", without.Output);
        }

        // ---- the rules the jobs rest on ----

        // Shapes of the texture mod's on-demand component, as the lease checks them before it patches anything.
        public class Body { public bool Loaded { get; set; } public bool IsLoading { get; set; } public void Load() { } }
        /// <summary>
        /// Flags declared as fields rather than properties.
        /// </summary>
        public class FieldBody { public bool Loaded, IsLoading; public void Load() { } }
        /// <summary>
        /// Load returns bool instead of void.
        /// </summary>
        public class BoolLoadBody { public bool Loaded { get; set; } public bool IsLoading { get; set; } public bool Load() => true; }
        /// <summary>
        /// The only accepted shape: a Component with a public scaledBody of type Body and a
        /// non-public UpdateVisibility.
        /// </summary>
        public class Good : Component { public Body scaledBody; void UpdateVisibility() { scaledBody = null; } }
        /// <summary>
        /// Same members as Good, but not a Component.
        /// </summary>
        public class NotComponent { public Body scaledBody; void UpdateVisibility() { scaledBody = null; } }
        /// <summary>
        /// UpdateVisibility is public and scaledBody is never cleared.
        /// </summary>
        public class PublicVisibility : Component { public Body scaledBody; public void UpdateVisibility() { } }
        public class FieldFlags : Component { public FieldBody scaledBody; void UpdateVisibility() { scaledBody = null; } }
        public class LoadReturns : Component { public BoolLoadBody scaledBody; void UpdateVisibility() { scaledBody = null; } }
        /// <summary>
        /// No scaledBody member at all.
        /// </summary>
        public class NoBody : Component { void UpdateVisibility() { } }

        [Fact]
        public void TextureModIsUsedOnlyWhenItsComponentHasEveryMemberTheLeaseNeeds()
        {
            // On failure, reason is shown as the message.
            Assert.True(TelescopeParallaxResources.ApiCompatible(typeof(Good), out string reason), reason);
            // Each rejected type is named in the failure message so a regression points at the
            // missing member.
            foreach (var type in new[] { typeof(NotComponent), typeof(PublicVisibility), typeof(FieldFlags), typeof(LoadReturns), typeof(NoBody) })
                Assert.False(TelescopeParallaxResources.ApiCompatible(type, out _), type.Name);
        }
    }
}
