/*
 * Stand-in for the EVE cloud add-on, not its renderer: cloud layer components with the members the
 * add-on reaches by reflection, a manager whose apply makes the layers anew and fires onApply, and
 * a lightning refresh that counts its calls.
 */
using System.Collections.Generic;
using System.Globalization;

using UnityEngine;

namespace Atmosphere
{
    public class Clouds2D
    {
        public bool enabled { get; set; }
    }

    public class CloudsRaymarchedVolume
    {
        internal float currentTimeFadeDensity;
        internal float currentTimeFadeCoverage;
    }

    public class CloudsPQS : MonoBehaviour
    {
        private CelestialBody celestialBody;
        private string body;
        private Clouds2D layer2D = new Clouds2D();
        private CloudsRaymarchedVolume layerRaymarchedVolume = new CloudsRaymarchedVolume();
        private bool layerEnabled;

        // Switches the 2D layer with the layer.
        public bool enabled
        {
            get { return layerEnabled; }
            set
            {
                layerEnabled = value;
                layer2D.enabled = value;
            }
        }

        internal void Setup(CloudsManager.LayerConfig config)
        {
            celestialBody = config.celestialBody;
            body = config.body;
            layerRaymarchedVolume.currentTimeFadeDensity = config.density;
            layerRaymarchedVolume.currentTimeFadeCoverage = config.coverage;
            enabled = true;
        }

        internal string Body { get { return body; } }

        internal bool IsInScene { get { return gameObject.scene.IsValid(); } }

        public override string ToString()
        {
            return body + (IsInScene ? "" : " (prefab)") + " enabled=" + layerEnabled +
                " layer2D=" + layer2D.enabled +
                " density=" + layerRaymarchedVolume.currentTimeFadeDensity.ToString(CultureInfo.InvariantCulture) +
                " coverage=" + layerRaymarchedVolume.currentTimeFadeCoverage.ToString(CultureInfo.InvariantCulture);
        }
    }

    public static class CloudsManager
    {
        public static EventVoid onApply = new EventVoid();

        private static readonly List<LayerConfig> configs = new List<LayerConfig>();
        private static readonly List<CloudsPQS> layers = new List<CloudsPQS>();

        public static IEnumerable<CloudsPQS> Layers { get { return layers; } }

        // Adds a layer config and makes its layer; celestialBody may be null when only body names it.
        public static void AddLayer(CelestialBody celestialBody, string body, float density, float coverage, bool prefab)
        {
            LayerConfig config = new LayerConfig
            {
                celestialBody = celestialBody, body = body, density = density, coverage = coverage, prefab = prefab
            };
            configs.Add(config);
            layers.Add(Make(config));
        }

        // Destroys every layer, makes them anew from their configs and fires onApply.
        public static void Apply()
        {
            foreach (CloudsPQS layer in layers)
            {
                Object.Destroy(layer.gameObject);
            }
            layers.Clear();
            foreach (LayerConfig config in configs)
            {
                layers.Add(Make(config));
            }
            onApply.Fire();
        }

        // Turns a body's layers on again, as EVE does on its own.
        public static int Enable(string body)
        {
            int count = 0;
            foreach (CloudsPQS layer in layers)
            {
                if (layer.Body == body && layer.IsInScene)
                {
                    layer.enabled = true;
                    count++;
                }
            }
            return count;
        }

        private static CloudsPQS Make(LayerConfig config)
        {
            string name = "clouds " + config.body;
            GameObject go = config.prefab ? GameObject.Prefab(name) : new GameObject(name);
            CloudsPQS layer = go.AddComponent<CloudsPQS>();
            layer.Setup(config);
            return layer;
        }

        internal sealed class LayerConfig
        {
            internal CelestialBody celestialBody;
            internal string body;
            internal float density;
            internal float coverage;
            internal bool prefab;
        }
    }

    public static class Lightning
    {
        public static int Refreshes { get; private set; }

        public static void UpdateExisting()
        {
            Refreshes++;
        }
    }
}
