/*
 * Covers career salary, the recovery science bonus and the settings pages. Scripted host runs are
 * checked on their dialog rows, funds, reputation and the .sfs files they save. Unit tests cover
 * KerbalSalaryEntry, KerbalSalaryLedger, RecoveryBonusLedger and the three game-parameter pages.
 * The host runs load saves under Data/Salary or the example folder, then issue settings, run,
 * recover and save commands, with saves going to $TMP. Their output is read back by splitting at
 * echoed commands, or by reading the files in run.Dir. The unit tests pin the rules the runs
 * depend on: days counted in started 21600-second days, ledger renames and deaths, staged bonuses
 * paid once, and interval histories that keep old rules for time before each acceptance.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TalbeRel.Koffee;
using Xunit;

namespace Koffee.Tests
{
    /// <summary>Career salary with its recovery dialog rows, the recovery science bonus, and the Koffee, Komfort and Deadly
    /// difficulty settings pages taking effect from acceptance.</summary>
    public class SalaryRecoveryTests
    {
        /// <summary>
        /// The career save serves the salary and Deadly tests; the science save serves the recovery
        /// bonus tests.
        /// </summary>
        const string Career = "tests/Koffee.Tests/Data/Salary/career.sfs", Science = "tests/Koffee.Tests/Data/Salary/science.sfs";
        /// <summary>
        /// Reads a data file relative to the repository root, so a test can write an altered copy
        /// to a temporary folder.
        /// </summary>
        static string Data(string path) => File.ReadAllText(Path.Combine(KoffeeHostRun.Root, path));
        /// <summary>
        /// Parses the first "UT: number" in the output with the invariant culture, so the decimal
        /// point reads the same in any locale. With no match, the captured value is empty and
        /// double.Parse throws.
        /// </summary>
        static double Ut(string output) => double.Parse(Regex.Match(output, @"UT: ([\d.]+)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);

        // ---- the jobs, from the host ----

        [Fact]
        public void SalaryFixedAtLaunchIsChargedOnHomeRecoveryAsDialogRows()
        {
            // Base 10 and 3 per level are accepted before launch; base 16 is accepted only after
            // staging. About 30000 s pass before the recoveries. 30000 / 21600 is about 1.39,
            // which counts as 2 started days.
            var run = KoffeeHostRun.Run($@"load {Career}
settings open
settings set KoffeeGameParameters.SalaryBase 10
settings set KoffeeGameParameters.SalaryPerLevel 3
settings accept
scene EDITOR
build crewCabin
seat Bob_Kerman crewCabin
seat Lisa_Kerman crewCabin
seat Zed_Kerman crewCabin
launch
stage
settings open
settings set KoffeeGameParameters.SalaryBase 16
settings accept
run 30000 5
recover ""Untitled Space Craft""
screen
print funds
recover ""Mun Lander""
screen
");
            Assert.Equal(0, run.Code);
            // 2 started days; Bob (level 2) at 10 + 3 x 2, Lisa (level 0) at 10: the rates of launch time, not the later 16.
            string dialog = run.Output.Split("> screen")[1];
            // Bob is level 2, so his rate is 10 + 3 × 2 = 16. Over 2 days that is 32, and Lisa's 2
            // × 10 makes 20, for 52 in all.
            Assert.Matches(@"recovery Bob Kerman .*\nrecovery Salary: 2.00 days at 16.00 per day, 32.00 funds\n", dialog);
            Assert.Matches(@"recovery Lisa Kerman .*\nrecovery Salary: 2.00 days at 10.00 per day, 20.00 funds\n", dialog);
            // The tourist has no row; the total closes the crew list; the funds row nets the parts' value.
            Assert.Matches(@"recovery Zed Kerman .*\nrecovery Crew salaries: -52.00\n", dialog);
            // In these patterns "." matches any character, so the separator used in 4000.00 is not
            // pinned. Net is 4000 − 52 = 3948.
            Assert.Matches(@"Recovered 4.000.00, salaries -52.00, net 3.948.00", dialog);
            // The career save starts at 30 funds (see the next test), and 30 + 3948 = 3978.
            Assert.Contains("funds: 3978.00", run.After("print funds"));
            // A vessel recovered away from the home planet keeps its crew's pay running.
            string mun = run.Output.Split("> recover \"Mun Lander\"")[1];
            Assert.Contains("recovery Valentina Kerman", mun);
            Assert.DoesNotContain("Salary", mun);
        }

        [Fact]
        public void SalaryBelowTheFundsFloorShowsTheAmountActuallyCharged()
        {
            // Funds 30; from orbit nothing is paid back; Jebediah 3 days x 12 = 36, Dan 3 x 8 = 24.
            var run = KoffeeHostRun.Run($"load {Career}\nrecover \"Kerbin Orbiter\"\nscreen\nprint funds\n");
            Assert.Equal(0, run.Code);
            string dialog = run.After("screen");
            // Jebediah's 36 is cut to the 30 funds available, which leaves nothing for Dan's 24.
            // The total row shows what was charged, not the 60 that was owed.
            Assert.Contains("Salary: 3.00 days at 12.00 per day, 36.00 funds / Actually charged: 30.00", dialog);
            Assert.Contains("Salary: 3.00 days at 8.00 per day, 24.00 funds / Actually charged: 0.00", dialog);
            Assert.Contains("Crew salaries: -30.00", dialog);
            Assert.Contains("funds: 0.00", run.After("print funds"));
        }

        [Fact]
        public void DeadlyAcceptedMidGameCountsFromAcceptanceAndDeathForfeitsSalaryForReputation()
        {
            // Valentina has been on the Mun since UT 500 and the game stands at UT 50000 when Deadly is switched on.
            var run = KoffeeHostRun.Run($@"load {Career}
settings open
settings set DeadlyGameParameters.DeadlyEnabled true
settings accept
run 200000 5
run 200000 5
print ut
print reputation
run 200000 5
print reputation
save $TMP/a.sfs
");
            Assert.Equal(0, run.Code);
            // Warned critical only some 23 h after acceptance: the hours before it ran under the old rules.
            Assert.Contains("Crew aboard Mun Lander are in critical condition.", run.Output);
            // The printed UT must be past 50000 + 20 × 3600 = 122000.
            Assert.True(Ut(run.After("print ut")) > 50000 + 20 * 3600);
            Assert.Contains("reputation: 100.00", run.Output.Split("> print reputation")[1]);
            // Three salaried crew die (the tourist is left out): 5 % each, and no pay.
            foreach (var name in new[] { "Jebediah", "Dan", "Valentina" })
                Assert.Contains("[log] [Koffee] Salary forfeited on death: " + name + " Kerman", run.Output);
            Assert.DoesNotContain("forfeited on death: Tim", run.Output);
            // Three deaths at 5 % each: 100 × 0.95³ = 85.7375, shown as 85.74.
            Assert.Contains("reputation: 85.74", run.Output.Split("> print reputation")[2]);
            // The saved history ends an interval at UT 50000 with Deadly off, so the time before
            // acceptance stays under the old rules.
            Assert.Matches(@"DEADLY_INTERVAL\n\t+\{\n\t+untilUT = 50000\n\t+enabled = False", File.ReadAllText(Path.Combine(run.Dir, "a.sfs")));
        }

        [Fact]
        public void FinishedContainersLandedAtHomePayTheirBonusOnceAsDialogRows()
        {
            // The orbital vessel is recovered first and the landed one second, with a screen after
            // each and a save at the end.
            var run = KoffeeHostRun.Run($@"load {Science}
recover ""Orbital Return""
screen
recover ""Sample Return""
screen
save $TMP/a.sfs
");
            Assert.Equal(0, run.Code);
            // From orbit: stock science only.
            Assert.DoesNotContain("Koffee bonus: <<1>>", run.Output.Split("> recover \"Sample Return\"")[0]);
            // Landed on Kerbin: 25 % of each container's stock science (6 and 3), one row each, counted in the total.
            string dialog = run.After("screen");
            // 25 % of 6 is 1.5, and 25 % of 3 is 0.75, shown with one decimal as 0.8.
            Assert.Contains("recovery Koffee bonus: Crystal Growth  data 0, science 1.5", dialog);
            Assert.Contains("recovery Koffee bonus: Crystal Growth  data 0, science 0.8", dialog);
            // Earned 11.3 is 6 + 3 + 1.5 + 0.75 = 11.25 rounded to one decimal.
            Assert.Contains("Science earned: 11.3  Total science: 33.3", dialog);
            string save = File.ReadAllText(Path.Combine(run.Dir, "a.sfs"));
            Assert.Contains("key = 5b0a9c8d7e6f40312a4b5c6d7e8f9012:6c1b0a9d8e7f41233b5c6d7e8f901234", save);
            Assert.Contains("key = 7d2c1b0a9f8e42344c6d7e8f90123456:8e3d2c1b0a9f43455d7e8f9012345678", save);
            // Each paid container gets its own receipt entry, and exactly two are marked paid.
            Assert.Equal(2, Regex.Matches(save, "paid = True").Count);
        }

        [Fact]
        public void SettingsPagesTakeEffectFromAcceptanceAndKeepEarlierTime()
        {
            // The script accepts 1 seat per kerbal, a research multiplier of 2 then 50, and 4×
            // duration. It then switches Komfort off and tries to set 2 seats. Finally it saves,
            // reloads, builds a container in the editor, launches it and saves again.
            var run = KoffeeHostRun.Run(@"load example/KoffeeHost/saves/station.sfs
scene FLIGHT
click TalbeRel/Koffee/Icons/KoffeeApp
run 60
screen
settings open
settings set KomfortGameParameters.SeatsPerKerbal 1
settings set KoffeeGameParameters.ResearchSpeedMultiplier 2
settings set KoffeeGameParameters.ResearchSpeedMultiplier 50
settings set KoffeeGameParameters.ExperimentDuration 4×
settings accept
run 1
screen
settings open
settings set KomfortGameParameters.SystemEnabled false
settings set KomfortGameParameters.SeatsPerKerbal 2
settings accept
run 1
screen
save $TMP/a.sfs
load $TMP/a.sfs
scene EDITOR
build KoffeeCrystalGrowth
launch
save $TMP/b.sfs
");
            // komfort(i) takes the i-th screen chunk (chunk 0 is the text before the first screen)
            // and pulls out its Komfort line.
            string komfort(int i) => Regex.Match(run.Output.Split("> screen")[i], @"Komfort: .*").Value;
            // Komfort: fewer seats a kerbal raise it within a second of acceptance; off, it shows disabled.
            Assert.NotEqual(komfort(1), komfort(2));
            Assert.Equal("Komfort: Disabled", komfort(3));
            // A page switched off takes no more changes to its members.
            Assert.Contains("[fail] cannot set KomfortGameParameters.SeatsPerKerbal", run.Output);
            // The refused setting makes the run end with code 1, yet the later commands still
            // write both saves read below.
            Assert.Equal(1, run.Code);
            string a = File.ReadAllText(Path.Combine(run.Dir, "a.sfs")), b = File.ReadAllText(Path.Combine(run.Dir, "b.sfs"));
            // Earlier time keeps the rules it was played under: 3 seats until the first acceptance, 1 until the second.
            Assert.Matches(@"KOMFORT_INTERVAL\n\t+\{\n\t+untilUT = 1060\n\t+enabled = True\n\t+seats = 3", a);
            Assert.Matches(@"KOMFORT_INTERVAL\n\t+\{\n\t+untilUT = 1061[\d.]*\n\t+enabled = True\n\t+seats = 1", a);
            // Research speed: 50 is out of range and ignored; the old rate holds until the game is loaded again.
            Assert.Contains("ResearchSpeedMultiplier = 2\n", a);
            Assert.Contains("pendingPreviousRate = 1\n", a);
            // After the reload the pending rate becomes an interval at multiplier 1, ending at the
            // reload UT, and the pending key is gone.
            Assert.Matches(@"RESEARCH_RATE_INTERVAL\n\t+\{\n\t+untilUT = 1062[\d.]*\n\t+effectiveMultiplier = 1\n", b);
            Assert.DoesNotContain("pendingPreviousRate", b);
            // Experiment duration: a container launched afterwards needs 4 x 24 points, the station's keeps its 24.
            Assert.Contains("launchResearchPointsRequired = 96", b);
            Assert.Contains("launchResearchPointsRequired = 24", b);
        }

        // ---- rules and error paths the jobs rest on ----

        [Fact]
        public void RecoveryBonusIsLeftOutInCareerAndWhileASavedReceiptIsUnreadable()
        {
            // Writes two altered copies of the science save: one switched to career mode, and one
            // with a StationRecoveryScenario whose RECOVERY_BONUS entry has schema 2 and key x.
            string dir = KoffeeHostRun.TempDir(), career = Path.Combine(dir, "career.sfs"), broken = Path.Combine(dir, "broken.sfs");
            File.WriteAllText(career, Data(Science).Replace("Mode = SCIENCE_SANDBOX", "Mode = CAREER"));
            File.WriteAllText(broken, Data(Science).Replace("\tFLIGHTSTATE\n",
                "\tSCENARIO\n\t{\n\t\tname = StationRecoveryScenario\n\t\tscene = 7, 5, 8\n\t\tRECOVERY_BONUS\n\t\t{\n\t\t\tschema = 2\n\t\t\tkey = x\n\t\t}\n\t}\n\tFLIGHTSTATE\n"));
            // Both copies recover the landed vessel; neither shows a bonus row.
            var run = KoffeeHostRun.Run($"load {career}\nrecover \"Sample Return\"\nload {broken}\nrecover \"Sample Return\"\nsave $TMP/a.sfs\n");
            Assert.Equal(0, run.Code);
            Assert.DoesNotContain("Koffee bonus: <<1>>", run.Output);
            Assert.Contains("[error] [Koffee] Recovery receipt preserved; bonus payments disabled for this save.", run.Output);
            // The unreadable receipt is written back unchanged when the game is saved.
            Assert.Contains("RECOVERY_BONUS\n\t\t{\n\t\t\tschema = 2\n\t\t\tkey = x\n", File.ReadAllText(Path.Combine(run.Dir, "a.sfs")));
        }

        [Fact]
        public void SalaryCountsEveryStartedDayOnlyWhileEarningAndAliveAndFollowsRenames()
        {
            // Level 2, start UT 100, 10 per day, earning. At UT 100 no day has started; 21600 s is
            // exactly one day and pays 10, while one second more starts the second day and pays
            // 20.
            var entry = new KerbalSalaryEntry(2, 100, 10, true);
            Assert.Equal(0, entry.Amount(100));
            Assert.Equal(10, entry.Amount(100 + 21600));
            Assert.Equal(20, entry.Amount(100 + 21601));
            var ledger = new KerbalSalaryLedger();
            ledger.Start("Bob", 2, 100, 10, true);
            // Starting an existing name again keeps the first entry, so the rate stays 10 rather
            // than 99.
            ledger.Start("Bob", 5, 5000, 99, true);
            Assert.Equal(10, ledger.Entries["Bob"].DailyRate);
            // Switched off: time so far is kept, none is added.
            ledger.SetEnabled(false, 100 + 30000);
            Assert.Equal(20, ledger.Entries["Bob"].Amount(100 + 90000));
            ledger.SetEnabled(true, 100 + 90000);
            // On re-enabling, 13201 more seconds make 43201 s earned, which is just over 2 days
            // and counts as 3 started days: 30.
            Assert.Equal(30, ledger.Entries["Bob"].Amount(100 + 90000 + 13201));
            ledger.Rename("Bob", "Robert");
            Assert.False(ledger.Entries.ContainsKey("Bob"));
            ledger.Start("Lisa", 0, 100, 6, true);
            // Renaming onto a name already in the ledger throws and leaves both entries as they
            // were.
            Assert.Throws<InvalidOperationException>(() => ledger.Rename("Lisa", "Robert"));
            Assert.Equal(10, ledger.Entries["Robert"].DailyRate);
            Assert.Equal(6, ledger.Entries["Lisa"].DailyRate);
            // Die returns true only the first time, and a dead entry's amount is 0 even far in the
            // future.
            Assert.True(ledger.Die("Robert"));
            Assert.False(ledger.Die("Robert"));
            Assert.Equal(0, ledger.Entries["Robert"].Amount(1e6));
        }

        [Fact]
        public void SalaryLedgerLoadsOldSavesAndRejectsBrokenOnesWithoutLosingTheLiveLedger()
        {
            var ledger = new KerbalSalaryLedger();
            // This entry has no elapsedSeconds: 200 accrued at 100 per day gives 2 days, or 43200
            // s.
            ledger.Load(ConfigNode.Parse("SALARY\n{\nname = Val\ndepartureLevel = 2\nstartUT = 0\nlastUT = 0\ndailyRate = 100\naccrued = 200\nearning = False\ndead = False\n}\n"));
            Assert.Equal(43200, ledger.Entries["Val"].AccruedSeconds);
            // Dead and earning both true, or a non-boolean earning value, must throw, and the
            // ledger must keep only its previous entry.
            foreach (var broken in new[] { "dead = True\nearning = True", "dead = False\nearning = maybe" })
            {
                var node = ConfigNode.Parse("SALARY\n{\nname = Jeb\ndepartureLevel = 3\nstartUT = 0\nlastUT = 0\ndailyRate = 12\nelapsedSeconds = 0\naccrued = 0\n" + broken + "\n}\n");
                Assert.Throws<InvalidOperationException>(() => ledger.Load(node));
                Assert.Equal(new[] { "Val" }, ledger.Entries.Keys.ToArray());
            }
        }

        [Fact]
        public void RecoveryBonusIsAShareOfStockScienceStagedAndPaidOncePerContainerAndRun()
        {
            // 15 % of 1000 is 150. Negative science gives 0, and float.MaxValue × 1000 overflows,
            // which also gives 0.
            Assert.Equal(150f, RecoveryBonusLedger.Calculate(1000f, 15));
            Assert.Equal(0f, RecoveryBonusLedger.Calculate(-10f, 25));
            Assert.Equal(0f, RecoveryBonusLedger.Calculate(float.MaxValue, 1000));
            var ledger = new RecoveryBonusLedger();
            Guid container = Guid.NewGuid(), run = Guid.NewGuid();
            var first = ledger.Stage(container, run, "Crystal Growth", 3f);
            // Staging the same container and run again returns the first stage with its amount of
            // 3, not 9. A new run id gives a new stage, and an empty container id throws.
            Assert.Same(first, ledger.Stage(container, run, "Crystal Growth", 9f));
            Assert.NotSame(first, ledger.Stage(container, Guid.NewGuid(), "Crystal Growth", 3f));
            Assert.Throws<ArgumentException>(() => ledger.Stage(Guid.Empty, run, "x", 1f));
            // An exception from the credit callback propagates and leaves the stage unpaid: the
            // next Pay still succeeds and credits 3, and a further Pay returns false.
            Assert.Throws<InvalidOperationException>(() => ledger.Pay(first, _ => throw new InvalidOperationException()));
            float credited = 0;
            Assert.True(ledger.Pay(first, a => credited += a));
            Assert.False(ledger.Pay(first, a => credited += a));
            Assert.Equal(3f, credited);
        }

        [Fact]
        public void AcceptedSettingsKeepTheOldRulesForEarlierTimeOnEveryPage()
        {
            var old = new KomfortGameParameters();
            var komfort = new KomfortGameParameters { SeatsPerKerbal = "1" };
            komfort.Accept(old, 500);
            // The default page has 3 seats, so time before the acceptance at 500 keeps 3 seats.
            Assert.Equal(3, komfort.At(499).Seats);
            Assert.Equal(1, komfort.At(500).Seats);
            Assert.Equal(500, komfort.NextBoundary(0));
            var unchanged = new KomfortGameParameters { SeatsPerKerbal = "1" };
            unchanged.Accept(komfort, 800);
            // Accepting identical values at 800 adds no boundary, so none lies after 600.
            Assert.Equal(double.PositiveInfinity, unchanged.NextBoundary(600));
            // Accepting at 400, before the existing boundary at 500, throws.
            Assert.Throws<InvalidOperationException>(() => new KomfortGameParameters().Accept(komfort, 400));
            // Loading an interval with 9 seats and a labs key throws.
            Assert.Throws<InvalidOperationException>(() => new KomfortGameParameters().OnLoad(ConfigNode.Parse("KOMFORT_INTERVAL\n{\nuntilUT = 5\nenabled = True\nseats = 9\nlabs = True\n}\n")));

            var deadly = new DeadlyGameParameters { DeadlyEnabled = true };
            deadly.Accept(new DeadlyGameParameters(), 700);
            Assert.False(deadly.At(699).Enabled);
            // Deadly is on from UT 700 only.
            Assert.True(deadly.At(700).Enabled);
            // An unreadable history switches the mode off and is written back as it was.
            var broken = new DeadlyGameParameters { DeadlyEnabled = true };
            broken.OnLoad(ConfigNode.Parse("DEADLY_INTERVAL\n{\nuntilUT = 5\nenabled = True\nseconds = 7\n}\n"));
            // The unreadable history keeps Deadly off even though DeadlyEnabled is true, and its
            // unknown seconds value is saved back as it was.
            Assert.False(broken.At(1000).Enabled);
            var saved = new ConfigNode("DeadlyGameParameters");
            broken.OnSave(saved);
            Assert.Equal("7", saved.GetNode("DEADLY_INTERVAL").GetValue("seconds"));

            var koffee = new KoffeeGameParameters { ResearchSpeedMultiplier = 2 };
            koffee.ResearchSpeedMultiplier = 50;
            koffee.Accept(new KoffeeGameParameters(), 900);
            // The rejected 50 leaves the multiplier at 2, but acceptance does not apply it: the
            // effective rate stays 1.
            Assert.Equal(1, koffee.EffectiveMultiplier);
            koffee.ActivateAfterLoad(1200);
            Assert.Equal(1, koffee.MultiplierAt(1199));
            // ActivateAfterLoad at 1200 switches to 2 from that UT on, leaving 1 for earlier time.
            Assert.Equal(2, koffee.MultiplierAt(1200));
            // A pending previous rate of 40 on load throws.
            Assert.Throws<InvalidOperationException>(() => koffee.OnLoad(ConfigNode.Parse("pendingPreviousRate = 40\n")));
        }
    }
}
