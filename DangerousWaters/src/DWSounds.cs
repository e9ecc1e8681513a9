using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DangerousWaters
{
    // The recorded sounds: .wav files in the Sounds folder beside the DLL, loaded by name on first
    // use. A missing or unreadable file gives null, and the caller plays its built-in sound, if it has one.
    internal static class DWSounds
    {
        /// <summary>
        /// Every name asked for, with its clip or null. Misses are kept too, so a missing file is
        /// looked for once and a hot path pays only the lookup.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();

        internal static AudioClip Clip(string name)
        {
            AudioClip clip;
            if (_clips.TryGetValue(name, out clip)) return clip;
            clip = null;
            try
            {
                string path = Path.Combine(Path.Combine(DWPaths.PluginDir, "Sounds"), name + ".wav");
                if (!File.Exists(path)) DWLog.Info("Sounds: '" + name + ".wav' is not in the Sounds folder.");
                else
                {
                    clip = Load(name, File.ReadAllBytes(path));
                    if (clip == null) DWLog.Warn("Sounds: '" + name + ".wav' is not a PCM or float WAVE file.");
                    else DWLog.Info("Sounds: '" + name + ".wav' loaded, " + clip.length.ToString("F1") + "s at " + clip.frequency + "Hz.");
                }
            }
            catch (Exception e) { DWLog.Warn("Sounds: '" + name + ".wav': " + e.Message); clip = null; }
            _clips[name] = clip;
            return clip;
        }

        /// <summary>
        /// Plays the named recording once at pos through GunSound.Play. Nothing plays when it is
        /// not loaded.
        /// </summary>
        internal static void Play(string name, Vector3 pos, float volume, float minDist, float maxDist, float pitch)
        {
            AudioClip c = Clip(name);
            if (c != null) GunSound.Play(pos, c, volume, minDist, maxDist, pitch);
        }

        // A RIFF WAVE file: integer PCM of 8, 16, 24 or 32 bits, or 32-bit float, any number of
        // channels. Chunks other than "fmt " and "data" are skipped. Null when it is none of these.
        private static AudioClip Load(string name, byte[] b)
        {
            if (b.Length < 12 || Tag(b, 0) != "RIFF" || Tag(b, 8) != "WAVE") return null;
            int format = 0, channels = 0, rate = 0, bits = 0;
            int at = 12;
            while (at + 8 <= b.Length)
            {
                string id = Tag(b, at);
                int size = BitConverter.ToInt32(b, at + 4);
                int body = at + 8;
                if (size < 0) return null;
                if (id == "fmt " && size >= 16)
                {
                    format = BitConverter.ToUInt16(b, body);
                    channels = BitConverter.ToInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToInt16(b, body + 14);
                    // WAVE_FORMAT_EXTENSIBLE names the real format in the first two bytes of its
                    // sub-format.
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(b, body + 24);
                }
                else if (id == "data")
                {
                    if (channels <= 0 || rate <= 0) return null;
                    bool pcm = format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
                    bool flt = format == 3 && bits == 32;
                    if (!pcm && !flt) return null;
                    int step = bits / 8;
                    // A data chunk that claims more than the file holds is read to the file's end.
                    int len = Math.Min(size, b.Length - body);
                    int n = len / step / channels * channels;
                    if (n == 0) return null;
                    float[] s = new float[n];
                    for (int i = 0; i < n; i++)
                    {
                        int o = body + i * step;
                        if (flt) s[i] = BitConverter.ToSingle(b, o);
                        else if (bits == 8) s[i] = (b[o] - 128) / 128f;
                        else if (bits == 16) s[i] = BitConverter.ToInt16(b, o) / 32768f;
                        else if (bits == 24) s[i] = ((b[o] << 8 | b[o + 1] << 16 | b[o + 2] << 24) >> 8) / 8388608f;
                        else s[i] = BitConverter.ToInt32(b, o) / 2147483648f;
                    }
                    AudioClip clip = AudioClip.Create(name, n / channels, channels, rate, false);
                    clip.SetData(s, 0);
                    return clip;
                }
                // Chunks are padded to an even length.
                at = body + size + (size & 1);
            }
            return null;
        }

        private static string Tag(byte[] b, int at)
        {
            return at + 4 <= b.Length ? System.Text.Encoding.ASCII.GetString(b, at, 4) : "";
        }
    }
}
