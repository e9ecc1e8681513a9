using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DangerousWaters
{
    // A carriage gun bought at the booth and set on a deck: the Falcon, the Long Gun, the Great Gun
    // or the Smasher. She stands on the item the game carries, trains on her trucks about a pin
    // through the item's origin and elevates on her quoin, one key at a time. Her side is the way
    // she bears when run out, against the bow of the boat she stands on.
    internal class DWDeckGun : DWGunBase
    {
        /// <summary>
        /// Anything that bears neither to larboard nor to starboard is a chaser.
        /// </summary>
        internal enum Side { Larboard, Starboard, Chaser }

        internal GunType type;
        internal Side side = Side.Chaser;

        // The rig: the train turns about the pin, the bore holds her rest line, the elevate
        // nods about the trunnions, and the muzzle looks down the bore.
        private Transform _train, _bore, _elev, _muzzle;
        private float _barrelLength = 1.6f;
        private float _trunnions = 0.6f;

        // Degrees off her rest line (traverse), above level (elevation), and round on her pin.
        private float _trav, _elevDeg, _swing;
        private bool _stowed, _swinging;
        // A charge poured from a keg and no ball on it yet.
        private bool _powdered;
        private Transform _boatSeen;

        // 90 degrees of swing takes two seconds.
        private const float SwingRate = 45f;

        private static readonly List<DWDeckGun> _all = new List<DWDeckGun>();
        private static float _nextSweep;

        /// <summary>
        /// Every deck gun on every boat. Destroyed guns leave in OnDestroy.
        /// </summary>
        internal static List<DWDeckGun> All { get { return _all; } }

        internal bool Stowed { get { return _stowed; } }
        internal bool Swinging { get { return _swinging; } }

        // ---------------------------------------------------------------- adoption

        /// <summary>
        /// Once a second: every carriage gun of ours that is bought, out of the hand and standing
        /// on a boat becomes a deck gun, and every deck gun takes her side again from where she
        /// now stands. A gun loaded from a save is adopted the same way.
        /// </summary>
        internal static void Tick()
        {
            if (Time.time < _nextSweep) return;
            _nextSweep = Time.time + 1f;
            try
            {
                foreach (DWGunItem host in UnityEngine.Object.FindObjectsOfType<DWGunItem>())
                {
                    if (host == null || DWNativeItem.IsHeld(host.gameObject)) continue;
                    DWDeckGun gun = host.GetComponent<DWDeckGun>();
                    if (gun == null)
                    {
                        DWItem it = host.GetComponent<DWItem>();
                        // Booth stock is not adopted until it is paid for.
                        if (it == null || !DWItem.IsGunItem(it.kind) || it.salePrice > 0 || it.stall != null || !host.sold) continue;
                        // A loose item is her own root, and her own rigidbody is no boat.
                        Transform boat = DWItem.BoatOf(host.transform);
                        if (boat == null || boat == host.transform) continue;
                        gun = host.gameObject.AddComponent<DWDeckGun>();
                        gun.type = DWItem.GunOf(it.kind);
                        gun.Rig();
                    }
                    gun.Bear();
                }
            }
            catch (Exception e) { DWLog.Warn("Deck guns: " + e.Message); }
        }

        /// <summary>
        /// Wraps her model in train, bore and elevate, as a swivel item is wrapped, unless a rig
        /// is already there. The barrel and her Muzzle are found by name; a model without them
        /// gets trunnions 0.6 m up and a muzzle 1.2 m out along her forward.
        /// </summary>
        private void Rig()
        {
            Transform barrel = null, muz = null;
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (t == transform) continue;
                switch (t.name)
                {
                    case "DW_DeckGunTrain": _train = t; continue;
                    case "DW_DeckGunBore": _bore = t; continue;
                    case "DW_DeckGunElevate": _elev = t; continue;
                    case "DW_DeckGunMuzzle": _muzzle = t; continue;
                    case "Muzzle": if (muz == null) muz = t; continue;
                }
                // Our own parts (the barrel's pointer box among them) are not the barrel.
                string n = t.name.ToLowerInvariant();
                if (barrel == null && !n.StartsWith("dw_") && (n.Contains("barrel") || n.Contains("tube"))) barrel = t;
            }

            if (_train == null || _bore == null || _elev == null || _muzzle == null)
            {
                Vector3 up = transform.up;
                Vector3 rest = barrel != null && muz != null ? Vector3.ProjectOnPlane(muz.position - barrel.position, up) : Vector3.zero;
                if (rest.sqrMagnitude < 1e-6f) rest = transform.forward;
                rest.Normalize();

                var trainGo = new GameObject("DW_DeckGunTrain");
                trainGo.transform.SetParent(transform, false);
                // The whole gun, carriage and all, is heaved round; world poses are kept.
                var parts = new List<Transform>();
                foreach (Transform c in transform) if (c != trainGo.transform) parts.Add(c);
                foreach (Transform c in parts) c.SetParent(trainGo.transform, true);
                _train = trainGo.transform;

                var boreGo = new GameObject("DW_DeckGunBore");
                boreGo.transform.SetParent(_train, false);
                boreGo.transform.position = barrel != null ? barrel.position : transform.position + up * 0.6f;
                boreGo.transform.rotation = Quaternion.LookRotation(rest, up);
                _bore = boreGo.transform;

                var elevGo = new GameObject("DW_DeckGunElevate");
                elevGo.transform.SetParent(_bore, false);
                _elev = elevGo.transform;
                if (barrel != null) barrel.SetParent(_elev, true);

                var muzGo = new GameObject("DW_DeckGunMuzzle");
                muzGo.transform.SetParent(_elev, false);
                muzGo.transform.position = muz != null ? muz.position : _elev.position + rest * 1.2f;
                _muzzle = muzGo.transform;
                if (barrel == null || muz == null)
                    DWLog.Warn("Deck gun '" + name + "': her model has no " + (barrel == null ? "barrel" : "Muzzle") + " - she is laid from a trunnion and muzzle of our own.");
            }

            _trav = _elevDeg = _swing = 0f;
            Lay();
            // In metres: the item root may be scaled.
            _trunnions = Vector3.Dot(_elev.position - transform.position, transform.up);
            // The trunnions are taken at the barrel's origin, about her middle, so the barrel is
            // twice the trunnion-to-muzzle distance.
            _barrelLength = 2f * Vector3.Distance(_elev.position, _muzzle.position);
            GunSpecs.Spec s = GunSpecs.Of(type);
            DWLog.Info("Deck gun '" + name + "': a " + s.display + " laid up on her carriage - trunnions " + _trunnions.ToString("F2") + " m up, barrel " + _barrelLength.ToString("F2")
                + " m, traverse +/-" + s.maxTraverseDeg.ToString("0") + " deg, elevation +/-" + s.maxElevDeg.ToString("0") + " deg.");
        }

        /// <summary>
        /// Her side from her rest line against the bow of the boat she stands on: more across than
        /// along is a broadside gun, the rest are chasers. Said when it changes.
        /// </summary>
        private void Bear()
        {
            Transform boat = DWItem.BoatOf(transform);
            if (boat == null || boat == transform || _bore == null) return;
            string how;
            Vector3 bow = DWRig.BowDirLocal(boat, out how);
            bow.y = 0f;
            if (bow.sqrMagnitude < 0.01f) bow = Vector3.forward;
            bow.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, bow);
            Vector3 rest = boat.InverseTransformDirection(transform.TransformDirection(_bore.localRotation * Vector3.forward));
            float along = Vector3.Dot(rest, bow), across = Vector3.Dot(rest, right);
            Side now = Mathf.Abs(across) > Mathf.Abs(along) ? (across > 0f ? Side.Starboard : Side.Larboard) : Side.Chaser;
            if (now == side && boat == _boatSeen) return;
            side = now;
            _boatSeen = boat;
            DWLog.Info("Deck gun '" + name + "' (" + GunSpecs.Of(type).display + ") bears " + (side == Side.Chaser ? "as a chaser" : "to " + side.ToString().ToLowerInvariant()) + " on '" + boat.name + "'.");
        }

        // ---------------------------------------------------------------- batteries

        /// <summary>
        /// Alt+J / Alt+L: every loaded, run-out gun of that side on the player's deck fires, each
        /// after a small random delay.
        /// </summary>
        internal static void FireBroadside(Side which)
        {
            if (LockedOut()) return;
            Transform mine = GameState.currentBoat != null ? DWItem.BoatOf(GameState.currentBoat) : null;
            int count = 0;
            foreach (DWDeckGun g in _all)
            {
                if (g == null || g.side != which || !g.IsLoaded || g.Busy) continue;
                if (mine == null || DWItem.BoatOf(g.transform) != mine) continue;
                g.StartCoroutine(g.FireAfter(UnityEngine.Random.Range(0f, 0.85f)));
                count++;
            }
            string said = which == Side.Larboard ? "Larboard" : "Starboard";
            if (count > 0)
            {
                DWNotify.Show(said + " broadside!\n" + count + " gun(s) fire.", 4f);
                DWLog.Info("BROADSIDE: " + count + " deck gun(s) to " + which + ".");
            }
            else
            {
                DWNotify.Show("No guns loaded and run out\non that side.", 3f);
                DWLog.Info("BROADSIDE: no " + said.ToLowerInvariant() + " deck gun loaded and run out.");
            }
        }

        private IEnumerator FireAfter(float delay)
        {
            yield return new WaitForSeconds(delay);
            // A click may have fired her, or she been stowed, in the meantime.
            if (_loaded && !Busy) Fire();
        }

        /// <summary>
        /// Alt+S with no gun under the pointer: every run-out gun on the player's deck swings in.
        /// </summary>
        internal static void StowAll()
        {
            Transform mine = GameState.currentBoat != null ? DWItem.BoatOf(GameState.currentBoat) : null;
            int count = 0;
            foreach (DWDeckGun g in _all)
            {
                if (g == null || g._stowed || g._swinging || g._train == null) continue;
                if (mine == null || DWItem.BoatOf(g.transform) != mine) continue;
                g.ClearAim();
                g.StartCoroutine(g.SwingTo(g.StowAngle));
                count++;
            }
            DWLog.Info("STOW: " + count + " deck gun(s) swung in on their pins.");
            DWNotify.Show(count > 0 ? count + " gun(s) stowed." : "No gun run out on this deck to stow.", 3f);
        }

        // ---------------------------------------------------------------- the pin

        /// <summary>
        /// Alt+S on her: a run-out gun swings in on her pin and is stowed; a stowed one runs out
        /// again, but only when addressed from her inboard side - behind the pin against the way
        /// she bears when run out.
        /// </summary>
        internal void SwingOnPin(Vector3 hitPoint)
        {
            if (_train == null) return;
            if (_swinging) { DWNotify.Show("She is still coming round.", 3f); return; }
            ClearAim();
            if (!_stowed) { StartCoroutine(SwingTo(StowAngle)); return; }
            Vector3 rest = transform.TransformDirection(_bore.localRotation * Vector3.forward);
            if (Vector3.Dot(hitPoint - _train.position, rest) > 0f)
            {
                DWNotify.Show("Run her out from her inboard side.", 3f);
                return;
            }
            StartCoroutine(SwingTo(0f));
        }

        // A broadside gun swings her muzzle toward the bow; a chaser swings to starboard.
        private float StowAngle { get { return side == Side.Starboard ? -90f : 90f; } }

        private IEnumerator SwingTo(float to)
        {
            _swinging = true;
            _stowed = false;
            // Housed, she lies level and square on her carriage.
            if (to != 0f) _trav = _elevDeg = 0f;
            while (_swing != to)
            {
                _swing = Mathf.MoveTowards(_swing, to, SwingRate * Time.deltaTime);
                Lay();
                yield return null;
            }
            _swinging = false;
            _stowed = to != 0f;
            DWLog.Info("Deck gun '" + name + "' " + (_stowed ? "stowed on her pin." : "run out."));
            DWNotify.Show(_stowed ? "She is stowed." : "She is run out.", 3f);
        }

        private void Lay()
        {
            if (_train != null) _train.localRotation = Quaternion.Euler(0f, _swing + _trav, 0f);
            if (_elev != null) _elev.localRotation = Quaternion.Euler(-_elevDeg, 0f, 0f);
        }

        // ---------------------------------------------------------------- laying

        /// <summary>
        /// A carriage gun is not snapped to the view: A and D heave her round at the traverse
        /// rate, W and S work the quoin at the elevation rate, within her calibre's limits.
        /// </summary>
        internal override void LayToLook(Camera cam)
        {
            if (Busy || _train == null) return;
            float trav = DWConfig.AimTraverseRate != null ? DWConfig.AimTraverseRate.Value : 8f;
            float elev = DWConfig.AimElevateRate != null ? DWConfig.AimElevateRate.Value : 5f;
            float dt = Time.deltaTime;
            if (Input.GetKey(KeyCode.A)) _trav -= trav * dt;
            if (Input.GetKey(KeyCode.D)) _trav += trav * dt;
            if (Input.GetKey(KeyCode.W)) _elevDeg += elev * dt;
            if (Input.GetKey(KeyCode.S)) _elevDeg -= elev * dt;
            _trav = Mathf.Clamp(_trav, -MaxTraverse, MaxTraverse);
            _elevDeg = Mathf.Clamp(_elevDeg, -MaxElevation, MaxElevation);
            Lay();
        }

        // ---------------------------------------------------------------- loading

        /// <summary>
        /// Served by hand or by the crew: a charge from a keg first, then a ball of her own
        /// calibre. A keg is used up when its count reaches 0; a ball always is.
        /// </summary>
        internal bool TryFeed(DWItem item, out bool consumeItem)
        {
            consumeItem = false;
            if (item == null) return false;
            if (DWItem.IsKeg(item.kind))
            {
                if (_powdered || _loaded) { DWNotify.Show("She already has her charge.", 3f); return false; }
                _powdered = true;
                item.count--;
                GunSound.Work(GunSound.Chore.Powder, transform.position);
                if (item.count <= 0) { consumeItem = true; DWNotify.Show("Charge rammed home - the keg is spent.", 4f); }
                else DWNotify.Show("Charge rammed home. " + item.count + " left in the keg. Now the ball.", 4f);
                return true;
            }

            ItemKind ball = GunSpecs.Of(type).shotItem;
            if (item.kind != ball)
            {
                DWNotify.Show("She takes " + DWItem.NameOf(ball) + ", not " + DWItem.NameOf(item.kind) + ".", 4f);
                return false;
            }
            if (_loaded) { DWNotify.Show("She is already shotted.", 3f); return false; }
            if (!_powdered) { DWNotify.Show("Powder first - a charge from a keg, then the ball.", 4f); return false; }

            _powdered = false;
            _loaded = true;
            consumeItem = true;
            GunSound.Work(GunSound.Chore.Shot, transform.position);
            DWNotify.Show("Shotted. E or right-click to lay her.", 4f);
            return true;
        }

        protected override void OnClickedEmpty()
        {
            // A drill already running is not started again.
            if (_reloading) return;
            string short_ = ShortOfStores();
            if (short_ != null)
            {
                DWNotify.Show("Nothing to serve her with -\n" + short_ + " aboard.", 4f);
                DWLog.Info("Deck gun '" + name + "': auto-load refused - " + short_ + " aboard.");
                return;
            }
            DWLog.Info("Deck gun '" + name + "': auto-load begun - powder and shot are aboard; they are spent when the drill is done.");
            StartCoroutine(Reload(TakeFromStores));
        }

        // What the boat's stores lack, if anything. Powder is only needed while she has no charge.
        private string ShortOfStores()
        {
            ItemKind ball = GunSpecs.Of(type).shotItem;
            bool keg = false, shot = false;
            foreach (DWItem it in DWServeGun.Stores(OwnBoat))
            {
                if (it == null) continue;
                if (DWItem.IsKeg(it.kind) && it.count > 0) keg = true;
                else if (it.kind == ball) shot = true;
            }
            if (!_powdered && !keg) return shot ? "no powder" : "no powder and no " + DWItem.NameOf(ball);
            if (!shot) return "no " + DWItem.NameOf(ball);
            return null;
        }

        // At the end of the drill: powder (if needed) and one ball, spent through TryFeed.
        private bool TakeFromStores()
        {
            string short_ = ShortOfStores();
            if (short_ != null)
            {
                DWNotify.Show("The stores ran short before she was served -\n" + short_ + " aboard now.", 4f);
                return false;
            }
            List<DWItem> stores = DWServeGun.Stores(OwnBoat);
            if (!_powdered && !SpendOne(stores, true)) return false;
            if (!SpendOne(stores, false)) return false;
            DWLog.Info("Deck gun '" + name + "': auto-load done - one charge and one ball spent from the stores.");
            return true;
        }

        private bool SpendOne(List<DWItem> stores, bool powder)
        {
            ItemKind ball = GunSpecs.Of(type).shotItem;
            foreach (DWItem it in stores)
            {
                if (it == null) continue;
                if (powder ? !DWItem.IsKeg(it.kind) : it.kind != ball) continue;
                bool ate;
                if (!TryFeed(it, out ate)) continue;
                if (ate) DWServeGun.Spend(it);
                return true;
            }
            return false;
        }

        // ---------------------------------------------------------------- the gun

        protected override void Awake()
        {
            base.Awake();
            if (!_all.Contains(this)) _all.Add(this);
        }

        private void OnDestroy()
        {
            _all.Remove(this);
        }

        private void OnDisable()
        {
            if (IsAiming) ClearAim();
        }

        /// <summary>
        /// One solid ball of her calibre, named for her type so a hit on the pirate is priced by
        /// it, with her own blast and report.
        /// </summary>
        protected override DWGunKind Kind
        {
            get
            {
                GunSpecs.Spec s = GunSpecs.Of(type);
                float kg = s.shotKg;
                return new DWGunKind
                {
                    ballName = "DW_Shot_" + type,
                    blastSize = s.blastSize,
                    // 0.75 and up is solid shot: it trails, skips and is scored.
                    shotSize = Mathf.Max(0.75f, s.blastSize),
                    projectiles = 1,
                    spreadDeg = 0.5f,
                    ballScale = s.shotDia,
                    ballMass = s.shotKg,
                    jitterLow = 0.98f, jitterHigh = 1.02f,
                    speedMult = s.speedMult,
                    sound = p => GunSound.Cannon(p, kg)
                };
            }
        }

        protected override Transform Muzzle { get { return _muzzle; } }
        /// <summary>The boat the game has her aboard (her item rides it, not under it), as for every gun.</summary>
        protected override Transform OwnBoat { get { return BoatAboard(); } }
        protected override float BarrelLength { get { return _barrelLength; } }
        protected override Transform Pivot { get { return _elev; } }
        // Stowed or coming round, she can neither be laid, fired nor drilled.
        protected override bool Busy { get { return _stowed || _swinging; } }
        protected override float MaxElevation { get { return GunSpecs.Of(type).maxElevDeg; } }
        protected override float MaxTraverse { get { return GunSpecs.Of(type).maxTraverseDeg; } }
        protected override float LookHeight { get { return _trunnions; } }
    }
}
