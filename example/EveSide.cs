/*
 * The example's only contact with the EVE stand-in, so that with --no-eve its assembly is never
 * loaded and the add-on's reflection finds nothing.
 */
using System.Collections.Generic;

using Atmosphere;

namespace VolumetricsPerformance.Example
{
    internal static class EveSide
    {
        // Two Kerbin layers, a Duna layer named by its body string only, and a Kerbin prefab.
        internal static void Load(CelestialBody kerbin)
        {
            CloudsManager.AddLayer(kerbin, "Kerbin", 0.8f, 0.6f, false);
            CloudsManager.AddLayer(kerbin, "Kerbin", 0.7f, 0.5f, false);
            CloudsManager.AddLayer(null, "Duna", 0.9f, 0.4f, false);
            CloudsManager.AddLayer(kerbin, "Kerbin", 0.5f, 0.3f, true);
        }

        internal static void Apply()
        {
            CloudsManager.Apply();
        }

        internal static int Enable(string body)
        {
            return CloudsManager.Enable(body);
        }

        internal static List<string> State()
        {
            List<string> lines = new List<string>();
            foreach (CloudsPQS layer in CloudsManager.Layers)
            {
                lines.Add("layer " + layer);
            }
            lines.Add("lightning refreshes=" + Lightning.Refreshes);
            return lines;
        }
    }
}
