/*
 * Runs the settings window for the controller that owns it: the controller calls Draw from OnGUI
 * and UpdateCapture from Update each frame. Draw lays the window out through GUILayout.Window,
 * notes whether it was dragged, closes it after the x button was pressed, and holds an input lock
 * while the mouse is over it. Clicking Change key sets a capturing flag, and UpdateCapture clears
 * it on the next key press, storing the new binding in Settings. OwnsKeyboard stays true through
 * the frame of that press. The window position is written to Settings on close, and only if the
 * window moved.
 */
using System;
using UnityEngine;

namespace VolumetricsPerformance
{
    // The Settings window: an IMGUI window with the current state, the Keep clouds hidden option and
    // the change key control.
    internal sealed class SettingsWindow
    {
        internal const string Title = "Volumetrics Performance";
        /// <summary>
        /// Fixed id passed to GUILayout.Window; IMGUI keeps window state under this id, so it must
        /// not clash with the id of another window.
        /// </summary>
        private const int WindowId = 1448101190;
        /// <summary>
        /// Lock and Unlock must both use this name, or a lock that was set would never be removed.
        /// </summary>
        private const string LockId = "VolumetricsPerformance_window";
        private const float Width = 330f;

        private readonly Func<string> describeState;
        private readonly Action<bool> onKeepHiddenChanged;
        /// <summary>
        /// Position and size of the window. Open sets the height to 10, and GUILayout.Window grows
        /// it to fit the content.
        /// </summary>
        private Rect rect;
        private bool open;
        /// <summary>
        /// True from a Change key click until the next accepted key press or Esc.
        /// </summary>
        private bool capturing;
        /// <summary>
        /// Tracks whether the control lock is held, so SetControlLock and RemoveControlLock each
        /// run once per change rather than every frame.
        /// </summary>
        private bool locked;
        private bool moved;
        /// <summary>
        /// Set by the x button inside DrawContents and acted on in Draw after GUILayout.Window
        /// returns, so Close does not run while the window is being laid out.
        /// </summary>
        private bool closeRequested;
        private GUIStyle hintStyle;
        private GUIStyle closeStyle;
        /// <summary>
        /// Static, so every window shares the one separator texture created by EnsureStyles.
        /// </summary>
        private static Texture2D lineTexture;
        private static KeyCode[] allKeys;
        /// <summary>
        /// Frame in which the last key capture ended; -1 means none has ended yet.
        /// </summary>
        private int captureFrame = -1;

        internal SettingsWindow(Func<string> stateText, Action<bool> keepHiddenChanged)
        {
            describeState = stateText;
            onKeepHiddenChanged = keepHiddenChanged;
        }

        internal bool IsOpen
        {
            get { return open; }
        }

        /// <summary>
        /// True while waiting for a key and for the rest of the frame in which the captured key was
        /// pressed. The controller checks it so that a newly chosen binding is not also taken as
        /// the toggle key in that same frame.
        /// </summary>
        internal bool OwnsKeyboard
        {
            get { return capturing || captureFrame == Time.frameCount; }
        }

        internal void Toggle()
        {
            if (open)
            {
                Close("button");
                return;
            }
            Open();
        }

        /// <summary>
        /// Uses the saved position unless X or Y is negative or lies within 50 pixels of the right
        /// or bottom edge. In that case the window is centred horizontally, a quarter of the way
        /// down; on a 1920 by 1080 screen that gives x = (1920 - 330) / 2 = 795 and y = 270.
        /// </summary>
        internal void Open()
        {
            float x = Settings.WindowX;
            float y = Settings.WindowY;
            if (x < 0f || y < 0f || x > Screen.width - 50f || y > Screen.height - 50f)
            {
                x = (Screen.width - Width) / 2f;
                y = Screen.height / 4f;
            }
            rect = new Rect(x, y, Width, 10f);
            open = true;
            capturing = false;
            moved = false;
            closeRequested = false;
            Log.Info("window: open");
        }

