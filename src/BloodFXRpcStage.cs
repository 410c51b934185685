using System;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// Answers "are we really inside a received client RPC?" without touching RPC execution, pooling or the
    /// wire. The stage field NetworkBehaviour keeps is not a public member, so the field and its enum
    /// constant are resolved by name once, and callers fall back to their time-window dedupe when that fails.
    /// </summary>
    internal static class BloodFXRpcStage
    {
        private const string StageFieldName = "__rpc_exec_stage";
        private const string ExecuteMemberName = "Execute";

        /// <summary>
        /// Null until Resolve binds it. It stays null for the process if binding fails, and every
        /// check then takes the fallback.
        /// </summary>
        private static AccessTools.FieldRef<NetworkBehaviour, int> _stage;
        private static int _execute;
        private static bool _resolved;

        /// <summary>
        /// True only when the behaviour's RPC execution stage is Execute.
        /// </summary>
        internal static bool IsExecuting(NetworkBehaviour behaviour)
        {
            if (!_resolved)
            {
                Resolve();
            }

            // Fail towards the original vanilla body. A netcode layout this stage check does not recognise
            // must not silently eat every corpse's local FX; its own dedupe then neutralises the duplicates.
            if (_stage == null || behaviour == null)
            {
                return true;
            }

            // _execute is the integer value of the Execute constant, read by name, so any other
            // stage reads as false.
            return _stage(behaviour) == _execute;
        }

        /// <summary>
        /// Lets callers tell a real stage check apart from the always-true fallback of IsExecuting.
        /// </summary>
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
            // Resolve (or decide to fall back) exactly once either way.
            _resolved = true;
            try
            {
                FieldInfo field = AccessTools.Field(typeof(NetworkBehaviour), StageFieldName);
                Type enumType = field != null ? field.FieldType : null;
                // The field is read through an int reference, so an enum with any other underlying
                // type would be misread; such a layout takes the fallback instead.
                if (enumType == null || !enumType.IsEnum
                    || Enum.GetUnderlyingType(enumType) != typeof(int)
                    || !Enum.IsDefined(enumType, ExecuteMemberName))
                {
                    BloodFXBootstrap.Log?.LogWarning("[TelviVia.BloodFX] NetworkBehaviour." + StageFieldName
                        + " ('" + ExecuteMemberName + "') not found; host-side RPC patches fall back to their"
                        + " time-window dedupe.");
                    return;
                }

                // The constant's numeric value is parsed by name rather than assumed.
                _execute = Convert.ToInt32(Enum.Parse(enumType, ExecuteMemberName), CultureInfo.InvariantCulture);
                _stage = AccessTools.FieldRefAccess<NetworkBehaviour, int>(field);
            }
            catch (Exception exception)
            {
                _stage = null;
                BloodFXBootstrap.Log?.LogWarning("[TelviVia.BloodFX"
                    + "] Could not bind NetworkBehaviour." + StageFieldName
                    + "; host-side RPC patches fall back to their time-window dedupe. " + exception.Message);
            }
        }
    }
}
