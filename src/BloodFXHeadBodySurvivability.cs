/*
 * Chooses, by item name, which item lends a head its held pose and which live clips it plays when
 * dropped, grabbed and pocketed. Each choice walks a fixed chain of fallbacks. Donor name lists
 * are tried in order, then loose clip lists, then the pose donor itself. An item or clip counts
 * only when it is non-null and the access delegates report it alive.
 */
namespace TelviVia.Experience.BloodFX
{
    using System;
    using System.Collections.Generic;

    // Picks the item whose held pose a head borrows and the sounds it plays. Unity-free: the Unity side comes
    // in through the delegates.

    internal static class BloodFXHeadBodyAudio
    {
        // Preferred pose donors, in order.
        internal static readonly string[] PoseDonors =
        {
            "Mug",
            "Rubber Ducky",
            "Toy cube",
            "Whoopie cushion",
        };

        // The first live one-handed item named in PoseDonors, else any live one-handed scrap with a grab
        // sound and an icon.
        internal static TItem FindPoseDonor<TItem, TClip>(
            IReadOnlyList<TItem> items,
            BloodFXHeadBodyItemAccess<TItem, TClip> access)
            where TItem : class
            where TClip : class
        {
            if (items == null || access == null)
            {
                return null;
            }

            foreach (var donorName in PoseDonors)
            {
                for (var index = 0; index < items.Count; index++)
                {
                    var item = items[index];
                    if (IsAlive(item, access) &&
                        !access.IsTwoHanded(item) &&
                        string.Equals(access.ItemName(item), donorName, StringComparison.OrdinalIgnoreCase))
                    {
                        return item;
                    }
                }
            }

            // The fallback needs scrap, one hand, a live grab clip and an icon. The first item in
            // list order that has all four wins.
            for (var index = 0; index < items.Count; index++)
            {
                var item = items[index];
                if (IsAlive(item, access) &&
                    access.IsScrap(item) &&
                    !access.IsTwoHanded(item) &&
                    IsAlive(access.GrabSfx(item), access) &&
                    access.HasIcon(item))
                {
                    return item;
                }
            }

            // Null when no item qualifies, including when the list is empty.
            return null;
        }

        internal static BloodFXHeadBodyFoley<TClip> ResolveFoley<TItem, TClip>(
            IReadOnlyList<TItem> items,
            IReadOnlyList<TClip> bodyCollisionClips,
            IReadOnlyList<TClip> gibLandClips,
            TItem poseDonor,
            BloodFXHeadBodyItemAccess<TItem, TClip> access)
            where TItem : class
            where TClip : class
        {
            if (access == null)
            {
                // Without access nothing can be checked, so the default foley is returned.
                return default;
            }

            var hasDonor = IsAlive(poseDonor, access);
            // Drop tries heart names, then limb names, then the second body-collision clip, then
            // the first live gib-land clip, and last the pose donor's drop clip.
            var drop = FindDonorClip(items, DropOrganDonors, access.DropSfx, access)
                     ?? FindDonorClip(items, DropLimbDonors, access.DropSfx, access)
                     ?? PickBodyCollisionClip(bodyCollisionClips, access)
                     ?? PickFirstClip(gibLandClips, access)
                     ?? (hasDonor ? AliveOrNull(access.DropSfx(poseDonor), access) : null);
            // Grab tries heavy limbs, then light limbs, then the first live gib-land clip, and
            // last the pose donor's grab clip.
            var grab = FindDonorClip(items, GrabHeavyLimbDonors, access.GrabSfx, access)
                     ?? FindDonorClip(items, GrabLightLimbDonors, access.GrabSfx, access)
                     ?? PickFirstClip(gibLandClips, access)
                     ?? (hasDonor ? AliveOrNull(access.GrabSfx(poseDonor), access) : null);
            // Pocketing tries the light limbs' pocket and grab sounds, then the grab sound picked above, then
            // the pose donor's.
            var pocket = FindPocketDonorClip(items, GrabLightLimbDonors, access)
                       ?? grab
                       ?? (hasDonor ? AliveOrNull(access.PocketSfx(poseDonor), access) : null);

            return new BloodFXHeadBodyFoley<TClip>(drop, grab, pocket);
        }

        private static TClip FindDonorClip<TItem, TClip>(
            IReadOnlyList<TItem> items,
            string[] donorNames,
            Func<TItem, TClip> selector,
            BloodFXHeadBodyItemAccess<TItem, TClip> access)
            where TItem : class
            where TClip : class
        {
            if (items == null)
            {
                return null;
            }

            // Name order beats list order. An item that matches but has a dead clip is skipped,
            // and the search goes on.
            foreach (var donorName in donorNames)
            {
                for (var index = 0; index < items.Count; index++)
                {
                    var item = items[index];
                    if (!IsAlive(item, access) || !MatchesItemName(item, donorName, access))
                    {
                        continue;
                    }

                    var clip = AliveOrNull(selector(item), access);
                    if (clip != null)
                    {
                        return clip;
                    }
                }
            }

            return null;
        }