        /// <summary>
        /// Returns at once when the window is already closed, so a second call neither logs nor
        /// saves. It drops the input lock and stores the position only when the window was dragged.
        /// </summary>
        internal void Close(string reason)
        {
            if (!open)
            {
                return;
            }
            open = false;
            capturing = false;
            closeRequested = false;
            Unlock();
            if (moved)
            {
                Settings.WindowX = rect.x;
                Settings.WindowY = rect.y;
                Settings.Save("window moved");
                moved = false;
            }
            Log.Info("window: closed reason=" + reason);
        }

        /// <summary>
        /// Uses the game skin for this window only and then puts the previous skin back. While the
        /// window is open, the input lock follows the mouse; while it is closed, the lock is
        /// released every frame.
        /// </summary>
        internal void Draw()
        {
            if (!open)
            {
                Unlock();
                return;
            }
            GUISkin previousSkin = GUI.skin;
            GUI.skin = HighLogic.Skin;
            EnsureStyles();
            Rect before = rect;
            rect = GUILayout.Window(WindowId, rect, DrawContents, Title, GUILayout.Width(Width));
            GUI.skin = previousSkin;
            if (rect.x != before.x || rect.y != before.y)
            {
                moved = true;
            }
            if (closeRequested)
            {
                Close("x");
                return;
            }
            // Input.mousePosition counts Y from the bottom of the screen, while GUI rects count
            // from the top, so Y is flipped before the hit test.
            Vector2 mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            if (rect.Contains(mouse))
            {
                Lock();
                return;
            }
            Unlock();
        }

        /// <summary>
        /// Takes the first key, in KeyCode enum order, that went down this frame, skipping
        /// modifiers, mouse buttons and joystick buttons. It pairs that key with the modifier
        /// Settings.HeldModifier reports. Esc with no modifier cancels the change; Esc with a
        /// modifier becomes the new binding.
        /// </summary>
        internal void UpdateCapture()
        {
            if (!capturing || !Input.anyKeyDown)
            {
                return;
            }
            foreach (KeyCode key in AllKeys())
            {
                if (key != KeyCode.None && !Settings.IsModifier(key) && !IsMouseOrJoystick(key) && Input.GetKeyDown(key))
                {
                    KeyCode modifier = Settings.HeldModifier();
                    capturing = false;
                    captureFrame = Time.frameCount;
                    if (key == KeyCode.Escape && modifier == KeyCode.None)
                    {
                        Log.Info("settings: key change cancelled");
                        return;
                    }
                    SetBinding(modifier, key, "key changed");
                    return;
                }
            }
        }

        internal void Destroy()
        {
            Close("scene");
            Unlock();
        }

        /// <summary>
        /// Styles are built lazily here because GUI.skin is only usable during OnGUI; they copy the
        /// game skin that Draw has just set.
        /// </summary>
        private void EnsureStyles()
        {
            if (hintStyle == null)
            {
                hintStyle = new GUIStyle(GUI.skin.label);
                hintStyle.wordWrap = true;
                hintStyle.normal.textColor = new Color(0.72f, 0.72f, 0.72f, 1f);
            }
            if (closeStyle == null)
            {
                closeStyle = new GUIStyle(GUI.skin.button);
                closeStyle.padding = new RectOffset(0, 0, 0, 0);
                closeStyle.alignment = TextAnchor.MiddleCenter;
            }
            if (lineTexture == null)
            {
                // A 1 by 1 half-transparent grey pixel, which DrawTexture stretches into each
                // separator line.
                lineTexture = new Texture2D(1, 1, TextureFormat.ARGB32, false);
                lineTexture.SetPixel(0, 0, new Color(0.6f, 0.6f, 0.6f, 0.45f));
                lineTexture.Apply();
            }
        }

