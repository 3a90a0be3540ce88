/*
 * Runs the host end to end on scripted commands and checks its log and saved files. The example
 * script must exit with code 0, report every listed adapter family and the loaded settings, log no
 * error or fail lines, and show no untranslated localization keys. A save written after loading
 * one must reload and save to the same text.
 */
using System.IO;
using Xunit;

namespace Koffee.Tests
{
    public class StartTests
    {
        [Fact]
        public void ExampleLoadsEveryConfigInstallsEveryPatchFamilyAndShowsTextNotTags()
        {
            // The example's command script is read from the repository root and run as one host
            // session; every assertion below searches the combined output of that session.
            var run = KoffeeHostRun.Run(File.ReadAllText(Path.Combine(KoffeeHostRun.Root, "example", "KoffeeHost", "example.txt")));
            Assert.Equal(0, run.Code);
            // Each family must report its own line, so a family whose adapters did not come up is
            // named by the failing assertion.
            foreach (var family in new[] { "SalaryRecovery", "GameParameters", "Deadly", "BrpLogging", "DynamicBatteryStorage", "SystemHeat",
                "Science", "SolarAcquisition", "Lab", "Engineering", "ScientistTooltip", "StationRecovery", "ExperimentSelection" })
                Assert.Contains("[log] [Koffee] " + family + " adapters initialized.", run.Output);
            Assert.Contains("Loaded global settings: activationDuration=10800, activationCost=1.", run.Output);
            Assert.Contains("Loaded 2 engineering targets.", run.Output);
            Assert.Contains("Loaded 10 station experiment definitions.", run.Output);
            Assert.Contains("Background electricity: stock.", run.Output);
            Assert.DoesNotContain("[error]", run.Output);
            Assert.DoesNotContain("[fail]", run.Output);
            // Part menus, the status window's pages, the roster and the settings read as text.
            Assert.Contains("Status: No engineer assigned", run.Output);
            // A leftover key such as #Koffee_ or #LOC_Koffee_ in the output means a string was
            // shown without being translated.
            Assert.DoesNotMatch("#(LOC_)?Koffee_", run.Output);
        }

        [Fact]
        public void SaveWrittenAfterLoadingLoadsAgainUnchanged()
        {
            // a.sfs comes from the shipped save and may differ from it, but b.sfs and c.sfs are
            // both written from saves the host wrote itself, so equal files show that a load and
            // save round trip changes nothing.
            var run = KoffeeHostRun.Run(@"load example/KoffeeHost/saves/station.sfs
scene FLIGHT
run 20
save $TMP/a.sfs
load $TMP/a.sfs
save $TMP/b.sfs
load $TMP/b.sfs
save $TMP/c.sfs
");
            Assert.Equal(0, run.Code);
            Assert.Equal(File.ReadAllText(Path.Combine(run.Dir, "b.sfs")), File.ReadAllText(Path.Combine(run.Dir, "c.sfs")));
            Assert.Contains("name = KerbalKoffeeScenario", File.ReadAllText(Path.Combine(run.Dir, "c.sfs")));
        }
    }
}
