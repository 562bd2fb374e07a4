using System;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// A body found in the character bundle: its prefab, avatar, textures and clips. The rig is
    /// normalised once, on first use; a body that cannot be rigged stays on its primitive proxy.
    /// </summary>
    public class CharacterBody
    {
        public CharacterKind Kind;
        public PaleSex Sex;
        public string Model;
        public float ValueGain;
        public GameObject Prefab;
        public Avatar Avatar;
        public Texture2D Albedo;
        public Texture2D Normal;

        RigNormalizer.Result _rig;
        bool _rigTried;

        /// <summary>The normalised rig template, or null when normalising failed (tried once).</summary>
        public RigNormalizer.Result EnsureRig()
        {
            if (_rigTried) return _rig;
            _rigTried = true;
            try { _rig = RigNormalizer.Normalize(this); }
            catch (Exception e) { Debug.LogWarning($"[CharacterBody] {Model}: no rig - {e.Message}"); }
            return _rig;
        }

        /// <summary>A bundled clip by name, or null.</summary>
        public AnimationClip Clip(string name) => CharacterLibrary.FindClip(name);
    }
}
