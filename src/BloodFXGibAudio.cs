using System;
using System.Text;
using UnityEngine;
using UnityEngine.Audio;

namespace TelviVia.Experience.BloodFX
{
    // The gib burst's voice: a two-clip layered burst at the burst point plus a
    // thud where a piece comes to rest. AudioSource.PlayClipAtPoint only takes a
    // position and a volume, so it cannot be routed to a mixer group; a pool of
    // non-destroying sources carries the routing instead, and PlayClipAtPoint is
    // used only when no group is reachable.
    internal static class BloodFXGibAudio
    {
        // Eight lets a stacked burst take an idle source without stealing one
        // still ringing. A shortfall steals the oldest non-burst source first,
        // and only a burst may steal the oldest source of any kind. A source
        // whose object was destroyed is recreated in place when next taken.
        private const int SourceCount = 8;
        private const string RootName = "TelviVia_BloodFXGibAudio";
        private const string LogPrefix = "[TelviVia.BloodFX] ";

        /// <summary>
        /// These parallel arrays are indexed by slot. SourceStarted holds a monotonic play counter,
        /// not a time, so ties between sources are impossible.
        /// </summary>
        private static readonly AudioSource[] Sources = new AudioSource[SourceCount];
        private static readonly bool[] SourceIsBurst = new bool[SourceCount];
        private static readonly long[] SourceStarted = new long[SourceCount];
        // The Time.frameCount a slot was last claimed in: TakeSource skips a
        // slot claimed this frame, so a burst's two layers never land on one
        // source and steal each other.
        private static readonly int[] SourceStartFrame = new int[SourceCount];
        private static Transform _root;
        private static long _plays;

        // The piece-landing thud's own rate limit. Burst layers do not pass
        // through it.
        private static readonly BloodFXGibSoundGate LandGate = new BloodFXGibSoundGate();

        // The source whose mixer output transient sounds borrow, resolved once
        // from the local player's movement source or the ship's 3D audio.
        private static AudioSource _mixerSource;

        // The mixer output of a Landmine prefab's mineAudio, searched once on
        // the levels' spawnable map objects.
        private static AudioMixerGroup _landmineGroup;
        private static bool _landmineSearched;
        private static bool _burstGroupLogged;

        private static bool _clipStatesLogged;

        /// <summary>
        /// Creates any missing sources ahead of the first burst, returning how many were created.
        /// It logs clip load states only once per process.
        /// </summary>
        internal static int Prewarm()
        {
            EnsureRoot();
            int created = 0;
            for (int i = 0; i < SourceCount; i++)
            {
                if (Sources[i] == null)
                {
                    CreateSource(i);
                    created++;
                }
            }

            if (!_clipStatesLogged)
            {
                _clipStatesLogged = true;
                StringBuilder line = new StringBuilder(LogPrefix + "Gib clip load states:");
                AppendClipStates(line, " burst", BloodFXAssets.GibBurstClips);
                AppendClipStates(line, "; land", BloodFXAssets.GibLandClips);
                BloodFXBootstrap.Log?.LogInfo(line.Append('.').ToString());
            }

            return created;
        }

        private static void AppendClipStates(StringBuilder line, string label, AudioClip[] clips)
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
                {
                    line.Append(',');
                }

