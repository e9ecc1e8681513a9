using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace DangerousWaters
{
    // The sea against your deck. Two jobs, each behind its own setting:
    //  - the probe samples the real sea at five points along your hull and says how far it stands
    //    below your planking, so water drawn on the deck by the splash effects can be told from
    //    water that is truly there. It changes nothing.
    //  - the keeper holds up Crest's clip volume on your hull at any distance from the surface,
    //    where Crest would switch it off more than a metre away; turned off, it gives Crest its
    //    own setting back.
    internal static class DWDeckWater
    {
        private static bool ProbeOn { get { return DWConfig.DeckWaterProbe != null && DWConfig.DeckWaterProbe.Value; } }
        private static bool KeepOn { get { return DWConfig.KeepSeaOutOfHull != null && DWConfig.KeepSeaOutOfHull.Value; } }
        private static float Every { get { return DWConfig.DeckWaterEvery != null ? DWConfig.DeckWaterEvery.Value : 3f; } }

        // ---------------------------------------------------------------- the probe

        private static readonly string[] Where = { "bow", "fore", "waist", "aft", "stern" };
        private static readonly float[] Along = { +1.0f, +0.5f, 0f, -0.5f, -1f };
        // One sampler a point, since a reading answers the previous aim.
        private static readonly OceanSampler[] _sea = { new OceanSampler(), new OceanSampler(), new OceanSampler(), new OceanSampler(), new OceanSampler() };
        private static float _nextProbe;
        private static bool _aimed;
        // The readings are taken this long after the samplers are aimed at the five points.
        private const float Settle = 0.25f;

        // ---------------------------------------------------------------- the keeper

        private const string ClipType = "RegisterClipSurfaceInput";
        private const string ClipField = "_disableClipSurfaceWhenTooFarFromSurface";
        // Each clip volume held up, with Crest's own value to give back.
        private static readonly Dictionary<Component, bool> _held = new Dictionary<Component, bool>();
        private static Transform _heldOn;
        private static float _nextKeep;

        internal static void Tick()
        {
            try
            {
                if (Time.time >= _nextKeep) { _nextKeep = Time.time + 2f; Keep(); }
                if (!ProbeOn) { _aimed = false; return; }
                if (Time.time < _nextProbe) return;
                Probe();
            }
            catch (Exception e) { DWLog.Warn("Deck water: " + e.Message); }
        }

        /// <summary>
        /// Deck height is the first solid part of your own boat straight under the camera. The five
        /// points run from bow to stern along her keel line at that height; the sea is sampled under
        /// each. First the samplers are aimed, a quarter second later they are read, and one line
        /// is logged - or nothing, if any point had no answer.
        /// </summary>
        private static void Probe()
        {
            Transform root = GameState.currentBoat != null ? DWGunSaves.BoatRootOf(GameState.currentBoat) : null;
            Camera cam = Camera.main;
            Vector3[] at;
            float deck;
            if (root == null || cam == null || !Points(root, cam, out at, out deck))
            {
                _aimed = false;
                _nextProbe = Time.time + Every;
                return;
            }

            float[] sea = new float[at.Length];
            bool all = true;
            for (int i = 0; i < at.Length; i++)
                if (!_sea[i].TryGetHeight(at[i], out sea[i])) all = false;
            if (!_aimed)
            {
                _aimed = true;
                _nextProbe = Time.time + Settle;
                return;
            }
            _aimed = false;
            _nextProbe = Time.time + Mathf.Max(Settle, Every - Settle);
            // Say nothing rather than say zero.
            if (!all) return;

            string line = "";
            float worst = float.MaxValue;
            for (int i = 0; i < at.Length; i++)
            {
                float clear = deck - sea[i];
                if (clear < worst) worst = clear;
                line += (i > 0 ? ", " : "") + Where[i] + " " + clear.ToString("+0.00;-0.00") + " m";
            }
            DWLog.Info("DECK WATER on '" + root.name + "' (deck at y " + deck.ToString("0.00") + "): " + line
                + " (the sea's clearance under your planking; negative = the sea above it)"
                + (worst < 0f ? " - THE SEA IS ON YOUR DECK." : "."));
        }

        private static bool Points(Transform root, Camera cam, out Vector3[] at, out float deck)
        {
            at = null;
            deck = 0f;
            float lo, hi;
            string how;
            if (!DWNerveScan.VisibleHullSpan(root, out lo, out hi, out how)) return false;

            // The planking under your feet: the nearest solid collider of this boat below the eye.
            bool found = false;
            float nearest = float.MaxValue;
            foreach (RaycastHit h in Physics.RaycastAll(cam.transform.position, Vector3.down, 10f, ~Physics.IgnoreRaycastLayer, QueryTriggerInteraction.Ignore))
            {
                if (h.collider == null || h.distance >= nearest) continue;
                if (DWGunSaves.BoatRootOf(h.collider.transform) != root) continue;
                nearest = h.distance;
                deck = h.point.y;
                found = true;
            }
            if (!found) return false;

            Vector3 bow = DWRig.BowDirLocal(root, out how);
            if (bow.sqrMagnitude < 0.5f) bow = Vector3.forward;
            bow.Normalize();
            float mid = (lo + hi) * 0.5f, half = (hi - lo) * 0.5f;
            at = new Vector3[Along.Length];
            for (int i = 0; i < Along.Length; i++)
            {
                Vector3 p = root.TransformPoint(bow * (mid + Along[i] * half));
                p.y = deck;
                at[i] = p;
            }
            return true;
        }

        /// <summary>
        /// While the setting is on, every clip volume on the player's hull keeps its barrier up at
        /// any distance from the sea. Moving to another boat, or turning the setting off, gives each
        /// one back the value Crest had.
        /// </summary>
        private static void Keep()
        {
            Transform root = KeepOn && GameState.currentBoat != null ? DWGunSaves.BoatRootOf(GameState.currentBoat) : null;
            if (root != _heldOn) Release();
            if (root == null) return;

            int count = 0;
            foreach (Component c in root.GetComponentsInChildren<Component>(true))
            {
                if (c == null || c.GetType().Name != ClipType) continue;
                FieldInfo f = c.GetType().GetField(ClipField, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f == null || f.FieldType != typeof(bool)) continue;
                if (!_held.ContainsKey(c)) _held[c] = (bool)f.GetValue(c);
                f.SetValue(c, false);
                count++;
            }
            if (root == _heldOn) return;
            _heldOn = root;
            DWLog.Info("Deck water: " + (count > 0
                ? "the sea is kept out of '" + root.name + "' - " + count + " clip volume(s) held up at any distance from the surface."
                : "'" + root.name + "' carries no clip volume to hold up."));
        }

        private static void Release()
        {
            int count = 0;
            foreach (KeyValuePair<Component, bool> kv in _held)
            {
                if (kv.Key == null) continue;
                FieldInfo f = kv.Key.GetType().GetField(ClipField, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f == null) continue;
                f.SetValue(kv.Key, kv.Value);
                count++;
            }
            if (_heldOn != null)
                DWLog.Info("Deck water: " + count + " clip volume(s) on '" + _heldOn.name + "' handed back to Crest.");
            _held.Clear();
            _heldOn = null;
        }
    }
}
