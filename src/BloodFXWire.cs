/*
 * Declares the fixed catalogue of named Blood FX messages. Each BloodFXWireKind row pairs a
 * message name with a manifest index, a schema lead byte, a payload size bound, a fragmentation
 * flag and an allowed sender direction. TryGetKind resolves a name to its row. Allows, IsControl
 * and IsSendable then test a kind's direction, its handshake role and a candidate payload. Every
 * row uses schema byte 1, so each new format is a new name and row rather than a new schema value.
 */
using System;

namespace TelviVia.Experience.BloodFX;

/// <summary>Declared sender directions for a typed Blood FX payload.</summary>
[Flags]
internal enum BloodFXWireDirection
{
    /// <summary>
    /// The flag values are distinct bits, so Both (3) is their union and Allows can test for
    /// overlap with a bitwise AND.
    /// </summary>
    ToServer = 1,
    ToClients = 2,
    Both = ToServer | ToClients,
}

/// <summary>One row of the named-message manifest: identity, schema and resource bounds.</summary>
internal readonly struct BloodFXWireKind
{
    /// <summary>
    /// Equals the row's position in All (0 to 20, in order); IsControl identifies kinds by this
    /// value alone.
    /// </summary>
    internal readonly int Index;
    internal readonly string Name;
    internal readonly byte Schema;
    /// <summary>
    /// The bound IsSendable checks a payload's full declared length against, with the schema byte
    /// included.
    /// </summary>
    internal readonly int MaxPayloadBytes;
    /// <summary>
    /// Set only for the two snapshot kinds, which are also the only ones declared at the 6000-byte
    /// bound.
    /// </summary>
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
    /// True when any bit is shared: Footprint (Both) allows ToServer and Policy (ToClients) does
    /// not, while asking with Both succeeds for every kind.
    /// </summary>
    internal bool Allows(BloodFXWireDirection direction) => (Direction & direction) != 0;
}

/// <summary>
/// Blood FX wire manifest.
///
/// Every payload is closed, ordered, versioned and bounded. There is no
/// self-describing/object serializer and no generic command message: each kind
/// has a fixed sender direction, schema, allocation bound and fragmentation
/// decision. The byte sizes below are resource bounds for the receive buffers
/// and writers.
/// </summary>
internal static class BloodFXWire
{
    /// <summary>
    /// Lead byte every kind currently declares; IsSendable compares payload[0] against the kind's
    /// Schema.
    /// </summary>
    internal const byte SchemaV1 = 1;

    /// <summary>Bound for payloads sent without fragmentation.</summary>
    internal const int UnfragmentedMaxPayloadBytes = 1024;

    /// <summary>Bound for the fragmented snapshot payloads.</summary>
    internal const int SnapshotMaxPayloadBytes = 6000;

    /// <summary>
    /// TryGetKind matches these names ordinally and in full; the trailing version is part of the
    /// name, not the Schema byte, so each version is a separate kind.
    /// </summary>
    internal const string HelloName = "ZENRIRIX.BloodFX.Hello.v1";
    internal const string PolicyName = "ZENRIRIX.BloodFX.Policy.v1";
    internal const string GibClaimName = "ZENRIRIX.BloodFX.GibClaim.v2";
    internal const string GibOutcomeName = "ZENRIRIX.BloodFX.GibOutcome.v2";
    internal const string GibSnapshotName = "ZENRIRIX.BloodFX.GibSnapshot.v1";
    internal const string FootprintName = "ZENRIRIX.BloodFX.Footprint.v1";
    internal const string FootprintSnapshotName = "ZENRIRIX.BloodFX.FootprintSnapshot.v1";
    internal const string PolicyV2Name = "ZENRIRIX.BloodFX.Policy.v2";
    internal const string GibPartialName = "ZENRIRIX.BloodFX.GibPartial.v1";
    internal const string GibSpillName = "ZENRIRIX.BloodFX.GibSpill.v1";
    internal const string PolicyV3Name = "ZENRIRIX.BloodFX.Policy.v3";
    internal const string GibClaimV3Name = "ZENRIRIX.BloodFX.GibClaim.v3";
    internal const string GibTearName = "ZENRIRIX.BloodFX.GibTear.v1";
    internal const string PolicyV4Name = "ZENRIRIX.BloodFX.Policy.v4";
    internal const string HelloFeaturesName = "ZENRIRIX.BloodFX.HelloFeatures.v1";
    internal const string PolicyV5Name = "ZENRIRIX.BloodFX.Policy.v5";
    internal const string PolicyV6Name = "ZENRIRIX.BloodFX.Policy.v6";
    internal const string PolicyV7Name = "ZENRIRIX.BloodFX.Policy.v7";
    internal const string PolicyV8Name = "ZENRIRIX.BloodFX.Policy.v8";
    internal const string GibPartialV2Name = "ZENRIRIX.BloodFX.GibPartial.v2";
    internal const string GibCorpseName = "ZENRIRIX.BloodFX.GibCorpse.v1";

