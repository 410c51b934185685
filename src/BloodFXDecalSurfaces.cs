/*
 * Controls which HDRP materials show blood decals. Item prefab materials have decals turned off,
 * by clearing the _SupportDecals float, enabling the _DISABLE_DECALS keyword and moving their
 * render queue out of the decal bands. Room surfaces hit by a ray are switched in place to receive
 * decals. Player and corpse renderers get per-renderer copies of their HDRP/Lit materials, so the
 * shared assets are left as they are. All state is static: sets of material, player and renderer
 * ids; a list of owned copies that are destroyed once their renderer drops them; and a
 * collider-to-nearby-renderer cache kept in flat lists. A one-time probe of the active HDRP asset
 * decides whether body renderers also get rendering-layer bit 7. Item prefabs must be swept before
 * room repairs so that shielded materials are recognised and skipped.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace TelviVia.Experience.BloodFX
{
    public static class BloodFXDecalSurfaces
    {
        /// <summary>
        /// Property id for the HDRP float that gates decal reception, resolved once so per-material
        /// checks skip the string lookup.
        /// </summary>
        private static readonly int SupportDecalsId = Shader.PropertyToID("_SupportDecals");

        // Body decals use rendering-layer bit 7 (DecalLayer7).
        private const uint BodyDecalLayerBit = 1u << 7;
        /// <summary>
        /// The same 0x80 value, typed as HDRP's DecalLayerEnum.
        /// </summary>
        internal const DecalLayerEnum BodyDecalLayer = (DecalLayerEnum)BodyDecalLayerBit;

        /// <summary>
        /// HDRP render-queue bands: opaque without decals from 2000, opaque with decals from 2225,
        /// alpha-tested without decals from 2450, alpha-tested with decals from 2475. Queues above
        /// 2500 are treated as transparent throughout this class.
        /// </summary>
        private const int QueueOpaque = 2000;
        private const int QueueOpaqueDecal = 2225;
        private const int QueueOpaqueAlphaTest = 2450;
        private const int QueueOpaqueAlphaTestDecal = 2475;
        private const int QueueOpaqueMax = 2500;
        /// <summary>
        /// Keyword gate that works apart from the float: a material counts as blocked if either
        /// gate is off.
        /// </summary>
        private const string DisableDecalsKeyword = "_DISABLE_DECALS";
        // Built-in HDRP lit shaders expose both gates; third-party shaders may omit the float.
        private const string HdrpLitShaderName = "HDRP/Lit";

        /// <summary>
        /// Makes Probe run at most once per session; the probe result is never refreshed.
        /// </summary>
        private static bool _probed;
        /// <summary>
        /// Stays false when the active pipeline asset is not HDRP.
        /// </summary>
        private static bool _decalLayersSupported;
        /// <summary>
        /// Set only after the item list has been found, so sweeps attempted earlier are retried.
        /// </summary>
        private static bool _itemPrefabsSwept;
        /// <summary>
        /// Counts only materials where shielding actually changed something; reported in the sweep
        /// log.
        /// </summary>
        private static int _shieldedMaterialCount;
        /// <summary>
        /// Counts room materials whose reception was actually changed; reported in trace output.
        /// </summary>
        private static int _receptiveMaterialCount;

        /// <summary>
        /// Probes lazily, so callers never need to call Probe first.
        /// </summary>
        internal static bool DecalLayersSupported
        {
            get
            {
                Probe();
                return _decalLayersSupported;
            }
        }

        // ---- decal-layer receiver isolation ---------------------------------------------------

        /// <summary>Instance ids of item materials that were turned off for decals.</summary>
        private static readonly HashSet<int> ShieldedMaterials = new HashSet<int>();

        /// <summary>
        /// Needs both the config toggle and asset support; a missing config entry counts as off.
        /// </summary>
        internal static bool BodyDecalLayerIsolationActive => BloodFXBootstrap.IsolateBodyDecalsOnDecalLayer?.Value == true && DecalLayersSupported;

        /// <summary>
        /// Label used in logs to show which anti-bleed path is running.
        /// </summary>
        internal static string ActivePathName => BodyDecalLayerIsolationActive ? "decalLayers+materials" : "materials";

        // ---- HDRP asset probe -----------------------------------------------------------------

        internal static void Probe()
        {
            // The flag is set before any work, so a failed asset cast is not retried either.
            if (_probed) return;
            _probed = true;

            // The cast yields null when no pipeline asset is set or it is a different pipeline
            // type.
            var asset = GraphicsSettings.currentRenderPipeline as HDRenderPipelineAsset;
            if (asset == null)
            {
                BloodFXBootstrap.Log?.LogWarning("[TelviVia.BloodFX] HDRP asset probe: GraphicsSettings.currentRenderPipeline is not an HDRenderPipelineAsset; assuming decal layers unsupported (material path only).");
                return;
            }

            var settings = asset.currentPlatformRenderPipelineSettings;
            // Decal layers only matter when decals themselves are enabled, so both settings must
            // be true.
            _decalLayersSupported = settings.supportDecals && settings.supportDecalLayers;
            BloodFXBootstrap.Log?.LogInfo(
                "[TelviVia.BloodFX] HDRP asset probe: "
                + $"asset='{asset.name}', supportDecals={settings.supportDecals}, "
                + $"supportDecalLayers={settings.supportDecalLayers}, "
                + $"defaultRenderingLayerMask={GraphicsSettings.defaultRenderingLayerMask}, "
                + $"anti-bleed path='{(_decalLayersSupported ? "decalLayers+materials" : "materials")}'.");
        }

        /// <summary>Turns map decals OFF on one material for the rest of its life.</summary>
        private static bool ShieldMaterial(Material material)
        {
            // Returns false for null, for an already-recorded material, or when nothing needed
            // changing.
            if (material == null) return false;
            // The id is recorded before any check, so a material whose gates were already off
            // still counts as shielded and is later skipped by the room repair.
            if (!ShieldedMaterials.Add(material.GetInstanceID())) return false; // already shielded

            bool changed = false;

            // Only shaders that expose the float are touched, and only when it is currently
            // positive.
            if (material.HasProperty(SupportDecalsId) && material.GetFloat(SupportDecalsId) > 0f)
            {
                material.SetFloat(SupportDecalsId, 0f);
                changed = true;
            }
            if (!material.IsKeywordEnabled(DisableDecalsKeyword))
            {
                material.EnableKeyword(DisableDecalsKeyword);
                changed = true;
            }

            int queue = material.renderQueue;
            // Each decal band maps down to its no-decal band with the same offset. For example,
            // 2480 becomes 2455, 2500 would become 2475 but is clamped to 2474, and 2230 becomes
            // 2005.
            if (queue >= QueueOpaqueAlphaTestDecal && queue <= QueueOpaqueMax)
            {
                // 2475..2500 -> 2450..2474, keeping the offset.
                material.renderQueue = Mathf.Clamp(QueueOpaqueAlphaTest + (queue - QueueOpaqueAlphaTestDecal), QueueOpaqueAlphaTest, QueueOpaqueAlphaTestDecal - 1);
                changed = true;
            }
            else if (queue >= QueueOpaqueDecal && queue < QueueOpaqueAlphaTest)
            {
                // 2225..2450 (+offset) -> plain Geometry band (+offset).
                material.renderQueue = QueueOpaque + (queue - QueueOpaqueDecal);
                changed = true;
            }

            if (changed)
            {
                // Incremented only when this call changed at least one gate or the queue.
                _shieldedMaterialCount++;
            }

            return changed;
        }

        /// <summary>Shields every renderer material in a hierarchy.</summary>
        internal static int ShieldHierarchy(GameObject root)
        {
            // Null root yields 0; the return value counts only materials this call changed.
            if (root == null) return 0;
            int shielded = 0;
            // Passing true includes inactive children, so renderers that are disabled at prefab
            // time are shielded as well.
            var renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                var renderer = renderers[r];
                if (renderer == null) continue;
                // Shared materials are edited, so the change reaches every renderer that uses the
                // same material asset.
                var materials = renderer.sharedMaterials;
                if (materials == null) continue;
                for (int m = 0; m < materials.Length; m++)
                {
                    if (ShieldMaterial(materials[m])) shielded++;
                }
            }

            return shielded;
        }

        /// <summary>Once: shields every registered item spawn prefab.</summary>
        internal static void SweepItemPrefabs()
        {
            // Runs once; later calls return immediately after a successful sweep.
            if (_itemPrefabsSwept) return;

            var start = StartOfRound.Instance;
            var list = start != null ? start.allItemsList : null;
            var items = list != null ? list.itemsList : null;
            // Returns before setting the flag, so the sweep is attempted again on the next call.
            if (items == null) return; // allItemsList not populated yet; retry on the next call.

            // Flagged before the loop: null items or prefabs skipped below are never revisited.
            _itemPrefabsSwept = true;
            int prefabs = 0;
            int materials = 0;
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (item == null || item.spawnPrefab == null) continue;
                // Counts every non-null prefab, whether or not any of its materials changed.
                prefabs++;
                materials += ShieldHierarchy(item.spawnPrefab);
            }

            BloodFXBootstrap.Log?.LogInfo(
                $"[TelviVia.BloodFX] Item decal shield: swept {prefabs} item prefabs, "
                + $"{materials} materials marked no-decals (total shielded={_shieldedMaterialCount}).");
        }

        /// <summary>
        /// Finds the renderers behind a hit collider and runs the room repair on every one of their
        /// materials. It returns the material of the hit submesh when that can be identified,
        /// otherwise the best-ranked material. The optional builder collects a verbose trace of
        /// each material.
        /// </summary>
        internal static SurfaceRepair EnsureSurfaceReceivesDecals(Collider collider, Vector3 point, int triangleIndex, StringBuilder verbose)
        {
            // A null collider reports NoRenderer with no source.
            if (collider == null) return new SurfaceRepair(SurfaceSource.None, SurfaceState.NoRenderer, null, null, false);
            // ResolvedRenderers is a shared static scratch list; it is cleared at the end of this
            // call, so calls must not overlap.
            SurfaceSource source = ResolveSurfaceRenderers(collider, point, ResolvedRenderers);
            if (ResolvedRenderers.Count == 0)
            {
                verbose?.Append(" surfaceMat=<no renderer: ").Append(Describe(source)).Append('>');
                return new SurfaceRepair(source, SurfaceState.NoRenderer, null, null, false);
            }

            verbose?.Append(" renderer=").Append(Describe(source));
            // A missing config entry counts as allowed, because only an explicit false turns
            // repair off.
            bool allowFix = BloodFXBootstrap.EnableDecalsOnRoomMaterials?.Value != false;
            // The returned renderer is always the first resolved one, while the chosen material
            // may come from any resolved renderer.
            Renderer best = ResolvedRenderers[0];
            SurfaceState bestState = SurfaceState.NoMaterials;
            Material bestMaterial = null;
            Material hitMaterial = null;
            SurfaceState hitState = SurfaceState.NoMaterials;
            for (int r = 0; r < ResolvedRenderers.Count; r++)
            {
                ResolvedRenderers[r].GetSharedMaterials(RoomMaterialScratch);
                // Submesh lookup is only tried for the first renderer, and only when it sits on
                // the collider itself. A single-slot renderer maps straight to slot 0, and every
                // other case gives -1, which matches no slot.
                int hitIndex = r == 0 && source == SurfaceSource.Self ? (RoomMaterialScratch.Count == 1 ? 0 : HitSubMesh(collider, best, triangleIndex)) : -1;
                for (int m = 0; m < RoomMaterialScratch.Count; m++)
                {
                    var material = RoomMaterialScratch[m];
                    if (material == null) continue;
                    if (verbose != null)
                    {
                        AppendMaterialAudit(verbose, " surfaceMat", material);
                    }

                    // Repair runs on every non-null slot of every resolved renderer, not only on
                    // the slot that was hit.
                    SurfaceState state = RepairRoomMaterial(material, allowFix, verbose);
                    if (m == hitIndex)
                    {
                        hitMaterial = material;
                        hitState = state;
                    }

                    // The strict comparison keeps the earlier material on ties; the first non-null
                    // material is always taken as a starting point.
                    if (bestMaterial == null || Rank(state) > Rank(bestState))
                    {
                        bestState = state;
                        bestMaterial = material;
                    }
                }

                // Cleared so the next renderer's slots do not mix with this one's.
                RoomMaterialScratch.Clear();
            }
            ResolvedRenderers.Clear();
            // Every slot of every resolved renderer was null.
            if (bestMaterial == null)
            {
                verbose?.Append(" surfaceMat=<none>");
                return new SurfaceRepair(source, bestState, best, null, false);
            }

            // The hit slot wins even when it ranks lower; HitMaterial tells callers which case
            // applied.
            return hitMaterial == null
                ? new SurfaceRepair(source, bestState, best, bestMaterial, false)
                : new SurfaceRepair(source, hitState, best, hitMaterial, true);
        }

        /// <summary>
        /// Spans index into the two flat lists, so all three collections must be cleared together
        /// or cached spans would point past the list ends.
        /// </summary>
        internal static void ResetSurfaceCache()
        {
            SurfaceCandidates.Clear();
            CandidateRenderers.Clear();
            CandidateBounds.Clear();
        }

        /// <summary>
        /// Log labels; None and any unlisted value print "none".
        /// </summary>
        internal static string Describe(SurfaceSource source)
        {
            switch (source)
            {
                case SurfaceSource.Self: return "self";
                case SurfaceSource.Parent: return "parent";
                case SurfaceSource.Child: return "child";
                case SurfaceSource.Bounds: return "bounds";
                case SurfaceSource.Disabled: return "disabled";
                case SurfaceSource.Terrain: return "terrain";
                default: return "none";
            }
        }

        /// <summary>
        /// Log labels; NoRenderer falls through to the default.
        /// </summary>
        internal static string Describe(SurfaceState state)
        {
            switch (state)
            {
                case SurfaceState.Receives: return "receives";
                case SurfaceState.Repaired: return "repaired";
                case SurfaceState.NoMaterials: return "no-materials";
                case SurfaceState.Transparent: return "transparent";
                case SurfaceState.Blocked: return "blocked";
                case SurfaceState.RepairOff: return "repair-off";
                case SurfaceState.ItemShielded: return "item-shielded";
                default: return "no-renderer";
            }
        }

        /// <summary>
        /// Tries terrain first, then the collider's own renderer, then the nearest renderer above
        /// it, then the cached nearby renderers. Every renderer step requires the point to lie
        /// within the renderer's bounds plus the margin.
        /// </summary>
        private static SurfaceSource ResolveSurfaceRenderers(Collider collider, Vector3 point, List<Renderer> resolved)
        {
            resolved.Clear();
            // Terrain returns an empty list, so the caller reports NoRenderer with source Terrain.
            if (collider is TerrainCollider) return SurfaceSource.Terrain;

            var own = collider.GetComponent<Renderer>();
            if (own != null && own.enabled && Covers(own.bounds, point))
            {
                resolved.Add(own);
                return SurfaceSource.Self;
            }

            var parentTransform = collider.transform.parent;
            // Starting the search at the parent skips the collider's own object, which was already
            // checked above.
            var parent = parentTransform != null ? parentTransform.GetComponentInParent<Renderer>() : null;
            if (parent != null && parent.enabled && Covers(parent.bounds, point))
            {
                resolved.Add(parent);
                return SurfaceSource.Parent;
            }

            SearchNearbyRenderers(collider, own, point, resolved);
            if (resolved.Count > 0)
            {
                // Labelled Child only when the first match lies under the collider's own
                // transform.
                return resolved[0].transform.IsChildOf(collider.transform) ? SurfaceSource.Child : SurfaceSource.Bounds;
            }

            // Disabled is reported only when the collider has its own disabled renderer and
            // nothing nearby matched; an enabled renderer that misses the point gives None.
            return own != null && !own.enabled ? SurfaceSource.Disabled : SurfaceSource.None;
        }

        private static void SearchNearbyRenderers(Collider collider, Renderer own, Vector3 point, List<Renderer> resolved)
        {
            // The stored collider reference is compared too, so a cached entry only serves the
            // collider that built it.
            int key = collider.GetInstanceID();
            if (!SurfaceCandidates.TryGetValue(key, out var span) || span.Collider != collider)
            {
                // Candidates are gathered once per collider, and their bounds are stored at that
                // moment. A renderer that moves later keeps its old cached bounds until the cache
                // is reset.
                span = CacheCandidates(collider, own);
                SurfaceCandidates[key] = span;
            }

            int end = span.Start + span.Count;
            // Stops after MaxResolvedRenderers (4) matches.
            for (int c = span.Start; c < end && resolved.Count < MaxResolvedRenderers; c++)
            {
                // Coverage uses the cached bounds, but the enabled state is read live.
                if (!Covers(CandidateBounds[c], point)) continue;
                var renderer = CandidateRenderers[c];
                if (renderer != null && renderer.enabled) resolved.Add(renderer);
            }

        }

        /// <summary>
        /// Collects enabled mesh renderers whose bounds meet the collider's, widening the search
        /// through at most two ancestors until some are found.
        /// </summary>
        private static CandidateSpan CacheCandidates(Collider collider, Renderer own)
        {
            // Reset happens when 256 colliders are cached or when a worst-case 128 more entries
            // would exceed 8192. For example, 8100 entries plus 128 gives 8228, which triggers a
            // full reset.
            if (SurfaceCandidates.Count >= MaxCachedColliders || CandidateRenderers.Count + MaxSurfaceCandidates > MaxCachedCandidates)
            {
                // Clear before appending, so the range returned below stays valid.
                ResetSurfaceCache();
            }

            // The new span starts at the current end of the flat lists.
            int start = CandidateRenderers.Count;
            var bounds = collider.bounds;
            // Bounds.Expand grows the total size, so doubling the margin widens each side by 0.1.
            bounds.Expand(SurfaceBoundsMargin * 2f);
            var probe = collider.transform;
            // Level 0 searches under the collider itself, and up to two further levels search
            // under its parent and grandparent.
            for (int level = 0; level <= SurfaceSearchDepth; level++)
            {
                // Only active MeshRenderers are gathered, so skinned renderers never become
                // candidates.
                probe.GetComponentsInChildren(false, SearchScratch);
                // Each span holds at most MaxSurfaceCandidates (128) renderers.
                for (int r = 0; r < SearchScratch.Count && CandidateRenderers.Count - start < MaxSurfaceCandidates; r++)
                {
                    var renderer = SearchScratch[r];
                    if (renderer == null || renderer == own || !renderer.enabled) continue;
                    var rendererBounds = renderer.bounds;
                    if (!bounds.Intersects(rendererBounds)) continue;
                    CandidateRenderers.Add(renderer);
                    CandidateBounds.Add(rendererBounds);
                }
                SearchScratch.Clear();
                // Stops at the first level that produced any candidate.
                if (CandidateRenderers.Count > start) break;
                var parent = probe.parent;
                // Climbs no further when the parent is a scene root or has more than 64 children.
                if (parent == null || parent.parent == null || parent.childCount > SurfaceSearchMaxChildren) break;
                probe = parent;
            }

            // An empty span is cached too, so colliders with no match are not searched again.
            return new CandidateSpan(collider, start, CandidateRenderers.Count - start);
        }

        /// <summary>
        /// Inclusive box test with 0.1 of slack per axis. For example, with bounds max.x at 5, a
        /// point at 5.08 is covered and a point at 5.2 is not.
        /// </summary>
        private static bool Covers(Bounds bounds, Vector3 point)
        {
            var min = bounds.min;
            var max = bounds.max;
            return point.x >= min.x - SurfaceBoundsMargin
                && point.x <= max.x + SurfaceBoundsMargin
                && point.y >= min.y - SurfaceBoundsMargin
                && point.y <= max.y + SurfaceBoundsMargin
                && point.z >= min.z - SurfaceBoundsMargin
                && point.z <= max.z + SurfaceBoundsMargin;
        }

        /// <summary>RaycastHit.triangleIndex is non-negative only for a triangle-mesh collider hit.</summary>
        private static int HitSubMesh(Collider collider, Renderer renderer, int triangleIndex)
        {
            // RaycastHit reports a negative triangle index for non-mesh colliders. The collider
            // mesh must also be the renderer's mesh, so that triangle indices refer to the
            // rendered submeshes.
            if (triangleIndex < 0 || !(collider is MeshCollider meshCollider)) return -1;
            var mesh = meshCollider.sharedMesh;
            var filter = renderer.GetComponent<MeshFilter>();
            if (mesh == null || filter == null || filter.sharedMesh != mesh) return -1;

            try
            {
                // A triangle's first index sits at triangleIndex*3 in the index buffer, computed
                // as long to avoid overflow. For example, triangle 100 maps to index 300, which
                // falls in a submesh starting at 240 with 120 indices; that submesh number is then
                // used as the material slot.
                long firstVertex = triangleIndex * 3L;
                for (int sub = 0; sub < mesh.subMeshCount; sub++)
                {
                    // The index arithmetic assumes triangles, so any other topology gives up with
                    // -1.
                    if (mesh.GetTopology(sub) != MeshTopology.Triangles) return -1;
                    long start = mesh.GetIndexStart(sub);
                    if (firstVertex >= start && firstVertex < start + mesh.GetIndexCount(sub)) return sub;
                }
            }
            catch (UnityException)
            {
                // Mesh index data unavailable.
            }

            return -1;
        }

        /// <summary>
        /// Classifies the material before and after repair so that already-receiving materials can
        /// be told apart from newly repaired ones.
        /// </summary>
        private static SurfaceState RepairRoomMaterial(Material material, bool allowFix, StringBuilder verbose)
        {
            // Item materials recorded by the shield sweep are never changed here.
            if (ShieldedMaterials.Contains(material.GetInstanceID()))
            {
                verbose?.Append(" [skipped: item-shielded]");
                return SurfaceState.ItemShielded;
            }

            // Shaped means already in the opaque decal band before this call.
            bool releaseShaped = ClassifyDecalReception(material, out _) == DecalReception.OpaqueDecalBand;
            if (allowFix && !releaseShaped)
            {
                // Repair is attempted only when the toggle allows it and the material does not yet
                // receive decals.
                MakeMaterialReceiveDecals(material, verbose);
            }

            DecalReception reception = ClassifyDecalReception(material, out _);
            if (reception == DecalReception.OpaqueDecalBand)
            {
                return releaseShaped ? SurfaceState.Receives : SurfaceState.Repaired;
            }
            if (reception == DecalReception.Transparent)
            {
                return SurfaceState.Transparent;
            }

            // Blocked means repair was allowed but the material still fails, for example with a
            // queue below 2000. RepairOff means repair was turned off.
            return allowFix ? SurfaceState.Blocked : SurfaceState.RepairOff;
        }

        /// <summary>
        /// Repaired outranks Receives, so a material this pass just switched wins the choice;
        /// NoRenderer and NoMaterials rank 0.
        /// </summary>
        private static int Rank(SurfaceState state)
        {
            switch (state)
            {
                case SurfaceState.Repaired: return 6;
                case SurfaceState.Receives: return 5;
                case SurfaceState.Transparent: return 4;
                case SurfaceState.RepairOff: return 3;
                case SurfaceState.Blocked: return 2;
                case SurfaceState.ItemShielded: return 1;
                default: return 0;
            }
        }

        /// <summary>
        /// Switches an unshielded room material in place to receive decals, once per material.
        /// </summary>
        private static void MakeMaterialReceiveDecals(Material material, StringBuilder verbose)
        {
            if (ShieldedMaterials.Contains(material.GetInstanceID()))
            {
                verbose?.Append(" [skipped: item-shielded]");
                return;
            }

            // The id is recorded before applying, so a material whose apply changed nothing is not
            // retried and not counted.
            if (!ReceptiveMaterials.Add(material.GetInstanceID())) return; // already handled

            if (!ApplyDecalReception(material)) return;

            _receptiveMaterialCount++;
            verbose?.Append(" [FIXED -> receives decals, queue=").Append(material.renderQueue).Append(']');
            BloodFXBootstrap.Trace(
                $"room material '{material.name}' (shader '{(material.shader != null ? material.shader.name : "<null>")}') "
                + $"switched to decal-receiving; queue={material.renderQueue}, total fixed={_receptiveMaterialCount}.");
        }

        /// <summary>
        /// Reverse of ShieldMaterial: it enables the float, clears the keyword and moves no-decal
        /// queues into the matching decal band. For example, 2000 becomes 2225, 2010 becomes 2235,
        /// and 2474 becomes 2499. Queues below 2000 or above 2500 are left as they are.
        /// </summary>
        private static bool ApplyDecalReception(Material material)
        {
            bool changed = false;
            if (material.HasProperty(SupportDecalsId) && material.GetFloat(SupportDecalsId) <= 0f)
            {
                material.SetFloat(SupportDecalsId, 1f);
                changed = true;
            }
            if (material.IsKeywordEnabled(DisableDecalsKeyword))
            {
                material.DisableKeyword(DisableDecalsKeyword);
                changed = true;
            }

            int queue = material.renderQueue;
            if (queue >= QueueOpaque && queue < QueueOpaqueDecal)
            {
                material.renderQueue = QueueOpaqueDecal + (queue - QueueOpaque);
                changed = true;
            }
            else if (queue >= QueueOpaqueAlphaTest && queue < QueueOpaqueAlphaTestDecal)
            {
                // Min keeps the result at or below 2500, the top of the opaque range.
                material.renderQueue = Mathf.Min(QueueOpaqueAlphaTestDecal + (queue - QueueOpaqueAlphaTest), QueueOpaqueMax);
                changed = true;
            }

            return changed;
        }

        // The two opaque decal bands: 2225..2449 and 2475..2500.
        private static bool InDecalBand(int queue) =>
            queue >= QueueOpaqueDecal && queue <= QueueOpaqueMax
            && (queue < QueueOpaqueAlphaTest || queue >= QueueOpaqueAlphaTestDecal);

        /// <summary>
        /// The gates are checked before the queue, so a transparent material with decals disabled
        /// reports Blocked, not Transparent. With the gates open, queue 2100 gives Blocked, 2230
        /// gives OpaqueDecalBand and 3000 gives Transparent. The out queue is 0 for a null
        /// material.
        /// </summary>
        internal static DecalReception ClassifyDecalReception(Material material, out int queue)
        {
            queue = 0;
            if (material == null) return DecalReception.Blocked;

            queue = material.renderQueue;
            if (material.HasProperty(SupportDecalsId) && material.GetFloat(SupportDecalsId) <= 0f)
                return DecalReception.Blocked;
            if (material.IsKeywordEnabled(DisableDecalsKeyword))
                return DecalReception.Blocked;
            if (queue > QueueOpaqueMax) return DecalReception.Transparent;
            if (!InDecalBand(queue)) return DecalReception.Blocked;
            // Inside the opaque decal band.
            return DecalReception.OpaqueDecalBand;
        }

        /// <summary>
        /// Switches a per-instance material in place to receive decals and reports the result.
        /// </summary>
        public static DecalReception MakeInstanceMaterialReceiveDecals(Material material, StringBuilder verbose)
        {
            // Edits the given material directly, with no shield check and no tracking, then
            // reports its reception after the change.
            if (material == null)
            {
                verbose?.Append(" <null mat>");
                return DecalReception.Blocked;
            }

            bool changed = ApplyDecalReception(material);
            DecalReception reception = ClassifyDecalReception(material, out int queue);
            if (verbose != null)
            {
                AppendMaterialAudit(verbose, " |", material);
                verbose.Append(changed ? " [FIXED]" : " [already set]");
                if (reception == DecalReception.Transparent)
                    verbose.Append(" [UNPROVEN: transparent, queue=").Append(queue)
                           .Append(" is above the ").Append(QueueOpaqueDecal).Append("..").Append(QueueOpaqueMax)
                           .Append(" opaque decal band and cannot be moved into it]");
                else if (reception == DecalReception.Blocked)
                    verbose.Append(" [BLOCKED: queue=").Append(queue)
                           .Append(" outside ").Append(QueueOpaqueDecal).Append("..").Append(QueueOpaqueMax)
                           .Append(", or decals still disabled on the material]");
            }

            return reception;
        }

        /// <summary>
        /// Shared by RepairRenderer and ReleaseOrphanedMaterials; each clears it after use, so
        /// these calls must not overlap.
        /// </summary>
        private static readonly List<UnityEngine.Material> SlotScratch = new List<UnityEngine.Material>(4);

        /// <summary>
        /// Releases stale copies first, then repairs the body, both LOD and arm renderers. The
        /// copies are marked non-corpse, so ReleaseCorpseMaterials leaves them alone.
        /// </summary>
        internal static void EnsurePlayerReceivesDecals(PlayerControllerB player)
        {
            if (player == null) return;

            // Copies whose renderer dropped them are destroyed before new ones are made, which
            // keeps the owned list short for IsOwnedCopy.
            ReleaseOrphanedMaterials();
            RepairRenderer(player.thisPlayerModel, "thisPlayerModel", false);
            RepairRenderer(player.thisPlayerModelLOD1, "thisPlayerModelLOD1", false);
            RepairRenderer(player.thisPlayerModelLOD2, "thisPlayerModelLOD2", false);
            RepairRenderer(player.thisPlayerModelArms, "thisPlayerModelArms", false);
        }

        internal static void EnsureCorpseReceivesDecals(DeadBodyInfo body)
        {
            if (body == null) return;
            // Only the first skinned renderer found under the corpse is handled.
            var renderer = body.GetComponentInChildren<UnityEngine.SkinnedMeshRenderer>();
            if (renderer == null) return;

            ReleaseOrphanedMaterials();
            // The layer bit is applied whenever isolation is active, whether or not any material
            // needs a copy.
            if (BodyDecalLayerIsolationActive)
                ApplyLayerBit(renderer);
            RepairRenderer(renderer, "corpse", true);
        }

        /// <summary>Releases every receiver copy owned by individually stamped corpses before pool reset.</summary>
        internal static void ReleaseCorpseMaterials()
        {
            // Iterates backwards so RemoveAt does not shift entries that have not been visited
            // yet.
            for (int i = OwnedMaterials.Count - 1; i >= 0; i--)
            {
                if (OwnedMaterials[i].Corpse) ReleaseOwnedAt(i);
            }
        }

        /// <summary>
        /// Gives a renderer per-renderer decal-receiving copies of its HDRP/Lit materials. Slots
        /// that already receive decals, unsupported slots and copies owned here are left alone, and
        /// any changed slots are assigned back in one write.
        /// </summary>
        private static void RepairRenderer(Renderer renderer, string label, bool corpse)
        {
            if (renderer == null) return;
            renderer.GetSharedMaterials(SlotScratch);
            // Allocate the (rarely needed) replacement array only when some slot actually changes.
            Material[] replaced = null;
            // Renderer id shifted into the upper 32 bits of the slot key.
            long renderer64 = (long)renderer.GetInstanceID() << 32;
            for (int i = 0; i < SlotScratch.Count; i++)
            {
                if (SlotScratch[i] == null) continue;
                // Skips copies made here earlier, so repeated calls never copy a copy.
                if (IsOwnedCopy(SlotScratch[i])) continue;

                // Key: renderer id in the upper half, material id in the lower half.
                long key = renderer64 | (uint)SlotScratch[i].GetInstanceID();
                // Pairs found unsupported earlier are skipped until ResetPlayerState.
                if (SkippedReceiverSlots.Contains(key)) continue;

                DecalReception reception = ClassifyDecalReception(SlotScratch[i], out int skippedQueue);
                // Materials already in the decal band stay shared and get no copy.
                if (reception == DecalReception.OpaqueDecalBand) continue;
                // Only opaque HDRP/Lit materials are copied; other shaders may lack the gates the
                // repair relies on.
                if (reception == DecalReception.Transparent || SlotScratch[i].shader == null || SlotScratch[i].shader.name != HdrpLitShaderName)
                {
                    SkippedReceiverSlots.Add(key);
                    LogUnsupportedReceiver(renderer, SlotScratch[i], label, reception == DecalReception.Transparent ? $"transparent (queue {skippedQueue})" : "not HDRP/Lit");
                    continue;
                }

                // Copying leaves the shared asset untouched for other renderers; the suffix marks
                // the copy in logs.
                var copy = new Material(SlotScratch[i]) { name = SlotScratch[i].name + " (BloodFX decals)" };
                ApplyDecalReception(copy);
                // A copy that still fails is destroyed, for example when the source queue is below
                // 2000, which ApplyDecalReception does not move.
                if (ClassifyDecalReception(copy, out _) != DecalReception.OpaqueDecalBand)
                {
                    UnityEngine.Object.Destroy(copy);
                    SkippedReceiverSlots.Add(key);
                    LogUnsupportedReceiver(renderer, SlotScratch[i], label, $"not repairable (queue {skippedQueue})");
                    continue;
                }
                // The slot array is snapshotted only once, at the first change; later changed
                // slots are written into the same array.
                if (replaced == null) replaced = SlotScratch.ToArray();

                replaced[i] = copy;
                // The slot and renderer are recorded so that ReleaseOrphanedMaterials can check
                // whether the copy is still in use.
                OwnedMaterials.Add(new OwnedMaterial(renderer, i, copy, corpse));
                BloodFXBootstrap.Trace(
                    $"receiver repair: {label} '{renderer.name}' slot {i} material '{SlotScratch[i].name}' "
                    + $"queue {skippedQueue} -> per-renderer copy at queue {copy.renderQueue}.");
            }
            SlotScratch.Clear();

            // A single assignment covers all changed slots; nothing is written when no slot
            // changed.
            if (replaced != null) renderer.sharedMaterials = replaced;
        }

        /// <summary>
        /// Clone-identity check only: true for a copy this class created and still tracks.
        /// </summary>
        private static bool IsOwnedCopy(Material material)
        {
            // Linear scan compared by reference; the owned list stays small because orphans are
            // released before each repair.
            for (int i = 0; i < OwnedMaterials.Count; i++)
            {
                if (OwnedMaterials[i].Copy == material) return true;
            }

            return false;
        }

        /// <summary>
        /// Releases copies whose renderer is gone or no longer holds them in their slot.
        /// </summary>
        private static void ReleaseOrphanedMaterials()
        {
            for (int i = OwnedMaterials.Count - 1; i >= 0; i--)
            {
                var entry = OwnedMaterials[i];
                // A destroyed renderer compares equal to null under Unity's equality, so its copy
                // is released.
                if (entry.Renderer == null)
                {
                    ReleaseOwnedAt(i);
                    continue;
                }

                entry.Renderer.GetSharedMaterials(SlotScratch);
                // Kept only if the slot still exists and still holds this exact copy; if the
                // renderer's material was replaced, the copy is destroyed.
                bool retained = entry.Slot < SlotScratch.Count && SlotScratch[entry.Slot] == entry.Copy;
                SlotScratch.Clear();
                if (!retained) ReleaseOwnedAt(i);
            }
        }

        private static void ReleaseOwnedAt(int index)
        {
            var copy = OwnedMaterials[index].Copy;
            OwnedMaterials.RemoveAt(index);
            // Unity's Destroy is deferred to the end of the frame, and the entry is removed at
            // once.
            if (copy != null) UnityEngine.Object.Destroy(copy);
        }

        private static void LogUnsupportedReceiver(Renderer renderer, Material material, string label, string reason)
        {
            var shader = material.shader;
            // Key is the renderer id in the upper half and the shader id in the lower half, with 0
            // for a null shader. Nothing in this class clears the set, so each pair is logged at
            // most once per session.
            long key = ((long)renderer.GetInstanceID() << 32) | (uint)(shader != null ? shader.GetInstanceID() : 0);
            if (!UnsupportedReceivers.Add(key)) return; // renderer/shader pair already logged

            BloodFXBootstrap.Log?.LogInfo(
                "[TelviVia.BloodFX] Body blood cannot show on " + label + " '" + renderer.name
                + "': material '" + material.name + "' (shader '" + (shader != null ? shader.name : "<null>") + "') is " + reason + "; left untouched.");
        }

        /// <summary>
        /// Applied once per player until ResetPlayerState. When isolation is off nothing is
        /// recorded, so a later call can still apply the bit.
        /// </summary>
        internal static void EnsurePlayerDecalLayer(PlayerControllerB player)
        {
            if (player == null || !BodyDecalLayerIsolationActive) return;
            if (!DecalLayeredPlayers.Add(player.GetInstanceID())) return;

            ApplyLayerBit(player.thisPlayerModel);
            ApplyLayerBit(player.thisPlayerModelLOD1);
            ApplyLayerBit(player.thisPlayerModelLOD2);
            ApplyLayerBit(player.thisPlayerModelArms);
            BloodFXBootstrap.Trace($"decal layer: player='{SafeName(player)}' body and first-person arm renderers now include DecalLayer7 (bit 0x80).");
        }

        /// <summary>
        /// Unconditional OR, never a store, so the renderer's other rendering layers stay set.
        /// </summary>
        private static void ApplyLayerBit(Renderer renderer)
        {
            if (renderer == null) return;
            renderer.renderingLayerMask |= BodyDecalLayerBit;
        }

        // ---- diagnostics ----------------------------------------------------------------------

        internal static void ResetPlayerState()
        {
            // Clears the per-player sets and the skip list and releases copies no longer held.
            // Copies still in use stay, and the shielded and receptive material sets are kept.
            AuditedPlayers.Clear();
            DecalLayeredPlayers.Clear();
            SkippedReceiverSlots.Clear();
            ReleaseOrphanedMaterials();
        }

        internal static void AuditPlayerMaterials(PlayerControllerB player)
        {
            // Runs only in verbose mode, once per player.
            if (player == null || !BloodFXBootstrap.Verbose) return;
            if (!AuditedPlayers.Add(player.GetInstanceID())) return; // once per player until ResetPlayerState

            var sb = new StringBuilder(512);
            sb.Append("material audit: player='").Append(SafeName(player)).Append("' ");
            AppendRendererAudit(sb, "thisPlayerModel", player.thisPlayerModel);
            AppendRendererAudit(sb, "LOD1", player.thisPlayerModelLOD1);
            AppendRendererAudit(sb, "LOD2", player.thisPlayerModelLOD2);
            AppendRendererAudit(sb, "arms", player.thisPlayerModelArms);
            BloodFXBootstrap.Trace(sb.ToString());
        }

        private static void AppendRendererAudit(StringBuilder builder, string label, Renderer renderer)
        {
            builder.Append('[').Append(label).Append(": ");
            if (renderer == null)
            {
                builder.Append("null] ");
                return;
            }

            // Hex output makes it easy to see whether bit 0x80 is set.
            builder.Append("renderingLayerMask=0x").Append(renderer.renderingLayerMask.ToString("X"));
            var materials = renderer.sharedMaterials;
            if (materials == null || materials.Length == 0)
            {
                builder.Append(" no materials] ");
                return;
            }

            for (int i = 0; i < materials.Length; i++)
            {
                AppendMaterialAudit(builder, " |", materials[i]);
            }

            builder.Append("] ");
        }

        private static void AppendMaterialAudit(StringBuilder builder, string label, Material material)
        {
            builder.Append(label);
            if (material == null)
            {
                builder.Append(" <null mat>");
                return;
            }

            bool hasFlag = material.HasProperty(SupportDecalsId);
            // -1 marks a missing property; the log prints "n/a" in that case.
            float flag = hasFlag ? material.GetFloat(SupportDecalsId) : -1f;
            bool defineOff = material.IsKeywordEnabled(DisableDecalsKeyword);
            int queue = material.renderQueue;
            bool opaque = queue <= QueueOpaqueMax;
            bool decalBand = InDecalBand(queue);
            // Anything not Blocked counts as receiving here, so transparent materials report true.
            bool receives = ClassifyDecalReception(material, out _) != DecalReception.Blocked;

            builder.Append(" '").Append(material.name)
                   .Append("' shader='").Append(material.shader != null ? material.shader.name : "<null>")
                   .Append("' _SupportDecals=").Append(hasFlag ? flag.ToString("0.##") : "n/a")
                   .Append(" DECALS_OFF=").Append(defineOff)
                   .Append(" queue=").Append(queue).Append(opaque ? (decalBand ? "(decal range)" : "(no-decal range)") : "(transparent)")
                   .Append(" receivesDecals=").Append(receives);
        }

        internal static string SafeName(PlayerControllerB player)
        {
            if (player == null) return "<null>";
            if (!string.IsNullOrEmpty(player.playerUsername)) return player.playerUsername;
            // Falls back to the client id when the username is empty.
            return "player" + player.playerClientId.ToString();
        }


        // Instance ids of room materials already switched to receive decals.
        private static readonly HashSet<int> ReceptiveMaterials = new HashSet<int>();
    
        /// <summary>
        /// Players already audited; cleared by ResetPlayerState.
        /// </summary>
        private static readonly HashSet<int> AuditedPlayers = new HashSet<int>();

        /// <summary>
        /// Players whose renderers already carry the body decal-layer bit.
        /// </summary>
        private static readonly HashSet<int> DecalLayeredPlayers = new HashSet<int>();

        // Per-renderer material copies this class owns; ReleaseOrphanedMaterials prunes the
        // entries whose copy is no longer in its renderer slot.
        private static readonly List<OwnedMaterial> OwnedMaterials = new List<OwnedMaterial>(8);

        /// <summary>
        /// Renderer/shader pairs already logged as unsupported receivers.
        /// </summary>
        private static readonly HashSet<long> UnsupportedReceivers = new HashSet<long>();

        // Renderer+material pairs found unsupported; skipped until ResetPlayerState.
        private static readonly HashSet<long> SkippedReceiverSlots = new HashSet<long>();

        /// <summary>
        /// Result of classifying one material's decal reception.
        /// </summary>
        public enum DecalReception
        {
            /// <summary>Inside the HDRP opaque-decal queue band.</summary>
            OpaqueDecalBand,
            /// <summary>
            /// Gates open but queue above 2500.
            /// </summary>
            Transparent,
            /// <summary>
            /// A gate is off, the queue is outside both bands, or the material is null.
            /// </summary>
            Blocked,
        }

        /// <summary>
        /// Which lookup step in ResolveSurfaceRenderers produced the renderers.
        /// </summary>
        internal enum SurfaceSource : byte
        {
            None, Self, Parent, Child, Bounds, Disabled, Terrain
        }

        /// <summary>
        /// Outcome of the room repair for one material; Rank orders these values when the best
        /// material is chosen.
        /// </summary>
        internal enum SurfaceState : byte
        {
            Receives, Repaired, NoRenderer, NoMaterials, Transparent, Blocked, RepairOff, ItemShielded
        }

        internal readonly struct SurfaceRepair
        {
            internal readonly SurfaceSource Source;
            internal readonly SurfaceState State;
            /// <summary>
            /// Always the first resolved renderer, or null when none was found.
            /// </summary>
            internal readonly Renderer Renderer;
            internal readonly Material Material;
            /// <summary>
            /// True when Material is the slot of the submesh that was actually hit.
            /// </summary>
            internal readonly bool HitMaterial;

            internal SurfaceRepair(SurfaceSource source, SurfaceState state, Renderer renderer, Material material, bool hitMaterial)
            {
                Source = source;
                State = state;
                Renderer = renderer;
                Material = material;
                HitMaterial = hitMaterial;
            }

            /// <summary>
            /// True for a material that either already received decals or was just switched to do
            /// so.
            /// </summary>
            internal bool Receives => State == SurfaceState.Receives || State == SurfaceState.Repaired;
        }

        // Limits for the collider -> nearby renderer cache.
        private const float SurfaceBoundsMargin = 0.1f;
        /// <summary>
        /// Depth 2 means the collider's transform plus at most two ancestors.
        /// </summary>
        private const int SurfaceSearchDepth = 2;
        /// <summary>
        /// Ancestors with more children than this are not searched from.
        /// </summary>
        private const int SurfaceSearchMaxChildren = 64;
        /// <summary>
        /// Per-collider cap on cached candidate renderers.
        /// </summary>
        private const int MaxSurfaceCandidates = 128;
        /// <summary>
        /// Per-hit cap on resolved renderers.
        /// </summary>
        private const int MaxResolvedRenderers = 4;
        /// <summary>
        /// Reaching either of these sizes triggers a full cache reset.
        /// </summary>
        private const int MaxCachedColliders = 256;
        private const int MaxCachedCandidates = 8192;
        /// <summary>
        /// Range of one collider's candidates within the flat candidate lists.
        /// </summary>
        private readonly struct CandidateSpan
        {
            internal readonly Collider Collider;
            internal readonly int Start;
            internal readonly int Count;

            internal CandidateSpan(Collider collider, int start, int count)
            {
                Collider = collider;
                Start = start;
                Count = count;
            }
        }

        /// <summary>
        /// Keyed by collider instance id.
        /// </summary>
        private static readonly Dictionary<int, CandidateSpan> SurfaceCandidates = new Dictionary<int, CandidateSpan>(64);
        /// <summary>
        /// Parallel to CandidateBounds: entries at the same index describe the same renderer.
        /// </summary>
        private static readonly List<Renderer> CandidateRenderers = new List<Renderer>(256);
        private static readonly List<Bounds> CandidateBounds = new List<Bounds>(256);
        /// <summary>
        /// Scratch list for the hierarchy search, cleared after each level.
        /// </summary>
        private static readonly List<MeshRenderer> SearchScratch = new List<MeshRenderer>(256);
        /// <summary>
        /// Per-call scratch list filled by ResolveSurfaceRenderers and cleared at the end of each
        /// call.
        /// </summary>
        private static readonly List<Renderer> ResolvedRenderers = new List<Renderer>(MaxResolvedRenderers);
        private static readonly List<Material> RoomMaterialScratch = new List<Material>(4);

    /// <summary>
    /// Record of one material copy made for one renderer slot, kept so the copy can be destroyed
    /// once the renderer drops it.
    /// </summary>
    private readonly struct OwnedMaterial
        {
            internal readonly Renderer Renderer;

            /// <summary>
            /// Material slot index where the copy was placed.
            /// </summary>
            internal readonly int Slot;

            internal readonly Material Copy;

            /// <summary>
            /// True for copies made for corpse renderers, so ReleaseCorpseMaterials can release
            /// only those.
            /// </summary>
            internal readonly bool Corpse;

            internal OwnedMaterial(Renderer renderer, int slot, Material copy, bool corpse)
            {
                Renderer = renderer;
                Slot = slot;
                Copy = copy;
                Corpse = corpse;
            }
        }

    }
}
