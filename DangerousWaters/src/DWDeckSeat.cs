using System;
using UnityEngine;

namespace DangerousWaters
{
    internal static class DWDeckSeat
    {
        /// <summary>
        /// True for a ship's hull shell: the game's hull clones and DW's own, which stand on layer
        /// 12 or are named as a hull player collider. The shell wraps the hull, so it is not a floor
        /// anything may be set down on. A null collider is no shell.
        /// </summary>
        internal static bool IsHullShell(Collider c)
        {
            if (c == null) return false;
            if (c.gameObject.layer == 12) return true;
            return c.gameObject.name.IndexOf("hull player collider", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
