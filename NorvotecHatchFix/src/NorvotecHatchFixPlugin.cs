using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace NorvotecHatchFix
{
    [BepInPlugin("com.alsatra.sailwind.norvotechatchfix", "Norvotec Hatch Walk Collider Fix", "1.2.0")]
    public class NorvotecHatchFixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// These must stay identical to the strings in the BepInPlugin attribute.
        /// </summary>
        public const string Guid    = "com.alsatra.sailwind.norvotechatchfix";
        public const string Name    = "Norvotec Hatch Walk Collider Fix";
        public const string Version = "1.2.0";

        internal static NorvotecHatchFixPlugin Instance;
        internal static ConfigEntry<bool> Enabled;

        private void Awake()
        {
            Instance = this;
            Enabled = Config.Bind("General", "Enabled", true,
                "Slim the Norvotec's cabin_hatch walk collider so the space beneath the hatch is clear.");
            // The postfix runs after every trapdoor's Awake; it picks out the Norvotec's cabin_hatch itself.
            new Harmony(Guid).Patch(AccessTools.Method(typeof(GPButtonTrapdoor), "Awake"),
                postfix: new HarmonyMethod(typeof(NorvotecHatchFixPlugin), nameof(AwakePostfix)));
        }

        // Reshapes the Norvotec's cabin_hatch walk collider into a flat plate whose top matches the
        // hatch, so it stays walkable from above while the space beneath it is clear.
        public static void AwakePostfix(GPButtonTrapdoor __instance)
        {
            try
            {
                if (!Enabled.Value) return;
                if (__instance == null || __instance.gameObject.name != "cabin_hatch") return;
                // The private fields are read by reflection. A missing field or a non-Transform
                // value gives null, so the patch does nothing.
                FieldInfo boatField = AccessTools.Field(typeof(GPButtonTrapdoor), "importedActualBoat");
                Transform ab = boatField != null ? boatField.GetValue(__instance) as Transform : null;
                // The boat name is matched case-insensitively as a substring, so any boat whose
                // name contains "norvotec" qualifies.
                if (ab == null || !ab.name.ToLowerInvariant().Contains("norvotec")) return;
                FieldInfo fi = AccessTools.Field(typeof(GPButtonTrapdoor), "walkCol");
                Transform wc = fi != null ? fi.GetValue(__instance) as Transform : null;
                BoxCollider box = wc != null ? wc.GetComponent<BoxCollider>() : null;
                if (box == null)
                {
                    Instance.Logger.LogWarning(
                        "[NorvotecHatchFix] cabin_hatch walk collider not found; skipping.");
                    return;
                }
                // Slimmed plate: y range [-1.39, 0.45] (local).
                box.center = new Vector3(0f, -0.47f, 0.241f);
                // The thin axis is local z: 0.241 ± 0.03 gives a plate from z 0.211 to 0.271,
                // while x spans ±0.6705 around zero.
                box.size   = new Vector3(1.341f, 1.843f, 0.06f);
                Instance.Logger.LogInfo(
                    "[NorvotecHatchFix] Slimmed cabin_hatch walk collider to a top plate (walkable from above, clear beneath).");
            }
            catch (System.Exception e)
            {
                // Errors are swallowed so the trapdoor's Awake still finishes. A missing plugin
                // instance means nothing is logged.
                if (Instance != null)
                    Instance.Logger.LogWarning("[NorvotecHatchFix] Postfix error: " + e);
            }
        }
    }
}
