// Deck-cannon calibers. A spec is the caliber: model key and scale recipe,
// ball mass/diameter, muzzle speed, reload, and which ball you carry to load it.
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// Turns a GunType into the numbers for one caliber and its gold price. Of fills a Spec: every
    /// case sets the display name, model key and scales, ball mass and diameter, speed multiplier,
    /// reload, blast size, the ball item it loads, and its elevation and traverse limits. Any
    /// GunType that is not Chaser, Royal or Falcon gets the carronade from the default case. GoldOf
    /// reads each price from DWConfig when that entry is bound and falls back to fixed values
    /// otherwise. UnsquashBarrel undoes a vertical squash of vSquash on one barrel axis by
    /// stretching it by 1/vSquash.
    /// </summary>
    internal static class GunSpecs
    {
        internal struct Spec
        {
            public string display;
            public string modelKey;      // model part key
            public float uniformScale;
            /// <summary>
            /// Vertical squash factor of the model; Of presets it to 1, and UnsquashBarrel does
            /// nothing at 0.999 or above.
            /// </summary>
            public float vSquash;
            public float girthScale;
            public float lengthScale;

            public float shotKg;
            public float shotDia;
            public float speedMult;
            public float reloadSec;
            public float blastSize;
            /// <summary>
            /// The ball item that loads the gun; Royal and the carronade both take Shot18, so one
            /// ball kind serves both.
            /// </summary>
            public ItemKind shotItem;
            public float maxElevDeg;
            public float maxTraverseDeg;
        }

        // Undo the model's vertical squash on the barrel alone: find the
        // barrel's local axis that carries the model's up and stretch it back.
        internal static void UnsquashBarrel(Transform model, Transform barrel, float vSquash)
        {
            if (model == null || barrel == null || vSquash >= 0.999f) return;
            // Any exception leaves the barrel scale as it was.
            try
            {
                // The model's up, expressed in the barrel's local axes; the axis with the largest
                // absolute component is the one to stretch, and on a tie the earlier of x, y, z
                // wins.
                Vector3 up = barrel.InverseTransformDirection(model.up);
                int axis = 0;
                float best = Mathf.Abs(up.x);
                if (Mathf.Abs(up.y) > best)
                {
                    axis = 1;
                    best = Mathf.Abs(up.y);
                }
                if (Mathf.Abs(up.z) > best) axis = 2;
                Vector3 scale = barrel.localScale;
                // Example: up = (0.1, -0.9, 0.3) picks y, and vSquash 0.8 multiplies the y scale
                // by 1.25; a negative scale keeps its sign because the factor is positive.
                scale[axis] *= 1f / vSquash;
                barrel.localScale = scale;
            }
            catch { }
        }

        internal static Spec Of(GunType t)
        {
            Spec s = new Spec();
            // Preset to 1 so that cases which do not set vSquash, such as Royal, Falcon and the
            // carronade, keep an unsquashed model.
            s.vSquash = 1f;
            switch (t)
            {
                case GunType.Chaser: // the 12-pounder
                    s.display = "Long Gun (12-pdr)";
                    s.modelKey = "dw_cannon_base";
                    s.uniformScale = 0.935f;
                    s.girthScale = 0.91f;
                    s.lengthScale = 0.873f;
                    s.vSquash = 1f;
                    s.shotKg = 5.4f;
                    s.shotDia = 0.117f;
                    // At 1.15 the Chaser has the highest speed multiplier of the four specs, and
                    // the carronade's 0.65 is the lowest.
                    s.speedMult = 1.15f;
                    s.reloadSec = 14f;
                    s.blastSize = 1.0f;
                    s.shotItem = ItemKind.Shot12;
                    s.maxElevDeg = 12.0f;
                    s.maxTraverseDeg = 15f;
                    break;

                case GunType.Royal: // the 18-pounder long gun
                    s.display = "Great Gun (18-pdr)";
                    s.modelKey = "dw_cannon_base";
                    s.uniformScale = 1.07f;
                    s.girthScale = 0.91f;
                    s.lengthScale = 0.808f;
                    s.shotKg = 8.2f;
                    s.shotDia = 0.16f;
                    s.speedMult = 1.0f;
                    s.reloadSec = 18f;
                    s.blastSize = 1.25f;
                    s.shotItem = ItemKind.Shot18;
                    s.maxElevDeg = 10f;
                    s.maxTraverseDeg = 12f;
                    break;

                case GunType.Falcon: // the small 4-pounder
                    s.display = "Falcon (4-pdr)";
                    s.modelKey = "dw_cannon_base";
                    s.uniformScale = 0.72f;
                    s.girthScale = 0.82f;
                    s.lengthScale = 0.80f;
                    s.shotKg = 1.8f;
                    s.shotDia = 0.081f;
                    s.speedMult = 0.95f;
                    s.reloadSec = 9f;
                    s.blastSize = 0.7f;
                    s.shotItem = ItemKind.Shot4;
                    s.maxElevDeg = 14f;
                    s.maxTraverseDeg = 20f;
                    break;

                default: // the 18-pounder carronade
                    s.display = "Smasher (18-pdr carronade)";
                    s.modelKey = "dw_cannon_smasher";
                    // Only the carronade uses the smasher model key with girth and length at 1, so
                    // uniformScale alone sizes it.
                    s.uniformScale = 1.38f;
                    s.girthScale = 1f;
                    s.lengthScale = 1f;
                    s.shotKg = 8.2f;
                    s.shotDia = 0.16f;
                    s.speedMult = 0.65f;   // carronade: a stunner, not a reacher
                    s.reloadSec = 10f;     // the short gun comes back sooner
                    s.blastSize = 1.4f;
                    s.shotItem = ItemKind.Shot18;
                    s.maxElevDeg = 15f;
                    s.maxTraverseDeg = 25f;
                    break;
            }
            return s;
        }

        // Price in gold, from the config when it is bound.
        internal static int GoldOf(GunType t)
        {
            // Example: with DWConfig.PriceRoyal unbound a Royal costs 24 gold; once that entry is
            // bound, its configured value is used instead.
            switch (t)
            {
                case GunType.Falcon:
                    return DWConfig.PriceFalcon != null ? DWConfig.PriceFalcon.Value : 8;
                case GunType.Chaser:
                    return DWConfig.PriceChaser != null ? DWConfig.PriceChaser.Value : 18;
                case GunType.Royal:
                    return DWConfig.PriceRoyal != null ? DWConfig.PriceRoyal.Value : 24;
                default:
                    return DWConfig.PriceSmasher != null ? DWConfig.PriceSmasher.Value : 14;
            }
        }
    }
}