                AudioClip clip = clips[i];
                line.Append(clip != null ? clip.name + ":" + clip.loadState : "<null>");
            }
        }

        internal static void PlayBurst(Vector3 point)
        {
            AudioClip[] clips = BloodFXAssets.GibBurstClips;
            float volume = BloodFXGibAudioPlan.ClampVolume(ConfigVolume());
            // The viewer-range check runs before any RNG draw, so a skipped burst consumes no
            // Random.value.
            if (!BloodFXGibAudioPlan.ShouldPlay(clips.Length, volume, BloodFXDirector.IsWithinViewerRange(point, out _)))
            {
                return;
            }

            int first = BloodFXGibAudioPlan.PickClip(clips.Length, UnityEngine.Random.value);
            int second = BloodFXGibAudioPlan.PickSecondClip(clips.Length, first, UnityEngine.Random.value);
            BloodFXGibAudioPlan.LayerGains(volume, out float primary, out float secondary);
            float secondPitch = UnityEngine.Random.Range(BloodFXGibAudioPlan.SecondLayerPitchMin,
                                                         BloodFXGibAudioPlan.SecondLayerPitchMax);
            // Bursts join the landmine's own mixer group where one is found; the
            // second layer plays another clip at a varied pitch.
            AudioMixerGroup group = ResolveBurstMixerGroup();
            // The group is resolved once, so both layers share routing; a null group sends both
            // through PlayClipAtPoint.
            Emit(clips[first], point, primary, 1f, group, burst: true);
            Emit(clips[second], point, secondary, secondPitch, group, burst: true);
        }

        internal static void PlayLand(Vector3 point, bool chunk = false)
        {
            AudioClip[] clips = BloodFXAssets.GibLandClips;
            float volume = BloodFXGibAudioPlan.LandGain(ConfigVolume(), chunk);
            if (!BloodFXGibAudioPlan.ShouldPlay(clips.Length, volume, BloodFXDirector.IsWithinViewerRange(point, out _)))
            {
                return;
            }

            // The gate runs after the range and volume checks, so inaudible thuds never consume
            // the window budget.
            if (!LandGate.TryAdmit(Time.realtimeSinceStartup, chunk))
            {
                return;
            }

            Emit(clips[BloodFXGibAudioPlan.PickClip(clips.Length, UnityEngine.Random.value)],
                 point, volume, 1f, ResolveMixerGroup(), burst: false);
        }

        private static float ConfigVolume()
        {
            // Before config is bound, the default volume applies.
            return BloodFXBootstrap.GibAudioVolume?.Value ?? BloodFXGibAudioPlan.DefaultVolume;
        }

        private static void Emit(AudioClip clip, Vector3 point, float volume, float pitch,
                                 AudioMixerGroup group, bool burst)
        {
            if (clip == null)
            {
                return;
            }

            // No mixer group is reachable: the clip plays unrouted.
            if (group == null)
            {
                // This path skips the source pool entirely, so the steal rules do not apply to it.
                AudioSource.PlayClipAtPoint(clip, point, volume);
                return;
            }

            AudioSource source = TakeSource(burst);
            if (source == null)
            {
                return;
            }

            source.outputAudioMixerGroup = group;
            source.transform.position = point;
            source.clip = clip;
            source.volume = volume;
            source.pitch = pitch;
            source.Play();
        }

        // The mixer group to route transient sounds through, or null when none is
        // reachable yet.
        internal static AudioMixerGroup ResolveMixerGroup()
        {
            // The cached source is compared with Unity's ==, so a destroyed source also triggers a
            // re-resolve.
            if (_mixerSource == null)
            {
                StartOfRound startOfRound = StartOfRound.Instance;
                if (startOfRound == null)
                {
                    return null;
                }

                // The local player's movement source first, ship3DAudio as the
                // fallback.
                if (startOfRound.localPlayerController != null
                    && startOfRound.localPlayerController.movementAudio != null)
                {
                    _mixerSource = startOfRound.localPlayerController.movementAudio;
                }
                else if (startOfRound.ship3DAudio != null)
                {
                    _mixerSource = startOfRound.ship3DAudio;
                }
                else
                {
                    return null;
                }
            }

            // This can still be null if the chosen source has no group; callers then fall back to
            // PlayClipAtPoint.
            return _mixerSource.outputAudioMixerGroup;
        }

        private static AudioMixerGroup ResolveBurstMixerGroup()
        {
            // Unity's == treats a destroyed group as null, so a live group returns here.
            if (_landmineGroup != null)
            {
                return _landmineGroup;
            }

            // A destroyed group is never returned: re-search, and fall back in
            // the meantime.
            if ((object)_landmineGroup != null)
            {
                _landmineGroup = null;
                _landmineSearched = false;
            }

            StartOfRound startOfRound = StartOfRound.Instance;
            // The search runs at most once until reset; a miss falls back to ResolveMixerGroup on
            // every later call.
            if (!_landmineSearched && startOfRound != null)
            {
                _landmineSearched = true;
                _landmineGroup = FindLandmineMixerGroup(startOfRound);
                if (_landmineGroup != null)
                {
                    LogBurstGroup($"'{_landmineGroup.name}' from the Landmine prefab's mineAudio");
                    return _landmineGroup;
                }
            }

            AudioMixerGroup fallback = ResolveMixerGroup();
            // The log is written only after a search has actually run, so a call before
            // StartOfRound exists logs nothing.
            if (_landmineSearched && !_burstGroupLogged)
            {
                LogBurstGroup(fallback != null
                    ? $"'{fallback.name}' from the fallback (local player movementAudio or ship3DAudio); no Landmine prefab with a routed mineAudio on any level"
                    : "none (no Landmine prefab and no vanilla source reachable); bursts play through PlayClipAtPoint");
            }

            return fallback;
        }

        private static AudioMixerGroup FindLandmineMixerGroup(StartOfRound round)
        {
            SelectableLevel[] levels = round.levels;
            if (levels == null)
            {
                return null;
            }

            for (int i = 0; i < levels.Length; i++)
            {
                SpawnableMapObject[] objects = levels[i] != null ? levels[i].spawnableMapObjects : null;
                if (objects == null)
                {
                    continue;
                }

                for (int o = 0; o < objects.Length; o++)
                {
                    GameObject prefab = objects[o]?.prefabToSpawn;
                    if (prefab == null)
                    {
                        continue;
                    }

                    // Passing true includes inactive children, since prefab children may be
                    // disabled.
                    Landmine mine = prefab.GetComponentInChildren<Landmine>(true);
                    if (mine != null && mine.mineAudio != null && mine.mineAudio.outputAudioMixerGroup != null)
                    {
                        return mine.mineAudio.outputAudioMixerGroup;
                    }
                }
            }

            return null;
        }

        private static void LogBurstGroup(string description)
        {
            if (_burstGroupLogged)
            {
                return;
            }

            _burstGroupLogged = true;
            BloodFXBootstrap.Log?.LogInfo(LogPrefix + "Gib burst sound mixer group: " + description + ".");
        }

        private static AudioSource TakeSource(bool burst)
        {
            EnsureRoot();
            int frame = Time.frameCount;
            int idle = -1;
            int oldestPlayingOther = -1;
            int oldestPlayingAny = -1;
            for (int i = 0; i < SourceCount; i++)
            {
                AudioSource source = Sources[i];
                // A missing source counts as idle and is recreated below.
                if (source == null)
                {
                    idle = i;
                    break;
                }

                // A slot claimed this frame is never taken again this frame.
                if (SourceStartFrame[i] == frame)
                {
                    continue;
                }

                if (!source.isPlaying)
                {
                    idle = i;
                    break;
                }

                if (!SourceIsBurst[i])
                {
                    if (oldestPlayingOther < 0 || SourceStarted[i] < SourceStarted[oldestPlayingOther])
                    {
                        oldestPlayingOther = i;
                    }
                }

                if (oldestPlayingAny < 0 || SourceStarted[i] < SourceStarted[oldestPlayingAny])
                {
                    oldestPlayingAny = i;
                }
            }

            // Preference order: an idle slot, then the oldest playing non-burst, then, for a burst
            // only, the oldest of any kind. A landing thud with every slot busy on bursts is
            // dropped.
            int slot = idle >= 0 ? idle
                : (oldestPlayingOther >= 0 ? oldestPlayingOther : (burst ? oldestPlayingAny : -1));
            if (slot < 0)
            {
                return null;
            }

            AudioSource take = Sources[slot];
            if (take == null)
            {
                take = CreateSource(slot);
            }

            SourceIsBurst[slot] = burst;
            SourceStarted[slot] = ++_plays;
            SourceStartFrame[slot] = frame;
            return take;
        }

        private static void EnsureRoot()
        {
            if (_root != null)
            {
                return;
            }

            GameObject root = new GameObject(RootName);
            // The root survives scene loads. If it is destroyed anyway, this method runs again and
            // the old source references are cleared.
            UnityEngine.Object.DontDestroyOnLoad(root);
            _root = root.transform;
            Array.Clear(Sources, 0, Sources.Length);
        }

        private static AudioSource CreateSource(int slot)
        {
            GameObject sourceObject = new GameObject("BloodFX_GibAudio_" + slot);
            sourceObject.transform.SetParent(_root, false);
            AudioSource source = sourceObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            // The sound is fully 3D but not spatializer-processed. Linear rolloff makes it silent
            // at MaxDistanceMetres, in step with the plan's range.
            source.spatialBlend = 1f;
            source.spatialize = false;
            source.dopplerLevel = 0f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = BloodFXGibAudioPlan.MinDistanceMetres;
            source.maxDistance = BloodFXGibAudioPlan.MaxDistanceMetres;
            Sources[slot] = source;
            return source;
        }
    }
}
