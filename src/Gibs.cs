using System;
using UnityEngine;
using UnityEngine.Audio;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// The one-shot sounds of a gib: a burst of two different variants layered at the same instant, and the
    /// fragments' landings. Each plays through a pooled world source — a burst on the Landmine blast's mixer
    /// group when one is found, a landing on the environment bus — or as a vanilla one-shot when no group is
    /// reachable.
    /// </summary>
    internal static class BloodFXGibAudio
    {
        /// <summary>Pooled world sources shared by bursts and landings.</summary>
        private const int SourceCount = 8;

        private const string RootName = "TelviVia_BloodFXGibAudio";
        private const string LogPrefix = "[TelviVia.BloodFX] ";

        private static Transform? _root;
        /// <summary>
        /// These four arrays are parallel and indexed by pool slot: the source, whether its last
        /// play was a burst, its play sequence number, and the frame it started on.
        /// </summary>
        private static readonly AudioSource?[] Sources = new AudioSource?[SourceCount];
        private static readonly bool[] SourceIsBurst = new bool[SourceCount];
        private static readonly long[] SourceStarted = new long[SourceCount];
        private static readonly int[] SourceStartFrame = new int[SourceCount];
        /// <summary>
        /// A counter rather than a clock orders starts exactly, even two in one frame; a smaller
        /// number is older.
        /// </summary>
        private static long _plays;
        private static AudioSource? _mixerSource;
        private static AudioMixerGroup? _landmineGroup;
        /// <summary>
        /// Stops repeated prefab walks. It is reset only when a found group is later destroyed.
        /// </summary>
        private static bool _landmineSearched;
        private static bool _burstGroupLogged;
        private static bool _clipStatesLogged;
        private static readonly BloodFXGibSoundGate LandGate = new BloodFXGibSoundGate();

        /// <summary>
        /// Creates every missing pooled source, logs the gib clips' load states once and starts loading
        /// their audio data; returns how many sources were created.
        /// </summary>
        internal static int Prewarm()
        {
            EnsureRoot();
            int created = 0;
            for (int slot = 0; slot < SourceCount; slot++)
            {
                // Unity's == null also matches a destroyed source, which is recreated here.
                if (Sources[slot] == null)
                {
                    CreateSource(slot);
                    created++;
                }
            }
            if (!_clipStatesLogged)
            {
                _clipStatesLogged = true;
                var line = new System.Text.StringBuilder("[TelviVia.BloodFX] Gib clip load states:");
                AppendClipStates(line, " burst", BloodFXAssets.GibBurstClips);
                AppendClipStates(line, "; land", BloodFXAssets.GibLandClips);
                BloodFXBootstrap.Log?.LogInfo(line.Append('.').ToString());
            }
            LoadClipData(BloodFXAssets.GibBurstClips);
            LoadClipData(BloodFXAssets.GibLandClips);
            return created;
        }

        private static void LoadClipData(AudioClip?[] clips)
        {
            for (int i = 0; i < clips.Length; i++)
            {
                AudioClip? clip = clips[i];
                // Only Unloaded clips start a load; clips already loading or loaded are left
                // alone.
                if (clip != null && clip.loadState == AudioDataLoadState.Unloaded)
                    clip.LoadAudioData();
            }
        }

        /// <summary>
        /// Resolves the burst mixer group early, once a local player with its movement audio source exists.
        /// </summary>
        internal static void PrewarmRouting(StartOfRound round)
        {
            if (round == null || round.localPlayerController == null
                || round.localPlayerController.movementAudio == null)
            {
                return;
            }
            ResolveBurstMixerGroup();
        }

        private static void AppendClipStates(
            System.Text.StringBuilder line, string label, AudioClip?[] clips)
        {
            line.Append(label).Append('=');
            if (clips.Length == 0)
            {
                line.Append("none");
                return;
            }
            for (int i = 0; i < clips.Length; i++)
            {
                if (i > 0)
                    line.Append(',');
                AudioClip? clip = clips[i];
                line.Append(clip != null ? clip.name + ":" + clip.loadState : "<null>");
            }
        }

        /// <summary>
        /// Plays one full-gib sound at a world point within viewer range: two different burst variants at
        /// the same instant, the second quieter and at a random pitch, on the burst mixer group.
        /// </summary>
        internal static void PlayBurst(Vector3 point)
        {
            AudioClip?[] clips = BloodFXAssets.GibBurstClips;
            float volume = BloodFXGibAudioPlan.ClampVolume(ConfigVolume());
            if (!BloodFXGibAudioPlan.ShouldPlay(
                    clips.Length, volume, BloodFXDirector.IsWithinViewerRange(point, out float _)))
            {
                return;
            }
            int first = BloodFXGibAudioPlan.PickClip(clips.Length, UnityEngine.Random.value);
            // The two clips differ whenever at least two exist; with a single clip, both layers
            // play it.
            int second = BloodFXGibAudioPlan.PickSecondClip(
                clips.Length, first, UnityEngine.Random.value);
            // At volume 1 the layers sum to 1.708, over the 1.41 cap, so both scale by about 0.826
            // to 0.826 and 0.584. At 0.8 they sum to 1.366 and stay as they are.
            BloodFXGibAudioPlan.LayerGains(volume, out float primaryGain, out float secondaryGain);
            float secondaryPitch = UnityEngine.Random.Range(
                BloodFXGibAudioPlan.SecondLayerPitchMin, BloodFXGibAudioPlan.SecondLayerPitchMax);
            AudioMixerGroup? group = ResolveBurstMixerGroup();
            Emit(clips[first], point, primaryGain, 1f, group, burst: true);
            Emit(clips[second], point, secondaryGain, secondaryPitch, group, burst: true);
        }

        /// <summary>
        /// Plays one gib fragment's landing at a world point within viewer range, through the environment
        /// bus, quieter for a chunk and admitted by the landing flood guard.
        /// </summary>
        internal static void PlayLand(Vector3 point, bool chunk = false)
        {
            AudioClip?[] clips = BloodFXAssets.GibLandClips;
            float volume = BloodFXGibAudioPlan.LandGain(ConfigVolume(), chunk);
            if (!BloodFXGibAudioPlan.ShouldPlay(
                    clips.Length, volume, BloodFXDirector.IsWithinViewerRange(point, out float _)))
            {
                return;
            }
            // The flood guard runs after the clip, volume and range checks, so a landing that
            // would not play never takes a place in the window.
            if (!LandGate.TryAdmit(Time.realtimeSinceStartup, chunk))
                return;
            Emit(clips[BloodFXGibAudioPlan.PickClip(clips.Length, UnityEngine.Random.value)],
                point, volume, 1f, ResolveMixerGroup(), burst: false);
        }

        private static float ConfigVolume() => BloodFXBootstrap.GibAudioVolume?.Value ?? 1f;

        /// <summary>
        /// One transient voice: a pooled world source when the mixer group is known, the vanilla one-shot
        /// otherwise.
        /// </summary>
        private static void Emit(AudioClip? clip, Vector3 point, float volume, float pitch,
            AudioMixerGroup? group, bool burst)
        {
            if (clip == null)
                return;
            // With no group the pool is bypassed: PlayClipAtPoint makes its own source, and the
            // pool's per-frame and eviction rules do not apply.
            if (group == null)
            {
                AudioSource.PlayClipAtPoint(clip, point, volume);
                return;
            }
            AudioSource? source = TakeSource(burst);
            // Null when every source started this frame, or when a landing finds only bursts
            // playing; the sound is then dropped.
            if (source == null)
                return;
            source.outputAudioMixerGroup = group;
            source.transform.position = point;
            source.clip = clip;
            source.volume = volume;
            source.pitch = pitch;
            source.Play();
        }

        /// <summary>
        /// Any AudioSource to borrow the world mixer group from: the local player's own movementAudio when a
        /// round is running, else the ship's ship3DAudio — both sit on the environment bus.
        /// </summary>
        internal static AudioMixerGroup? ResolveMixerGroup()
        {
            // Unity null also matches a cached source that was destroyed, so it is looked up
            // again.
            if (_mixerSource == null)
            {
                StartOfRound round = StartOfRound.Instance;
                if (round == null)
                    return null;
                if (round.localPlayerController != null
                    && round.localPlayerController.movementAudio != null)
                {
                    _mixerSource = round.localPlayerController.movementAudio;
                }
                else if (round.ship3DAudio != null)
                {
                    _mixerSource = round.ship3DAudio;
                }
                else
                {
                    return null;
                }
            }
            return _mixerSource.outputAudioMixerGroup;
        }

        /// <summary>
        /// The Landmine blast's mixer group for bursts, searched once and searched again when the cached
        /// group was destroyed. Without it the environment bus stands in, and the choice is logged once.
        /// </summary>
        private static AudioMixerGroup? ResolveBurstMixerGroup()
        {
            // For a destroyed group, Unity's overloaded != is false while 'is not null' still sees
            // the reference. That case clears the cache and allows one new search.
            if (_landmineGroup != null)
                return _landmineGroup;
            if (_landmineGroup is not null)
            {
                _landmineGroup = null;
                _landmineSearched = false;
            }
            StartOfRound round = StartOfRound.Instance;
            // With no round the search is not marked done, so a later call tries again.
            if (!_landmineSearched && round != null)
            {
                _landmineSearched = true;
                _landmineGroup = FindLandmineMixerGroup(round);
                if (_landmineGroup != null)
                {
                    LogBurstGroup("'" + _landmineGroup.name + "' from the Landmine prefab's mineAudio");
                    return _landmineGroup;
                }
            }
            AudioMixerGroup? fallback = ResolveMixerGroup();
            // The fallback is logged only after a search has run, so calls before any round log
            // nothing. LogBurstGroup logs at most once in all.
            if (_landmineSearched && !_burstGroupLogged)
            {
                LogBurstGroup(fallback != null
                    ? "'" + fallback.name
                        + "' from the fallback (local player movementAudio or ship3DAudio)"
                        + "; no Landmine prefab with a routed mineAudio on any level"
                    : "none (no Landmine prefab and no vanilla source reachable)"
                        + "; bursts play through PlayClipAtPoint");
            }
            return fallback;
        }

        /// <summary>
        /// Walks <c>round.levels[*].spawnableMapObjects[*].prefabToSpawn</c> for the first prefab carrying a
        /// <see cref="Landmine"/> component with a routed <c>mineAudio</c> group. Returns null when no level
        /// has one.
        /// </summary>
        private static AudioMixerGroup? FindLandmineMixerGroup(StartOfRound round)
        {
            SelectableLevel[] levels = round.levels;
            if (levels == null)
                return null;
            for (int i = 0; i < levels.Length; i++)
            {
                SelectableLevel level = levels[i];
                SpawnableMapObject[]? spawnables = level != null ? level.spawnableMapObjects : null;
                if (spawnables == null)
                    continue;
                for (int j = 0; j < spawnables.Length; j++)
                {
                    GameObject? prefab = spawnables[j]?.prefabToSpawn;
                    if (prefab == null)
                        continue;
                    // The true argument also finds a Landmine on an inactive child.
                    Landmine landmine = prefab.GetComponentInChildren<Landmine>(true);
                    if (landmine != null && landmine.mineAudio != null
                        && landmine.mineAudio.outputAudioMixerGroup != null)
                    {
                        return landmine.mineAudio.outputAudioMixerGroup;
                    }
                }
            }
            return null;
        }

        private static void LogBurstGroup(string description)
        {
            if (_burstGroupLogged)
                return;
            _burstGroupLogged = true;
            BloodFXBootstrap.Log?.LogInfo(
                "[TelviVia.BloodFX] Gib burst sound mixer group: " + description + ".");
        }

        /// <summary>
        /// A source not started this frame: a vacant or idle one first, else the oldest non-burst one, and
        /// for a burst the oldest of any.
        /// </summary>
        private static AudioSource? TakeSource(bool burst)
        {
            EnsureRoot();
            int frame = Time.frameCount;
            int idle = -1;
            int noBurst = -1;
            int anyBurst = -1;
            for (int i = 0; i < SourceCount; i++)
            {
                AudioSource? candidate = Sources[i];
                if (candidate == null)
                {
                    idle = i;
                    break; // a vacant slot beats any eviction
                }
                // A source started this frame is never taken again in the same frame.
                if (SourceStartFrame[i] == frame)
                    continue;
                if (!candidate.isPlaying)
                {
                    idle = i;
                    break; // a quiet voice finished between bursts anyway; reusing it is not an eviction
                }
                if (!SourceIsBurst[i] && (noBurst < 0 || SourceStarted[i] < SourceStarted[noBurst]))
                    noBurst = i;
                if (anyBurst < 0 || SourceStarted[i] < SourceStarted[anyBurst])
                    anyBurst = i;
            }
            // Either request evicts the oldest playing landing first. Only a burst may fall back
            // to the oldest voice of any kind, so a landing never cuts off a burst.
            int slot = idle >= 0 ? idle : noBurst >= 0 ? noBurst : burst ? anyBurst : -1;
            if (slot < 0)
                return null;
            AudioSource? source = Sources[slot];
            if (source == null)
                source = CreateSource(slot);
            SourceIsBurst[slot] = burst;
            SourceStarted[slot] = ++_plays;
            // Recording the frame keeps a burst's two layers on two different sources.
            SourceStartFrame[slot] = frame;
            return source;
        }

        private static void EnsureRoot()
        {
            if (_root != null)
                return;
            var root = new GameObject(RootName);
            // The root and its sources outlive scene loads; only a destroyed root rebuilds the
            // pool.
            UnityEngine.Object.DontDestroyOnLoad(root);
            _root = root.transform;
            // A new root means the old sources went with the old one.
            Array.Clear(Sources, 0, Sources.Length);
        }

        private static AudioSource CreateSource(int slot)
        {
            var go = new GameObject("BloodFX_GibAudio_" + slot);
            go.transform.SetParent(_root, false);
            AudioSource source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            // Fully 3D, so the linear rolloff below applies.
            source.spatialBlend = 1f;
            source.spatialize = false;
            // Linear rolloff over a short 3-to-45 m window: loud at the body, quiet by the far hallway.
            source.dopplerLevel = 0f;
            source.rolloffMode = AudioRolloffMode.Linear;
            // These two mirror BloodFXGibAudioPlan.MinDistanceMetres and MaxDistanceMetres; change
            // them together.
            source.minDistance = 3f;
            source.maxDistance = 45f;
            Sources[slot] = source;
            return source;
        }
    }

    /// <summary>
    /// The decisions behind a gib sound with no Unity side effects: whether it plays, which variants, and the
    /// layers' gains.
    /// </summary>
    internal static class BloodFXGibAudioPlan
    {
        /// <summary>The volume a missing setting reads as.</summary>
        internal const float DefaultVolume = 1f;

        /// <summary>The highest volume one layer plays at.</summary>
        internal const float MaxVolume = 1f;

        /// <summary>The pooled sources' rolloff window.</summary>
        internal const float MaxDistanceMetres = 45f;

        internal const float MinDistanceMetres = 3f;

        /// <summary>The second layer's gain against the first: -3 dB.</summary>
        internal const float SecondLayerRatio = 0.708f;

        /// <summary>The cap on both layers' summed gain.</summary>
        internal const float MaxLayeredGain = 1.41f;

        /// <summary>The second layer's random pitch range.</summary>
        internal const float SecondLayerPitchMin = 0.9f;
        internal const float SecondLayerPitchMax = 1.1f;

        /// <summary>
        /// A chunk's landing is a fraction of a whole gib's: about -6 dB under the incoming gain.
        /// </summary>
        internal const float ChunkLandRatio = 0.501f;

        /// <summary>Whether a sound plays at all: clips to pick from, an audible volume and a viewer in
        /// range.</summary>
        internal static bool ShouldPlay(int clipCount, float volume, bool inViewerRange)
        {
            // A zero volume never plays. ClampVolume and LandGain already floor negatives and NaN
            // at 0.
            return clipCount > 0 && volume > 0f && inViewerRange;
        }

        /// <summary>A roll in [0, 1) as a clip index, clamped into range; 0 for one clip or none.</summary>
        internal static int PickClip(int clipCount, float roll)
        {
            if (clipCount <= 1)
                return 0;
            // For example, 3 clips and a roll of 0.7 give index 2. The clamp catches a roll of
            // exactly 1.
            int index = (int)(roll * clipCount);
            return index < 0 ? 0 : index >= clipCount ? clipCount - 1 : index;
        }

        /// <summary>
        /// The second layer's own variant: a uniform draw over the clips the first did not take, so one frame
        /// never names the same file twice; 0 when <paramref name="clipCount"/> is at most one.
        /// </summary>
        internal static int PickSecondClip(int clipCount, int first, float roll)
        {
            if (clipCount <= 1)
                return 0;
            // Draws among clipCount - 1 indexes and steps over first. With 4 clips and first at 1,
            // draws of 0, 1 and 2 map to 0, 2 and 3.
            int rest = PickClip(clipCount - 1, roll);
            return rest < first ? rest : rest + 1;
        }

        internal static float ClampVolume(float volume)
        {
            // Also maps NaN to 0, since both comparisons with NaN are false.
            return volume > MaxVolume ? MaxVolume : (volume > 0f ? volume : 0f);
        }

        /// <summary>
        /// The primary gain and the second layer's at <see cref="SecondLayerRatio"/>, both scaled down
        /// together when their sum passes <see cref="MaxLayeredGain"/>.
        /// </summary>
        internal static void LayerGains(float volume, out float primary, out float secondary)
        {
            primary = ClampVolume(volume);
            secondary = primary * SecondLayerRatio;
            float sum = primary + secondary;
            if (sum > MaxLayeredGain)
            {
                float scale = MaxLayeredGain / sum;
                primary *= scale;
                secondary *= scale;
            }
        }

        /// <summary>
        /// A landing's gain: <paramref name="chunk"/> selects the attenuation at <see cref="ChunkLandRatio"/>;
        /// a whole gib gets the clamped <paramref name="volume"/> back unchanged.
        /// </summary>
        internal static float LandGain(float volume, bool chunk)
        {
            float clamped = ClampVolume(volume);
            // A chunk at full volume lands at 0.501.
            return chunk ? clamped * ChunkLandRatio : clamped;
        }
    }

    /// <summary>
    /// The landing sounds' flood guard: at most six landings per second, at most four of them chunks.
    /// Burst layers are not admitted through this object.
    /// </summary>
    internal sealed class BloodFXGibSoundGate
    {
        internal const int MaxPerWindow = 6;
        internal const int MaxChunksPerWindow = 4;
        internal const double WindowSeconds = 1.0;
        /// <summary>
        /// A ring of the last six admissions. With as many slots as MaxPerWindow, a full ring holds
        /// every admission that could still be inside the window.
        /// </summary>
        private readonly double[] _admitted = new double[MaxPerWindow];
        private readonly bool[] _chunk = new bool[MaxPerWindow];
        private int _next;
        private int _count;

        internal bool TryAdmit(double now, bool chunk = false)
        {
            int inWindow = 0;
            int chunksInWindow = 0;
            for (int i = 0; i < _count; i++)
            {
                double age = now - _admitted[i];
                // A timestamp later than now counts as outside the window.
                if (age < 0 || age >= WindowSeconds)
                    continue;
                inWindow++;
                if (_chunk[i])
                    chunksInWindow++;
            }
            // For example, six landings between 0.0 and 0.5 s refuse a seventh at 0.9 s. At 1.0 s
            // the first has aged out, and its slot, the oldest, is overwritten.
            if (inWindow >= MaxPerWindow)
                return false;
            // Once four chunks are in the window, a whole-gib landing is still admitted while the
            // total stays under six.
            if (chunk && chunksInWindow >= MaxChunksPerWindow)
                return false;
            _admitted[_next] = now;
            _chunk[_next] = chunk;
            _next = (_next + 1) % MaxPerWindow;
            if (_count < MaxPerWindow)
                _count++;
            return true;
        }

        internal void Clear()
        {
            // Old timestamps stay in the arrays but are never read, since the scan stops at
            // _count.
            _next = 0;
            _count = 0;
        }
    }

    /// <summary>
    /// A one-shot arming: armed once, answered by exactly one <see cref="TryFire"/>.
    /// </summary>
    internal struct BloodFXGibLaunchLatch
    {
        /// <summary>
        /// A struct, so arming or firing a copy leaves the original unchanged. Keep the latch in a
        /// field and call on it there.
        /// </summary>
        private bool _armed;

        /// <summary>
        /// Whether an arming is still waiting on its reader. Read-only: TryFire is the one consumer.
        /// </summary>
        internal bool IsArmed => _armed;

        internal void Arm()
        {
            _armed = true;
        }

        internal void Disarm()
        {
            _armed = false;
        }

        /// <summary>
        /// The consuming reader's test: whether an arming still stands, clearing it either way so one
        /// arming answers exactly one reader.
        /// </summary>
        internal bool TryFire()
        {
            // An unarmed latch answers false and stays unarmed.
            if (!_armed)
                return false;
            _armed = false;
            return true;
        }
    }
}
