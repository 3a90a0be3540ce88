using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using TalbeRel.Koffee;
using Xunit;

namespace Koffee.Tests
{
    /// <summary>Station research on unloaded vessels, its pauses, the power provider stamp of a save, and loading the
    /// station again.</summary>
    public class BackgroundResearchTests
    {
        const string Save = "tests/Koffee.Tests/Data/Background/station.sfs";
        const uint Bob = 200003, Ada = 200012;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // In flight the player seats Bill at the manager, Bob and Ada at one container each, starts both runs, then
        // leaves for the space centre: the station is unloaded from here on.
        const string Start = @"load " + Save + @"
focus ""Koffee Station""
field KoffeeExperimentManager ModuleKoffeeExperimentManager engineerCandidate Bill Kerman
event KoffeeExperimentManager ModuleKoffeeExperimentManager AssignEngineer
field KoffeeCrystalGrowth ModuleKoffeeExperiment scientistCandidate 200002:Bob Kerman
event KoffeeCrystalGrowth ModuleKoffeeExperiment AssignScientist
event KoffeeCrystalGrowth ModuleKoffeeExperiment StartExperiment
field KoffeeCrystalGrowth#2 ModuleKoffeeExperiment scientistCandidate 200002:Ada Kerman
event KoffeeCrystalGrowth#2 ModuleKoffeeExperiment AssignScientist
event KoffeeCrystalGrowth#2 ModuleKoffeeExperiment StartExperiment
run 10
scene SPACECENTER
";

        static readonly Lazy<string> started = new Lazy<string>(() =>
        {
            var run = KoffeeHostRun.Run(Start + "save $TMP/started.sfs\n");
            Assert.Equal(0, run.Code);
            return File.ReadAllText(Path.Combine(run.Dir, "started.sfs"));
        });

        static ConfigNode Game(string file) => ConfigNode.Load(file).GetNode("GAME");
        static ConfigNode Container(ConfigNode game, uint part) => game.GetNode("FLIGHTSTATE").GetNodes("VESSEL")
            .First(v => v.GetValue("name") == "Koffee Station").GetNodes("PART").First(p => p.GetValue("persistentId") == part.ToString(Inv))
            .GetNodes("MODULE").First(m => m.GetValue("name") == "ModuleKoffeeExperiment");
        static double Points(ConfigNode container) => double.Parse(container.GetValue("accumulatedResearchPoints"), Inv);
        static double Checkpoint(ConfigNode container) => double.Parse(container.GetValue("lastCheckpointUT"), Inv);
        static double Koffee(ConfigNode game) => game.GetNode("FLIGHTSTATE").GetNodes("VESSEL").First(v => v.GetValue("name") == "Koffee Station")
            .GetNodes("PART").SelectMany(p => p.GetNodes("RESOURCE")).Where(r => r.GetValue("name") == "Koffee").Sum(r => double.Parse(r.GetValue("amount"), Inv));
        /// <summary>The save with the first FROM after the part's id (in its container record) replaced.</summary>
        static string Edit(string save, uint part, string from, string to)
        {
            int at = save.IndexOf(from, save.IndexOf("persistentId = " + part, StringComparison.Ordinal), StringComparison.Ordinal);
            return save.Substring(0, at) + to + save.Substring(at + from.Length);
        }
        static string Write(string dir, string name, string text) { string path = Path.Combine(dir, name); File.WriteAllText(path, text); return path; }
        /// <summary>The output of one loaded game: from its load command up to the next load.</summary>
        static string Session(KoffeeHostRun.Result run, string file) =>
            run.Output.Split("> load ").First(s => s.StartsWith(file, StringComparison.Ordinal));

        // ---- the jobs, run as a player runs them ----

