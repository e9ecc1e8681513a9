using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using DangerousWaters;
using Host;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SeaTests
    {
        private const string Guid = "com.seafarer.dangerouswaters";

        [Fact]
        public void TheDeckWaterProbeLogsItsLineEveryFewSecondsAboard()
        {
            Session.NewWorld();
            var probe = Session.Setting(Guid, "Debug", "Watch the water against your deck");
            var every = Session.Setting(Guid, "Debug", "Water-against-deck reading every (s)");
            object wasProbe = probe.BoxedValue, wasEvery = every.BoxedValue;
            try
            {
                probe.BoxedValue = true;
                every.BoxedValue = 2f;
                string log = Session.Logged(() => { GameHost.Command("board"); GameHost.Command("wait 10.1"); });
                // Five readings in ten seconds, each the deck (y 1.00) over the swell (0.3 m either way) at five points.
                var lines = Regex.Matches(log, @"\| DECK WATER on 'BOAT NORVOTEC \(sloop\)' \(deck at y 1\.00\): bow \+(0\.[7-9]|1\.[0-3])\d m, fore \+[01]\.\d\d m, waist \+[01]\.\d\d m, aft \+[01]\.\d\d m, stern \+[01]\.\d\d m");
                Assert.Equal(5, lines.Count);
                Assert.Equal(5, Regex.Matches(log, "DECK WATER").Count);
                Assert.True(lines.Select(m => m.Value).Distinct().Count() > 1);
            }
            finally { probe.BoxedValue = wasProbe; every.BoxedValue = wasEvery; }
        }

        [Fact]
        public void KeepingTheSeaOutHoldsTheHullsClipVolumeUpAndGivesItBackWhenTurnedOff()
        {
            Session.NewWorld();
            var keep = Session.Setting(Guid, "Debug", "Keep the sea out of your hull");
            var clip = GameHost.World.Boat.GetComponentInChildren<Crest.RegisterClipSurfaceInput>();
            FieldInfo far = clip.GetType().GetField("_disableClipSurfaceWhenTooFarFromSurface", BindingFlags.Instance | BindingFlags.NonPublic);
            try
            {
                keep.BoxedValue = true;
                string log = Session.Logged(() => { GameHost.Command("board"); GameHost.Command("wait 2.5"); });
                Assert.Contains("the sea is kept out of 'BOAT NORVOTEC (sloop)'", log);
                Assert.False((bool)far.GetValue(clip));
                keep.BoxedValue = false;
                GameHost.Command("wait 2.5");
                Assert.True((bool)far.GetValue(clip));
            }
            finally { keep.BoxedValue = false; }
        }

        // A light shot falling into the sea: its splash asks for the "splash_light" recording
        // (DWSounds.Play, then GunSound.Play). Gives the log and the source playing that recording.
        private static string DropShot(out AudioSource played)
        {
            AudioSource found = null;
            string log = Session.Logged(() =>
            {
                var ball = new GameObject("test shot");
                ball.transform.position = new Vector3(0f, 3f, 80f);
                ball.AddComponent<Rigidbody>().velocity = Vector3.down * 20f;
                ball.AddComponent<DWCannonBall>().gunSize = 0.5f;
                for (int i = 0; i < 30 && found == null; i++)
                {
                    GameHost.Frames(1);
                    found = UnityEngine.Object.FindObjectsOfType<AudioSource>()
                        .FirstOrDefault(s => s.clip != null && s.clip.name == "splash_light");
                }
                Assert.Null(GameObject.Find("test shot"));
            });
            played = found;
            return log;
        }

        // The sound cache keeps misses as well as clips; a file laid down mid-session is only seen
        // by a fresh cache.
        private static void ForgetSounds() =>
            ((IDictionary)typeof(DangerousWatersPlugin).Assembly.GetType("DangerousWaters.DWSounds")
                .GetField("_clips", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();

        [Fact]
        public void AWavInTheSoundsFolderIsFoundAndPlayedAndAMissingOneFallsBackQuietly()
        {
            Session.NewWorld();
            // The folder of the running DLL, as DWPaths.PluginDir finds it.
            string dir = Path.Combine(Path.GetDirectoryName(typeof(DangerousWatersPlugin).Assembly.Location), "Sounds");
            string wav = Path.Combine(dir, "splash_light.wav");
            try
            {
                ForgetSounds();
                string log = DropShot(out AudioSource played);
                Assert.Null(played);
                Assert.Contains("Sounds: 'splash_light.wav' is not in the Sounds folder.", log);
                Assert.DoesNotContain("[Warning", log);
                Assert.DoesNotContain("[Error", log);

                // 0.1 s of 16-bit mono PCM at 8 kHz.
                Directory.CreateDirectory(dir);
                short[] pcm = Enumerable.Range(0, 800).Select(i => (short)(8000 * Math.Sin(i * 0.3))).ToArray();
                using (var w = new BinaryWriter(File.Create(wav)))
                {
                    w.Write("RIFF".ToCharArray()); w.Write(36 + pcm.Length * 2); w.Write("WAVE".ToCharArray());
                    w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)1);
                    w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
                    w.Write("data".ToCharArray()); w.Write(pcm.Length * 2);
                    foreach (short v in pcm) w.Write(v);
                }
                ForgetSounds();
                log = DropShot(out played);
                Assert.Contains("Sounds: 'splash_light.wav' loaded, 0.1s at 8000Hz.", log);
                Assert.NotNull(played);
                Assert.True(played.isPlaying);
                Assert.Equal(800, played.clip.samples);
                Assert.Equal("DW_GunReport", played.gameObject.name);
            }
            finally
            {
                if (File.Exists(wav)) File.Delete(wav);
                if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
                ForgetSounds();
            }
        }
    
        [Fact]
        public void ALooseGunInTheSeaSinksAndIsGoneFifteenMetresUnder()
        {
            GameObject gun = Guns.OverTheSide(0.2f, 40f).gameObject;
            string log = Session.Logged(() => GameHost.Command("wait 8"));
            Assert.Contains("Gun sink: 'DW_PREFAB_GunFalcon(Clone)' is in the sea at", log);
            Assert.Contains("Gun sink: 'DW_PREFAB_GunFalcon(Clone)' went down - gone 15 m under. She is gone.", log);
            Assert.True(gun == null);
        }
    }
}
