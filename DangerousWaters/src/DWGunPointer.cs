using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace DangerousWaters
{
    // One update reads the keys for every gun, so one gun answers a keypress, never two. The pointer
    // musters the guns and reads the input; the gun itself aims, fires and is carried.
    public class DWGunPointer : MonoBehaviour
    {
        #region Private static Fields
        static DWGunPointer _me;
        #endregion Private static Fields

        #region Internal static Fields
        internal const float PointerReach = 4f;
        #endregion Internal static Fields

        #region Internal static Methods
        /// <summary>
        /// Safe to call repeatedly. The object survives scene loads, so only one pointer reads
        /// input.
        /// </summary>
        internal static void Ensure()
        {
            if (_me != null) return;
            var go = new GameObject("DW_GUN_POINTER");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _me = go.AddComponent<DWGunPointer>();
            DWLog.Info("Gun pointer armed - one gun answers a keypress, never two.");
        }

        // The gun under the pointer.
        #endregion Internal static Methods

        #region Private static Methods
        static DWGunBase PointerGun(Camera cam, out Vector3 hitPoint)
        {
            return DWGunBase.UnderPointer(cam, PointerReach, null, out hitPoint);
        }
        #endregion Private static Methods

        #region Private Methods
        void Update()
        {
            DWGunBase.Muster();
            var roll = DWGunBase.Roll;
            // With no guns mustered, no input is read at all.
            if (roll.Count == 0) return;

            // Either Alt key makes the chord.
            bool chord = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            bool fDown = Input.GetKeyDown(KeyCode.F);
            bool sDown = Input.GetKeyDown(KeyCode.S);
            // E and right-click both open and close the aim
            bool eDown = Input.GetKeyDown(KeyCode.E);
            // The left click counts only while a gun is on the aim.
            bool mouseDown = Input.GetMouseButtonDown(0);
            bool rClickDown = Input.GetMouseButtonDown(1);
            var cam = Camera.main;
            bool aimKey = eDown || rClickDown;

            // a gun already on the aim owns the input, wherever the pointer is
            for (int i = 0; i < roll.Count; i++)
            {
                var g = roll[i];
                if (g == null || !g.IsAiming) continue;
                // The grab check comes before the aim key, so a gun held by the game's pointer
                // always leaves the aim.
                if (DWNativeItem.IsHeld(g.gameObject))
                {
                    DWLog.Info("AIM auto-bail ('" + g.name + "': the game's pointer grabbed her mid-lay).");
                    g.ClearAim();
                    return;
                }
                if (aimKey)
                {
                    DWLog.Info("AIM leave ('" + g.name + "', " + (eDown ? "E" : "right-click") + ").");
                    g.ToggleAim();
                    return;
                }
                if (mouseDown)
                {
                    g.Fire();
                    return;
                }
                g.LayToLook(cam);
                return;
            }

            // the game's pointer owns the input while it carries something
            if (DWItem.Carrying || DWItem.CtrlHeld || DWNativeItem.HandsFull()) return;

            // a carried gun answers only Alt+F, which sets her down
            for (int i = 0; i < roll.Count; i++)
            {
                // The first carried gun found ends the update, whatever key was pressed.
                var g = roll[i];
                if (g == null || !g.Carried) continue;
                if (chord && fDown)
                { g.ToggleCarry(); return; }
                return;
            }

            // Bails out before the pointer raycast unless a key that needs a gun under the pointer
            // was pressed.
            if (!eDown && !rClickDown && !(chord && (fDown || sDown))) return;
            var gun = PointerGun(cam, out var hitPoint);
            // Alt+S with no gun under the pointer stows every deck gun.
            if (gun == null && chord && sDown) { DWDeckGun.StowAll(); return; }
            if (gun == null || gun.Carried || DWNativeItem.IsHeld(gun.gameObject)) return;

            if (chord)
            {
                // Alt+F lifts a free gun, Alt+S swings a deck gun on her pin
                bool bearsOnShip = gun.CanCarry &&
                    gun.GetComponentInParent<ShipItem>() == null;            // never a hold gun
                // Alt+F on a gun that cannot be lifted does nothing and falls through to the
                // return.
                if (fDown && bearsOnShip)
                { DWLog.Info("CARRY toggle ('" + gun.name + "', Alt+F).");
                  gun.ToggleCarry(); }
                else if (sDown && gun is DWDeckGun dg)
                    dg.SwingOnPin(hitPoint);
                return;
            }
            if (!eDown && !rClickDown)
                return;
            // a stowed or swinging deck gun cannot be laid
            if (gun is DWDeckGun dgun && (dgun.Stowed || dgun.Swinging))
            {
                DWNotify.Show(dgun.Swinging ? "She is still coming round."
                                            : "She is stowed - Alt+S from her inboard side runs her out first.", 3f);
                return;
            }
            DWLog.Info("AIM enter ('" + gun.name + "', " + (eDown ? "E" : "right-click") + " on the gun).");
            gun.ToggleAim();
        }
        #endregion Private Methods
    }
}
