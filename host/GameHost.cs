// The example host: does the mod loader's part (loads every [BepInPlugin] class of the two plug-in
// assemblies onto its own object) and the game's (builds the world, loads the scene, runs frames
// and takes typed commands).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    public static partial class GameHost
    {
        /// <summary>The plug-in assemblies the loader finds in its plugins folder: the two plug-ins, then the
        /// stand-ins for the other plug-ins they look up.</summary>
        public static readonly string[] PluginAssemblies = { "DangerousWaters", "NorvotecHatchFix", "LeRequin", "AutoSails", "RandomEncounters" };

        public static string Root { get; private set; }
        public static World World { get; private set; }

        /// <summary>The loader's part, once a process: the game folder laid out under <paramref name="root"/>,
        /// each plug-in copied into BepInEx/plugins/NAME and loaded from there, each plug-in class
        /// registered and woken on its own kept object; the main plug-in's bundles laid beside it unless
        /// <paramref name="bundles"/> is false.</summary>
        public static void Boot(string root) => Boot(root, PluginAssemblies);

        public static void Boot(string root, string[] plugins, bool bundles = true)
        {
            if (Root != null) return;
            Root = Path.GetFullPath(root);
            Paths.SetRoot(Path.Combine(Root, "BepInEx"));
            Application.persistentDataPath = Path.Combine(Root, "save");
            Directory.CreateDirectory(Application.persistentDataPath);
            foreach (string name in plugins)
            {
                string dir = Path.Combine(Paths.PluginPath, name);
                Directory.CreateDirectory(dir);
                string dll = Path.Combine(dir, name + ".dll");
                File.Copy(Path.Combine(AppContext.BaseDirectory, "plugins", name + ".dll"), dll, true);
                if (name == "DangerousWaters") Bundles.Install(dir, bundles);
                Assembly asm = Assembly.LoadFrom(dll);
                foreach (Type type in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    var holder = new GameObject(meta.Name);
                    UnityEngine.Object.DontDestroyOnLoad(holder);
                    var plugin = (BaseUnityPlugin)holder.AddComponent(type);
                    Chainloader.PluginInfos[meta.GUID] = plugin.Info;
                    Console.Out.WriteLine("[Host] Loaded " + meta.Name + " " + meta.Version + " (" + meta.GUID + ")");
                }
            }
        }

        /// <summary>The game's part: a fresh world, then the scene loads.</summary>
        public static World NewWorld()
        {
            EngineLoop.UnloadScene();
            World = World.Build();
            SceneManager.LoadScene("island");
            EngineLoop.Frame(Time.fixedDeltaTime);
            return World;
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) EngineLoop.Frame(Time.fixedDeltaTime);
        }

        /// <summary>Runs one typed command; false on "quit".</summary>
        public static bool Command(string line)
        {
            string[] w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) return true;
            switch (w[0])
            {
                case "quit": return false;
                case "frames": Frames(int.Parse(w[1])); break;
                case "wait": Frames(Mathf.CeilToInt(float.Parse(w[1], CultureInfo.InvariantCulture) / Time.fixedDeltaTime)); break;
                case "key":
                    foreach (KeyCode k in Keys(w[1])) Input.Press(k, true);
                    Frames(1);
                    break;
                case "hold": foreach (KeyCode k in Keys(w[1])) Input.Press(k, false); break;
                case "release": foreach (KeyCode k in Keys(w[1])) Input.Release(k); break;
                case "time": Sun.sun.localTime = F(w[1]); break;
                case "wind": SetWind(w); break;
                case "go": World.Boat.transform.position = World.ShiftingWorld.transform.position + new Vector3(F(w[1]), 0f, F(w[2])); Frames(1); break;
                case "board": Board(line.Trim().Substring(5).Trim()); break;
                case "leave":
                    // Ashore beside the boat: six metres off her starboard side.
                    World.Ride(null, World.Boat.transform.position + World.Boat.transform.right * 6f + Vector3.up, World.Player.transform.rotation);
                    Frames(1);
                    break;
                case "save": SaveLoadManager.instance.SaveGame(); break;
                case "load": SaveLoadManager.instance.LoadGame(); Frames(1); break;
                case "gold": Console.Out.WriteLine("[Host] Gold: " + string.Join(", ", PlayerGold.currency)); break;
                case "look":
                    GameObject target = GameObject.Find(line.Trim().Substring(5));
                    if (target == null) { Console.Out.WriteLine("[Host] Nothing named " + line.Trim().Substring(5)); break; }
                    World.Camera.transform.LookAt(target.transform.position);
                    Frames(1);
                    Shows();
                    break;
                case "click": Input.Press(KeyCode.Mouse0, true); Frames(1); break;
                // (guns' commands)
                case "stand": Stand(line.Trim().Substring(6)); break;
                case "place": Place(w); break;
                case "way": Way(w[1]); break;

                // (world's commands)
                case "fit": World.Fit(line.Trim().Substring(4)); break;
                case "open": World.OpenCrate(); break;
                case "take": World.Take(); break;
                case "read": World.Read(); break;

                // (sea's commands)
                case "swell": OceanHeight.swellHeight = F(w[1]); break;
                case "storm": Storm(w); break;
                case "loading": Loading(w); break;
                case "below": case "deck": Below(w[0] == "below"); break;

                default: Console.Out.WriteLine("[Host] Unknown command: " + line); break;
            }
            return true;
        }

        /// <summary>What the pointer shows on screen, printed.</summary>
        private static void Shows()
        {
            string text = World.Camera.GetComponent<GoPointer>().Shown;
            Console.Out.WriteLine(text == "" ? "[Host] The pointer shows nothing" : "[Host] The pointer shows: " + text.Replace("\n", " | "));
        }

        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private static IEnumerable<KeyCode> Keys(string combo) =>
            combo.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim().All(char.IsDigit) ? "Alpha" + k.Trim() : k.Trim(), true));
    }
}
