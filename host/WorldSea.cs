// The example host's sea and weather, and its boats' sounds: the swell, the wind's strength and the way it blows, a storm
// made up near the player, a spell of loading, going below decks; on every boat the game's sound sources (hull wash,
// wave slam, bow crest, the sea, the wheel's creak) with blank placeholder clips, and her anchor with its winch.
using System;
using UnityEngine;

namespace Host
{
    public partial class World
    {
        /// <summary>The swell of a fresh world, trough to crest (m).</summary>
        private const float Swell = 0.6f;

        /// <summary>A fresh world's weather: the wind from the west, the swell up, no storm, not loading, nobody below.</summary>
        private static void BuildWeather(GameObject game)
        {
            game.AddComponent<Wind>();
            Wind.currentWind = new Vector3(10f, 0f, 0f);
            game.AddComponent<WeatherStorms>();
            OceanHeight.swellHeight = Swell;
            GameState.indoors = GameState.loadingScenes = GameState.currentlyLoading = false;
        }

        /// <summary>A boat's sounds, each an AudioSource with a blank clip on the game's component that drives it: the
        /// wash along both sides, the slam and crest at her bow, the sea at her rail, the wheel aft; and her anchor's
        /// rope on the winch at her bow.</summary>
        private static void BuildSounds(GameObject boat)
        {
            Voice<HullSplash8>(boat, "hull splash", new Vector3(1.5f, 0f, 0f), "hull wash");
            Voice<HullSplash4>(boat, "hull splash 4", new Vector3(-1.5f, 0f, 0f), "hull wash");
            Voice<AnimSplash>(boat, "bow slam", new Vector3(0f, 0f, 4.5f), "slam");
            Voice<BoatSplashCrest>(boat, "bow crest", new Vector3(0f, 0.3f, 4.5f), "crest splash");
            Voice<WaveSound>(boat, "wave sound", new Vector3(0f, 1f, 0f), "sea");
            GameObject wheel = Voice<GPButtonSteeringWheel>(boat, "steering wheel", new Vector3(0f, 1.6f, -3.2f), "wheel creak");
            wheel.AddComponent<BoxCollider>().size = new Vector3(0.8f, 0.8f, 0.2f);
            GameObject winch = Child(boat, "anchor winch");
            winch.transform.localPosition = new Vector3(0.6f, 1.3f, 3.3f);
            winch.AddComponent<BoxCollider>().size = new Vector3(0.6f, 0.6f, 0.6f);
            RopeControllerAnchor anchor = winch.AddComponent<RopeControllerAnchor>();
            anchor.currentLength = 1f;
            winch.AddComponent<GPButtonRopeWinch>().rope = anchor;
        }

        private static GameObject Voice<T>(GameObject boat, string name, Vector3 at, string clip) where T : Component
        {
            GameObject go = Child(boat, name);
            go.transform.localPosition = at;
            go.AddComponent<AudioSource>().clip = AudioClip.Create(clip, 44100, 1, 44100, false);
            go.AddComponent<T>();
            return go;
        }

        /// <summary>The sail's wind pushes at the middle of its canvas, high over the deck.</summary>
        private static void BuildWindCenter(Sail sail)
        {
            sail.windcenter = Child(sail.gameObject, "windcenter").transform;
            sail.windcenter.localPosition = new Vector3(0f, 4.5f, -2f);
        }
    }

    public static partial class GameHost
    {
        /// <summary>"wind KNOTS [DEGREES]": its strength, and the compass bearing it blows from (0 from +z, 90 from +x);
        /// without a bearing it keeps its way.</summary>
        private static void SetWind(string[] w)
        {
            Vector3 way = Wind.currentWind.sqrMagnitude > 0f ? Wind.currentWind.normalized : Vector3.right;
            if (w.Length > 2) way = Quaternion.Euler(0f, F(w[2]), 0f) * Vector3.back;
            Wind.currentWind = way * F(w[1]);
        }

        /// <summary>"storm METRES [DEGREES]": a storm made up this far from the player's boat, on this bearing (to windward
        /// without one); "storm off" clears it away.</summary>
        private static void Storm(string[] w)
        {
            GameObject old = GameObject.Find("storm");
            if (old != null) UnityEngine.Object.DestroyImmediate(old);
            if (w[1] == "off") { WeatherStorms.instance.SetStorm(null); return; }
            Vector3 way = w.Length > 2 ? Quaternion.Euler(0f, F(w[2]), 0f) * Vector3.forward : -Wind.currentWind.normalized;
            GameObject storm = World.Child(World.ShiftingWorld, "storm");
            storm.transform.position = World.Boat.transform.position + way * F(w[1]);
            WeatherStorms.instance.SetStorm(storm.transform);
            Console.Out.WriteLine("[Host] A storm makes up " + w[1] + " m off, at " + storm.transform.position);
        }

        /// <summary>"loading SECONDS": the game leaves play and loads for this long, then plays again.</summary>
        private static void Loading(string[] w)
        {
            GameState.playing = false;
            GameState.loadingScenes = GameState.currentlyLoading = true;
            Command("wait " + w[1]);
            GameState.loadingScenes = GameState.currentlyLoading = false;
            GameState.playing = true;
            Frames(1);
        }

        /// <summary>"below" / "deck": the player goes down the cabin hatch into her cabin, or back up on deck, riding her.</summary>
        private static void Below(bool below)
        {
            Transform boat = World.Boat.transform;
            World.Ride(boat, boat.TransformPoint(below ? World.CabinHatch.transform.localPosition + Vector3.down * 1.5f : Vector3.up), boat.rotation);
            GameState.indoors = below;
            Frames(1);
        }
    }
}
