using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// One of the pirate's guns. A model that fires and nothing more: not a DWGunBase, so the
    /// player can neither lay nor fire it, and not a ship item, so it cannot be picked up, sold or
    /// saved. DWPirateBattery mounts it, orders it and says where to fire; the state it keeps is
    /// only what that takes.
    /// </summary>
    internal class DWNpcGun : MonoBehaviour
    {
        internal enum Role { Starboard, Larboard, BowChaser, SternChaser }

        internal GunType type = GunType.Falcon;
        internal Role role;
        internal Transform muzzle;
        /// <summary>The gun's rest line in her root's local space: out of her side, or along her
        /// keel for a chaser.</summary>
        internal Vector3 rest;
        /// <summary>Loaded from this time on.</summary>
        internal float readyAt;
        /// <summary>When the order to fire was given; -1 while the gun has none.</summary>
        internal float orderedAt = -1f;
        /// <summary>This round is laid on his rigging rather than his hull.</summary>
        internal bool rigging;
        /// <summary>This order is part of her side's broadside.</summary>
        internal bool broadside;

        /// <summary>
        /// A new gun on her deck at a world point, its rest line along dir. The model is the
        /// player's own gun of that calibre, bare; where none can be built yet the gun fires from
        /// its muzzle point all the same.
        /// </summary>
        internal static DWNpcGun Mount(Transform her, GunType type, Role role, Vector3 at, Vector3 dir, string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(her, false);
            go.transform.position = at;
            go.transform.rotation = Quaternion.LookRotation(dir, her.up);
            DWNpcGun g = go.AddComponent<DWNpcGun>();
            g.type = type;
            g.role = role;
            g.rest = her.InverseTransformDirection(dir);

            GameObject model = DWItem.BuildBareVisual(KindOf(type), name + "_model");
            if (model != null)
            {
                model.transform.SetParent(go.transform, false);
                model.transform.localPosition = Vector3.zero;
                model.SetActive(true);
            }
            // The model's own muzzle when it has one; else a point a little above the trucks and
            // out through the port.
            Transform m = model != null ? DWRig.FindDeep(model.transform, "Muzzle") : null;
            if (m == null)
            {
                m = new GameObject("Muzzle").transform;
                m.SetParent(go.transform, false);
                m.localPosition = new Vector3(0f, 0.55f, 1.1f);
            }
            g.muzzle = m;
            return g;
        }

        /// <summary>
        /// One of her own cannon, served as it stands; its muzzle point is a metre out along dir.
        /// </summary>
        internal static DWNpcGun Adopt(Transform her, Transform cannon, GunType type, Role role, Vector3 dir)
        {
            DWNpcGun g = cannon.gameObject.AddComponent<DWNpcGun>();
            g.type = type;
            g.role = role;
            g.rest = her.InverseTransformDirection(dir);
            Transform m = new GameObject("DW_NpcMuzzle").transform;
            m.position = cannon.position + dir * 1f;
            m.SetParent(cannon, true);
            g.muzzle = m;
            return g;
        }

        /// <summary>
        /// One round along dir: the ball is named DW_NpcShot… before it starts, so DWCannonBall
        /// takes it for hers. Her gunners' spread is added in the throw.
        /// </summary>
        internal void Fire(Transform her, Vector3 dir)
        {
            GunSpecs.Spec s = GunSpecs.Of(type);
            Vector3 from = muzzle.position;
            DWGunnery.Throw(from, dir, her, new DWGunKind
            {
                ballName = "DW_NpcShot_" + type,
                blastSize = s.blastSize,
                shotSize = 1f,
                projectiles = 1,
                spreadDeg = DWConfig.PirateGunSpread != null ? DWConfig.PirateGunSpread.Value : 4f,
                ballScale = s.shotDia,
                ballMass = s.shotKg,
                // No jitter: the spread is her gunners' whole error.
                jitterLow = 1f, jitterHigh = 1f,
                speedMult = s.speedMult
            }, true);
            GunBlast.Fire(from, dir, s.blastSize, her, muzzle);
            GunSound.CannonDistant(from, s.shotKg);
        }

        private static ItemKind KindOf(GunType t)
        {
            switch (t)
            {
                case GunType.Chaser: return ItemKind.GunChaser;
                case GunType.Royal:  return ItemKind.GunGreat;
                case GunType.Smasher: return ItemKind.GunSmasher;
                default:             return ItemKind.GunFalcon;
            }
        }
    }
}
