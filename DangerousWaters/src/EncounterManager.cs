/*
 * Runs the pirate-encounter cycle and also serves as the mod's per-frame hub. Start launches a
 * coroutine that, after a 20 s delay, rolls at random intervals. Each roll must pass CanSpawn's
 * gates and a percentage check before SpawnPirate places one hull at a wind-chosen bearing around
 * the player's boat. The single live pirate sits in a static field that EncounterActive reads,
 * SpawnPirate sets and NotifyPirateGone clears. Update watches that field so a cooldown starts
 * only when an encounter ends, ticks the other DW systems in a fixed order each frame, and routes
 * configured hotkeys.
 */
using System.IO;
using System.Text;
using System.Collections;
using BepInEx;
using UnityEngine;

namespace DangerousWaters
{
    public class EncounterManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake to the latest awakened copy; the encounter state below is static, so every
        /// copy shares one pirate.
        /// </summary>
        public static EncounterManager Instance;

        /// <summary>
        /// The one live pirate; null means no encounter. Written only by SpawnPirate, ForceSpawn
        /// and NotifyPirateGone.
        /// </summary>
        private static PirateShip _activePirate;
        public static bool EncounterActive { get { return _activePirate != null; } }

        /// <summary>
        /// Latched once the entry notice has been shown, so it appears once per entry rather than
        /// every frame.
        /// </summary>
        private bool _warnedAboutDangerousWaters;
        /// <summary>
        /// Zone state from the last frame on which WatchForZoneEntry got past its early return;
        /// entry and exit are detected as changes against it.
        /// </summary>
        private bool _wasInDangerousWaters;
        /// <summary>
        /// Remembers that a pirate was seen on an earlier frame, so Update can notice the frame it
        /// disappears and start the cooldown exactly once.
        /// </summary>
        private bool _pirateWasActive;
        /// <summary>
        /// Negative means no encounter has finished yet, and CanSpawn then skips the cooldown test
        /// entirely.
        /// </summary>
        private float _lastEncounterEnded = -1f;
        /// <summary>
        /// Stays null when the file is absent or fails to load.
        /// </summary>
        public static AssetBundle RequinBundle; // the Le Requin bundle, loaded from the plugin folder

