using System;
using System.Reflection;
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// Puts the game's own ShipItem on a test cube in front of the camera and writes down what it
    /// brings with it - a SaveablePrefab? a separate item rigidbody? - and every field it carries,
    /// then takes the cube away again.
    /// </summary>
    internal static class DWShipItemProbe
    {
        /// <summary>One class of the chain at a time, so each field is listed under its own class.</summary>
        private const BindingFlags Declared = BindingFlags.Public | BindingFlags.NonPublic
                                            | BindingFlags.Instance | BindingFlags.DeclaredOnly;

        internal static void Run()
        {
            DWLog.Info("=============== SHIPITEM PROBE ===============");
            GameObject cube = null;
            ShipItem item = null;
            try
            {
                cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                cube.name = "DW_SHIPITEM_PROBE";
                cube.transform.localScale = Vector3.one * 0.3f;
                Camera cam = Camera.main;
                if (cam != null) cube.transform.position = cam.transform.position + cam.transform.forward * 1.5f;
                if (FloatingOriginManager.instance != null) cube.transform.SetParent(FloatingOriginManager.instance.transform, true);
                DWLog.Info("Test cube before: [" + DWShipSoundProbe.Kinds(cube) + "]");

                item = cube.AddComponent<ShipItem>();
                DWLog.Info("After AddComponent<ShipItem>: [" + DWShipSoundProbe.Kinds(cube) + "]");
                DWLog.Info("SaveablePrefab dragged in: " + (cube.GetComponent<SaveablePrefab>() != null ? "YES" : "no")
                    + "   itemRigidbodyC: " + (item.itemRigidbodyC != null
                        ? "'" + item.itemRigidbodyC.name + "' [" + DWShipSoundProbe.Kinds(item.itemRigidbodyC.gameObject) + "]" : "none"));

                DWLog.Info("Fields, ShipItem first, then each class it derives from:");
                for (Type t = typeof(ShipItem); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(Declared))
                    {
                        object v = f.GetValue(item);
                        DWLog.Info("  " + t.Name + "." + f.Name + " (" + f.FieldType.Name + ") = " + (v == null ? "null" : v.ToString()));
                    }
            }
            catch (Exception e) { DWLog.Warn("ShipItem probe: " + e); }
            // The item's separate rigidbody goes too, as when DWMerchant deletes an item.
            try
            {
                if (item != null && item.itemRigidbodyC != null) UnityEngine.Object.DestroyImmediate(item.itemRigidbodyC.gameObject);
                if (cube != null) UnityEngine.Object.DestroyImmediate(cube);
            }
            catch (Exception e) { DWLog.Warn("ShipItem probe clean-up: " + e.Message); }
            DWLog.Info("============= END SHIPITEM PROBE =============");
        }
    }
}
