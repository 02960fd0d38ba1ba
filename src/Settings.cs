/*
 * Holds the add-on's settings as static fields, loads them once from a config file and writes them
 * all back on Save. Load parses each value with a fallback, so a bad or missing entry keeps its
 * default, and bad key names produce a warning. BindingPressed checks the configured key and
 * modifier against Unity input when called. ShownByHand is session state and is never written to
 * the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using UnityEngine;

namespace VolumetricsPerformance
{
    internal static class Settings
    {
        internal const string NodeName = "VOLUMETRICS_PERFORMANCE";

        /// <summary>
        /// The default binding is LeftAlt + Equals.
        /// </summary>
        internal const KeyCode DefaultKey = KeyCode.Equals;
        internal const KeyCode DefaultModifier = KeyCode.LeftAlt;

        // Off by default.
        internal static bool KeepHidden = false;

        // Modifier choices the file accepts (as well as None).
        internal static readonly KeyCode[] Modifiers = new KeyCode[]
        {
            KeyCode.LeftAlt,
            KeyCode.RightAlt,
            KeyCode.LeftControl,
            KeyCode.RightControl,
            KeyCode.LeftShift,
            KeyCode.RightShift
        };

        internal static KeyCode Key = DefaultKey;
        internal static KeyCode Modifier = DefaultModifier;

        /// <summary>
        /// -1 marks no saved window position; Save writes it as "-1".
        /// </summary>
        internal static float WindowX = -1f;
        internal static float WindowY = -1f;

        // Bodies the player has shown by hand this session. Never persisted.
        internal static readonly HashSet<string> ShownByHand = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Makes Load a one-time call; later calls keep the in-memory values, including any changed
        /// since.
        /// </summary>
        private static bool loaded;

        internal static string FilePath
        {
            get
            {
                // Resolves to <root>/GameData/VolumetricsPerformance/PluginData/settings.cfg.
                return Path.Combine(Path.Combine(Path.Combine(
                    KSPUtil.ApplicationRootPath, "GameData"),
                    "VolumetricsPerformance"), Path.Combine("PluginData", "settings.cfg"));
            }
        }

        internal static string BindingText { get { return BindingName(Modifier, Key); } }

        /// <summary>
        /// Example: LeftAlt and Equals give "LeftAlt + Equals"; None and Equals give just "Equals".
        /// </summary>
        internal static string BindingName(KeyCode modifier, KeyCode key)
        {
            if (modifier == KeyCode.None)
            {
                return key.ToString();
            }
            return modifier.ToString() + " + " + key.ToString();
        }

        internal static void Load()
        {
            if (loaded)
            {
                return;
            }
            loaded = true;

            string source = "default";
            try
            {
                string path = FilePath;
                if (File.Exists(path))
                {
                    ConfigNode root = ConfigNode.Load(path);
                    // A file without this node leaves every setting at its default.
                    ConfigNode node = root == null ? null : root.GetNode(NodeName);
                    if (node != null)
                    {
                        source = "file";
                        // A key absent from the node comes back null from GetValue and falls back
                        // to its default without a warning.
                        Key = ParseKey(node.GetValue("toggleKey"), DefaultKey, false);
                        Modifier = ParseKey(node.GetValue("toggleModifier"), DefaultModifier, true);
                        KeepHidden = ParseBool(node.GetValue("keepHidden"), false);
                        WindowX = ParseFloat(node.GetValue("windowX"), -1f);
                        WindowY = ParseFloat(node.GetValue("windowY"), -1f);
                    }
                    else
                    {
                        source = "file without " + NodeName + " node, defaults used";
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Settings.Load", e);
                source = "default (read error)";
            }

            Log.Info("settings: loaded keepHidden=" + KeepHidden +
                " key=" + BindingText + " source=" + source);
        }

        internal static void Save(string why)
        {
            try
            {
                string path = FilePath;
                // Creates the PluginData folder on the first save.
                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                ConfigNode root = new ConfigNode();
                ConfigNode node = root.AddNode(NodeName);
                node.AddValue("toggleKey", Key.ToString());
                node.AddValue("toggleModifier", Modifier.ToString());
                node.AddValue("keepHidden", KeepHidden ? "True" : "False");
                // The "0" format rounds to a whole number, so 123.6 is stored as 124 and reloads
                // as 124.
                node.AddValue("windowX", WindowX.ToString("0", CultureInfo.InvariantCulture));
                node.AddValue("windowY", WindowY.ToString("0", CultureInfo.InvariantCulture));
                root.Save(path);
                Log.Info("settings: saved (" + why + ") keepHidden=" + KeepHidden + " key=" + BindingText);
            }
            catch (Exception e)
            {
                Log.Error("Settings.Save", e);
            }
        }

        /// <summary>
        /// True for the six Modifiers plus AltGr and the Command and Windows keys; ParseKey uses it
        /// to reject all of these as the main key.
        /// </summary>
        internal static bool IsModifier(KeyCode key)
        {
            for (int i = 0; i < Modifiers.Length; i++)
            {
                if (Modifiers[i] == key)
                {
                    return true;
                }
            }
            return key == KeyCode.AltGr || key == KeyCode.LeftCommand ||
                   key == KeyCode.RightCommand || key == KeyCode.LeftWindows || key == KeyCode.RightWindows;
        }

        // The held member of Modifiers, or None.
        internal static KeyCode HeldModifier()
        {
            // Returns the first held key in list order, so with LeftAlt and LeftShift both down
            // the result is LeftAlt.
            for (int i = 0; i < Modifiers.Length; i++)
            {
                if (Input.GetKey(Modifiers[i]))
                {
                    return Modifiers[i];
                }
            }
            return KeyCode.None;
        }

        // Modifier None means a bare key, which must not steal the key's own
        // job, so no other modifier may be held.
        internal static bool BindingPressed()
        {
            // GetKeyDown is true only on the frame the key goes down, so holding the key fires
            // once.
            if (!Input.GetKeyDown(Key))
            {
                return false;
            }
            if (Modifier == KeyCode.None)
            {
                // Example: with a bare Equals binding, Shift + Equals does not count.
                return HeldModifier() == KeyCode.None;
            }
            // Other held modifiers are not checked here, so LeftAlt + LeftShift + Equals still
            // matches a LeftAlt + Equals binding.
            return Input.GetKey(Modifier);
        }

        private static KeyCode ParseKey(string text, KeyCode fallback, bool modifier)
        {
            if (string.IsNullOrEmpty(text))
            {
                return fallback;
            }
            try
            {
                // Enum.Parse ignores case here, so "leftalt" reads as LeftAlt; an unknown name
                // throws and ends in the warning below.
                KeyCode parsed = (KeyCode)Enum.Parse(typeof(KeyCode), text.Trim(), true);
                if (modifier)
                {
                    // A modifier must be None or one of Modifiers, so AltGr parses but is
                    // rejected. A main key must be neither None nor any modifier, so toggleKey =
                    // LeftShift falls back to Equals.
                    if (parsed == KeyCode.None || Array.IndexOf(Modifiers, parsed) >= 0)
                    {
                        return parsed;
                    }
                }
                else if (parsed != KeyCode.None && !IsModifier(parsed))
                {
                    return parsed;
                }
            }
            catch
            {
            }
            Log.Warn("settings: bad value '" + text + "' for " + (modifier ? "toggleModifier" : "toggleKey") +
                ", using " + fallback);
            return fallback;
        }

        private static bool ParseBool(string text, bool fallback)
        {
            bool value;
            // bool.TryParse ignores case, so "true" and "True" both read as true; anything else
            // keeps the fallback without a warning.
            if (!string.IsNullOrEmpty(text) && bool.TryParse(text.Trim(), out value))
            {
                return value;
            }
            return fallback;
        }

        private static float ParseFloat(string text, float fallback)
        {
            float value;
            // The invariant culture matches how Save formats the numbers, so a locale that writes
            // decimals with a comma does not break parsing.
            if (!string.IsNullOrEmpty(text) &&
                float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }
            return fallback;
        }
    }
}
