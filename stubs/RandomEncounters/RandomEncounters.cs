// Stand-in for another plug-in (RandomEncounters) that the main plug-in looks up by reflection:
// a registry of named encounters, with the "Dense Fog" that rolls a fog bank in when triggered.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace RandomEncounters
{
    [BepInPlugin("stand-in.randomencounters", "RandomEncounters", "1.0.0")]
    public class RandomEncountersPlugin : BaseUnityPlugin
    {
        private void Awake() => API.EncounterRegistry.Register(new API.Encounter("Dense Fog", 0.06f));

        // The fog of an active encounter climbs to its density over a minute.
        private void Update()
        {
            foreach (API.Encounter e in API.EncounterRegistry.All)
                if (e.IsActive && RenderSettings.fogDensity < e.density)
                    RenderSettings.fogDensity = Mathf.Min(e.density, RenderSettings.fogDensity + e.density * Time.deltaTime / 60f);
        }
    }
}

namespace RandomEncounters.API
{
    public class Encounter
    {
        public string Name { get; }
        public bool IsActive { get; private set; }
        internal readonly float density;

        public Encounter(string name, float density) { Name = name; this.density = density; }

        public void Trigger()
        {
            IsActive = true;
            RenderSettings.fog = true;
        }
    }

    public static class EncounterRegistry
    {
        internal static readonly List<Encounter> All = new List<Encounter>();

        public static void Register(Encounter e) { if (GetByName(e.Name) == null) All.Add(e); }
        public static Encounter GetByName(string name) => All.Find(e => e.Name == name);
    }
}
