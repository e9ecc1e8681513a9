using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DangerousWaters
{
    /// <summary>
    /// A booth's wares placed through the game's own stock system.
    ///
    /// ── Why a real <see cref="ShopItemSpawner"/> ───────────────────────
    ///
    /// A spawner holding a prefab is what the game deals, prices and
    /// restocks from; a booth ware handed to one is stocked by the island
    /// itself.
    /// </summary>
    internal static class DWShopSpawner
    {
        /// <summary>
        /// Hands one booth ware to the game's <see cref="ShopItemSpawner"/>
        /// pipeline, so the island deals, prices and RESTOCKS it.
        /// </summary>
        internal static GameObject Place(ItemKind kind, string slotId, Transform parent,
                                         Vector3 worldPos, Quaternion worldRot, bool openAtNight)
        {
            try
            {
                // A kind with no template places nothing and returns null.
                GameObject prefab = DWPrefabs.Template(kind);
                if (prefab == null) return null;

                // Owns matches this exact name, so the two must stay in step.
                GameObject go = new GameObject("DW_SHOP_" + slotId);
                // The world pose is applied after parenting, so it holds whatever the parent's
                // transform is.
                go.transform.SetParent(parent, false);
                go.transform.position = worldPos;
                go.transform.rotation = worldRot;

                ShopItemSpawner s = go.AddComponent<ShopItemSpawner>();
                // REQUIRED: the spawner stocks exactly this ware.
                s.itemPrefab = prefab;

                // Night availability follows the booth's own setting.
                s.availableAtNight = openAtNight;

                // The ware's price, unscaled.
                s.priceMult = 1f;

                DWLog.Info("Stall spot " + slotId + " (" + kind + ") handed to the game's own ShopItemSpawner - it stocks, prices and restocks it now" +
                           (openAtNight ? "; she stays out all night." : "."));
                return go;
            }
            catch (Exception e)
            {
                DWLog.Warn("Could not place a shop spawner for " + kind + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// True if <paramref name="parent"/> already carries spawner
        /// <paramref name="slotId"/> - the idempotence check.
        /// </summary>
        internal static bool Owns(Transform parent, string slotId)
        {
            try
            {
                if (parent == null) return false;
                // Inactive spawners count too, so a hidden spot is not placed a second time.
                foreach (ShopItemSpawner s in parent.GetComponentsInChildren<ShopItemSpawner>(true))
                    if (s != null && s.name == "DW_SHOP_" + slotId) return true;
            }
            catch { }
            return false;
        }
    }
}