        [Fact]
        public void ResearchGoesOnAtTheSpaceCentreInTheTrackingStationAndInFlightAwayThenFinishesIntoScienceDataShownOnLoading()
        {
            var run = KoffeeHostRun.Run(Start + @"save $TMP/0.sfs
run 600 4
save $TMP/1.sfs
scene TRACKSTATION
run 600 4
save $TMP/2.sfs
focus ""Mun Lander""
print vessels
run 600 4
save $TMP/3.sfs
scene SPACECENTER
run 12000 5
print inbox
save $TMP/4.sfs
focus ""Koffee Station""
print vessel
");
            Assert.Equal(0, run.Code);
            Assert.Contains("Koffee Station: Station ORBITING at Kerbin, unloaded", run.After("print vessels"));
            var saves = Enumerable.Range(0, 5).Select(i => Game(Path.Combine(run.Dir, i + ".sfs"))).ToArray();
            // Both runs earn points and move their checkpoint at the space centre, in the tracking station and in flight.
            foreach (uint part in new[] { Bob, Ada })
                for (int i = 1; i < 4; i++)
                {
                    Assert.True(Points(Container(saves[i], part)) > Points(Container(saves[i - 1], part)), $"{part} in phase {i}");
                    Assert.True(Checkpoint(Container(saves[i], part)) > Checkpoint(Container(saves[i - 1], part)));
                }
            // Bob's run finishes unloaded: the result is on the saved part and the inbox tells it.
            var bob = Container(saves[4], Bob);
            Assert.Equal("Finalized", bob.GetValue("state"));
            Assert.Equal("24", bob.GetValue("accumulatedResearchPoints"));
            Assert.Equal("koffeeCrystalGrowth@KerbinInSpaceLow", bob.GetNode("ScienceData").GetValue("subjectID"));
            Assert.Contains("Station Experiment Completed: Crystal Growth on Koffee Station: The result is ready to review.",
                run.After("print inbox"));
            // Ada's goes on past the end of her Kaffeinated window (UT 11800): a new cup is paid from the saved lab.
            Assert.Equal("Running", Container(saves[4], Ada).GetValue("state"));
            Assert.Equal("11800", saves[4].GetNodes("SCENARIO").First(s => s.GetValue("name") == "KerbalKoffeeScenario")
                .GetNodes("KERBAL").First(k => k.GetValue("name") == "Ada Kerman").GetValue("startUT"));
            Assert.Equal(Koffee(saves[3]) - 1, Koffee(saves[4]));
            // Loaded again, the station shows the progress made while away.
            var shown = run.After("print vessel").Split('\n');
            string Module(uint part) => shown[Array.FindIndex(shown, l => l.Contains("[" + part + "]")) + 1];
            Assert.Contains("Result ready", Module(Bob));
            Assert.Contains("Progress: 100.0 %", Module(Bob));
            Assert.Contains("[ReviewExperiment: Review Data]", Module(Bob));
            Assert.Contains("Running", Module(Ada));
            Assert.Contains("Progress: " + (100d * Points(Container(saves[4], Ada)) / 24).ToString("0.0", Inv) + " %", Module(Ada));
        }

        [Fact]
        public void AnUnloadedRunPausesWithItsReasonWhenCoffeeOrTheTeamIsMissing()
        {
            string dir = KoffeeHostRun.TempDir(), save = started.Value;
            // No coffee left aboard; the manager switched off and Ada out of the lab; Bob's run paused by hand.
            string dry = Write(dir, "dry.sfs", Regex.Replace(save, @"(name = Koffee\n\t+amount = )[0-9.]+", "${1}0"));
            string team = Write(dir, "team.sfs", save.Replace("managerEnabled = True", "managerEnabled = False")
                .Replace("crew = Bob Kerman\n\t\t\t\tcrew = Ada Kerman\n", "crew = Bob Kerman\n"));
            string paused = Write(dir, "paused.sfs", Edit(save, Bob, "manuallyPaused = False", "manuallyPaused = True"));
            var run = KoffeeHostRun.Run($@"load {dry}
run 12000 5
print inbox
load {team}
run 600 4
print inbox
save $TMP/team-out.sfs
load {paused}
run 600 4
print inbox
save $TMP/paused-out.sfs
");
            Assert.Equal(0, run.Code);
            string Pause(string reason) => "Station Experiment Paused: Crystal Growth on Koffee Station: " + reason;
            // Bob finishes inside the window bought in flight; Ada's needs a new cup at UT 11800 that is not there.
            var noCoffee = Session(run, dry);
            Assert.Contains("Station Experiment Completed", noCoffee);
            Assert.Contains(Pause("Team needs Koffee"), noCoffee);
            Assert.Contains("[message] Ada Kerman on Koffee Station is out of Koffee: station research is paused.", noCoffee);
            // Without its team neither run earns anything; each names its own reason.
            var noTeam = Session(run, team);
            Assert.Contains(Pause("Experiment Manager is switched off"), noTeam);
            Assert.Contains(Pause("Assigned scientist is not aboard"), noTeam);
            var before = Game(Path.Combine(dir, "team.sfs"));
            var after = Game(Path.Combine(run.Dir, "team-out.sfs"));
            foreach (uint part in new[] { Bob, Ada }) Assert.Equal(Points(Container(before, part)), Points(Container(after, part)));
            // A run paused by hand stops alone.
            Assert.Contains(Pause("Paused by the crew"), Session(run, paused));
            var byHand = Game(Path.Combine(run.Dir, "paused-out.sfs"));
            Assert.Equal(Points(Container(before, Bob)), Points(Container(byHand, Bob)));
            Assert.True(Points(Container(byHand, Ada)) > Points(Container(before, Ada)));
        }

        [Fact]
        public void ASaveMovesToTheBackgroundResourceProviderAndBackWithItsRunsGoingOn()
        {
            string dir = KoffeeHostRun.TempDir(), stock = Write(dir, "stock.sfs", started.Value);
            var toBrp = KoffeeHostRun.Run($"load {stock}\nrun 600 4\nsave $TMP/brp.sfs\n", "BackgroundResourceProcessing");
            Assert.Equal(0, toBrp.Code);
            Assert.Contains("[Koffee] Background electricity: BRP; selection fixed until KSP exits.", toBrp.Output);
            string brp = Path.Combine(toBrp.Dir, "brp.sfs");
            var back = KoffeeHostRun.Run($"load {brp}\nrun 600 4\nsave $TMP/back.sfs\n");
            Assert.Equal(0, back.Code);
            Assert.Contains("[Koffee] Background electricity: stock. BRP is not loaded.", back.Output);
            var saves = new[] { Game(stock), Game(brp), Game(Path.Combine(back.Dir, "back.sfs")) };
            string[] providers = { "stock", "brp", "stock" };
            foreach (uint part in new[] { Bob, Ada })
                for (int i = 0; i < 3; i++)
                {
                    var container = Container(saves[i], part);
                    Assert.Equal(providers[i], container.GetValue("koffeePowerProvider"));
                    Assert.Equal("1", container.GetValue("koffeePowerSchema"));
                    Assert.Equal("Running", container.GetValue("state"));
                    Assert.Equal(Container(saves[0], part).GetValue("runId"), container.GetValue("runId"));
                    if (i > 0) Assert.True(Points(container) > Points(Container(saves[i - 1], part)), $"{part} after move {i}");
                }
        }

        // ---- the rules the jobs rest on ----

        [Fact]
        public void AtLoadOnlyACheckpointStampedByTheOtherProviderOrUnreadablyIsRebasedWithoutCredit()
        {
            // Without a context binding and with Komfort off nothing else breaks the span from the saved checkpoint to
            // the load time (600 s later), so only the save's stamp decides whether it is credited.
            string dir = KoffeeHostRun.TempDir();
            string plain = Regex.Replace(started.Value, @"\n\t+context(BindingVersion|Body|Situation) = [^\n]*", "")
                .Replace("SystemEnabled = True", "SystemEnabled = False");
            plain = Regex.Replace(plain, @"(FLIGHTSTATE\n\t\{\n\t\tUT = )([0-9.]+)",
                m => m.Groups[1].Value + (double.Parse(m.Groups[2].Value, Inv) + 600).ToString("R", Inv));
            const string Stamp = "koffeePowerSchema = 1\n\t\t\t\t\tkoffeePowerProvider = stock";
            var stamps = new[] { ("stock", Stamp), ("unstamped", ""), ("brp", Stamp.Replace("stock", "brp")), ("schema", Stamp.Replace("1", "2")),
                ("twice", Stamp + "\n\t\t\t\t\tkoffeePowerProvider = stock") };
            string script = "";
            foreach (var (name, stamp) in stamps)
            {
                Write(dir, name + ".sfs", plain.Replace(Stamp, stamp));
                script += $"load {Path.Combine(dir, name + ".sfs")}\nrun 1\nsave $TMP/{name}.sfs\n";
            }
            var run = KoffeeHostRun.Run(script);
            Assert.Equal(0, run.Code);
            var saved = Game(Path.Combine(dir, "stock.sfs"));
            double Gain(string name, uint part) => Points(Container(Game(Path.Combine(run.Dir, name + ".sfs")), part)) - Points(Container(saved, part));
            foreach (var (name, _) in stamps)
            {
                var loaded = Game(Path.Combine(run.Dir, name + ".sfs"));
                foreach (uint part in new[] { Bob, Ada })
                {
                    var container = Container(loaded, part);
                    Assert.Equal("stock", container.GetValue("koffeePowerProvider"));
                    Assert.Equal("1", container.GetValue("koffeePowerSchema"));
                    Assert.True(Checkpoint(container) >= double.Parse(loaded.GetNode("FLIGHTSTATE").GetValue("UT"), Inv) - 1);
                    // The stock stamp matches the stock provider, as does no stamp (a save from before the stamp): the 600 s
                    // are research time. Any other stamp moves the checkpoint to the load time first, so only the second
                    // that passes after it is credited.
                    double gain = Gain(name, part), stock = Gain("stock", part);
                    Assert.True(name == "stock" || name == "unstamped" ? gain > 0 && gain > 0.99 * stock : gain < stock / 100, $"{name}: {part}");
                }
            }
        }

        [Fact]
        public void AContainerWhoseCategoryChangedIsLeftAloneAndAScientistHoldsOnlyOneLabSlot()
        {
            string dir = KoffeeHostRun.TempDir(), save = started.Value;
            string category = Write(dir, "category.sfs", Edit(save, Ada, "researchCategory = MaterialsChemistry", "researchCategory = Biology"));
            string twice = Write(dir, "twice.sfs", Edit(Edit(save, Ada, "assignedKerbalName = Ada Kerman", "assignedKerbalName = Bob Kerman"),
                Ada, "runStartUT = 1000", "runStartUT = 1005"));
            var run = KoffeeHostRun.Run($"load {category}\nrun 600 4\nsave $TMP/category.sfs\nload {twice}\nrun 600 4\nprint inbox\nsave $TMP/twice.sfs\n");
            Assert.Equal(0, run.Code);
            var before = Game(Path.Combine(dir, "category.sfs"));
            var after = Game(Path.Combine(run.Dir, "category.sfs"));
            Assert.Single(Regex.Matches(run.Output, Regex.Escape("[error] [Koffee] Background research category does not match its catalog definition.")));
            Assert.Equal(Checkpoint(Container(before, Ada)), Checkpoint(Container(after, Ada)));
            Assert.Equal(Points(Container(before, Ada)), Points(Container(after, Ada)));
            Assert.True(Points(Container(after, Bob)) > Points(Container(before, Bob)));
            // Both runs name Bob: the one started later gets no slot and earns nothing.
            Assert.Single(Regex.Matches(run.After("print inbox"), "No free laboratory slot"));
            var shared = Game(Path.Combine(run.Dir, "twice.sfs"));
            Assert.True(Points(Container(shared, Bob)) > Points(Container(before, Bob)));
            Assert.Equal(Points(Container(before, Ada)), Points(Container(shared, Ada)));
        }

        [Fact]
        public void TheProviderIsChosenOnceByTheChecksOfTheModsApiAndAFailingChoiceFallsBackToStock()
        {
            // The mod's assembly (built beside the tests) has every type and member the core uses; one of its name has none.
            Assembly brp = Assembly.Load(StationBrpApi.AssemblyName),
                bare = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName(StationBrpApi.AssemblyName), AssemblyBuilderAccess.Run);
            string detail = null;
            var selection = new StationPowerProviderSelection();
            Assert.Throws<InvalidOperationException>(() => selection.Provider);
            Assert.Equal(StationPowerProviderKind.Brp, selection.Initialize(() => StationBrpApi.Compatible(new[] { brp }, out detail)));
            Assert.Equal(StationPowerProviderKind.Brp, selection.Initialize(() => StationBrpApi.Compatible(new[] { bare }, out detail)));
            Assert.Equal(brp.FullName, detail);
            Assert.Equal("", selection.Failure);

            Assert.Equal(StationPowerProviderKind.Stock, new StationPowerProviderSelection().Initialize(() => StationBrpApi.Compatible(new[] { bare }, out detail)));
            Assert.StartsWith("BRP API is unavailable: TypeLoadException", detail);
            var failing = new StationPowerProviderSelection();
            Assert.Equal(StationPowerProviderKind.Stock, failing.Initialize(() => StationBrpApi.Compatible(null, out _)));
            Assert.True(failing.Initialized);
            Assert.Contains("ArgumentNullException", failing.Failure);

            var nested = new StationPowerProviderSelection();
            Assert.Equal(StationPowerProviderKind.Stock, nested.Initialize(() => nested.Initialize(() => StationBrpApi.Compatible(new[] { brp }, out _)) == StationPowerProviderKind.Brp));
            Assert.Contains("already in progress", nested.Failure);
        }
    }
}
