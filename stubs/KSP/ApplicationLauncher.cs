/*
 * Stand-in for the game's toolbar (ApplicationLauncher), not its UI: it keeps the added buttons,
 * and the example clicks, right-clicks and hovers them.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

namespace KSP.UI.Screens
{
    public class ApplicationLauncher
    {
        [Flags]
        public enum AppScenes
        {
            SPACECENTER = 1,
            FLIGHT = 2,
            MAPVIEW = 4,
            TRACKSTATION = 8
        }

        public static bool Ready;
        public static ApplicationLauncher Instance;

        public readonly List<ApplicationLauncherButton> Buttons = new List<ApplicationLauncherButton>();

        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover,
            Callback onHoverOut, Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture2D texture)
        {
            ApplicationLauncherButton button = new ApplicationLauncherButton(onTrue, onFalse, onHover, onHoverOut);
            button.SetTexture(texture);
            Buttons.Add(button);
            return button;
        }

        public void RemoveModApplication(ApplicationLauncherButton button)
        {
            Buttons.Remove(button);
        }
    }

    public class ApplicationLauncherButton
    {
        private readonly Callback onTrue;
        private readonly Callback onFalse;
        private readonly Callback onHover;
        private readonly Callback onHoverOut;
        private bool on;

        public Callback onRightClick;

        internal ApplicationLauncherButton(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut)
        {
            this.onTrue = onTrue;
            this.onFalse = onFalse;
            this.onHover = onHover;
            this.onHoverOut = onHoverOut;
        }

        // The texture the button shows.
        public Texture2D Texture { get; private set; }

        public void SetTexture(Texture2D texture)
        {
            Texture = texture;
        }

        // Turns the button off; with makeCall the off callback runs too.
        public void SetFalse(bool makeCall)
        {
            bool wasOn = on;
            on = false;
            if (makeCall && wasOn && onFalse != null)
            {
                onFalse();
            }
        }

        // Stand-in only: a left click turns the button on (first callback) or off (second one).
        public void Click()
        {
            on = !on;
            Callback callback = on ? onTrue : onFalse;
            if (callback != null)
            {
                callback();
            }
        }

        // Stand-in only: a right click.
        public void RightClick()
        {
            if (onRightClick != null)
            {
                onRightClick();
            }
        }

        // Stand-in only: the pointer enters or leaves the button.
        public void Hover(bool enter)
        {
            Callback callback = enter ? onHover : onHoverOut;
            if (callback != null)
            {
                callback();
            }
        }
    }
}