    /// <summary>
    /// Each row's first argument is its index and must equal its position in All.
    /// </summary>
    internal static readonly BloodFXWireKind Hello = new BloodFXWireKind(
        0, HelloName, SchemaV1, 64, false, BloodFXWireDirection.ToServer);
    internal static readonly BloodFXWireKind Policy = new BloodFXWireKind(
        1, PolicyName, SchemaV1, 32, false, BloodFXWireDirection.ToClients);
    internal static readonly BloodFXWireKind GibClaim = new BloodFXWireKind(
        2, GibClaimName, SchemaV1, 256, false, BloodFXWireDirection.ToServer);
    internal static readonly BloodFXWireKind GibOutcome = new BloodFXWireKind(
        3, GibOutcomeName, SchemaV1, 1024, false, BloodFXWireDirection.ToClients);
    internal static readonly BloodFXWireKind GibSnapshot = new BloodFXWireKind(
        4, GibSnapshotName, SchemaV1, SnapshotMaxPayloadBytes, true, BloodFXWireDirection.ToClients);
    internal static readonly BloodFXWireKind Footprint = new BloodFXWireKind(
        5, FootprintName, SchemaV1, 256, false, BloodFXWireDirection.Both);
    internal static readonly BloodFXWireKind FootprintSnapshot = new BloodFXWireKind(
        6, FootprintSnapshotName, SchemaV1, SnapshotMaxPayloadBytes, true, BloodFXWireDirection.ToClients);

    internal static readonly BloodFXWireKind PolicyV2 = new BloodFXWireKind(
        7, PolicyV2Name, SchemaV1, 64, false, BloodFXWireDirection.ToClients);
    internal static readonly BloodFXWireKind GibPartial = new BloodFXWireKind(
        8, GibPartialName, SchemaV1, 64, false, BloodFXWireDirection.ToClients);
    internal static readonly BloodFXWireKind GibSpill = new BloodFXWireKind(
        9, GibSpillName, SchemaV1, 96, false, BloodFXWireDirection.ToClients);

    internal static readonly BloodFXWireKind PolicyV3 = new BloodFXWireKind(
        10, PolicyV3Name, SchemaV1, 64, false, BloodFXWireDirection.ToClients);

    internal static readonly BloodFXWireKind GibClaimV3 = new BloodFXWireKind(
        11, GibClaimV3Name, SchemaV1, 256, false, BloodFXWireDirection.ToServer);
    internal static readonly BloodFXWireKind GibTear = new BloodFXWireKind(
        12, GibTearName, SchemaV1, 64, false, BloodFXWireDirection.ToClients);
    internal static readonly BloodFXWireKind PolicyV4 = new BloodFXWireKind(
        13, PolicyV4Name, SchemaV1, 64, false, BloodFXWireDirection.ToClients);

    internal static readonly BloodFXWireKind HelloFeatures = new BloodFXWireKind(
        14, HelloFeaturesName, SchemaV1, 16, false, BloodFXWireDirection.ToServer);

