/*
 * Tests the telescope experiment in two ways. Scripted host runs send text commands (load, focus,
 * event, field, target, point, click, run, screen, save) to a simulated game and check the printed
 * screens and the saved files. Plain unit tests call the optics, capture, codec and
 * container-state types directly with known geometry. The script constants chain together: Start
 * loads the save and assigns the engineer, BobOnImaging seats a scientist on the imaging device,
 * and CaptureMun warps and takes the capture. The event test class below reuses those same
 * constants in this process, so that it can subscribe to the static capture event.
 */
using System;
using System.IO;
using System.Linq;
using TalbeRel.Koffee;
using Xunit;

namespace Koffee.Tests
{
    /// <summary>The telescope: viewer, single-body capture, planet and moon capture, the result's subject.</summary>
    public class TelescopeTests
    {
        // Sky Eye orbits Kerbin 39 400 km up; at UT 1000 the Mun hides behind Kerbin, at UT 5000 it is 2 degrees beside it.
        internal const string Start = @"load tests/Koffee.Tests/Data/Telescope/telescope.sfs
focus Sky Eye
event KoffeeExperimentManager ModuleKoffeeExperimentManager AssignEngineer
";
        /// <summary>
        /// The assign event uses the candidate written into the scientistCandidate field just
        /// before it; the same 210002 comes back as the capture's instrumentId.
        /// </summary>
        internal const string BobOnImaging = @"field KoffeeTelescopeImagingDevice ModuleKoffeeExperiment scientistCandidate 210002:Bob Kerman
event KoffeeTelescopeImagingDevice ModuleKoffeeExperiment AssignScientist
";
        /// <summary>
        /// The script warps from UT 1000 to 5000 and yields three screens. The Mun unzoomed at 60
        /// deg is too small; after two zooms (60 → 30 → 15) the telescope points at Kerbin, which
        /// is off-centre; then it points back at the Mun and captures at 15 deg.
        /// </summary>
        internal const string CaptureMun = @"run 4000 4
event KoffeeTelescopeImagingDevice ModuleKoffeeExperiment OpenTelescopeObservation
target Mun
point Mun TelescopeCameraTransform
frames 2
screen
click Zoom In
click Zoom In
point Kerbin TelescopeCameraTransform
frames 2
screen
point Mun TelescopeCameraTransform
frames 2
click Capture Image
frames 2
screen
";



