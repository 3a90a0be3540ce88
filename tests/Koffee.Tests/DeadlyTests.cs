/*
 * Drives the Koffee host through scripted player sessions in survival mode and checks the roster,
 * vessel list, dialogs and saved DeadlyScenario records those sessions leave. It then tests the
 * air, health, conditions, codec and setting-history types directly. Each script goes through
 * KoffeeHostRun.Run, and the tests read the result's Code, Output, Dir and After. Saves are
 * written into the run's directory and read back with the ConfigNode helpers below. One airless
 * run sits behind a Lazy, so its script runs once and two tests read the same output.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using TalbeRel.Koffee;
using Xunit;

namespace Koffee.Tests
{
    /// <summary>Survival mode: air reserve, health and death, the EVA suit filter, notices, catch-up, strict save, the pre-save flush.</summary>
    public class DeadlyTests
    {
        /// <summary>
        /// The path is relative to KoffeeHostRun.Root. Scripts load it as given, and WithScenario
        /// reads it through Root.
        /// </summary>
        const string Save = "tests/Koffee.Tests/Data/Deadly/deadly.sfs";
        /// <summary>
        /// A script line that clicks the app icon. The suit test sends it before clicking Crew and
        /// then a crew name.
        /// </summary>
        const string Window = "click TalbeRel/Koffee/Icons/KoffeeApp";

        /// <summary>
        /// Takes the first SCENARIO under GAME whose name is DeadlyScenario. First throws when
        /// there is none, so a save without the scenario fails the test instead of passing quietly.
        /// </summary>
        static ConfigNode Scenario(string dir, string file) => ConfigNode.Load(Path.Combine(dir, file)).GetNode("GAME").GetNodes("SCENARIO").First(s => s.GetValue("name") == "DeadlyScenario");
        /// <summary>
        /// Returns the first record of a kind whose key matches and throws when none does. If
        /// records are duplicated, only the first is seen.
        /// </summary>
        static ConfigNode Record(ConfigNode scenario, string kind, string key, string value) => scenario.GetNodes(kind).First(n => n.GetValue(key) == value);
        /// <summary>
        /// Parses with the invariant culture, so a saved value like 64799.7 reads the same under
        /// any machine locale.
        /// </summary>
        static double Number(ConfigNode node, string key) => double.Parse(node.GetValue(key), CultureInfo.InvariantCulture);
        /// <summary>The test save with a DeadlyScenario node put before its flight state.</summary>
        static string WithScenario(string records)
        {
            string file = Path.Combine(KoffeeHostRun.TempDir(), "deadly.sfs");
            // The insert needs the save to have a tab, FLIGHTSTATE and a bare newline. If that
            // text is not found, Replace leaves the file unchanged and no scenario is added.
            File.WriteAllText(file, File.ReadAllText(Path.Combine(KoffeeHostRun.Root, Save)).Replace("\tFLIGHTSTATE\n",
                "\tSCENARIO\n\t{\n\t\tname = DeadlyScenario\n\t\tscene = 7, 5, 8\n" + records + "\t}\n\tFLIGHTSTATE\n"));
            return file;
        }

        // A cabin without air in orbit, run until its crew and the lander's pilot are dead.
        static readonly Lazy<KoffeeHostRun.Result> Airless = new Lazy<KoffeeHostRun.Result>(() => KoffeeHostRun.Run($@"load {Save}
focus ""Airless Tin""
run 10
run 100000 7
run 100000 7
run 100000 7
print roster
print vessels
save $TMP/dead.sfs
"));

        // ---- the jobs, run as a player runs them ----

        [Fact]
        public void CrewWithoutAirUseTheReserveThenLoseHealthAndDie()
        {
            // The Lazy runs the script on first access and hands the same result to both tests
            // that use it.
            var run = Airless.Value;
            Assert.Equal(0, run.Code);
            string roster = run.After("print roster"), vessels = run.After("print vessels");
            // Keeps the last comma-separated field of the roster line for that name. For example,
            // "Bill Kerman: Engineer level 2, Crew, Dead" gives "Dead".
            string Status(string name) => roster.Split('\n').First(l => l.StartsWith(name + " Kerman:")).Split(", ").Last();
            Assert.Equal(new[] { "Dead", "Dead", "Dead", "Assigned", "Assigned", "Assigned" },
                new[] { "Jebediah", "Bill", "Valentina", "Bob", "Ada", "Lisa" }.Select(Status));
            // The newline appended to the output lets an empty crew list match even when this is
            // the last line.
            Assert.Contains("Airless Tin: Ship ORBITING at Kerbin, loaded, crew \n", vessels + "\n");
            Assert.Contains("Mun Lander: Lander LANDED at Mun, unloaded, crew \n", vessels);
            Assert.Contains("Scrubbed Hab: Station ORBITING at Kerbin, unloaded, crew Bob Kerman, Ada Kerman", vessels);
            var saved = Scenario(run.Dir, "dead.sfs");
            // 64800 s of air from UT 1000, then 21600 s of health: both die at UT 87400.
            var bill = Record(saved, "DEADLY_HEALTH", "crew", "Bill Kerman");
            Assert.Equal(("0", "87400", "True"), (bill.GetValue("hp"), bill.GetValue("ut"), bill.GetValue("dead")));
            Assert.Equal("87400", Record(saved, "DEADLY_HEALTH", "crew", "Valentina Kerman").GetValue("ut"));
            // The scrubber covers the habitat's two, and the camp breathes Kerbin's air.
            foreach (var vessel in new[] { "Scrubbed Hab", "Kerbin Camp" })
                Assert.Equal(("64800", "False"), (Record(saved, "DEADLY_AIR", "name", vessel).GetValue("air"), Record(saved, "DEADLY_AIR", "name", vessel).GetValue("episode")));
            // Lisa still has a full 21600 points, the same span the others lost after their air
            // ran out, so her health was never drawn on.
            Assert.Equal("21600", Record(saved, "DEADLY_HEALTH", "crew", "Lisa Kerman").GetValue("hp"));
        }

        [Fact]
        public void ShortageCriticalAndFirstDeathPopUpAndStopTheTimeWarp()
        {
            var run = Airless.Value;
            // The 10-second run is the first step after focusing, so shortages are told here.
            string first = run.After("run 10");
            Assert.Contains("[dialog] Deadly Mode: Airless Tin is short of air: the cabin air reserve is draining. [#autoLOC_190905]", first);
            Assert.Contains("Mun Lander is short of air: the cabin air reserve is draining.", first);
            // Checked against the whole output: neither vessel that has air ever produces a
            // shortage notice.
            Assert.DoesNotContain("NoticeShortage(Scrubbed Hab)", run.Output);
            Assert.DoesNotContain("NoticeShortage(Kerbin Camp)", run.Output);
            // Splitting on the echoed command and dropping the text before the first warp leaves
            // one chunk per 100000-second warp, in order.
            var warps = run.Output.Split("> run 100000 7").Skip(1).ToArray();
            Assert.Contains("Crew aboard Airless Tin are in critical condition.", warps[0]);
            Assert.Contains("[host] time warp stopped at UT 85010", warps[0]);
            Assert.Contains("Lost to lack of air aboard Airless Tin: Bill Kerman, Jebediah Kerman", warps[1]);
            Assert.Contains("[host] time warp stopped at UT 89010", warps[1]);
            // The lander's pilot reached critical and died within one background step: only the higher notice shows.
            Assert.Contains("Lost to lack of air aboard Mun Lander: Valentina Kerman", warps[2]);
            Assert.DoesNotContain("NoticeCritical(Mun Lander", run.Output);
        }

        [Fact]
        public void AnEvaKerbalsSuitFilterRunsOutThenTheSuitAirThenHealth()
        {
            // Bill goes out, spends 600 s outside, boards and goes out again. The window is then
            // opened on his Crew entry.
            var run = KoffeeHostRun.Run($@"load {Save}
focus ""Airless Tin""
eva Bill_Kerman
run 600
board Bill_Kerman crewCabin
eva Bill_Kerman
{Window}
click Crew
click Bill Kerman
run 1
screen
run 200000 7
save $TMP/suit.sfs
run 200000 7
run 200000 7
run 200000 7
run 200000 7
run 200000 7
print vessels
print roster
");
            Assert.Equal(0, run.Code);
            // Boarding dropped the first suit: the second EVA starts a fresh six-hour filter.
            Assert.Matches(@"Suit air filter: 05:59:5\d left", run.After("screen"));
            var warps = run.Output.Split("> run 200000 7").Skip(1).ToArray();
            // Out at UT 1600: the filter lasts to 23200, the suit's air to 88000, health to 109600.
            Assert.Contains("Bill Kerman is short of air: the cabin air reserve is draining.", warps[0]);
            // This save follows the first 200000-second warp, which passes UT 23200, so the filter
            // reads 0 and the shortage episode is open.
            var suit = Record(Scenario(run.Dir, "suit.sfs"), "DEADLY_EVA", "crew", "Bill Kerman");
            Assert.Equal(("0", "True"), (suit.GetValue("filter"), suit.GetValue("episode")));
            // The notice is searched for over all warps, because the warp that holds it depends on
            // where the host stops time.
            Assert.Contains(warps, w => w.Contains("Crew aboard Bill Kerman are in critical condition."));
            // The "UT 109" prefix matches a stop near 109600 without fixing the exact second.
            Assert.Contains(warps, w => w.Contains("Lost to lack of air aboard Bill Kerman: Bill Kerman") && w.Contains("time warp stopped at UT 109"));
            // Once he is dead, his EVA vessel is gone from the list.
            Assert.DoesNotContain("Bill Kerman: EVA", run.After("print vessels"));
            Assert.Contains("Bill Kerman: Engineer level 2, Crew, Dead", run.After("print roster"));
        }

        [Fact]
        public void CatchUpAwayFromFlightAppliesTheSettingInForceAtEachMoment()
        {
            // Builds the three settings commands that flip DeadlyEnabled. The bool is written in
            // lower case as "true" or "false".
            string Toggle(bool on) => $"settings open\nsettings set DeadlyGameParameters.DeadlyEnabled {on.ToString().ToLowerInvariant()}\nsettings accept";
            var run = KoffeeHostRun.Run($@"load {Save}
focus ""Airless Tin""
run 10
scene SPACECENTER
run 20000 6
{Toggle(false)}
run 30000 6
{Toggle(true)}
run 10000 6
save $TMP/away.sfs
load $TMP/away.sfs
run 100
save $TMP/again.sfs
");
            Assert.Equal(0, run.Code);
            var away = Scenario(run.Dir, "away.sfs");
            // 30010 s with the mode on (from UT 1000 to 21010 and from 51010 on); the 30000 s off are not charged.
            foreach (var vessel in new[] { "Airless Tin", "Mun Lander" })
                Assert.Equal(64800 - 30010, Number(Record(away, "DEADLY_AIR", "name", vessel), "air"), 3);
            // The setting history lives under the game parameters, not in the scenario.
            var intervals = ConfigNode.Load(Path.Combine(run.Dir, "away.sfs")).GetNode("GAME").GetNode("PARAMETERS").GetNode("DeadlyGameParameters").GetNodes("DEADLY_INTERVAL");
            // Two closed intervals are stored: on until 21010, then off until 51010.
            Assert.Equal(new[] { "True", "False" }, intervals.Select(n => n.GetValue("enabled")));
            // Rounding absorbs the fractional part of the UTs at which the settings were accepted.
            Assert.Equal(new[] { 21010d, 51010d }, intervals.Select(n => Math.Round(Number(n, "untilUT"))));
            // Loaded again, the same state goes on.
            Assert.Equal(64800 - 30110, Number(Record(Scenario(run.Dir, "again.sfs"), "DEADLY_AIR", "name", "Mun Lander"), "air"), 3);
        }

        [Fact]
        public void SavedStateIsReadStrictlyAndAnAmbiguousRecordBlocksTheMode()
        {
            // A complete schema 2 air record and health record for the lander and its pilot, both
            // dated UT 1000, with 100 s of reserve and 50 health points left.
            const string records = "\t\tDEADLY_AIR\n\t\t{\n\t\t\tid = 3a2b3c4d5e6f40718293a4b5c6d7e803\n\t\t\tname = Mun Lander\n\t\t\tpending = None\n\t\t\tdeaths = \n" +
                "\t\t\tshortagePending = False\n\t\t\tcrew = Valentina Kerman\n\t\t\tpart = 210201\n\t\t\tschema = 2\n\t\t\tinitialized = True\n\t\t\tepisode = True\n" +
                "\t\t\temergency = False\n\t\t\tut = 1000\n\t\t\tair = 100\n\t\t}\n\t\tDEADLY_HEALTH\n\t\t{\n\t\t\tcrew = Valentina Kerman\n\t\t\tschema = 2\n" +
                "\t\t\thp = 50\n\t\t\tut = 1000\n\t\t\trecovering = False\n\t\t\tdead = False\n\t\t\tcriticalAnnounced = True\n\t\t}\n";
            // The ambiguous copy differs only by a second hp value in the health record.
            string good = WithScenario(records), ambiguous = WithScenario(records.Replace("\t\t\thp = 50\n", "\t\t\thp = 50\n\t\t\thp = 60\n"));
            var run = KoffeeHostRun.Run($@"load {good}
run 140
save $TMP/good.sfs
run 20
print roster
load {ambiguous}
run 200
print roster
save $TMP/ambiguous.sfs
");
            Assert.Equal(0, run.Code);
            // 100 s of air and 50 of health left: 140 s later she has 10, at 150 s she dies.
            Assert.Equal(10, Number(Record(Scenario(run.Dir, "good.sfs"), "DEADLY_HEALTH", "crew", "Valentina Kerman"), "hp"), 3);
            Assert.Contains("Lost to lack of air aboard Mun Lander: Valentina Kerman", run.After("run 20"));
            // A key given twice is not guessed at: the mode stops and the record is written back as it was.
            Assert.Contains("[error] [Koffee] Ambiguous Deadly save preserved; processing disabled.", run.After("load " + ambiguous));
            // No dialog appears during 200 s that would have killed her under the good save.
            Assert.DoesNotContain("[dialog]", run.After("run 200"));
            // She is still assigned, not dead.
            Assert.Contains("Valentina Kerman: Pilot level 2, Crew, Assigned", run.After("print roster"));
            var kept = Scenario(run.Dir, "ambiguous.sfs");
            // Both hp values are written back, in their original order.
            Assert.Equal(new[] { "50", "60" }, Record(kept, "DEADLY_HEALTH", "crew", "Valentina Kerman").GetValues("hp"));
            // The air record keeps its loaded reserve and UT even though 200 s went by.
            Assert.Equal(("100", "1000"), (Record(kept, "DEADLY_AIR", "name", "Mun Lander").GetValue("air"), Record(kept, "DEADLY_AIR", "name", "Mun Lander").GetValue("ut")));
        }

        [Fact]
        public void SavingBringsUnloadedVesselsUpToTheSaveTime()
        {
            // The background ticks twice a real second; the save comes 15 frames after the last one.
            var run = KoffeeHostRun.Run($@"load {Save}
focus ""Airless Tin""
run 0.3
save $TMP/flushed.sfs
");
            Assert.Equal(0, run.Code);
            var lander = Record(Scenario(run.Dir, "flushed.sfs"), "DEADLY_AIR", "name", "Mun Lander");
            Assert.Equal(1000.3, Number(lander, "ut"), 4);
            // 64800 - 0.3 = 64799.7, so the flushed span is charged as well as dated.
            Assert.Equal(64799.7, Number(lander, "air"), 4);
        }

        // ---- the rules the jobs rest on ----

        [Fact]
        public void TheAirReserveCoversExposureFirstAndRefillsWhileAirIsSufficient()
        {
            // A 100-second reserve is set against 300 s without air.
            var air = new DeadlyAirState { Air = 100 };
            double exposedFrom = -1, exposedTo = -1;
            // With the mode on and air insufficient, the reserve pays for the first 100 s. Only
            // 100 to 300 reaches the callback as exposure, and the reserve ends at 0 with an
            // episode open.
            Assert.Equal(DeadlyNotice.Shortage, air.Advance(0, 300, true, false, (f, t, r) => { exposedFrom = f; exposedTo = t; Assert.False(r); }));
            Assert.Equal((100d, 300d, 0d, true), (exposedFrom, exposedTo, air.Air, air.Episode));
            // The shortage is told once per episode.
            Assert.Equal(DeadlyNotice.None, air.Advance(300, 400, true, false, (f, t, r) => { }));
            // Time already counted is skipped; a reversed range changes nothing.
            Assert.Equal(DeadlyNotice.None, air.Advance(350, 380, true, true, (f, t, r) => throw new Exception("counted twice")));
            Assert.Equal(DeadlyNotice.None, air.Advance(500, 450, true, true, (f, t, r) => throw new Exception("reversed")));
            // With air sufficient, the callback still gets the span, with its flag set to true.
            air.Advance(400, 500, true, true, (f, t, r) => Assert.True(r));
            // 100 s of refill from 0 restore 100 s of reserve and close the episode.
            Assert.Equal((100d, false), (air.Air, air.Episode));
            air.Advance(500, 100000, true, true, (f, t, r) => { });
            // However long the span, the refill stops at AirMaximum.
            Assert.Equal(DeadlyAirState.AirMaximum, air.Air);
            // Off, the clock moves on without charge.
            air.Advance(100000, 200000, false, false, (f, t, r) => throw new Exception("charged while off"));
            Assert.Equal((DeadlyAirState.AirMaximum, 200000d), (air.Air, air.UT));
        }

        [Fact]
        public void HealthFallsAndRecoversOnePointASecondWithinItsBounds()
        {
            var health = new DeadlyHealth();
            // 18000 s of loss from the starting 21600 leave 3600, which reads as Critical.
            health.Apply(0, 18000, false);
            Assert.Equal((3600d, "Critical"), (health.Points, health.Status));
            health.CriticalAnnounced = true;
            health.Apply(18000, 18100, true);
            // 100 s of recovery add 100 points and clear CriticalAnnounced.
            Assert.Equal((3700d, "Recovering", false), (health.Points, health.Status, health.CriticalAnnounced));
            health.Apply(18100, 50000, true);
            // 31900 s of recovery would pass the maximum, so points stop there.
            Assert.Equal((DeadlyHealth.Maximum, "Stable"), (health.Points, health.Status));
            health.Apply(50000, 60000, false);
            Assert.Equal("Worsening", health.Status);
            health.Apply(60000, 90000, false);
            // 30000 s of loss from the maximum end at zero, not below it.
            Assert.Equal(0d, health.Points);
            // No way back from zero.
            health.Apply(90000, 99000, true);
            Assert.Equal((0d, 99000d), (health.Points, health.UT));
        }

        [Fact]
        public void AirIsSufficientWithOxygenOrCapacityForTheCrew()
        {
            // 0.1 + 0.2 + 2.7 only comes to about 3 in binary floating point, so the check for
            // three crew must tolerate the rounding. 2.99 falls short.
            Assert.True(new DeadlyConditions(3, 0.1 + 0.2 + 2.7).Sufficient);
            Assert.False(new DeadlyConditions(3, 2.99).Sufficient);
            // The third argument makes the air sufficient with no oxygen at all.
            Assert.True(new DeadlyConditions(3, 0, true).Sufficient);
            // NaN and negative amounts make the conditions invalid, which is separate from
            // insufficient.
            Assert.False(new DeadlyConditions(1, double.NaN).Valid);
            Assert.False(new DeadlyConditions(1, -1).Valid);
        }

        [Fact]
        public void SavedStateIsReadBackExactlyOrNotAtAll()
        {
            var node = new ConfigNode("DEADLY_AIR");
            // 1/3 and a UT with many digits check that the written text reads back as the exact
            // same double.
            DeadlyStateCodec.Write(node, new DeadlyAirState { Air = 1d / 3, Episode = true, Initialized = true, UT = 12345.678901234 });
            Assert.True(DeadlyStateCodec.TryRead(node, out var read));
            // Emergency was never set, so it reads back as false.
            Assert.Equal((1d / 3, 12345.678901234, true, true, false), (read.Air, read.UT, read.Episode, read.Initialized, read.Emergency));
            // Each edit works on a copy, so every case starts from the good record.
            ConfigNode Edited(Action<ConfigNode> edit) { var copy = node.CreateCopy(); edit(copy); return copy; }
            // Each edit breaks one rule and the whole read fails: a key given twice, another
            // schema, air too high, a NaN, a non-boolean, a missing key.
            Assert.False(DeadlyStateCodec.TryRead(Edited(n => n.AddValue("air", "5")), out _));
            Assert.False(DeadlyStateCodec.TryRead(Edited(n => n.SetValue("schema", "1")), out _));
            Assert.False(DeadlyStateCodec.TryRead(Edited(n => n.SetValue("air", "64800.5")), out _));
            Assert.False(DeadlyStateCodec.TryRead(Edited(n => n.SetValue("ut", "NaN")), out _));
            Assert.False(DeadlyStateCodec.TryRead(Edited(n => n.SetValue("episode", "yes")), out _));
            Assert.False(DeadlyStateCodec.TryRead(Edited(n => n.RemoveValue("emergency")), out _));
        }

        [Fact]
        public void TheSettingHistoryAnswersForEachMomentAndABrokenHistoryStaysOff()
        {
            DeadlyGameParameters Parameters(bool on) => new DeadlyGameParameters { DeadlyEnabled = on };
            var off = Parameters(false);
            var on = Parameters(true);
            // Accept takes the previous parameters and the UT of the change. From that UT on, the
            // new setting holds.
            on.Accept(off, 1000);
            var offAgain = Parameters(false);
            offAgain.Accept(on, 5000);
            // Boundaries count from their own UT: at 1000 the new setting already holds, and at
            // 999 the old one still does.
            Assert.Equal(new[] { false, true, true, false }, new[] { 999d, 1000, 4999, 5000 }.Select(t => offAgain.At(t).Enabled));
            // NextBoundary gives the first boundary strictly after the UT, and infinity once past
            // the last.
            Assert.Equal((1000d, 5000d, double.PositiveInfinity), (offAgain.NextBoundary(0), offAgain.NextBoundary(1000), offAgain.NextBoundary(5000)));
            // Accepting the same setting adds no boundary; a time before the last boundary is refused.
            var same = Parameters(false);
            same.Accept(offAgain, 6000);
            Assert.Equal(double.PositiveInfinity, same.NextBoundary(5000));
            Assert.Throws<InvalidOperationException>(() => Parameters(true).Accept(offAgain, 4000));

            // Boundaries out of order: the mode stays off, and stays off after a save and a load.
            var saved = new ConfigNode("DeadlyGameParameters");
            // The untilUT values run backwards, 2000 and then 1000.
            foreach (var (until, enabled) in new[] { ("2000", "True"), ("1000", "False") })
            {
                var interval = saved.AddNode("DEADLY_INTERVAL");
                interval.AddValue("untilUT", until); interval.AddValue("enabled", enabled); interval.AddValue("seconds", "43200");
            }
            var broken = Parameters(true);
            broken.OnLoad(saved);
            // DeadlyEnabled was true, yet the broken history gives off.
            Assert.False(broken.At(3000).Enabled);
            var written = new ConfigNode("DeadlyGameParameters");
            broken.OnSave(written);
            var reloaded = Parameters(true);
            reloaded.OnLoad(written);
            Assert.False(reloaded.At(3000).Enabled);
            // The broken intervals are written back as they were, in their order, so the reload
            // stays off.
            Assert.Equal(new[] { "2000", "1000" }, written.GetNodes("DEADLY_INTERVAL").Select(n => n.GetValue("untilUT")));
        }
    }
}
