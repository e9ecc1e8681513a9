/*
 * Tests a BepInEx keyboard shortcut on the frame its main key goes down, requiring every
 * configured modifier to be held, with left and right variants treated as one key.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace DangerousWaters
{
    // Reads one config shortcut.
    internal static class DWKeys
    {
        // True only on the main key going down with all its modifiers held; an unbound shortcut never fires.
        internal static bool Pressed(ConfigEntry<KeyboardShortcut> entry)
        {
            if (entry == null) return false;
            KeyboardShortcut sc = entry.Value;
            KeyCode main = sc.MainKey;
            if (main == KeyCode.None || !Input.GetKeyDown(main)) return false;
            // An empty modifier list passes, so the main key alone fires.
            foreach (KeyCode m in sc.Modifiers) if (!Held(m)) return false;
            return true;
        }

        // Either side of a modifier counts.
        static bool Held(UnityEngine.KeyCode k)
        {
            switch (k)
            {
                case UnityEngine.KeyCode.LeftAlt: case UnityEngine.KeyCode.RightAlt:
                    // AltGr also counts as Alt, so a shortcut bound with LeftAlt fires under
                    // RightAlt or AltGr too.
                    return UnityEngine.Input.GetKey(UnityEngine.KeyCode.RightAlt) || UnityEngine.Input.GetKey(UnityEngine.KeyCode.LeftAlt)
                        || UnityEngine.Input.GetKey(UnityEngine.KeyCode.AltGr);
                case UnityEngine.KeyCode.LeftControl: case UnityEngine.KeyCode.RightControl:
                    return UnityEngine.Input.GetKey(UnityEngine.KeyCode.RightControl) || UnityEngine.Input.GetKey(UnityEngine.KeyCode.LeftControl);
                case UnityEngine.KeyCode.LeftShift: case UnityEngine.KeyCode.RightShift:
                    return UnityEngine.Input.GetKey(UnityEngine.KeyCode.RightShift) || UnityEngine.Input.GetKey(UnityEngine.KeyCode.LeftShift);
                default:
                    // Any other key in the modifier list must itself be held.
                    return UnityEngine.Input.GetKey(k);
            }
        }
    }
}
