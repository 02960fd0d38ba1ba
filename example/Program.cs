/*
 * Does the game's part for the add-on: builds a small solar system, loads the add-on (and the EVE
 * stand-in unless --no-eve), creates its KSPAddon classes per scene as the game does, and runs
 * frames from the commands it reads on standard input, one a line.
 * Usage: VolumetricsPerformance.Example GAME_ROOT [--no-eve] < commands.txt
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

using KSP.UI.Screens;
using UnityEngine;

namespace VolumetricsPerformance.Example
{
    internal static class Program
    {
        private static readonly Dictionary<KSPAddon.Startup, GameScenes> StartupScenes = new Dictionary<KSPAddon.Startup, GameScenes>
        {
            { KSPAddon.Startup.MainMenu, GameScenes.MAINMENU },
            { KSPAddon.Startup.SpaceCentre, GameScenes.SPACECENTER },
            { KSPAddon.Startup.TrackingStation, GameScenes.TRACKSTATION },
            { KSPAddon.Startup.Flight, GameScenes.FLIGHT }
        };

        private static readonly List<Type> addonTypes = new List<Type>();
        private static readonly HashSet<Type> createdOnce = new HashSet<Type>();
        private static readonly List<GameObject> sceneAddons = new List<GameObject>();
        private static bool eve = true;

        private static int Main(string[] args)
        {
            string root = null;
            foreach (string arg in args)
            {
                if (arg == "--no-eve")
                {
                    eve = false;
                }
                else
                {
                    root = arg;
                }
            }
            if (root == null)
            {
                Console.Error.WriteLine("usage: VolumetricsPerformance.Example GAME_ROOT [--no-eve]");
                return 2;
            }
            Directory.CreateDirectory(root);
            KSPUtil.ApplicationRootPath = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            CelestialBody kerbin = new CelestialBody { bodyName = "Kerbin" };
            FlightGlobals.Bodies.Add(kerbin);
            FlightGlobals.Bodies.Add(new CelestialBody { bodyName = "Mun" });
            FlightGlobals.Bodies.Add(new CelestialBody { bodyName = "Duna" });
            Planetarium.fetch = new Planetarium { Home = kerbin };
            FlightGlobals.ActiveVessel = new Vessel { mainBody = kerbin };
            FlightGlobals.currentMainBody = kerbin;
            PlanetariumCamera.fetch = new PlanetariumCamera { target = BodyTarget(kerbin) };
            ApplicationLauncher.Instance = new ApplicationLauncher();
            if (eve)
            {
                Assembly.Load("EveStandIn");
                EveSide.Load(kerbin);
            }

            foreach (Type type in Assembly.Load("VolumetricsPerformance").GetTypes())
            {
                if (!type.IsAbstract && type.GetCustomAttribute<KSPAddon>() != null)
                {
                    addonTypes.Add(type);
                }
            }
            CreateAddons(addon => addon.startup == KSPAddon.Startup.Instantly);
            LoadScene(GameScenes.MAINMENU);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                Console.WriteLine("> " + line);
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words[0] == "quit")
                {
                    break;
                }
                try
                {
                    if (Run(words[0], words.Skip(1).ToArray(), line.Substring(words[0].Length).Trim()))
                    {
                        Frame();
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
            DestroySceneAddons();
            return 0;
        }

        // Runs one command; true when a frame should follow it.
        private static bool Run(string command, string[] args, string rest)
        {
            switch (command)
            {
                case "scene":
                    GameScenes scene = Parse<GameScenes>(One(args));
                    if (scene == GameScenes.LOADING)
                    {
                        throw new ArgumentException("bad scene 'LOADING'");
                    }
                    LoadScene(scene);
                    return true;
                case "frame":
                    int frames = args.Length == 0 ? 1 : Number(One(args));
                    for (int i = 0; i < frames; i++)
                    {
                        Frame();
                    }
                    return false;
                case "key":
                    if (args.Length == 0)
                    {
                        throw new ArgumentException("key needs a KEY");
                    }
                    Input.Press(Parse<KeyCode>(args[0]), args.Skip(1).Select(Parse<KeyCode>).ToArray());
                    return true;
                case "button":
                    ApplicationLauncherButton button = Button();
                    if (Choice(args, "left", "right"))
                    {
                        button.Click();
                    }
                    else
                    {
                        button.RightClick();
                    }
                    return true;
                case "hover":
                    Button().Hover(Choice(args, "on", "off"));
                    return true;
                case "mouse":
                    Vector2 mouse = Pair(args);
                    Input.mousePosition = new Vector3(mouse.x, mouse.y, 0f);
                    return true;
                case "click":
                    if (rest.Length == 0)
                    {
                        throw new ArgumentException("click needs a TEXT");
                    }
                    GUI.PendingPress = rest;
                    return true;
                case "drag":
                    GUI.PendingDrag = Pair(args);
                    return true;
                case "map":
                    MapView.MapIsEnabled = Choice(args, "on", "off");
                    if (!MapView.MapIsEnabled)
                    {
                        GameEvents.OnMapExited.Fire();
                    }
                    return true;
                case "target":
                    string name = One(args);
                    PlanetariumCamera.fetch.target = name == "vessel" ? new MapObject { type = MapObject.ObjectType.Vessel, vessel = FlightGlobals.ActiveVessel }
                        : name == "none" ? new MapObject { type = MapObject.ObjectType.Generic }
                        : BodyTarget(Body(name));
                    return true;
                case "vessel":
                    FlightGlobals.ActiveVessel.mainBody = Body(One(args));
                    FlightGlobals.currentMainBody = FlightGlobals.ActiveVessel.mainBody;
                    GameEvents.onVesselChange.Fire(FlightGlobals.ActiveVessel);
                    return true;
                case "apply":
                    NeedEve();
                    EveSide.Apply();
                    return true;
                case "enable":
                    NeedEve();
                    Console.WriteLine("enabled " + EveSide.Enable(Body(One(args)).bodyName) + " layers");
                    return true;
                case "state":
                    State();
                    return false;
                case "screen":
                    foreach (string drawn in GUI.Drawn)
                    {
                        Console.WriteLine(drawn);
                    }
                    if (GUI.Drawn.Count == 0)
                    {
                        Console.WriteLine("nothing drawn");
                    }
                    return false;
                default:
                    throw new ArgumentException("unknown command '" + command + "'");
            }
        }

        // One frame of the player loop; a press or drag that no control took is reported.
        private static void Frame()
        {
            PlayerLoop.RunFrame();
            if (GUI.PendingPress != null)
            {
                Console.WriteLine("error: no control \"" + GUI.PendingPress + "\" was drawn");
                GUI.PendingPress = null;
            }
            if (GUI.PendingDrag.HasValue)
            {
                Console.WriteLine("error: no window was drawn to drag");
                GUI.PendingDrag = null;
            }
        }

        // As the game does: the old scene's add-ons go, then the new scene's are created.
        private static void LoadScene(GameScenes scene)
        {
            GameEvents.onGameSceneLoadRequested.Fire(scene);
            ApplicationLauncher.Ready = false;
            GameEvents.onGUIApplicationLauncherUnreadifying.Fire(scene);
            DestroySceneAddons();
            HighLogic.LoadedScene = scene;
            CreateAddons(addon => StartupScenes.TryGetValue(addon.startup, out GameScenes target) && target == scene);
            ApplicationLauncher.Ready = true;
            GameEvents.onGUIApplicationLauncherReady.Fire();
        }

        private static void CreateAddons(Func<KSPAddon, bool> forScene)
        {
            foreach (Type type in addonTypes)
            {
                KSPAddon addon = type.GetCustomAttribute<KSPAddon>();
                if (!forScene(addon) || addon.once && !createdOnce.Add(type))
                {
                    continue;
                }
                GameObject go = new GameObject(type.Name);
                if (!addon.once)
                {
                    sceneAddons.Add(go);
                }
                go.AddComponent(type);
            }
        }

        private static void DestroySceneAddons()
        {
            foreach (GameObject go in sceneAddons)
            {
                UnityEngine.Object.Destroy(go);
            }
            sceneAddons.Clear();
        }

        private static void State()
        {
            if (eve)
            {
                EveSide.State().ForEach(Console.WriteLine);
            }
            else
            {
                Console.WriteLine("layers: none (EVE not loaded)");
            }
            ApplicationLauncherButton button = ApplicationLauncher.Instance.Buttons.LastOrDefault();
            Texture2D icon = button == null ? null : button.Texture;
            Console.WriteLine(icon == null ? "button: none" : "button: icon=" + icon.width + "x" + icon.height +
                " fill=" + icon.GetPixel(icon.width / 2, icon.height / 2) + " border=" + icon.GetPixel(0, 0));
            Console.WriteLine("locks: " + (InputLockManager.Locks.Count == 0 ? "none" : string.Join(", ", InputLockManager.Locks.Keys)));
        }

        private static ApplicationLauncherButton Button()
        {
            ApplicationLauncherButton button = ApplicationLauncher.Instance.Buttons.LastOrDefault();
            if (button == null)
            {
                throw new InvalidOperationException("no launcher button");
            }
            return button;
        }

        private static MapObject BodyTarget(CelestialBody body)
        {
            return new MapObject { type = MapObject.ObjectType.CelestialBody, celestialBody = body };
        }

        private static CelestialBody Body(string name)
        {
            CelestialBody body = FlightGlobals.Bodies.Find(b => b.bodyName == name);
            if (body == null)
            {
                throw new ArgumentException("no body '" + name + "'");
            }
            return body;
        }

        private static void NeedEve()
        {
            if (!eve)
            {
                throw new InvalidOperationException("EVE is not loaded (--no-eve)");
            }
        }

        private static T Parse<T>(string text) where T : struct
        {
            if (!Enum.TryParse(text, true, out T value) || !Enum.IsDefined(typeof(T), value))
            {
                throw new ArgumentException("bad " + typeof(T).Name + " '" + text + "'");
            }
            return value;
        }

        private static string One(string[] args)
        {
            if (args.Length != 1)
            {
                throw new ArgumentException("expected one argument");
            }
            return args[0];
        }

        // True for the first word, false for the second.
        private static bool Choice(string[] args, string first, string second)
        {
            string word = One(args);
            if (word != first && word != second)
            {
                throw new ArgumentException("expected " + first + " or " + second + ", not '" + word + "'");
            }
            return word == first;
        }

        private static int Number(string text)
        {
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) || value < 1)
            {
                throw new ArgumentException("bad number '" + text + "'");
            }
            return value;
        }

        private static Vector2 Pair(string[] args)
        {
            if (args.Length != 2 || !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
                !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
            {
                throw new ArgumentException("expected two numbers");
            }
            return new Vector2(x, y);
        }
    }
}
