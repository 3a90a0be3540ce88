/*
 * Contract tests drive the host by script with the ContractConfigurator stub and two extra
 * GameData folders: a valid contract pack and a pack with deliberate mistakes. They then compare
 * the printed contract lists. Edited writes a changed copy of the shared save into a temp folder
 * so that one test can start from another career state. The first group plays the jobs through
 * script commands and often splits the output on "> contracts" to read each listing in turn. The
 * second group loads hand-written saved contracts, or calls the pure checks in
 * StationContractChecks and StationContractRules directly.
 */
using System.IO;
using System.Linq;
using TalbeRel.Koffee;
using Xunit;

namespace Koffee.Tests
{
    /// <summary>The contracts add-on with the contracts mod: the hardware requirement, the laboratory, assigned engineer
    /// and station anchor parameters, the KoffeeCanExpand expression. The contract pack is test data given
    /// to the host as an extra GameData folder; a second folder holds a pack with mistakes.</summary>
    public class ContractTests
    {
        /// <summary>
        /// A path relative to the repository root, used both on the host command line and, through
        /// KoffeeHostRun.Root, for direct file reads.
        /// </summary>
        const string Data = "tests/Koffee.Tests/Data/Contracts/";
        const string Load = "load " + Data + "stations.sfs\n";
        /// <summary>
        /// A script command that fires the AssignEngineer event on the manager part's module; tests
        /// send it only after entering the FLIGHT scene.
        /// </summary>
        const string Assign = "event KoffeeExperimentManager ModuleKoffeeExperimentManager AssignEngineer";

        /// <summary>
        /// Every script-driven test here goes through Run, so the mistaken pack is always loaded
        /// beside the valid one, and its errors appear in each run's output.
        /// </summary>
        static KoffeeHostRun.Result Run(string script) => KoffeeHostRun.RunWith(script,
            new[] { "--gamedata", Data + "GameData", "--gamedata", Data + "Mistakes" }, "ContractConfigurator");

        /// <summary>The test save with the text added before the first occurrence of a piece of it.</summary>
        static string Edited(string before, string added)
        {
            // Each call gets a new temp folder, so the edited copy never touches the shared save
            // under Data.
            string path = Path.Combine(KoffeeHostRun.TempDir(), "stations.sfs");
            string text = File.ReadAllText(Path.Combine(KoffeeHostRun.Root, Data, "stations.sfs"));
            // The text is inserted only before the first match; if the piece is absent, IndexOf
            // gives -1 and string.Insert throws ArgumentOutOfRangeException.
            File.WriteAllText(path, text.Insert(text.IndexOf(before), added));
            return path;
        }

        // ---- the jobs, run as a player runs them ----

        [Fact]
        public void StationContractsAreOfferedOnlyOnceTheirLabHardwareIsResearched()
        {
            // A career whose first tech node is not researched yet: no lab or manager part can be built.
            string locked = Edited("\t\tsci = 50", "\t\tTech\n\t\t{\n\t\t\tid = start\n\t\t\tstate = Unavailable\n\t\t}\n");
            // The script lists contracts, researches the start node, then lists again, so the same
            // run shows the offers before and after the unlock.
            var run = Run($"load {locked}\ncontracts\nresearch start\ncontracts\n");
            Assert.Equal(0, run.Code);
            // Everything before the research command holds only the first listing, so the two
            // DoesNotContain checks cannot see offers made after the unlock.
            string before = run.Output.Split("> research start")[0], after = run.After("contracts");
            Assert.DoesNotContain("KoffeeStationTutorial", before);
            Assert.DoesNotContain("KoffeeStationCrew", before);
            Assert.Contains("KoffeeStationTutorial [Offered] Fly a Koffee station (Kerbin)\n  requires: Koffee experiment manager and compatible Koffee lab parts unlocked", after);
            Assert.Contains("KoffeeStationCrew [Offered] Staff Koffee Station for life sciences\n  requires: Koffee experiment manager and compatible Koffee lab parts unlocked", after);
            // A mistyped capability is reported and its contract never offered.
            Assert.Contains("[error] [ContractConfigurator] KoffeeHardwareRequirement: capability: 'Bigen' is not valid", after);
            // 'Bigen' differs from BiGEn only in case, and capability names are matched
            // case-sensitively (see the Capability mapping test below).
            Assert.DoesNotContain("KoffeeMistypedHardware", after);
        }

