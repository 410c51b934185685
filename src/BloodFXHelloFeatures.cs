/*
 * Defines the feature-announcement message and the retry timing for sending a hello. ForLocal
 * builds the local feature set from capabilities and two opt-in flags. Write puts that set on the
 * wire as one byte. BloodFXHelloSchedule paces up to 15 hello sends 2 seconds apart, stops once an
 * answer arrives, and reports exhaustion only once.
 */
namespace TelviVia.Experience.BloodFX
{
    internal readonly struct BloodFXHelloFeatures
    {
        internal const int PayloadBytes = 2;

        internal readonly BloodFXFeatures Features;

        internal BloodFXHelloFeatures(BloodFXFeatures features)
        {
            Features = features;
        }

        internal void Write(BloodFXWireWriter writer)
        {
            writer.Begin(BloodFXWire.HelloFeatures.Schema);
            // Written as a single byte after the schema begins.
            writer.WriteByte((byte)Features);
        }

        /// <summary>
        /// The four gib features are always present. Impact tears and corpse detonation are opt-in,
        /// and HeadBodyNoPickup follows the HeadBody capability.
        /// </summary>
        internal static BloodFXFeatures ForLocal(BloodFXCapabilities capabilities, bool readsImpactTears,
            bool readsCorpseDetonate = false)
        {
            var features = BloodFXFeatures.GibSourceAllowances | BloodFXFeatures.GibHeadCrush
                | BloodFXFeatures.GibEarthLeviathan | BloodFXFeatures.GibThrowImpact;
            if (readsImpactTears) features |= BloodFXFeatures.GibImpactTear;
            if (readsCorpseDetonate) features |= BloodFXFeatures.GibCorpseDetonate;
            if ((capabilities & BloodFXCapabilities.HeadBody) != 0) features |= BloodFXFeatures.HeadBodyNoPickup;
            return features;
        }

        internal static bool TryRead(ref BloodFXWireReader reader, out BloodFXHelloFeatures announcement)
        {
            announcement = default;
            // A missing byte or any trailing data fails the read and leaves announcement at its
            // default.
            if (!reader.TryReadByte(out var features) || !reader.IsAtEnd) return false;
            announcement = new BloodFXHelloFeatures((BloodFXFeatures)features);
            return true;
        }
    }

    /// <summary>
    /// Callers pair ShouldSend with OnSent. Sends happen at t = 0, 2, …, 28. After the fifteenth
    /// send _nextAt is 30, and TryTakeExhausted then returns true once, at now ≥ 30.
    /// </summary>
    internal sealed class BloodFXHelloSchedule
    {
        internal const float RetrySeconds = 2f;
        internal const int MaxAttempts = 15;

        private int _attempts;
        private double _nextAt;
        private bool _answered;
        private bool _exhaustionReported;

        internal int Attempts => _attempts;
        internal bool Answered => _answered;

        internal bool ShouldSend(double now)
        {
            // _nextAt starts at 0, so the first check sends immediately for any non-negative time.
            return !_answered && _attempts < MaxAttempts && now >= _nextAt;
        }

        internal void OnSent(double now)
        {
            _attempts++;
            _nextAt = now + RetrySeconds;
        }

        internal void OnAnswered()
        {
            _answered = true;
        }

        /// <summary>
        /// Returns true only once per schedule and only when no answer has come. Reset re-arms it.
        /// </summary>
        internal bool TryTakeExhausted(double now)
        {
            if (_answered || _exhaustionReported) return false;
            if (_attempts < MaxAttempts || now < _nextAt) return false;
            _exhaustionReported = true;
            return true;
        }

        internal void Reset()
        {
            _attempts = 0;
            _nextAt = 0d;
            _answered = false;
            _exhaustionReported = false;
        }
    }
}
