using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// The boat catalog's census (Alt+B): the master ship prefabs in memory, whose names the
    /// pirate prefab settings take, and for every ship in the world her hull length, masts, mass
    /// and whose she is. Reads only.
    /// </summary>
    internal static class DWShipCensus
    {
        /// <summary>Rows per list, as in the catalog.</summary>
        private const int MaxRows = 80;

        internal static string Describe()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("===== SHIP CENSUS =====");
            try
            {
                // FindObjectsOfTypeAll also returns the prefabs, which BoatCatalog leaves out.
                List<string> prefabs = new List<string>();
                foreach (BoatRefs refs in Resources.FindObjectsOfTypeAll<BoatRefs>())
                    if (refs != null && !refs.gameObject.scene.IsValid())
                        prefabs.Add("'" + refs.transform.root.name + "'  masts " + (refs.masts == null ? 0 : refs.masts.Length));
                prefabs.Sort();
                sb.AppendLine("Master prefabs in memory: " + prefabs.Count + " (the names 'Pirate ship prefabs' and 'Rare pirate ships' take)");
                for (int i = 0; i < prefabs.Count && i < MaxRows; i++) sb.AppendLine("  " + prefabs[i]);

                List<BoatCatalog.Entry> ships = BoatCatalog.FindAll();
                ships.Sort((a, b) => a.distance.CompareTo(b.distance));
                sb.AppendLine("Ships in the world: " + ships.Count);
                sb.AppendLine("  index | hull m | masts | mass kg | whose  | name");
                for (int i = 0; i < ships.Count && i < MaxRows; i++)
                {
                    BoatCatalog.Entry ship = ships[i];
                    Transform root = DWGunSaves.BoatRootOf(ship.go.transform);
                    float length; string how;
                    bool measured = DWNerveScan.VisibleHullLength(root, out length, out how);
                    Rigidbody body = root != null ? root.GetComponentInChildren<Rigidbody>() : null;
                    string whose = ship.isPlayerBoat ? "YOURS" : DWSaveGuard.LivePirates.Contains(root) ? "PIRATE" : "-";
                    sb.AppendLine(string.Format("  {0,5} | {1,6} | {2,5} | {3,7} | {4,-6} | {5}",
                        ship.sceneIndex >= 0 ? ship.sceneIndex.ToString() : "-", measured ? length.ToString("F1") : "?",
                        ship.mastCount, body != null ? body.mass.ToString("F0") : "-", whose, ship.name));
                }
            }
            catch (Exception e) { sb.AppendLine("Census failed: " + e.Message); }
            sb.Append("=======================");
            return sb.ToString();
        }
    }
}
