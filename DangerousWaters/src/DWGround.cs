/*
 * Finds the floor under a point by casting straight down through every layer, Ignore Raycast
 * included, and taking the nearest solid hit that is not inside the ignored transform, a hull
 * shell, or a ship item's physics body.
 */
using System;
using UnityEngine;

namespace DangerousWaters
{
    internal static class DWGround
    {
        private static bool _saidLayer, _saidProxy;

        internal static bool Under(Vector3 from, float reach, Transform ignore, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            RaycastHit[] all;
            try
            {
                // The mask ~0 takes in every layer, layer 2 as well, and triggers are left out. If
                // the cast throws, the answer is simply "no floor".
                all = Physics.RaycastAll(from, Vector3.down, reach, ~0, QueryTriggerInteraction.Ignore);
            }
            catch { return false; }
            if (all == null || all.Length == 0) return false;

            // RaycastAll returns hits in no set order, so they are sorted nearest-first. That way
            // the first hit that passes the filters is the highest floor under the point.
            Array.Sort(all, delegate(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); });
            foreach (RaycastHit h in all)
            {
                if (h.collider == null) continue;
                if (h.collider.isTrigger) continue;
                if (ignore != null && h.collider.transform.IsChildOf(ignore)) continue;
                if (DWDeckSeat.IsHullShell(h.collider)) continue;
                // Colliders under an ItemRigidbody are stepped over, never landed on. The log line
                // is written once per session.
                if (h.collider.GetComponentInParent<ItemRigidbody>() != null)
                {
                    if (!_saidProxy)
                    {
                        _saidProxy = true;
                        DWLog.Info("Ground: stepped over '" + h.collider.name + "' - a physics proxy is not a floor, and landing on one is what made a moved ware float.");
                    }
                    continue;
                }
                // A layer 2 hit is still taken as floor; the flag only keeps this log from
                // repeating.
                if (h.collider.gameObject.layer == 2 && !_saidLayer)
                {
                    _saidLayer = true;
                    DWLog.Info("Ground: '" + h.collider.name + "' stands on layer 2 (Ignore Raycast) - the old ground ray could not see it; this is the quay the wares fell straight through.");
                }
                hit = h;
                return true;
            }
            return false;
        }
    }
}
