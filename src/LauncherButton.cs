/*
 * Owns one toolbar button in the Space Center, flight, map and tracking station scenes and turns
 * its events into the two callbacks passed to the constructor. Start subscribes to the launcher's
 * ready and unreadifying events and adds the button once the launcher is ready; Destroy
 * unsubscribes and removes it. The button field is null while no button exists. A left click puts
 * the button back off and invokes the first callback, a right click invokes the second, and
 * SetState picks one of four icons from the hidden and keep flags. Hover events arm a tooltip that
 * DrawTooltip paints until the pointer leaves or drifts away.
 */
using System;
using System.Collections.Generic;
using System.IO;

using KSP.UI.Screens;
using UnityEngine;

namespace VolumetricsPerformance
{
    internal sealed class LauncherButton
    {
        // Space Center, Flight, Map view, Tracking Station.
        private const ApplicationLauncher.AppScenes Scenes =
            ApplicationLauncher.AppScenes.SPACECENTER |
            ApplicationLauncher.AppScenes.FLIGHT |
            ApplicationLauncher.AppScenes.MAPVIEW |
            ApplicationLauncher.AppScenes.TRACKSTATION;

        /// <summary>
        /// Order matters: each position is the icon index computed by SetState, with bit 0 for
        /// hidden and bit 1 for keep, so index 3 is clouds-hidden-keep.
        /// </summary>
        private static readonly string[] IconNames =
        {
            "clouds-shown",
            "clouds-hidden",
            "clouds-shown-keep",
            "clouds-hidden-keep"
        };

        /// <summary>
        /// Shared by all instances and filled on first use by Icon; a missing file gets a generated
        /// square in its slot.
        /// </summary>
        private static Texture2D[] icons;

        /// <summary>
        /// The color and bold tags render because DrawTooltip turns on richText for its style.
        /// </summary>
        private const string TooltipText =
            "<color=#ffd24a><b>Volumetrics Performance</b></color>\n" +
            "Left-click to Toggle Clouds\n" +
            "Right-click for Settings";

        // Pointer travel past this cancels the tooltip.
        private const float HoverRadius = 60f;

        private readonly Action onLeftClick;
        private readonly Action onRightClick;

        private ApplicationLauncherButton button;
        private bool hovering;
        private Vector2 hoverStart;
        private bool tooltipLogged;
        private GUIStyle tooltipStyle;
        /// <summary>
        /// -1 means no icon is recorded, so the next SetState always applies its texture.
        /// RemoveButton resets it to -1, and OnLauncherReady sets 0 to match the icon the button is
        /// created with.
        /// </summary>
        private int shownIcon = -1;

        internal LauncherButton(Action leftClick, Action rightClick)
        {
            this.onLeftClick = leftClick;
            this.onRightClick = rightClick;
        }

        /// <summary>
        /// Calls OnLauncherReady directly when the launcher is already up, since the ready event
        /// may have fired before this subscribed. The null-button check there stops a second button
        /// from being added if the event fires as well.
        /// </summary>
        internal void Start()
        {
            GameEvents.onGUIApplicationLauncherReady.Add(OnLauncherReady);
            GameEvents.onGUIApplicationLauncherUnreadifying.Add(OnLauncherUnreadifying);

            if (ApplicationLauncher.Ready)
            {
                OnLauncherReady();
            }
        }

        /// <summary>
        /// Unsubscribes before removing, so no later ready event adds a new button after teardown.
        /// </summary>
        internal void Destroy()
        {
            GameEvents.onGUIApplicationLauncherReady.Remove(OnLauncherReady);
            GameEvents.onGUIApplicationLauncherUnreadifying.Remove(OnLauncherUnreadifying);

            RemoveButton();
        }

        // hidden = cloud layers hidden, keep = the keep-hidden setting is on.
        // The icon only changes on a real (hidden, keep) transition.
        internal void SetState(bool hidden, bool keep)
        {
            try
            {
                if (button == null)
                {
                    return;
                }
                // Example: hidden true and keep false give 1 + 0 = 1, the clouds-hidden icon; both
                // true give 3, clouds-hidden-keep.
                int index = (hidden ? 1 : 0) + (keep ? 2 : 0);
                if (index == shownIcon)
                {
                    return;
                }
                button.SetTexture(Icon(index));
                shownIcon = index;
            }
            catch (Exception e)
            {
                Log.Error("LauncherButton.SetState", e);
            }
        }

