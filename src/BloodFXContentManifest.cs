/*
 * Serializable data shapes for a content manifest: a version number and a categories object that
 * holds one array of strings for each named effect category. Each category array starts empty when
 * the object is constructed, so a freshly created categories object has no null category arrays.
 * The fields are public and carry no logic; any reading or validation of the values happens
 * elsewhere.
 */
using System;

namespace TelviVia.Experience.BloodFX
{
    [Serializable]
    internal sealed class BloodFXManifest
    {
        public int version;
        public BloodFXManifestCategories categories;
    }

    [Serializable]
    internal sealed class BloodFXManifestCategories
    {
        /// <summary>
        /// Every category in this class uses the same empty-array initializer, so any category that
        /// is added later should follow the same pattern.
        /// </summary>
        public string[] burst = new string[0];
        public string[] chute = new string[0];
        public string[] spray = new string[0];
        public string[] wound = new string[0];
        public string[] wall = new string[0];
        public string[] spots = new string[0];
        public string[] body = new string[0];
        public string[] puddle = new string[0];
        public string[] vfx_spike = new string[0];
        public string[] gib_head = new string[0];
        public string[] gib_arm_l = new string[0];
        public string[] gib_arm_r = new string[0];
        public string[] gib_leg_l = new string[0];
        public string[] gib_leg_r = new string[0];
        public string[] gib_chunk = new string[0];
        public string[] footprint_l = new string[0];
        public string[] footprint_r = new string[0];
        public string[] gib_torso = new string[0];
        public string[] gib_pelvis = new string[0];
        public string[] mist = new string[0];
        public string[] sfx_gib_burst = new string[0];
        public string[] sfx_gib_land = new string[0];
        public string[] plume = new string[0];
        public string[] gush = new string[0];
        public string[] gush_slash = new string[0];
        public string[] gush_drip = new string[0];
        public string[] gush_splash = new string[0];
    }
}
