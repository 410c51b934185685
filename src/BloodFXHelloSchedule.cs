/*
 * Paces hello resends: at most 15 sends, two seconds apart, stopping once an answer arrives, and
 * one exhaustion report after the last send's wait has passed.
 */
namespace TelviVia.Experience.BloodFX
{
    internal sealed class BloodFXHelloSchedule
    {
        internal const float RetrySeconds = 2f;
        internal const int MaxAttempts = 15;

        private int _attempts;
        private double _nextAt;
        private bool _answered;
        private bool _exhaustionReported;

        internal int Attempts { get { return _attempts; } }
        internal bool Answered { get { return _answered; } }

        internal bool ShouldSend(double now)
        {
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

        // Reports once that all attempts went unanswered.
        internal bool TryTakeExhausted(double now)
        {
            // Example: the 15th send at t=28 sets the next time to 30, so exhaustion is reported
            // once, at 30 or later.
            if (_answered || _exhaustionReported || _attempts < MaxAttempts || now < _nextAt)
            {
                return false;
            }
            _exhaustionReported = true;
            return true;
        }

        /// <summary>
        /// Clears everything, including the exhaustion report, so a new round can send and report
        /// again.
        /// </summary>
        internal void Reset()
        {
            _attempts = 0;
            _nextAt = 0;
            _answered = false;
            _exhaustionReported = false;
        }
    }
}