        private void OnLauncherReady()
        {
            try
            {
                // Returns when a button already exists, so repeated ready events do not stack
                // buttons.
                if (button != null || ApplicationLauncher.Instance == null)
                {
                    return;
                }

                // Callbacks follow the launcher's order: on true, on false, hover, hover out,
                // enable, disable; the last two do nothing.
                button = ApplicationLauncher.Instance.AddModApplication(
                    new Callback(OnTrue), new Callback(OnFalse),
                    new Callback(OnHover), new Callback(OnHoverOut),
                    new Callback(Nothing), new Callback(Nothing),
                    Scenes, Icon(0));

                if (button == null)
                {
                    Log.Info("button: not added (launcher returned null)");
                    return;
                }

                // Right click is wired separately through the button's onRightClick field rather
                // than through AddModApplication.
                button.onRightClick = new Callback(OnRightClick);
                shownIcon = 0;
                Log.Info("button: added scene=" + HighLogic.LoadedScene.ToString());
            }
            catch (Exception e)
            {
                Log.Error("LauncherButton.OnLauncherReady", e);
            }
        }

        private void OnLauncherUnreadifying(GameScenes scene)
        {
            try
            {
                RemoveButton();
            }
            catch (Exception e)
            {
                Log.Error("LauncherButton.OnLauncherUnreadifying", e);
            }
        }

        private void RemoveButton()
        {
            try
            {
                if (button != null && ApplicationLauncher.Instance != null)
                {
                    ApplicationLauncher.Instance.RemoveModApplication(button);
                    Log.Info("button: removed scene=" + HighLogic.LoadedScene.ToString());
                }
            }
            catch (Exception e)
            {
                Log.Error("LauncherButton.RemoveButton", e);
            }
            // These fields are cleared even when removal threw, so a later ready event can add a
            // fresh button.
            button = null;
            shownIcon = -1;
            hovering = false;
        }

        // Left click: release the button back to the off state, then toggle.
        private void OnTrue()
        {
            try
            {
                if (button != null)
                {
                    // Turning the button off at once makes it act as a momentary press, so each
                    // left click reaches onLeftClick instead of alternating with OnFalse.
                    button.SetFalse(false);
                }
                if (onLeftClick != null)
                {
                    onLeftClick();
                }
            }
            catch (Exception e)
            {
                Log.Error("LauncherButton.OnTrue", e);
            }
        }

        private void OnFalse()
        {
            // nothing to undo: the toggle already completed in OnTrue
        }

        private void OnRightClick()
        {
            try
            {
                if (onRightClick != null)
                {
                    onRightClick();
                }
            }
            catch (Exception e)
            {
                Log.Error("LauncherButton.OnRightClick", e);
            }
        }

        private void OnHover()
        {
            try
            {
                hovering = true;
                // Records where the hover began; DrawTooltip measures the pointer's drift from
                // this point.
                hoverStart = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
            }
            catch (Exception e)
            {
                Log.Error("LauncherButton.OnHover", e);
            }
        }

        private void OnHoverOut()
        {
            try
            {
                hovering = false;
            }
            catch (Exception e)
            {
                Log.Error("LauncherButton.OnHoverOut", e);
            }
        }

