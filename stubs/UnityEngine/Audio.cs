// Stand-in for UnityEngine's audio objects (engine stand-in): AudioClip (a silent clip with a
// length), AudioSource (settings, play state timed by the clip length and pitch, play counts),
// AudioSource.PlayClipAtPoint, AudioRolloffMode and UnityEngine.Audio.AudioMixerGroup. No sound
// is made.
using System;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2
    }

    public enum AudioDataLoadState
    {
        Unloaded = 0,
        Loading = 1,
        Loaded = 2,
        Failed = 3
    }

    public sealed partial class AudioClip : Object
    {
        private int _samples;
        private int _frequency = 44100;

        public float length => _frequency > 0 ? (float)_samples / _frequency : 0f;

        // The silent data of a stand-in clip is there from creation.
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                _samples = Math.Max(0, lengthSamples),
                _frequency = Math.Max(1, frequency)
            };
        }
    }

    public partial class AudioSource : Behaviour
    {
        private float _playStarted = -1f;
        private float _oneShotEnds = -1f;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public bool spatialize { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float dopplerLevel { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        // Stand-in only: Play and PlayOneShot calls on this source.
        public int playCount { get; private set; }

        // Stand-in only: every clip started by any source, PlayClipAtPoint included.
        public static int totalPlays { get; private set; }

        protected internal override void OnStandInEnable()
        {
            base.OnStandInEnable();
            if (playOnAwake && clip != null && !isPlaying) Play();
        }

        // A disabled source falls silent.
        protected internal override void OnStandInDisable()
        {
            base.OnStandInDisable();
            _playStarted = -1f;
            _oneShotEnds = -1f;
        }

        public bool isPlaying
        {
            get
            {
                float now = Time.unscaledTime;
                if (_oneShotEnds > now) return true;
                if (_playStarted < 0f || clip == null || !isActiveAndEnabled) return false;
                return loop || (now - _playStarted) * Mathf.Abs(pitch) < clip.length;
            }
        }

        public void Play()
        {
            _playStarted = Time.unscaledTime;
            playCount++;
            totalPlays++;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            playCount++;
            totalPlays++;
            float ends = Time.unscaledTime + clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch));
            _oneShotEnds = Mathf.Max(_oneShotEnds, ends);
        }

        // A temporary source at the point, removed when the clip has played.
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip == null) return;
            GameObject holder = new GameObject("One shot audio");
            holder.transform.position = position;
            AudioSource source = holder.AddComponent<AudioSource>();
            source.clip = clip;
            source.spatialBlend = 1f;
            source.volume = volume;
            source.Play();
            Destroy(holder, clip.length * Mathf.Max(Time.timeScale, 0.01f));
        }
    }
}

namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object
    {
    }
}
