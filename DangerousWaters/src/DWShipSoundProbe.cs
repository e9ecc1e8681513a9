using System;
using System.Collections;
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// Writes down every sound source on the ship the player stands on - clip, volume, 3-D
    /// settings and the game component driving it - plus the game's creak players that sit on no
    /// part of that ship. Reads only.
    /// </summary>
    internal static class DWShipSoundProbe
    {
        internal static void Run()
        {
            // The key is read in Update and the voice holds its ceilings in LateUpdate: the volumes
            // are read at the frame's end, as the voice leaves them.
            DWShipVoice sv = UnityEngine.Object.FindObjectOfType<DWShipVoice>();
            if (sv != null) sv.StartCoroutine(AtFrameEnd(sv));
            else Write(null);
        }

        private static IEnumerator AtFrameEnd(DWShipVoice sv)
        {
            yield return new WaitForEndOfFrame();
            Write(sv);
        }

        private static void Write(DWShipVoice sv)
        {
            DWLog.Info("============== SHIP SOUND PROBE ==============");
            try
            {
                Transform root = GameState.currentBoat != null ? DWGunSaves.BoatRootOf(GameState.currentBoat) : null;
                if (root == null) DWLog.Info("You are not aboard a ship - stand on one and press again.");
                else
                {
                    AudioSource[] all = root.GetComponentsInChildren<AudioSource>(true);
                    bool voice = sv != null && sv.WorksOn(root);
                    DWLog.Info("'" + root.name + "': " + all.Length + " sound source(s). Ship voice is "
                        + (voice ? "ON - the volumes below are after its ceilings." : "not on this ship - the volumes below are the game's own."));
                    foreach (AudioSource a in all) Describe(a);
                }
                // The global creak player: its class is not known, so it is found by its name or
                // its clip's.
                DWLog.Info("Creak players off this ship:");
                int creaks = 0;
                foreach (AudioSource a in UnityEngine.Object.FindObjectsOfType<AudioSource>())
                {
                    if (a == null || (root != null && a.transform.IsChildOf(root))) continue;
                    string clip = a.clip != null ? a.clip.name : "";
                    if ((a.name + " " + clip).ToLowerInvariant().Contains("creak")) { creaks++; Describe(a); }
                }
                if (creaks == 0) DWLog.Info("  none found.");
            }
            catch (Exception e) { DWLog.Warn("Ship sound probe: " + e); }
            DWLog.Info("============ END SHIP SOUND PROBE ============");
        }

        private static void Describe(AudioSource a)
        {
            AudioClip c = a.clip;
            DWLog.Info("  '" + DWColliderProbe.Path(a.transform) + "'  [" + Kinds(a.gameObject) + "]  ship voice ceiling: " + Ceiling(a)
                + "\n      clip " + (c != null ? "'" + c.name + "' " + c.length.ToString("F1") + " s" : "none")
                + "  volume " + a.volume.ToString("F2") + "  pitch " + a.pitch.ToString("F2")
                + (a.mute ? "  MUTED" : "") + (a.loop ? "  loop" : "") + (a.playOnAwake ? "  playOnAwake" : "")
                + (a.isPlaying ? "  PLAYING" : "  not playing")
                + "\n      3-D " + a.spatialBlend.ToString("F2") + "  distance " + a.minDistance.ToString("F1") + ".."
                + a.maxDistance.ToString("F0") + " m " + a.rolloffMode + "  doppler " + a.dopplerLevel.ToString("F1")
                + "  priority " + a.priority + "  mixer " + (a.outputAudioMixerGroup != null ? a.outputAudioMixerGroup.name : "none"));
        }

        /// <summary>Which of DWShipVoice's ceilings or loops holds this source, as the voice says.</summary>
        private static string Ceiling(AudioSource a)
        {
            DWShipVoice sv = UnityEngine.Object.FindObjectOfType<DWShipVoice>();
            return (sv != null ? sv.Holds(a) : null) ?? "none";
        }

        /// <summary>The type of every component on the object but its Transform, space-separated.</summary>
        internal static string Kinds(GameObject go)
        {
            string s = "";
            foreach (Component c in go.GetComponents<Component>())
                if (c != null && !(c is Transform)) s += c.GetType().Name + " ";
            return s.Trim();
        }
    }
}