        /// <summary>
        /// Called by GUILayout.Window for every IMGUI event; the catch keeps an exception from
        /// escaping into the layout pass.
        /// </summary>
        private void DrawContents(int id)
        {
            try
            {
                // Placed with a fixed rect at the top right of the title bar, outside the layout
                // group, so it does not change the layout.
                if (GUI.Button(new Rect(rect.width - 25f, 3f, 20f, 18f), "x", closeStyle))
                {
                    closeRequested = true;
                }
                GUILayout.BeginVertical();
                GUILayout.Label(describeState == null ? "" : describeState());
                Separator();
                bool keep = GUILayout.Toggle(Settings.KeepHidden, " Keep clouds hidden");
                // A change of the option clears the bodies shown by hand, saves, and then tells
                // the controller, which may show a body hidden under the option.
                if (keep != Settings.KeepHidden)
                {
                    Settings.KeepHidden = keep;
                    Settings.ShownByHand.Clear();
                    Log.Info("keep: option " + (keep ? "on" : "off"));
                    Settings.Save("keep option");
                    if (onKeepHiddenChanged != null)
                    {
                        onKeepHiddenChanged(keep);
                    }
                }
                GUILayout.Space(2f);
                GUILayout.Label("When on, the clouds of every body you view are hidden, also after a scene change or a restart. The key or a left click shows one body again until you press again or quit KSP.", hintStyle);
                Separator();
                if (capturing)
                {
                    GUILayout.Label("Press the new key, alone or with one Alt, Ctrl or Shift key held. Esc cancels.");
                }
                else
                {
                    GUILayout.Label("Toggle key: " + Settings.BindingText);
                    GUILayout.Space(2f);
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button("Change key"))
                    {
                        capturing = true;
                        Log.Info("settings: waiting for a new key");
                    }
                    if (GUILayout.Button("Default (LeftAlt + Equals)"))
                    {
                        SetBinding(Settings.DefaultModifier, Settings.DefaultKey, "key reset");
                    }
                    GUILayout.EndHorizontal();
                }
                Separator();
                GUILayout.Label("Left click the toolbar button: show or hide the clouds of the body in view. Right click: this window.", hintStyle);
                GUILayout.EndVertical();
                // Comes last so the controls above receive their clicks first; the window can then
                // be dragged anywhere a control does not cover.
                GUI.DragWindow();
            }
            catch (Exception ex)
            {
                Log.Error("SettingsWindow.DrawContents", ex);
            }
        }

        /// <summary>
        /// Reserves a full-width, one-pixel row in every event so layout and repaint agree, but
        /// draws only during Repaint.
        /// </summary>
        private static void Separator()
        {
            GUILayout.Space(6f);
            Rect line = GUILayoutUtility.GetRect(1f, 1f, GUILayout.ExpandWidth(true));
            if (Event.current.type == EventType.Repaint && lineTexture != null)
            {
                GUI.DrawTexture(line, lineTexture);
            }
            GUILayout.Space(6f);
        }

        /// <summary>
        /// Stores and saves the binding, then posts it on screen for 3 seconds in the upper left.
        /// </summary>
        private static void SetBinding(KeyCode modifier, KeyCode key, string why)
        {
            Settings.Modifier = modifier;
            Settings.Key = key;
            Log.Info("settings: key set to " + Settings.BindingText);
            Settings.Save(why);
            ScreenMessages.PostScreenMessage("Cloud toggle key: " + Settings.BindingText, 3f, ScreenMessageStyle.UPPER_LEFT);
        }

        private void Lock()
        {
            if (!locked)
            {
                InputLockManager.SetControlLock(ControlTypes.ALLBUTCAMERAS, LockId);
                locked = true;
            }
        }

        private void Unlock()
        {
            if (locked)
            {
                InputLockManager.RemoveControlLock(LockId);
                locked = false;
            }
        }

        /// <summary>
        /// Mouse0 to Mouse6 form one contiguous range of KeyCode; joystick buttons are matched by
        /// the prefix of their enum name.
        /// </summary>
        private static bool IsMouseOrJoystick(KeyCode key)
        {
            if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6)
            {
                return true;
            }
            return key.ToString().StartsWith("Joystick", StringComparison.Ordinal);
        }

        /// <summary>
        /// Caches Enum.GetValues, which builds a new array on each call, because UpdateCapture
        /// scans every KeyCode on each frame in which a key goes down.
        /// </summary>
        private static KeyCode[] AllKeys()
        {
            if (allKeys == null)
            {
                allKeys = (KeyCode[])Enum.GetValues(typeof(KeyCode));
            }
            return allKeys;
        }
    }
}
