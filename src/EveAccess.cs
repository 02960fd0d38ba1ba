/*
 * Looks up the cloud mod's types, fields, properties and one static method by reflection once,
 * then offers typed wrappers that read and write cloud layer state, find the layer components in
 * loaded scenes, subscribe to an apply event and trigger a lightning refresh. Init must run before
 * the other members are useful. Until Resolve fills the cached handles, each wrapper sees null
 * handles and returns its neutral value: false, null, an empty list or the 1/1 fade defaults. The
 * Ready and Has... properties let callers pick which features to offer. Each internal method
 * catches its own exceptions and reports them through Log.Error, so callers never see a reflection
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using UnityEngine;

namespace VolumetricsPerformance
{
    // Reflection access to Eve's cloud internals. Every handle is resolved
    // once in Init, so a missing member degrades to "not available" instead
    // of throwing.
    internal static class EveAccess
    {
        /// <summary>
        /// Full type names, namespace included, as FindType passes them to Assembly.GetType; a
        /// renamed type leaves the matching handle null.
        /// </summary>
        private const string CloudsPqsTypeName = "Atmosphere.CloudsPQS";
        private const string CloudsManagerTypeName = "Atmosphere.CloudsManager";
        private const string LightningTypeName = "Atmosphere.Lightning";

        /// <summary>
        /// DeclaredOnly limits the enabled lookups to a property declared on the searched type
        /// itself, so an inherited property of the same name is not picked up.
        /// </summary>
        private const BindingFlags InstancePublicDeclared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly;
        /// <summary>
        /// The layer fields are looked up only as non-public instance members, so a public field of
        /// the same name would not be found.
        /// </summary>
        private const BindingFlags InstanceNonPublic = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// Used for the onApply field and UpdateExisting, which are read and invoked with a null
        /// target.
        /// </summary>
        private const BindingFlags StaticPublic = BindingFlags.Static | BindingFlags.Public;

        /// <summary>
        /// Cached handles filled by Resolve. Each stays null when its member is absent or has an
        /// unexpected type, and a null handle turns the matching wrapper into a no-op.
        /// </summary>
        private static Type cloudsPqsType;
        private static PropertyInfo enabledProperty;
        private static FieldInfo celestialBodyField;
        private static FieldInfo bodyField;
        private static FieldInfo layer2DField;
        private static PropertyInfo layer2DEnabledProperty;
        private static FieldInfo layerRaymarchedVolumeField;
        private static FieldInfo fadeDensityField;
        private static FieldInfo fadeCoverageField;

        // CloudsManager.onApply, a static EventVoid.
        private static FieldInfo onApplyField;

        // Atmosphere.Lightning.UpdateExisting(), static and parameterless.
        private static MethodInfo updateExistingMethod;

        /// <summary>
        /// Set before resolving, so Init runs Resolve at most once even if it throws partway;
        /// handles resolved before the exception keep their values.
        /// </summary>
        private static bool initialized;

        // --- readiness ---

        // The layer toggle needs the type, enabled and celestialBody. Without
        // them the toggle stays off.
        internal static bool Ready
        {
            get
            {
                return cloudsPqsType != null && enabledProperty != null && celestialBodyField != null;
            }
        }

        /// <summary>
        /// Only needed by GetBody's fallback, for when the celestialBody field holds no body.
        /// </summary>
        internal static bool HasBodyString { get { return bodyField != null; } }
        // layer2D and its enabled property.
        internal static bool HasLayer2D { get { return layer2DField != null && layer2DEnabledProperty != null; } }
        // layerRaymarchedVolume fade fields, used for the save/restore dip.
        internal static bool HasFadeFields
        {
            get
            {
                return layerRaymarchedVolumeField != null && fadeDensityField != null && fadeCoverageField != null;
            }
        }
        internal static bool HasOnApply { get { return onApplyField != null; } }
        internal static bool HasLightningUpdate { get { return updateExistingMethod != null; } }

        /// <summary>
        /// Names the absent required members, joined by commas, or returns an empty string when
        /// Ready is true. When the type itself is missing, only CloudsPQS is listed because its
        /// members could not be looked up. With the type found but both members missing, the result
        /// is "enabled, celestialBody".
        /// </summary>
        internal static string MissingRequired
        {
            get
            {
                try
                {
                    List<string> missing = new List<string>();
                    if (cloudsPqsType == null)
                    {
                        missing.Add("CloudsPQS");
                    }
                    else
                    {
                        if (enabledProperty == null)
                        {
                            missing.Add("enabled");
                        }
                        if (celestialBodyField == null)
                        {
                            missing.Add("celestialBody");
                        }
                    }
                    return string.Join(", ", missing.ToArray());
                }
                catch (Exception e)
                {
                    Log.Error("EveAccess.MissingRequired", e);
                    return "unknown";
                }
            }
        }

        /// <summary>
        /// Repeated calls return at once, so only the first call resolves and logs. Resolve and
        /// LogSummary sit in separate try blocks, so the summary is still written after a partial
        /// resolution failure.
        /// </summary>
        internal static void Init()
        {
            if (initialized)
            {
                return;
            }
            initialized = true;

            try
            {
                Resolve();
            }
            catch (Exception e)
            {
                Log.Error("EveAccess.Init", e);
            }

            try
            {
                LogSummary();
            }
            catch (Exception e)
            {
                Log.Error("EveAccess.Init", e);
            }
        }

        // All CloudsPQS instances whose game object belongs to a valid scene.
        internal static List<Component> FindLayers()
        {
            try
            {
                // Returns a fresh list on each call and never null; an unresolved type or any
                // failure yields an empty list.
                List<Component> layers = new List<Component>();
                if (cloudsPqsType == null)
                {
                    return layers;
                }
                // FindObjectsOfTypeAll also returns inactive objects and loaded assets; the scene
                // check below drops anything not in a valid scene, such as prefab assets.
                UnityEngine.Object[] found = Resources.FindObjectsOfTypeAll(cloudsPqsType);
                if (found == null)
                {
                    return layers;
                }
                for (int i = 0; i < found.Length; i++)
                {
                    Component component = found[i] as Component;
                    if (component == null)
                    {
                        continue;
                    }
                    GameObject go = component.gameObject;
                    if (go == null)
                    {
                        continue;
                    }
                    if (!go.scene.IsValid())
                    {
                        continue;
                    }
                    layers.Add(component);
                }
                return layers;
            }
            catch (Exception e)
            {
                Log.Error("EveAccess.FindLayers", e);
                return new List<Component>();
            }
        }

        /// <summary>
        /// Finds a layer's planet in two steps. First it uses the celestialBody field if it holds a
        /// CelestialBody. Otherwise it matches the string body field by exact, case-sensitive name
        /// against FlightGlobals.Bodies, so "Mun" matches a body named "Mun" but not "mun". Returns
        /// null when neither step finds a body.
        /// </summary>
        internal static CelestialBody GetBody(Component layer)
        {
            try
            {
                if (layer == null)
                {
                    return null;
                }
                if (celestialBodyField != null)
                {
                    CelestialBody body = celestialBodyField.GetValue(layer) as CelestialBody;
                    if (body != null)
                    {
                        return body;
                    }
                }
                if (HasBodyString)
                {
                    string name = bodyField.GetValue(layer) as string;
                    if (!string.IsNullOrEmpty(name) && FlightGlobals.Bodies != null)
                    {
                        for (int i = 0; i < FlightGlobals.Bodies.Count; i++)
                        {
                            CelestialBody body = FlightGlobals.Bodies[i];
                            if (body != null && string.Equals(body.bodyName, name, StringComparison.Ordinal))
                            {
                                return body;
                            }
                        }
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                Log.Error("EveAccess.GetBody", e);
                return null;
            }
        }

        /// <summary>
        /// A null layer, a missing handle and a non-bool value all read as false, so callers cannot
        /// tell a disabled layer from an unreadable one.
        /// </summary>
        internal static bool GetEnabled(Component layer)
        {
            try
            {
                if (layer == null || enabledProperty == null)
                {
                    return false;
                }
                object value = enabledProperty.GetValue(layer, null);
                return value is bool && (bool)value;
            }
            catch (Exception e)
            {
                Log.Error("EveAccess.GetEnabled", e);
                return false;
            }
        }

        /// <summary>
        /// Touches only the layer's own enabled property; the layer2D component is switched
        /// separately by SetLayer2DEnabled.
        /// </summary>
        internal static void SetEnabled(Component layer, bool value)
        {
            try
            {
                if (layer == null || enabledProperty == null)
                {
                    return;
                }
                enabledProperty.SetValue(layer, value, null);
            }
            catch (Exception e)
            {
                Log.Error("EveAccess.SetEnabled", e);
            }
        }

        // Sets enabled on the layer's layer2D component.
        internal static void SetLayer2DEnabled(Component layer, bool value)
        {
            try
            {
                if (layer == null || !HasLayer2D)
                {
                    return;
                }
                object layer2D = layer2DField.GetValue(layer);
                // A layer whose layer2D field is null is left alone without logging.
                if (layer2D == null)
                {
                    return;
                }
                layer2DEnabledProperty.SetValue(layer2D, value, null);
            }
            catch (Exception e)
            {
                Log.Error("EveAccess.SetLayer2DEnabled", e);
            }
        }

        // Current time-fade values, read from the layerRaymarchedVolume component for the save/restore dip.
        internal static bool TryGetFades(Component layer, out float density, out float coverage)
        {
            // Both outputs start at 1, so a false return leaves the caller with full-strength
            // values.
            density = 1f;
            coverage = 1f;
            try
            {
                if (layer == null || !HasFadeFields)
                {
                    return false;
                }
                object volume = layerRaymarchedVolumeField.GetValue(layer);
                if (volume == null)
                {
                    return false;
                }
                // The (float) unbox relies on Resolve having accepted only float fields.
                density = (float)fadeDensityField.GetValue(volume);
                coverage = (float)fadeCoverageField.GetValue(volume);
                return true;
            }
            catch (Exception e)
            {
                Log.Error("EveAccess.TryGetFades", e);
                // Reset again because density may already hold the read value when the coverage
                // read throws, and a false return should come with 1/1.
                density = 1f;
                coverage = 1f;
                return false;
            }
        }

        // Writes the current time-fade values on the layerRaymarchedVolume component.
        internal static void SetFades(Component layer, float density, float coverage)
        {
            try
            {
                if (layer == null || !HasFadeFields)
                {
                    return;
                }
                // The layerRaymarchedVolume object is fetched afresh on each call, so the values
                // land on whatever instance the layer holds now.
                object volume = layerRaymarchedVolumeField.GetValue(layer);
                if (volume == null)
                {
                    return;
                }
                fadeDensityField.SetValue(volume, density);
                fadeCoverageField.SetValue(volume, coverage);
            }
            catch (Exception e)
            {
                Log.Error("EveAccess.SetFades", e);
            }
        }

        /// <summary>
        /// Returns true only when the event was found and the handler added. The event object is
        /// re-read from the static field on every call instead of being cached, so Add and Remove
        /// act on the instance the field holds at that moment. Remove with the same handler that
        /// was added.
        /// </summary>
        internal static bool AddOnApply(EventVoid.OnEvent handler)
        {
            try
            {
                EventVoid evt = CurrentOnApply();
                if (handler == null || evt == null)
                {
                    return false;
                }
                evt.Add(handler);
                return true;
            }
            catch (Exception e)
            {
                Log.Error("EveAccess.AddOnApply", e);
                return false;
            }
        }

        /// <summary>
        /// A true result means Remove was called on the current event, not that the handler had
        /// been subscribed.
        /// </summary>
        internal static bool RemoveOnApply(EventVoid.OnEvent handler)
        {
            try
            {
                EventVoid evt = CurrentOnApply();
                if (handler == null || evt == null)
                {
                    return false;
                }
                evt.Remove(handler);
                return true;
            }
            catch (Exception e)
            {
                Log.Error("EveAccess.RemoveOnApply", e);
                return false;
            }
        }

        /// <summary>
        /// Invokes the static, parameterless UpdateExisting with a null target and no arguments;
        /// without the handle it does nothing.
        /// </summary>
        internal static void UpdateLightning()
        {
            try
            {
                if (updateExistingMethod == null)
                {
                    return;
                }
                updateExistingMethod.Invoke(null, null);
            }
            catch (Exception e)
            {
                Log.Error("EveAccess.UpdateLightning", e);
            }
        }

        /// <summary>
        /// Returns null when the field is unresolved or its current value is null.
        /// </summary>
        private static EventVoid CurrentOnApply()
        {
            if (onApplyField == null)
            {
                return null;
            }
            return onApplyField.GetValue(null) as EventVoid;
        }

        /// <summary>
        /// Fills the handles in dependency order: CloudsPQS first, then the members on it, then
        /// members on the declared types of its layer2D and layerRaymarchedVolume fields. Each
        /// found member is dropped again when its shape does not match how the wrappers use it,
        /// such as a non-bool enabled or a non-float fade field, so a changed member reads as
        /// missing instead of failing at cast time.
        /// </summary>
        private static void Resolve()
        {
            cloudsPqsType = FindType(CloudsPqsTypeName);
            if (cloudsPqsType != null)
            {
                enabledProperty = FindProperty(cloudsPqsType, "enabled", InstancePublicDeclared);
                // enabled must be readable and writable because GetEnabled reads it and SetEnabled
                // writes it.
                if (enabledProperty != null && (!enabledProperty.CanRead || !enabledProperty.CanWrite || enabledProperty.PropertyType != typeof(bool)))
                {
                    enabledProperty = null;
                }
                celestialBodyField = FindField(cloudsPqsType, "celestialBody", InstanceNonPublic);
                bodyField = FindField(cloudsPqsType, "body", InstanceNonPublic);
                if (bodyField != null && bodyField.FieldType != typeof(string))
                {
                    bodyField = null;
                }
                layer2DField = FindField(cloudsPqsType, "layer2D", InstanceNonPublic);
                // The nested lookups search the field's declared type, not the runtime type of any
                // instance.
                if (layer2DField != null && layer2DField.FieldType != null)
                {
                    layer2DEnabledProperty = FindProperty(layer2DField.FieldType, "enabled", InstancePublicDeclared);
                    // Only writability is checked here because this property is only ever set.
                    if (layer2DEnabledProperty != null && (!layer2DEnabledProperty.CanWrite || layer2DEnabledProperty.PropertyType != typeof(bool)))
                    {
                        layer2DEnabledProperty = null;
                    }
                }
                layerRaymarchedVolumeField = FindField(cloudsPqsType, "layerRaymarchedVolume", InstanceNonPublic);
                if (layerRaymarchedVolumeField != null && layerRaymarchedVolumeField.FieldType != null)
                {
                    fadeDensityField = FindField(layerRaymarchedVolumeField.FieldType, "currentTimeFadeDensity", InstanceNonPublic);
                    if (fadeDensityField != null && fadeDensityField.FieldType != typeof(float))
                    {
                        fadeDensityField = null;
                    }
                    fadeCoverageField = FindField(layerRaymarchedVolumeField.FieldType, "currentTimeFadeCoverage", InstanceNonPublic);
                    if (fadeCoverageField != null && fadeCoverageField.FieldType != typeof(float))
                    {
                        fadeCoverageField = null;
                    }
                }
            }

            Type manager = FindType(CloudsManagerTypeName);
            if (manager != null)
            {
                onApplyField = FindField(manager, "onApply", StaticPublic);
                // An exact type match is required because CurrentOnApply casts the value to
                // EventVoid.
                if (onApplyField != null && onApplyField.FieldType != typeof(EventVoid))
                {
                    onApplyField = null;
                }
            }

            Type lightning = FindType(LightningTypeName);
            if (lightning != null)
            {
                // FindMethod rejects a method that takes parameters, since UpdateLightning invokes
                // it with no arguments.
                updateExistingMethod = FindMethod(lightning, "UpdateExisting", StaticPublic);
            }
        }

        /// <summary>
        /// Writes one line listing each handle as OK or MISSING. It then writes whether the toggle
        /// is available and, if not, which required members are absent.
        /// </summary>
        private static void LogSummary()
        {
            Log.Info(
                "eve: CloudsPQS=" + Status(cloudsPqsType != null)
                + " enabled=" + Status(enabledProperty != null)
                + " celestialBody=" + Status(celestialBodyField != null)
                + " body=" + Status(bodyField != null)
                + " layer2D=" + Status(HasLayer2D)
                + " fadeFields=" + Status(HasFadeFields)
                + " onApply=" + Status(HasOnApply)
                + " lightningUpdate=" + Status(HasLightningUpdate));
            if (Ready)
            {
                Log.Info("eve: toggle available");
            }
            else
            {
                Log.Info("eve: toggle DISABLED (missing: " + MissingRequired + ")");
            }
        }

        private static string Status(bool ok)
        {
            return ok ? "OK" : "MISSING";
        }

        /// <summary>
        /// Scans every loaded assembly and returns the first one that defines the type, or null
        /// when the type is not loaded. GetType with throwOnError false returns null for an absent
        /// type, and the empty catch keeps one failing assembly from stopping the scan.
        /// </summary>
        private static Type FindType(string fullName)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                Assembly assembly = assemblies[i];
                if (assembly == null)
                {
                    continue;
                }
                try
                {
                    Type type = assembly.GetType(fullName, false);
                    if (type != null)
                    {
                        return type;
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// GetProperty throws AmbiguousMatchException when several properties share the name; that,
        /// like any other failure, becomes null.
        /// </summary>
        private static PropertyInfo FindProperty(Type type, string name, BindingFlags flags)
        {
            try
            {
                return type.GetProperty(name, flags);
            }
            catch
            {
                return null;
            }
        }

        private static FieldInfo FindField(Type type, string name, BindingFlags flags)
        {
            try
            {
                return type.GetField(name, flags);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// GetMethod also throws on ambiguous overloads; both that case and a method with
        /// parameters yield null.
        /// </summary>
        private static MethodInfo FindMethod(Type type, string name, BindingFlags flags)
        {
            try
            {
                MethodInfo method = type.GetMethod(name, flags);
                if (method == null || method.GetParameters().Length != 0)
                {
                    return null;
                }
                return method;
            }
            catch
            {
                return null;
            }
        }
    }
}
