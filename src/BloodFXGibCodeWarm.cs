/*
 * Compiles the gib system's methods ahead of first use, spread over frames by a tick registered
 * with BloodFXRuntimeDriver. The first tick runs fixed warm-ups. The second reflects over this
 * assembly and queues matching types in rank order. Each later tick dequeues types and compiles
 * their declared methods and constructors within a 1.5 ms budget. Progress lives in static fields,
 * so work resumes where the last tick stopped. When the queue empties, or any phase throws, the
 * tick removes itself and logs a summary or a warning.
 */
using System;
using System.Collections.Generic;

using Diag = System.Diagnostics;
using Globalization = System.Globalization;
using Reflection = System.Reflection;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// JIT-compiles the gib system ahead of time, so the first gib does not pay for code generation.
    ///
    ///   - Every gib handler's touched type and method is taken from Reflection at run time
    ///     instead of being listed by hand -- a hand list drifts.
    ///   - A frame-bounded queue spends at most 1.5 ms per tick, so the frame does not stall.
    ///   - Wire handlers and their message types warm too.
    ///   - Interfaces, enum types and open generic types stay off the list.
    /// </summary>
    internal static class BloodFXGibCodeWarm
    {
        const string LogPrefix = "[TelviVia.BloodFX.Gib] ";
        /// <summary>
        /// Per-tick budget; the first compile in a tick always runs, so one slow method can overrun
        /// it.
        /// </summary>
        const double SliceMilliseconds = 1.5;

        // Declaring bits only: inherited members are compiled by their declaring type's warm.
        const Reflection.BindingFlags DeclaredMethods =
            Reflection.BindingFlags.Public | Reflection.BindingFlags.NonPublic |
            Reflection.BindingFlags.Static | Reflection.BindingFlags.Instance | Reflection.BindingFlags.DeclaredOnly;
        /// <summary>
        /// Instance only, so static constructors are not among the compiled members.
        /// </summary>
        const Reflection.BindingFlags DeclaredConstructors =
            Reflection.BindingFlags.Public | Reflection.BindingFlags.NonPublic |
            Reflection.BindingFlags.Instance | Reflection.BindingFlags.DeclaredOnly;
        const string WirePrefix = "BloodFXWire";

        // Type names in the order they are warmed.
        static readonly string[] FirstTypes =
        {
            "BloodFXGibPatches", "BloodFXPatches", "BloodFXGibImpactPatches",
        };
        /// <summary>
        /// These match by prefix and share one rank; FirstTypes is tested first, so
        /// BloodFXGibPatches stays at rank 0 although it also starts with BloodFXGib.
        /// </summary>
        static readonly string[] PrefixTypes =
        {
            "BloodFXGib", "BloodFXDecal", "BloodFXHeadBody", "BloodFXHeadBurst",
        };
        static readonly string[] ThenTypes =
        {
            "BloodFXDirector", "BloodFXBodyWounds", "BloodFXBodyDecals", "BloodFXWoundBones",
            "BloodFXRigidFrame", "BloodFXAssets", "BloodFXTint", "BloodFXPoolRegistry", "BloodFXDeathPool", "BloodFXWaitingPool",
            "BloodFXFootprints", "BloodFXNet",
        };
        static readonly string[] LastTypes =
        {
            "BloodFXFinisherGore", "BloodFXChuteRig", "BloodFXRpcStage",
        };

        /// <summary>
        /// At a Stopwatch frequency of 10,000,000 per second, 1.5 * 10,000,000 / 1000 = 15,000
        /// ticks.
        /// </summary>
        static readonly long SliceTicks = (long)(SliceMilliseconds * Diag::Stopwatch.Frequency / 1000.0);
        static readonly Action TickAction = Tick;

        /// <summary>
        /// Set once and never reset, so Install does nothing after its first call, even after
        /// warming has finished.
        /// </summary>
        static bool _installed;
        static Phase _phase;
        static Queue<Type> _types;
        /// <summary>
        /// Methods of the type being compiled, walked by _methodIndex; because it starts empty, the
        /// first compile slice dequeues a type at once.
        /// </summary>
        static Reflection.MethodBase[] _methods = Array.Empty<Reflection.MethodBase>();
        static int _methodIndex;
        static int _compiled;
        static int _typeCount;
        /// <summary>
        /// One counter for every failure kind: guarded warm-ups, an unbound RPC stage, a partial
        /// type load, reflection errors and compile errors.
        /// </summary>
        static int _failed;
        static int _frames;
        /// <summary>
        /// Sums only the time spent inside Tick, across all frames.
        /// </summary>
        static long _ticks;

        enum Phase { Explicit, Enumerate, Compile, Done }

        internal static void Install()
        {
            if (_installed) return;
            _installed = true;
            BloodFXRuntimeDriver.AddTick(TickAction);
        }

        static void Tick()
        {
            long start = Diag::Stopwatch.GetTimestamp();
            try
            {
                // Explicit and Enumerate take a whole tick each, so compiling begins on the third
                // tick; the default arm serves Compile.
                switch (_phase)
                {
                    case Phase.Explicit:
                        WarmExplicit();
                        _phase = Phase.Enumerate;
                        break;
                    case Phase.Enumerate:
                        Enumerate();
                        _phase = Phase.Compile;
                        break;
                    default:
                        CompileSlice(start + SliceTicks);
                        break;
                }
            }
            catch (Exception e)
            {
                // Any escaped exception ends warming for good; the summary below is never logged
                // in that case.
                _phase = Phase.Done;
                BloodFXRuntimeDriver.RemoveTick(TickAction);
                BloodFXBootstrap.Log?.LogWarning(
                    LogPrefix + "Gib code warm stopped (" + e.GetType().Name + ": " + e.Message + "); the first gib may hitch.");
                return;
            }

            _frames++;
            _ticks += Diag::Stopwatch.GetTimestamp() - start;
            if (_phase != Phase.Done) return;

            BloodFXRuntimeDriver.RemoveTick(TickAction);
            // Example: 45,000 accumulated ticks at 10,000,000 per second give 45,000 * 1000 /
            // 10,000,000 = 4.5 ms.
            double ms = _ticks * 1000.0 / Diag::Stopwatch.Frequency;
            BepInEx.Logging.ManualLogSource log = BloodFXBootstrap.Log;
            if (log == null) return;
            log.LogInfo(LogPrefix
                + "gib code warm: compiled " + _compiled + " method(s) of " + _typeCount + " type(s), "
                + _failed + " failed, "
                + ms.ToString("0.0", Globalization::CultureInfo.InvariantCulture) + " ms over " + _frames + " frame(s).");
        }

        static void WarmExplicit()
        {
            Guard(WarmRpcStage);
            Guard(WarmEnumNames);
            Guard(WarmPendingTags);
            Guard(WarmTransformIndex);
            Guard(WarmKeyedCollections);
        }

        static void Guard(Action warm)
        {
            // A throw here keeps the compile pass from running at all, which leaves exactly the
            // hitch this class exists to remove, so it is counted rather than propagated.
            try { warm(); } catch (Exception) { _failed++; }
        }

        static void WarmRpcStage()
        {
            // Only reads IsBound; an unbound stage is tallied as a failure, not thrown.
            if (!BloodFXRpcStage.IsBound) _failed++;
        }

        static void WarmEnumNames()
        {
            ((CauseOfDeath)0).ToString();
            Enum.IsDefined(typeof(CauseOfDeath), 0);
            BloodFXGibKind.None.ToString();
        }

        static void WarmPendingTags()
        {
            // Exercises the indexer, ContainsKey, TryGetValue, enumeration and Remove of this
            // dictionary shape; an unexpected result returns early and skips the later calls.
            var dict = new Dictionary<int, BloodFXGibPendingSource>(4);
            dict[0] = new BloodFXGibPendingSource(string.Empty, BloodFXGibKind.None, 0, null, 1);
            if (!dict.ContainsKey(0)) return;
            if (!dict.TryGetValue(0, out BloodFXGibPendingSource after) || after.Token != 1) return;
            foreach (var entry in dict) if (entry.Key != 0) return;
            dict.Remove(0);
        }

        static void WarmTransformIndex()
        {
            UnityEngine.Transform t = BloodFXRuntimeDriver.Anchor;
            // Needs a live Transform as the key; Unity's overloaded equality makes a destroyed
            // anchor compare equal to null, so that case is skipped too.
            if (t == null) return;
            var dict = new Dictionary<UnityEngine.Transform, int>(2);
            dict[t] = 1;
            dict.TryGetValue(t, out _);
            dict.Remove(t);
        }

        static void WarmKeyedCollections()
        {
            // Each value-type key or value makes its own generic instantiation with its own code,
            // so each set and dictionary shape is exercised separately.
            var hashSet = new HashSet<int> { 1 };
            hashSet.Contains(1);
            hashSet.Remove(1);

            var hashSet64 = new HashSet<long> { 1 };
            hashSet64.Contains(1);
            hashSet64.Remove(1);

            var intFloat = new Dictionary<int, float>(2) { [1] = 1f };
            intFloat.TryGetValue(1, out _);
            intFloat.Remove(1);
            var intDouble = new Dictionary<int, double>(2) { [1] = 1.0 };
            intDouble.TryGetValue(1, out _);
            intDouble.Remove(1);
            var longObject = new Dictionary<long, UnityEngine.GameObject>(2) { [1] = null };
            longObject.TryGetValue(1, out _);
            longObject.Remove(1);
            var intObject = new Dictionary<int, UnityEngine.GameObject>(2) { [1] = null };
            intObject.TryGetValue(1, out _);
            intObject.Remove(1);
        }

        static void Enumerate()
        {
            Type[] all;
            // On a partial load the loadable types are kept and the failed entries are null, which
            // the filter skips; the partial load counts as one failure.
            try { all = typeof(BloodFXGibCodeWarm).Assembly.GetTypes(); }
            catch (Reflection::ReflectionTypeLoadException e)
            {
                all = e.Types;
                _failed++;
            }

            // One bucket per rank: 3 first names + 1 prefix group + 12 then names + 1 wire group +
            // 3 last names = 20.
            var buckets = new List<Type>[FirstTypes.Length + 1 + ThenTypes.Length + 1 + LastTypes.Length];
            for (int i = 0; i < all.Length; i++)
            {
                Type type = all[i];
                // Open generic types cannot be compiled without type arguments, so they are
                // skipped along with interfaces and enums.
                if (type == null || type.IsInterface || type.IsEnum || type.ContainsGenericParameters) continue;
                int rank = Rank(type);
                if (rank < 0) continue;
                (buckets[rank] ?? (buckets[rank] = new List<Type>())).Add(type);
            }

            _types = new Queue<Type>();
            // Buckets drain in rank order, and inside a bucket types keep the order GetTypes
            // returned.
            for (int b = 0; b < buckets.Length; b++)
            {
                if (buckets[b] == null) continue;
                for (int t = 0; t < buckets[b].Count; t++) _types.Enqueue(buckets[b][t]);
            }
        }

        static int Rank(Type type)
        {
            while (type.DeclaringType != null) type = type.DeclaringType;
            string name = type.Name;

            // FirstTypes give ranks 0–2, any prefix match 3, ThenTypes 4–15, the wire prefix 16
            // and LastTypes 17–19. BloodFXNet is the twelfth then name, so its rank is 4 + 11 =
            // 15. A name matching nothing returns -1.
            int rank = 0;
            for (int i = 0; i < FirstTypes.Length; i++)
            {
                if (name == FirstTypes[i]) return rank;
                rank++;
            }
            for (int i = 0; i < PrefixTypes.Length; i++)
                if (name.StartsWith(PrefixTypes[i], StringComparison.Ordinal)) return rank;
            rank++;
            for (int i = 0; i < ThenTypes.Length; i++)
            {
                if (name == ThenTypes[i]) return rank;
                rank++;
            }
            if (name.StartsWith(WirePrefix, StringComparison.Ordinal)) return rank;
            rank++;
            for (int i = 0; i < LastTypes.Length; i++)
            {
                if (name == LastTypes[i]) return rank;
                rank++;
            }
            return -1;
        }

        static void CompileSlice(long deadline)
        {
            bool did = false;
            // Runs until at least one method has compiled, so a run of types with no compilable
            // methods is walked in one tick regardless of the deadline; after that the deadline is
            // checked after every step.
            do
            {
                if (_methodIndex < _methods.Length)
                {
                    Compile(_methods[_methodIndex++]);
                    did = true;
                    continue;
                }
                if (_types.Count == 0)
                {
                    _methods = Array.Empty<Reflection.MethodBase>();
                    _types = null;
                    _phase = Phase.Done;
                    return;
                }

                _methods = MethodsOf(_types.Dequeue());
                _methodIndex = 0;
                _typeCount++;
            }
            while (!did || Diag::Stopwatch.GetTimestamp() < deadline);
        }

        static void Compile(Reflection::MethodBase method)
        {
            try
            {
                // The pointer is thrown away; the call is made only so the runtime produces the
                // method's native entry point.
                System.IntPtr pointer = method.MethodHandle.GetFunctionPointer();
                _ = pointer;
                _compiled++;
            }
            catch (Exception) { _failed++; }
        }

        static Reflection::MethodBase[] MethodsOf(Type type)
        {
            try
            {
                Reflection::MethodInfo[] methods = type.GetMethods(DeclaredMethods);
                Reflection::ConstructorInfo[] ctors = type.GetConstructors(DeclaredConstructors);
                var list = new List<Reflection.MethodBase>(methods.Length + ctors.Length);
                for (int i = 0; i < methods.Length; i++) if (Compilable(methods[i])) list.Add(methods[i]);
                for (int i = 0; i < ctors.Length; i++) if (Compilable(ctors[i])) list.Add(ctors[i]);
                return list.ToArray();
            }
            catch (Exception)
            {
                // A type whose members cannot be reflected counts as one failure and contributes
                // no methods.
                _failed++;
                return Array.Empty<Reflection.MethodBase>();
            }
        }

        static bool Compilable(Reflection::MethodBase method)
        {
            // Abstract methods have no body and open generic methods need type arguments before
            // they can be compiled; P/Invoke stubs are left out too.
            if (method.IsAbstract || method.ContainsGenericParameters) return false;
            if ((method.Attributes & Reflection::MethodAttributes.PinvokeImpl) != 0) return false;

            // Internal calls and runtime-implemented bodies have no IL to compile.
            return (method.MethodImplementationFlags &
                    (Reflection::MethodImplAttributes.InternalCall | Reflection::MethodImplAttributes.Runtime)) == 0;
        }
    }
}
