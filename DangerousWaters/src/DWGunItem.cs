/*
 * Ship item shell for a gun. Its look text gains an aim hint when the object carries a DWDeckGun
 * or DWCannon. Clicking it while holding a shot or keg feeds the gun, and the held item is
 * discarded if it was used up.
 */
using UnityEngine;

namespace DangerousWaters
{
    internal class DWGunItem : ShipItem
    {
        public override void UpdateLookText()
        {
            base.UpdateLookText();
            try
            {
                if (GetComponent<DWDeckGun>() == null && GetComponent<DWCannon>() == null) return;
                // The hint is added only when the text does not already contain "aim", so repeated
                // updates never stack it.
                if (string.IsNullOrEmpty(lookText)) lookText = "E or right-click  aim";
                else if (lookText.IndexOf("aim") < 0) lookText += "\nE or right-click  aim";
            }
            catch { }
        }

        public override bool OnItemClick(PickupableItem heldItem)
        {
            try
            {
                if (heldItem == null) return false;
                DWGunBase gun = GetComponent<DWDeckGun>();
                if (gun == null) gun = GetComponent<DWCannon>();
                if (gun == null) return false;
                DWItem d = DWItem.Recognise(heldItem.gameObject);
                if (d == null) return false;
                if (!DWItem.IsShot(d.kind) && !DWItem.IsKeg(d.kind)) return false;
                bool ate;
                if (!DWItem.FeedGun(gun, d, out ate)) return false;
                DWItemSaves.SaveSoon();
                // The held object is released before it is discarded. Nothing happens to it when
                // the gun did not consume it.
                if (ate) { DWNativeItem.LetGo(heldItem.gameObject); DWNativeItem.Discard(heldItem.gameObject); }
            }
            catch (System.Exception e) { DWLog.Warn("Serving a gun by hand: " + e.Message); }
            // Every path, success or failure, returns false.
            return false;
        }
    }
}
