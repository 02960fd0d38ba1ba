/*
 * Stand-in for the game's own assembly (Assembly-CSharp), not the game: the add-on attribute, the
 * scene and skin the example sets, game events, the bodies, vessel and map camera the example
 * builds, screen messages written to standard output, and the set of held input locks.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup
    {
        Instantly,
        MainMenu,
        SpaceCentre,
        TrackingStation,
        Flight
    }

    public readonly Startup startup;
    public readonly bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

public static class KSPUtil
{
    // Set by the example to the game root, ending in a separator.
    public static string ApplicationRootPath = "";
}

public enum GameScenes
{
    LOADING,
    MAINMENU,
    SPACECENTER,
    FLIGHT,
    TRACKSTATION
}

public static class HighLogic
{
    public static GameScenes LoadedScene = GameScenes.LOADING;
    public static GUISkin Skin = new GUISkin();
}

public delegate void Callback();

public class EventVoid
{
    public delegate void OnEvent();

    private readonly List<OnEvent> handlers = new List<OnEvent>();

    public void Add(OnEvent handler)
    {
        handlers.Add(handler);
    }

    public void Remove(OnEvent handler)
    {
        handlers.Remove(handler);
    }

    // Calls a copy of the list, so a handler may add or remove handlers.
    public void Fire()
    {
        foreach (OnEvent handler in handlers.ToArray())
        {
            handler();
        }
    }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);

    private readonly List<OnEvent> handlers = new List<OnEvent>();

    public void Add(OnEvent handler)
    {
        handlers.Add(handler);
    }

    public void Remove(OnEvent handler)
    {
        handlers.Remove(handler);
    }

    public void Fire(T data)
    {
        foreach (OnEvent handler in handlers.ToArray())
        {
            handler(data);
        }
    }
}

public static class GameEvents
{
    public static readonly EventVoid OnMapExited = new EventVoid();
    public static readonly EventData<Vessel> onVesselChange = new EventData<Vessel>();
    public static readonly EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>();
    public static readonly EventVoid onGUIApplicationLauncherReady = new EventVoid();
    public static readonly EventData<GameScenes> onGUIApplicationLauncherUnreadifying = new EventData<GameScenes>();
}

public class CelestialBody
{
    public string bodyName;
}

public class Vessel
{
    public CelestialBody mainBody;
}

public static class FlightGlobals
{
    public static List<CelestialBody> Bodies = new List<CelestialBody>();
    public static Vessel ActiveVessel;
    public static CelestialBody currentMainBody;

    public static CelestialBody GetHomeBody()
    {
        return Planetarium.fetch == null ? null : Planetarium.fetch.Home;
    }
}

public class Planetarium
{
    public static Planetarium fetch;
    public CelestialBody Home;
}

public static class MapView
{
    public static bool MapIsEnabled;
}

public class PlanetariumCamera
{
    public static PlanetariumCamera fetch;
    public MapObject target;
}

public class MapObject
{
    public enum ObjectType
    {
        Generic,
        CelestialBody,
        Vessel
    }

    public ObjectType type;
    public CelestialBody celestialBody;
    public Vessel vessel;
}

public enum ScreenMessageStyle
{
    UPPER_LEFT
}

public static class ScreenMessages
{
    public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        Console.WriteLine("[MSG] " + message);
    }
}

[Flags]
public enum ControlTypes : ulong
{
    ALLBUTCAMERAS = 1
}

public static class InputLockManager
{
    // The ids of the held locks, in order.
    public static readonly SortedDictionary<string, ControlTypes> Locks = new SortedDictionary<string, ControlTypes>(StringComparer.Ordinal);

    public static void SetControlLock(ControlTypes controls, string lockID)
    {
        Locks[lockID] = controls;
    }

    public static void RemoveControlLock(string lockID)
    {
        Locks.Remove(lockID);
    }
}
