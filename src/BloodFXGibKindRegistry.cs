using System;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// The handler table: a fixed array indexed by kind, where <c>null</c> means no handler is
    /// registered, plus a mask that answers "is this kind wired".
    /// </summary>
    internal static class BloodFXGibKindRegistry
    {
        /// <summary>
        /// Six entries, indexed by the kind's byte value. Register and TryGet check IsDefined
        /// first, so only defined kinds reach an index.
        /// </summary>
        private static readonly IBloodFXGibKindHandler[] Handlers = new IBloodFXGibKindHandler[6];
        private static byte _registeredMask;

        internal static byte RegisteredMask { get { return _registeredMask; } }

        /// <summary>
        /// A second handler for the same kind replaces the first without any error. The mask bit is
        /// already set, so setting it again changes nothing.
        /// </summary>
        internal static void Register(IBloodFXGibKindHandler handler)
        {
            if (handler == null) { throw new ArgumentNullException("handler"); }

            BloodFXGibKind kind = handler.Kind;
            if (!BloodFXGibKinds.IsDefined((byte)kind))
            {
                throw new ArgumentException("A gib kind handler needs a defined kind, not " + kind + ".", "handler");
            }

            Handlers[(byte)kind] = handler;
            // The mask fits in a byte only because Bit returns a value below 256 for each defined
            // kind.
            _registeredMask = (byte)(_registeredMask | BloodFXGibKinds.Bit(kind));
        }

        /// <summary>
        /// Drop a kind's handler. A plugin's <c>Unbind</c> runs this before its assembly is
        /// collected, for the same reason limb units unpatch: a handler left in the table after its
        /// plugin is gone would be called through unloaded code. Returns false when no handler
        /// held the kind.
        /// </summary>
        internal static bool Unregister(BloodFXGibKind kind)
        {
            if (!BloodFXGibKinds.IsDefined((byte)kind) || Handlers[(byte)kind] == null)
            {
                return false;
            }

            Handlers[(byte)kind] = null;
            // Clearing the bit only after the slot is nulled keeps the mask and the table agreeing
            // for readers on the same thread.
            _registeredMask = (byte)(_registeredMask & ~BloodFXGibKinds.Bit(kind));
            return true;
        }

        internal static bool TryGet(BloodFXGibKind kind, out IBloodFXGibKindHandler handler)
        {
            // An undefined kind never indexes the array, so an out-of-range byte gives false
            // instead of throwing.
            handler = BloodFXGibKinds.IsDefined((byte)kind) ? Handlers[(byte)kind] : null;
            return handler != null;
        }
    }
}
