/*
 * Measures where gib work spends time and how long the frames around a death run, then logs one
 * line per death. Callers bracket stage work with Begin and End, which add Stopwatch ticks into
 * per-frame arrays kept only for the current and previous frame. NoteFrame stores each frame's
 * length in an eight-slot ring. OpenSampler starts a record for a death, and SampleFrames, called
 * once per frame, fills it from those stores until it is old enough to log. All state is static
 * with no locking.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    // Frame-cost sampler for the gib path. It charges wall-clock time to named stages
    // inside the gib code and records frame lengths around a death, then logs one line
    // per death once its frames are in hand.
    internal static class BloodFXGibFrameCost
    {
        internal enum Stage
        {
            Prefix,
            Claim,
            Pieces,
            Head,
            DeathBurst,
            Corpse,
            PartialApply,
            Fade,
        }

        /// <summary>
        /// Must equal the number of Stage members and StageNames entries, since the tick arrays are
        /// sized by it and End indexes them by the enum value.
        /// </summary>
        internal const int StageCount = 8;

        private const string LogPrefix = "[TelviVia.BloodFX.Gib] ";
        /// <summary>
        /// Must be a power of two because slots are picked with frame &amp; (RingSize - 1); frame
        /// 13 lands in slot 5.
        /// </summary>
        private const int RingSize = 8;
        /// <summary>
        /// At most four deaths are tracked at once; opening a fifth logs the oldest early.
        /// </summary>
        private const int MaxSamplers = 4;
        /// <summary>
        /// Stage ticks are kept for the launch frame and the one after it.
        /// </summary>
        private const int StageFrames = 2;
        /// <summary>
        /// Lengths of the three frames before the launch frame are logged as b1 to b3.
        /// </summary>
        private const int BeforeFrames = 3;

        private static readonly string[] StageNames = new[]
        {
            "prefix", "claim", "pieces", "head", "burst", "corpse", "partial", "fade",
        };

        // Per-frame stage ticks, double buffered by frame number so a reading survives
        // from the frame it is taken to the next frame without being cleared in between.
        private static long[] _current = new long[StageCount];
        private static long[] _previous = new long[StageCount];
        /// <summary>
        /// -1 marks a buffer that holds no frame.
        /// </summary>
        private static int _currentFrame = -1;
        private static int _previousFrame = -1;

        // Recent frames' lengths. A frame's length is only known on the frame after it.
        private static readonly long[] Scratch = new long[StageCount];
        /// <summary>
        /// Slots start at -1 so an untouched slot never matches a frame number in
        /// TryGetFrameLength.
        /// </summary>
        private static readonly int[] RingFrames = CreateRingFrames();
        private static readonly float[] RingMs = new float[RingSize];

        /// <summary>
        /// A pool of reusable samplers; the first _pendingSamplers entries are active, in opening
        /// order.
        /// </summary>
        private static readonly FrameSampler[] Samplers = CreateSamplers();
        private static readonly StringBuilder SampleLine = new StringBuilder(384);

        private static int _pendingSamplers;

        internal static bool HasPendingSamplers => _pendingSamplers > 0;

        internal static long Begin()
        {
            return Stopwatch.GetTimestamp();
        }

        internal static void End(Stage stage, long start)
        {
            long now = Stopwatch.GetTimestamp();
            // Ticks add up, so a stage entered several times in one frame reports the sum of its
            // intervals.
            CurrentFrame()[(int)stage] += now - start;
        }

        /// <summary>
        /// Only the current and previous frames are held; any older frame returns false and leaves
        /// into untouched.
        /// </summary>
        internal static bool TryGetFrame(int frame, long[] into)
        {
            long[] source;
            if (_currentFrame == frame)
            {
                source = _current;
            }
            else if (_previousFrame == frame)
            {
                source = _previous;
            }
            else
            {
                return false;
            }

            System.Array.Copy(source, into, StageCount);
            return true;
        }

        private static long[] CurrentFrame()
        {
            int frame = Time.frameCount;
            if (_currentFrame != frame)
            {
                // Consecutive frames swap buffers: current becomes previous and the old previous
                // array is reused for this frame, so nothing is allocated.
                if (_currentFrame == frame - 1)
                {
                    long[] keep = _previous;
                    _previous = _current;
                    _previousFrame = _currentFrame;
                    _current = keep;
                }
                else
                {
                    // A gap of more than one frame means no stored ticks belong to frame - 1, so
                    // previous is emptied.
                    System.Array.Clear(_previous, 0, StageCount);
                    _previousFrame = -1;
                }

                // Runs after either branch and clears whichever array now serves this frame.
                System.Array.Clear(_current, 0, StageCount);
                _currentFrame = frame;
            }

            return _current;
        }

        internal static void NoteFrame(int frame, float unscaledDeltaTime)
        {
            // Overwrites whatever frame used this slot eight frames earlier.
            int slot = frame & (RingSize - 1);
            RingFrames[slot] = frame;
            RingMs[slot] = unscaledDeltaTime * 1000f;
        }

        private static bool TryGetFrameLength(int frame, out float ms)
        {
            // Frame F's length arrives as the delta noted on frame F + 1; frame 10 reads slot 11 &
            // 7 = 3 and succeeds only if RingFrames[3] is still 11.
            int recorded = frame + 1;
            int slot = recorded & (RingSize - 1);
            if (RingFrames[slot] == recorded)
            {
                ms = RingMs[slot];
                return true;
            }

            // -1 is the value WriteSampler prints as '-'.
            ms = -1f;
            return false;
        }

        private static int[] CreateRingFrames()
        {
            int[] frames = new int[RingSize];
            for (int i = 0; i < RingSize; i++)
            {
                frames[i] = -1;
            }

            return frames;
        }

        private static FrameSampler[] CreateSamplers()
        {
            FrameSampler[] samplers = new FrameSampler[MaxSamplers];
            for (int i = 0; i < MaxSamplers; i++)
            {
                samplers[i] = new FrameSampler();
            }

            return samplers;
        }

        internal static void OpenSampler(uint deathId)
        {
            // A death already being sampled is not reopened, so it keeps its first LaunchFrame.
            for (int i = 0; i < _pendingSamplers; i++)
            {
                if (Samplers[i].DeathId == deathId)
                {
                    return;
                }
            }

            // When the pool is full, the oldest sampler at index 0 is logged with what it has,
            // which shifts the rest down and frees the last slot.
            if (_pendingSamplers == Samplers.Length)
            {
                WriteSampler(0);
            }

            FrameSampler opened = Samplers[_pendingSamplers];
            opened.Clear();
            opened.DeathId = deathId;
            opened.LaunchFrame = Time.frameCount;
            _pendingSamplers++;
        }

        internal static void SampleFrames(int frame)
        {
            // This frame's unscaledDeltaTime is the length of the previous frame, so offset k
            // stores the length of frame launch + k - 1.
            float frameMs = Time.unscaledDeltaTime * 1000f;
            int fixedSteps = BloodFXRuntimeDriver.LastFrameFixedSteps;
            for (int i = 0; i < _pendingSamplers;)
            {
                FrameSampler sampler = Samplers[i];
                int offset = frame - sampler.LaunchFrame;
                // With FrameCount 6, offsets 1 to 6 fill Ms[0] to Ms[5] and offset 7 writes the
                // line; offset 0, the launch frame itself, records nothing.
                if (offset > FrameSampler.FrameCount)
                {
                    WriteSampler(i);
                    // No i++ here, because WriteSampler shifts the next sampler into index i.
                    continue;
                }

                if (offset >= 1)
                {
                    int knownSlot = offset - 1;
                    sampler.Ms[knownSlot] = frameMs;
                    sampler.FixedSteps[knownSlot] = fixedSteps;
                    // Before-lengths are read once, on the first frame after launch, while the
                    // ring still holds them; missing ones stay -1.
                    if (offset == 1)
                    {
                        for (int before = 0; before < BeforeFrames; before++)
                        {
                            TryGetFrameLength(
                                sampler.LaunchFrame - 1 - before,
                                out sampler.Before[before]);
                        }
                    }
                }

                // Offsets 1 and 2 copy the finished ticks of the launch frame and the frame after
                // it into Stages rows 0 and 1.
                if (offset == 1 || offset == 2)
                {
                    // If the buffers no longer hold frame - 1, the row stays zero and that frame
                    // prints no stage list.
                    if (TryGetFrame(frame - 1, Scratch))
                    {
                        System.Array.Copy(Scratch, 0, sampler.Stages, (offset - 1) * StageCount, StageCount);
                    }
                }

                i++;
            }
        }

        private static void WriteSampler(int index)
        {
            FrameSampler sampler = Samplers[index];
            StringBuilder line = SampleLine;
            line.Length = 0;
            line.Append(LogPrefix)
                .Append("Gib death #")
                .Append(sampler.DeathId)
                .Append(" frames:");
            // Before-frames print oldest first: b3, b2, b1.
            for (int i = BeforeFrames - 1; i >= 0; i--)
            {
                line.Append(" b").Append(i + 1).Append('=');
                if (sampler.Before[i] < 0f)
                {
                    line.Append('-');
                }
                else
                {
                    AppendMs(line, sampler.Before[i]).Append("ms");
                }
            }

            line.Append(" |");
            for (int i = 0; i < FrameSampler.FrameCount; i++)
            {
                line.Append(" f").Append(i + 1).Append('=');
                // FixedSteps stays -1 from Clear until sampled, so frames not yet reached by a
                // sampler logged early print '-'.
                if (sampler.FixedSteps[i] < 0)
                {
                    line.Append('-');
                }
                else
                {
                    AppendMs(line, sampler.Ms[i]).Append("ms(fixed=").Append(sampler.FixedSteps[i]).Append(')');
                    if (i < StageFrames)
                    {
                        AppendStages(line, sampler.Stages, i * StageCount);
                    }
                }
            }

            // With no logger set nothing is printed, but the sampler is still released below.
            BloodFXBootstrap.Log?.LogInfo(line.ToString());

            // Shifting keeps the rest in opening order, and the released object moves to the end
            // for reuse.
            for (int i = index; i < _pendingSamplers - 1; i++)
            {
                Samplers[i] = Samplers[i + 1];
            }

            Samplers[_pendingSamplers - 1] = sampler;
            _pendingSamplers--;
        }

        private static void AppendStages(StringBuilder line, long[] stages, int offset)
        {
            bool any = false;
            for (int i = 0; i < StageCount; i++)
            {
                long ticks = stages[offset + i];
                // Stages with no ticks are left out; the bracket opens on the first printed stage
                // and closes only if one was printed.
                if (ticks <= 0)
                {
                    continue;
                }

                line.Append(any ? ' ' : '[').Append(StageNames[i]).Append('=');
                // Ticks to milliseconds: with a Frequency of 10,000,000, 25,000 ticks prints 2.50.
                AppendMs(line, ticks * 1000d / Stopwatch.Frequency);
                any = true;
            }

            if (any)
            {
                line.Append(']');
            }
        }

        private static StringBuilder AppendMs(StringBuilder line, double ms)
        {
            // Invariant culture keeps a dot as the decimal mark in the log whatever the machine's
            // locale.
            return line.Append(ms.ToString("0.00", CultureInfo.InvariantCulture));
        }

        private sealed class FrameSampler
        {
            /// <summary>
            /// 2 stage frames + 1 after + 3 before gives 6 frames sampled after launch. Constants
            /// resolve regardless of their declaration order.
            /// </summary>
            internal const int FrameCount = StageFrames + AfterFrames + BeforeFrames;
            private const int AfterFrames = 1;

            internal uint DeathId;
            internal int LaunchFrame;
            internal readonly float[] Ms = new float[FrameCount];
            internal readonly int[] FixedSteps = new int[FrameCount];
            internal readonly float[] Before = new float[BeforeFrames];
            internal readonly long[] Stages = new long[StageFrames * StageCount];

            /// <summary>
            /// Resets the -1 markers that WriteSampler reads as "not recorded", so a reused sampler
            /// shows no stale values.
            /// </summary>
            internal void Clear()
            {
                DeathId = 0u;
                LaunchFrame = 0;
                for (int i = 0; i < FrameCount; i++)
                {
                    Ms[i] = 0f;
                    FixedSteps[i] = -1;
                }

                for (int i = 0; i < BeforeFrames; i++)
                {
                    Before[i] = -1f;
                }

                System.Array.Clear(Stages, 0, Stages.Length);
            }
        }
    }
}
