/*
 * Defines ammunition crates built on a crate prefab the game already has. Of maps a crate kind to
 * what it holds, how many rounds and its display name, and ValueOf and EmptyMassKg derive gold and
 * weight from that. BuildTemplate clones a donor that FindDonor picks from the prefab directory,
 * points it at the contents prefab and rewrites its fields through reflection. Apply adds Harmony
 * postfixes that restore the price after loading, lay grape rounds flat, give the crate UI a 6 x 5
 * grid and rename an empty crate's look text; they act only on kinds IsOurs accepts.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// Crates of shot - 30 rounds each, built on the game's own crate.
    /// </summary>
    internal static class DWCrates
    {
        /// <summary>
        /// Instance fields of any access level, inherited ones included; Static is added where a
        /// static field is wanted.
        /// </summary>
        private const System.Reflection.BindingFlags Any = System.Reflection.BindingFlags.Public
                               | System.Reflection.BindingFlags.NonPublic
                               | System.Reflection.BindingFlags.Instance
                               | System.Reflection.BindingFlags.FlattenHierarchy;
        // An empty crate's weight, in pounds.
        private const float BoardsLb = 6f;
        /// <summary>
        /// Set only after the OnLoad postfix is attached; once true, Apply returns at once, so no
        /// patch is attached twice.
        /// </summary>
        private static bool _patched;
        /// <summary>
        /// Reflection handles for CrateInventoryUI's static instance, showingUI and currentCrate,
        /// looked up on the first AfterInventoryLateUpdate and then reused.
        /// </summary>
        private static FieldInfo _uiInstance;
        private static FieldInfo _uiShowing;
        private static FieldInfo _uiCrate;

        /// <summary>
        /// holds is the round kind, mesh and prefer pick the donor, rounds is the count and display
        /// the in-game name.
        /// </summary>
        internal struct Spec { public ItemKind holds; public string mesh; public string prefer; public int rounds; public string display; }

        internal static Spec Of(ItemKind kind)
        {
            Spec s = new Spec();
            // Every crate is built on the game's 'crate' mesh, preferring its firewood crate.
            s.mesh = "crate";
            s.prefer = "firewood";
            switch (kind)
            {
                case ItemKind.CrateShot4:  s.holds = ItemKind.Shot4;  s.rounds = 30; s.display = "crate of 4 lb shot";  break;
                case ItemKind.CrateShot12: s.holds = ItemKind.Shot12; s.rounds = 30; s.display = "crate of 12 lb shot"; break;
                case ItemKind.CrateShot18: s.holds = ItemKind.Shot18; s.rounds = 30; s.display = "crate of 18 lb shot"; break;
                // Any kind not among the three shot crates, CrateCanister included, gets the
                // canister spec.
                default:                   s.holds = ItemKind.Canister; s.rounds = 30; s.display = "crate of canister"; break;
            }
            return s;
        }

        /// <summary>The empty crate's weight: 6 lb of boards, in kg.</summary>
        internal static float EmptyMassKg(ItemKind kind) { return BoardsLb * 0.4536f; }

        /// <summary>
        /// What the crate is worth: the gold of its rounds, less the configured bulk saving (0-90 %).
        /// </summary>
        internal static float ValueOf(ItemKind kind)
        {
            Spec s = Of(kind);
            float per = DWItem.GoldOf(s.holds) * s.rounds;
            // With no config entry bound the saving is 20 %, and it is clamped to 0-90 so the
            // crate costs 10-100 % of its rounds. E.g. rounds at 0.5 gold: 0.5 x 30 = 15, at 20 %
            // that is 15 x 0.8 = 12.
            int pc = DWConfig.CrateBulkSaving != null ? DWConfig.CrateBulkSaving.Value : 20;
            if (pc < 0) pc = 0;
            if (pc > 90) pc = 90;
            return per * (1f - pc / 100f);
        }

        /// <summary>
        /// True once the prefab directory is filled and holds a crate with the wanted mesh;
        /// BuildTemplate makes the same search.
        /// </summary>
        internal static bool DonorReady(ItemKind kind)
        {
            Spec s = Of(kind);
            return FindDonor(s.mesh, s.prefer) != null;
        }

        /// <summary>
        /// Among crate prefabs whose mesh name matches, the first whose name holds prefer wins;
        /// otherwise the first with no goodC, and failing that the first match of all. Null on an
        /// empty directory or no match.
        /// </summary>
        private static UnityEngine.GameObject FindDonor(string meshName, string prefer)
        {
            try
            {
                PrefabsDirectory dir = PrefabsDirectory.instance;
                if (dir == null || dir.directory == null) return null;
                UnityEngine.GameObject any = null, empty = null;
                for (int i = 0; i < dir.directory.Length; i++)
                {
                    UnityEngine.GameObject p = dir.directory[i];
                    if (p == null || p.GetComponent<ShipItemCrate>() == null) continue;
                    UnityEngine.MeshFilter mf = p.GetComponent<UnityEngine.MeshFilter>();
                    if (mf == null || mf.sharedMesh == null || mf.sharedMesh.name != meshName) continue;
                    // A crate whose name holds `prefer` is taken at once.
                    if (!string.IsNullOrEmpty(prefer) && p.name.ToLowerInvariant().Contains(prefer)) return p;
                    ShipItemCrate c = p.GetComponent<ShipItemCrate>();
                    object good = Read(c, typeof(ShipItemCrate), "goodC");
                    // The cast to UnityEngine.Object also catches a destroyed Unity object that is
                    // not a null reference.
                    if (empty == null && (good == null || (good as UnityEngine.Object) == null)) empty = p;   // never carry a good's icon across
                    if (any == null) any = p;
                }
                return empty != null ? empty : any;
            }
            catch (Exception e) { DWLog.Warn("Crates: looking for a '" + meshName + "' donor: " + e.Message); return null; }
        }

        /// <summary>
        /// Clone the donor crate and fill it with the `contents` prefab.
        /// </summary>
        internal static UnityEngine.GameObject BuildTemplate(ItemKind kind, UnityEngine.GameObject contents)
        {
            Spec s = Of(kind);
            UnityEngine.GameObject donor = FindDonor(s.mesh, s.prefer);
            // Missing donor or contents returns null with a warning; nothing is cloned.
            if (donor == null) { DWLog.Warn("Crates: no '" + s.mesh + "' crate in the directory yet - " + kind.ToString() + " will be tried again."); return null; }
            if (contents == null) { DWLog.Warn("Crates: " + kind.ToString() + " has nothing to hold yet (the " + s.holds.ToString() + " template is not built) - will be tried again."); return null; }

            UnityEngine.GameObject obj = null;
            try
            {
                // The donor is made inactive so its clone starts inactive and Awake does not run
                // on it; finally restores the donor's state even if Instantiate throws.
                bool wasActive = donor.activeSelf;
                donor.SetActive(false);
                try { obj = UnityEngine.Object.Instantiate(donor); } finally { donor.SetActive(wasActive); }
                // E.g. CrateShot12 gives 'DW_PREFAB_CrateShot12'.
                obj.name = "DW_PREFAB_" + kind.ToString();

                ShipItemCrate crate = obj.GetComponent<ShipItemCrate>();
                if (crate == null) { DWLog.Warn("Crates: the '" + s.mesh + "' donor has no ShipItemCrate."); UnityEngine.Object.Destroy(obj); return null; }

                // Write converts each value to the field's type, so the float amount and int price
                // land whatever numeric type the field has.
                Write(crate, typeof(ShipItemCrate), "containedPrefab", contents);
                Write(crate, typeof(ShipItem), "amount", (float)s.rounds);
                // No trade good on our crates.
                Write(crate, typeof(ShipItemCrate), "goodC", null);
                Write(crate, typeof(ShipItem), "name", s.display);
                Write(crate, typeof(ShipItem), "value", DWItem.PriceOf(kind));
                // The mass set here is the boards alone; the rounds' weight appears only as text
                // in the log below.
                Write(crate, typeof(ShipItem), "mass", EmptyMassKg(kind));
                SetCategory(crate, "toolsAndSupplies");

                // Every CrateValueSetter, inactive children included, is removed at once rather
                // than at the end of the frame.
                foreach (CrateValueSetter cvs in obj.GetComponentsInChildren<CrateValueSetter>(true))
                    if (cvs != null) UnityEngine.Object.DestroyImmediate(cvs);

                // Logs both ValueOf's gold and the integer PriceOf written to value; they come
                // from separate functions.
                DWLog.Info("Crates: '" + s.display + "' built from the game's '" + donor.name + "' - " + s.rounds + " x " + DWItem.NameOf(s.holds) + ", boards " + EmptyMassKg(kind).ToString("F0") + "kg + " + (DWItem.MassKgOf(s.holds) * s.rounds).ToString("F0") + "kg of shot, " + ValueOf(kind).ToString("F2") + " gold (value " + DWItem.PriceOf(kind) + ").");
                return obj;
            }
            catch (Exception e)
            {
                DWLog.Warn("Crates: could not build " + kind.ToString() + " - " + e.Message);
                // A partly configured clone is destroyed rather than returned.
                if (obj != null) UnityEngine.Object.Destroy(obj);
                return null;
            }
        }

        /// <summary>
        /// Hooks the game's crate methods: loading (our price is put back), the inventory's
        /// LateUpdate (grape lies flat), the crate grid and the crate's look text.
        /// </summary>
        internal static void Apply()
        {
            if (_patched) return;
            try
            {
                MethodInfo target = AccessTools.Method(typeof(ShipItemCrate), "OnLoad");
                // This return also skips the other three patches and leaves _patched false.
                if (target == null) { DWLog.Warn("Crates: ShipItemCrate.OnLoad not found - a crate of shot will be re-priced by the game every time it is loaded from a save."); return; }
                new Harmony("com.example.dangerouswaters.crates").Patch(target,
                    postfix: new HarmonyMethod(typeof(DWCrates), "AfterCrateLoad"));
                _patched = true;
                DWLog.Info("Crates: our crates keep their own price through a save (the game re-prices vanilla crates as before).");
            }
            catch (Exception e) { DWLog.Warn("Crates: could not guard the crate price - " + e.Message); }

            // Each later patch has its own Harmony id and try block, so one missing or failing
            // target does not stop the others.
            try
            {
                MethodInfo lu = AccessTools.Method(typeof(CrateInventory), "LateUpdate");
                if (lu != null)
                    new Harmony("com.example.dangerouswaters.crates.lay").Patch(lu,
                        postfix: new HarmonyMethod(typeof(DWCrates), "AfterInventoryLateUpdate"));
                else DWLog.Warn("Crates: CrateInventory.LateUpdate not found - grape stands upright in an open crate.");
            }
            catch (Exception e) { DWLog.Warn("Crates: could not lay the grape on its side in a crate - " + e.Message); }

            try
            {
                MethodInfo gridW = AccessTools.Method(typeof(CrateInventoryUI), "GetCrateDimensions");
                if (gridW != null)
                    new Harmony("com.example.dangerouswaters.crates.grid").Patch(gridW,
                        postfix: new HarmonyMethod(typeof(DWCrates), "AfterCrateDimensions"));
                else DWLog.Warn("Crates: CrateInventoryUI.GetCrateDimensions not found - a 30-count crate shows 20 cells.");
            }
            catch (Exception e) { DWLog.Warn("Crates: could not widen the crate grid - " + e.Message); }
            try
            {
                MethodInfo look = AccessTools.Method(typeof(ShipItemCrate), "UpdateLookText");
                if (look != null)
                    new Harmony("com.example.dangerouswaters.crates.label").Patch(look,
                        postfix: new HarmonyMethod(typeof(DWCrates), "AfterCrateLookText"));
                else DWLog.Warn("Crates: ShipItemCrate.UpdateLookText not found - an open crate of shot reads 'crate'.");
            }
            catch (Exception e) { DWLog.Warn("Crates: could not keep the open crate's label - " + e.Message); }
        }

        /// <summary>
        /// An empty crate of ours is named by its own display name instead of the game's plain "crate".
        /// </summary>
        public static void AfterCrateLookText(ShipItemCrate __instance)
        {
            try
            {
                // Only empty crates are renamed; a crate with rounds left keeps the game's text.
                if (__instance == null || __instance.amount > 0f) return;
                DWItem dw = __instance.GetComponent<DWItem>();
                if (dw == null || !IsOurs(dw.kind)) return;
                string lt = __instance.lookText;
                if (string.IsNullOrEmpty(lt)) return;
                if (lt == "crate") { __instance.lookText = Of(dw.kind).display; return; }
                // Substring(5) keeps the newline and what follows. E.g. 'crate\nx' on a canister
                // crate becomes 'crate of canister\nx'.
                if (lt.StartsWith("crate\n")) __instance.lookText = Of(dw.kind).display + lt.Substring(5);
            }
            catch (Exception e) { DWLog.Warn("Crate label: " + e.Message); }
        }

        /// <summary>
        /// Our crates open on a 6 x 5 grid, room for all 30 rounds.
        /// </summary>
        public static void AfterCrateDimensions(CrateInventoryUI __instance, ref UnityEngine.Vector2 __result)
        {
            try
            {
                if (__instance == null || __instance.currentCrate == null) return;
                DWItem dw = __instance.currentCrate.GetComponent<DWItem>();
                // The DWItem may sit on a parent of the crate object, so parents are searched as
                // well.
                if (dw == null) dw = __instance.currentCrate.GetComponentInParent<DWItem>();
                if (dw == null || !IsOurs(dw.kind)) return;
                // 6 x 5 = 30 cells, one per round; other crates keep the game's size.
                __result = new UnityEngine.Vector2(6, 5);
            }
            catch (Exception e) { DWLog.Warn("Crate grid: " + e.Message); }
        }

        /// <summary>
        /// Grape rounds lie flat inside a crate, unless that crate is open in the crate UI.
        /// </summary>
        public static void AfterInventoryLateUpdate(CrateInventory __instance)
        {
            try
            {
                if (__instance == null || __instance.containedItems == null) return;
                if (_uiInstance == null)
                {
                    _uiInstance = typeof(CrateInventoryUI).GetField("instance", Any | System.Reflection.BindingFlags.Static);
                    _uiShowing = typeof(CrateInventoryUI).GetField("showingUI", Any);
                    _uiCrate = typeof(CrateInventoryUI).GetField("currentCrate", Any);
                }
                // If any handle is missing the open-crate check is skipped and rounds are laid
                // flat even in an open crate.
                if (_uiInstance != null && _uiShowing != null && _uiCrate != null)
                {
                    // instance is static, so it is read with a null target.
                    object ui = _uiInstance.GetValue(null);
                    // open - the player's own orientation is kept
                    if (ui != null && (bool)_uiShowing.GetValue(ui)
                        && _uiCrate.GetValue(ui) == (object)__instance) return;
                }
                // The crate's rotation turned 90 degrees about its own X axis, so grape lies on
                // its side relative to the crate however the crate is turned; as a LateUpdate
                // postfix this is set again every frame.
                UnityEngine.Quaternion flat = __instance.transform.rotation * UnityEngine.Quaternion.Euler(90f, 0f, 0f);
                for (int i = 0; i < __instance.containedItems.Count; i++)
                {
                    ShipItem it = __instance.containedItems[i];
                    if (it == null) continue;
                    SaveablePrefab sp = it.GetComponent<SaveablePrefab>();
                    // 31004: the grape round's prefab index
                    if (sp == null || sp.prefabIndex != 31004) continue;
                    it.transform.rotation = flat;
                }
            }
            catch { }
        }

        /// <summary>Whether the kind is one of our crates.</summary>
        internal static bool IsOurs(ItemKind kind)
        {
            return kind == ItemKind.CrateShot4 || kind == ItemKind.CrateShot12 || kind == ItemKind.CrateShot18 || kind == ItemKind.CrateCanister;
        }

        /// <summary>
        /// Runs after the game's OnLoad. The kind comes from the saved prefab index through
        /// DWPrefabs, not from a DWItem; an unknown index or a kind IsOurs rejects is left as
        /// loaded.
        /// </summary>
        public static void AfterCrateLoad(ShipItemCrate __instance)
        {
            try
            {
                if (__instance == null) return;
                SaveablePrefab sp = __instance.GetComponent<SaveablePrefab>();
                if (sp == null || !DWPrefabs.KnownIndex(sp.prefabIndex)) return;
                ItemKind kind = DWPrefabs.KindOfIndex(sp.prefabIndex);
                if (!IsOurs(kind)) return;
                FieldInfo fi = typeof(ShipItem).GetField("value", Any);
                if (fi == null) return;
                int ours = DWItem.PriceOf(kind);
                // Convert.ToInt32 reads the stored value whatever its numeric type; an equal price
                // leaves the field untouched and nothing is logged.
                int have = Convert.ToInt32(fi.GetValue(__instance));
                if (have != ours) { fi.SetValue(__instance, ours); DWLog.Info("Crates: the game re-priced '" + DWItem.NameOf(kind) + "' at " + have + " on load - put back to " + ours + " (" + ValueOf(kind).ToString("F2") + " gold)."); }
            }
            catch (Exception e) { DWLog.Warn("Crates: crate price guard - " + e.Message); }
        }

        // ------------------------------------------------------------------------------------

        private static object Read(object inst, Type t, string field)
        {
            try { FieldInfo fi = t.GetField(field, Any); return fi != null ? fi.GetValue(inst) : null; }
            catch { return null; }
        }
        /// <summary>
        /// Looks the field up on t and logs instead of throwing on a missing field or failed
        /// conversion. Null is written unconverted; any other value not already of the field's type
        /// goes through Convert.ChangeType, e.g. the float 30 into an int field becomes 30.
        /// </summary>
        private static void Write(object inst, Type t, string field, object value)
        {
            try
            {
                FieldInfo fi = t.GetField(field, Any);
                if (fi == null) { DWLog.Warn("  crate: no field '" + field + "'."); return; }
                if (value != null && !fi.FieldType.IsInstanceOfType(value)) value = Convert.ChangeType(value, fi.FieldType);
                fi.SetValue(inst, value);
            }
            catch (Exception e) { DWLog.Warn("  crate: could not set " + field + ": " + e.Message); }
        }
        /// <summary>
        /// Sets the category enum by exact member name; a missing field, a non-enum field or an
        /// unknown name leaves the category as it was, silently.
        /// </summary>
        private static void SetCategory(object inst, string name)
        {
            try
            {
                FieldInfo fi = typeof(ShipItem).GetField("category", Any);
                if (fi == null || !fi.FieldType.IsEnum) return;
                foreach (string n in Enum.GetNames(fi.FieldType)) if (n == name) { fi.SetValue(inst, Enum.Parse(fi.FieldType, n)); return; }
            }
            catch { }
        }
    }
}
