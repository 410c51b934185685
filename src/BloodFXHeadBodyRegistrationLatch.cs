namespace TelviVia.Experience.BloodFX;

/// <summary>
/// At-most-once latch for NGO prefab-handler registration, keyed on the manager object.
/// </summary>
/// <remarks>
/// A new <c>NetworkManager</c> instance comes with an empty handler table, so the latch
/// acts again for it.
/// </remarks>
internal sealed class BloodFXHeadBodyRegistrationLatch
{
    /// <summary>
    /// Only the last manager is remembered, so alternating between two managers registers on each
    /// switch.
    /// </summary>
    private object _registeredOn;

    /// <summary>True when the latch should act for this manager; never for null.</summary>
    internal bool ShouldRegister(object manager)
    {
        // A plain reference comparison; Unity's destroyed-object equality plays no part here.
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
