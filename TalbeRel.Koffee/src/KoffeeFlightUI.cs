/*
 * Runs a per-scene component that owns the Koffee status window, its toolbar button and a control
 * lock in flight, the editors and the space center. Game events mark the window stale or hide it.
 * Each frame, Update lets the window do its flight step, re-adds the button if it is missing,
 * refreshes the window and moves the control lock with the pointer, and OnGUI then draws the
 * window. A scene-load request starts a transition that closes the window and drops the button,
 * the lock and the event handlers; OnDestroy repeats that teardown for the registered instance.
 */
using System;
using System.Linq;
using KSP.Localization;
using KSP.UI.Screens;
using UnityEngine;

namespace TalbeRel.Koffee
{
  [KSPAddon(KSPAddon.Startup.FlightEditorAndKSC, false)]
  public sealed class KoffeeFlightUI : MonoBehaviour
  {
    private const string IconPath = "TalbeRel/Koffee/Icons/KoffeeApp";
    private const string InputLockId = "TalbeRel.Koffee.StatusWindow";
    private static KoffeeFlightUI instance;
    private readonly KoffeeStatusWindow window = new KoffeeStatusWindow();
    private ApplicationLauncherButton button;
    private Texture2D fallbackIcon;
    private bool stockUiVisible = true;
    /// <summary>
    /// True while this component holds the InputLockId lock, so the lock is set once when the
    /// pointer enters and is removed only if held.
    /// </summary>
    private bool controlsLocked;
    /// <summary>
    /// Set by BeginTransition; while it is true, Update does nothing and TryAddButton adds no
    /// button.
    /// </summary>
    private bool transitioning;
    /// <summary>
    /// Guards RemoveSubscriptions so that BeginTransition followed by OnDestroy removes the
    /// handlers only once; AddSubscriptions clears it.
    /// </summary>
    private bool subscriptionsRemoved;

    private void Awake()
    {
      // A second copy destroys itself here, and its OnDestroy returns early because instance is
      // not it, so the live copy keeps its button and handlers.
      if (instance != null && instance != this) {
        UnityEngine.Object.Destroy(this);
        return;
      }
      instance = this;
      AddSubscriptions();
    }

    private void AddSubscriptions()
    {
      subscriptionsRemoved = false;
      GameEvents.onGUIApplicationLauncherReady.Add(OnLauncherReady);
      GameEvents.onGUIApplicationLauncherDestroyed.Add(OnLauncherDestroyed);
      GameEvents.onHideUI.Add(OnHideUI);
      GameEvents.onShowUI.Add(OnShowUI);
      GameEvents.onVesselChange.Add(OnVesselChanged);
      GameEvents.onVesselCrewWasModified.Add(OnVesselChanged);
      GameEvents.onGameSceneLoadRequested.Add(OnSceneLoadRequested);
      GameEvents.onGameStateLoad.Add(OnGameLoaded);
      GameEvents.onEditorShipCrewModified.Add(OnEditorCrewChanged);
      GameEvents.onEditorShipModified.Add(OnEditorShipChanged);
    }

    private void Start() => TryAddButton();

    private void Update()
    {
      if (transitioning)
        return;
      if (window.ProcessFlight(BeginTransition))
        return;
      // Reached only when ProcessFlight started a transition yet returned false: the transition is
      // undone by clearing the flag, re-adding the handlers and reopening the window.
      if (transitioning) {
        transitioning = false;
        AddSubscriptions();
        window.Open();
      }
      // Retried every frame because the launcher may not be ready at Start, or may have been
      // destroyed and rebuilt since.
      TryAddButton();
      window.RefreshIfNeeded();
      UpdateInputLock();
    }

    private void OnGUI()
    {
      if (stockUiVisible && HighLogic.LoadedSceneIsFlight)
        MaintenanceEvaProgress.Draw();
      if (stockUiVisible && (HighLogic.LoadedSceneIsFlight
          || HighLogic.LoadedSceneIsEditor
          || HighLogic.LoadedScene == GameScenes.SPACECENTER))
        window.Draw();
    }

