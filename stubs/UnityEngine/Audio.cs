// Stand-in for the engine (UnityEngine): audio - clips holding their samples, sources holding their
// settings and playing for as long as their clip lasts (in Time.time), the output sample rate, mixer
// groups. No sound is made. Written from the plug-ins' calls.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }

    public static class AudioSettings
    {
        public static int outputSampleRate { get; internal set; } = 48000;
    }

    /// <summary>Sound data: interleaved float samples, frames of <see cref="channels"/> each.</summary>
    public sealed class AudioClip : Object
    {
        private float[] _data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        private AudioClip() { Resources.Loose.Add(this); }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        }

        /// <summary>Writes interleaved samples starting at frame offsetSamples; what runs past the end is dropped.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels;
            if (at < 0 || at >= _data.Length) return false;
            Array.Copy(data, 0, _data, at, Math.Min(data.Length, _data.Length - at));
            return true;
        }
    }

    /// <summary>Plays its clip from Play (or PlayDelayed's moment) until the clip ends, or on when it loops.</summary>
    public sealed class AudioSource : Behaviour
    {
        private AudioClip _clip;
        private bool _playing;
        private float _startAt, _from;
        private readonly Dictionary<AudioSourceCurveType, AnimationCurve> _curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();

        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool mute { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        public AudioClip clip { get => _clip; set { if (_clip != value) { Stop(); _clip = value; } } }

        private float Played => Math.Max(0f, Time.time - _startAt) * Math.Abs(pitch);

        // A clip that has run out, or a source switched off, has stopped.
        private void Settle()
        {
            if (_playing && (_clip == null || !isActiveAndEnabled || (!loop && _from + Played >= _clip.length))) Stop();
        }

        public bool isPlaying { get { Settle(); return _playing; } }

        /// <summary>The play position in seconds; set it to seek (before Play too).</summary>
        public float time
        {
            get
            {
                if (!isPlaying) return _from;
                float t = _from + Played;
                return loop && _clip.length > 0f ? t % _clip.length : t;
            }
            set
            {
                Settle();
                if (_playing) _startAt = Time.time;
                _from = Mathf.Clamp(value, 0f, _clip != null ? _clip.length : 0f);
            }
        }

        public void Play() => PlayDelayed(0f);
        public void PlayDelayed(float delay)
        {
            if (_clip == null) { Debug.LogWarning("AudioSource '" + name + "' has no clip to play"); return; }
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            if (isPlaying) _from = 0f;
            _playing = true;
            _startAt = Time.time + Math.Max(0f, delay);
        }
        public void Stop() { _playing = false; _from = 0f; }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => _curves[type] = curve;
    }
}

namespace UnityEngine.Audio
{
    /// <summary>A group of the game's mixer that sources send to; the host makes the game's.</summary>
    public class AudioMixerGroup : Object
    {
        public AudioMixerGroup(string name) { this.name = name; Resources.Loose.Add(this); }
    }
}
