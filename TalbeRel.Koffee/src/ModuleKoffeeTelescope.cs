/*
 * Runs a single shared telescope viewer window in flight that renders the targeted celestial body
 * through a camera transform on the part and lets the player store an image in an experiment
 * module. OpenViewer or OpenForExperiment makes this module the static active viewer and starts
 * the RenderFrames coroutine. At each end of frame that coroutine recomputes the geometry, renders
 * through TelescopeStockRenderer and asks TelescopeObservationAcquisition whether a capture is
 * allowed. The capture button in DrawWindow only queues a request, and the next coroutine pass
 * records it if everything still matches. Update hides the open event and closes the viewer when
 * conditions fail, and CloseViewer resets all the shared state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using KSP.Localization;
using KSP.UI.Screens;
using UnityEngine;

namespace TalbeRel.Koffee
{
    /// <summary>
    /// Many parts may carry this module, but the static active field lets only one of them show its
    /// window and run its render loop at a time.
    /// </summary>
    public sealed class ModuleKoffeeTelescope : PartModule
    {
        /// <summary>
        /// Looked up once in OnStart; if the model has no transform by this name, OpticalReference
        /// stays null and every frame reports MissingOptics.
        /// </summary>
        [KSPField] public string cameraTransformName =
            "TelescopeCameraTransform";

        /// <summary>
        /// Passed unchanged to the TelescopeStockRenderer constructor each time a renderer is
        /// created.
        /// </summary>
        [KSPField] public bool parallaxResourceExperiment;

        /// <summary>
        /// Capture and pairing thresholds loaded from the part config; the methods of this class
        /// never read them directly.
        /// </summary>
        [KSPField] public double captureMaximumErrorDegrees = 0.5;
        [KSPField] public double captureFieldFraction = 0.20;
        [KSPField] public double captureMinimumDiameterPixels = 8d;
        [KSPField] public double pairMaximumSeparationRadii = 32d;
        [KSPField] public double pairMinimumPlanetDiameterPixels = 24d;
        [KSPField] public double pairMinimumMoonDiameterPixels = 4d;

        /// <summary>
        /// Experiment the viewer evaluates and captures into; it is null whenever the viewer is
        /// closed, and Update closes an active viewer that finds it null.
        /// </summary>
        private ModuleKoffeeExperiment observationExperiment;
        /// <summary>
        /// Created in OnStart; the null-conditional calls elsewhere cover a module whose OnStart
        /// has not run.
        /// </summary>
        private TelescopePairSession pair;
        /// <summary>
        /// Queued capture request: the capture button sets these four fields, and the next
        /// RenderFrames pass consumes them and clears pendingExperiment.
        /// </summary>
        private ModuleKoffeeExperiment pendingExperiment;
        private CelestialBody pendingTarget;
        /// <summary>
        /// Container id and revision are taken when the button is pressed, so
        /// TryRecordTelescopeCapture receives the state the player saw, not the state at recording
        /// time.
        /// </summary>
        private Guid pendingContainer;
        private long pendingRevision;

        /// <summary>
        /// Shared by all instances; OpenViewer closes any other holder before taking it, so only
        /// one window is ever drawn.
        /// </summary>
        private static ModuleKoffeeTelescope active;
        private TelescopeStockRenderer renderer;
        private UnityEngine.Coroutine renderLoop;
        /// <summary>
        /// Target the last frame was computed for; DrawWindow compares it with ResolveTarget to
        /// detect a target switch since that frame.
        /// </summary>
        private CelestialBody renderedTarget;
        private bool hasFrame;
        /// <summary>
        /// An empty string means a capture is allowed; any other value is the suffix of a
        /// "#Koffee_Telescope_Reason_" localization key.
        /// </summary>
        private string captureReason = "NoExperiment";
        /// <summary>
        /// OnGUI switches the width between 544 and 866 depending on whether the pair panel is
        /// shown.
        /// </summary>
        private UnityEngine.Rect window = new UnityEngine.Rect(100f, 80f, 544f, 812f);
        private readonly UnityEngine.Rect imageRect = new UnityEngine.Rect(16f, 54f, 512f, 512f);
        private readonly UnityEngine.WaitForEndOfFrame endOfFrame = new UnityEngine.WaitForEndOfFrame();
        /// <summary>
        /// Full angular field in degrees; RefreshGeometry halves it, and ChangeZoom doubles or
        /// halves it before clamping.
        /// </summary>
        private float fieldOfView = 60f;
        private string status = "";
        private string targetName = "";
        /// <summary>
        /// Set in OnStart from the instance ID, so one telescope removing its control lock never
        /// removes another's.
        /// </summary>
        private string lockId = "";
        private string windowTitle = "";
        private string zoomOut = "";
        private string zoomIn = "";
        private string close = "";

        public CelestialBody TargetBody { get; private set; }
        public Transform OpticalReference { get; private set; }
        public TelescopeViewState ViewState { get; private set; }
        public float FieldOfView => fieldOfView;
        public double SampleUniversalTime { get; private set; }
        /// <summary>
        /// True only while this module owns the viewer, flight conditions allow observing, and the
        /// last successful frame was drawn for the body that is still targeted.
        /// </summary>
        public bool HasCurrentImage => ReferenceEquals(active, this) &&
                                       CanObserve() && !vessel.packed &&
                                       !MapView.MapIsEnabled &&
                                       hasFrame && ReferenceEquals(
                                           renderedTarget,
                                           ResolveTarget());

        /// <summary>
        /// Builds the localized labels once here, because OnGUI runs several times per frame.
        /// </summary>
        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            pair = new TelescopePairSession(this);
            OpticalReference = part.FindModelTransform(cameraTransformName);
            lockId = "Koffee.STS25." + GetInstanceID().ToString();
            windowTitle = Localizer.Format("#LOC_Koffee_STS25_Viewer_Title") +
                          " - " + part.partInfo.title + " [" +
                          part.flightID + "]";
            zoomOut = Localizer.Format(
                "#LOC_Koffee_STS25_Viewer_ZoomOut");
            zoomIn = Localizer.Format("#LOC_Koffee_STS25_Viewer_ZoomIn");
            close = Localizer.Format("#LOC_Koffee_STS25_Viewer_Close");
        }

        /// <summary>
        /// Requires at least one ready experiment; a second click on an already active viewer
        /// returns without restarting the loop.
        /// </summary>
        [KSPEvent(guiActive = true, guiActiveEditor = false,
            guiName = "#LOC_Koffee_STS25_Viewer_Open")]
        public void OpenViewer()
        {
            if (!CanObserve()) return;
            // ObservationExperiments already filters on Readiness being empty, so this Any is true
            // exactly when that list is non-empty.
            if (!ObservationExperiments().Any(m =>
                    StationTelescopeObservation.Readiness(m, this) == ""))
            {
                ScreenMessages.PostScreenMessage(Localizer.Format(
                    "#Koffee_Telescope_Requirements"),
                    5f, ScreenMessageStyle.UPPER_LEFT);
                return;
            }
            // Placed after the requirements check, so clicking again with no ready experiment
            // still shows the message.
            if (ReferenceEquals(active, this)) return;
            if (active != null) active.CloseViewer();
            active = this;
            // Picks the first ready experiment in persistentId order; the Next button can cycle
            // from there.
            observationExperiment = ObservationExperiments().FirstOrDefault(m =>
                StationTelescopeObservation.Readiness(m, this) == "");
            pendingExperiment = null;
            captureReason = "Image";
            hasFrame = false;
            status = Localizer.Format("#LOC_Koffee_STS25_Viewer_Waiting");
            // The coroutine handle is kept so CloseViewer can stop it.
            renderLoop = StartCoroutine(RenderFrames());
        }

        /// <summary>
        /// Checks this specific experiment first, then opens the viewer, which may fail or already
        /// be open. If this module is active afterwards, it switches to the given experiment and
        /// resets any pair session.
        /// </summary>
        internal void OpenForExperiment(ModuleKoffeeExperiment experiment)
        {
            if (StationTelescopeObservation.Readiness(experiment, this) != "")
            {
                ScreenMessages.PostScreenMessage(Localizer.Format(
                    "#Koffee_Telescope_Requirements"),
                    5f, ScreenMessageStyle.UPPER_LEFT);
                return;
            }
            OpenViewer();
            if (!ReferenceEquals(active, this)) return;
            pair?.Reset();
            observationExperiment = experiment;
            pendingExperiment = null;
            captureReason = "Image";
        }

        /// <summary>
        /// Collects the ready experiment modules on live parts whose catalog definition requires a
        /// telescope; modules with no catalog entry are left out. Sorting by persistentId keeps the
        /// Next button's cycling order stable between calls.
        /// </summary>
        private ModuleKoffeeExperiment[] ObservationExperiments()
        {
            return vessel.parts.Where(p =>
                       p != null &&
                       p.State != PartStates.DEAD).SelectMany(p =>
                           p.Modules.OfType<ModuleKoffeeExperiment>()).Where(m =>
                               StationExperimentCatalogLoader.Current.TryGet(
                                   m.experimentID,
                                   out StationExperimentDefinition d) &&
                               StationTelescopeObservation.Required(d) &&
                               StationTelescopeObservation.Readiness(
                                   m,
                                   this) == "").OrderBy(m => m.part.persistentId).ToArray();
        }

        /// <summary>
        /// Observing is only possible in flight, from a loaded, live part on the active vessel;
        /// Update, OpenViewer and the coroutine all gate on this.
        /// </summary>
        private bool CanObserve()
        {
            return HighLogic.LoadedSceneIsFlight && part != null &&
                   vessel != null && ReferenceEquals(
                       vessel,
                       FlightGlobals.ActiveVessel) && vessel.loaded &&
                   part.State != PartStates.DEAD;
        }

        /// <summary>
        /// Returns the current target only if it is a CelestialBody listed in FlightGlobals.Bodies
        /// and is not the Sun; vessel targets and the Sun yield null.
        /// </summary>
        private static CelestialBody ResolveTarget()
        {
            CelestialBody target = (FlightGlobals.fetch == null
                ? null
                : FlightGlobals.fetch.VesselTarget) as CelestialBody;
            return target == null || FlightGlobals.Bodies == null ||
                   !FlightGlobals.Bodies.Contains(target) ||
                   Planetarium.fetch == null ||
                   target == Planetarium.fetch.Sun ? null : target;
        }

        /// <summary>
        /// Sets ViewState, trying the cases in order: missing optics, no usable target, inside the
        /// body's radius, occluded, then in or out of the field. The first case that applies wins,
        /// so an occluded target never reports OutsideField.
        /// </summary>
        private void RefreshGeometry()
        {
            TargetBody = ResolveTarget();
            SampleUniversalTime = Planetarium.GetUniversalTime();
            targetName = TargetBody == null
                ? ""
                : TelescopeBodyNames.Display(TargetBody, "");
            if (OpticalReference == null)
            {
                SetState(TelescopeViewState.MissingOptics);
                return;
            }
            if (TargetBody == null)
            {
                // A target exists but ResolveTarget rejected it, for example a vessel or the Sun,
                // so UnsupportedTarget is reported instead of NoTarget.
                SetState(FlightGlobals.fetch.VesselTarget == null
                    ? TelescopeViewState.NoTarget
                    : TelescopeViewState.UnsupportedTarget);
                return;
            }
            Vector3d vector = TargetBody.position - (Vector3d)OpticalReference.position;
            double distance = vector.magnitude;
            // A distance within the radius means the optics sit at or below the body's surface
            // radius, where no view line exists.
            if (distance <= TargetBody.Radius)
            {
                SetState(TelescopeViewState.Unavailable);
                return;
            }
            Vector3d line = vector / distance;
            // Each other body is tested against the sight line up to the target's near surface
            // (distance minus radius), so a body behind the target never counts as blocking.
            foreach (CelestialBody other in FlightGlobals.Bodies)
            {
                if (other == TargetBody) continue;
                Vector3d otherVector = other.position - (Vector3d)OpticalReference.position;
                if (TelescopeOptics.Occludes(
                        line.x, line.y, line.z,
                        distance - TargetBody.Radius,
                        otherVector.x, otherVector.y, otherVector.z,
                        other.Radius))
                {
                    SetState(TelescopeViewState.Occluded);
                    return;
                }
            }
            // In this local frame +z is the viewing axis, so x/z and y/z are the tangents of the
            // horizontal and vertical offsets.
            Vector3 local = OpticalReference.InverseTransformDirection(
                (Vector3)line);
            // For a field of view of 60, half is tan 30° ≈ 0.577, so a local direction (0.5, 0, 1)
            // is inside and (0.7, 0, 1) is outside; a negative z, behind the optics, is always
            // outside.
            double half = Math.Tan(fieldOfView * Math.PI / 360.0);
            bool inside = local.z > 0f &&
                          Math.Abs(local.x / local.z) <= half &&
                          Math.Abs(local.y / local.z) <= half;
            SetState(inside
                ? TelescopeViewState.Ready
                : TelescopeViewState.OutsideField);
            // The status text set by SetState is replaced with pointing angles, e.g. a local
            // direction of (1, 0, 1) gives an azimuth of 45.0 and an elevation of 0.0.
            if (!inside)
            {
                double azimuth = Math.Atan2(local.x, local.z) *
                                 180.0 / Math.PI;
                double elevation = Math.Atan2(
                    local.y,
                    Math.Sqrt(local.x * local.x + local.z * local.z)) *
                    180.0 / Math.PI;
                status = Localizer.Format(
                    "#LOC_Koffee_STS25_Viewer_OutsideAngles",
                    azimuth.ToString("F1"),
                    elevation.ToString("F1"));
            }
        }

        /// <summary>
        /// The enum name is appended to the key, so each TelescopeViewState value needs a matching
        /// "#LOC_Koffee_STS25_Viewer_" entry.
        /// </summary>
        private void SetState(TelescopeViewState state)
        {
            ViewState = state;
            status = Localizer.Format("#LOC_Koffee_STS25_Viewer_" + state);
        }

        /// <summary>
        /// Runs until another module takes the active field or CloseViewer stops it; waiting for
        /// end of frame lets the scene finish updating before the render.
        /// </summary>
        private IEnumerator RenderFrames()
        {
            while (ReferenceEquals(active, this))
            {
                yield return endOfFrame;
                if (!CanObserve())
                {
                    CloseViewer();
                    yield break;
                }
                // Cleared before any early continue, so a skipped frame never leaves an old image
                // marked as current.
                hasFrame = false;
                // In map view or on a packed vessel, the renderer is released and any queued
                // capture request is dropped, and the loop keeps polling until flight view
                // returns.
                if (MapView.MapIsEnabled || FlightGlobals.ActiveVessel.packed)
                {
                    SetState(TelescopeViewState.Unavailable);
                    pair?.Suspend();
                    pendingExperiment = null;
                    captureReason = "Unavailable";
                    renderer?.Dispose();
                    renderer = null;
                    continue;
                }
                try
                {
                    RefreshGeometry();
                    // Set before the state check, so even frames that do not render record which
                    // target they were computed for.
                    renderedTarget = TargetBody;
                    // Ready and OutsideField still render a frame; every other state drops the
                    // queued request and releases the renderer.
                    if (ViewState != TelescopeViewState.Ready &&
                        ViewState != TelescopeViewState.OutsideField)
                    {
                        pair?.Suspend();
                        pendingExperiment = null;
                        captureReason = ViewState ==
                                        TelescopeViewState.Occluded
                            ? "Occluded"
                            : ViewState ==
                              TelescopeViewState.MissingOptics
                                ? "Optics"
                                : "Target";
                        renderer?.Dispose();
                        renderer = null;
                        continue;
                    }
                    if (renderer == null)
                        renderer = new TelescopeStockRenderer(
                            parallaxResourceExperiment);
                    // With OutsideField, null is passed instead of the target body, so the image
                    // is still drawn but no target is handed to the renderer.
                    bool rendered = renderer.Render(
                        OpticalReference,
                        fieldOfView,
                        ViewState == TelescopeViewState.Ready
                            ? TargetBody
                            : null,
                        pair?.CompanionFor(TargetBody));
                    renderedTarget = TargetBody;
                    hasFrame = rendered;
                    pair?.Frame(observationExperiment);
                    // Evaluated after the new frame, so captureReason reflects this frame's
                    // geometry and image.
                    captureReason = TelescopeObservationAcquisition
                        .Evaluate(this, observationExperiment, out TelescopeCapture capture, false);
                    // A queued request is recorded only if capture is allowed now, the experiment
                    // and target are unchanged, and the experiment accepts the saved container and
                    // revision; otherwise a rejection message appears. The reason is evaluated
                    // again afterwards because recording may change the experiment's state.
                    if (pendingExperiment != null)
                    {
                        if (!(captureReason == "" &&
                              capture != null &&
                              ReferenceEquals(pendingExperiment,
                                  observationExperiment) &&
                              ReferenceEquals(pendingTarget, TargetBody) &&
                              pendingExperiment.TryRecordTelescopeCapture(
                                  pendingContainer,
                                  pendingRevision,
                                  capture)))
                        {
                            ScreenMessages.PostScreenMessage(Localizer.Format(
                                "#Koffee_Telescope_RequestRejected"),
                                5f, ScreenMessageStyle.UPPER_LEFT);
                        }
                        pendingExperiment = null;
                        captureReason = TelescopeObservationAcquisition
                            .Evaluate(this, observationExperiment, out _, false);
                    }
                }
                catch (Exception exception)
                {
                    pair?.Suspend();
                    UnityEngine.Debug.LogError(
                        "[Koffee STS25] Viewer stopped: " + exception);
                    renderer?.Dispose();
                    renderer = null;
                    SetState(TelescopeViewState.Unavailable);
                    pendingExperiment = null;
                    captureReason = "Image";
                    renderLoop = null;
                    yield break;
                }
            }
        }

        /// <summary>
        /// Runs every frame for every instance, so the open event is shown or hidden on each
        /// telescope, even when another one holds the viewer.
        /// </summary>
        public void Update()
        {
            if (Events?["OpenViewer"] != null)
                Events["OpenViewer"].active =
                    CanObserve() && ObservationExperiments().Length > 0;
            if (!ReferenceEquals(active, this)) return;
            // An active viewer closes as soon as its experiment stops being ready, for example
            // after its requirements change.
            if (!CanObserve() || observationExperiment == null ||
                StationTelescopeObservation.Readiness(
                    observationExperiment,
                    this) != "")
            {
                CloseViewer();
                return;
            }
            // Unity's mouse position counts y from the bottom while GUI rects count from the top;
            // with a screen height of 1080, a mouse y of 100 becomes 980.
            var cursor = new UnityEngine.Vector2(
                UnityEngine.Input.mousePosition.x,
                UnityEngine.Screen.height -
                UnityEngine.Input.mousePosition.y);
            // Fixed mask of control types blocked while the cursor is over the window.
            const ControlTypes controls =
                (ControlTypes)580964351930799104UL;
            // The lock exists only while the cursor is over the window and map view is off, so
            // clicks on the window do not reach flight controls.
            if (!MapView.MapIsEnabled && window.Contains(cursor))
                InputLockManager.SetControlLock(controls, lockId);
            else InputLockManager.RemoveControlLock(lockId);
        }

        /// <summary>
        /// Switches to the game skin for the window and restores the previous skin in finally, even
        /// if drawing throws.
        /// </summary>
        public void OnGUI()
        {
            if (!ReferenceEquals(active, this) || !CanObserve() ||
                MapView.MapIsEnabled) return;
            UnityEngine.GUISkin stockSkin = UnityEngine.GUI.skin;
            UnityEngine.GUI.skin = HighLogic.Skin;
            window.width = pair?.Applies(observationExperiment) == true
                ? 866f : 544f;
            // Keeps the window on screen; Math.Max handles a screen smaller than the window, e.g.
            // a width of 800 with an 866-wide window clamps x to 0.
            window.x = UnityEngine.Mathf.Clamp(
                window.x, 0f,
                Math.Max(0f, UnityEngine.Screen.width - window.width));
            window.y = UnityEngine.Mathf.Clamp(
                window.y, 0f,
                Math.Max(0f, UnityEngine.Screen.height - window.height));
            try
            {
                window = UnityEngine.GUI.Window(
                    GetInstanceID(),
                    window,
                    DrawWindow,
                    windowTitle);
            }
            finally
            {
                UnityEngine.GUI.skin = stockSkin;
            }
        }

        /// <summary>
        /// Draws the image, status, zoom controls, the experiment selector and the capture button;
        /// the pair panel takes the extra width on the right when it applies.
        /// </summary>
        private void DrawWindow(int id)
        {
            bool paired = pair?.Applies(observationExperiment) == true;
            if (paired)
                pair.Draw(new UnityEngine.Rect(540f, 28f, 310f, 780f));
            // False while the target has changed since the last computed frame, which hides the
            // name, shows the waiting text and disables capture.
            bool matchedTarget = renderedTarget == ResolveTarget();
            UnityEngine.GUI.Label(new UnityEngine.Rect(16f, 28f, 512f, 24f),
                matchedTarget ? targetName : "");
            // The black texture is drawn first, so the image area stays black whenever there is no
            // current frame.
            UnityEngine.GUI.DrawTexture(
                imageRect,
                UnityEngine.Texture2D.blackTexture);
            if (hasFrame && matchedTarget && renderer != null)
                UnityEngine.GUI.DrawTexture(
                    imageRect,
                    renderer.Image,
                    UnityEngine.ScaleMode.StretchToFill,
                    false);
            // A 19-pixel cross marks the optical axis at the centre of the image.
            float centerX = imageRect.center.x;
            float centerY = imageRect.center.y;
            UnityEngine.GUI.DrawTexture(
                new UnityEngine.Rect(centerX - 9f, centerY, 19f, 1f),
                UnityEngine.Texture2D.whiteTexture);
            UnityEngine.GUI.DrawTexture(
                new UnityEngine.Rect(centerX, centerY - 9f, 1f, 19f),
                UnityEngine.Texture2D.whiteTexture);
            UnityEngine.GUI.Label(new UnityEngine.Rect(16f, 570f, 512f, 38f),
                matchedTarget
                    ? status
                    : Localizer.Format("#LOC_Koffee_STS25_Viewer_Waiting"));
            UnityEngine.GUI.Label(
                new UnityEngine.Rect(16f, 608f, 512f, 22f),
                Localizer.Format("#LOC_Koffee_STS25_Viewer_Fov",
                    fieldOfView.ToString("F3"),
                    TelescopeOptics.Magnification(fieldOfView)
                        .ToString("F1")));
            // Zoom out doubles the field of view and zoom in halves it, both through ChangeZoom.
            if (UnityEngine.GUI.Button(new UnityEngine.Rect(16f, 634f, 160f, 24f),
                    zoomOut)) ChangeZoom(2f);
            if (UnityEngine.GUI.Button(new UnityEngine.Rect(184f, 634f, 160f, 24f),
                    zoomIn)) ChangeZoom(0.5f);
            if (UnityEngine.GUI.Button(new UnityEngine.Rect(352f, 634f, 176f, 24f),
                    close)) CloseViewer();
            // Recomputed on every GUI call, so parts that die or experiments that lose readiness
            // drop out at once.
            ModuleKoffeeExperiment[] scientificModules =
                ObservationExperiments();
            bool experimentValid =
                observationExperiment != null &&
                scientificModules.Contains(observationExperiment);
            string experiment = !experimentValid
                ? Localizer.Format("#Koffee_Telescope_NoExperiment")
                : observationExperiment.part.partInfo.title +
                  " / ED-01 [" +
                  observationExperiment.part.flightID + "] / " +
                  observationExperiment.State?.ContainerId.ToString("N");
            UnityEngine.GUI.Label(new UnityEngine.Rect(16f, 664f, 512f, 42f),
                experiment);
            // The Next button appears when there is more than one choice, or when the current one
            // is invalid and at least one exists. A current experiment not in the list gives an
            // index of -1, and (-1 + 1) % n picks the first; with 3 modules, index 2 wraps to 0.
            if ((scientificModules.Length > 1 || !experimentValid &&
                 scientificModules.Length > 0) &&
                UnityEngine.GUI.Button(
                    new UnityEngine.Rect(16f, 708f, 512f, 22f),
                    Localizer.Format("#Koffee_Telescope_NextExperiment")))
            {
                int current =
                    Array.IndexOf(scientificModules, observationExperiment);
                pair?.Reset();
                observationExperiment =
                    scientificModules[
                        (current + 1) % scientificModules.Length];
                pendingExperiment = null;
                captureReason = "Image";
            }
            TelescopeCapture saved = experimentValid
                ? observationExperiment.State?.TelescopeCapture
                : null;
            // With a saved image, its target and time are shown, followed by the current reason,
            // or ArchiveOnly when a new capture would also be allowed.
            string reason = saved != null
                ? Localizer.Format("#Koffee_Telescope_Saved",
                    TelescopeBodyNames.Display(
                        FlightGlobals.GetBodyByName(saved.Target),
                        saved.Target),
                    saved.UT.ToString("F3")) + " " +
                  Localizer.Format(
                      "#Koffee_Telescope_Reason_" + (captureReason == ""
                          ? "ArchiveOnly"
                          : captureReason))
                : Localizer.Format(
                    "#Koffee_Telescope_Reason_" + (matchedTarget
                        ? captureReason == "" ? "Ready" : captureReason
                        : "Image"));
            UnityEngine.GUI.Label(new UnityEngine.Rect(16f, 734f, 512f, 48f),
                paired
                    ? Localizer.Format(saved == null
                        ? "#Koffee_Pair_ViewerHint"
                        : "#Koffee_Pair_Reason_Saved")
                    : reason);
            bool guiEnabled = UnityEngine.GUI.enabled;
            // The previous GUI.enabled value is saved and restored below, so disabling the capture
            // button does not affect later controls.
            UnityEngine.GUI.enabled = guiEnabled && !paired && experimentValid &&
                                      matchedTarget && hasFrame &&
                                      captureReason == "" &&
                                      pendingExperiment == null;
            if (!paired && UnityEngine.GUI.Button(
                    new UnityEngine.Rect(16f, 784f, 512f, 24f),
                    Localizer.Format("#Koffee_Telescope_Capture")))
            {
                // The request is only queued here; RenderFrames records it after a new render and
                // evaluation.
                pendingExperiment = observationExperiment;
                pendingContainer = observationExperiment.State.ContainerId;
                pendingRevision = observationExperiment.State.Revision;
                pendingTarget = TargetBody;
            }
            UnityEngine.GUI.enabled = guiEnabled;
            UnityEngine.GUI.DragWindow(
                new UnityEngine.Rect(0f, 0f, window.width, 26f));
        }

        /// <summary>
        /// A new field of view makes the current image and any queued request stale, so both are
        /// cleared until the next frame.
        /// </summary>
        private void ChangeZoom(float factor)
        {
            pair?.Suspend();
            fieldOfView = TelescopeOptics.ClampFieldOfView(
                fieldOfView * factor);
            hasFrame = false;
            pendingExperiment = null;
            captureReason = "Image";
        }

        /// <summary>
        /// Works whether or not this module is active: it clears the static field only if this
        /// instance holds it, then stops the loop, releases the renderer and drops its control
        /// lock.
        /// </summary>
        public void CloseViewer()
        {
            pair?.Reset();
            if (ReferenceEquals(active, this)) active = null;
            if (renderLoop != null)
            {
                StopCoroutine(renderLoop);
                renderLoop = null;
            }
            hasFrame = false;
            renderedTarget = null;
            TargetBody = null;
            pendingExperiment = null;
            pendingTarget = null;
            observationExperiment = null;
            captureReason = "NoExperiment";
            ViewState = TelescopeViewState.Unavailable;
            renderer?.Dispose();
            renderer = null;
            if (!string.IsNullOrEmpty(lockId))
                InputLockManager.RemoveControlLock(lockId);
        }

        /// <summary>
        /// Disabling or destroying the module closes its viewer so the static field and input lock
        /// do not outlive it.
        /// </summary>
        public void OnDisable() => CloseViewer();
        public void OnDestroy() => CloseViewer();
    }
}