    private void OnLauncherReady() => TryAddButton();

    private void OnLauncherDestroyed()
    {
      // The launcher has already destroyed its buttons, so the reference is dropped without
      // RemoveModApplication and the next TryAddButton creates a new one.
      button = null;
      window.Close();
      RemoveInputLock();
    }

    private void OnHideUI()
    {
      stockUiVisible = false;
      // Hiding the UI cancels the window's pending flight step and frees the controls, since OnGUI
      // stops drawing the window.
      window.CancelPendingFlight();
      RemoveInputLock();
    }

    private void OnShowUI() => stockUiVisible = true;
    private void OnVesselChanged(Vessel vessel) => window.Invalidate();
    private void OnGameLoaded(ConfigNode node) => window.Invalidate();

    private void OnEditorCrewChanged(VesselCrewManifest manifest) =>
        window.Invalidate();

    private void OnEditorShipChanged(ShipConstruct ship) => window.Invalidate();

    private void OnSceneLoadRequested(GameScenes scene) => BeginTransition();

    /// <summary>
    /// The window is closed and the lock freed before the button and handlers go, so nothing stays
    /// locked or subscribed once the scene unloads.
    /// </summary>
    private void BeginTransition()
    {
      transitioning = true;
      window.Close();
      RemoveInputLock();
      RemoveButton();
      RemoveSubscriptions();
    }

    internal static void ShowReports() => instance?.OpenWindow();
    private void OpenWindow() => window.Open();

    private void CloseWindow()
    {
      window.Close();
      RemoveInputLock();
    }

    private void TryAddButton()
    {
      // Skips when a button already exists, the scene is not flight, editor or space center, a
      // transition is running, or the launcher is not ready.
      if (button != null || (!HighLogic.LoadedSceneIsFlight
          && !HighLogic.LoadedSceneIsEditor
          && HighLogic.LoadedScene != GameScenes.SPACECENTER)
          || transitioning || !ApplicationLauncher.Ready
          || ApplicationLauncher.Instance == null)
      return;
      Texture icon =
          GameDatabase.Instance.GetTexture(IconPath, false);
      if (icon == null) {
        if (fallbackIcon == null)
          fallbackIcon = CreateFallbackIcon();
        icon = fallbackIcon;
      }
      button = ApplicationLauncher.Instance.AddModApplication(
          OpenWindow, CloseWindow, null, null, null, null,
          ApplicationLauncher.AppScenes.SPACECENTER
          | ApplicationLauncher.AppScenes.FLIGHT
          | ApplicationLauncher.AppScenes.MAPVIEW
          | ApplicationLauncher.AppScenes.SPH
          | ApplicationLauncher.AppScenes.VAB, icon);
      if (button == null)
        return;
      // Brings the new button's toggle into line with the window, passing false so the state
      // changes without calling OpenWindow or CloseWindow.
      if (window.IsOpen)
        button.SetTrue(false);
      else
        button.SetFalse(false);
    }

    private void RemoveButton()
    {
      var current = button;
      // Cleared before removal so the field is null even when the launcher instance is already
      // gone.
      button = null;
      if (current != null && ApplicationLauncher.Instance != null)
        ApplicationLauncher.Instance.RemoveModApplication(current);
    }

