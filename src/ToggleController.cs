/*
 * Hides and shows the volumetric cloud layers of the body in view in the space centre, tracking
 * station and flight scenes. Startup loads Settings and initialises EveAccess once at game start.
 * Each scene load creates a controller that owns a launcher button and a SettingsWindow; the key
 * or a left click calls Toggle. Hiding stores each layer's prior enabled state and fade values so
 * Show can restore them. Game events and the EveAccess apply callback only flag a rescan, which
 * LateUpdate performs before applying the Keep option and reasserting the hidden state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VolumetricsPerformance
{
    /// <summary>
    /// Instantly with once set to true: created a single time when the game starts, so
    /// Settings.Load and EveAccess.Init run once per session.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class Startup : MonoBehaviour
    {
        private void Awake()
        {
            try
            {
                Log.Info("loaded, version " + typeof(Startup).Assembly.GetName().Version?.ToString());
                Settings.Load();
                EveAccess.Init();
            }
            catch (Exception ex)
            {
                Log.Error("Startup.Awake", ex);
            }
        }
    }

    /// <summary>
    /// Abstract; the three subclasses at the end only attach it to a scene.
    /// </summary>
    public abstract class ToggleController : MonoBehaviour
    {
        /// <summary>
        /// Body whose layers are hidden now, or null. Toggle and ApplyKeepHidden hide only when it
        /// is null, so at most one body is hidden at a time.
        /// </summary>
        private CelestialBody hiddenBody;
        private bool inventoryDone;
        /// <summary>
        /// Number of reassert lines logged since the last Hide or Show, capped at 20.
        /// </summary>
        private int reassertLines;
        /// <summary>
        /// Last body BodyInView found; it is returned when the camera has no target and when
        /// BodyInView throws.
        /// </summary>
        private CelestialBody lastBodyInView;
        private bool onApplySubscribed;
        /// <summary>
        /// Real time at which LateUpdate next tries to subscribe to the apply callback.
        /// </summary>
        private float nextTimerScan;
        /// <summary>
        /// True when the current hide counts as made under the Keep option; turning the option off
        /// shows the body only in that case.
        /// </summary>
        private bool hiddenByKeep;
        private LauncherButton button;
        private SettingsWindow window;
        private static KeyCode[] allKeys;

        /// <summary>
        /// One entry per hidden layer, filled by HideLayer and emptied by Show.
        /// </summary>
        private readonly List<HiddenEntry> hidden = new List<HiddenEntry>();
        private List<Component> layers = new List<Component>();
        /// <summary>
        /// Starts true so the first LateUpdate scans for layers.
        /// </summary>
        private bool rescanPending = true;
        private string rescanReason = "first";

        /// <summary>
        /// The window and button are created even when EveAccess is not ready, so the settings stay
        /// reachable. The event subscriptions and the apply callback are added only when it is
        /// ready.
        /// </summary>
        private void Start()
        {
            try
            {
                Log.ResetScene();
                Log.Info("scene: " + HighLogic.LoadedScene.ToString() + " start");
                window = new SettingsWindow(DescribeState, OnKeepHiddenChanged);
                button = new LauncherButton(OnButtonLeftClick, OnButtonRightClick);
                button.Start();
                if (!EveAccess.Ready)
                {
                    return;
                }
                GameEvents.OnMapExited.Add(OnMapExited);
                GameEvents.onVesselChange.Add(OnVesselChange);
                GameEvents.onGameSceneLoadRequested.Add(OnGameSceneLoadRequested);
                // False when the callback could not be added; LateUpdate then keeps retrying and
                // rescans on a timer.
                onApplySubscribed = EveAccess.AddOnApply(OnEveApply);
            }
            catch (Exception ex)
            {
                Log.Error("ToggleController.Start", ex);
            }
        }

        private void OnDestroy()
        {
            try
            {
                GameEvents.OnMapExited.Remove(OnMapExited);
                GameEvents.onVesselChange.Remove(OnVesselChange);
                GameEvents.onGameSceneLoadRequested.Remove(OnGameSceneLoadRequested);
                EveAccess.RemoveOnApply(OnEveApply);
                onApplySubscribed = false;
                if (window != null)
                {
                    window.Destroy();
                }
                if (button != null)
                {
                    button.Destroy();
                }
                // Shown last, so a body that is still hidden gets its layers' saved state back
                // before this controller goes away.
                if (hiddenBody != null)
                {
                    Show("destroy");
                }
            }
            catch (Exception ex)
            {
                Log.Error("ToggleController.OnDestroy", ex);
            }
        }

        /// <summary>
        /// Event handlers only flag a rescan. The scan runs in the next LateUpdate, so several
        /// events in one frame cost one scan, and the last reason is the one logged.
        /// </summary>
        private void OnMapExited()
        {
            try
            {
                RequestRescan("mapExit");
            }
            catch (Exception ex)
            {
                Log.Error("ToggleController.OnMapExited", ex);
            }
        }

        private void OnVesselChange(Vessel vessel)
        {
            try
            {
                RequestRescan("vesselChange");
            }
            catch (Exception ex)
            {
                Log.Error("ToggleController.OnVesselChange", ex);
            }
        }

        /// <summary>
        /// Puts the clouds back before the scene unloads; Show posts no message for this reason.
        /// </summary>
        private void OnGameSceneLoadRequested(GameScenes scene)
        {
            try
            {
                if (hiddenBody != null)
                {
                    Show("scene change");
                }
            }
            catch (Exception ex)
            {
                Log.Error("ToggleController.OnGameSceneLoadRequested", ex);
            }
        }

        private void OnEveApply()
        {
            try
            {
                RequestRescan("onApply");
            }
            catch (Exception ex)
            {
                Log.Error("ToggleController.OnEveApply", ex);
            }
        }

        /// <summary>
        /// The window handles key capture first, and the binding is checked only when the window
        /// does not own the keyboard, so the key press that ends a capture does not toggle too.
        /// </summary>
        private void Update()
        {
            try
            {
                CaptureKeys();
                if (window != null)
                {
                    window.UpdateCapture();
                }
                if (window == null || !window.OwnsKeyboard)
                {
                    if (Settings.BindingPressed())
                    {
                        Toggle("key");
                    }
                }
                CelestialBody body = BodyInView();
                // A null body does not count as a change, so the hidden state survives a frame
                // with no known body.
                if (hiddenBody != null && body != null && body != hiddenBody)
                {
                    Show("body change");
                }
                if (button != null)
                {
                    button.SetState(hiddenBody != null, Settings.KeepHidden);
                }
            }
            catch (Exception ex)
            {
                Log.Error("ToggleController.Update", ex);
            }
        }

        /// <summary>
        /// Runs after every Update of the frame, so a body shown in Update because the view changed
        /// can be hidden here under the Keep option in the same frame.
        /// </summary>
        private void LateUpdate()
        {
            try
            {
                if (!EveAccess.Ready)
                {
                    return;
                }
                float now = Time.realtimeSinceStartup;
                // Without the apply callback, tries to subscribe again and, on failure, rescans
                // every two seconds of real time, which time warp does not affect. For example, a
                // failed try at 10.0 requests a scan and sets the next try to 12.0.
                if (!onApplySubscribed && now >= nextTimerScan)
                {
                    onApplySubscribed = EveAccess.AddOnApply(OnEveApply);
                    if (!onApplySubscribed)
                    {
                        RequestRescan("timer");
                        nextTimerScan = now + 2f;
                    }
                }
                if (rescanPending)
                {
                    Rescan(rescanReason);
                }
                // Runs every frame so that, with the option on, a body coming into view is hidden
                // without a key press.
                ApplyKeepHidden();
                if (hiddenBody != null)
                {
                    // Turns back off any hidden layer that has become enabled again since the last
                    // frame.
                    Reassert();
                    if (EveAccess.HasLightningUpdate)
                    {
                        EveAccess.UpdateLightning();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("ToggleController.LateUpdate", ex);
            }
        }

        private void OnGUI()
        {
            try
            {
                if (window != null)
                {
                    window.Draw();
                }
                if (button != null)
                {
                    // The tooltip is drawn only while the window is closed.
                    if (window == null || !window.IsOpen)
                    {
                        button.DrawTooltip();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("ToggleController.OnGUI", ex);
            }
        }

        private void OnButtonLeftClick()
        {
            Toggle("button");
        }

        private void OnButtonRightClick()
        {
            try
            {
                if (window != null)
                {
                    window.Toggle();
                }
            }
            catch (Exception ex)
            {
                Log.Error("ToggleController.OnButtonRightClick", ex);
            }
        }

        /// <summary>
        /// Turning the option on makes an already hidden body a Keep hide. Turning it off shows the
        /// body only if it was hidden under the option, leaving a plain manual hide in place.
        /// </summary>
        private void OnKeepHiddenChanged(bool on)
        {
            try
            {
                if (on && hiddenBody != null)
                {
                    hiddenByKeep = true;
                }
                if (!on && hiddenBody != null && hiddenByKeep)
                {
                    Show("option off");
                }
            }
            catch (Exception ex)
            {
                Log.Error("ToggleController.OnKeepHiddenChanged", ex);
            }
        }

        /// <summary>
        /// Builds the state line at the top of the window. The note about showing by hand appears
        /// only while the Keep option is on and the body in view is in ShownByHand.
        /// </summary>
        private string DescribeState()
        {
            CelestialBody body = BodyInView();
            if (body == null)
            {
                return "No body in view.";
            }
            bool isHidden = hiddenBody != null && hiddenBody == body;
            string text = "Body in view: " + body.bodyName + ", clouds " + (isHidden ? "hidden" : "shown");
            if (Settings.KeepHidden && Settings.ShownByHand.Contains(body.bodyName))
            {
                text += " (shown by hand)";
            }
            return text + ".";
        }

        /// <summary>
        /// Does nothing while a body is hidden; the body in view is hidden with reason keep unless
        /// the user showed it by hand.
        /// </summary>
        private void ApplyKeepHidden()
        {
            if (!Settings.KeepHidden || hiddenBody != null)
            {
                return;
            }
            CelestialBody body = BodyInView();
            if (body == null || Settings.ShownByHand.Contains(body.bodyName))
            {
                return;
            }
            Hide(body, "keep");
        }

        /// <summary>
        /// With a body hidden, shows it, and under the Keep option records it in ShownByHand so
        /// ApplyKeepHidden leaves it alone. With nothing hidden, removes the body in view from
        /// ShownByHand and hides it. When EveAccess is not ready, it only posts a message.
        /// </summary>
        private void Toggle(string source)
        {
            try
            {
                if (!EveAccess.Ready)
                {
                    Message("Volumetrics Performance: EVE changed, toggle disabled (see KSP.log)");
                    return;
                }
                if (hiddenBody != null)
                {
                    // Read before Show, because Show sets hiddenBody to null.
                    string name = hiddenBody.bodyName;
                    Show(source);
                    if (Settings.KeepHidden)
                    {
                        Settings.ShownByHand.Add(name);
                        Log.Info("keep: shown by hand body=" + name);
                    }
                    return;
                }
                CelestialBody body = BodyInView();
                if (body == null)
                {
                    Message("No body in view");
                    return;
                }
                if (Settings.ShownByHand.Remove(body.bodyName))
                {
                    Log.Info("keep: hidden by hand again body=" + body.bodyName);
                }
                Hide(body, source);
            }
            catch (Exception ex)
            {
                Log.Error("ToggleController.Toggle", ex);
            }
        }

        /// <summary>
        /// Rescans first so the layer list is current, then hides each layer whose body is this
        /// body. hiddenBody is set even when no layer matched, in which case the count logged and
        /// shown is 0.
        /// </summary>
        private void Hide(CelestialBody body, string reason)
        {
            try
            {
                Rescan("hide");
                int count = 0;
                for (int i = 0; i < layers.Count; i++)
                {
                    Component layer = layers[i];
                    if (layer != null && EveAccess.GetBody(layer) == body)
                    {
                        HideLayer(layer);
                        count++;
                    }
                }
                hiddenBody = body;
                // A manual hide made while the option is on also counts as a Keep hide.
                hiddenByKeep = reason == "keep" || Settings.KeepHidden;
                reassertLines = 0;
                Log.Info("toggle: hide body=" + body.bodyName + " layers=" + count.ToString() + " map=" + MapView.MapIsEnabled.ToString() + " scene=" + HighLogic.LoadedScene.ToString() + " reason=" + reason);
                // Counts the entries whose fade values were stored and set to zero.
                int zeroed = 0;
                for (int i = 0; i < hidden.Count; i++)
                {
                    if (hidden[i].hasFades)
                    {
                        zeroed++;
                    }
                }
                Log.Info("wet: body=" + body.bodyName + " zeroed=" + zeroed.ToString());
                if (EveAccess.HasLightningUpdate)
                {
                    Log.Info("lightning: expiry driven while hidden scene=" + HighLogic.LoadedScene.ToString());
                }
                // Hides made by the Keep option post no screen message.
                if (reason != "keep")
                {
                    Message("Clouds hidden: " + body.bodyName + " (" + count.ToString() + " layers)");
                }
            }
            catch (Exception ex)
            {
                Log.Error("ToggleController.Hide", ex);
            }
        }

        /// <summary>
        /// Stores the enabled state and, when TryGetFades succeeds, the density and coverage before
        /// zeroing them, so Show can restore exactly these values. The layer and its 2D layer are
        /// then both switched off.
        /// </summary>
        private void HideLayer(Component layer)
        {
            HiddenEntry entry = new HiddenEntry();
            entry.layer = layer;
            entry.priorEnabled = EveAccess.GetEnabled(layer);
            float density, coverage;
            if (EveAccess.TryGetFades(layer, out density, out coverage))
            {
                entry.hasFades = true;
                entry.density = density;
                entry.coverage = coverage;
                EveAccess.SetFades(layer, 0f, 0f);
            }
            EveAccess.SetEnabled(layer, false);
            EveAccess.SetLayer2DEnabled(layer, false);
            hidden.Add(entry);
        }

        /// <summary>
        /// Restores the fades before the enabled state, for each entry whose layer still exists.
        /// Destroyed layers compare equal to null in Unity and are skipped. The list, hiddenBody
        /// and the flags are then reset whatever was restored.
        /// </summary>
        private void Show(string reason)
        {
            try
            {
                string name = hiddenBody == null ? "none" : hiddenBody.bodyName;
                int shown = 0;
                int restored = 0;
                for (int i = 0; i < hidden.Count; i++)
                {
                    HiddenEntry entry = hidden[i];
                    if (entry.layer != null)
                    {
                        if (entry.hasFades)
                        {
                            EveAccess.SetFades(entry.layer, entry.density, entry.coverage);
                            restored++;
                        }
                        EveAccess.SetEnabled(entry.layer, entry.priorEnabled);
                        shown++;
                    }
                }
                Log.Info("toggle: show body=" + name + " layers=" + shown.ToString() + " reason=" + reason);
                Log.Info("wet: body=" + name + " restored=" + restored.ToString());
                // No message when the scene ends or the controller is destroyed.
                if (reason != "destroy" && reason != "scene change")
                {
                    Message("Clouds shown: " + name);
                }
                hidden.Clear();
                hiddenBody = null;
                hiddenByKeep = false;
                reassertLines = 0;
            }
            catch (Exception ex)
            {
                Log.Error("ToggleController.Show", ex);
            }
        }

        /// <summary>
        /// Replaces the layer list, drops hidden entries whose layer was destroyed, and hides any
        /// layer of the hidden body that is not yet in the list, so layers created after the toggle
        /// also stay hidden. It then counts layers per body name for the log; for example, two
        /// layers on one body and one on another give layers=3 and bodies=2.
        /// </summary>
        private void Rescan(string reason)
        {
            try
            {
                rescanPending = false;
                layers = EveAccess.FindLayers();
                for (int i = hidden.Count - 1; i >= 0; i--)
                {
                    if (hidden[i].layer == null)
                    {
                        hidden.RemoveAt(i);
                    }
                }
                Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);
                int newlyHidden = 0;
                if (hiddenBody != null)
                {
                    for (int i = 0; i < layers.Count; i++)
                    {
                        Component layer = layers[i];
                        if (layer != null && EveAccess.GetBody(layer) == hiddenBody && !IsHidden(layer))
                        {
                            HideLayer(layer);
                            newlyHidden++;
                        }
                    }
                }
                for (int i = 0; i < layers.Count; i++)
                {
                    CelestialBody body = EveAccess.GetBody(layers[i]);
                    if (body != null)
                    {
                        int count;
                        counts.TryGetValue(body.bodyName, out count);
                        counts[body.bodyName] = count + 1;
                    }
                }
                Log.Info("rescan: reason=" + reason + " layers=" + layers.Count.ToString() + " bodies=" + counts.Count.ToString() + " hidden=" + (hiddenBody == null ? "none" : hiddenBody.bodyName) + " newlyHidden=" + newlyHidden.ToString());
                // The per-body inventory is logged once per controller instance, on the first scan
                // that finds any layer.
                if (!inventoryDone && layers.Count > 0)
                {
                    List<string> names = new List<string>(counts.Keys);
                    names.Sort(StringComparer.Ordinal);
                    List<string> parts = new List<string>();
                    for (int i = 0; i < names.Count; i++)
                    {
                        parts.Add(names[i] + "=" + counts[names[i]].ToString());
                    }
                    Log.Info("inventory: " + string.Join(", ", parts.ToArray()));
                    inventoryDone = true;
                }
            }
            catch (Exception ex)
            {
                Log.Error("ToggleController.Rescan", ex);
            }
        }

        /// <summary>
        /// Only sets a flag; a later request in the same frame overwrites the reason.
        /// </summary>
        private void RequestRescan(string reason)
        {
            rescanPending = true;
            rescanReason = reason;
        }

        /// <summary>
        /// Any hidden layer found enabled again is switched off and its fades zeroed again, while
        /// every entry's 2D layer is switched off each frame regardless. Logging stops after 20
        /// lines per hide, with a notice on the 20th.
        /// </summary>
        private void Reassert()
        {
            try
            {
                int reenabled = 0;
                for (int i = 0; i < hidden.Count; i++)
                {
                    HiddenEntry entry = hidden[i];
                    if (entry.layer != null && EveAccess.GetEnabled(entry.layer))
                    {
                        EveAccess.SetEnabled(entry.layer, false);
                        if (entry.hasFades)
                        {
                            EveAccess.SetFades(entry.layer, 0f, 0f);
                        }
                        reenabled++;
                    }
                }
                for (int i = 0; i < hidden.Count; i++)
                {
                    if (hidden[i].layer != null)
                    {
                        EveAccess.SetLayer2DEnabled(hidden[i].layer, false);
                    }
                }
                if (reenabled > 0 && reassertLines < 20)
                {
                    Log.Info("reassert: body=" + (hiddenBody == null ? "none" : hiddenBody.bodyName) + " reenabled=" + reenabled.ToString());
                    reassertLines++;
                    if (reassertLines == 20)
                    {
                        Log.Info("reassert: further lines suppressed until the next toggle");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("ToggleController.Reassert", ex);
            }
        }

        /// <summary>
        /// In the space centre, returns the home body. In the tracking station, or in flight with
        /// the map open, returns the camera target's body, else the last body seen, else (in
        /// flight) the vessel's body. In flight without the map, returns the active vessel's main
        /// body; in other scenes, null. A result that is not null also becomes lastBodyInView.
        /// </summary>
        private CelestialBody BodyInView()
        {
            try
            {
                bool flight = HighLogic.LoadedScene == GameScenes.FLIGHT;
                bool tracking = HighLogic.LoadedScene == GameScenes.TRACKSTATION;
                if (HighLogic.LoadedScene == GameScenes.SPACECENTER)
                {
                    CelestialBody home = HomeBody();
                    if (home != null)
                    {
                        lastBodyInView = home;
                    }
                    return home;
                }
                if (!flight && !tracking)
                {
                    return null;
                }
                // && binds tighter than ||: tracking station, or flight with the map open.
                if (tracking || flight && MapView.MapIsEnabled)
                {
                    CelestialBody target = CameraTargetBody();
                    if (target != null)
                    {
                        lastBodyInView = target;
                        return target;
                    }
                    if (lastBodyInView != null)
                    {
                        return lastBodyInView;
                    }
                    if (flight)
                    {
                        target = FlightBody();
                        if (target != null)
                        {
                            lastBodyInView = target;
                        }
                        return target;
                    }
                    return null;
                }
                CelestialBody body = FlightBody();
                if (body != null)
                {
                    lastBodyInView = body;
                }
                return body;
            }
            catch (Exception ex)
            {
                Log.Error("ToggleController.BodyInView", ex);
                return lastBodyInView;
            }
        }

        /// <summary>
        /// Falls back to FlightGlobals.currentMainBody when there is no active vessel.
        /// </summary>
        private static CelestialBody FlightBody()
        {
            Vessel vessel = FlightGlobals.ActiveVessel;
            if (vessel != null)
            {
                return vessel.mainBody;
            }
            return FlightGlobals.currentMainBody;
        }

        /// <summary>
        /// Falls back to Planetarium.Home when GetHomeBody returns null.
        /// </summary>
        private static CelestialBody HomeBody()
        {
            CelestialBody home = FlightGlobals.GetHomeBody();
            if (home != null)
            {
                return home;
            }
            Planetarium planetarium = Planetarium.fetch;
            if (planetarium != null)
            {
                return planetarium.Home;
            }
            return null;
        }

        /// <summary>
        /// A body target gives that body and a vessel target gives its main body; any other target
        /// type gives null.
        /// </summary>
        private static CelestialBody CameraTargetBody()
        {
            PlanetariumCamera camera = PlanetariumCamera.fetch;
            if (camera == null)
            {
                return null;
            }
            MapObject target = camera.target;
            if (target == null)
            {
                return null;
            }
            if (target.type == MapObject.ObjectType.CelestialBody)
            {
                return target.celestialBody;
            }
            if (target.type == MapObject.ObjectType.Vessel)
            {
                Vessel vessel = target.vessel;
                if (vessel != null)
                {
                    return vessel.mainBody;
                }
            }
            return null;
        }

        /// <summary>
        /// Logging only: while the bound modifier is held, each other key that goes down this frame
        /// is written to the log. No state changes.
        /// </summary>
        private void CaptureKeys()
        {
            KeyCode modifier = Settings.Modifier;
            if (modifier == KeyCode.None || !Input.GetKey(modifier) || !Input.anyKeyDown)
            {
                return;
            }
            foreach (KeyCode key in AllKeys())
            {
                if (key != modifier && Input.GetKeyDown(key))
                {
                    Log.Info("key: " + key.ToString() + " pressed with " + modifier.ToString() + " held");
                }
            }
        }

        private static KeyCode[] AllKeys()
        {
            if (allKeys == null)
            {
                allKeys = (KeyCode[])Enum.GetValues(typeof(KeyCode));
            }
            return allKeys;
        }

        /// <summary>
        /// Linear search by reference through the hidden entries.
        /// </summary>
        private bool IsHidden(Component layer)
        {
            for (int i = 0; i < hidden.Count; i++)
            {
                if (hidden[i].layer == layer)
                {
                    return true;
                }
            }
            return false;
        }

        private static void Message(string text)
        {
            try
            {
                ScreenMessages.PostScreenMessage(text, 3f, ScreenMessageStyle.UPPER_LEFT);
            }
            catch (Exception ex)
            {
                Log.Error("ToggleController.Message", ex);
            }
        }

        /// <summary>
        /// Saved state of one hidden layer; density and coverage mean something only when hasFades
        /// is true.
        /// </summary>
        private sealed class HiddenEntry
        {
            internal Component layer;
            internal bool priorEnabled;
            internal bool hasFades;
            internal float density;
            internal float coverage;
        }
    }

    /// <summary>
    /// Each subclass adds only a KSPAddon attribute with once set to false, so a new controller is
    /// created each time its scene loads.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class ToggleFlight : ToggleController
    {
    }

    [KSPAddon(KSPAddon.Startup.TrackingStation, false)]
    public class ToggleTrackingStation : ToggleController
    {
    }

    [KSPAddon(KSPAddon.Startup.SpaceCentre, false)]
    public class ToggleSpaceCentre : ToggleController
    {
    }
}
