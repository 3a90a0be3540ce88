/*
 * Checks coffee payment, Kaffeinated windows, crew specialty profiles and tooltips in two ways:
 * scripted game sessions through KoffeeHostRun, and direct calls into ResourcePayment,
 * KerbalKoffeeLedger, ScientistLevelHistory, ScientistLevelPersistence and the specialty generator
 * and codec. The session tests load the shared coffee save, feed host commands, then assert on the
 * host's output or on scenario blocks cut from the saves they write. Deploy builds the experiment
 * command used both for pods and for EVA kerbals, and Scenario extracts one scenario's text. The
 * unit tests use in-memory test doubles of IResourceAccount to pin down ordering, rounding to
 * whole cups and rollback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TalbeRel.Koffee;
using Xunit;

namespace Koffee.Tests
{
    /// <summary>Coffee, Kaffeinated state, crew profiles, the crew tooltip and an EVA kerbal's cup.</summary>
    public class CoffeeTests
    {
        const string Save = "tests/Koffee.Tests/Data/Coffee/coffee.sfs";
        static string Deploy(string part) => "event " + part + " ModuleScienceExperiment DeployExperiment";
        /// <summary>
        /// Returns the text from the first "name = X" up to the next line that is a single tab and
        /// a closing brace, which ends a scenario node; the brace itself is left out, so two saves
        /// compare by content. It returns an empty string when the name is absent.
        /// </summary>
        static string Scenario(string save, string name)
        {
            string text = File.ReadAllText(save);
            int start = text.IndexOf("name = " + name, StringComparison.Ordinal);
            return start < 0 ? "" : text.Substring(start, text.IndexOf("\n\t}", start, StringComparison.Ordinal) - start);
        }

        // ---- the jobs, run as a player runs them ----

        [Fact]
        public void ScientistPaysOneCupFromTheFirstContainerAndAPodWithoutAWholeCupIsRefused()
        {
            var run = KoffeeHostRun.Run($@"load {Save}
focus ""Koffee Probe""
{Deploy("mk1pod")}
event mk1pod ModuleScienceExperiment ResetExperiment
{Deploy("mk1pod")}
print vessel
focus ""Dry Pod""
{Deploy("mk1pod")}
print vessel
");
            Assert.Equal(0, run.Code);
            // The tank (priority 1) pays before the cabin; the second deploy finds her still Kaffeinated.
            Assert.Contains("Consumed 1 whole cup(s) for Lisa Kerman; 1 whole cup(s) from 1 container(s): flightID=110003 take=1", run.Output);
            // The 3-hour window runs to UT 11800, so it opened at 11800 − 10800 = 1000.
            Assert.Contains("Lisa Kerman Kaffeinated until UT 11800", run.Output);
            Assert.Contains("Lisa Kerman already Kaffeinated, remaining 03:00:00", run.Output);
            // Element 1 is the output between the first and second "print vessel", which is the
            // probe's state before the focus moves to the dry pod.
            var probe = run.Output.Split("> print vessel")[1];
            // The cabin still holds all 10: the tank paid the whole cup.
            Assert.Contains("Koffee 10.00/10.00", probe);
            Assert.Contains("KoffeeTank [210003] crew: ; Koffee 0.50/100.00", probe);
            // Half a cup is no cup: Ada is refused and her tank keeps it.
            Assert.Contains("[message] Ada Kerman needs Koffee to run this experiment.", run.After(Deploy("mk1pod")));
            Assert.Contains("KoffeeTank [210102] crew: ; Koffee 0.50/100.00", run.After("print vessel"));
            Assert.DoesNotContain("for Ada Kerman", run.Output);
        }

        [Fact]
        public void KaffeinatedStateIsSavedLoadedAndClearedOnRecovery()
        {
            // A hand-edited save: Lisa twice (the later start counts), Bob with a start that is no number.
            string edited = Path.Combine(KoffeeHostRun.TempDir(), "edited.sfs");
            // The extra scenario node is put in just before FLIGHTSTATE, so the loaded game reads
            // it as a saved Kaffeinated ledger.
            File.WriteAllText(edited, File.ReadAllText(Path.Combine(KoffeeHostRun.Root, Save)).Replace("\tFLIGHTSTATE\n",
                "\tSCENARIO\n\t{\n\t\tname = KerbalKoffeeScenario\n\t\tscene = 7, 5, 8\n" +
                "\t\tKERBAL\n\t\t{\n\t\t\tname = Lisa Kerman\n\t\t\tstartUT = 400\n\t\t}\n" +
                "\t\tKERBAL\n\t\t{\n\t\t\tname = Lisa Kerman\n\t\t\tstartUT = 500\n\t\t}\n" +
                "\t\tKERBAL\n\t\t{\n\t\t\tname = Bob Kerman\n\t\t\tstartUT = soon\n\t\t}\n\t}\n\tFLIGHTSTATE\n"));
            var run = KoffeeHostRun.Run($@"load {edited}
focus ""Koffee Probe""
{Deploy("mk1pod")}
save $TMP/kaffeinated.sfs
scene SPACECENTER
recover ""Koffee Probe""
save $TMP/recovered.sfs
");
            Assert.Equal(0, run.Code);
            Assert.Contains("Loaded 2 saved Kaffeinated state(s).", run.After("load " + edited));
            // Only the later start fits: 500 + 10800 − 1000 = 10300 s, which is 02:51:40. A start
            // of 400 would give 02:50:00.
            Assert.Contains("Lisa Kerman already Kaffeinated, remaining 02:51:40", run.Output);
            string saved = Scenario(Path.Combine(run.Dir, "kaffeinated.sfs"), "KerbalKoffeeScenario");
            Assert.Contains("name = Lisa Kerman\n\t\t\tstartUT = 500", saved);
            // Bob's start that is not a number is dropped, not written back.
            Assert.DoesNotContain("Bob Kerman", saved);
            Assert.Contains("Lisa Kerman Kaffeinated cleared on vessel recovery.", run.After("recover \"Koffee Probe\""));
            // Recovery empties the ledger of all KERBAL entries, though the scenario node stays.
            Assert.DoesNotContain("KERBAL", Scenario(Path.Combine(run.Dir, "recovered.sfs"), "KerbalKoffeeScenario"));
        }

        [Fact]
        public void CrewProfilesAreMadeOnceKeptAcrossSavesAndRefusedNodesAreKeptAsWritten()
        {
            // Saving, reloading and saving again shows that profiles made on the first load are
            // not made a second time.
            var run = KoffeeHostRun.Run($@"load {Save}
save $TMP/a.sfs
load $TMP/a.sfs
save $TMP/b.sfs
");
            Assert.Equal(0, run.Code);
            Assert.Contains("[warning] [Koffee] Specialty profile for 'Ada Kerman' retained without regeneration", run.Output);
            Assert.Contains("[warning] [Koffee] Conflicting specialty profiles for 'Lisa Kerman'", run.Output);
            Assert.Contains("[warning] [Koffee] Level changed without a captured event for 'Bob Kerman'", run.Output);
            string a = Scenario(Path.Combine(run.Dir, "a.sfs"), "KerbalSpecialtyScenario");
            // The second save matches the first exactly, so nothing was regenerated or dropped on
            // reload.
            Assert.Equal(a, Scenario(Path.Combine(run.Dir, "b.sfs"), "KerbalSpecialtyScenario"));
            // Dan had none and gets one; the refused nodes stay as they were and nobody gets a second profile.
            Assert.Contains("kerbalName = Dan Kerman\n\t\t\tprofessionId = Engineer", a);
            // Two profile nodes each for Bob and Lisa remain: refused nodes are kept as written,
            // with no merge and no new one.
            Assert.Equal(2, a.Split("kerbalName = Bob Kerman\n\t\t\tprofessionId = Scientist").Length - 1);
            Assert.Equal(2, a.Split("kerbalName = Lisa Kerman\n\t\t\tprofessionId = Scientist").Length - 1);
            Assert.Single(a.Split("kerbalName = Ada Kerman\n\t\t\tprofessionId").Skip(1));
            Assert.Contains("score = 12", a);
            // Bob, level 1 when last seen at 800, is level 2 at 1000: the time between is left unknown.
            Assert.Contains("ut = 1000\n\t\t\t\tlevel = 2\n\t\t\t\tknownThroughUT = 800", a);
        }

        [Fact]
        public void HiredScientistGetsAProfileAndALevelGainedOnRecoveryIsRecorded()
        {
            var run = KoffeeHostRun.Run($@"load {Save}
hire Newt_Kerman Scientist
tooltip Newt_Kerman
focus ""Koffee Probe""
tooltip Newt_Kerman
run 10
recover Koffee Probe
save $TMP/back.sfs
");
            // Newt has his profile from the hire on, the same after the scene change saves and loads the game.
            var newt = run.Each("tooltip Newt_Kerman");
            Assert.DoesNotContain("No specialty profile", newt[0]);
            Assert.Equal(newt[0], newt[1]);
            string history = Scenario(Path.Combine(run.Dir, "back.sfs"), "KerbalSpecialtyScenario");
            // Lisa came home a level up: the change is recorded as seen at the recovery, with no uncertain gap.
            int lisa = history.IndexOf("kerbalName = Lisa Kerman", StringComparison.Ordinal);
            Assert.True(lisa > 0);
            // Carriage returns are stripped so the expected text matches whatever line endings the
            // save was written with. 1010 is the load's UT 1000 plus the 10 s run before recovery.
            Assert.Contains("level = 2\n\t\t\t\tknownThroughUT = 1010", history.Substring(lisa).Replace("\r", ""));
        }

        [Fact]
        public void CrewTooltipShowsScientistSpecialtiesAndEngineerProfile()
        {
            var run = KoffeeHostRun.Run($@"load {Save}
tooltip Bob_Kerman
tooltip Bill_Kerman
tooltip Lisa_Kerman
");
            Assert.Equal(0, run.Code);
            Assert.Equal("Bob Kerman\nScientist, level 2\nAssigned\n\nPrimary: Geology (9/10)\n" +
                "Secondary: Physics (6/10)", run.After("tooltip Bob_Kerman"));
            Assert.Equal("Bill Kerman\nEngineer, level 2\nAssigned\n\nPrimary: Maintenance (9/10)\n" +
                "Secondary: Systems (6/10)", run.After("tooltip Bill_Kerman"));
            // Lisa's conflicting profiles were refused: the tooltip says so instead of guessing.
            Assert.EndsWith("\n\nNo specialty profile", run.After("tooltip Lisa_Kerman").TrimEnd());
        }

        [Fact]
        public void EvaKerbalDrinksFromThePartLeftEvenAfterSaveAndLoad()
        {
            var run = KoffeeHostRun.Run($@"load {Save}
focus ""Koffee Probe""
eva Lisa_Kerman
focus ""Dry Pod""
eva Ada_Kerman
save $TMP/eva.sfs
load $TMP/eva.sfs
focus ""Ada Kerman""
{Deploy("kerbalEVA")}
focus ""Lisa Kerman""
{Deploy("kerbalEVA")}
print vessel ""Koffee Probe""
board Lisa_Kerman 210001
print vessels
");
            Assert.Equal(0, run.Code);
            // The EVA save records the part the kerbal left, which the later cup lookup depends
            // on.
            Assert.Contains("partId = 110001", File.ReadAllText(Path.Combine(run.Dir, "eva.sfs")));
            // Ada left the dry pod: the probe's cups 70 m away are not hers.
            Assert.Contains("[message] Ada Kerman needs Koffee to run this experiment.", run.Output);
            Assert.Contains("Consumed 1 whole cup(s) for Lisa Kerman; 1 whole cup(s) from 1 container(s): flightID=110003 take=1", run.After(Deploy("kerbalEVA")));
            Assert.Contains("KoffeeTank [210003] crew: ; Koffee 0.50/100.00", run.After("print vessel \"Koffee Probe\""));
            // Boarding Lisa into part 210001 puts her back in the probe's crew list.
            Assert.Contains("Koffee Probe: Ship ORBITING at Kerbin, loaded, crew Lisa Kerman, Bob Kerman, Bill Kerman", run.After("print vessels"));
        }

        // ---- the rules the jobs rest on ----

        sealed class Cup : IResourceAccount
        {
            /// <summary>
            /// Test double with a default capacity of 10, withdrawal allowed and priority 0, unless
            /// a test sets otherwise.
            /// </summary>
            public double Amount { get; set; }
            public double Capacity { get; init; } = 10;
            public bool CanWithdraw { get; init; } = true;
            public int Priority { get; init; }
            public uint SourceId { get; init; }
        }

        [Fact]
        public void PaymentTakesWholeCupsHighestPriorityFirstAndRefundsUnlessCommitted()
        {
            var low = new Cup { Amount = 5, SourceId = 1 };
            var high = new Cup { Amount = 1.5, Priority = 1, SourceId = 3 };
            var highFirst = new Cup { Amount = 1.75, Priority = 1, SourceId = 2 };
            // high is listed twice: it still gives only one whole cup, so duplicates add no second
            // withdrawal.
            var sources = new List<IResourceAccount> { low, high, highFirst, high };
            using (var payment = ResourcePayment.TryTake(3, sources))
                Assert.Equal(new[] { 4d, 0.5, 0.75 }, new[] { low.Amount, high.Amount, highFirst.Amount });
            // Disposing without Commit refunds every container to its starting amount.
            Assert.Equal(new[] { 5d, 1.5, 1.75 }, new[] { low.Amount, high.Amount, highFirst.Amount });
            using (var payment = ResourcePayment.TryTake(1, sources)) payment.Commit();
            // Of the two priority-1 sources, the one with the lower SourceId pays, although it
            // comes later in the list.
            Assert.Equal(0.75, highFirst.Amount);
            // A request that is not a whole number of cups throws instead of returning null.
            Assert.Throws<ArgumentOutOfRangeException>(() => ResourcePayment.TryTake(1.5, sources));
        }

        [Fact]
        public void PaymentIsAllOrNothing()
        {
            var closed = new Cup { Amount = 5, CanWithdraw = false, SourceId = 1 };
            var halves = new[] { new Cup { Amount = 0.9, SourceId = 2 }, new Cup { Amount = 0.9, SourceId = 3 } };
            // 0.9 + 0.9 is 1.8 in total but not one whole cup in any container, and the closed one
            // may not be withdrawn from, so nothing is taken.
            Assert.Null(ResourcePayment.TryTake(1, new List<IResourceAccount> { closed, halves[0], halves[1] }));
            Assert.Equal(new[] { 5d, 0.9, 0.9 }, new[] { closed.Amount, halves[0].Amount, halves[1].Amount });
            // A container that gives less than asked undoes what the others gave.
            var full = new Cup { Amount = 1, Priority = 1, SourceId = 4 };
            var stuck = new Stuck { Amount = 3, SourceId = 5 };
            // full pays its cup first. stuck is asked for 1 but only drops to 2.5, so the payment
            // fails and full is set back to 1.
            Assert.Null(ResourcePayment.TryTake(2, new List<IResourceAccount> { full, stuck }));
            Assert.Equal(new[] { 1d, 3d }, new[] { full.Amount, stuck.Amount });
        }

        sealed class Stuck : IResourceAccount
        {
            double amount;
            /// <summary>
            /// Any drop of more than 0.5 is clamped: setting 3 to 2 leaves 2.5. Raising is accepted
            /// as given, so a refund restores the full amount.
            /// </summary>
            public double Amount { get => amount; set => amount = Math.Max(value, amount - 0.5); }
            public double Capacity => 10;
            public bool CanWithdraw => true;
            public int Priority => 0;
            public uint SourceId { get; init; }
        }

        [Fact]
        public void KaffeinatedLedgerKeepsTheLaterStartAndReportsExpiryOnce()
        {
            var ledger = new KerbalKoffeeLedger();
            // Of the two Lisa records the start of 500 is kept. The empty name and the NaN start
            // are dropped, as Save shows.
            ledger.Load(new[] { new KoffeeStateRecord("Lisa", 500), new KoffeeStateRecord("Lisa", 400), new KoffeeStateRecord("", 1),
                new KoffeeStateRecord("Bob", double.NaN) });
            Assert.Equal(new[] { "Lisa" }, ledger.Save().Select(r => r.Name));
            // With a window of 1000 from start 500, at UT 600 the remaining time is 500 + 1000 −
            // 600 = 900.
            Assert.True(ledger.TryGetRemaining("Lisa", 600, 1000, out double remaining, out bool expired));
            Assert.Equal(900, remaining);
            // At 1500 the window ends exactly, so this call reports the expiry.
            Assert.False(ledger.TryGetRemaining("Lisa", 1500, 1000, out _, out expired));
            Assert.True(expired);
            // A later query no longer reports expiry, so it is signalled only once.
            Assert.False(ledger.TryGetRemaining("Lisa", 1600, 1000, out _, out expired));
            Assert.False(expired);
            // A start before the clock (a save loaded from earlier) is no window at all.
            Assert.False(ledger.TryGetRemaining("Lisa", 100, 1000, out _, out _));
            // Restoring a null start removes the entry.
            ledger.RestoreStart("Lisa", null);
            Assert.False(ledger.TryGetStart("Lisa", out _));
            Assert.Throws<ArgumentOutOfRangeException>(() => ledger.SetStart("Lisa", double.PositiveInfinity));
        }

        [Fact]
        public void LevelHistorySplitsResearchTimeByLevelAndRefusesTimeOfUnknownLevel()
        {
            // Level 1 known from UT 0.
            var history = new ScientistLevelHistory(1, 0);
            Assert.Equal(ScientistLevelObservation.Changed, history.Observe(2, 100, true));
            Assert.Equal(ScientistLevelObservation.Unchanged, history.Observe(2, 150, false));
            // A level change without a captured event returns Gap, leaving 150 to 200 of unknown
            // level.
            Assert.Equal(ScientistLevelObservation.Gap, history.Observe(3, 200, false));
            // 190 is earlier than the last observation at 200, so it is refused.
            Assert.Equal(ScientistLevelObservation.Rejected, history.Observe(3, 190, false));
            Assert.True(history.TryGetSegments(50, 150, out var segments));
            // The span 50 to 150 splits at the change at 100 into level 1, then level 2.
            Assert.Equal(new[] { (50d, 100d, 1), (100d, 150d, 2) }, segments.Select(s => (s.StartUT, s.EndUT, s.Level)));
            // 140 to 160 reaches into the unknown gap after 150, so no segments are given.
            Assert.False(history.TryGetSegments(140, 160, out _));
            Assert.True(history.TryGetSegments(200, 300, out segments));
            Assert.Equal(3, segments.Single().Level);
        }

        [Fact]
        public void LevelHistoryLoadedBeforeItsLastObservationDropsTheFutureAndDuplicatesAreRefused()
        {
            var root = ConfigNode.Parse(@"SCIENTIST_LEVEL_HISTORY
{
	schemaVersion = 1
	kerbalName = Bob
	lastObservedUT = 900
	LEVEL
	{
		ut = 100
		level = 1
		knownThroughUT = 100
	}
	LEVEL
	{
		ut = 500
		level = 2
		knownThroughUT = 500
	}
}
SCIENTIST_LEVEL_HISTORY
{
	schemaVersion = 1
	kerbalName = Ada
	lastObservedUT = 10
	LEVEL
	{
		ut = 10
		level = 0
		knownThroughUT = 10
	}
}
SCIENTIST_LEVEL_HISTORY
{
	schemaVersion = 1
	kerbalName = Ada
	lastObservedUT = 10
	LEVEL
	{
		ut = 10
		level = 0
		knownThroughUT = 10
	}
}");
            var levels = new ScientistLevelPersistence();
            Assert.Single(levels.Load(root));
            // Bob is observed at UT 300, before his saved lastObservedUT of 900.
            Assert.NotNull(levels.ObserveLoaded("Bob", 1, 300));
            // Level 2 from 500 was seen in a future that the loaded game never reached.
            Assert.True(levels.TryGetSegments("Bob", 100, 600, out var segments));
            // The change to level 2 at 500 is discarded, so level 1 covers the whole asked span.
            Assert.Equal((100d, 600d, 1), segments.Select(s => (s.StartUT, s.EndUT, s.Level)).Single());
            levels.Observe("Ada", 1, 20, false);
            // Ada's duplicated history gives no segments even after a new observation.
            Assert.False(levels.TryGetSegments("Ada", 20, 20, out _));
            var saved = new ConfigNode("SCENARIO");
            levels.Save(saved);
            // Both duplicate Ada nodes are written back unchanged.
            Assert.Equal(2, saved.GetNodes("SCIENTIST_LEVEL_HISTORY").Count(n => n.GetValue("kerbalName") == "Ada"));
        }

        [Fact]
        public void GeneratedSpecialtiesStayInTheirRangesAndReadBackAsWritten()
        {
            // Two draw sources giving the lowest and the highest value for every call cover both
            // ends of the generator's ranges.
            foreach (var draw in new Func<int, int>[] { max => 0, max => max - 1 })
            {
                var profile = new ScientistSpecialtyGenerator(draw).Generate();
                Assert.NotEqual(profile.PrimaryCategory, profile.SecondaryCategory);
                var node = ScientistSpecialtyProfileCodec.Write(new ScientistSpecialtyRecord("Lisa", profile));
                Assert.True(ScientistSpecialtyProfileCodec.TryRead(node, out var record, out _));
                Assert.Equal(profile.Scores, record.Profile.Scores);
            }
            var first = new ScientistSpecialtyGenerator(max => 0).Generate();
            // With every draw at 0 the result is Biology primary at 8, Geology secondary at 5 and
            // Physics at 1.
            Assert.Equal((ScienceCategory.Biology, ScienceCategory.Geology, 8, 5, 1),
                (first.PrimaryCategory, first.SecondaryCategory, first.Score(ScienceCategory.Biology), first.Score(ScienceCategory.Geology), first.Score(ScienceCategory.Physics)));
            // A tier that no longer matches the categories is refused.
            var edited = ScientistSpecialtyProfileCodec.Write(new ScientistSpecialtyRecord("Lisa", first));
            // Changing only the primary category leaves the scores inconsistent with it, so the
            // codec refuses the node.
            edited.SetValue("primaryCategory", "Physics");
            Assert.False(ScientistSpecialtyProfileCodec.TryRead(edited, out _, out _));
        }
    }
}
