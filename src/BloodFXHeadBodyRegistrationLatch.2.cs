namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// Remembers the last manager a handler was added to, compared by reference.
    /// </summary>
    internal sealed class BloodFXHeadBodyRegistrationLatch
    {
        private object _registeredOn;

        // Per manager, not per process, so a new manager gets its own handler.
        internal bool ShouldRegister(object manager)
        {
            return manager != null && !ReferenceEquals(manager, _registeredOn);
        }

        internal void MarkRegistered(object manager)
        {
            _registeredOn = manager;
        }

        internal bool IsRegisteredOn(object manager)
        {
            return manager != null && ReferenceEquals(manager, _registeredOn);
        }
    }
}
