// The example host's part for the player's guns: he stands beside what he means to reach, ashore or
// aboard; aboard he rides his boat without being part of her (so a copy of her carries no player);
// his boat is given way through the water; another ship is placed where he names.
using System.Linq;
using UnityEngine;

namespace Host
{
    public partial class World
    {
        /// <summary>The boat the player rides, or null ashore; his boat's way through the water (m/s).</summary>
        public Transform RidingOn;
        public float Way;
        private Vector3 _rideAt, _placedAt;
        private Quaternion _rideTurn;
        private static bool _hooked;

        /// <summary>Puts the player at <paramref name="at"/>, turned <paramref name="turn"/>, riding
        /// <paramref name="boat"/> from now on (null: ashore).</summary>
        public void Ride(Transform boat, Vector3 at, Quaternion turn)
        {
            Hook();
            Transform p = Player.transform;
            p.SetParent(null, true);
            p.position = _placedAt = at;
            p.rotation = turn;
            RidingOn = boat;
            if (boat == null) return;
            _rideAt = boat.InverseTransformPoint(at);
            _rideTurn = Quaternion.Inverse(boat.rotation) * turn;
        }

        /// <summary>Carry runs after the engine's bodies have stepped.</summary>
        public static void Hook()
        {
            if (!_hooked) EngineLoop.PhysicsStep += () => GameHost.World?.Carry();
            _hooked = true;
        }

        /// <summary>Each physics step: his boat makes her way ahead, and the player goes with the boat he
        /// rides, from where he now stands on her.</summary>
        private void Carry()
        {
            if (Boat != null && Way != 0f)
            {
                Vector3 ahead = Boat.transform.forward;
                ahead.y = 0f;
                ahead = ahead.normalized * Way;
                Boat.transform.position += ahead * Time.fixedDeltaTime;
                Boat.GetComponent<Rigidbody>().velocity = ahead;
            }
            if (RidingOn == null || Player == null) return;
            Transform p = Player.transform;
            if (p.position != _placedAt)
            {
                _rideAt = RidingOn.InverseTransformPoint(p.position);
                _rideTurn = Quaternion.Inverse(RidingOn.rotation) * p.rotation;
            }
            p.position = _placedAt = RidingOn.TransformPoint(_rideAt);
            p.rotation = RidingOn.rotation * _rideTurn;
        }

        /// <summary>The boat <paramref name="t"/> is part of: the boat an item lies aboard, or the top of its tree
        /// below the shifting world when that carries an embark trigger; else null.</summary>
        public static Transform BoatOf(Transform t)
        {
            ShipItem item = t.GetComponentInParent<ShipItem>();
            if (item != null && item.currentActualBoat != null) return item.currentActualBoat;
            while (t.parent != null && t.parent.name != "_shifting world") t = t.parent;
            return t.GetComponentInChildren<BoatEmbarkCollider>(true) != null ? t : null;
        }
    }

    public static partial class GameHost
    {
        private static GameObject Named(string name)
        {
            GameObject found = GameObject.Find(name);
            if (found == null) System.Console.Out.WriteLine("[Host] Nothing named " + name);
            return found;
        }

        /// <summary>Aboard his boat, or the boat named, amidships on her deck.</summary>
        private static void Board(string name)
        {
            Transform boat = name == "" ? World.Boat.transform : Named(name)?.transform;
            if (boat == null) return;
            World.Ride(boat, boat.TransformPoint(Vector3.up), boat.rotation);
            Frames(1);
        }

        /// <summary>Stands the player a metre and a half from the object named, facing it: aboard her
        /// boat, on her deck astern of it (ahead of it, when it lies aft); ashore, on his side of it, on the
        /// ground beneath it.</summary>
        private static void Stand(string name)
        {
            GameObject target = Named(name);
            if (target == null) return;
            Vector3 at = target.transform.position;
            Transform boat = World.BoatOf(target.transform);
            Vector3 side = boat == null ? World.Player.transform.position - at
                : Vector3.Dot(at - boat.position, boat.forward) < -0.5f ? boat.forward : -boat.forward;
            side.y = 0f;
            if (side.sqrMagnitude < 0.01f) side = Vector3.back;
            Vector3 feet = at + side.normalized * 1.5f;
            feet.y = boat != null ? boat.TransformPoint(Vector3.up).y : at.y - 1f;
            if (boat == null && Physics.Raycast(feet + Vector3.up * 1.5f, Vector3.down, out RaycastHit ground, 10f, ~0, QueryTriggerInteraction.Ignore))
                feet.y = Mathf.Max(feet.y, ground.point.y);
            World.Ride(boat, feet, Quaternion.LookRotation(-side));
            World.Camera.transform.LookAt(at);
            Frames(1);
            Shows();
        }

        /// <summary>`place NAME X Z HEADING`: the ship named at X Z (as `go` takes them), her bow to HEADING degrees, at rest.</summary>
        private static void Place(string[] w)
        {
            GameObject ship = Named(string.Join(" ", w.Skip(1).Take(w.Length - 4)));
            if (ship == null) return;
            ship.transform.position = World.ShiftingWorld.transform.position + new Vector3(F(w[w.Length - 3]), ship.transform.position.y, F(w[w.Length - 2]));
            ship.transform.rotation = Quaternion.Euler(0f, F(w[w.Length - 1]), 0f);
            Rigidbody body = ship.GetComponent<Rigidbody>();
            if (body != null) body.velocity = body.angularVelocity = Vector3.zero;
            Frames(1);
        }

        /// <summary>`way KNOTS`: his boat makes KNOTS through the water ahead; 0 stops her.</summary>
        private static void Way(string knots)
        {
            World.Way = F(knots) * 0.5144f;
            if (World.Way == 0f) World.Boat.GetComponent<Rigidbody>().velocity = Vector3.zero;
            World.Hook();
        }
    }
}
