using System;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// One RPC kind with its wire contract attached: its index and name, the payload schema and size
    /// limit, whether it is fragmented, and the directions it may be sent in.
    /// </summary>
    internal readonly struct BloodFXWireKind
    {
        internal readonly int Index;
        internal readonly string Name;
        internal readonly byte Schema;
        internal readonly int MaxPayloadBytes;
        internal readonly bool Fragmented;
        internal readonly BloodFXWireDirection Direction;

        internal BloodFXWireKind(
            int index,
            string name,
            byte schema,
            int maxPayloadBytes,
            bool fragmented,
            BloodFXWireDirection direction)
        {
            Index = index;
            Name = name;
            Schema = schema;
            MaxPayloadBytes = maxPayloadBytes;
            Fragmented = fragmented;
            Direction = direction;
        }

        /// <summary>
        /// True when any bit of direction is also set in Direction, so a combined argument passes
        /// if either part is allowed.
        /// </summary>
        internal bool Allows(BloodFXWireDirection direction)
        {
            return (Direction & direction) != 0;
        }
    }
}
