using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Koffee.Tests
{
    /// <summary>The add-on for the background-resource mod: research, comfort services, emergency generation and engineers
    /// on unloaded vessels through the mod's solver, the plug-in's module states after the mod restores a vessel, and the
    /// mod's worker-thread log.</summary>
    public class BackgroundResourceTests
    {
        const string Mod = "BackgroundResourceProcessing";
        const string Save = "tests/Koffee.Tests/Data/BackgroundResource/station.sfs";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // In flight the player seats Bill at the manager, Bob and Ada at one container each and starts both runs.
        const string Research = "load " + Save + @"
focus ""Koffee Station""
field KoffeeExperimentManager ModuleKoffeeExperimentManager engineerCandidate Bill Kerman
event KoffeeExperimentManager ModuleKoffeeExperimentManager AssignEngineer
field KoffeeCrystalGrowth ModuleKoffeeExperiment scientistCandidate 210002:Bob Kerman
event KoffeeCrystalGrowth ModuleKoffeeExperiment AssignScientist
event KoffeeCrystalGrowth ModuleKoffeeExperiment StartExperiment
field KoffeeCrystalGrowth#2 ModuleKoffeeExperiment scientistCandidate 210002:Ada Kerman
event KoffeeCrystalGrowth#2 ModuleKoffeeExperiment AssignScientist
event KoffeeCrystalGrowth#2 ModuleKoffeeExperiment StartExperiment
";
        const string KomfortOff = "settings open\nsettings set KomfortGameParameters.SystemEnabled false\nsettings accept\n";

        static ConfigNode Game(string dir, string file) => ConfigNode.Load(Path.Combine(dir, file)).GetNode("GAME");
        static ConfigNode Vessel(ConfigNode game, string name) =>
            game.GetNode("FLIGHTSTATE").GetNodes("VESSEL").First(v => v.GetValue("name") == name);
        static double Number(string text) => double.Parse(text, Inv);
        static double Amount(ConfigNode vessel, string resource) => vessel.GetNodes("PART").SelectMany(p => p.GetNodes("RESOURCE"))
            .Where(r => r.GetValue("name") == resource).Sum(r => Number(r.GetValue("amount")));
        static ConfigNode[] Modules(ConfigNode vessel, string name) =>
            vessel.GetNodes("PART").SelectMany(p => p.GetNodes("MODULE")).Where(m => m.GetValue("name") == name).ToArray();
        static double[] Points(ConfigNode vessel) =>
            Modules(vessel, "ModuleKoffeeExperiment").Select(m => Number(m.GetValue("accumulatedResearchPoints"))).ToArray();
        static double Checkpoint(ConfigNode vessel) => Number(Modules(vessel, "ModuleKoffeeExperiment")[0].GetValue("lastCheckpointUT"));
        static double[] Hours(ConfigNode vessel) => Modules(vessel, "ModuleKomfortService")
            .Select(m => Number(m.GetNode("KOFFEE_MAINTENANCE").GetValue("remainingHours"))).ToArray();
        /// <summary>The mod's converters of the vessel: behaviour type (and source module) with the rate it runs at.</summary>
        static ConfigNode[] Converters(ConfigNode vessel) =>
            vessel.GetNode("VESSELMODULES").GetNode("BackgroundResourceProcessor").GetNodes("CONVERTER");
        static double Rate(ConfigNode vessel, string behaviour, string source = "") => Number(Converters(vessel)
            .First(c => c.GetNode("BEHAVIOUR").GetValue("name").EndsWith(behaviour) && c.GetNode("BEHAVIOUR").GetValue("sourceModule") == source)
            .GetValue("rate"));
        static string Write(string dir, string name, string text) { string path = Path.Combine(dir, name); File.WriteAllText(path, text); return path; }
        /// <summary>The save with the edit applied to the Koffee Station's entry only.</summary>
        static string EditStation(string save, Func<string, string> edit)
        {
            int start = save.IndexOf("name = Koffee Station", save.IndexOf("FLIGHTSTATE", StringComparison.Ordinal), StringComparison.Ordinal);
            int end = save.IndexOf("\n\t\tVESSEL\n", start, StringComparison.Ordinal);
            return save.Substring(0, start) + edit(save.Substring(start, end - start)) + save.Substring(end);
        }
        static string Session(KoffeeHostRun.Result run, string file) =>
            run.Output.Split("> load ").First(s => s.StartsWith(file, StringComparison.Ordinal));

        // ---- the jobs, run as a player runs them ----

        [Fact]
        public void UnloadedResearchPaysForItsPowerAndProgressesOnlyAsFarAsItIsPaid()
        {
            // Comfort off: only research draws power, at a rate with no comfort factor.
            var started = KoffeeHostRun.Run(Research + KomfortOff + "run 10\nscene SPACECENTER\nsave $TMP/started.sfs\n", Mod);
            Assert.Equal(0, started.Code);
            string dir = started.Dir, save = File.ReadAllText(Path.Combine(dir, "started.sfs"));
            // Its batteries empty, the station has the rtg's 0.75 EC/s alone; without the rtg (and the mod's record of it)
            // it has no power at all.
            string starved = EditStation(save, s => Regex.Replace(s, @"(name = ElectricCharge\n\t+amount = )[0-9.E+-]+", "${1}0"));
            string dark = EditStation(starved, s => Regex.Replace(Regex.Replace(s,
                @"\t\t\tPART\n\t\t\t\{\n\t\t\t\tname = rtg\n.*?\n\t\t\t\}\n", "", RegexOptions.Singleline),
                @"\t\t\t\tBackgroundResourceProcessor\n\t\t\t\t\{.*?\n\t\t\t\t\}\n", "", RegexOptions.Singleline));
            var run = KoffeeHostRun.Run($@"load {Path.Combine(dir, "started.sfs")}
run 600 4
print inbox
save $TMP/powered.sfs
load {Write(dir, "starved.sfs", starved)}
run 600 4
save $TMP/starved.sfs
load {Write(dir, "dark.sfs", dark)}
run 600 4
print inbox
save $TMP/dark.sfs
", Mod);
            Assert.Equal(0, run.Code);
            var before = Vessel(Game(dir, "started.sfs"), "Koffee Station");
            var powered = Vessel(Game(run.Dir, "powered.sfs"), "Koffee Station");
            var slow = Vessel(Game(run.Dir, "starved.sfs"), "Koffee Station");
            var none = Vessel(Game(run.Dir, "dark.sfs"), "Koffee Station");
            // Research draws the lab's 1.5 EC/s and the manager's and both containers' 0.05, 12 % off for Bill (Systems 3 × 3 %
            // and 3 % with coffee): 1.452 EC/s, up to the mod's last changepoint (each save's checkpoint).
            const double draw = 1.65 * 0.88;
            double Span(ConfigNode vessel) => Checkpoint(vessel) - Checkpoint(before);
            // Both runs go on, the station's charge pays what the rtg does not, and a run that goes on brings no pause notice.
            Assert.Equal((draw - 0.75) * Span(powered), Amount(before, "ElectricCharge") - Amount(powered, "ElectricCharge"), 6);
            Assert.DoesNotContain("Station Experiment Paused", Session(run, Path.Combine(dir, "started.sfs")));
            // On the rtg alone they are paid 0.75 / 1.452 of the time and go on that much slower; the charge stays at 0.
            double paid = Rate(slow, "KoffeeResearchPowerBehaviour");
            Assert.Equal(0.75 / draw, paid, 9);
            Assert.Equal(0, Amount(slow, "ElectricCharge"));
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(paid * (Points(powered)[i] - Points(before)[i]) / Span(powered), (Points(slow)[i] - Points(before)[i]) / Span(slow), 9);
                // Unpaid, nothing.
                Assert.Equal(Points(before)[i], Points(none)[i]);
            }
            Assert.Equal(2, Regex.Matches(run.After("print inbox"), "Station Experiment Paused").Count);
            // Unpaid with the team's coffee in hand is a lack of power, not of coffee.
            Assert.Equal(2, Regex.Matches(run.After("print inbox"), "No electricity").Count);
        }

        [Fact]
        public void ComfortServicesOfUnloadedVesselsDrawTheirPowerAndWearOnlyWhilePowered()
        {
            // The hab's climate unit runs on its 200 EC alone; its air scrubber is switched off before the player leaves.
            var run = KoffeeHostRun.Run("load " + Save + "\nfocus \"Komfort Hab\"\nevent KoffeeAirScrubber ModuleKomfortService ToggleService\n" +
                "scene SPACECENTER\nrun 3600 4\nsave $TMP/1.sfs\nrun 3600 4\nsave $TMP/2.sfs\n", Mod);
            Assert.Equal(0, run.Code);
            var hour = Game(run.Dir, "1.sfs");
            var hab = Vessel(hour, "Komfort Hab");
            // 0.05 EC/s for the hour (less the first frames before the mod records the hab): 21.7 EC left.
            Assert.InRange(Amount(hab, "ElectricCharge"), 15, 30);
            Assert.InRange(1278 - Hours(hab)[0], 0.97, 1.0);
            Assert.Equal(1278, Hours(hab)[1]);
            // The station's rtg covers its services: never flown in this game, its record still runs the generator.
            Assert.Equal(1050, Amount(Vessel(hour, "Koffee Station"), "ElectricCharge"), 3);
            // Out of power within the second hour: the climate unit stops and wears no more.
            var later = Vessel(Game(run.Dir, "2.sfs"), "Komfort Hab");
            Assert.Equal(0, Amount(later, "ElectricCharge"));
            Assert.Equal(0, Rate(later, "KomfortPowerBehaviour"));
            Assert.InRange(Hours(hab)[0] - Hours(later)[0], 0.05, 0.2);
        }

        [Fact]
        public void AnEmergencyPowersTheUnloadedHabFromItsSupportUnitAndReactorUntilSurvivalModeEnds()
        {
            string settings(bool on) => $"settings open\nsettings set DeadlyGameParameters.DeadlyEnabled {on}\nsettings accept\n";
            var run = KoffeeHostRun.Run("load " + Save + "\nfocus \"Emergency Hab\"\n" + settings(true) +
                "click TalbeRel/Koffee/Icons/KoffeeApp\nclick ▶ Vessel Services\nclick ▶ Emergency Support\n" +
                "click Turn On\nscene SPACECENTER\nsave $TMP/0.sfs\nrun 60 4\nsave $TMP/1.sfs\n" + settings(false) +
                "run 60 4\nsave $TMP/2.sfs\n", Mod, "SystemHeat");
            Assert.Equal(0, run.Code);
            Assert.Contains("[host] loaded BackgroundResourceProcessing.Integration.SystemHeat", run.Output);
            var hab = new[] { "0.sfs", "1.sfs", "2.sfs" }.Select(f => Vessel(Game(run.Dir, f), "Emergency Hab")).ToArray();
            // The unit's 0.5 EC/s, once (its own generator is left to the emergency), and the reactor's 0.5 EC/s from its
            // fuel, while the climate unit rests.
            Assert.Equal(120, Amount(hab[0], "ElectricCharge"), 3);
            Assert.Equal(180, Amount(hab[1], "ElectricCharge"), 1);
            Assert.Equal(60 * 0.0000005, 10 - Amount(hab[1], "EnrichedUranium"), 9);
            Assert.Equal(60 * 0.0000005, Amount(hab[1], "DepletedFuel"), 9);
            Assert.Equal("True", Modules(hab[1], "ModuleGenerator")[0].GetValue("generatorIsActive"));
            // Survival mode off: both stop and the climate unit draws again.
            Assert.InRange(Amount(hab[2], "ElectricCharge"), 176.9, 179.9);
            Assert.Equal(Amount(hab[1], "DepletedFuel"), Amount(hab[2], "DepletedFuel"));
            Assert.Equal("False", Modules(hab[2], "ModuleGenerator")[0].GetValue("generatorIsActive"));
            Assert.Equal("False", Modules(hab[2], "ModuleSystemHeatFissionReactor")[0].GetValue("Enabled"));
        }

        [Fact]
        public void EngineersLowerTheDrawOfAnUnloadedRigAndBuyTheirNextCoffeeThere()
        {
            var run = KoffeeHostRun.Run("load " + Save + "\nfocus \"Ore Rig\"\nevent RadialDrill ModuleResourceHarvester StartResourceConverter\n" +
                "event ISRU ModuleResourceConverter StartResourceConverter\nrun 5\nscene SPACECENTER\nrun 600 4\nsave $TMP/1.sfs\n" +
                "run 12000 5\nsave $TMP/2.sfs\n", Mod);
            Assert.Equal(0, run.Code);
            Assert.Contains("Consumed 1 whole cup(s) for Gus Kerman", run.Output);
            Assert.Contains("Consumed 1 whole cup(s) for Dan Kerman", run.Output);
            var first = Vessel(Game(run.Dir, "1.sfs"), "Ore Rig");
            var later = Game(run.Dir, "2.sfs");
            // The rtg's 0.75 EC/s shared by the drill and the converter at 13.5 + 26.7 EC/s (10 % and 11 % off), not 15 + 30.
            foreach (var rig in new[] { first, Vessel(later, "Ore Rig") })
            {
                Assert.Equal(0.75 / 40.2, Rate(rig, "ConstantConverter", "ModuleResourceHarvester"), 5);
                Assert.Equal(0.75 / 40.2, Rate(rig, "ConstantConverter", "ModuleResourceConverter"), 5);
            }
            // When the cups of the flight run out (UT 11800) each engineer buys the next one aboard the unloaded rig.
            Assert.Equal(98, Amount(first, "Koffee"));
            Assert.Equal(96, Amount(Vessel(later, "Ore Rig"), "Koffee"));
            var kerbals = later.GetNodes("SCENARIO").First(s => s.GetValue("name") == "KerbalKoffeeScenario").GetNodes("KERBAL");
            foreach (var name in new[] { "Gus Kerman", "Dan Kerman" })
                Assert.InRange(Number(kerbals.First(k => k.GetValue("name") == name).GetValue("startUT")), 11800, 11900);
        }

        [Fact]
        public void AStationLoadedAgainKeepsTheResearchTheModPublishedAsItRestoredTheStation()
        {
            // Comfort off, so the span up to the load is continuous; the player flies the hab while the station researches.
            var run = KoffeeHostRun.Run(Research + KomfortOff + "run 10\nfocus \"Komfort Hab\"\nrun 600 4\nsave $TMP/away.sfs\nfocus \"Koffee Station\"\nsave $TMP/back.sfs\n", Mod);
            Assert.Equal(0, run.Code);
            Assert.DoesNotContain("[Koffee][BRPRestore]", run.Output);
            var away = Vessel(Game(run.Dir, "away.sfs"), "Koffee Station");
            var back = Vessel(Game(run.Dir, "back.sfs"), "Koffee Station");
            // The mod's catch-up to the load (34 s at 0.4 and 0.1 RP/min) is on the live containers and in the save.
            Assert.Equal(34 * 0.4 / 60, Points(back)[0] - Points(away)[0], 6);
            Assert.Equal(34 * 0.1 / 60, Points(back)[1] - Points(away)[1], 6);
            Assert.All(Modules(back, "ModuleKoffeeExperiment"), m => Assert.Equal(1610, Number(m.GetValue("lastCheckpointUT")), 3));
        }

        [Fact]
        public void TheSolversWorkerThreadLogReachesTheGameLogInOrder()
        {
            var run = KoffeeHostRun.RunWith("load " + Save + "\nframes 1\nrun 600 4\n",
                new[] { "--gamedata", "tests/Koffee.Tests/Data/BackgroundResource/GameData" }, Mod);
            Assert.Equal(0, run.Code);
            var times = Regex.Matches(run.Output, @"\[log\] \[BackgroundResourceProcessing\] Vessel Koffee Station at UT ([0-9.]+): ConstantConverter \(ModuleGenerator\) 1,")
                .Select(m => Number(m.Groups[1].Value)).ToArray();
            Assert.True(times.Length >= 10, run.Output);
            Assert.Equal(times.OrderBy(t => t), times);
            Assert.True(times.Last() > 1500);
            // The solves of the load's own frame log on the solver's thread: their lines reach the game log at the next frame.
            Assert.DoesNotContain("[BackgroundResourceProcessing]", run.After("load " + Save));
            Assert.StartsWith("[log] [BackgroundResourceProcessing] Vessel Koffee Station at UT 1000:", run.After("frames 1"));
            // Without the setting the solver is quiet.
            Assert.DoesNotContain("[BackgroundResourceProcessing] Vessel", KoffeeHostRun.Run("load " + Save + "\nrun 60 4\n", Mod).Output);
        }
    }
}
