// One game session a test process, as the loader has it: the plug-ins load once into a game folder
// under a temporary directory; each test builds a fresh world and reads what the plug-ins log.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public static class Session
    {
        /// <summary>A fresh game folder each session, removed when the test process ends.</summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "dw-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>What the plug-ins logged while the loader started them.</summary>
        public static string BootLog { get; private set; }

        /// <summary>The loader runs before any test touches a plug-in's type, so the plug-ins are the
        /// copies it loads from the game folder under the temporary directory, without their bundles, so
        /// the code's own stand-ins for their art are what the tests see. The player's Sounds folder beside the
        /// main plug-in already holds these recordings (3 s each): the plug-in looks for each once a game.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Boot()
        {
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch (Exception) { } };
            string dir = Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "plugins", "DangerousWaters", "Sounds")).FullName;
            foreach (string n in "hms_rose_sailing hms_rose_capstan hms_rose_cabin falcon_1 falcon_2 falcon_3 splash_light".Split(' '))
                Wav(Path.Combine(dir, n + ".wav"), 3);
            BootLog = Logged(() => GameHost.Boot(Root, GameHost.PluginAssemblies, false));
        }

        /// <summary>A 16-bit mono PCM WAV of <paramref name="seconds"/> at 8 kHz.</summary>
        private static void Wav(string path, int seconds)
        {
            using var w = new BinaryWriter(File.Create(path));
            w.Write("RIFF".ToCharArray()); w.Write(36 + seconds * 16000); w.Write("WAVE".ToCharArray());
            w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)1);
            w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
            w.Write("data".ToCharArray()); w.Write(seconds * 16000);
            for (int i = 0; i < seconds * 8000; i++) w.Write((short)(6000 * Math.Sin(i * 0.2)));
        }

        /// <summary>Builds a fresh world and returns what was logged meanwhile.</summary>
        public static string NewWorld() => Logged(() => GameHost.NewWorld());

        /// <summary>What standard output received while <paramref name="act"/> ran (passed on to it, too).</summary>
        public static string Logged(Action act)
        {
            TextWriter old = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            try { act(); }
            finally { Console.SetOut(old); }
            old.Write(sw.ToString());
            return sw.ToString();
        }

        /// <summary>Runs <paramref name="act"/> with the main plug-in's given settings changed, then puts them back.</summary>
        public static void WithSettings(Action act, params (string section, string key, object value)[] settings)
        {
            var entries = new ConfigEntryBase[settings.Length];
            var was = new object[settings.Length];
            try
            {
                for (int i = 0; i < settings.Length; i++)
                {
                    entries[i] = Setting("com.seafarer.dangerouswaters", settings[i].section, settings[i].key);
                    was[i] = entries[i].BoxedValue;
                    entries[i].BoxedValue = settings[i].value;
                }
                act();
            }
            finally { for (int i = 0; i < settings.Length; i++) if (entries[i] != null) entries[i].BoxedValue = was[i]; }
        }

        public static ConfigEntryBase Setting(string guid, string section, string key) =>
            Chainloader.PluginInfos[guid].Instance.Config[new ConfigDefinition(section, key)];
    }
}
