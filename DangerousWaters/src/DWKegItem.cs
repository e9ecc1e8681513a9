/*
 * Appends the attached DWItem's charge count to the base look text.
 */
using System;
using UnityEngine;

namespace DangerousWaters
{
    // Shows a keg's remaining charges in its look text.
    internal class DWKegItem : ShipItem
    {
        public override void UpdateLookText()
        {
            base.UpdateLookText();
            try
            {
                DWItem ki = GetComponent<DWItem>();
                if (ki == null) return;
                string t = lookText ?? "";
                // Cuts any earlier suffix so updates replace it, e.g. "Keg\n(3 charges left)"
                // becomes "Keg\n(2 charges left)".
                int nl = t.IndexOf("\n(");
                if (nl >= 0) t = t.Substring(0, nl);
                lookText = t + "\n(" + ki.count + (ki.count == 1 ? " charge left)" : " charges left)");
            }
            catch { }
        }
    }
}
