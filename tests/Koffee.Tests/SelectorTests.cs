/*
 * Checks the editor's experiment selector on configurable Koffee containers and devices, along
 * with the launch checks on their choices and the tech-tree purchases, all through host scripts
 * that start from the selector career save. The constants build the configure and apply commands.
 * Nth cuts the output of one numbered occurrence of a command, and Craft removes the bracketed
 * persistent ids so that craft prints from before and after a save and load can be compared as
 * text.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Koffee.Tests
{
    /// <summary>The experiment selector of configurable containers and devices in the editor, the launch checks on
    /// their choices, and free configuration parts bought when their tech is researched.</summary>
    public class SelectorTests
    {
        /// <summary>
        /// Folder of the selector saves and crafts, relative to the repository root.
        /// </summary>
        const string Data = "tests/Koffee.Tests/Data/Selector/";
        const string Career = "load " + Data + "career.sfs\n";
        /// <summary>
        /// Starts with a space, so "event " + part name + Configure forms a whole event command.
        /// </summary>
        const string Configure = " ModuleKoffeeExperimentSelector ConfigureExperiment\n";
        /// <summary>
        /// Clicks the selector's Apply button; when it is shown disabled, as "(Apply)", the click
        /// fails.
        /// </summary>
        const string Apply = "click Apply\n";

        /// <summary>The output of the nth (from 1) run of the command.</summary>
        static string Nth(KoffeeHostRun.Result run, string command, int n) =>
            run.Output.Replace("\r", "").Split("\n> " + command + "\n")[n].Split("\n> ")[0].TrimEnd('\n');
        // The craft's lines without the parts' persistent ids, which a loaded craft gets anew.
        static string Craft(string printed) => Regex.Replace(printed, @" \[\d+\]", "");

        [Fact]
        public void ChoosingAnExperimentSetsCostMassTitleAndTexturesAcrossSymmetryAndCraftReload()
        {
            // Builds the pod, one container and two devices in symmetry, then configures only the
            // second device. Its choice still reaches both devices, as the count of two below
            // shows.
            var run = KoffeeHostRun.Run(Career + "scene EDITOR\nbuild mk1pod KoffeeContainer\nsymmetry 2\nbuild KoffeeDevice\nsymmetry 1\nprint craft\n" +
                "event KoffeeDevice#2" + Configure + "screen\nclick Biome Survey Device\n" + Apply +
                "event KoffeeContainer" + Configure + "click Crystal Growth Container\n" + Apply +
                "print craft\ncraft save $TMP/s.craft\nscene SPACECENTER\nscene EDITOR\ncraft load $TMP/s.craft\nprint craft\n");
            Assert.Equal(0, run.Code);
            // Before any choice: four parts, cost 1800, mass 0.93 t.
            Assert.Contains("4 parts, cost 1800 (dry 1800, fuel 0), mass 0.93 t", Nth(run, "print craft", 1));
            // An unconfigured device opens on the first category that has device experiments.
            string window = run.After("screen");
            Assert.Contains("[x] Biology", window);
            Assert.Contains("[ ] Geology", window);
            Assert.DoesNotContain("Materials and Chemistry", window);
            string chosen = Craft(Nth(run, "print craft", 2));
            // The two choices add 600 to the cost, from 1800 to 2400, and 0.01 t to the mass.
            Assert.Contains("4 parts, cost 2400 (dry 2400, fuel 0), mass 0.94 t", chosen);
            Assert.Contains("KoffeeContainer Crystal Growth Container; Experiment: Crystal Growth Container; texture Experiment_Container_Yellow_Base_color; texture Label_Materials", chosen);
            Assert.Equal(2, Regex.Matches(chosen, @"KoffeeDevice Biome Survey Device \(symmetry 2\); Experiment: Biome Survey Device; texture Label_Biology").Count);
            // After saving, leaving the editor and loading the craft, the print matches exactly
            // once the ids are stripped.
            Assert.Equal(chosen, Craft(Nth(run, "print craft", 3)));
        }

        [Fact]
        public void LockedExperimentShowsItsTechAndIsAppliedOnlyOnceResearched()
        {
            // The locked device is picked and its Apply is tried. The container's screen is read
            // and closed, both techs are researched, and then the same choices are made again.
            var run = KoffeeHostRun.Run(Career + "scene EDITOR\nbuild mk1pod KoffeeDevice KoffeeContainer\n" +
                "event KoffeeDevice" + Configure + "click Geology\nclick Laser Altimetry Device (locked)\nscreen\n" + Apply +
                "event KoffeeContainer" + Configure + "click Crystal Growth Container\nscreen\nclick Close\n" +
                "research basicScience\nresearch spaceExploration\n" +
                "event KoffeeDevice" + Configure + "click Geology\nclick Laser Altimetry Device\n" + Apply +
                "event KoffeeContainer" + Configure + "click Crystal Growth Container\nscreen\nprint craft\n");
            string locked = Nth(run, "screen", 1), container = Nth(run, "screen", 2);
            Assert.Contains("Technology: Space Exploration", locked);
            Assert.Contains("Research the required technology to select this experiment.", locked);
            Assert.Contains("[(Apply)]", locked);
            // Trim drops the newline so the text matches the echoed command. The failed click is
            // also why the run exits with code 1 although later commands still run.
            Assert.Equal("[fail] nothing to click: Apply", Nth(run, Apply.Trim(), 1));
            Assert.Equal(1, run.Code);
            // Landed runs wait for the surface upgrade of Basic Science.
            Assert.Contains("Surface use: Locked (Basic Science)", container);
            Assert.Contains("Valid situations: In space low, In space high", container);
            // The third screen comes after Basic Science is researched, so the container's surface
            // use is now available.
            Assert.Contains("Surface use: Available (Basic Science)", Nth(run, "screen", 3));
            Assert.Contains("KoffeeDevice", run.After("print craft"));
            Assert.Contains("Laser Altimetry Device; Experiment: Laser Altimetry Device; texture Label_Geology", run.After("print craft"));
        }

        [Fact]
        public void LaunchIsRefusedForLockedInvalidAndSurfaceLockedSelectionsAndGoesOnceResearched()
        {
            // Built in a sandbox game, where everything is unlocked, and launched in a career that has not researched it;
            // Lisa carries a device set to an unknown experiment.
            var run = KoffeeHostRun.Run("load " + Data + "sandbox.sfs\nscene EDITOR\nbuild mk1pod KoffeeContainer KoffeeDevice\n" +
                "event KoffeeContainer" + Configure + "click Crystal Growth Container\n" + Apply +
                "event KoffeeDevice" + Configure + "click Geology\nclick Laser Altimetry Device\n" + Apply +
                "craft save $TMP/s.craft\n" + Career + "scene EDITOR\ncraft load $TMP/s.craft\nseat Lisa_Kerman mk1pod\nlaunch\nclick #autoLOC_253243\nprint scene\n" +
                "research basicScience\nresearch spaceExploration\ncraft load $TMP/s.craft\nseat Dan_Kerman mk1pod\nlaunch\nprint vessels\n");
            Assert.Equal(0, run.Code);
            Assert.Equal("[dialog] Station Experiment Selection: Crystal Growth Container is set for surface use, but its surface capability is not unlocked yet.\n" +
                "Laser Altimetry Device has not been unlocked yet.\nKoffee Experiment Device ED-01 has an invalid experiment selection. [#autoLOC_253243]",
                Nth(run, "launch", 1));
            Assert.Contains("scene: EDITOR", run.After("print scene"));
            Assert.Contains("Untitled Space Craft: Ship PRELAUNCH at Kerbin, loaded, crew Dan Kerman", run.After("print vessels"));
        }

        [Fact]
        public void LaunchSiteChecksTheSavedCraftAndTheInventoriesOfItsParts()
        {
            // Puts the saved craft on the launch site with Dan aboard. The filter below keeps only
            // the dialog's heading and its "experiment selection" lines.
            var run = KoffeeHostRun.Run(Career + "launchsite " + Data + "inventory.craft Dan_Kerman\nscreen\n");
            Assert.Equal(0, run.Code);
            // The stored device is found from its `part` value and names two experiments; the container names a device
            // experiment; the unconfigured device passes.
            Assert.Equal(new[] { "=== Station Experiment Selection ===", "  Koffee Experiment Device ED-01 has an invalid experiment selection.",
                "  Koffee Experiment Container 62 has an invalid experiment selection." },
                run.After("screen").Split('\n').Where(l => l.Contains("Station Experiment Selection") || l.Contains(" experiment selection")).ToArray());
        }

        [Fact]
        public void ResearchBuysTheTechsFreeConfigurationPartsOnly()
        {
            // Researching Space Exploration first fails, then succeeds once Basic Science is
            // researched; a save after each shows the tech's state.
            var run = KoffeeHostRun.Run(Career + "research spaceExploration\nsave $TMP/a.sfs\nresearch basicScience\nresearch spaceExploration\nsave $TMP/b.sfs\n");
            Assert.Equal(0, run.Code);
            Assert.Equal("research spaceExploration: Failure", Nth(run, "research spaceExploration", 1));
            // Takes the text of the Tech block with the given id, up to its first closing brace.
            string Tech(string file, string id) => Regex.Match(File.ReadAllText(Path.Combine(run.Dir, file)), @"Tech\s*\{\s*id = " + id + @"\s[^}]*\}").Value;
            Assert.Contains("state = Unavailable", Tech("a.sfs", "spaceExploration"));
            // The failed research buys nothing: no part entries under the tech.
            Assert.DoesNotContain("part =", Tech("a.sfs", "spaceExploration"));
            Assert.Contains("state = Available\n\t\t\tpart = KoffeeAltimetryDevice\n", Tech("b.sfs", "spaceExploration"));
            // The stock parts of Basic Science are free too but carry no configuration module.
            Assert.DoesNotContain("part =", Tech("b.sfs", "basicScience"));
        }
    }
}