    /// <summary>
    /// The V5 to V8 policy bounds come from BloodFXPolicy constants; V6 reuses V5's bound and V8
    /// reuses V7's.
    /// </summary>
    internal static readonly BloodFXWireKind PolicyV5 = new BloodFXWireKind(
        15, PolicyV5Name, SchemaV1, BloodFXPolicy.MaxPayloadBytesV5, false, BloodFXWireDirection.ToClients);
    internal static readonly BloodFXWireKind PolicyV6 = new BloodFXWireKind(
        16, PolicyV6Name, SchemaV1, BloodFXPolicy.MaxPayloadBytesV5, false, BloodFXWireDirection.ToClients);
    internal static readonly BloodFXWireKind GibPartialV2 = new BloodFXWireKind(
        17, GibPartialV2Name, SchemaV1, 64, false, BloodFXWireDirection.ToClients);
    internal static readonly BloodFXWireKind PolicyV7 = new BloodFXWireKind(
        18, PolicyV7Name, SchemaV1, BloodFXPolicy.MaxPayloadBytesV7, false, BloodFXWireDirection.ToClients);
    internal static readonly BloodFXWireKind PolicyV8 = new BloodFXWireKind(
        19, PolicyV8Name, SchemaV1, BloodFXPolicy.MaxPayloadBytesV7, false, BloodFXWireDirection.ToClients);
    /// <summary>
    /// Index 20 is the last row; a new kind takes 21, must be appended to All, and must be added to
    /// IsControl if it is a handshake message.
    /// </summary>
    internal static readonly BloodFXWireKind GibCorpse = new BloodFXWireKind(
        20, GibCorpseName, SchemaV1, 64, false, BloodFXWireDirection.ToClients);

    /// <summary>The largest payload bound any manifest kind declares.</summary>
    internal static int LargestMaxPayloadBytes
    {
        get
        {
            // Starts at 0, which is also the result for an empty manifest; the value is recomputed
            // by scanning All on every read.
            int largest = 0;
            for (int i = 0; i < All.Length; i++)
            {
                largest = Math.Max(largest, All[i].MaxPayloadBytes);
            }
            return largest;
        }
    }

    /// <summary>
    /// Must stay after every kind field: static readonly fields initialise in textual order, so
    /// moving this array above them would fill it with default rows.
    /// </summary>
    internal static readonly BloodFXWireKind[] All = new[]
    {
        Hello, Policy, GibClaim, GibOutcome, GibSnapshot, Footprint, FootprintSnapshot,
        PolicyV2, GibPartial, GibSpill,
        PolicyV3, GibClaimV3, GibTear,
        PolicyV4,
        HelloFeatures,
        PolicyV5, PolicyV6, GibPartialV2, PolicyV7, PolicyV8, GibCorpse,
    };

    /// <summary>
    /// Linear ordinal scan over the 21 rows; a null or unknown name matches nothing.
    /// </summary>
    internal static bool TryGetKind(string name, out BloodFXWireKind kind)
    {
        for (int i = 0; i < All.Length; i++)
        {
            if (string.Equals(All[i].Name, name, StringComparison.Ordinal))
            {
                kind = All[i];
                return true;
            }
        }
        // On a miss the kind is default, and its Index 0 equals Hello's, so IsControl would accept
        // it; callers must check the return value before using the kind.
        kind = default;
        return false;
    }

    /// <summary>
    /// True for the lifecycle handshake kinds: the Hello messages and every
    /// Policy version.
    /// </summary>
    internal static bool IsControl(in BloodFXWireKind kind) =>
        kind.Index == Hello.Index || kind.Index == HelloFeatures.Index
        || kind.Index == Policy.Index || kind.Index == PolicyV2.Index
        || kind.Index == PolicyV3.Index || kind.Index == PolicyV4.Index
        || kind.Index == PolicyV5.Index || kind.Index == PolicyV6.Index
        || kind.Index == PolicyV7.Index || kind.Index == PolicyV8.Index;

    /// <summary>
    /// True when every manifest invariant for the kind holds for the full send:
    /// a non-null buffer whose declared length fits within both the buffer and
    /// the kind's bounds and whose versioned schema lead byte is correct.
    /// </summary>
    internal static bool IsSendable(in BloodFXWireKind kind, byte[] payload, int length)
    {
        // The null and length >= 1 tests run before payload[0] is read, so an empty array is
        // rejected instead of throwing; for Hello, a 64-byte payload starting with 1 passes and a
        // 65-byte one does not.
        return payload != null
            && length >= 1
            && length <= payload.Length
            && length <= kind.MaxPayloadBytes
            && payload[0] == kind.Schema;
    }
}