        private static TClip FindPocketDonorClip<TItem, TClip>(
            IReadOnlyList<TItem> items,
            string[] donorNames,
            BloodFXHeadBodyItemAccess<TItem, TClip> access)
            where TItem : class
            where TClip : class
        {
            if (items == null)
            {
                return null;
            }

            foreach (var donorName in donorNames)
            {
                for (var index = 0; index < items.Count; index++)
                {
                    var item = items[index];
                    if (!IsAlive(item, access) || !MatchesItemName(item, donorName, access))
                    {
                        continue;
                    }

                    // On each matching item, its pocket clip comes before its grab clip.
                    var clip = AliveOrNull(access.PocketSfx(item), access)
                             ?? AliveOrNull(access.GrabSfx(item), access);
                    if (clip != null)
                    {
                        return clip;
                    }
                }
            }

            return null;
        }

        // The second body-collision clip is preferred, then the first live one.
        private static TClip PickBodyCollisionClip<TItem, TClip>(
            IReadOnlyList<TClip> clips,
            BloodFXHeadBodyItemAccess<TItem, TClip> access)
            where TItem : class
            where TClip : class
        {
            if (clips == null || clips.Count == 0)
            {
                return null;
            }

            // With clips [a, b] and b alive, b is returned. If b is dead or there is only one
            // clip, the first live clip wins.
            return clips.Count > 1 && IsAlive(clips[1], access) ? clips[1] : PickFirstClip(clips, access);
        }

        private static TClip PickFirstClip<TItem, TClip>(
            IReadOnlyList<TClip> clips,
            BloodFXHeadBodyItemAccess<TItem, TClip> access)
            where TItem : class
            where TClip : class
        {
            if (clips == null)
            {
                return null;
            }

            for (var index = 0; index < clips.Count; index++)
            {
                if (IsAlive(clips[index], access))
                {
                    return clips[index];
                }
            }

            return null;
        }

        // Object name and item name, in that order, ignoring case.
        private static bool MatchesItemName<TItem, TClip>(
            TItem item,
            string candidate,
            BloodFXHeadBodyItemAccess<TItem, TClip> access)
            where TItem : class
            where TClip : class
        {
            // Either name matching is enough.
            return string.Equals(access.ObjectName(item), candidate, StringComparison.OrdinalIgnoreCase)
                || string.Equals(access.ItemName(item), candidate, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// This overload and the next are told apart by the argument's type, TItem or TClip.
        /// </summary>
        private static bool IsAlive<TItem, TClip>(TItem item, BloodFXHeadBodyItemAccess<TItem, TClip> access)
            where TItem : class
            where TClip : class
        {
            return item != null && access.IsItemAlive(item);
        }

        private static bool IsAlive<TItem, TClip>(TClip clip, BloodFXHeadBodyItemAccess<TItem, TClip> access)
            where TItem : class
            where TClip : class
        {
            return clip != null && access.IsClipAlive(clip);
        }

        private static TClip AliveOrNull<TItem, TClip>(TClip clip, BloodFXHeadBodyItemAccess<TItem, TClip> access)
            where TItem : class
            where TClip : class
        {
            return IsAlive(clip, access) ? clip : null;
        }

        // Items whose drop sound a head borrows, organs first.
        private static readonly string[] DropOrganDonors =
        {
            "Heart",
            "SeveredHeart",
            "Severed heart",
        };

        private static readonly string[] DropLimbDonors =
        {
            "Foot",
            "SeveredFoot",
            "Severed foot",
            "Hand",
            "SeveredHand",
            "Severed hand",
            "Ear",
            "SeveredEar",
            "Severed ear",
            "Tongue",
            "SeveredTongue",
            "Severed tongue",
        };

        // Items whose grab sound a head borrows, heavier parts first.
        private static readonly string[] GrabHeavyLimbDonors =
        {
            "Foot",
            "SeveredFoot",
            "Severed foot",
            "Heart",
            "SeveredHeart",
            "Severed heart",
            "Knee",
            "SeveredKnee",
            "Severed knee",
            "SeveredThigh",
            "Severed thigh",
        };

        // Lighter parts, also tried for the pocket sound.
        private static readonly string[] GrabLightLimbDonors =
        {
            "Hand",
            "SeveredHand",
            "Severed hand",
            "Ear",
            "SeveredEar",
            "Severed ear",
        };
    }
}
