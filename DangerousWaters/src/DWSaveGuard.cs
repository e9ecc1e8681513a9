/*
 * Harmony prefixes that repair the save table before the game saves or loads. Apply patches
 * SaveGame with PreSave and, if present, LoadGame with PreLoad, both at first priority. It also
 * patches GetCurrentInventorySlot, so an item without a cargo carrier or rigidbody answers -1
 * instead of running the original. Sanitize puts the player's SaveableObject back in slot 0. While
 * pirates are live, it replaces any slot holding a pirate part, or an empty slot, with the entry
 * from PirateSpawner's snapshot.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DangerousWaters
{
    public static class DWSaveGuard
    {
        private static bool _patched;
        private static bool _moanedSlot;

        public static void Apply()
        {
            // _patched is set only after everything succeeds. If SaveGame is missing, Apply
            // returns with nothing patched, and a later call tries again.
            if (_patched) return;
            try
            {
                Harmony harmony = new Harmony("com.modder.dangerouswaters.saveguard");

                System.Reflection.MethodInfo save = AccessTools.Method(typeof(SaveLoadManager), "SaveGame");
                if (save == null)
                {
                    DWLog.Warn("SaveGuard: SaveLoadManager.SaveGame not found - gate NOT armed.");
                    return;
                }
                harmony.Patch(save, new HarmonyMethod(typeof(DWSaveGuard), "PreSave") { priority = Priority.First });

                System.Reflection.MethodInfo load = AccessTools.Method(typeof(SaveLoadManager), "LoadGame");
                if (load != null)
                    harmony.Patch(load, new HarmonyMethod(typeof(DWSaveGuard), "PreLoad") { priority = Priority.First });

                System.Reflection.MethodInfo slot = AccessTools.Method(typeof(ShipItem), "GetCurrentInventorySlot");
                if (slot != null)
                {
                    harmony.Patch(slot, new HarmonyMethod(typeof(DWSaveGuard), "BeforeGetSlot"));
                    DWLog.Info("SaveGuard: inventory-slot guard armed - an item with no item-rigidbody can no longer kill the save coroutine.");
                }
                else DWLog.Warn("SaveGuard: ShipItem.GetCurrentInventorySlot not found.");

                _patched = true;
                DWLog.Info("SaveGuard armed (priority FIRST; load-gate " + (load != null ? "on" : "off") + "): saves are sanitised before any mod can skip us.");
            }
            catch (Exception ex)
            {
                DWLog.Warn("SaveGuard: patching failed - " + ex.Message);
            }
        }

        /// <summary>
        /// Harmony prefix. Returning true runs the original method; returning false skips it and
        /// hands back __result. Carrier and rigidbody are tested with Unity's null check, so
        /// destroyed objects count as absent.
        /// </summary>
        public static bool BeforeGetSlot(ShipItem __instance, ref int __result)
        {
            try
            {
                object carrier = Traverse.Create(__instance).Field("currentCargoCarrier").GetValue();
                if (carrier is UnityEngine.Object && (UnityEngine.Object)carrier != null) return true;
                object rb = Traverse.Create(__instance).Field("itemRigidbodyC").GetValue();
                if (rb is UnityEngine.Object && (UnityEngine.Object)rb != null) return true;

                // Logged once per session, however many items take this path.
                if (!_moanedSlot)
                {
                    _moanedSlot = true;
                    DWLog.Info("'" + __instance.gameObject.name + "' has no item-rigidbody yet, so it is in no inventory slot - answering -1 rather than letting the save coroutine die on it.");
                }
                __result = -1;
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Each step is wrapped on its own, so a failing sanitise still lets the prefab report and
        /// the GameSaving call run.
        /// </summary>
        public static void PreSave()
        {
            try { Sanitize("pre-save"); }
            catch (Exception ex) { DWLog.Warn("SaveGuard: " + ex.Message); }
            try { DWPrefabs.ReportSaveList("pre-save"); } catch { }
            try { DWItem.GameSaving(); } catch { }
        }

        public static void PreLoad()
        {
            try { Sanitize("pre-load"); }
            catch (Exception ex) { DWLog.Warn("SaveGuard: " + ex.Message); }
        }

        /// <summary>
        /// Roots of pirate ships that are alive now. Sanitize treats any slot whose object sits
        /// under one of these as misplaced.
        /// </summary>
        public static readonly List<Transform> LivePirates = new List<Transform>();

        public static void Sanitize(string reason)
        {
            Sanitize(reason, false);
        }

        /// <summary>
        /// Writes fixes straight into the array from GetCurrentObjects. quiet only suppresses the
        /// "table clean" message.
        /// </summary>
        public static void Sanitize(string reason, bool quiet)
        {
            if (SaveLoadManager.instance == null) return;
            SaveableObject[] objects = SaveLoadManager.instance.GetCurrentObjects();
            if (objects == null || objects.Length == 0) return;

            int fixes = 0;

            PlayerControllerMirror player = UnityEngine.Object.FindObjectOfType<PlayerControllerMirror>();
            SaveableObject mine = player != null ? player.GetComponent<SaveableObject>() : null;
            // Slot 0 is reserved for the player's saveable object, found through the
            // PlayerControllerMirror component. If it is missing, slot 0 is left as it is.
            if (mine != null && !object.ReferenceEquals(objects[0], mine))
            {
                string was = objects[0] != null ? objects[0].name : "null";
                objects[0] = mine;
                fixes++;
                DWLog.Info("SaveGuard[" + reason + "]: slot 0 (player position) was held by '" + was + "' - restored to '" + mine.name + "'.");
            }

            SaveableObject[] baseline = PirateSpawner.LastSlotSnapshot;
            // Slots from 1 up are repaired only while at least one pirate is live. Otherwise the
            // snapshot is not consulted at all.
            if (LivePirates.Count > 0)
            {
                for (int i = 1; i < objects.Length; i++)
                {
                    SaveableObject obj = objects[i];
                    if (obj == null)
                    {
                        // A snapshot entry is used only if its index is in range and it is neither
                        // null nor destroyed.
                        if (baseline != null && i < baseline.Length && baseline[i] != null && !((UnityEngine.Object)baseline[i]).Equals(null))
                        {
                            objects[i] = baseline[i];
                            fixes++;
                            DWLog.Info("SaveGuard[" + reason + "]: slot " + i + " was empty - restored owner '" + baseline[i].name + "'.");
                        }
                        continue;
                    }
                    Transform t = obj.transform;
                    for (int k = 0; k < LivePirates.Count; k++)
                    {
                        Transform root = LivePirates[k];
                        if (root == null) continue;
                        if (t == root || t.IsChildOf(root))
                        {
                            // A pirate part with no usable snapshot entry leaves the slot null
                            // instead of saving the pirate's object.
                            SaveableObject rightful = baseline != null && i < baseline.Length && baseline[i] != null && !((UnityEngine.Object)baseline[i]).Equals(null)
                                ? baseline[i] : null;
                            objects[i] = rightful;
                            fixes++;
                            DWLog.Info("SaveGuard[" + reason + "]: slot " + i + " held pirate part '" + obj.name + "' - "
                                + (rightful != null ? "restored owner '" + rightful.name + "'." : "vacated."));
                            break;
                        }
                    }
                }
            }

            if (fixes == 0 && !quiet) DWLog.Info("SaveGuard[" + reason + "]: table clean (slot 0 = '" + (objects[0] != null ? objects[0].name : "null") + "').");
        }
    }
}
