/*
 * Builds a gun-selling booth beside a port's own shopkeeper, lets the player arrange it, and then
 * freezes it into a trading stall that is saved and rebuilt on later visits. A static list of live
 * booths is shared by the hotkey entry points and by Tick, which every 5 s restores saved booths
 * near the camera and drops destroyed ones. Each booth keeps berths keyed "Kind#seq" that map to
 * positions and rotations local to the booth. Freeze rebuilds those berths from the arranged
 * pieces, writes every frozen booth to the booth file and writes the arrangement to a layout file;
 * Restock and ReturnItem use the berths to refill or send back wares. Port identity is read by
 * reflection from the game's Port type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace DangerousWaters
{
    /// <summary>The Cannon Merchant: a table, a stool and two clerks laid out beside a port's own
    /// shopkeeper, with guns, shot, powder kegs and crates on the counter for sale.
    /// <para>While thawed every piece can be carried and arranged. Ctrl+Alt+F freezes the booth:
    /// it starts trading and its arrangement is written to dw_merchants.txt against the anchoring
    /// keeper, so each later visit to that port rebuilds the booth exactly as it was left.
    /// Ctrl+Alt+M lays out a fresh kit, Ctrl+Alt+D deletes a ware, and each sale restocks its berth.</para></summary>
    internal class DWMerchant : MonoBehaviour
    {
        // ---------------- LIVE BOOTHS, FOR THE TICKER AND THE HOTKEYS ----------------
        private static readonly List<DWMerchant> _live = new List<DWMerchant>();
        /// <summary>
        /// Checked by PlaceHere, so frozen booths survive a re-lay, and by DeletePointed,
        /// NearestThawed and SaveAllBooths. SaveAllBooths writes a block only for a booth that is
        /// frozen and has an anchor.
        /// </summary>
        internal bool frozen;        // arranged and frozen, i.e. open for business
        /// <summary>
        /// The booth's saved origin and rotation are stored relative to this keeper's transform.
        /// When the port unloads the reference goes null, and Reanchor searches for a matching
        /// keeper again.
        /// </summary>
        internal Shopkeeper anchor;  // the port's own shopkeeper this booth is saved against
        /// <summary>
        /// Shared by every booth: Tick returns at once until Time.time passes this value, then
        /// pushes it 5 s ahead.
        /// </summary>
        private static float _nextScan;
        /// <summary>
        /// Instance members of any visibility; used for the ShipItem shop fields and for the
        /// Port.GetDude lookup.
        /// </summary>
        private const BindingFlags Field = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// The keeper's name with every '|' removed so it can sit inside a '|'-separated record;
        /// AnchorKey combines it with portIndex.
        /// </summary>
        internal string anchorName;
        /// <summary>
        /// -1 means no port has been matched. AnchorKey is then the bare name, and KeeperFits
        /// accepts any keeper of that name wherever he stands.
        /// </summary>
        internal int portIndex = -1;
        /// <summary>
        /// Reflection handles on the game's Port type, fetched lazily by PortIndexNear and
        /// PortNameOf and then shared by all booths.
        /// </summary>
        private static FieldInfo _fPortsArr;
        private static FieldInfo _fPortIdx;
        private static FieldInfo _fPortName;
        /// <summary>
        /// Unscaled time before which Reanchor does not search again, so a lost keeper is looked
        /// for at most once every 5 s.
        /// </summary>
        private float _nextAnchorTry;
        /// <summary>
        /// Keeps the lost-anchor warning to a single log line per loss; it is cleared once a keeper
        /// is found.
        /// </summary>
        private bool _saidAnchorLost;
        /// <summary>
        /// StandsAllNight compares the booth's port index with this only when PortNameOf could not
        /// resolve a real name and fell back to "port N".
        /// </summary>
        private const int ChronosPort = 21;

        /// <summary>
        /// Berths: slotId ("Shot4#1") to a position local to the booth transform, so berths move
        /// with the booth. Filled by Freeze, FoundFromLayout, RestoreNearby, SummonOne and
        /// StockNewWares; read by Restock, ReturnItem and CounterFront.
        /// </summary>
        private readonly Dictionary<string, Vector3> _wareSpots = new Dictionary<string, Vector3>();
        /// <summary>
        /// Rotation of each berth relative to the booth's rotation. Restock falls back to the
        /// booth's own rotation when a slot has no entry.
        /// </summary>
        private readonly Dictionary<string, Quaternion> _wareRots = new Dictionary<string, Quaternion>();
        /// <summary>
        /// Deleted berths as "Kind#n", where n is how many of that kind were already dropped. Only
        /// the count per kind matters: DroppedOfKind feeds StockNewWares, which stops refilling
        /// that many berths.
        /// </summary>
        private readonly HashSet<string> _dropped = new HashSet<string>();

        /// <summary>
        /// Private fields of the game's ShipItem. When a name is absent GetField returns null, and
        /// Rehome skips the matching write.
        /// </summary>
        private static readonly FieldInfo ShopPosF = typeof(ShipItem).GetField("shopPos", Field);
        private static readonly FieldInfo ShopRotF = typeof(ShipItem).GetField("shopRot", Field);
        private static readonly FieldInfo ShopAreaF = typeof(ShipItem).GetField("shopArea", Field);
        /// <summary>
        /// Vectors are written with ',' between components, so the decimal point must stay '.'
        /// whatever the player's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // What the Cannon Merchant sells: every gun, the round shot and canister, the kegs and the crates.
        private static readonly ItemKind[] Wares = new ItemKind[]
        {
            ItemKind.SwivelGun, ItemKind.GunFalcon, ItemKind.GunChaser, ItemKind.GunGreat, ItemKind.GunSmasher,
            ItemKind.Shot18, ItemKind.Shot12, ItemKind.Shot4, ItemKind.Canister,
            ItemKind.KegSmall, ItemKind.KegLarge,
            ItemKind.CrateShot4, ItemKind.CrateShot12, ItemKind.CrateShot18, ItemKind.CrateCanister
        };
        /// <summary>
        /// Kit sizes per kind. Across the 15 kinds in Wares this adds up to 2 + 2 + 3 + 3 for the
        /// four shot kinds plus 11 single berths, so 21 berths in all, or 20 when the swivel gun is
        /// skipped.
        /// </summary>
        private static int KitCount(ItemKind k)
        {
            // How many berths of each kind the kit carries
            switch (k)
            {
                case ItemKind.Shot18: return 2;
                case ItemKind.Shot12: return 2;
                case ItemKind.Shot4: return 3;
                case ItemKind.Canister: return 3;
                default: return 1;
            }
        }
        // How many berths of this kind were deleted at this booth - they are not laid out again.
        private int DroppedOfKind(ItemKind k)
        {
            // A slot whose kind name no longer parses is passed over by the empty catch instead of
            // being counted.
            int n = 0;
            foreach (string d in _dropped)
                try { if (KindOfSlot(d) == k) n++; } catch { }
            return n;
        }

        // How many berths of this kind the booth has.
        private int CountOfKind(ItemKind k)
        {
            int n = 0;
            // Counts the berths of this kind that exist now. StockNewWares compares this with
            // KitCount less DroppedOfKind. Example: Shot4 has a kit of 3 with one dropped; with
            // Shot4#0 and Shot4#2 present, 2 >= 3 - 1, so Shot4#1 is not laid out again.
            foreach (string have in _wareSpots.Keys)
                try { if (KindOfSlot(have) == k) n++; } catch { }
            return n;
        }
        private static ItemKind KindOfSlot(string slotId)
        {
            // Everything before the first '#' is parsed as an ItemKind name, so "Shot18#1" and a
            // bare "Shot18" both give Shot18. Enum.Parse throws on a name it does not know, which
            // is why every caller wraps this in try/catch.
            int h = slotId.IndexOf('#');
            return (ItemKind)Enum.Parse(typeof(ItemKind), h >= 0 ? slotId.Substring(0, h) : slotId);
        }

        // A saved booth is not restored twice while one for the same anchor is already standing.
        private static bool AlreadyStanding(string anchorName)
        {
            // Walks backwards so that entries whose booths were destroyed can be removed during
            // the loop without skipping one.
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                DWMerchant m = _live[i];
                if (m == null) { _live.RemoveAt(i); continue; }
                // A keyed name such as "Keeper@3" matches only a booth whose own AnchorKey is
                // exactly the same.
                if (m.AnchorKey() == anchorName) return true;
                // a PORTLESS key (a block written before port-matching) also matches by keeper name
                if (anchorName.IndexOf('@') < 0 && m.anchorName == anchorName) return true;
            }
            // False lets RestoreNearby build the booth from its saved block.
            return false;
        }

        // ---------------- CTRL+ALT+M - SET UP (OR RE-LAY) THE KIT ----------------
        private static string PlacementFile => Path.Combine(
            Path.GetDirectoryName(typeof(DangerousWatersPlugin).Assembly.Location), "dw_merchants.txt");

        /// <summary>Ctrl+Alt+M: lay out a Cannon Merchant kit in front of you. Any un-frozen booth within
        /// 60 m is scrapped first so the kit is founded fresh; frozen booths are left alone.</summary>
        internal static void PlaceHere()
        {
            // With no main camera there is no position to lay out at, so nothing happens, not even
            // the scrap.
            Camera cam = Camera.main;
            if (cam == null) return;
            int scrapped = 0;
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                DWMerchant m = _live[i];
                if (m == null) { _live.RemoveAt(i); continue; }
                if (m.frozen) continue;
                // The 60 m is measured from the booth origin, unlike DistanceTo, which uses the
                // nearest piece.
                if (Vector3.Distance(m.transform.position, cam.transform.position) > 60f) continue;
                // Removed from the list first because Destroy takes effect only at the end of the
                // frame; OnDestroy's own Remove later finds nothing.
                _live.RemoveAt(i);
                UnityEngine.Object.Destroy(m.gameObject);
                scrapped++;
            }
            if (scrapped > 0) DWLog.Info("Cannon Merchant: scrapped " + scrapped + " unfrozen kit(s) to re-lay.");
            // FoundKit can return without building anything when no keeper stands within 500 m.
            // The scrap above and the shelter adoption below still happen.
            FoundKit(cam);
            DWStallShelter.AdoptLoose(cam);
        }

        /// <summary>Ctrl+Alt+D - DELETE: remove the DW item in your hand or under the crosshair. On a
        /// thawed booth its berth is struck off and remembered as dropped, so that port stops laying it
        /// out; a frozen booth must be thawed first. A loose item is simply destroyed.</summary>
        internal static void DeletePointed()
        {
            try
            {
                Camera cam = Camera.main;
                if (cam == null) return;
                // An item held in the hand takes priority over anything under the crosshair.
                DWItem target = DWItem.Carried;
                string how = "in your hand";
                if (target == null)
                {
                    how = "under the crosshair";
                    // first DW ITEM on the ray, not first hit
                    RaycastHit[] hits = Physics.RaycastAll(cam.transform.position, cam.transform.forward, 6f,
                        Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide);
                    Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                    foreach (RaycastHit h in hits)
                    {
                        if (h.collider == null) continue;
                        DWItem di = h.collider.GetComponentInParent<DWItem>();
                        if (di != null) { target = di; break; }
                        // only a ship item built from one of the mod's own prefabs counts
                        ShipItem si = h.collider.GetComponentInParent<ShipItem>();
                        if (si != null)
                        {
                            SaveablePrefab sp = si.GetComponent<SaveablePrefab>();
                            // A ShipItem counts only if its SaveablePrefab index lies in this
                            // inclusive range. Even then it must also carry a DWItem, or the
                            // search moves on to the next hit.
                            if (sp != null && sp.prefabIndex >= 31001 && sp.prefabIndex <= 31015)
                            {
                                target = si.GetComponent<DWItem>();
                                if (target != null) break;
                            }
                        }
                    }
                }
                if (target == null)
                {
                    DWNotify.Show("Nothing of Dangerous Waters' under the crosshair to delete.\nPoint at a DW item (or hold one) and press Ctrl+Alt+D.", 4f);
                    return;
                }
                string nm = DWItem.NameOf(target.kind);
                DWMerchant stall = target.GetComponentInParent<DWMerchant>();
                // When the item is no longer under the booth's hierarchy, the stall reference set
                // by Freeze or Restock is used instead.
                if (stall == null && target.stall != null) stall = target.stall;
                if (stall != null)
                {
                    // A frozen booth's berths are its saved state, so it must be thawed before
                    // anything is struck off it.
                    if (stall.frozen)
                    {
                        DWNotify.Show("That " + nm + " is on a FROZEN booth.\nCtrl+Alt+F to thaw the booth first, then Ctrl+Alt+D.", 5f);
                        return;
                    }
                    // The berth key: the on-table item carries its slotId (or its own kind#0)
                    string bid = string.IsNullOrEmpty(target.slotId) ? target.kind + "#0" : target.slotId;
                    stall._wareSpots.Remove(bid);
                    stall._wareRots.Remove(bid);
                    // remember the deletion, per port
                    stall._dropped.Add(target.kind + "#" + stall.DroppedOfKind(target.kind));
                    // a shop mirror is removed whole, holder and all
                    Transform parent = target.transform.parent;
                    // A ware restocked through the shop spawner sits under a "DW_SHOP_" holder;
                    // destroying only the ware would leave the empty holder on the booth.
                    GameObject doomed = (parent != null && parent.name.StartsWith("DW_SHOP_"))
                        ? parent.gameObject : target.gameObject;
                    // the item's separate rigidbody goes too
                    try
                    {
                        // The ShipItem's itemRigidbodyC object is destroyed on its own before the
                        // item. Any failure there is swallowed so the item itself is still
                        // removed.
                        ShipItem si0 = target.GetComponent<ShipItem>();
                        if (si0 != null && si0.itemRigidbodyC != null)
                            UnityEngine.Object.DestroyImmediate(si0.itemRigidbodyC.gameObject);
                    }
                    catch { }
                    // Nothing is written to disk on this path. The struck berth and the drop
                    // persist only once the booth is frozen and SaveAllBooths runs.
                    UnityEngine.Object.DestroyImmediate(doomed);
                    DWLog.Info("DELETE: '" + bid + "' struck off the " + PortNameOf(stall.portIndex) + " booth - it will not be laid out there again. Freeze the booth to keep that.");
                    DWNotify.Show("Deleted the " + nm + " from this booth.\nThis port will not stock it. Ctrl+Alt+F when the counter is how you want it.", 5f);
                    return;
                }
                // Loose in the world: the one item is its own target.
                try
                {
                    ShipItem si1 = target.GetComponent<ShipItem>();
                    if (si1 != null && si1.itemRigidbodyC != null)
                        UnityEngine.Object.DestroyImmediate(si1.itemRigidbodyC.gameObject);
                }
                catch { }
                UnityEngine.Object.DestroyImmediate(target.gameObject);
                // The gun and item save routines run only for a loose deletion; the booth path
                // above does not call them.
                DWGunSaves.SaveAll();
                DWItemSaves.SaveSoon();
                DWLog.Info("DELETE: removed the " + nm + " " + how + ".");
                DWNotify.Show("Deleted the " + nm + ".", 3f);
            }
            catch (Exception e)
            {
                DWLog.Warn("DELETE: " + e.Message);
                DWNotify.Show("Could not delete that - see the log.", 4f);
            }
        }

        /// <summary>Summon one ware of the given kind onto the nearest Cannon Merchant booth within 25 m.</summary>
        internal static void SummonHere(ItemKind kind)
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            DWMerchant at = null;
            // Only booths whose nearest piece is strictly within 25 m count. The closest one wins,
            // and on a tie the first in the list is kept.
            float best = 25f;
            foreach (DWMerchant m in _live)
            {
                if (m == null) continue;
                float d = m.DistanceTo(cam.transform.position);   // nearest PIECE of the booth
                if (d < best) { best = d; at = m; }
            }
            if (at == null)
            {
                DWNotify.Show("No Cannon Merchant booth within reach.\nStand at the counter and press it again.", 4f);
                DWLog.Info("Summon: no booth within 25 m.");
                return;
            }
            // Checked before the booth is touched, so a swivel summon without a model adds no
            // berth.
            if (DWItem.IsSwivel(kind) && !DWItem.SwivelAvailable())
            {
                DWNotify.Show("No swivel gun to sell - her model is not in the dwpirates bundle.", 4f);
                return;
            }
            at.SummonOne(kind);
        }

        /// <summary>Add one new berth of the kind, a pace in front of the counter, and stock it.
        /// The rest of the booth is left where it stands.</summary>
        private void SummonOne(ItemKind kind)
        {
            try
            {
                int n = 0;
                // A kit not yet frozen has no berths: its own wares of the kind take the first numbers when it is.
                foreach (DWItem w in GetComponentsInChildren<DWItem>(true)) if (w.kind == kind && IsStallStock(w.transform)) n++;
                while (_wareSpots.ContainsKey(kind + "#" + n)) n++;
                string slotId = kind + "#" + n;
                Vector3 pos, front, along;
                CounterFront(out pos, out front, out along);
                // A fixed offset: 1.3 m in front of the counter and 1.6 m to its left. Repeated
                // summons therefore all land on the same spot.
                Vector3 want = pos + front * 1.3f + along * (-1.6f);
                RaycastHit gh;
                // When DWGround.Under reports ground below a point 2 m above the target, the ware
                // is set 5 cm above the hit point. Otherwise the unsnapped point is kept.
                if (DWGround.Under(want + Vector3.up * 2f, 8f, base.transform, out gh))
                    want = gh.point + Vector3.up * 0.05f;
                // Stored local to the booth, like every berth, so the spot follows the booth if it
                // moves with the floating origin.
                _wareSpots[slotId] = base.transform.InverseTransformPoint(want);
                _wareRots[slotId] = Quaternion.identity;
                // The new berth lives only in memory until a freeze. Freeze clears the berth maps
                // and rebuilds them from the items on the booth, so it is kept through whatever
                // ware stands there at that moment.
                Restock(slotId);
                DWNotify.Show(DWItem.NameOf(kind) + " summoned to the counter.\nCarry her where you want her, then freeze the booth to keep it.", 6f);
                DWLog.Info("Booth: summoned ware '" + slotId + "' at " + want.ToString("F2") + " - one berth added, the rest of the stall untouched; every summon lands on this same spot.");
            }
            catch (Exception E) { DWLog.Warn("Booth: summoning a ware: " + E.Message); }
        }

        /// <summary>Ctrl+Alt+F: freeze the nearest booth within 25 m, or thaw it if it is frozen.</summary>
        internal static void ToggleFreeze()
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            DWMerchant at = null;
            float best = 25f;
            foreach (DWMerchant m in _live)
            {
                if (m == null) continue;
                float d = m.DistanceTo(cam.transform.position);
                if (d < best) { best = d; at = m; }
            }
            if (at == null)
            {
                DWNotify.Show("No Cannon Merchant booth within reach to freeze. Ctrl+Alt+M lays one out.", 4f);
                return;
            }
            // One key both freezes and thaws; which happens depends on the nearest booth's current
            // state.
            if (at.frozen) at.Unfreeze(); else at.Freeze();
        }

        /// <summary>Periodic housekeeping, every 5 s: restore saved booths near the camera, drop
        /// destroyed booths, and let the shop keep each live booth up to date.</summary>
        internal static void Tick()
        {
            // Throttle: the scan and prune below run at most once every 5 s of game time.
            if (Time.time < _nextScan) return;
            _nextScan = Time.time + 5f;
            Camera cam = Camera.main;
            // Restoring comes before pruning, so a booth just restored from file gets its
            // DWShop.Ensure call in the same tick.
            if (cam != null) RestoreNearby(cam);
            // Backwards so that destroyed booths can be removed in place; every live one is passed
            // to DWShop.Ensure.
            for (int i = _live.Count - 1; i >= 0; i--)
                if (_live[i] == null) _live.RemoveAt(i);
                else DWShop.Ensure(_live[i]);
        }
        // ---------------- FIND A SPOT / FOUND IT ----------------
        private static void FoundKit(Camera cam)
        {
            // Flattened to the horizontal so the booth stands level whatever the camera's pitch.
            Vector3 look = cam.transform.forward; look.y = 0f; look.Normalize();
            // The site is 2.4 m ahead of the camera along that flattened direction.
            Vector3 spot = cam.transform.position + look * 2.4f;
            RaycastHit gh;
            // The ground is looked for from 1.5 m above the spot; if none is found, the booth
            // stands 1.5 m below the camera's height.
            if (DWGround.Under(spot + Vector3.up * 1.5f, 10f, null, out gh)) spot.y = gh.point.y;
            else spot.y = cam.transform.position.y - 1.5f;

            // The nearest shopkeeper within 500 m of the site, leaving out keepers that
            // DWShop.IsOurs claims.
            Shopkeeper keeper = NearestKeeper(spot, 500f);
            if (keeper == null) { DWNotify.Show("No shopkeeper near enough to anchor the Cannon Merchant - found him inside a port.", 4f); return; }

            GameObject go = new GameObject("DW_CANNON_MERCHANT");
            go.transform.position = spot;
            // The booth's forward axis points back toward the camera, so its front faces the
            // player who laid it out.
            go.transform.rotation = Quaternion.LookRotation(-look, Vector3.up);
            RideTheWorld(go);                       // ride the floating origin (never left behind when the world shifts)
            DWMerchant m = go.AddComponent<DWMerchant>();
            m.anchor = keeper; m.anchorName = keeper.name.Replace("|", "");   // the saved block must stay line-shaped
            // The port is the one whose Port component stands nearest the keeper, not the nearest
            // to the player.
            m.portIndex = PortIndexNear(keeper.transform.position);
            DWLog.Info("Booth: founded at " + PortNameOf(m.portIndex) + " (port " + m.portIndex + "), anchored to '" + keeper.name + "'.");
            // A fresh kit always starts thawed and arrangeable; trading begins only at Ctrl+Alt+F.
            m.frozen = false;
            _live.Add(m);

            // Lay out from the saved pattern when there is one, else a fresh default kit
            Layout saved = LoadLayout();
            if (saved != null && m.FoundFromLayout(saved)) { }
            else
            {
                // Default layout in booth space: table at the origin, the merchant 1.3 m behind
                // it, and the stool with the clerk on the same spot, 2.6 m to the right and 0.9 m
                // behind.
                m.BuildTable(new Vector3(0f, 0f, 0f), Quaternion.identity, true);
                m.BuildMan(new Vector3(0f, 0f, -1.3f), Quaternion.identity);
                m.BuildChair(new Vector3(2.6f, 0f, -0.9f), Quaternion.identity, true);
                m.BuildMan2(new Vector3(2.6f, 0f, -0.9f), Quaternion.identity);
                // One of each berth laid out along the front of the booth, on the ground below
                float x = -3.5f;
                foreach (ItemKind kind in Wares)
                {
                    if (DWItem.IsSwivel(kind) && !DWItem.SwivelAvailable()) { DWLog.Warn("Merchant: swivel gun skipped - no model."); continue; }
                    for (int v = 0; v < KitCount(kind); v++)
                    {
                        Vector3 p = new Vector3(x, 1.5f, 1.6f);
                        Vector3 wp = go.transform.TransformPoint(p);
                        RaycastHit wh;
                        if (DWGround.Under(wp + Vector3.up * 1f, 8f, go.transform, out wh)) wp = wh.point + Vector3.up * 0.03f;
                        DWItem placed = DWItem.Spawn(kind, wp);
                        // Parented with the world pose kept. These wares have no slotId, price or
                        // stall until Freeze numbers them.
                        placed.transform.SetParent(go.transform, true);   // part of the kit; arrangeable
                        x += DWItem.IsGunItem(kind) ? 3.4f : (kind == ItemKind.SwivelGun ? 1.8f : (DWItem.IsCrate(kind) ? 1f : 0.45f));
                    }
                }
            }
            // The message differs only in its opening words; the controls it lists are the same
            // either way.
            DWNotify.Show((saved != null ? "Cannon Merchant kit laid out to your saved pattern - " : "Cannon Merchant kit laid out - ")
                + "ARRANGE it: ALT+F carries the furniture (table, stool, both men) and the guns; F or a click carries the small goods. R and the mouse wheel turn whatever you hold. "
                + "Ctrl+Alt+M re-lays the kit if it landed badly; Ctrl+Alt+F FREEZES the booth.", 12f);
            DWLog.Info("Cannon Merchant kit founded near '" + keeper.name + "' - arranging.");
        }

        // ---------------- THE SAVED PATTERN ----------------
        // One record per line, | separated, centred on the counter:
        //   PIECE|DW_ARMS_TABLE|<x,y,z>|<qx,qy,qz,qw>
        //   WARE|Shot18#0|<x,y,z>|<qx,qy,qz,qw>
        private static string LayoutFile => Path.Combine(
            Path.GetDirectoryName(typeof(DangerousWatersPlugin).Assembly.Location), "dw_booth_layout.txt");

        /// <summary>
        /// Writes the booth's current arrangement as a position-free template: every piece is
        /// expressed relative to the table's position and yaw, so the next port's booth lays out
        /// the same shape around its own origin.
        /// </summary>
        private void SaveLayout()
        {
            try
            {
                Vector3 centre = Vector3.zero;
                Quaternion facing = Quaternion.identity;
                // Transform.Find looks at direct children only, so this finds the table only while
                // it is a piece of the booth.
                Transform table = base.transform.Find("DW_ARMS_TABLE");
                if (table != null)
                {
                    centre = table.localPosition;
                    // Only the table's yaw is taken out; any tilt stays in the saved rotations.
                    facing = Quaternion.Euler(0f, table.localEulerAngles.y, 0f);
                }
                else
                {
                    // With no table, the centre is the average local position of all direct
                    // children, and the facing stays unturned.
                    int count = 0;
                    foreach (Transform c in base.transform)
                    {
                        if (c == null) continue;
                        centre += c.localPosition;
                        count++;
                    }
                    if (count > 0) centre /= count;
                }
                Quaternion unturn = Quaternion.Inverse(facing);
                List<string> lines = new List<string>();
                foreach (Transform c in base.transform)
                {
                    // Example: with the table at local (2,0,1) yawed 90°, a piece at (2,0,3) has
                    // offset (0,0,2), and unturning by -90° gives (-2,0,0). The table itself saves
                    // as the origin with no yaw.
                    Vector3 p = unturn * (c.localPosition - centre);
                    Quaternion r = unturn * c.localRotation;
                    DWItem wi = c.GetComponent<DWItem>();
                    // A ware that is a direct child writes its own slot, or "kind#0" when it has
                    // none yet.
                    if (wi != null) lines.Add("WARE|" + (string.IsNullOrEmpty(wi.slotId) ? wi.kind + "#0" : wi.slotId) + "|" + F(p) + "|" + FQ(r));
                    else if (c.name.StartsWith("DW_SHOP_"))
                    {
                        // For a spawner-held ware the slot id is the holder's name after
                        // "DW_SHOP_", and the pose is taken from the first child that carries a
                        // ShipItem.
                        string sid = c.name.Substring("DW_SHOP_".Length);
                        foreach (Transform ch in c)
                            if (ch != null && ch.GetComponent<ShipItem>() != null)
                            {
                                // That ware is a grandchild, so its world pose is brought into
                                // booth space before centring and unturning.
                                lines.Add("WARE|" + sid + "|" + F(unturn * (base.transform.InverseTransformPoint(ch.position) - centre))
                                    + "|" + FQ(unturn * (Quaternion.Inverse(base.transform.rotation) * ch.rotation)));
                                break;
                            }
                    }
                    else if (c.name == "DW_ARMS_TABLE" || c.name == "DW_MERCHANT_MAN" || c.name == "DW_MERCHANT_MAN2" || c.name == "DW_ARMS_CHAIR")
                        lines.Add("PIECE|" + c.name + "|" + F(p) + "|" + FQ(r));
                }
                // The whole file is replaced on each freeze, with no backup copy, unlike the booth
                // file.
                File.WriteAllLines(LayoutFile, lines.ToArray());
                DWLog.Info("Booth pattern saved, centred on the counter (" + lines.Count + " pieces; the stall stood " + centre.magnitude.ToString("F1") + " m from the booth origin, and that offset has been taken out) - the next port lays out like this one, in front of you.");
            }
            catch (Exception E) { DWLog.Warn("Booth pattern save: " + E.Message); }
        }

        /// <summary>
        /// Reads the template written by SaveLayout. Returns null when the file is missing, when it
        /// has no usable records, or when any line throws, for example a number V or Q cannot
        /// parse.
        /// </summary>
        private static Layout LoadLayout()
        {
            try
            {
                if (!File.Exists(LayoutFile)) return null;
                Layout layout = new Layout();
                foreach (string line in File.ReadAllLines(LayoutFile))
                {
                    string[] f = line.Split('|');
                    // Lines without exactly four fields are skipped, which also passes over blank
                    // lines.
                    if (f.Length != 4) continue;
                    if (f[0] == "PIECE")
                    {
                        layout.pieceNames.Add(f[1]);
                        layout.piecePos.Add(V(f[2]));
                        layout.pieceRot.Add(Q(f[3]));
                    }
                    else if (f[0] == "WARE")
                    {
                        layout.wareSlots.Add(f[1]);
                        layout.warePos.Add(V(f[2]));
                        layout.wareRot.Add(Q(f[3]));
                    }
                }
                // A file holding no PIECE or WARE record counts as no pattern, so FoundKit lays
                // out the default kit.
                if (layout.pieceNames.Count == 0 && layout.wareSlots.Count == 0) return null;
                return layout;
            }
            catch (Exception E)
            {
                DWLog.Warn("Booth pattern load: " + E.Message);
                return null;
            }
        }

        /// <summary>
        /// The saved offsets are used directly as booth-local values. The counter therefore lands
        /// on the new booth's origin, turned by the booth's own facing.
        /// </summary>
        private bool FoundFromLayout(Layout l)
        {
            try
            {
                for (int i = 0; i < l.pieceNames.Count; i++)
                {
                    string n = l.pieceNames[i];
                    // Built with landing off: the piece keeps the saved height instead of being
                    // lifted onto the ground, and SeatRotation applies only the yaw.
                    if (n == "DW_ARMS_TABLE") BuildTable(l.piecePos[i], l.pieceRot[i], false);
                    else if (n == "DW_MERCHANT_MAN") BuildMan(l.piecePos[i], l.pieceRot[i]);
                    else if (n == "DW_MERCHANT_MAN2") BuildMan2(l.piecePos[i], l.pieceRot[i]);
                    else if (n == "DW_ARMS_CHAIR") BuildChair(l.piecePos[i], l.pieceRot[i], false);
                }
                for (int i = 0; i < l.wareSlots.Count; i++)
                {
                    ItemKind kind;
                    // A slot whose kind no longer parses is skipped instead of failing the whole
                    // layout.
                    try { kind = KindOfSlot(l.wareSlots[i]); } catch { continue; }
                    if (DWItem.IsSwivel(kind) && !DWItem.SwivelAvailable()) continue;
                    // A bare kind name is treated as berth 0 of that kind.
                    string sid = l.wareSlots[i].Contains("#") ? l.wareSlots[i] : l.wareSlots[i] + "#0";
                    _wareSpots[sid] = l.warePos[i];
                    _wareRots[sid] = l.wareRot[i];
                    Restock(sid);
                }
                // Fills any kit berth the pattern lacked, so a booth laid from a pared-down
                // pattern still starts with the whole kit to pare down again.
                StockNewWares();
                DWLog.Info("Booth laid out from the saved pattern: " + l.pieceNames.Count + " piece(s), " + l.wareSlots.Count + " ware(s) - plus any kind the pattern lacked, so the whole kit is on hand to pare down.");
                return true;
            }
            catch (Exception E)
            {
                DWLog.Warn("Booth pattern: " + E.Message);
                // False makes FoundKit fall back to the default layout.
                return false;
            }
        }

        // ---------------- THE FURNITURE AND THE MEN ----------------
        private void BuildTable(Vector3 lp, Quaternion lr, bool land = true)
        {
            // Counter dimensions in metres: 2.28 wide, 0.86 deep, 0.835 high, with a 6.5 cm top
            // over four boards and 8.5 cm legs.
            GameObject table = BuildPlankTable(2.28f, 0.86f, 0.835f, 0.065f, 0.085f, 4);
            table.name = "DW_ARMS_TABLE";
            table.transform.SetParent(base.transform, false);
            // The rotation is seated before the position is set, so the landing bounds below are
            // measured in the final orientation.
            SeatRotation(table, lr, land);
            table.transform.localPosition = lp;
            // Landing applies only when a kit is founded fresh. The table is lifted so its lowest
            // renderer sits at the booth origin's height; if the bounds bottom lies 0.2 m below
            // the origin, the table rises 0.2 m.
            Renderer[] rs = land ? table.GetComponentsInChildren<Renderer>() : new Renderer[0];
            if (rs.Length != 0)
            {
                Bounds b = rs[0].bounds;
                foreach (Renderer r in rs) b.Encapsulate(r.bounds);
                float lift = base.transform.position.y - b.min.y;
                table.transform.position += Vector3.up * lift;
            }
            // The slabs come from CreatePrimitive and already carry box colliders, so FitCollider
            // finds one and returns without adding another.
            FitCollider(table, new Vector3(3.2f, 0.9f, 1.4f));
            // Every part moves to layer 0 so the player's carry and interaction rays can reach it.
            MakeGrabbable(table);
            // Lets the piece be carried while the booth is thawed; Freeze disables this component
            // and Unfreeze enables it again.
            table.AddComponent<DWArrangeable>();
        }

        private static GameObject BuildPlankTable(float width, float depth, float height, float topThick, float legThick, int boards)
        {
            GameObject root = new GameObject("DW_PLANK_TABLE");
            Material wood = DWWood.Plank();
            float gap = 0.012f;
            // Board width: depth less the gaps, shared among the boards. For the counter, (0.86 -
            // 3 × 0.012) / 4 = 0.206 m.
            float board = (depth - gap * (boards - 1)) / boards;
            for (int i = 0; i < boards; i++)
            {
                // Boards are centred across the depth. For the counter they sit at z = -0.327,
                // -0.109, 0.109 and 0.327, stepping by board plus gap, 0.218 m.
                float z = -depth * 0.5f + board * 0.5f + i * (board + gap);
                GameObject top = Slab(root.transform, wood, new Vector3(width, topThick, board), new Vector3(0f, height - topThick * 0.5f, z));
                top.name = "top_" + i;
            }
            // Legs are inset 9 cm from the ends and 7 cm from the sides. For the counter, legX =
            // 1.14 - 0.0425 - 0.09 = 1.0075 and legZ = 0.3175, with leg height 0.77.
            float legX = width * 0.5f - legThick * 0.5f - 0.09f;
            float legZ = depth * 0.5f - legThick * 0.5f - 0.07f;
            float legH = height - topThick;
            int leg = 0;
            // Each combination of signs places one leg in a corner, giving four legs named leg_0
            // to leg_3.
            for (int sx = -1; sx <= 1; sx += 2)
            {
                for (int sz = -1; sz <= 1; sz += 2)
                {
                    GameObject l = Slab(root.transform, wood, new Vector3(legThick, legH, legThick), new Vector3(sx * legX, legH * 0.5f, sz * legZ));
                    l.name = "leg_" + leg++;
                }
            }
            return root;
        }

        private static GameObject Slab(Transform parent, Material mat, Vector3 size, Vector3 pos)
        {
            // A unit cube with its collider, scaled to the slab size and placed relative to the
            // table root.
            GameObject slab = GameObject.CreatePrimitive(PrimitiveType.Cube);
            slab.transform.SetParent(parent, false);
            slab.transform.localScale = size;
            slab.transform.localPosition = pos;
            Renderer r = slab.GetComponent<Renderer>();
            // sharedMaterial is used, so all slabs draw with the one plank material instead of
            // each getting its own copy.
            if (r != null) r.sharedMaterial = mat;
            return slab;
        }

        private GameObject TryCloneSceneTable()
        {
            // The table form of TryCloneFurniture.
            return TryCloneFurniture(false);
        }

        // Borrow the look of a table (or stool) standing nearby in the scene: the largest of a
        // believable size, the most common mesh on a tie.
        private GameObject TryCloneFurniture(bool stool)
        {
            // Plausible size windows in metres: a stool stands 0.2 to 0.75 high and is 0.25 to 0.9
            // long; a table stands 0.45 to 1.3 high and is 0.9 to 3.2 long.
            float minH = stool ? 0.2f : 0.45f;
            float maxH = stool ? 0.75f : 1.3f;
            float minW = stool ? 0.25f : 0.9f;
            float maxW = stool ? 0.9f : 3.2f;
            try
            {
                MeshFilter best = null;
                float bestArea = -1f;
                int bestCount = 0;
                Dictionary<string, int> counts = new Dictionary<string, int>();
                Dictionary<string, MeshFilter> firsts = new Dictionary<string, MeshFilter>();
                foreach (MeshFilter mf in UnityEngine.Object.FindObjectsOfType<MeshFilter>())
                {
                    if (mf == null || mf.sharedMesh == null) continue;
                    string n = mf.gameObject.name.ToLowerInvariant();
                    // A table search accepts names containing "table"; a stool search also accepts
                    // "stool" and "chair".
                    if (!n.Contains("table") && (!stool || (!n.Contains("stool") && !n.Contains("chair")))) continue;
                    // Names mentioning nav, chart or map are left out, even when they also contain
                    // "table".
                    if (n.Contains("nav") || n.Contains("chart") || n.Contains("map")) continue;
                    // Only scene objects within 300 m of the booth origin are considered.
                    if (Vector3.Distance(mf.transform.position, base.transform.position) > 300f) continue;
                    Renderer r = mf.GetComponent<Renderer>();
                    if (r == null) continue;
                    Vector3 size = r.bounds.size;
                    float longSide = Mathf.Max(size.x, size.z);
                    float shortSide = Mathf.Min(size.x, size.z);
                    if (size.y < minH || size.y > maxH) continue;
                    if (longSide < minW || longSide > maxW) continue;
                    // The short side must be at least 30% of the minimum length, which rules out
                    // thin beams and shelves.
                    if (shortSide < minW * 0.3f) continue;
                    // The bottom may sit no more than 1.4 m above the booth origin, which rules
                    // out furniture on upper floors.
                    if (r.bounds.min.y - base.transform.position.y > 1.4f) continue;
                    string mesh = mf.sharedMesh.name;
                    int seen;
                    // Counts objects per mesh name and keeps only the first one seen of each,
                    // which stands for all its copies.
                    counts.TryGetValue(mesh, out seen);
                    counts[mesh] = seen + 1;
                    if (!firsts.ContainsKey(mesh)) firsts[mesh] = mf;
                }
                foreach (KeyValuePair<string, int> kv in counts)
                {
                    MeshFilter mf = firsts[kv.Key];
                    Renderer r = mf.GetComponent<Renderer>();
                    float area = r.bounds.size.x * r.bounds.size.z;
                    // The largest footprint wins. Mathf.Approximately treats near-equal areas as a
                    // tie, which the more frequent mesh then takes.
                    if (area > bestArea || (Mathf.Approximately(area, bestArea) && kv.Value > bestCount))
                    {
                        best = mf;
                        bestArea = area;
                        bestCount = kv.Value;
                    }
                }
                if (best == null)
                {
                    DWLog.Warn("Furniture: no " + (stool ? "stool" : "table") + " of a believable size within reach.");
                    return null;
                }
                GameObject clone = CloneVisualsOnly(best.gameObject);
                if (clone == null) return null;
                // The source's world rotation is carried on the clone so SeatRotation can keep its
                // tilt when founding.
                clone.AddComponent<DWKeepRotation>().source = best.transform.rotation;
                Renderer br = best.GetComponent<Renderer>();
                Vector3 bs = br != null ? br.bounds.size : Vector3.zero;
                DWLog.Info("Cannon Merchant: borrowed '" + best.gameObject.name + "' (" + bs.x.ToString("F2") + " x " + bs.y.ToString("F2") + " x " + bs.z.ToString("F2") + " m, seen " + bestCount + "x nearby).");
                return clone;
            }
            catch (Exception E)
            {
                DWLog.Warn("Furniture borrow: " + E.Message);
                return null;
            }
        }

        // A copy of the meshes only - no scripts, colliders or lower LODs.
        private static GameObject CloneVisualsOnly(GameObject src)
        {
            try
            {
                GameObject root = new GameObject("DW_FURNITURE");
                // The root takes the source's position and rotation, while each part below is
                // placed by its own world pose.
                root.transform.position = src.transform.position;
                root.transform.rotation = src.transform.rotation;
                root.transform.localScale = Vector3.one;
                int copied = 0;
                foreach (MeshFilter mf in src.GetComponentsInChildren<MeshFilter>(false))
                {
                    if (mf == null || mf.sharedMesh == null) continue;
                    MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                    // Only enabled MeshRenderers are copied, so hidden variants of the furniture
                    // are left out.
                    if (mr == null || !mr.enabled) continue;
                    string n = mf.gameObject.name.ToLowerInvariant();
                    // Lower detail meshes are recognised by name and skipped, so only the
                    // full-detail mesh is copied.
                    if (n.Contains("lod1") || n.Contains("lod2") || n.Contains("lod3")) continue;
                    GameObject part = new GameObject(mf.gameObject.name);
                    part.transform.SetParent(root.transform, false);
                    part.transform.position = mf.transform.position;
                    part.transform.rotation = mf.transform.rotation;
                    // Each part takes the source part's world scale as its local scale under the
                    // unit-scale root.
                    part.transform.localScale = mf.transform.lossyScale;
                    part.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                    part.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
                    copied++;
                }
                // When nothing was copied, the empty root is destroyed and null tells the caller
                // nothing was borrowed.
                if (copied == 0)
                {
                    UnityEngine.Object.Destroy(root);
                    return null;
                }
                return root;
            }
            catch (Exception E)
            {
                DWLog.Warn("Furniture copy: " + E.Message);
                return null;
            }
        }

        private void BuildMan(Vector3 lp, Quaternion lr)
        {
            // The configured value is used as a port index whose dude supplies the likeness; 25 is
            // used when the config entry does not exist.
            int face = DWConfig.MerchantFace != null ? DWConfig.MerchantFace.Value : 25;
            BuildPerson("DW_MERCHANT_MAN", face, lp, lr);
        }

        private void BuildMan2(Vector3 lp, Quaternion lr)
        {
            // The clerk's likeness comes from port 26 when the config entry does not exist.
            int face = DWConfig.ClerkFace != null ? DWConfig.ClerkFace.Value : 26;
            BuildPerson("DW_MERCHANT_MAN2", face, lp, lr);
        }

        // A still likeness of a port's dude (or the anchor keeper), stripped of scripts, physics and UI.
        private void BuildPerson(string name, int portIndex, Vector3 lp, Quaternion lr)
        {
            try
            {
                // The likeness comes from the given port's dude. When that port is not loaded, the
                // booth's own anchor keeper is copied instead.
                GameObject source = DudeFromPort(portIndex);
                if (source == null && anchor != null)
                {
                    source = anchor.gameObject;
                    DWLog.Warn("Booth: port " + portIndex + "'s dude is not loaded - using the local shopkeeper's likeness instead.");
                }
                if (source == null) return;
                bool wasActive = source.activeSelf;
                // The source is deactivated for the copy so the clone is created inactive and its
                // scripts do not start before they are stripped. The finally restores the source's
                // state even if Instantiate throws.
                source.SetActive(false);
                GameObject man;
                try { man = UnityEngine.Object.Instantiate(source); }
                finally { source.SetActive(wasActive); }
                man.name = name;
                // Every script on the copy is removed, leaving only a visual figure.
                foreach (MonoBehaviour mb in man.GetComponentsInChildren<MonoBehaviour>(true))
                    if (mb != null) UnityEngine.Object.DestroyImmediate(mb);
                foreach (Rigidbody rb in man.GetComponentsInChildren<Rigidbody>(true))
                    if (rb != null) UnityEngine.Object.DestroyImmediate(rb);
                foreach (Transform t in man.GetComponentsInChildren<Transform>(true))
                {
                    if (t == null || t == man.transform) continue;
                    string n = t.name.ToLowerInvariant();
                    // Matching is by substring of the lowercased name, so any child whose name
                    // contains "ui" anywhere is hidden too.
                    if (n.Contains("canvas") || n.Contains("ui") || n.Contains("dialog") || n.Contains("mission") || n.Contains("speech"))
                        t.gameObject.SetActive(false);
                }
                foreach (Collider col in man.GetComponentsInChildren<Collider>(true))
                    if (col != null) UnityEngine.Object.DestroyImmediate(col);
                man.SetActive(true);
                man.transform.SetParent(base.transform, false);
                man.transform.localPosition = lp;
                man.transform.localRotation = lr;
                // Gives the copy the source's world scale under the booth. With a booth at world
                // scale 2 and a source at 1, the local scale becomes 0.5; a zero axis on the booth
                // uses the source value unchanged.
                Vector3 want = source.transform.lossyScale;
                Vector3 have = base.transform.lossyScale;
                man.transform.localScale = new Vector3(
                    have.x != 0f ? want.x / have.x : want.x,
                    have.y != 0f ? want.y / have.y : want.y,
                    have.z != 0f ? want.z / have.z : want.z);
                MakeGrabbable(man);
                CapsuleCollider cap = man.AddComponent<CapsuleCollider>();
                Renderer[] rs = man.GetComponentsInChildren<Renderer>(true);
                if (rs.Length != 0)
                {
                    Bounds b = rs[0].bounds;
                    foreach (Renderer r in rs) b.Encapsulate(r.bounds);
                    // The capsule is at least 0.6 m tall. Its radius is 40% of the wider
                    // footprint, clamped to 0.2 to 0.5 m, and it is centred half its height above
                    // the lowest renderer point.
                    float h = Mathf.Max(0.6f, b.size.y);
                    float foot = b.min.y - man.transform.position.y;
                    cap.height = h;
                    cap.radius = Mathf.Clamp(Mathf.Max(b.size.x, b.size.z) * 0.4f, 0.2f, 0.5f);
                    cap.center = new Vector3(0f, foot + h * 0.5f, 0f);
                }
                else
                {
                    // With no renderers, a person-sized fallback capsule is used: 1.8 m tall, 0.32
                    // m radius, centred 0.9 m up.
                    cap.height = 1.8f;
                    cap.radius = 0.32f;
                    cap.center = new Vector3(0f, 0.9f, 0f);
                }
                man.AddComponent<DWArrangeable>();
                // Only the clerk gets DWGunTalk; the merchant figure gets none.
                if (name == "DW_MERCHANT_MAN2") man.AddComponent<DWGunTalk>();
                DWLog.Info("Booth: '" + name + "' cloned from '" + source.name + "'.");
            }
            catch (Exception E)
            {
                DWLog.Warn("Booth: could not clone " + name + " (" + E.Message + ").");
            }
        }

        /// <summary>
        /// Fetches the figure of a port by index from the game's static Port.ports array and its
        /// GetDude method. Returns null for an index out of range, an empty slot, a missing member,
        /// or any reflection failure.
        /// </summary>
        private static GameObject DudeFromPort(int index)
        {
            try
            {
                Type portType = typeof(Shopkeeper).Assembly.GetType("Port");
                if (portType == null) return null;
                FieldInfo portsF = portType.GetField("ports", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (portsF == null) return null;
                Array ports = portsF.GetValue(null) as Array;
                if (ports == null || index < 0 || index >= ports.Length) return null;
                object port = ports.GetValue(index);
                if (port == null) return null;
                MethodInfo getDude = portType.GetMethod("GetDude", Field);
                if (getDude == null) return null;
                Component dude = getDude.Invoke(port, null) as Component;
                return dude != null ? dude.gameObject : null;
            }
            catch (Exception E)
            {
                DWLog.Warn("Port dude lookup: " + E.Message);
                return null;
            }
        }

        private void BuildChair(Vector3 lp, Quaternion lr, bool land = true)
        {
            // The stool reuses the table builder at stool size: 0.52 m square, 0.5 m high, with
            // two top boards.
            GameObject chair = BuildPlankTable(0.52f, 0.52f, 0.5f, 0.065f, 0.075f, 2);
            chair.name = "DW_ARMS_CHAIR";
            chair.transform.SetParent(base.transform, false);
            SeatRotation(chair, lr, land);
            chair.transform.localPosition = lp;
            Renderer[] all = chair.GetComponentsInChildren<Renderer>();
            if (all.Length != 0)
            {
                Bounds b = all[0].bounds;
                foreach (Renderer r in all) b.Encapsulate(r.bounds);
                if (b.size.y > 0.05f)
                {
                    // Scales the stool to about 0.56 m tall, with the factor clamped to 0.6 to
                    // 2.2. The plank stool measures 0.5 m, so its factor is 1.12.
                    float scale = Mathf.Clamp(0.56f / b.size.y, 0.6f, 2.2f);
                    chair.transform.localScale *= scale;
                }
            }
            // Landing is measured again after the rescale so the resized stool rests on the booth
            // origin's height.
            Renderer[] rs = land ? chair.GetComponentsInChildren<Renderer>() : new Renderer[0];
            if (rs.Length != 0)
            {
                Bounds b = rs[0].bounds;
                foreach (Renderer r in rs) b.Encapsulate(r.bounds);
                chair.transform.position += Vector3.up * (base.transform.position.y - b.min.y);
            }
            FitCollider(chair, new Vector3(0.5f, 0.56f, 0.5f));
            MakeGrabbable(chair);
            chair.AddComponent<DWArrangeable>();
        }

        /// <summary>
        /// A floating text sign. In the code shown it is built only when a saved booth block names
        /// it as a piece.
        /// </summary>
        private void BuildSign(Vector3 lp, Quaternion lr)
        {
            GameObject sign = new GameObject("DW_ARMS_SIGN");
            sign.transform.SetParent(base.transform, false);
            sign.transform.localPosition = lp;
            sign.transform.localRotation = lr;
            // At a scale of 0.12 the 18 × 6 × 1 collider covers about 2.16 × 0.72 × 0.12 m around
            // the text.
            sign.transform.localScale = Vector3.one * 0.12f;
            TextMesh text = sign.AddComponent<TextMesh>();
            text.anchor = TextAnchor.MiddleCenter;
            text.alignment = TextAlignment.Center;
            text.fontSize = 48;
            text.color = new Color(0.92f, 0.85f, 0.65f);
            text.text = "ARMS  &  POWDER";
            BoxCollider box = sign.AddComponent<BoxCollider>();
            box.size = new Vector3(18f, 6f, 1f);
            sign.AddComponent<DWArrangeable>();
        }

        /// <summary>
        /// Average world position of the booth's direct children, leaving out the shop area. With
        /// no counted child, or after an exception, it returns the booth origin.
        /// </summary>
        internal Vector3 StallCentre()
        {
            try
            {
                Vector3 sum = Vector3.zero;
                int n = 0;
                foreach (Transform c in base.transform)
                {
                    if (c == null) continue;
                    if (c.name == "DW_SHOP_AREA") continue;
                    sum += c.position;
                    n++;
                }
                if (n > 0) return sum / n;
            }
            catch { }
            return base.transform.position;
        }

        // Distance to the nearest piece of the booth (or its origin).
        internal float DistanceTo(Vector3 from)
        {
            // Starts from the booth origin, so a booth without pieces is still measured from its
            // origin.
            float best = Vector3.Distance(base.transform.position, from);
            try
            {
                foreach (Transform c in base.transform)
                {
                    if (c == null) continue;
                    float d = Vector3.Distance(c.position, from);
                    if (d < best) best = d;
                }
            }
            catch { }
            return best;
        }

        /// <summary>Ctrl+Alt+F - freeze the laid-out kit into THIS PORT'S booth: every ware on it gets
        /// its berth where it stands, a sale price and this booth as its stall; the pieces can no
        /// longer be arranged, and all frozen booths are written to dw_merchants.txt.</summary>
        internal void Freeze()
        {
            frozen = true;
            // Only items that are stall stock when freezing get berths, so wares carried off or
            // deleted before the freeze drop out of the booth.
            _wareSpots.Clear(); _wareRots.Clear();   // rebuilt from the arranged table
            // Berths holding the SAME kind take successive sequence numbers, so slotId (kind#seq)
            // stays unique per booth.
            Dictionary<ItemKind, int> nextSeq = new Dictionary<ItemKind, int>();
            int fixedUp = 0;
            // Sequence numbers follow hierarchy order, which can renumber slots. With three Shot4
            // on the booth they become Shot4#0, #1 and #2 whatever ids they carried before.
            foreach (DWItem it in GetComponentsInChildren<DWItem>(true))
            {
                if (!IsStallStock(it.transform)) continue;
                int seq;
                nextSeq.TryGetValue(it.kind, out seq);
                nextSeq[it.kind] = seq + 1;
                it.slotId = it.kind + "#" + seq;
                // The berth is where the ware stands now, stored local to the booth; the rotation
                // is stored relative to the booth's rotation.
                _wareSpots[it.slotId] = base.transform.InverseTransformPoint(it.transform.position);
                _wareRots[it.slotId] = Quaternion.Inverse(base.transform.rotation) * it.transform.rotation;
                it.salePrice = DWItem.PriceOf(it.kind);
                it.stall = this;
                // Holders are moved to their ware's pose so later restocks and returns use the
                // arranged spot.
                if (Rehome(it)) fixedUp++;
            }
            if (fixedUp > 0) DWLog.Info("Booth: " + fixedUp + " ware(s) re-homed to where they were arranged - a sale restocks them there, and an unpaid one walks back there.");
            foreach (DWArrangeable a in GetComponentsInChildren<DWArrangeable>(true)) a.enabled = false;
            // Booths are saved first, then the layout template, so the booth file holds this
            // port's exact state and the template carries the shape to other ports.
            SaveAllBooths();
            SaveLayout();   // the arrangement is also the pattern the next port lays out from
            DWNotify.Show("The Cannon Merchant is OPEN FOR BUSINESS - this arrangement is now this port's booth.", 6f);
            DWLog.Info("Cannon Merchant frozen and trading - every ware re-homed to her arranged spot.");
        }

        /// <summary>A ware held under a DW_SHOP_ holder: move the holder to where the ware actually
        /// stands, and update the ship item's shop position and rotation to match. Returns true if
        /// the holder moved.</summary>
        private static bool Rehome(DWItem it)
        {
            try
            {
                // Applies only to wares held directly under a "DW_SHOP_" holder; any other ware
                // returns false untouched.
                Transform shop = it.transform.parent;
                if (shop == null || !shop.name.StartsWith("DW_SHOP_")) return false;
                Vector3 wp = it.transform.position;
                Quaternion wr = it.transform.rotation;
                // A move counts when the holder is more than 1 cm away (squared distance 0.0001)
                // or turned more than 0.1° from the ware.
                bool moved = (shop.position - wp).sqrMagnitude > 0.0001f
                          || Quaternion.Angle(shop.rotation, wr) > 0.1f;
                // Moving the holder drags its child along, so the ware is set back to its own
                // world pose afterwards.
                if (moved) { shop.position = wp; shop.rotation = wr; it.transform.position = wp; it.transform.rotation = wr; }
                ShipItem si = it.GetComponent<ShipItem>();
                if (si != null && ShopAreaF != null)
                {
                    Component area = ShopAreaF.GetValue(si) as Component;
                    if (area != null)
                    {
                        // The game's shop position is stored relative to the item's shop area, so
                        // the world point is converted into that area's space.
                        if (ShopPosF != null) ShopPosF.SetValue(si, area.transform.InverseTransformPoint(wp));
                        if (ShopRotF != null) ShopRotF.SetValue(si, wr);
                    }
                }
                return moved;
            }
            catch (Exception e) { DWLog.Warn("Booth: re-homing a ware: " + e.Message); return false; }
        }

        /// <summary>A ware is stall stock if it is a direct piece of the booth, or one level deeper
        /// under a DW_SHOP_ holder.</summary>
        private bool IsStallStock(Transform t)
        {
            if (t == null) return false;
            if (t.parent == base.transform) return true;
            // A ware nested deeper, or under a differently named parent, does not count as stall
            // stock.
            return t.parent != null && t.parent.parent == base.transform
                && t.parent.name.StartsWith("DW_SHOP_");
        }

        /// <summary>Thaw the booth for re-arrangement: its wares lose their price and stall, and the pieces can be carried again.</summary>
        internal void Unfreeze()
        {
            // Berths, drops and positions stay; only selling stops and arranging is enabled again.
            frozen = false;
            foreach (DWItem it in GetComponentsInChildren<DWItem>(true))
            {
                if (!IsStallStock(it.transform)) continue;
                it.salePrice = 0; it.stall = null;
            }
            foreach (DWArrangeable a in GetComponentsInChildren<DWArrangeable>(true)) a.enabled = true;
            // This booth is no longer frozen, so its old block on disk is kept as written; the
            // last frozen state stays saved until the next freeze.
            SaveAllBooths();
            DWNotify.Show("Booth unfrozen - re-arrange it, then Ctrl+Alt+F to freeze again.", 5f);
        }

        // ---------------- THE BOOTH FILE ----------------
        // One block per frozen booth, | separated:
        //   BOOTH|<anchor key>|<x,y,z>|<qx,qy,qz,qw>     <- the booth origin, local to the anchor keeper
        //   DROP|<kind#seq>|-|-                          <- a deleted berth
        //   WARE|Shot18#0|<x,y,z>|<qx,qy,qz,qw>          <- relative to the booth origin
        //   SHELTER|<mesh>|<x,y,z>|<qx,qy,qz,qw>
        //   PIECE|DW_ARMS_TABLE|<x,y,z>|<qx,qy,qz,qw>
        //   END
        /// <summary>Write dw_merchants.txt: every block on disk whose booth is not frozen and live right
        /// now is kept as written, and every live frozen booth writes its block afresh. If nothing is
        /// frozen and the file exists, nothing is written.</summary>
        private static void SaveAllBooths()
        {
            try
            {
                // Rebuilds the booth file from two sources: the saved blocks of booths not
                // currently frozen and live, copied unchanged, followed by a fresh block for each
                // frozen live booth.
                List<string> lines = new List<string>();
                // keep every OTHER booth's block exactly as written
                if (File.Exists(PlacementFile))
                {
                    // Lines are gathered block by block and copied only when an END arrives while
                    // keep is true. Lines before the first BOOTH, and a block with no END, are not
                    // carried over.
                    List<string> block = new List<string>(); bool keep = false;
                    foreach (string line in File.ReadAllLines(PlacementFile))
                    {
                        if (line.StartsWith("BOOTH|"))
                        {
                            block.Clear();
                            // A block is replaced when a frozen live booth matches its key exactly
                            // or by bare name. The bare-name match is what lets a portless block
                            // be superseded by a keyed one.
                            string k = line.Split('|')[1];
                            keep = true;
                            foreach (DWMerchant m in _live)
                                if (m != null && m.anchor != null && m.frozen
                                    && (m.AnchorKey() == k || m.anchorName == k)) keep = false;
                        }
                        if (keep) block.Add(line);
                        if (line == "END" && keep) { lines.AddRange(block); block.Clear(); }
                    }
                }
                // One block per FROZEN booth, keyed by its own anchor
                foreach (DWMerchant m in _live)
                {
                    if (m == null || m.anchor == null || !m.frozen) continue;
                    Transform a = m.anchor.transform;
                    // The booth origin and rotation are stored in the anchor keeper's space, which
                    // is what RestoreNearby inverts.
                    lines.Add("BOOTH|" + m.AnchorKey() + "|" + F(a.InverseTransformPoint(m.transform.position)) + "|" + FQ(Quaternion.Inverse(a.rotation) * m.transform.rotation));
                    // DROP lines come directly after the header, so RestoreNearby has read every
                    // drop before StockNewWares runs.
                    foreach (string d in m._dropped)
                        lines.Add("DROP|" + d + "|-|-");
                    // Direct children only. A spawner-held ware is written from the first ShipItem
                    // child of its holder, in booth space.
                    foreach (Transform c in m.transform)
                    {
                        DWItem wi = c.GetComponent<DWItem>();
                        if (wi != null) lines.Add("WARE|" + (string.IsNullOrEmpty(wi.slotId) ? wi.kind + "#0" : wi.slotId)
                            + "|" + F(c.localPosition) + "|" + FQ(c.localRotation));
                        else if (c.name.StartsWith("DW_SHOP_"))
                        {
                            string sid = c.name.Substring("DW_SHOP_".Length);
                            foreach (Transform ch in c)
                                if (ch != null && ch.GetComponent<ShipItem>() != null)
                                { lines.Add("WARE|" + sid + "|" + F(m.transform.InverseTransformPoint(ch.position))
                                    + "|" + FQ(Quaternion.Inverse(m.transform.rotation) * ch.rotation)); break; }
                        }
                        else if (c.name == "DW_ARMS_SHELTER") { DWShelterTag st = c.GetComponent<DWShelterTag>(); lines.Add("SHELTER|" + (st != null ? st.meshName : "") + "|" + F(c.localPosition) + "|" + FQ(c.localRotation)); }
                        else if (c.name == "DW_ARMS_TABLE" || c.name == "DW_MERCHANT_MAN" || c.name == "DW_MERCHANT_MAN2" || c.name == "DW_ARMS_CHAIR" || c.name == "DW_ARMS_SIGN")
                            lines.Add("PIECE|" + c.name + "|" + F(c.localPosition) + "|" + FQ(c.localRotation));
                    }
                    lines.Add("END");
                }
                // never overwrite the saved booths with an empty file
                int committed = 0;
                // Counts the booths that would end up in the file, kept blocks included.
                foreach (string l in lines) if (l.StartsWith("BOOTH|")) committed++;
                // An existing file is never replaced by one without any booth; when there is no
                // file yet, an empty one may still be written.
                if (committed == 0 && File.Exists(PlacementFile))
                {
                    DWLog.Info("Booth save skipped - nothing frozen right now, so the last committed booths stay on disk.");
                    return;
                }
                try
                {
                    // The previous file is copied to a .bak beside it first; a failed copy does
                    // not stop the save.
                    if (File.Exists(PlacementFile)) File.Copy(PlacementFile, PlacementFile + ".bak", true);
                }
                catch { }
                File.WriteAllLines(PlacementFile, lines.ToArray());
                DWLog.Info("Cannon Merchant booths saved (" + committed + " booth(s), " + lines.Count + " line(s)).");
            }
            catch (Exception E) { DWLog.Warn("Booth save: " + E.Message); }
        }

        /// <summary>Visit restore: found every saved booth whose anchor keeper stands within 300 m of
        /// the camera and is not already standing, frozen exactly as it was saved.</summary>
        private static void RestoreNearby(Camera cam)
        {
            try
            {
                // Reads the booth file block by block and builds each saved booth whose keeper is
                // loaded within 300 m of the camera and which is not already standing.
                if (!File.Exists(PlacementFile)) return;
                string[] lines = File.ReadAllLines(PlacementFile);
                int i = 0;
                while (i < lines.Length)
                {
                    // Anything outside a block is skipped until the next BOOTH header.
                    if (!lines[i].StartsWith("BOOTH|")) { i++; continue; }
                    string[] head = lines[i].Split('|');
                    // A malformed header is skipped by itself; the lines of its block are then
                    // passed over by the scan for the next header.
                    if (head.Length != 4) { i++; continue; }
                    string anchorName = head[1];
                    i++;
                    // Already standing: the rest of this block is skipped to its END, and the
                    // outer loop moves past it.
                    if (AlreadyStanding(anchorName))
                    {
                        while (i < lines.Length && lines[i] != "END") i++;
                        continue;
                    }
                    // 'KeeperName@index' is this booth's port identity; a portless key is an old block
                    string wantName; int wantIdx;
                    // "Keeper@7" gives the name "Keeper" and port 7; an old portless key gives
                    // port -1.
                    SplitKey(anchorName, out wantName, out wantIdx);
                    Shopkeeper foundK = null;
                    // The first fitting keeper found is used; others with the same name and port
                    // are ignored.
                    foreach (Shopkeeper k in UnityEngine.Object.FindObjectsOfType<Shopkeeper>())
                        if (KeeperFits(k, wantName, wantIdx)) { foundK = k; break; }
                    // A keeper who is not loaded, or who stands more than 300 m from the camera,
                    // leaves the block for a later tick.
                    if (foundK == null || Vector3.Distance(foundK.transform.position, cam.transform.position) > 300f)
                    {
                        while (i < lines.Length && lines[i] != "END") i++;
                        continue;
                    }
                    GameObject go = new GameObject("DW_CANNON_MERCHANT");
                    // Inverts the save: the local offset and rotation are applied through the
                    // keeper's current transform.
                    go.transform.position = foundK.transform.TransformPoint(V(head[2]));
                    go.transform.rotation = foundK.transform.rotation * Q(head[3]);
                    RideTheWorld(go);
                    DWMerchant m = go.AddComponent<DWMerchant>();
                    m.anchor = foundK; m.anchorName = wantName;
                    // An old portless block takes the port nearest its keeper, so the next save
                    // writes it with a keyed name.
                    m.portIndex = wantIdx >= 0 ? wantIdx : PortIndexNear(foundK.transform.position);
                    // Set before the pieces are built, so SaveAllBooths treats this booth as
                    // frozen from the start.
                    m.frozen = true;
                    DWLog.Info("Booth: restoring at " + PortNameOf(m.portIndex) + " (port " + m.portIndex + ")" + (wantIdx < 0 ? " - old block, claiming this port." : "") + ".");
                    _live.Add(m);
                    while (i < lines.Length && lines[i] != "END")
                    {
                        string[] f = lines[i].Split('|');
                        if (f.Length == 4)
                        {
                            if (f[0] == "PIECE")
                            {
                                if (f[1] == "DW_ARMS_TABLE") m.BuildTable(V(f[2]), Q(f[3]), false);
                                else if (f[1] == "DW_MERCHANT_MAN") m.BuildMan(V(f[2]), Q(f[3]));
                                else if (f[1] == "DW_MERCHANT_MAN2") m.BuildMan2(V(f[2]), Q(f[3]));
                                else if (f[1] == "DW_ARMS_CHAIR") m.BuildChair(V(f[2]), Q(f[3]), false);
                                else if (f[1] == "DW_ARMS_SIGN") m.BuildSign(V(f[2]), Q(f[3]));
                            }
                            else if (f[0] == "SHELTER")
                            {
                                DWStallShelter.Restore(m, f[1], V(f[2]), Q(f[3]));
                            }
                            else if (f[0] == "WARE")
                            {
                                // an unknown kind's berth is dropped on load rather than half-stocked
                                bool known = true;
                                // A berth of a kind that no longer parses is dropped on load
                                // instead of stocked.
                                try { KindOfSlot(f[1]); } catch { known = false; }
                                if (known)
                                {
                                    string sid = f[1].Contains("#") ? f[1] : f[1] + "#0";
                                    m._wareSpots[sid] = V(f[2]); m._wareRots[sid] = Q(f[3]);
                                    m.Restock(sid);
                                }
                            }
                            else if (f[0] == "DROP")
                            {
                                // A bare kind is stored as "kind#0", the same rule used for WARE
                                // slots.
                                m._dropped.Add(f[1].Contains("#") ? f[1] : f[1] + "#0");
                            }
                        }
                        i++;
                    }
                    // Tops up kinds the saved block lacks, less its drops, so wares added to the
                    // kit later still appear at old booths.
                    m.StockNewWares();
                    // A restored booth opens already frozen, so nothing on it can be carried
                    // about.
                    foreach (DWArrangeable a in m.GetComponentsInChildren<DWArrangeable>(true)) a.enabled = false;
                    DWShop.Ensure(m);
                    DWLog.Info("Cannon Merchant restored, trading near '" + anchorName + "'.");
                }
            }
            catch (Exception E) { DWLog.Warn("Booth restore: " + E.Message); }
        }

        // ---------------- TEXT HELPERS (invariant culture - locale-proof) ----------------
        private static string F(Vector3 v) { return v.x.ToString("F2", Inv) + "," + v.y.ToString("F2", Inv) + "," + v.z.ToString("F2", Inv); }
        private static string FQ(Quaternion q) { return q.x.ToString("F3", Inv) + "," + q.y.ToString("F3", Inv) + "," + q.z.ToString("F3", Inv) + "," + q.w.ToString("F3", Inv); }
        /// <summary>
        /// V and Q throw on a missing component or a bad number, and each caller's try/catch deals
        /// with that.
        /// </summary>
        private static Vector3 V(string s) { string[] a = s.Split(','); return new Vector3(float.Parse(a[0], Inv), float.Parse(a[1], Inv), float.Parse(a[2], Inv)); }
        private static Quaternion Q(string s) { string[] a = s.Split(','); return new Quaternion(float.Parse(a[0], Inv), float.Parse(a[1], Inv), float.Parse(a[2], Inv), float.Parse(a[3], Inv)); }

        // ---------------- FLOATING ORIGIN ANCHOR ----------------
        private static void RideTheWorld(GameObject root)
        {
            try
            {
                // Parenting keeps the world pose, so the booth stays where it was built and then
                // moves with the origin manager.
                if (FloatingOriginManager.instance != null) root.transform.SetParent(FloatingOriginManager.instance.transform, true);
                else DWLog.Warn("Booth: no FloatingOriginManager - the booth will be left behind the next time the world shifts.");
            }
            catch (Exception E) { DWLog.Warn("Booth anchoring: " + E.Message); }
        }

        // ---------------- KEEPERS AND PORTS ----------------
        internal static DWMerchant NearestThawed(Vector3 at, float maxDist)
        {
            DWMerchant found = null;
            float best = maxDist;
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                DWMerchant m = _live[i];
                if (m == null) { _live.RemoveAt(i); continue; }
                if (m.frozen) continue;
                float d = m.DistanceTo(at);
                if (d < best) { best = d; found = m; }
            }
            return found;
        }

        /// <summary>
        /// The nearest keeper strictly within maxDist, leaving out those DWShop.IsOurs claims.
        /// Returns null when none qualifies.
        /// </summary>
        internal static Shopkeeper NearestKeeper(Vector3 to, float maxDist)
        {
            Shopkeeper found = null;
            float best = maxDist;
            foreach (Shopkeeper k in UnityEngine.Object.FindObjectsOfType<Shopkeeper>())
            {
                if (k == null) continue;
                if (DWShop.IsOurs(k)) continue;
                float d = Vector3.Distance(k.transform.position, to);
                if (d < best) { best = d; found = k; }
            }
            return found;
        }

        /// <summary>
        /// Returns the portIndex field of the Port component closest to the point, not its position
        /// in the array. Returns -1 when reflection finds nothing or throws.
        /// </summary>
        internal static int PortIndexNear(Vector3 at)
        {
            try
            {
                Type portType = typeof(Shopkeeper).Assembly.GetType("Port");
                if (portType == null) return -1;
                if (_fPortsArr == null) _fPortsArr = AccessTools.Field(portType, "ports");
                if (_fPortIdx == null) _fPortIdx = AccessTools.Field(portType, "portIndex");
                if (_fPortsArr == null || _fPortIdx == null) return -1;
                Array ports = _fPortsArr.GetValue(null) as Array;
                if (ports == null) return -1;
                int bestIdx = -1;
                float bestD = float.MaxValue;
                foreach (object p in ports)
                {
                    Component c = p as Component;
                    if (c == null) continue;
                    float d = Vector3.Distance(c.transform.position, at);
                    if (d < bestD)
                    {
                        bestD = d;
                        // The game's own index is read from each Port, so a reordered array still
                        // yields the right identity.
                        bestIdx = Convert.ToInt32(_fPortIdx.GetValue(p));
                    }
                }
                return bestIdx;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Finds the Port whose portIndex field equals the index and returns its portName. Falls
        /// back to "port N" when the index is negative, the port is not found, or the name is
        /// missing.
        /// </summary>
        internal static string PortNameOf(int index)
        {
            try
            {
                Type portType = typeof(Shopkeeper).Assembly.GetType("Port");
                if (portType == null || index < 0) return "port " + index;
                if (_fPortsArr == null) _fPortsArr = AccessTools.Field(portType, "ports");
                if (_fPortIdx == null) _fPortIdx = AccessTools.Field(portType, "portIndex");
                if (_fPortName == null) _fPortName = AccessTools.Field(portType, "portName");
                Array ports = _fPortsArr != null ? _fPortsArr.GetValue(null) as Array : null;
                if (ports == null || _fPortIdx == null) return "port " + index;
                foreach (object p in ports)
                {
                    if (p == null) continue;
                    if (Convert.ToInt32(_fPortIdx.GetValue(p)) != index) continue;
                    object portName = _fPortName != null ? _fPortName.GetValue(p) : null;
                    return portName != null ? portName.ToString() : "port " + index;
                }
            }
            catch { }
            return "port " + index;
        }

        internal string AnchorKey()
        {
            // Example: keeper "Harbour Keeper" at port 5 gives "Harbour Keeper@5"; with no port
            // the key is the bare name.
            return portIndex >= 0 ? anchorName + "@" + portIndex : anchorName;
        }

        /// <summary>
        /// Splits at the last '@' so names that contain '@' still work. "Keeper@12" gives "Keeper"
        /// and 12; a key with no '@', a leading '@', or a non-number after it stays whole with port
        /// -1.
        /// </summary>
        private static void SplitKey(string key, out string name, out int port)
        {
            port = -1;
            name = key;
            int at = key.LastIndexOf('@');
            if (at <= 0) return;
            int parsed;
            if (!int.TryParse(key.Substring(at + 1), out parsed)) return;
            name = key.Substring(0, at);
            port = parsed;
        }

        /// <summary>
        /// A keeper fits when he is not one of DWShop's, matches by his name with '|' removed, and,
        /// when a port is wanted, stands nearest that port.
        /// </summary>
        private static bool KeeperFits(Shopkeeper k, string wantName, int wantPort)
        {
            if (k == null || DWShop.IsOurs(k)) return false;
            if (k.name.Replace("|", "") != wantName) return false;
            if (wantPort < 0) return true;
            return PortIndexNear(k.transform.position) == wantPort;
        }

        /// <summary>When the port unloads and the anchor keeper is gone, look for him again every 5 s.</summary>
        internal void Reanchor()
        {
            // Does nothing while the anchor is present, and otherwise runs at most once every 5 s
            // of unscaled time.
            if (anchor != null) return;
            if (Time.unscaledTime < _nextAnchorTry) return;
            _nextAnchorTry = Time.unscaledTime + 5f;
            if (!_saidAnchorLost)
            {
                _saidAnchorLost = true;
                DWLog.Warn("Booth: the port has unloaded and the anchor keeper is gone - the stall waits; it re-anchors when he returns.");
            }
            Shopkeeper found = null;
            try
            {
                if (!string.IsNullOrEmpty(anchorName))
                {
                    foreach (Shopkeeper k in UnityEngine.Object.FindObjectsOfType<Shopkeeper>())
                        if (KeeperFits(k, anchorName, portIndex)) { found = k; break; }
                }
                // The nearest-keeper fallback applies only when no port is known; a booth tied to
                // a port waits for its own keeper.
                if (found == null && portIndex < 0) found = NearestKeeper(base.transform.position, 500f);
            }
            catch { }
            if (found != null)
            {
                anchor = found;
                if (string.IsNullOrEmpty(anchorName)) anchorName = found.name.Replace("|", "");
                _saidAnchorLost = false;
                // Once anchored, the port is filled in only if it was unknown; a known port is
                // kept.
                if (portIndex < 0) portIndex = PortIndexNear(found.transform.position);
                DWLog.Info("Booth: the port is back - re-anchored to '" + found.name + "' at " + PortNameOf(portIndex) + " (port " + portIndex + ").");
            }
        }

        // ---------------- STOCK ----------------
        /// <summary>Restock every berth of the kit; a kind the booth has fewer berths of than the kit
        /// (less the deleted ones) gets a new berth a pace in front of the counter.</summary>
        internal void StockNewWares()
        {
            // Each kit berth that exists is restocked; each missing berth within the kit's count
            // less drops gets a new spot in front of the counter.
            try
            {
                Vector3 pos, front, along;
                CounterFront(out pos, out front, out along);
                int laid = 0;
                foreach (ItemKind kind in Wares)
                {
                    if (DWItem.IsSwivel(kind) && !DWItem.SwivelAvailable()) continue;
                    for (int v = 0; v < KitCount(kind); v++)
                    {
                        // Only slot numbers 0 to KitCount - 1 are considered; a summoned berth
                        // beyond that range is not restocked here.
                        string slotId = kind + "#" + v;
                        if (_wareSpots.ContainsKey(slotId))
                        {
                            Restock(slotId);
                            continue;
                        }
                        // No new berth when the kind already has as many berths as the kit allows
                        // once drops are taken off.
                        if (CountOfKind(kind) >= KitCount(kind) - DroppedOfKind(kind)) continue;
                        // New wares line up 1.1 m apart from 1.6 m left of the counter's centre;
                        // the second new one lands 0.5 m left, the third 0.6 m right.
                        Vector3 want = pos + front * 1.3f + along * (laid * 1.1f - 1.6f);
                        RaycastHit gh;
                        if (DWGround.Under(want + Vector3.up * 2f, 8f, base.transform, out gh))
                            want = gh.point + Vector3.up * 0.05f;
                        _wareSpots[slotId] = base.transform.InverseTransformPoint(want);
                        _wareRots[slotId] = Quaternion.identity;
                        Restock(slotId);
                        laid++;
                        DWLog.Info("Booth: new ware '" + slotId + "' laid at " + want.ToString("F2") + " - a pace in front of the counter. Arrange her and freeze the booth again.");
                    }
                }
            }
            catch (Exception E) { DWLog.Warn("Booth: laying out new wares: " + E.Message); }
        }

        // Where the counter stands, which way is in front of it (away from the merchant), and which way runs along it.
        private void CounterFront(out Vector3 pos, out Vector3 front, out Vector3 along)
        {
            // Falls back to the booth origin and axes when there is no table, or when anything
            // below throws.
            pos = base.transform.position;
            front = base.transform.forward;
            along = base.transform.right;
            try
            {
                Transform table = Piece("DW_ARMS_TABLE");
                Transform man = Piece("DW_MERCHANT_MAN");
                if (table != null)
                {
                    pos = table.position;
                    if (man != null)
                    {
                        Vector3 away = table.position - man.position;
                        away.y = 0f;
                        // The front runs from the merchant through the table, kept horizontal, and
                        // is used only when the two stand more than 0.2 m apart (squared 0.04).
                        if (away.sqrMagnitude > 0.04f) front = away.normalized;
                    }
                }
                else if (_wareSpots.Count > 0)
                {
                    Vector3 sum = Vector3.zero;
                    foreach (KeyValuePair<string, Vector3> kv in _wareSpots) sum += kv.Value;
                    // With no table, the counter is the average of the berths, converted from
                    // booth space to world space.
                    pos = base.transform.TransformPoint(sum / _wareSpots.Count);
                }
                // Up crossed with the front gives the horizontal right of the counter: for a front
                // of (0,0,1) it is (1,0,0).
                along = Vector3.Cross(Vector3.up, front).normalized;
                if (along.sqrMagnitude < 0.5f) along = base.transform.right;
            }
            catch { }
        }

        private Transform Piece(string name)
        {
            // Searches the whole booth hierarchy, inactive parts included, and returns the first
            // match.
            foreach (Transform c in GetComponentsInChildren<Transform>(true))
                if (c != null && c.name == name) return c;
            return null;
        }

        // The great gun at Chronos stands on the counter through the night.
        private bool StandsAllNight(ItemKind kind)
        {
            // Only the great gun can qualify, and only at a port whose name contains "Chronos", or
            // at that index when the name is unknown.
            if (kind != ItemKind.GunGreat) return false;
            string portName = PortNameOf(portIndex);
            return portName.IndexOf("Chronos", StringComparison.OrdinalIgnoreCase) >= 0
                || (portName.StartsWith("port ") && portIndex == ChronosPort);
        }

        /// <summary>Put a fresh ware of the berth's kind on it, through the shop spawner when it
        /// takes it, else as a kinematic DW item parented to the booth.</summary>
        internal void Restock(string slotId)
        {
            // Nothing is stocked for a slot that has no berth or whose kind does not parse.
            Vector3 spot;
            if (!_wareSpots.TryGetValue(slotId, out spot)) return;
            ItemKind kind;
            try { kind = KindOfSlot(slotId); } catch { return; }
            if (DWItem.IsSwivel(kind) && !DWItem.SwivelAvailable()) return;
            // When the shop spawner already holds this slot, the berth counts as stocked and
            // nothing new is made.
            if (DWShopSpawner.Owns(base.transform, slotId)) return;
            Quaternion rot = base.transform.rotation;
            Quaternion local;
            if (_wareRots.TryGetValue(slotId, out local)) rot = base.transform.rotation * local;
            // The shop spawner is tried first; a non-null result means it placed the ware, and the
            // DW item path below is skipped.
            if (DWShopSpawner.Place(kind, slotId, base.transform, base.transform.TransformPoint(spot), rot, StandsAllNight(kind)) != null) return;
            DWItem item = DWItem.Spawn(kind, base.transform.TransformPoint(spot));
            item.slotId = slotId;
            item.salePrice = DWItem.PriceOf(kind);
            item.stall = this;
            item.transform.SetParent(base.transform, true);
            Quaternion again;
            if (_wareRots.TryGetValue(slotId, out again)) item.transform.rotation = base.transform.rotation * again;
            Rigidbody rb = item.GetComponent<Rigidbody>();
            // The ware is made kinematic so it holds its spot on the counter instead of falling
            // under physics.
            if (rb != null) rb.isKinematic = true;
        }

        /// <summary>An unpaid ware goes back to its berth; one without a berth is destroyed.</summary>
        internal void ReturnItem(DWItem item)
        {
            // Berth key for the unpaid ware, with the same "kind#0" fallback as elsewhere.
            string slotId = string.IsNullOrEmpty(item.slotId) ? item.kind + "#0" : item.slotId;
            Vector3 spot;
            if (!_wareSpots.TryGetValue(slotId, out spot))
            {
                UnityEngine.Object.Destroy(item.gameObject);
                // The slot has no berth here, so Restock returns at once and the destroyed item is
                // not replaced.
                Restock(slotId);
                return;
            }
            item.transform.position = base.transform.TransformPoint(spot);
            item.transform.SetParent(base.transform, true);
            Rigidbody rb = item.GetComponent<Rigidbody>();
            if (rb != null) rb.isKinematic = true;
            // Every collider on the ware is switched on again and the ware is made kinematic at
            // its berth, so it stands still and can be picked up.
            foreach (Collider c in item.GetComponentsInChildren<Collider>()) c.enabled = true;
        }

        private void OnDestroy()
        {
            // Keeps the live list free of this booth; it is harmless when PlaceHere has already
            // removed it.
            _live.Remove(this);
        }

        // ---------------- PIECE HELPERS ----------------
        private static void Paint(GameObject go, Color c)
        {
            Renderer r = go.GetComponent<Renderer>();
            if (r == null) return;
            // Creates a new Standard-shader material for each call, so painted pieces do not share
            // colour state.
            Material mat = new Material(Shader.Find("Standard"));
            mat.color = c;
            r.material = mat;
        }

        // A borrowed piece keeps its source's tilt when founded; otherwise only the yaw of lr is used.
        private void SeatRotation(GameObject piece, Quaternion lr, bool founding)
        {
            DWKeepRotation keep = piece.GetComponent<DWKeepRotation>();
            if (keep != null && founding)
            {
                Quaternion src = keep.source;
                // Founding a borrowed piece keeps the source's tilt with the yaw taken out, then
                // turns it by the booth and the layout rotation. Any other case uses only the yaw
                // of the layout rotation.
                piece.transform.rotation = base.transform.rotation * lr * (Quaternion.Inverse(YawOnly(src)) * src);
            }
            else
            {
                piece.transform.localRotation = YawOnly(lr);
            }
            // The marker is removed after one use, so a later reseat does not reapply the source's
            // tilt.
            if (keep != null) UnityEngine.Object.DestroyImmediate(keep);
        }

        private static Quaternion YawOnly(Quaternion q)
        {
            // The yaw comes from the flattened forward axis. When that is vertical, as with a
            // piece pitched 90°, the flattened up axis is used instead, and identity if both
            // vanish.
            Vector3 fwd = q * Vector3.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.0001f)
            {
                fwd = q * Vector3.up;
                fwd.y = 0f;
                if (fwd.sqrMagnitude < 0.0001f) return Quaternion.identity;
            }
            return Quaternion.LookRotation(fwd.normalized, Vector3.up);
        }

        // A box collider around the renderers, unless the piece already has a collider.
        private static void FitCollider(GameObject go, Vector3 fallback)
        {
            // Nothing is added when any child already has a collider.
            if (go.GetComponentInChildren<Collider>() != null) return;
            Renderer[] rs = go.GetComponentsInChildren<Renderer>();
            BoxCollider box = go.AddComponent<BoxCollider>();
            if (rs.Length == 0)
            {
                box.size = fallback;
                box.center = new Vector3(0f, fallback.y * 0.5f, 0f);
                return;
            }
            // The world bounds are taken with the piece unrotated, so the box lines up with its
            // local axes; the rotation is restored afterwards.
            Quaternion was = go.transform.rotation;
            go.transform.rotation = Quaternion.identity;
            Bounds b = rs[0].bounds;
            foreach (Renderer r in rs) b.Encapsulate(r.bounds);
            box.center = go.transform.InverseTransformPoint(b.center);
            Vector3 s = go.transform.lossyScale;
            // Sizes are divided by the world scale so the box fits after scaling; each axis is
            // floored at 0.001 to avoid dividing by zero.
            box.size = new Vector3(
                b.size.x / Mathf.Max(Mathf.Abs(s.x), 0.001f),
                b.size.y / Mathf.Max(Mathf.Abs(s.y), 0.001f),
                b.size.z / Mathf.Max(Mathf.Abs(s.z), 0.001f));
            go.transform.rotation = was;
        }

        private static void MakeGrabbable(GameObject go)
        {
            if (go == null) return;
            // Includes inactive children, so every part is on layer 0.
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                if (t != null) t.gameObject.layer = 0;
        }

        /// <summary>
        /// Parallel lists: the entries at index i of the three piece lists, and of the three ware
        /// lists, form one record.
        /// </summary>
        private class Layout
        {
            public readonly List<string> pieceNames = new List<string>();
            public readonly List<Vector3> piecePos = new List<Vector3>();
            public readonly List<Quaternion> pieceRot = new List<Quaternion>();
            public readonly List<string> wareSlots = new List<string>();
            public readonly List<Vector3> warePos = new List<Vector3>();
            public readonly List<Quaternion> wareRot = new List<Quaternion>();
        }
    }
}