        [Fact]
        public void StationParametersCompleteWhileTheStationMeetsThemAndRevertWhenItNoLongerDoes()
        {
            // The order is: accept, assign in flight, list; go on EVA, list; board again, print,
            // release, list. Each run 2 lets the parameters update before the next listing.
            var run = Run(Load + $@"contracts
accept KoffeeStationCrew
accept KoffeeLanderAnchor
scene FLIGHT
{Assign}
run 2
contracts
eva Bill_Kerman
run 2
contracts
board Bill_Kerman KoffeeExperimentManager
run 2
print vessel
event KoffeeExperimentManager ModuleKoffeeExperimentManager ReleaseEngineer
run 2
contracts
");
            Assert.Equal(0, run.Code);
            // The station keeps its lab (anchor), no orbiting station has a life sciences lab; the engineer is not
            // assigned yet.
            Assert.Contains("KoffeeStationCrew [Active] Staff Koffee Station for life sciences\n  - Keep the laboratory of Koffee Station: Complete\n" +
                "  - An engineer assigned to a station manager: Incomplete\n  - A station with a life sciences laboratory: Incomplete", run.After("accept KoffeeStationCrew"));
            // Because the first command is also contracts, lists[1] is the first listing, lists[2]
            // follows the assignment, lists[3] follows the EVA and lists[4] follows the release.
            string[] lists = run.Output.Split("> contracts");
            Assert.Contains("An engineer assigned to a station manager: Complete", lists[2]);
            // Bill on EVA is no longer aboard; back aboard he is still assigned.
            Assert.Contains("An engineer assigned to a station manager: Incomplete", lists[3]);
            Assert.Contains("Engineer: Bill Kerman", run.After("print vessel"));
            // After the release, the anchor stays Complete and only the engineer goal reverts; the
            // next check shows the contract stays Active rather than failing.
            Assert.Contains("Keep the laboratory of Koffee Station: Complete\n  - An engineer assigned to a station manager: Incomplete", lists[4]);
            Assert.Contains("KoffeeStationCrew [Active]", lists[4]);
            // Mistake: a landed base has no station lab to anchor.
            Assert.Contains("KoffeeLanderAnchor [Active] Keep the laboratory of Mun Base\n  - KoffeeStationAnchor: Incomplete\n  - KoffeeAssignedEngineer: Complete", lists[2]);
        }

        [Fact]
        public void CanExpandSelectsAStationWithoutTheCapabilityAtTheBodyOfACompletedTutorial()
        {
            // The tutorial is accepted and checked as already completed; only then is the
            // expansion offered, accepted and saved, and the save is read back from run.Dir.
            var run = Run(Load + @"contracts
accept KoffeeStationTutorial
contracts
accept KoffeeStationExpansion
save $TMP/expansion.sfs
");
            Assert.Equal(0, run.Code);
            string[] lists = run.Output.Split("> contracts");
            // In the first listing no tutorial is complete, so the anchor factory finds no vessel
            // meeting KoffeeCanExpand(BiGEn), and the expansion is not offered.
            Assert.Contains("[ContractConfigurator] KoffeeStationAnchorFactory: targetStation: no Vessel meets KoffeeCanExpand(BiGEn)", lists[1]);
            Assert.DoesNotContain("KoffeeStationExpansion", lists[1]);
            Assert.Contains("KoffeeStationTutorial [Completed] Fly a Koffee station (Kerbin)", run.After("accept KoffeeStationTutorial"));
            Assert.Contains("KoffeeStationExpansion [Offered] Expand a Koffee station with life sciences (Kerbin)", lists[2]);
            Assert.Contains("KoffeeStationExpansion [Active] Expand a Koffee station with life sciences (Kerbin)\n" +
                "  - Keep the laboratory of the station to expand: Complete\n  - A station with a life sciences laboratory: Incomplete", run.After("accept KoffeeStationExpansion"));
            // The Mun's station comes first but no tutorial was done there: Koffee Station's lab is the anchor.
            string saved = File.ReadAllText(Path.Combine(run.Dir, "expansion.sfs"));
            // The saved parameter records the anchored vessel, capability Any, no engineer
            // requirement and the anchor value the contract chose.
            Assert.Contains("title = Keep the laboratory of the station to expand\n\t\t\t\t\tstate = Complete\n\t\t\t\t\tvessel = 5f0d2c1a8e4b4c2e9a1b3c4d5e6f7081\n" +
                "\t\t\t\t\tcapability = Any\n\t\t\t\t\tengineer = False\n\t\t\t\t\tanchored = True\n\t\t\t\t\tanchor = 200002", saved);
            // Mistake: only a missing advanced capability can be expanded.
            Assert.Contains("no Vessel meets KoffeeCanExpand(StationBasic)", lists[2]);
            // The trailing bracket matches only a listed contract with a state, so the factory's
            // error line, which names the expression, does not count.
            Assert.DoesNotContain("KoffeeBasicExpansion [", run.Output);
        }

        // ---- the rules the jobs rest on ----

        [Fact]
        public void SavedContractsWithBadRequirementsOrParametersAreWithdrawnOrNeverMet()
        {
            // Hand-edited goals held by Koffee Station; only the well-formed ones stay or become complete.
            static string Param(string title, string capability, string engineer, string anchored, string anchor) =>
                "\t\t\tPARAM\n\t\t\t{\n\t\t\t\tname = KoffeeStationParameter\n\t\t\t\ttitle = " + title + "\n\t\t\t\tstate = Complete\n" +
                "\t\t\t\tvessel = 5f0d2c1a8e4b4c2e9a1b3c4d5e6f7081\n\t\t\t\tcapability = " + capability + "\n\t\t\t\tengineer = " + engineer +
                "\n\t\t\t\tanchored = " + anchored + "\n\t\t\t\tanchor = " + anchor + "\n\t\t\t}\n";
            // Inserted before FLIGHTSTATE: an offer whose requirement has no capability, and an
            // active contract whose five goals are all saved Complete. Each goal differs from the
            // well-formed first one in a single field: a signed anchor, an anchored engineer goal,
            // an unknown capability, or a repeated anchored key.
            string save = Edited("\tFLIGHTSTATE", "\tSCENARIO\n\t{\n\t\tname = ContractSystem\n\t\tscene = 7, 8, 5, 6\n\t\tCONTRACTS\n\t\t{\n" +
                // An offer whose requirement lost its capability.
                "\t\tCONTRACT\n\t\t{\n\t\t\ttype = ConfiguredContract\n\t\t\tstate = Offered\n\t\t\ttitle = An old offer\n\t\t\tsubtype = KoffeeStationCrew\n" +
                "\t\t\tREQUIREMENT\n\t\t\t{\n\t\t\t\ttype = KoffeeHardware\n\t\t\t}\n\t\t}\n" +
                "\t\tCONTRACT\n\t\t{\n\t\t\ttype = ConfiguredContract\n\t\t\tstate = Active\n\t\t\ttitle = Saved goals\n\t\t\tsubtype = KoffeeSaved\n" +
                Param("Anchor", "Any", "False", "True", "200002") + Param("Signed anchor", "Any", "False", "True", "+200002") +
                Param("Anchored engineer", "Any", "True", "True", "200002") + Param("Unknown capability", "Physics", "False", "False", "0") +
                Param("Twice anchored", "Any", "False", "True\n\t\t\t\tanchored = True", "200002") +
                "\t\t}\n\t\t}\n\t}\n");
            // Any goal still listed Incomplete after loading was rejected, since every one was
            // saved Complete.
            var run = Run($"load {save}\nrun 2\ncontracts\n");
            Assert.Equal(0, run.Code);
            Assert.Contains("KoffeeSaved [Active] Saved goals\n  - Anchor: Complete\n  - Signed anchor: Incomplete\n  - Anchored engineer: Incomplete\n" +
                "  - Unknown capability: Incomplete\n  - Twice anchored: Incomplete", run.After("contracts"));
            // The old offer is withdrawn and a new one made.
            Assert.DoesNotContain("An old offer", run.After("contracts"));
            // The withdrawn offer's subtype is offered again with its current title.
            Assert.Contains("KoffeeStationCrew [Offered] Staff Koffee Station for life sciences", run.After("contracts"));
        }

        [Fact]
        public void CapabilitiesMapToMaskBitsAndALaboratoryNeedsEveryRequestedBit()
        {
            // The names map to bits: Any 0, StationBasic 1, BiGEn 2, MaPhyTec 4. Matching is
            // exact, so "bigen", an unknown name and the empty string all give -1.
            Assert.Equal(new[] { 0, 1, 2, 4, -1, -1, -1 }, new[] { "Any", "StationBasic", "BiGEn", "MaPhyTec", "bigen", "Astronomy", "" }.Select(StationContractChecks.Capability));
            Assert.False(StationContractChecks.HardwareAvailable("Bigen"));
            // A lab with capabilities 1 | 2 = 3. Mask 0 and mask 3 are fully covered, mask 7 also
            // needs bit 4, and -1 is always refused.
            var lab = new StationContractCandidate { Orbiting = true, Laboratories = new uint[] { 7 }, Capabilities = StationContractRules.Basic | StationContractRules.BiGEn };
            Assert.True(StationContractRules.HasLaboratory(lab, 0));
            Assert.True(StationContractRules.HasLaboratory(lab, 3));
            Assert.False(StationContractRules.HasLaboratory(lab, 7));
            Assert.False(StationContractRules.HasLaboratory(lab, -1));
            // A candidate with every bit but no Laboratories entry has no laboratory even for mask
            // 0.
            Assert.False(StationContractRules.HasLaboratory(new StationContractCandidate { Orbiting = true, Capabilities = 7 }, 0));
        }

        [Fact]
        public void OnlyAMissingSingleAdvancedCapabilityOfAnOrbitingLaboratoryCanBeExpanded()
        {
            // A basic orbiting lab may be expanded by one advanced bit at a time: BiGEn or
            // MaPhyTec, but not Basic, both together, or 0.
            var basic = new StationContractCandidate { Orbiting = true, Laboratories = new uint[] { 7 }, Capabilities = StationContractRules.Basic };
            Assert.True(StationContractRules.MissingAdvanced(basic, StationContractRules.BiGEn));
            Assert.True(StationContractRules.MissingAdvanced(basic, StationContractRules.MaPhyTec));
            Assert.False(StationContractRules.MissingAdvanced(basic, StationContractRules.Basic));
            Assert.False(StationContractRules.MissingAdvanced(basic, StationContractRules.BiGEn | StationContractRules.MaPhyTec));
            Assert.False(StationContractRules.MissingAdvanced(basic, 0));
            // A station that already has BiGEn (capabilities 3), a station with no lab, and a
            // station that is not orbiting cannot be expanded.
            Assert.False(StationContractRules.MissingAdvanced(new StationContractCandidate { Orbiting = true, Laboratories = new uint[] { 7 }, Capabilities = 3 }, StationContractRules.BiGEn));
            Assert.False(StationContractRules.MissingAdvanced(new StationContractCandidate { Orbiting = true, Capabilities = 1 }, StationContractRules.BiGEn));
            Assert.False(StationContractRules.MissingAdvanced(new StationContractCandidate { Laboratories = new uint[] { 7 }, Capabilities = 1 }, StationContractRules.BiGEn));
        }
    }
}