        // Tooltip centred on the pointer: 16 above it when the pointer is in
        // the bottom half, 24 below it otherwise, kept on screen.
        internal void DrawTooltip()
        {
            try
            {
                // Nothing is drawn until OnHover arms it. The GUI calls below only work when this
                // runs during Unity's OnGUI pass.
                if (!hovering || button == null)
                {
                    return;
                }

                Vector2 now = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
                // Drifting more than HoverRadius pixels from the hover start disarms the tooltip
                // until the next hover event, even while the pointer is still over the button.
                if ((now - hoverStart).magnitude > HoverRadius)
                {
                    hovering = false;
                    return;
                }

                // The style is built once and reused on later draws.
                if (tooltipStyle == null)
                {
                    tooltipStyle = new GUIStyle(HighLogic.Skin.box);
                    tooltipStyle.richText = true;
                    tooltipStyle.wordWrap = false;
                    tooltipStyle.alignment = TextAnchor.UpperLeft;
                    tooltipStyle.normal.textColor = new Color(0.85f, 0.85f, 0.85f, 1f);
                }

                GUIContent content = new GUIContent(TooltipText);
                Vector2 size = tooltipStyle.CalcSize(content);

                float x = now.x;
                // Input.mousePosition counts y upward from the bottom and GUI coordinates count
                // downward from the top, hence the flip.
                float y = Screen.height - now.y;

                // The Max keeps the upper bound at least 4 when the tooltip is wider than the
                // screen, so Clamp still gets a valid range. Example: with a screen 1920 wide, a
                // tooltip 200 wide and the pointer at x 1900, 1800 is clamped to 1716.
                float left = Mathf.Clamp(x - size.x / 2f, 4f, Mathf.Max(4f, Screen.width - size.x - 4f));
                // Example: with a screen 1080 high, mouse y 100 flips to 980, which is past the
                // middle, so a 60-high tooltip gets top = 980 - 60 - 16 = 904.
                float top = (y > Screen.height / 2f) ? y - size.y - 16f : y + 24f;
                top = Mathf.Clamp(top, 4f, Mathf.Max(4f, Screen.height - size.y - 4f));

                GUI.Box(new Rect(left, top, size.x, size.y), content, tooltipStyle);

                // Only the first display is logged for the lifetime of this instance.
                if (!tooltipLogged)
                {
                    tooltipLogged = true;
                    Log.Info("button: tooltip shown scene=" + HighLogic.LoadedScene.ToString());
                }
            }
            catch (Exception e)
            {
                Log.Error("LauncherButton.DrawTooltip", e);
            }
        }

        private static void Nothing()
        {
        }

        /// <summary>
        /// Loads all four textures on the first call; index must be 0 to 3.
        /// </summary>
        private static Texture2D Icon(int index)
        {
            if (icons == null)
            {
                icons = new Texture2D[IconNames.Length];
                for (int i = 0; i < IconNames.Length; i++)
                {
                    icons[i] = LoadIcon(IconNames[i], i);
                }
            }
            return icons[index];
        }

        private static Texture2D LoadIcon(string name, int index)
        {
            // Resolves to <root>/GameData/VolumetricsPerformance/Icons/<name>.png.
            string path = Path.Combine(Path.Combine(Path.Combine(Path.Combine(
                KSPUtil.ApplicationRootPath, "GameData"),
                "VolumetricsPerformance"), "Icons"), name + ".png");
            try
            {
                if (File.Exists(path))
                {
                    // The 2 x 2 size is a placeholder that LoadImage replaces with the PNG's own
                    // size; any failed step falls through to Fallback.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.ARGB32, false);
                    if (tex.LoadImage(File.ReadAllBytes(path)))
                    {
                        tex.filterMode = FilterMode.Bilinear;
                        tex.wrapMode = TextureWrapMode.Clamp;
                        return tex;
                    }
                }
                Log.Info("button: icon " + name + ".png missing or unreadable, using a plain square");
            }
            catch (Exception e)
            {
                Log.Error("LauncherButton.LoadIcon", e);
            }
            return Fallback(index);
        }

        // Plain 38 x 38 square so the button is never blank: brown fill when
        // the clouds are hidden, light grey when shown; orange border when
        // keep-hidden is on, dark grey otherwise.
        private static Texture2D Fallback(int index)
        {
            // Decodes the same bits SetState packs; index 2, for example, gives a light grey fill
            // with an orange border.
            bool hidden = (index & 1) != 0;
            bool keep = (index & 2) != 0;
            Color fill = hidden ? new Color(0.45f, 0.32f, 0.18f, 1f) : new Color(0.92f, 0.92f, 0.92f, 1f);
            Color border = keep ? new Color(1f, 0.6f, 0f, 1f) : new Color(0.2f, 0.2f, 0.2f, 1f);
            const int size = 38;
            const int border_px = 4;

            Texture2D tex = new Texture2D(size, size, TextureFormat.ARGB32, false);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Pixels within 4 of any edge form the border, which leaves a 30 x 30 fill.
                    bool edge = x < border_px || y < border_px || x >= size - border_px || y >= size - border_px;
                    tex.SetPixel(x, y, edge ? border : fill);
                }
            }
            // Apply uploads the SetPixel changes; without it the texture keeps its initial
            // contents.
            tex.Apply();
            return tex;
        }
    }
}