    private void UpdateInputLock()
    {
      if (!stockUiVisible || !window.IsOpen) {
        RemoveInputLock();
        return;
      }
      // Input.mousePosition counts pixels up from the bottom, while GUI rectangles count down from
      // the top and the window is drawn scaled. So y is flipped and both axes are divided by
      // Scale: height 1080, mouse (400, 1000) and Scale 2 give pointer (200, 40).
      float scale = KoffeeStatusWindow.Scale;
      Vector3 mouse = Input.mousePosition;
      Vector2 pointer = new Vector2(mouse.x / scale,
          (Screen.height - mouse.y) / scale);
      bool insideWindow = window.WindowRect.Contains(pointer);
      // Keyboard and main menu are always locked; editor UI is locked only in the editor, and
      // space-center UI only at the space center.
      if (insideWindow && !controlsLocked) {
        InputLockManager.SetControlLock(ControlTypes.KEYBOARD
            | ControlTypes.MAIN_MENU
            | (HighLogic.LoadedSceneIsEditor ? ControlTypes.EDITOR_UI : 0)
            | (HighLogic.LoadedScene == GameScenes.SPACECENTER
               ? ControlTypes.KSC_UI : 0), InputLockId);
        controlsLocked = true;
      } else if (!insideWindow) {
        RemoveInputLock();
      }
    }

    private void RemoveInputLock()
    {
      if (!controlsLocked)
        return;
      InputLockManager.RemoveControlLock(InputLockId);
      controlsLocked = false;
    }

    private static Texture2D CreateFallbackIcon()
    {
      // Pixel index is y*38+x. The icon has a body at x 7–27, y 10–29, a coffee band at x 9–25, y
      // 13–17, a handle at x 28–32, y 14–25 with x 28–30, y 18–21 left open, and a line at y 31, x
      // 5–29.
      var texture = new Texture2D(38, 38, TextureFormat.RGBA32, false) {
        name = "Koffee AppLauncher placeholder",
        filterMode = FilterMode.Bilinear,
        hideFlags = HideFlags.HideAndDontSave
      };
      var pixels = new Color32[38 * 38];
      var transparent = new Color32(0, 0, 0, 0);
      var cup = new Color32(222, 215, 190, 255);
      var coffee = new Color32(104, 67, 42, 255);
      for (int index = 0; index < pixels.Length; index++)
        pixels[index] = transparent;
      for (int y = 10; y <= 29; y++)
        for (int x = 7; x <= 27; x++)
          pixels[(y * 38) + x] = cup;
      for (int y = 13; y <= 17; y++)
        for (int x = 9; x <= 25; x++)
          pixels[(y * 38) + x] = coffee;
      for (int y = 14; y <= 25; y++)
        for (int x = 28; x <= 32; x++)
          if (y <= 17 || y >= 22 || x >= 31)
            pixels[(y * 38) + x] = cup;
      for (int x = 5; x <= 29; x++)
        pixels[(31 * 38) + x] = cup;
      texture.SetPixels32(pixels);
      // No mipmaps, and the CPU copy of the pixels is released after upload.
      texture.Apply(false, true);
      return texture;
    }

    private void OnDestroy()
    {
      if (instance != this)
        return;
      RemoveSubscriptions();
      window.Close();
      RemoveInputLock();
      RemoveButton();
      // HideAndDontSave objects are not unloaded with the scene, so the generated icon is
      // destroyed explicitly.
      if (fallbackIcon != null)
        UnityEngine.Object.Destroy(fallbackIcon);
      fallbackIcon = null;
      instance = null;
    }

    private void RemoveSubscriptions()
    {
      if (subscriptionsRemoved)
        return;
      subscriptionsRemoved = true;
      GameEvents.onGUIApplicationLauncherReady.Remove(OnLauncherReady);
      GameEvents.onGUIApplicationLauncherDestroyed
          .Remove(OnLauncherDestroyed);
      GameEvents.onHideUI.Remove(OnHideUI);
      GameEvents.onShowUI.Remove(OnShowUI);
      GameEvents.onVesselChange.Remove(OnVesselChanged);
      GameEvents.onVesselCrewWasModified.Remove(OnVesselChanged);
      GameEvents.onGameSceneLoadRequested.Remove(OnSceneLoadRequested);
      GameEvents.onGameStateLoad.Remove(OnGameLoaded);
      GameEvents.onEditorShipCrewModified.Remove(OnEditorCrewChanged);
      GameEvents.onEditorShipModified.Remove(OnEditorShipChanged);
    }
  }
}
