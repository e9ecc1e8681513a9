using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace DangerousWaters
{
    // The game floats every item that goes into the sea, a 400 kg gun included. A gun of ours that
    // is not nailed down, not in a hand and not aboard, and finds herself under the surface, sinks
    // like iron instead, and is taken away once she is fifteen metres under, or after a minute
    // lying more than two metres under in shallow water.
    internal static class DWGunSink
    {
        /// <summary>
        /// A missing config entry means on, as the setting ships.
        /// </summary>
        private static bool On { get { return DWConfig.GunsSink == null || DWConfig.GunsSink.Value; } }

        // Metres a second: about what a lump of iron makes through water.
        private const float SinkSpeed = 3f;
        private const float GoneAt = 15f;
        private const float LyingAt = 2f;
        private const float LyingFor = 60f;
        // An origin up to this far above the surface is a gun afloat, not one on a quay.
        private const float Afloat = 0.5f;

        // Each gun watched keeps her own sea sampler, since a reading answers the previous aim.
        private sealed class Watch
        {
            internal readonly OceanSampler sea = new OceanSampler();
            // Below zero: not lying more than two metres under.
            internal float deepSince = -1f;
        }

        private static readonly Dictionary<int, Watch> _watch = new Dictionary<int, Watch>();
        private static readonly List<DWGunItem> _sinking = new List<DWGunItem>();
        private static float _next;

        /// <summary>
        /// Null when the game has no such field, and then no gun counts as nailed.
        /// </summary>
        private static readonly FieldInfo NailedF = typeof(ShipItem).GetField("nailed", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Every frame: the guns going down are pushed down. Twice a second every gun is looked at
        /// against the sea under her.
        /// </summary>
        internal static void Tick()
        {
            if (!On) { _sinking.Clear(); return; }
            try
            {
                for (int i = _sinking.Count - 1; i >= 0; i--)
                {
                    DWGunItem g = _sinking[i];
                    if (g == null || Stays(g)) { _sinking.RemoveAt(i); continue; }
                    Push(g);
                }
                if (Time.time < _next) return;
                _next = Time.time + 0.5f;
                Look();
            }
            catch (Exception e) { if (Time.frameCount % 600 == 0) DWLog.Warn("Gun sink: " + e.Message); }
        }

        // Nailed down, in a hand, or aboard a boat: she stays where she is.
        private static bool Stays(DWGunItem g)
        {
            if (g.currentActualBoat != null || DWNativeItem.IsHeld(g.gameObject)) return true;
            return NailedF != null && NailedF.FieldType == typeof(bool) && (bool)NailedF.GetValue(g);
        }

        private static void Look()
        {
            var live = new HashSet<int>();
            foreach (DWGunItem g in UnityEngine.Object.FindObjectsOfType<DWGunItem>())
            {
                if (g == null) continue;
                int id = g.GetInstanceID();
                live.Add(id);
                if (Stays(g)) continue;
                Watch w;
                if (!_watch.TryGetValue(id, out w)) { w = new Watch(); _watch[id] = w; }
                float sea;
                // No reading, no judgement.
                if (!w.sea.TryGetHeight(g.transform.position, out sea)) continue;
                float under = sea - g.transform.position.y;
                if (under < -Afloat) { w.deepSince = -1f; continue; }

                if (!_sinking.Contains(g))
                {
                    _sinking.Add(g);
                    DWLog.Info("Gun sink: '" + g.gameObject.name + "' is in the sea at " + g.transform.position.ToString("F1") + " - she sinks like iron.");
                }
                if (under > GoneAt) { Remove(g, "gone " + GoneAt.ToString("0") + " m under"); continue; }
                if (under <= LyingAt) { w.deepSince = -1f; continue; }
                if (w.deepSince < 0f) w.deepSince = Time.time;
                else if (Time.time - w.deepSince >= LyingFor)
                    Remove(g, "a minute lying " + under.ToString("0.0") + " m under");
            }
            // Forget the guns no longer in the world.
            var gone = new List<int>();
            foreach (int id in _watch.Keys) if (!live.Contains(id)) gone.Add(id);
            foreach (int id in gone) _watch.Remove(id);
        }

        // The body that moves her: the game's item rigidbody when she has one, else herself. A
        // free body is given a sinking speed; anything else is moved down until it meets the
        // bottom.
        private static void Push(DWGunItem g)
        {
            Transform body = g.itemRigidbodyC != null ? g.itemRigidbodyC.transform : g.transform;
            Rigidbody rb = body.GetComponent<Rigidbody>();
            if (rb != null && !rb.isKinematic) { rb.velocity = Vector3.down * SinkSpeed; return; }
            float step = SinkSpeed * Time.deltaTime;
            // Anything solid just under her but her own parts is the bottom. Layer 2 is Unity's
            // Ignore Raycast layer.
            foreach (RaycastHit h in Physics.RaycastAll(body.position, Vector3.down, step + 0.05f, ~Physics.IgnoreRaycastLayer, QueryTriggerInteraction.Ignore))
                if (h.collider != null && !h.collider.transform.IsChildOf(g.transform) && !h.collider.transform.IsChildOf(body)) return;
            body.position += Vector3.down * step;
        }

        private static void Remove(DWGunItem g, string why)
        {
            DWLog.Info("Gun sink: '" + g.gameObject.name + "' went down - " + why + ". She is gone.");
            _sinking.Remove(g);
            _watch.Remove(g.GetInstanceID());
            DWNativeItem.Discard(g.gameObject);
        }
    }
}