        private void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            // The coroutine runs up to its first 20 s wait right here, so the first roll can come
            // no sooner than 20 s plus the roll interval.
            StartCoroutine(EncounterLoop());
            // Loads synchronously between the two coroutine starts, so the broadside loop's
            // Available check below is evaluated after the bundle load has been attempted.
            ProbeRequinBundle();
            StartCoroutine(BroadsideScanLoop());
            gameObject.AddComponent<DWShipVoice>();
        }

        private IEnumerator BroadsideScanLoop()
        {
            // Available is read once; if it is false at start, the loop ends for this component's
            // lifetime and is not retried.
            if (!RequinBroadsides.Available) yield break;
            while (true)
            {
                // The catch keeps one failed scan from ending the coroutine. The yield sits
                // outside the try because C# forbids yield return inside a try that has a catch.
                try { RequinBroadsides.ScanAndAttach(); }
                catch (System.Exception ex) { DWLog.Warn("Broadside scan: " + ex.Message); }
                // Scanning every 5 s rather than every frame bounds the cost of searching for new
                // guns to attach.
                yield return new WaitForSeconds(5f);
            }
        }

        private void ProbeRequinBundle()
        {
            try
            {
                string path = Path.Combine(DWPaths.PluginDir, "lerequin");
                // A missing bundle file is not an error; RequinBundle simply stays null.
                if (!File.Exists(path)) return;
                // Unity returns null rather than throwing when the file cannot be loaded, which is
                // why the null test follows.
                RequinBundle = AssetBundle.LoadFromFile(path);
                if (RequinBundle == null)
                {
                    DWLog.Warn("Requin bundle present but failed to load (already loaded by the old mod? uninstall it).");
                    return;
                }
                string[] names = RequinBundle.GetAllAssetNames();
                DWLog.Info("Requin bundle loaded: " + names.Length + " assets.");
                StringBuilder line = new StringBuilder();
                int row = 0, group = 0;
                foreach (string n in names)
                {
                    // Only prefabs and gun assets are listed.
                    if (!n.EndsWith(".prefab") && !n.Contains("cannon") && !n.Contains("gun")) continue;
                    line.Append(n).Append(" | ");
                    // Flushes every 12 matching names as one numbered log line; with 30 matches,
                    // groups 0 and 1 are written here and the last 6 after the loop as group 2.
                    if (++row % 12 == 0) { DWLog.Info("  requin assets [" + group++ + "]: " + line.ToString()); line.Length = 0; }
                }
                // Writes whatever is left after the last full group of 12.
                if (line.Length > 0) DWLog.Info("  requin assets [" + group + "]: " + line.ToString());
            }
            catch (System.Exception ex) { DWLog.Warn("Requin bundle probe: " + ex.Message); }
        }

        /// <summary>
        /// Runs every frame. The system ticks run before any hotkey is handled, and the gun-port
        /// fit, shot-path and sweep calls keep their order within each frame.
        /// </summary>
        private void Update()
        {
            DWLoadWatch.Tick();
            DWPrefabs.EnsureRegistered();
            DWGunSaves.CheckSlotChanged();
            DWItemSaves.CheckSlotChanged();
            DWItemSaves.Tick();
            DWMerchant.Tick();
            // All debug hotkeys are gated together.
            bool dbg = DWConfig.DebugHotkeys != null && DWConfig.DebugHotkeys.Value;
            // One flag gates all debug keys. It is false when the config entry was never bound, so
            // a missing entry never enables them.
            if (dbg)
            {
                if (DWConfig.KeyPlaceMerchant != null && DWConfig.KeyPlaceMerchant.Value.IsDown())
                    DWMerchant.PlaceHere();
                if (DWConfig.KeyFreezeMerchant != null && DWConfig.KeyFreezeMerchant.Value.IsDown())
                    DWMerchant.ToggleFreeze();
                if (DWConfig.KeyDeleteItem != null && DWConfig.KeyDeleteItem.Value.IsDown())
                    DWMerchant.DeletePointed();
                if (DWConfig.KeyShipItemProbe != null && DWConfig.KeyShipItemProbe.Value.IsDown())
                    DWShipItemProbe.Run();
            }
            DWFog.TickTestRoll();
            DWDamageProbe.Tick();
            DWDamage.Tick();
            DWHullClone.Tick();
            DWGunSink.Tick();
            DWDeckWater.Tick();
            DWDraft.Tick();
            DWRigging.Tick();
            if (dbg)
            {
                // Each probe key is null-checked, so an unbound entry just disables that key.
                if (DWConfig.KeyCrateProbe != null && DWConfig.KeyCrateProbe.Value.IsDown()) DWCrateProbe.Run();
                if (DWConfig.KeyShipSoundProbe != null && DWConfig.KeyShipSoundProbe.Value.IsDown()) DWShipSoundProbe.Run();
                if (DWConfig.KeyStallProbe != null && DWConfig.KeyStallProbe.Value.IsDown()) DWStallProbe.Run();
                if (DWConfig.KeyStallShelter != null && DWConfig.KeyStallShelter.Value.IsDown()) DWStallShelter.Toggle();
                // Dev hotkeys summon a placed gun at the player's feet.
                if (DWConfig.KeySummonRailSwivel != null && DWConfig.KeySummonRailSwivel.Value.IsDown())
                    DWMerchant.SummonHere(ItemKind.SwivelGunRail);
                if (DWConfig.KeySummonCarronade != null && DWConfig.KeySummonCarronade.Value.IsDown())
                    DWMerchant.SummonHere(ItemKind.GunSmasher);
                if (DWConfig.KeySummonGreatGun != null && DWConfig.KeySummonGreatGun.Value.IsDown())
                    DWMerchant.SummonHere(ItemKind.GunGreat);
                if (DWConfig.KeyGunPortProbe != null && DWConfig.KeyGunPortProbe.Value.IsDown())
                    DWGunPortProbe.Run();
                if (DWConfig.KeyColliderProbe != null && DWConfig.KeyColliderProbe.Value.IsDown())
                    DWColliderProbe.Run();
            }
            // Keys checked through DWKeys.Pressed work without debug hotkeys, unlike the IsDown
            // checks inside the dbg blocks.
            if (DWKeys.Pressed(DWConfig.KeyNerveScan))
                DWNerveScan.ReportHere();
            DWGunPort.FitAll();
            DWShotPath.Tick();
            DWShotPath.Forget();
            DWGunPort.Sweep();
            DWDeckGun.Tick();
            // Serve the guns: point every adopted deck gun where the player aims.
            if (DWKeys.Pressed(DWConfig.KeyServeGuns))
            {
                DWLog.Info("Order: serve the guns (" + DWConfig.KeyServeGuns.Value + ").");
                DWServeGun.ServeAll();
            }
            // Fire a battery (DWDeckGun.FireBroadside).
            if (DWKeys.Pressed(DWConfig.KeyFireLeft))
            {
                DWLog.Info("Order: fire the larboard battery (" + DWConfig.KeyFireLeft.Value + ").");
                DWDeckGun.FireBroadside(DWDeckGun.Side.Larboard);
            }
            if (DWKeys.Pressed(DWConfig.KeyFireRight))
            {
                DWLog.Info("Order: fire the starboard battery (" + DWConfig.KeyFireRight.Value + ").");
                DWDeckGun.FireBroadside(DWDeckGun.Side.Starboard);
            }
            DWGunSaves.RestoreOnce();

            WatchForZoneEntry();

            // One pirate at a time, with a rest after each. Only a finished
            // encounter starts the cooldown.
            bool pirateNow = EncounterActive;
            // Detects the falling edge of EncounterActive; a pirate swapped out within the same
            // frame, as ForceSpawn does, never shows a gap here and so starts no cooldown.
            if (pirateNow) _pirateWasActive = true;
            else if (_pirateWasActive)
            {
                _pirateWasActive = false;
                _lastEncounterEnded = Time.time;
                // An unbound cooldown logs as 0; the division is integer, so 1800 s shows as 30
                // min and 90 s as 1 min.
                int rest = DWConfig.EncounterCooldownSeconds != null ? DWConfig.EncounterCooldownSeconds.Value : 0;
                DWLog.Info("Encounter over - no new pirate for " + (rest / 60) + " min.");
            }

            // Available with the debug hotkeys or when enabled for players.
            bool playerKeys = dbg || (DWConfig.ForceSpawnForPlayers != null && DWConfig.ForceSpawnForPlayers.Value);
            // The force-spawn and catalog keys need either debug hotkeys or the players'
            // force-spawn option.
            if (playerKeys && DWKeys.Pressed(DWConfig.KeyForceSpawn))
            {
                DWLog.Info("Force-spawn shortcut pressed.");
                ForceSpawn();
            }

            // Catalog + the ship census.
            if (playerKeys && DWKeys.Pressed(DWConfig.KeyBoatCatalog))
            {
                // The catalog and the census are written as two separate log entries, followed by
                // a short on-screen notice.
                string catalog = BoatCatalog.DescribeAll();
                DWLog.Info("\n===== BOATS IN MEMORY =====\n" + catalog + "===========================");
                DWLog.Info("\n" + DWShipCensus.Describe());
                DWNotify.Show("Ship census written to the log.", 4f);
            }

            if (dbg)
            {
                // Report - shows the current zone and hazards.
                if (DWConfig.KeyReport.Value.IsDown())
                {
                    // The report goes to the log in full; the notice shows only the short zone
                    // status, for 8 s.
                    string report = DangerZone.Describe()
                        + "\nEncounter active: " + (EncounterActive ? "YES" : "no");
                    DWLog.Info("\n===== DANGEROUS WATERS REPORT =====\n" + report
                        + "\n===================================");
                    DWNotify.Show(DangerZone.ShortStatus(), 8f);
                }

                // Reference scan - records the visible part types of the boat
                // the player is on.
                if (DWConfig.KeyRefScan.Value.IsDown())
                {
                    ReferenceScan();
                }

                // Purge all of the mod's own player cannons in this save.
                if (DWConfig.KeyPurgeGuns != null && DWConfig.KeyPurgeGuns.Value.IsDown())
                    DWItem.PurgeOwnedGuns();

                // Broadside buttons - resolve the battery on the boat the player is standing on.
                if (RequinBroadsides.Available && RequinBroadsides.PlayerIsAboard())
                {
                    // Each side has separate load and fire keys; both are read in the same frame,
                    // so pressing load and fire together loads before it fires.
                    if (DWConfig.KeyLoadLeft.Value.IsDown()) RequinBroadsides.LoadBattery(DWShipGun.Side.Left);
                    if (DWConfig.KeyFireLeft.Value.IsDown()) RequinBroadsides.FireBattery(DWShipGun.Side.Left);
                    if (DWConfig.KeyLoadRight.Value.IsDown()) RequinBroadsides.LoadBattery(DWShipGun.Side.Right);
                    if (DWConfig.KeyFireRight.Value.IsDown()) RequinBroadsides.FireBattery(DWShipGun.Side.Right);
                }

                // LeftCtrl+LeftAlt+Shift+1..0: cannon test, position by position.
                if (Input.GetKey(KeyCode.LeftControl) &&
                    Input.GetKey(KeyCode.LeftAlt) &&
                    (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)))
                {
                    // Keys 1 through 9 select positions 1 through 9, and 0 selects position 10.
                    if (Input.GetKeyDown(KeyCode.Alpha1)) DWCannon.DryFire(1);
                    if (Input.GetKeyDown(KeyCode.Alpha2)) DWCannon.DryFire(2);
                    if (Input.GetKeyDown(KeyCode.Alpha3)) DWCannon.DryFire(3);
                    if (Input.GetKeyDown(KeyCode.Alpha4)) DWCannon.DryFire(4);
                    if (Input.GetKeyDown(KeyCode.Alpha5)) DWCannon.DryFire(5);
                    if (Input.GetKeyDown(KeyCode.Alpha6)) DWCannon.DryFire(6);
                    if (Input.GetKeyDown(KeyCode.Alpha7)) DWCannon.DryFire(7);
                    if (Input.GetKeyDown(KeyCode.Alpha8)) DWCannon.DryFire(8);
                    if (Input.GetKeyDown(KeyCode.Alpha9)) DWCannon.DryFire(9);
                    if (Input.GetKeyDown(KeyCode.Alpha0)) DWCannon.DryFire(10);
                }

                // Visible drag test.
                if (DWConfig.KeySpawnCannon.Value.IsDown())
                {
                    // The same key drops a carried cannon or spawns a new one on the current boat,
                    // pointing along the boat's forward; only with neither does it ask the player
                    // to board.
                    if (DWCannon.CurrentCarried != null)
                        DWCannon.CurrentCarried.ToggleCarry();
                    else if (GameState.currentBoat != null)
                        DWCannon.Spawn(GameState.currentBoat,
                            GameState.currentBoat.forward);
                    else DWNotify.Show("Board a boat first.", 3f);
                }
            }
        }

        /// <summary>
        /// Records the part names and sail plan of the boat the player is on, logs them, and hands
        /// them to ShipReferences and the ReferenceParts config entry.
        /// </summary>
        private void ReferenceScan()
        {
            Transform boat = GameState.currentBoat;
            if (boat == null)
            {
                DWNotify.Show("Board a boat first, then scan.", 3f);
                return;
            }

            Transform floatingParent = FloatingOriginManager.instance != null
                ? FloatingOriginManager.instance.transform : null;
            // Top boat root: the highest ancestor below the floating origin.
            Transform root = boat;
            int g = 0;
            // Climbs at most 20 parents and stops below the floating-origin transform, so the root
            // is the whole boat rather than the shifting world parent above it.
            while (root.parent != null && root.parent != floatingParent && g++ < 20)
                root = root.parent;
            int sceneIndex = -1;
            // The index stays -1 when no SaveableObject is found anywhere under the root, inactive
            // children included.
            SaveableObject so = root.GetComponentInChildren<SaveableObject>(true);
            if (so != null) sceneIndex = so.sceneIndex;

            Renderer[] rends = root.GetComponentsInChildren<Renderer>(true);
            var counts = new System.Collections.Generic.Dictionary<string, int>();
            foreach (var r in rends)
            {
                // Only enabled renderers on active objects count as visible, so hidden variants of
                // a part are left out of the reference.
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                string n = r.gameObject.name;
                // Parts are grouped by GameObject name, so several planks sharing one name count
                // as a single type with a tally.
                if (counts.ContainsKey(n)) counts[n]++;
                else counts[n] = 1;
            }

            DWLog.Info("\n===== REFERENCE SCAN =====");
            DWLog.Info("Boat: '" + root.name + "'  index " + sceneIndex + "  | visible part types: " + counts.Count);
            var line = new StringBuilder();
            int listed = 0, group = 0;
            foreach (var kv in counts)
            {
                // A name seen more than once is written with its count, such as a name followed by
                // x3.
                line.Append(kv.Key).Append(kv.Value > 1 ? "x" + kv.Value : "").Append(" | ");
                // Logs the types in batches of 25 per line to keep each log entry readable.
                if (++listed % 25 == 0) { DWLog.Info("  ref [" + group++ + "]: " + line.ToString()); line.Length = 0; }
            }
            if (line.Length > 0) DWLog.Info("  ref [" + group + "]: " + line.ToString());
            var keys = new string[counts.Count];
            counts.Keys.CopyTo(keys, 0);
            // The part names are also saved, comma-joined, in the config entry, separate from the
            // copy handed to ShipReferences.
            DWConfig.ReferenceParts.Value = string.Join(",", keys);
            ShipReferences.Store(root.name, counts.Keys);
            // Capture the boat's full sail plan - sizes + heights.
            try
            {
                // A failure in the sail capture is logged and does not stop the remaining steps of
                // the scan.
                var plan = new System.Collections.Generic.List<ShipReferences.SailSpec>();
                foreach (var m in root.GetComponentsInChildren<Mast>(true))
                {
                    if (m == null || m.sails == null) continue;
                    // Entries in a mast's sails may be a Sail, another component or a GameObject;
                    // the last two are searched for a Sail beneath them, and anything still
                    // without one is skipped.
                    foreach (object o in m.sails)
                    {
                        var s = o as Sail;
                        if (s == null) { var comp = o as Component; var go = o as GameObject;
                            if (comp != null) s = comp.GetComponentInChildren<Sail>(true);
                            else if (go != null) s = go.GetComponentInChildren<Sail>(true); }
                        if (s == null) continue;
                        ShipReferences.SailSpec spec = new ShipReferences.SailSpec();
                        // The owner is recorded by the mast's name.
                        spec.mast = m.name;
                        spec.prefabIndex = s.prefabIndex;
                        // Each spec records the sail's prefab index, install height and Y and Z
                        // scales, keyed to the owning mast's name.
                        spec.height = s.GetCurrentInstallHeight();
                        spec.scaleY = s.GetScaleY();
                        spec.scaleZ = s.GetScaleZ();
                        plan.Add(spec);
                    }
                }
                ShipReferences.StoreSails(root.name, plan);
            }
            catch (System.Exception ex) { DWLog.Warn("Sail-plan capture: " + ex.Message); }
            // Dumps the sail components under the same root, labelled with the boat's name.
            SailControl.DumpSailComponents(root, "WORKING " + root.name);
            DWLog.Info("Reference stored: " + counts.Count + " visible parts on boat index " + sceneIndex + ". Pirates will now be cloned to match this ship.");
            DWLog.Info("===========================");
            DWNotify.Show("Reference captured (" + counts.Count + " parts).\nPirates now match this ship.", 6f);
        }

        private void WatchForZoneEntry()
        {
            // Off a boat or out of play, nothing is updated, so the next comparison is against the
            // last on-boat state.
            if (!GameState.playing || GameState.currentBoat == null) return;

            bool inDanger = DangerZone.InDangerousWaters();
            // Announces only on the frame the player crosses into dangerous waters, and only if
            // this entry has not already been announced.
            if (inDanger && !_wasInDangerousWaters && !_warnedAboutDangerousWaters)
            {
                DWNotify.Show(
                    "Dangerous waters - the pirates' grounds.\n" +
                    "Keep a sharp lookout.", 6f);
                DWLog.Info("Player entered dangerous waters: " + DangerZone.ShortStatus());
                _warnedAboutDangerousWaters = true;
            }
            // Reset the flag when the player leaves, so the next real entry
            // still announces itself (handles trips in and out repeatedly).
            if (!inDanger && _wasInDangerousWaters)
            {
                _warnedAboutDangerousWaters = false;
                DWLog.Info("Player returned to patrolled waters.");
            }
            // Saved last so both checks above compare against the previous frame's value.
            _wasInDangerousWaters = inDanger;
        }

        private IEnumerator EncounterLoop()
        {
            yield return new WaitForSeconds(20f); // let the game finish loading
            while (true)
            {
                // Each wait is the minimum plus a random extra up to the range; with 300 and 600
                // the next roll comes 300 to 900 s later.
                float wait = DWConfig.RollIntervalMin.Value +
                             Random.Range(0, DWConfig.RollIntervalRange.Value);
                DWLog.Info("Next encounter roll in " + wait.ToString("0") + "s");
                yield return new WaitForSeconds(wait);
                // Whether or not the roll spawns, the loop goes straight on to draw the next wait.
                TryGenerateEncounter();
            }
        }

        /// <summary>
        /// Time of the last weather log line; starts at 0.
        /// </summary>
        private float _rollWeatherSaid;

        private void TryGenerateEncounter()
        {
            // Say what the weather actually is, every so often, so a skipped
            // roll can be checked against reality rather than guessed at.
            if (Time.time - _rollWeatherSaid > 30f)
            {
                _rollWeatherSaid = Time.time;
                float w = 0f;
                // If the wind cannot be read, the log shows 0.
                try { w = Wind.currentWind.magnitude; } catch { }
                DWLog.Info("Encounter roll: wind " + DWWeather.WindText(w) +
                    " against a limit of " +
                    (DWConfig.MaxWindForEncounter != null
                        ? DWWeather.WindText(DWConfig.MaxWindForEncounter.Value) : "?") + ".");
            }

            string reason;
            // A blocked roll logs its reason and is not counted against the chance check.
            if (!CanSpawn(out reason))
            {
                DWLog.Info("Encounter roll skipped: " + reason);
                return;
            }
            // Random.value times 100 is compared with the percentage; at 25, a draw of 0.30 gives
            // 30 and fails, while 0.20 gives 20 and passes.
            if (Random.value * 100f > DWConfig.RollChancePercent.Value)
            {
                DWLog.Info("Encounter roll failed the chance check.");
                return;
            }
            SpawnPirate();
        }

        /// <summary>
        /// Returns true only when every gate passes; the first failing gate sets the reason and
        /// stops the check.
        /// </summary>
        private bool CanSpawn(out string reason)
        {
            reason = null;
            if (!DWConfig.Enabled.Value) { reason = "mod disabled"; return false; }
            if (!GameState.playing) { reason = "not in active play"; return false; }
            if (GameState.justStarted) { reason = "game just started"; return false; }
            if (GameState.sleeping) { reason = "player is sleeping"; return false; }
            if (GameState.currentBoat == null) { reason = "player is not on a boat"; return false; }
            if (EncounterActive)
            {
                reason = "an encounter is already running";
                return false;
            }
            // Example: with a 1800 s cooldown and an encounter that ended at t=1000, a roll at
            // t=1600 gets 1200 s left and reports 20 min to go.
            if (_lastEncounterEnded >= 0f && DWConfig.EncounterCooldownSeconds != null)
            {
                float rest = DWConfig.EncounterCooldownSeconds.Value - (Time.time - _lastEncounterEnded);
                if (rest > 0f)
                {
                    reason = "resting after the last encounter, " + (rest / 60f).ToString("0") + " min to go";
                    return false;
                }
            }
            // Daylight, not game Time - time of day is adjustable in this game,
            // so a raw clock test would misfire or fail to match in-game dawn.
            if (!DangerZone.IsDaylight()) { reason = "not daylight"; return false; }
            if (!DangerZone.InDangerousWaters()) { reason = "inside patrolled waters"; return false; }

            // The wind strength is compared directly with the configured maximum; being exactly at
            // the limit still passes.
            float wind = Wind.currentWind.magnitude;
            if (wind > DWConfig.MaxWindForEncounter.Value)
            {
                reason = "weather too rough (wind " + DWWeather.WindText(wind) +
                         " over a limit of " + DWWeather.WindText(DWConfig.MaxWindForEncounter.Value) + ")";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Public trigger for a direct, immediate test of the pirate spawn
        /// chain - bypasses danger-zone and time-of-day gating.
        /// </summary>
        public void ForceSpawn()
        {
            // Skips CanSpawn, so the enable switch, cooldown, daylight, zone, wind and chance
            // checks do not apply; only being on a boat is required.
            if (GameState.currentBoat == null)
            {
                DWLog.Warn("Force spawn ignored - you are not on a boat.");
                DWNotify.Show("You must be aboard a boat.", 3f);
                return;
            }
            
            // Remove any existing pirate first
            if (_activePirate != null)
            {
                DWLog.Info("Force spawn: removing the existing pirate first.");
                // Destroy takes effect at the end of the frame, but the field is cleared at once
                // so SpawnPirate can store the new ship.
                Object.Destroy(_activePirate.gameObject);
                _activePirate = null;
            }
            
            SpawnPirate();
        }

        private void SpawnPirate()
        {
            Transform playerBoat = GameState.currentBoat;
            if (playerBoat == null) return;
            // The fitting report is logged before and after the spawn for the player's boat.
            DWFitting.ReportAlways(playerBoat, "BEFORE pirate spawn");

            Vector3 spawnPos = ChooseSpawnPosition(playerBoat);
            GameObject hull = PirateSpawner.CreatePirateHull(spawnPos, playerBoat);
            // When no hull can be built, _activePirate keeps its old value, which after ForceSpawn
            // is null.
            if (hull == null)
            {
                DWLog.Error("Could not create a pirate hull - encounter aborted.");
                return;
            }

            // The height is flattened so the hull turns toward the player only about the vertical
            // axis; the size test skips LookRotation when the two share a point.
            Vector3 toPlayer = playerBoat.position - spawnPos;
            toPlayer.y = 0;
            if (toPlayer.sqrMagnitude > 0.01f)
                hull.transform.rotation = Quaternion.LookRotation(toPlayer.normalized, Vector3.up);

            Vector3 placed = hull.transform.position;
            // The hull is set 1 unit above the player's boat height, whatever height the spawner
            // chose.
            placed.y = playerBoat.position.y + 1f;
            hull.transform.position = placed;

            // Clears motion the hull may carry from creation; kinematic bodies are skipped because
            // their velocity is not simulated.
            foreach (var rb in hull.GetComponentsInChildren<Rigidbody>(true))
            {
                if (rb == null || rb.isKinematic) continue;
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }

            var pirate = hull.GetComponent<PirateShip>();
            // The PirateShip component is reused if the hull already has one, so no second copy is
            // added.
            if (pirate == null) pirate = hull.AddComponent<PirateShip>();
            pirate.target = playerBoat;
            _activePirate = pirate;
            DWFitting.ReportAlways(playerBoat, "AFTER pirate spawn");
            DWLog.Info("Pirate encounter started at " + spawnPos);

        }

        /// <summary>
        /// Picks a spawn point weighted to the side the wind favours for a
        /// coming attack, so the encounter starts from a credible position.
        /// </summary>
        private Vector3 ChooseSpawnPosition(Transform playerBoat)
        {
            // The jitter is symmetric; with 400 and 100 the pirate appears 300 to 500 units away.
            float dist = DWConfig.SpawnDistance.Value +
                         Random.Range(-DWConfig.SpawnDistanceJitter.Value,
                                       DWConfig.SpawnDistanceJitter.Value);

            // Uses the boat's Rigidbody parent when there is one, so the heading follows the hull
            // that moves rather than the boat transform itself.
            Transform anchor = playerBoat != null && playerBoat.GetComponentInParent<Rigidbody>() != null
                ? playerBoat.GetComponentInParent<Rigidbody>().transform
                : playerBoat;

            Vector3 playerForward = anchor.forward;
            playerForward.y = 0;
            // A forward that points almost straight up or down flattens to near zero, so the boat
            // transform's own forward is used instead.
            if (playerForward.sqrMagnitude < 0.01f)
            {
                playerForward = playerBoat.forward;
                playerForward.y = 0;
            }
            playerForward.Normalize();

            Vector3 bearing = playerForward;
            Rigidbody playerBody = playerBoat.GetComponentInParent<Rigidbody>();
            if (playerBody != null)
            {
                Vector3 velocity = playerBody.velocity;
                velocity.y = 0;
                // Velocity is used only above 1 unit/s, and only if its dot with the bow exceeds
                // 0.7, which is within about 46 degrees of it.
                if (velocity.sqrMagnitude > 1f)
                {
                    velocity.Normalize();
                    // Only trust the velocity vector when the boat is moving
                    // roughly the way its bow faces.
                    if (Vector3.Dot(velocity, playerForward) > 0.7f)
                        bearing = velocity;
                }
            }

            // The weather gauge: of the two quarters, take the one lying further
            // to windward; without wind to read it is a coin toss.
            bool useStarboard = Random.value < 0.5f;
            string gauge = "coin toss (no wind to read)";
            // -10 marks that no wind was read; later tests check bestUp above -9 to know the gauge
            // was scored.
            float bestUp = -10f;
            bool gaugeOn = DWConfig.SpawnWeatherGauge == null || DWConfig.SpawnWeatherGauge.Value;
            if (gaugeOn)
            {
                Vector3 into = Vector3.zero;
                try
                {
                    Vector3 w = Wind.currentWind;
                    w.y = 0;
                    // into points opposite Wind.currentWind; a wind near zero leaves it zero, and
                    // the choice stays a coin toss.
                    if (w.sqrMagnitude > 0.01f) into = -w.normalized;
                }
                catch { }
                if (into != Vector3.zero)
                {
                    // Rotating the heading by 146 and 214 degrees gives the two quarters, 34
                    // degrees either side of the stern; the higher dot with into marks the quarter
                    // lying further upwind.
                    Vector3 stb = Quaternion.Euler(0, 146f, 0) * bearing;
                    Vector3 port = Quaternion.Euler(0, 214f, 0) * bearing;
                    float pUp = Vector3.Dot(port.normalized, into);
                    float sUp = Vector3.Dot(stb.normalized, into);
                    useStarboard = sUp > pUp;
                    bestUp = Mathf.Max(sUp, pUp);
                    gauge = "weather gauge -> " + (useStarboard ? "starboard" : "port") +
                        " quarter (upwind score stbd " + sUp.ToString("+0.00;-0.00") +
                        " vs port " + pUp.ToString("+0.00;-0.00") + ")";
                }
            }
            else gauge = "weather gauge OFF in config - coin toss";

            // When neither quarter is to windward, she takes the windward beam.
            bool beamGauge = false;
            // When the player is close-hauled, she takes his windward bow.
            bool headSea = false;
            // Stays at 180 when the gauge is off or there is no wind, so the close-hauled branch
            // cannot be taken.
            float windOffHead = 180f;
            float spawnBearing;
            if (gaugeOn)
            {
                try
                {
                    Vector3 hw = Wind.currentWind;
                    hw.y = 0;
                    if (hw.sqrMagnitude > 0.01f)
                        windOffHead = Vector3.Angle(bearing, -hw.normalized);
                }
                catch { }
            }
            // The close-hauled test comes first and overrides the quarter choice made above.
            if (gaugeOn && windOffHead < 50f)
            {
                Vector3 wd = Vector3.zero;
                try { wd = Wind.currentWind; wd.y = 0; } catch { }
                Vector3 into = wd.sqrMagnitude > 0.01f ? -wd.normalized : bearing;
                // The heading turned 90 degrees points to starboard; a positive dot means the wind
                // comes from starboard, giving a bearing of 30 to 60, and otherwise the mirror 300
                // to 330.
                float sb = Vector3.Dot(into, Quaternion.Euler(0, 90f, 0) * bearing);
                spawnBearing = sb > 0f
                    ? UnityEngine.Random.Range(30f, 60f)
                    : UnityEngine.Random.Range(300f, 330f);
                gauge += " - HE IS CLOSE-HAULED (" + windOffHead.ToString("0") +
                    " deg off the wind), so she takes his windward BOW for a head-on" +
                    " approach. Ned's rule: meet a close-hauled ship from ahead.";
                headSea = true;
            }
            else if (gaugeOn && bestUp > -9f && bestUp < 0.25f)
            {
                // Taken when the gauge was scored but the better quarter's dot is under 0.25, so
                // neither quarter is much to windward.
                beamGauge = true;
                spawnBearing = useStarboard
                    ? UnityEngine.Random.Range(75f, 120f)
                    : UnityEngine.Random.Range(240f, 285f);
                gauge += " - NEITHER quarter is to windward (best " + bestUp.ToString("+0.00;-0.00") +
                    "), so she takes the windward BEAM instead. Ned's rule: the weather gauge first," +
                    " from behind second.";
            }
            else
            {
                // Either quarter reads as a pursuit from behind.
                spawnBearing = useStarboard
                    ? Random.Range(120f, 172f)
                    : Random.Range(188f, 240f);
                // (port is the mirror of starboard about the stern line)
            }

            // One log line records how the side was chosen and what scores drove it.
            DWLog.Info("Spawn side: " + gauge + ".");

            // The chosen bearing turns the heading clockwise as seen from above, so 90 is
            // starboard beam and 180 is dead astern.
            Vector3 outward = Quaternion.Euler(0, spawnBearing, 0) * bearing;
            outward.y = 0;
            outward.Normalize();

            // Sets the spawn height equal to the player's boat; SpawnPirate later lifts the hull
            // by 1.
            Vector3 pos = playerBoat.position + outward * dist;
            pos.y = playerBoat.position.y; // keep the same sea level
            // Measure where the spawn actually lies relative to the bow.
            Vector3 fromP = pos - playerBoat.position;
            fromP.y = 0;
            // The angle is measured from the bow even if velocity set the heading, so it can
            // differ slightly from spawnBearing.
            float offBow = Vector3.SignedAngle(playerForward, fromP.normalized, Vector3.up);
            // Maps -180 to 180 degrees onto a clock face at 30 degrees per hour: -90 gives 9, 150
            // gives 5, and 0 wraps to 0, which the next line turns into 12.
            float clock = Mathf.Repeat(offBow / 30f + 12f, 12f);
            if (clock < 0.5f) clock = 12f;
            // Any spawn within 90 degrees of the bow is flagged in the log; the close-hauled case
            // and the windward beam (75-120 off the bow) put her there on purpose.
            bool ahead = Mathf.Abs(offBow) < 90f;
            DWLog.Info("Spawn bearing: " + spawnBearing.ToString("0") + " deg off course; from the BOW it is " +
                offBow.ToString("0") + " deg (~" + Mathf.RoundToInt(clock) + " o'clock) - " +
                (headSea ? "on his windward BOW by design - he is close-hauled" :
                beamGauge ? "on his windward BEAM by design - neither quarter was weatherly" :
                ahead ? "*** AHEAD - WRONG ***" :
                "astern, correct") + ", " + dist.ToString("0") + "m out.");
            return pos;
        }

        public static void NotifyPirateGone(PirateShip ship)
        {
            // The identity check means a notice from a ship that was already replaced, as after
            // ForceSpawn, does not clear the newer pirate.
            if (_activePirate == ship)
            {
                _activePirate = null;
                DWLog.Info("Encounter finished - ready for the next roll.");
            }
        }
    }
}