        /// <summary>
        /// The viewer is opened through the telescope part's own event, not a device's, so it
        /// covers both devices: Bob on the first and Ada on the second.
        /// </summary>
        [Fact]
        public void ViewerShowsTargetStatesZoomsAndCyclesExperiments()
        {
            // This run gives six screens in order: an unsupported target, the hidden Mun, Kerbin
            // off-axis, Kerbin in view, the zoom limit on the second device, and the closed
            // window.
            var run = KoffeeHostRun.Run(Start + @"print vessel
" + BobOnImaging + @"field KoffeeTelescopeImagingDevice#2 ModuleKoffeeExperiment scientistCandidate 210002:Ada Kerman
event KoffeeTelescopeImagingDevice#2 ModuleKoffeeExperiment AssignScientist
event KoffeeTelescope ModuleKoffeeTelescope OpenViewer
target Relay
frames 2
screen
target Mun
point Mun TelescopeCameraTransform
frames 2
screen
target Kerbin
point Duna TelescopeCameraTransform
frames 2
screen
point Kerbin TelescopeCameraTransform
click Zoom In
click Zoom In
click Zoom Out
frames 2
screen
" + string.Concat(Enumerable.Repeat("click Zoom In\n", 11)) + @"click Next Experiment
frames 2
screen
click Close
frames 2
screen
");
            run.AssertClean();
            // "print vessel" runs before any scientist is assigned, so no viewer button is offered
            // yet.
            Assert.DoesNotContain("[OpenViewer:", run.After("print vessel"));   // nothing ready to image
            var screens = run.Each("screen");
            Assert.Contains("Target not supported: target a planet or moon", screens[0]);
            Assert.Contains("Telescope Imaging Device / ED-01 [110003]", screens[0]);
            Assert.Contains("Target hidden behind another body", screens[1]);
            Assert.Contains("Another body blocks the target.", screens[1]);
            // Pointed at Duna, Kerbin is 127.7 degrees off the axis: straight behind, 52.3 degrees up.
            Assert.Matches(@"Target outside the field of view: azimuth -?180\.0 deg, elevation 52\.3 deg from the axis", screens[2]);
            Assert.Contains("[(Capture Image)]", screens[2]);
            Assert.Contains("Target in view", screens[3]);
            // Two zoom-ins halve the starting 60 deg to 15, and the zoom-out doubles it back to
            // 30.
            Assert.Contains("Field of view: 30.000 deg · Magnification: 2.2x", screens[3]);
            Assert.Contains("[Capture Image]", screens[3]);
            // After Next Experiment, the viewer moves from device 110003 to 110004.
            Assert.Contains("Telescope Imaging Device / ED-01 [110004]", screens[4]);
            // Eleven more halvings of 30 deg would make 0.015: the zoom stops at 0.020, where Kerbin's 0.86 deg disk
            // (600 km seen from 40 000 km) is too large.
            Assert.Contains("Field of view: 0.020 deg", screens[4]);
            Assert.Contains("Target too large for the field of view: zoom out.", screens[4]);
            // Close removes the viewer window from the next screen.
            Assert.DoesNotContain("Telescope Viewer", screens[5]);
        }

        [Fact]
        public void SingleBodyCaptureIsRecordedSavedRequiredToStartAndDiscarded()
        {
            // Saving, reloading and refocusing proves that the capture lives in the save and not
            // only in memory; the discard event then acts on the reloaded state.
            var run = KoffeeHostRun.Run(Start + BobOnImaging + @"print vessel
" + CaptureMun + @"save $TMP/captured.sfs
load $TMP/captured.sfs
focus Sky Eye
print vessel
event KoffeeTelescopeImagingDevice ModuleKoffeeExperiment DiscardTelescopeObservation
print vessel
");
            run.AssertClean();
            var screens = run.Each("screen");
            // This screen is still at the viewer's starting 60 deg, so the Mun's disk is below the
            // size limit.
            Assert.Contains("Target too small: zoom in.", screens[0]);
            // Pointed at Kerbin, the Mun is 2 degrees off the axis, beyond the 0.5 the telescope allows.
            Assert.Contains("Center the target in the crosshair.", screens[1]);
            Assert.Contains("Saved image of Mun at UT 5000.", screens[2]);
            // The capture is read from the module of part 210003, the imaging device, under the
            // codec's own node name.
            var capture = ConfigNode.Load(Path.Combine(run.Dir, "captured.sfs")).GetNode("GAME").GetNode("FLIGHTSTATE").GetNodes("VESSEL")[0]
                .GetNodes("PART").Single(p => p.GetValue("persistentId") == "210003").GetNode("MODULE").GetNode(TelescopeCaptureCodec.NodeName);
            // The fov of 15 is the 60 deg start halved by CaptureMun's two zoom-ins.
            Assert.Equal(new[] { "Mun", "Kerbin", "InSpaceHigh", "210002", "15" },
                new[] { "target", "observerBody", "observerSituation", "instrumentId", "fov" }.Select(capture.GetValue));
            // Skips lines up to the one naming the part, then ElementAt(1) takes the line just
            // after it, where the device's event buttons are printed.
            string Device(string vessel) => vessel.Split('\n').SkipWhile(l => !l.Contains("[210003]")).ElementAt(1);
            var printed = run.Each("print vessel");
            // The printed vessels are, in order: before the capture, after the reload, and after
            // the discard.
            Assert.DoesNotContain("[StartExperiment:", Device(printed[0]));   // no capture yet
            Assert.Contains("[DiscardTelescopeObservation:", Device(printed[1]));
            Assert.Contains("[StartExperiment:", Device(printed[1]));
            Assert.DoesNotContain("[DiscardTelescopeObservation:", Device(printed[2]));
            Assert.DoesNotContain("[StartExperiment:", Device(printed[2]));
        }

        [Fact]
        public void PairCaptureNeedsBothDisksInFrameApartAndLargeEnough()
        {
            // The same pointing is tried at two times. At UT 1000 the Mun is behind Kerbin, so the
            // pair is blocked. After "run 4000 4" it is 2 deg aside, and the zoom then decides the
            // outcome.
            var run = KoffeeHostRun.Run(Start + @"field KoffeePlanetMoonDevice ModuleKoffeeExperiment scientistCandidate 210002:Bob Kerman
event KoffeePlanetMoonDevice ModuleKoffeeExperiment AssignScientist
event KoffeePlanetMoonDevice ModuleKoffeeExperiment OpenTelescopeObservation
target Kerbin
point Kerbin TelescopeCameraTransform
frames 2
click Mun
frames 2
screen
run 4000 4
event KoffeePlanetMoonDevice ModuleKoffeeExperiment OpenTelescopeObservation
point Kerbin TelescopeCameraTransform
frames 2
click Mun
frames 2
screen
click Zoom In
click Zoom In
click Zoom In
click Zoom In
frames 2
screen
click Zoom Out
frames 2
click Capture Pair Image
frames 2
screen
save $TMP/pair.sfs
");
            run.AssertClean();
            var screens = run.Each("screen");
            Assert.Contains("[> Mun]\n  Planet and moon overlap or another body blocks them.", screens[0]);
            // At the unzoomed 60 deg, the disks are too small.
            Assert.Contains("[> Mun]\n  Planet or moon too small: zoom in.", screens[1]);
            // Zoomed to 3.75 deg, the Mun 2 degrees from Kerbin's centre is out of the frame.
            Assert.Contains("[> Mun]\n  Planet and moon must both be fully inside the frame.", screens[2]);
            // One zoom-out gives 7.5 deg, which holds both disks and keeps them large enough.
            Assert.Contains("Pair image saved.", screens[3]);
            // Part 210005 is the planet-and-moon device; its capture carries a nested
            // pair-evidence node naming the planet.
            var capture = ConfigNode.Load(Path.Combine(run.Dir, "pair.sfs")).GetNode("GAME").GetNode("FLIGHTSTATE").GetNodes("VESSEL")[0]
                .GetNodes("PART").Single(p => p.GetValue("persistentId") == "210005").GetNode("MODULE").GetNode(TelescopeCaptureCodec.NodeName);
            // Pair captures are written as version 3; the codec test below shows that a pair
            // marked version 1 is refused.
            Assert.Equal("3", capture.GetValue("version"));
            Assert.Equal("Mun", capture.GetValue("target"));
            Assert.Equal("Kerbin", capture.GetNode(TelescopePairEvidence.Node).GetValue("planet"));
        }

        [Fact]
        public void TelescopeResultNamesTheTargetInSpaceHigh()
        {
            // "run 80000 5" lets the started experiment run to its result, which is then saved.
            var run = KoffeeHostRun.Run(Start + BobOnImaging + CaptureMun + @"click Close
event KoffeeTelescopeImagingDevice ModuleKoffeeExperiment StartExperiment
run 80000 5
save $TMP/done.sfs
");
            run.AssertClean();
            string save = File.ReadAllText(Path.Combine(run.Dir, "done.sfs"));
            // The subject id joins the experiment id, the target body and the observer situation.
            Assert.Contains("subjectID = koffeeTelescopeImaging@MunInSpaceHigh", save);
            Assert.Contains("title = Telescope Imaging in space high over Mun", save);
            Assert.Contains("observed from Kerbin (InSpaceHigh) by instrument 210002.", save);
        }

        // ---- the rules the captures rest on ----

        static readonly Guid Ship = Guid.NewGuid();

        /// <summary>Kerbin-sized planet 10 000 km straight ahead; a moon 10 degrees off the axis.</summary>
        static TelescopePairSample Frame(double ut = 100) =>
            new TelescopePairSample(ut, 0, 0, 1e7, 2e7 * Math.Sin(Math.PI / 18), 0, 2e7 * Math.Cos(Math.PI / 18), 6e5, 2e5, 30);

        /// <summary>
        /// The Mun sits 5e7 m straight ahead; x shifts it sideways, which is how the constructor's
        /// off-axis check is exercised.
        /// </summary>
        static TelescopeCapture Single(double ut, double x = 0) =>
            new TelescopeCapture("Mun", "Kerbin", "InSpaceHigh", Ship, 210002, ut, x, 0, 5e7, 2e5, 15, 0.5, 0.2, 8);

        static TelescopeCapture Paired(double ut)
        {
            // The capture copies the moon's position, radius, fov and UT from the pair sample. The
            // constructor checks these against the evidence, and a one-second UT mismatch is
            // refused below.
            var s = Frame(ut);
            return new TelescopeCapture("Mun", "Kerbin", "InSpaceHigh", Ship, 210002, ut, s.MX, s.MY, s.MZ, s.MoonRadius, s.Fov,
                0.5, 0.2, 8, null, new TelescopePairEvidence("Kerbin", s));
        }

        /// <summary>
        /// Occludes is checked with the line of sight along +z and a target at 990. A radius-10
        /// sphere at 500 blocks it; moved to 2000 (past the target), to -500 (behind the optics) or
        /// 50 sideways, it does not.
        /// </summary>
        [Fact]
        public void OnlyBodiesBetweenTheOpticsAndTheTargetOcclude()
        {
            // The view's test: a sphere on the line of sight short of the target's surface.
            Assert.True(TelescopeOptics.Occludes(0, 0, 1, 990, 0, 0, 500, 10));
            Assert.False(TelescopeOptics.Occludes(0, 0, 1, 990, 0, 0, 2000, 10));
            Assert.False(TelescopeOptics.Occludes(0, 0, 1, 990, 0, 0, -500, 10));
            Assert.False(TelescopeOptics.Occludes(0, 0, 1, 990, 50, 0, 500, 10));
            // The capture's test: disks that overlap, with the obstacle nearer than the target's far side.
            Assert.True(TelescopeOptics.DiskOccluded(0, 0, 1000, 10, 10, 0, 500, 15));
            // The disks at lateral 10 and 100 show the rule. With a 15 radius, an obstacle 10 off
            // overlaps the target's radius-10 disk, but one 100 off does not.
            Assert.False(TelescopeOptics.DiskOccluded(0, 0, 1000, 10, 100, 0, 500, 15));
            // A radius-500 body at 3000 lies behind the target at 1000, so its overlapping disk
            // does not count.
            Assert.False(TelescopeOptics.DiskOccluded(0, 0, 1000, 10, 0, 0, 3000, 500));
            // An obstacle right at the optics, at 5, still occludes.
            Assert.True(TelescopeOptics.DiskOccluded(0, 0, 1000, 10, 0, 0, 5, 15));
        }

        [Fact]
        public void CaptureKeepsItsSituationGeometryAndPairEndpoint()
        {
            // Among the situations shown, only InSpaceHigh is accepted; FlyingHigh throws at
            // construction.
            Assert.Throws<ArgumentException>(() => new TelescopeCapture("Mun", "Kerbin", "FlyingHigh", Ship, 210002, 100, 0, 0, 5e7, 2e5, 15, 0.5, 0.2, 8));
            // One degree off the axis is beyond the half-degree tolerance.
            Assert.Throws<ArgumentException>(() => Single(100, x: 5e7 * Math.Tan(Math.PI / 180)));
            var s = Frame();
            // A pair capture is refused when the target is the companion planet itself.
            Assert.Throws<ArgumentException>(() => new TelescopeCapture("Kerbin", "Kerbin", "InSpaceHigh", Ship, 210002, 100, s.MX, s.MY, s.MZ,
                s.MoonRadius, s.Fov, 0.5, 0.2, 8, null, new TelescopePairEvidence("Kerbin", s)));
            // UT 101 differs from the sample's UT 100 and is refused.
            Assert.Throws<ArgumentException>(() => new TelescopeCapture("Mun", "Kerbin", "InSpaceHigh", Ship, 210002, 101, s.MX, s.MY, s.MZ,
                s.MoonRadius, s.Fov, 0.5, 0.2, 8, null, new TelescopePairEvidence("Kerbin", s)));
        }

        [Fact]
        public void CapturesRoundTripAndBadArchivesAreRejectedWhole()
        {
            // The written node goes through ToString and Parse, so each round trip passes through
            // the text form the save file uses.
            ConfigNode Written(params TelescopeCapture[] captures)
            {
                var node = new ConfigNode("MODULE");
                TelescopeCaptureCodec.Write(node, captures);
                return ConfigNode.Parse(node.ToString());
            }
            var single = Single(100, x: 1234.5);
            Assert.True(TelescopeCaptureCodec.Read(Written(single, Single(200)), out var read));
            Assert.Equal(2, read.Length);
            // Field-by-field equality is checked for the first single capture, including its
            // fractional x of 1234.5.
            Assert.Equal((single.ObservationId, single.X, single.Z, single.UT), (read[0].ObservationId, read[0].X, read[0].Z, read[0].UT));
            var pair = Paired(100);
            Assert.True(TelescopeCaptureCodec.Read(Written(pair), out read));
            // CompanionPlanet is read back from the pair evidence, along with the sample's
            // separation.
            Assert.Equal(("Kerbin", pair.Pair.Sample.Separation), (read[0].CompanionPlanet, read[0].Pair.Sample.Separation));

            void Rejected(ConfigNode node)
            {
                // Any failure yields false with an empty array, never a partial list.
                Assert.False(TelescopeCaptureCodec.Read(node, out var none));
                Assert.Empty(none);
            }
            // These are refused: captures out of UT order (200 before 100), two at the same UT, a
            // single capture followed by a pair, an unknown frame value, and a pair at version 1.
            Rejected(Written(Single(200), Single(100)));
            Rejected(Written(Single(100), Single(100)));
            Rejected(Written(Single(100), Paired(200)));
            var frame = Written(Single(100));
            frame.GetNode(TelescopeCaptureCodec.NodeName).SetValue("frame", "World");
            Rejected(frame);
            var version = Written(Paired(100));
            version.GetNode(TelescopeCaptureCodec.NodeName).SetValue("version", "1");
            Rejected(version);
        }

        [Fact]
        public void ContainerTakesAFirstCaptureOnlyBeforeItsRunAndDiscardsOnlyThen()
        {
            // The container starts available and is assigned Bob before any capture.
            var state = ExperimentContainerState.CreateAvailable("koffeeTelescopeImaging", Guid.NewGuid()).Assign("Bob Kerman", "Bob Kerman", 210002);
            var captured = state.RecordTelescopeCapture(Single(100));
            // Each recorded capture returns a new state with the revision raised by one.
            Assert.Equal(state.Revision + 1, captured.Revision);
            // Before the run, a second capture is refused whether it is earlier, at the same UT or
            // a later pair.
            Assert.Throws<InvalidOperationException>(() => captured.RecordTelescopeCapture(Single(50)));
            Assert.Throws<InvalidOperationException>(() => captured.RecordTelescopeCapture(Single(100)));
            Assert.Throws<InvalidOperationException>(() => captured.RecordTelescopeCapture(Paired(200)));
            // Discarding clears only the capture and keeps the assignment. The captured state used
            // below still holds its capture, so the calls leave their receiver unchanged.
            var discarded = captured.DiscardTelescopeCapture();
            Assert.Null(discarded.TelescopeCapture);
            Assert.Equal("Bob Kerman", discarded.AssignedKerbalName);
            Running(captured).RecordTelescopeCapture(Single(400));
            // A run started without a capture cannot take one afterwards, and a running container
            // cannot discard its capture.
            Assert.Throws<InvalidOperationException>(() => Running(state).RecordTelescopeCapture(Single(400)));
            Assert.Throws<InvalidOperationException>(() => Running(captured).DiscardTelescopeCapture());
            // Starting the run keeps the capture's observation id.
            Assert.Equal(captured.TelescopeCapture.ObservationId, Running(captured).TelescopeCapture.ObservationId);

            // The run starts at UT 300, after the captures at 100 and before the one at 400.
            static ExperimentContainerState Running(ExperimentContainerState s) =>
                s.Start(Guid.NewGuid(), 300, "Kerbin", "InSpaceHigh", 0, ScienceCategory.Astronomy, 18, 4, 2);
        }
    }

    /// <summary>Runs alone, after the others: the start runs in this process, so a listener of the plug-in's public capture
    /// event hears a real capture, as another mod's would.</summary>
    [CollectionDefinition("In-process host", DisableParallelization = true)] public class InProcessHost { }

    /// <summary>
    /// This class joins the serial collection because it subscribes to a static event that every
    /// host run in the process would raise.
    /// </summary>
    [Collection("In-process host")]
    public class TelescopeCaptureEventTests
    {
        [Fact]
        public void ARealCaptureIsHeardByEveryListenerEvenWhenOneFails()
        {
            // The failing listener is added first, so the counting listener is only reached if the
            // failure is caught.
            var heard = new System.Collections.Generic.List<string>();
            Action<Guid, string, TelescopeCapture> failing = (id, experiment, capture) => throw new InvalidOperationException();
            Action<Guid, string, TelescopeCapture> counting = (id, experiment, capture) => heard.Add(experiment + " " + capture.Target);
            var output = new StringWriter();
            var host = new KoffeeHost.Host(output, new string[0], KoffeeHostRun.TempDir());
            host.Start();
            TelescopeObservationEvents.Captured += failing;
            TelescopeObservationEvents.Captured += counting;
            // Each script line goes to the in-process host in turn; the finally block removes both
            // listeners, so no later test hears them.
            try { foreach (var line in (TelescopeTests.Start + TelescopeTests.BobOnImaging + TelescopeTests.CaptureMun).Split('\n')) host.Execute(line); }
            finally { TelescopeObservationEvents.Captured -= failing; TelescopeObservationEvents.Captured -= counting; }
            // Exactly one capture is heard: the imaging device's Mun capture.
            Assert.Equal(new[] { "koffeeTelescopeImaging Mun" }, heard);
            Assert.Contains("[error] [Koffee] Telescope observation listener failed after recording", output.ToString());
        }
    }
}
