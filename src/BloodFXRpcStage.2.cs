using System;
using System.Globalization;
using System.Reflection;

using HarmonyLib;

using Unity.Netcode;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// Access to the Netcode runtime's RPC execution stage.
///
/// <see cref="NetworkBehaviour"/> carries an internal field
/// <c>__rpc_exec_stage</c>; its <c>Execute</c> value marks the execution of a
/// locally received RPC.
///
/// Resolution is one-time and fault-isolated: if the runtime ever renames the
/// field or stops shipping its <c>Execute</c> member, <see cref="IsBound"/> stays
/// false and the consumers keep their time-window dedupe unchanged.
/// </summary>
internal static class BloodFXRpcStage
{
    private const string StageFieldName = "__rpc_exec_stage";
    private const string ExecuteMemberName = "Execute";

    private static AccessTools.FieldRef<NetworkBehaviour, int> _stage;
    private static int _execute;
    private static bool _resolved;

    /// <summary>
    /// True when the calling patch is executing through the runtime's
    /// RPC entry point — or when evidence is unavailable, in
    /// which case the patch's own fallback semantics apply unchanged.
    /// </summary>
    internal static bool IsExecuting(NetworkBehaviour behaviour)
    {
        // Binding happens on first use rather than in a static constructor, so a failed lookup is
        // logged instead of breaking type initialisation.
        if (!_resolved)
        {
            Resolve();
        }
        // An unbound reader or a null behaviour reports true, which keeps each caller on its
        // existing time-window dedupe.
        if (_stage == null || behaviour == null)
        {
            return true;
        }
        return _stage(behaviour) == _execute;
    }

    /// <summary>True once the runtime's stage field was bound to a reader.</summary>
    internal static bool IsBound
    {
        get
        {
            if (!_resolved)
            {
                Resolve();
            }
            return _stage != null;
        }
    }

    private static void Resolve()
    {
        // Set before the try so a throwing lookup is never retried and the warning is logged at
        // most once.
        _resolved = true;
        try
        {
            FieldInfo field = AccessTools.Field(typeof(NetworkBehaviour), StageFieldName);
            Type stageType = field != null ? field.FieldType : null;
            // The field is read as an int, so an enum with any other underlying type or without an
            // Execute member would give a meaningless comparison; such a field is refused.
            if (stageType == null
                || !stageType.IsEnum
                || Enum.GetUnderlyingType(stageType) != typeof(int)
                || !Enum.IsDefined(stageType, ExecuteMemberName))
            {
                BloodFXBootstrap.Log?.LogWarning(
                    "[TelviVia.BloodFX] NetworkBehaviour.__rpc_exec_stage ('Execute') not found; "
                    + "host-side RPC patches fall back to their time-window dedupe.");
                return;
            }
            _execute = Convert.ToInt32(Enum.Parse(stageType, ExecuteMemberName), CultureInfo.InvariantCulture);
            _stage = AccessTools.FieldRefAccess<NetworkBehaviour, int>(field);
        }
        catch (Exception exception)
        {
            // Clears a reader that might be half-assigned, so IsBound and IsExecuting both fall
            // back together.
            _stage = null;
            BloodFXBootstrap.Log?.LogWarning(
                "[TelviVia.BloodFX] Could not bind NetworkBehaviour.__rpc_exec_stage; host-side RPC "
                + "patches fall back to their time-window dedupe. " + exception.Message);
        }
    }
}
