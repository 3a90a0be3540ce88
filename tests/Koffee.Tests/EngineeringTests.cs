/*
 * Engineering tests check that engineers lower the electric draw of listed drills and converters,
 * with a saving set by score, coffee and comfort. Scenario tests run scripts through
 * KoffeeHostRun, or through RunInstalled, which first copies the install so a test can edit its
 * config files. They then compare battery levels, window text, readout lines and log lines. Rule
 * tests call the settings parser, target registry, module filter, recipe discount and diagnostics
 * throttle directly. The diagnostics test changes the static Enabled and Clock and restores them
 * in a finally block, because later tests share that state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TalbeRel.Koffee;
using Xunit;

namespace Koffee.Tests
{
    /// <summary>Engineers lower the power of listed drills and converters, buy an optional coffee, the power diagnostics
    /// log, and the power-readout mod shows the discounted draw.</summary>
    public class EngineeringTests
    {
        const string Data = "tests/Koffee.Tests/Data/Engineering/";
        /// <summary>
        /// Loads the miner save, enters flight and starts both the drill and the ISRU converter, so
        /// later script lines can just run time forward.
        /// </summary>
        const string Miner = "load " + Data + "miner.sfs\nscene FLIGHT\n" +
            "event RadialDrill ModuleResourceHarvester StartResourceConverter\nevent ISRU ModuleResourceConverter StartResourceConverter\n";
        /// <summary>
        /// Opens the Koffee app, expands its Engineering section and prints the screen for
        /// run.After("screen").
        /// </summary>
        const string EngineeringWindow = "click TalbeRel/Koffee/Icons/KoffeeApp\nclick ▶ Engineering\nscreen\n";
        /// <summary>
        /// Opens the power-readout mod through its toolbar icon; this works only when that mod is
        /// loaded.
        /// </summary>
        const string Readout = "click toolbar_icon\nscreen\n";
        /// <summary>
        /// Starts the lab's converter and the drill on the station save.
        /// </summary>
        const string Station = "load " + Data + "station.sfs\nscene FLIGHT\nevent KoffeeLab ModuleScienceConverter StartResourceConverter\n" +
            "event RadialDrill ModuleResourceHarvester StartResourceConverter\n";

        [Fact]
        public void EngineersAboardLowerTheDrillAndConverterDrawAndBuyACoffeeEach()
        {
            // Runs five seconds, prints the vessel's resources, then opens the engineering window.
            var run = KoffeeHostRun.Run(Miner + "run 5\nprint vessel\n" + EngineeringWindow);
            Assert.Equal(0, run.Code);
            Assert.Contains("Consumed 1 whole cup(s) for Bill Kerman", run.After("run 5"));
            Assert.Contains("Consumed 1 whole cup(s) for Dan Kerman", run.After("run 5"));
            // 300 EC less 5 s of 15 + 30 EC/s at 10 % and 11 % off (the first frame at stock draw): 98.9 left, not 75.
            Assert.Contains("batteryPack [400007] crew: ; ElectricCharge 98.90/100.00", run.After("print vessel"));
            Assert.Contains("KoffeeTank [400008] crew: ; Koffee 98.00/100.00", run.After("print vessel"));
            var window = run.After("screen");
            // With the default 0.03 per point and 0.03 for coffee, Bill's 9 points give (0.27 +
            // 0.03) × 0.333 ≈ 10 %. Dan's 10 points give (0.30 + 0.03) × 0.333 ≈ 11 %.
            Assert.Contains("Bill Kerman — Extraction 9/10: saves 10 % power (Kaffeinated, Komfort 33.3 %)", window);
            // The actual draws are 15 × 0.90 = 13.5 EC/s and 30 × 0.89 = 26.7 EC/s.
            Assert.Contains("Power: 15 EC/s nominal, 13.5 EC/s actual", window);
            Assert.Contains("Dan Kerman — Refining 10/10: saves 11 % power (Kaffeinated, Komfort 33.3 %)", window);
            Assert.Contains("Power: 30 EC/s nominal, 26.7 EC/s actual", window);
            // Power diagnostics are off in the shipped settings, so no such log lines appear.
            Assert.DoesNotContain("[EngineeringPower]", run.Output);
        }

        [Fact]
        public void AnUnlistedConverterDrawsStockPowerAndItsEngineerBuysNoCoffee()
        {
            // Edit flips the converter target's enabled flag in the installed Engineering.cfg,
            // leaving only the drill target.
            var run = RunInstalled(Miner + "run 5\nprint vessel\n" + EngineeringWindow,
                gameData => Edit(gameData, "TalbeRel/Koffee/Engineering.cfg", cfg =>
                    cfg.Replace("experienceEffect = ConverterSkill\n\tenabled = true", "experienceEffect = ConverterSkill\n\tenabled = false")));
            Assert.Equal(0, run.Code);
            Assert.Contains("Loaded 1 engineering targets.", run.Output);
            // Dan's only activity is the unlisted converter, so he buys no cup and is not named in
            // the consumption lines.
            Assert.DoesNotContain("Dan Kerman", run.After("run 5"));
            // 300 EC less 5 s of 15 EC/s at 10 % off and 30 EC/s at stock draw.
            Assert.Contains("batteryPack [400007] crew: ; ElectricCharge 82.47/100.00", run.After("print vessel"));
            Assert.Contains("Power: 15 EC/s nominal, 13.5 EC/s actual", run.After("screen"));
            Assert.DoesNotContain("Convert-O-Tron 250", run.After("screen"));
        }

        [Fact]
        public void TheEngineerLeavesTheLastCupForAScientistWhoStillNeedsOne()
        {
            // Ada's experiment runs but waits for an allowed body, so she has no coffee yet; one cup is aboard.
            var script = "load {0}\nscene FLIGHT\nevent RadialDrill ModuleResourceHarvester StartResourceConverter\nrun 3\nprint vessel\n";
            var run = KoffeeHostRun.Run(string.Format(script, Data + "cups.sfs"));
            Assert.Equal(0, run.Code);
            // Ada's experiment reports the wrong body, so she has had no cup yet, and the engineer
            // leaves the single cup for her.
            Assert.Contains("Wrong celestial body", run.After("print vessel"));
            Assert.DoesNotContain("Consumed", run.Output);
            Assert.Contains("KoffeeTank [200005] crew: ; Koffee 1.00/100.00", run.After("print vessel"));
            // With a second cup aboard, the engineer buys one.
            string file = Path.Combine(KoffeeHostRun.TempDir(), "two.sfs");
            // The copy differs only in the tank amount, 1 raised to 2, so the spare cup is free
            // for the engineer.
            File.WriteAllText(file, File.ReadAllText(Path.Combine(KoffeeHostRun.Root, Data, "cups.sfs"))
                .Replace("name = Koffee\n\t\t\t\t\tamount = 1\n", "name = Koffee\n\t\t\t\t\tamount = 2\n"));
            var two = KoffeeHostRun.Run(string.Format(script, file));
            Assert.Contains("Consumed 1 whole cup(s) for Bill Kerman", two.After("run 3"));
        }

        [Fact]
        public void PowerDiagnosticsLogTheFactsOfEachConsumersDebitOncePerThrottleWindow()
        {
            // Sets the manager's engineerCandidate field to Bill before AssignEngineer, then runs
            // one second with diagnostics switched on in the installed Settings.cfg.
            var run = RunInstalled(Station + "field KoffeeExperimentManager ModuleKoffeeExperimentManager engineerCandidate Bill Kerman\n" +
                "event KoffeeExperimentManager ModuleKoffeeExperimentManager AssignEngineer\nrun 1\n", gameData => Edit(gameData, "TalbeRel/Koffee/Settings.cfg",
                cfg => cfg.Replace("engineeringPowerDiagnostics = false", "engineeringPowerDiagnostics = true")));
            Assert.Equal(0, run.Code);
            // Only loaded-stock lines from the first frame's window [1000, 1000.02] are kept, and
            // one line is expected for each of the two consumers.
            var lines = run.After("run 1").Split('\n').Where(l => l.StartsWith("[log] [Koffee][EngineeringPower] route=loaded-stock UT=[1000,1000.02] ")).ToList();
            Assert.Equal(2, lines.Count);
            // The lab's 1.5 EC/s on station power, less Bill's Systems 2 × 0.03 × Komfort 0.508 (0.5 × 5 seats with the lab's for 4
            // crew, climate, air and the home link at 0.1 each) with no cup yet: 3.05 % off.
            Assert.Contains("module=ModuleKoffeePowerConsumer#3:", lines[0]);
            Assert.Contains("engineer=Bill Kerman score=2 stockLevel=2 coffee=False komfort=0.508333333 saving=0.0305 ", lines[0]);
            // 1.5 × (1 − 0.0305) = 1.45425 EC per work-second.
            Assert.Contains("nominalCoeff=1.5EC/work-s adjustedCoeff=1.45425EC/work-s", lines[0]);
            // Over the 0.02 s frame, 1.45425 × 0.02 ≈ 0.029085 EC is requested, and all of it is
            // received in one receipt.
            Assert.Contains("physicalRequested=0.0290849993EC physicalReceived=0.0290849993EC receipts=1", lines[0]);
            // The drill's first frame is its baseline, at stock draw.
            Assert.Contains("module=ModuleResourceHarvester#0:", lines[1]);
            Assert.Contains("reason=first-baseline result=work", lines[1]);
            Assert.Contains(" activity=Extraction engineer=", lines[1]);
            // The drill's baseline frame asks for the stock 15 EC/s × 0.02 s ≈ 0.3 EC.
            Assert.Contains("physicalRequested=0.299999993EC physicalReceived=0.299999993EC receipts=1 observation=Part.RequestResource-return", lines[1]);
        }

        [Fact]
        public void ASecondEngineeringSettingsNodeDisablesSavingsAndDiagnostics()
        {
            // Diagnostics are switched on, and a second settings node is added in its own file;
            // the duplicate node must then disable both savings and logging.
            var run = RunInstalled(Miner + "run 5\nprint vessel\n", gameData =>
            {
                Edit(gameData, "TalbeRel/Koffee/Settings.cfg", cfg => cfg.Replace("engineeringPowerDiagnostics = false", "engineeringPowerDiagnostics = true"));
                File.WriteAllText(Path.Combine(gameData, "TalbeRel/Koffee/MoreSettings.cfg"), "KOFFEE_ENGINEERING_SETTINGS\n{\n\taffinityPerPoint = 0.1\n}\n");
            });
            Assert.Contains("[error] [Koffee] Exactly one KOFFEE_ENGINEERING_SETTINGS is required; engineering contributions disabled.", run.Output);
            Assert.DoesNotContain("[EngineeringPower]", run.Output);
            Assert.DoesNotContain("Consumed", run.Output);
            // 300 EC less 5 s of 45 EC/s at stock draw.
            Assert.Contains("batteryPack [400007] crew: ; ElectricCharge 75.00/100.00", run.After("print vessel"));
        }

        [Fact]
        public void ThePowerReadoutShowsTheDiscountedConvertersAndTheLabOnce()
        {
            // Starts the converter as well, runs five seconds and opens the readout with the
            // DynamicBatteryStorage stub loaded.
            var script = Station + "event ISRU ModuleResourceConverter StartResourceConverter\nrun 5\n" + Readout;
            var run = KoffeeHostRun.Run(script, "DynamicBatteryStorage");
            Assert.Equal(0, run.Code);
            var readout = run.After("screen");
            Assert.Contains("=== Power: Koffee Station ===", readout);
            // The lab's draw is shown once, on the Koffee consumer, with the science converter at
            // zero; the net line sums −1.50 − 12.71 − 26.80 = −41.01.
            Assert.Contains("Koffee Station Laboratory (ModuleScienceConverter): 0.00 EC/s", readout);
            Assert.Contains("Koffee Station Laboratory (ModuleKoffeePowerConsumer): -1.50 EC/s", readout);
            Assert.Contains("Drill-O-Matic Junior Mining Excavator (ModuleResourceHarvester): -12.71 EC/s", readout);
            Assert.Contains("Convert-O-Tron 250 (ModuleResourceConverter): -26.80 EC/s", readout);
            Assert.Contains("Net: -41.01 EC/s", readout);

            // Without the mod there is no readout.
            var without = KoffeeHostRun.Run(script);
            // The same script without the mod logs its absence, and the readout click then has no
            // target.
            Assert.Contains("[log] [Koffee][DBS] Absent; stock warp policy retained.", without.Output);
            Assert.Contains("[fail] nothing to click: toolbar_icon", without.Output);
        }

        [Fact]
        public void AKoffeeHandlerInstalledTwiceLeavesTheReadoutAtStockValues()
        {
            // Copying DynamicBatteryStorage.cfg puts the Koffee handler in the install twice. The
            // readout then shows the lab on its science converter and the drill at the full 15
            // EC/s.
            var run = RunInstalled(Station + "run 5\n" + Readout,
                gameData => File.Copy(Path.Combine(gameData, "TalbeRel/Koffee/DynamicBatteryStorage.cfg"), Path.Combine(gameData, "TalbeRel/Koffee/Copy.cfg")),
                "DynamicBatteryStorage");
            Assert.Equal(0, run.Code);
            var readout = run.After("screen");
            Assert.Contains("Koffee Station Laboratory (ModuleScienceConverter): -1.50 EC/s", readout);
            Assert.Contains("Koffee Station Laboratory (ModuleKoffeePowerConsumer): 0.00 EC/s", readout);
            Assert.Contains("Drill-O-Matic Junior Mining Excavator (ModuleResourceHarvester): -15.00 EC/s", readout);
        }

        // ---- rules ----

        [Fact]
        public void ContributionGrowsWithScoreAndCoffeeScaledByComfortAndCapped()
        {
            // Only the cap changes; per point and coffee keep the 0.03 defaults from the Settings
            // helper.
            var settings = Settings(("maximumSaving", "0.2"));
            // 3 × 0.03 = 0.09; coffee adds 0.03 for 0.12, and comfort 0.5 and 0.25 scale that to
            // 0.06 and 0.03.
            Assert.Equal(0.09, settings.Contribution(3, false, 1), 9);
            Assert.Equal(0.12, settings.Contribution(3, true, 1), 9);
            Assert.Equal(0.06, settings.Contribution(3, true, 0.5), 9);
            Assert.Equal(0.03, settings.Contribution(3, true, 0.25), 9);
            // Capped: coffee no longer raises the saving, so no optional cup is worth buying.
            Assert.Equal(0.2, settings.Contribution(9, false, 1), 9);
            Assert.Equal(settings.Contribution(9, false, 1), settings.Contribution(9, true, 1));
            // Scores outside 1..10 and an unknown comfort give nothing.
            Assert.Equal(0, settings.Contribution(0, true, 1));
            Assert.Equal(0, settings.Contribution(11, true, 1));
            Assert.Equal(0, settings.Contribution(5, true, double.NaN));
            Assert.Equal(0, EngineeringKoffeeSettings.Disabled.Contribution(5, true, 1));
        }

        [Fact]
        public void SettingsNeedExactlyOneNodeAndFallBackPerInvalidValue()
        {
            // An empty node list disables engineering and returns the single error text.
            Assert.False(EngineeringKoffeeSettings.Parse(new List<IReadOnlyDictionary<string, string>>(), out var none).Enabled);
            Assert.Contains("Exactly one KOFFEE_ENGINEERING_SETTINGS is required; engineering contributions disabled.", none);
            // Each rejected value falls back to its own default with one warning, and the settings
            // stay enabled.
            var settings = Settings(out var warnings, ("affinityPerPoint", "0.5"), ("maximumSaving", "x"));
            Assert.True(settings.Enabled);
            Assert.Equal(0.03, settings.PerPoint);
            Assert.Equal(0.95, settings.MaximumSaving);
            Assert.Equal(new[] { "Invalid affinityPerPoint; using 0.03", "Invalid maximumSaving; using 0.95" }, warnings);
        }

        [Fact]
        public void TargetsMatchTheExactFamilyPartAndEffectAndTheFirstCopyOfANameWins()
        {
            // Of the five entries, only the drill survives. The first ISRU copy is disabled and
            // wins over the enabled duplicate. The lab has an unsupported module type, and the
            // empty name is rejected.
            var registry = EngineeringTargetRegistry.Parse(new[]
            {
                Target("ISRU", "ISRU", "ModuleResourceConverter", "ConverterSkill", "false"),
                Target("ISRU", "ISRU", "ModuleResourceConverter", "ConverterSkill", "true"),
                Target("Drill", "RadialDrill", "ModuleResourceHarvester", "DrillSkill", null),
                Target("Lab", "KoffeeLab", "ModuleScienceConverter", "ScienceSkill", null),
                Target("", "X", "ModuleResourceConverter", "ConverterSkill", null),
            }, out var warnings);
            Assert.Equal(1, registry.Count);
            // Matching needs the exact family, part name and effect; a lower-case part name or the
            // wrong family fails.
            Assert.True(registry.Matches(EngineeringModuleFamily.ResourceHarvester, "RadialDrill", "DrillSkill"));
            Assert.False(registry.Matches(EngineeringModuleFamily.ResourceHarvester, "radialdrill", "DrillSkill"));
            Assert.False(registry.Matches(EngineeringModuleFamily.ResourceConverter, "RadialDrill", "DrillSkill"));
            // ISRU does not match, because the first copy, which was kept, has enabled = false.
            Assert.False(registry.Matches(EngineeringModuleFamily.ResourceConverter, "ISRU", "ConverterSkill"));
            Assert.Equal(new[]
            {
                "Ignoring KOFFEE_ENGINEERING_TARGET 'ISRU': duplicate name.",
                "Ignoring engineering target 'Lab': unsupported module type in field 'module': 'ModuleScienceConverter'.",
                "Ignoring KOFFEE_ENGINEERING_TARGET #4: field 'name' has invalid value ''.",
            }, warnings);
            // Only the exact stock pair has a family; the lab's converter and derived types have none.
            Assert.True(EngineeringModuleFilter.TryFamily(typeof(ModuleResourceConverter), out var family));
            Assert.Equal(EngineeringModuleFamily.ResourceConverter, family);
            Assert.False(EngineeringModuleFilter.TryFamily(typeof(ModuleScienceConverter), out _));
            Assert.False(EngineeringModuleFilter.TryFamily(typeof(BaseConverter), out _));
        }

        [Fact]
        public void DiscountLowersOnlyElectricChargeInputsUpToNinetyFivePercent()
        {
            // The recipe has Ore 0.5 and ElectricCharge 30 as inputs, LiquidFuel 0.45 as output
            // and a fill amount of 0.5.
            var recipe = new ConversionRecipe { FillAmount = 0.5 };
            recipe.Inputs.Add(new ResourceRatio("Ore", 0.5, false, ResourceFlowMode.NULL));
            recipe.Inputs.Add(new ResourceRatio("ElectricCharge", 30, false, ResourceFlowMode.NULL));
            recipe.Outputs.Add(new ResourceRatio("LiquidFuel", 0.45, false, ResourceFlowMode.NULL));
            // At 10 % the charge falls from 30 to 27, while Ore, the output and the fill amount
            // stay as they were.
            var discounted = EngineeringKoffeeService.Discount(recipe, 0.1);
            Assert.Equal(new[] { 0.5, 27 }, discounted.Inputs.Select(r => Math.Round(r.Ratio, 9)));
            Assert.Equal(0.45, discounted.Outputs.Single().Ratio);
            Assert.Equal(0.5, discounted.FillAmount);
            // A saving of 2 is capped at 0.95, leaving 30 × 0.05 = 1.5.
            Assert.Equal(1.5, Math.Round(EngineeringKoffeeService.Discount(recipe, 2).Inputs[1].Ratio, 9));
            // A zero or NaN saving returns the same recipe instance rather than a copy.
            Assert.Same(recipe, EngineeringKoffeeService.Discount(recipe, 0));
            Assert.Same(recipe, EngineeringKoffeeService.Discount(recipe, double.NaN));
        }

        [Fact]
        public void DiagnosticsLogAConsumerAtMostEveryEightSecondsWithTheStatesSeenMeanwhile()
        {
            var logged = new List<string>();
            double now = 100;
            // Collects only engineering-power lines written to the debug log; the lock guards the
            // shared list.
            Action<UnityEngine.Debug.Entry> watch = e => { if (e.Text.StartsWith("[Koffee][EngineeringPower] ")) lock (logged) logged.Add(e.Text); };
            // The real clock is saved so the finally block can restore it.
            var clock = EngineeringPowerDiagnostics.Clock;
            UnityEngine.Debug.Written += watch;
            try
            {
                EngineeringPowerDiagnostics.Enabled = true;
                EngineeringPowerDiagnostics.Clock = () => now;
                object consumer = new object(), other = new object();
                // At t = 100 the first call for a consumer logs at once. At t = 104, two calls for
                // the same consumer are held back, while a different consumer logs on its own. At
                // t = 108, eight seconds after the first log, the next line reports both held
                // calls.
                EngineeringPowerDiagnostics.Solver(consumer, "a", () => "first");
                now = 104;
                EngineeringPowerDiagnostics.Solver(consumer, "b", () => "second");
                EngineeringPowerDiagnostics.Solver(consumer, "b", () => "second");
                EngineeringPowerDiagnostics.Solver(other, "a", () => "other");
                now = 108;
                EngineeringPowerDiagnostics.Solver(consumer, "c", () => "third");
            }
            finally
            {
                UnityEngine.Debug.Written -= watch;
                EngineeringPowerDiagnostics.Enabled = false;
                EngineeringPowerDiagnostics.Clock = clock;
                EngineeringPowerDiagnostics.Clear();
            }
            const string tail = " (one exact interval; no averaging across states)";
            Assert.Equal(new[]
            {
                "[Koffee][EngineeringPower] first suppressed=0 stateChanges=1" + tail,
                "[Koffee][EngineeringPower] other suppressed=0 stateChanges=1" + tail,
                "[Koffee][EngineeringPower] third suppressed=2 stateChanges=2 recentStates=[b;c] (last four only)" + tail,
            }, logged);
        }

        // ---- helpers ----

        static EngineeringKoffeeSettings Settings(params (string key, string value)[] values) => Settings(out _, values);
        static EngineeringKoffeeSettings Settings(out IReadOnlyList<string> warnings, params (string key, string value)[] values)
        {
            // The node starts from valid values for every key; the given pairs then replace
            // individual entries.
            var node = new Dictionary<string, string>
            {
                ["affinityPerPoint"] = "0.03", ["kaffeinatedExtra"] = "0.03", ["maximumSaving"] = "0.95", ["maintenanceHours"] = "1278",
                ["maintenanceSeconds"] = "45", ["degradedCapacity"] = "0.5",
            };
            foreach (var (key, value) in values) node[key] = value;
            return EngineeringKoffeeSettings.Parse(new[] { node }, out warnings);
        }

        /// <summary>
        /// A null enabled value stands for an entry that has no enabled key.
        /// </summary>
        static IReadOnlyDictionary<string, string> Target(string name, string part, string module, string effect, string enabled) =>
            new Dictionary<string, string> { ["name"] = name, ["part"] = part, ["module"] = module, ["experienceEffect"] = effect, ["enabled"] = enabled };

        /// <summary>
        /// The assertion makes a Replace that matched nothing fail the test, rather than letting it
        /// run on an unchanged install.
        /// </summary>
        internal static void Edit(string gameData, string file, Func<string, string> change)
        {
            string path = Path.Combine(gameData, file), text = File.ReadAllText(path), changed = change(text);
            Assert.NotEqual(text, changed);
            File.WriteAllText(path, changed);
        }

        /// <summary>Runs the start from a copy of the install (the host, the game's, the plug-in's and the named mods'
        /// GameData) whose GameData the edit changed, as a modder edits a config file.</summary>
        internal static KoffeeHostRun.Result RunInstalled(string script, Action<string> editGameData, params string[] mods)
        {
            string dir = KoffeeHostRun.TempDir(), install = Path.Combine(dir, "install"), root = KoffeeHostRun.Root;
            // The build configuration is read from the test's own output path, so the host binary
            // copied is the matching Release or Debug build.
            string config = AppContext.BaseDirectory.Contains(Path.DirectorySeparatorChar + "Release" + Path.DirectorySeparatorChar) ? "Release" : "Debug";
            Copy(Path.Combine(root, "example", "KoffeeHost", "bin", config, "net10.0"), Path.Combine(install, "bin"));
            // Copies the plug-in's GameData, the game stub and each named mod stub that exists,
            // keeping their paths under the install.
            foreach (var folder in new[] { "GameData", "stubs/Game/GameData" }.Concat(mods.Select(m => "stubs/" + m + "/GameData")))
                if (Directory.Exists(Path.Combine(root, folder))) Copy(Path.Combine(root, folder), Path.Combine(install, folder));
            File.WriteAllText(Path.Combine(install, "Koffee.sln"), "");
            editGameData(Path.Combine(install, "GameData"));
            // $TMP in the script becomes this run's folder, where saves are also written, so a
            // test can read them back through Result.Dir.
            File.WriteAllText(Path.Combine(dir, "commands.txt"), script.Replace("$TMP", dir));
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = root };
            // The arguments are the host DLL, the saves folder, one --mod pair per mod and, last,
            // the command file.
            foreach (var arg in new[] { Path.Combine(install, "bin", "KoffeeHost.dll"), "--saves", dir }
                .Concat(mods.SelectMany(m => new[] { "--mod", m })).Append(Path.Combine(dir, "commands.txt")))
                info.ArgumentList.Add(arg);
            using var process = Process.Start(info);
            // Standard error is read asynchronously while standard output is read to the end, so
            // neither redirected pipe can fill up and stall the host.
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            // 300 000 ms is five minutes; on timeout the host and its child processes are killed
            // before the exception is thrown.
            if (!process.WaitForExit(300_000)) { process.Kill(true); throw new TimeoutException("host timed out"); }
            return new KoffeeHostRun.Result(process.ExitCode, output + error.Result, dir);
        }

        static void Copy(string from, string to)
        {
            // The whole tree is copied with relative paths kept; File.Copy without overwrite
            // throws if a target file already exists.
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }
    }
}
