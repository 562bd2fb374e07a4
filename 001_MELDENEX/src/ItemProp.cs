using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// Bought prop art (the pistol) from the character bundle. Without it in the bundle, or
    /// without the bundle, TryBuild answers false and the caller builds its boxes.
    /// </summary>
    public static class ItemProp
    {
        /// <summary>True while the bundle that would carry the art is still loading.</summary>
        public static bool ArtPending => !Net.Headless && !CharacterLibrary.Loaded;

        /// <summary>Puts the prop <paramref name="model"/> under <paramref name="parent"/>; false
        /// when its art is not there.</summary>
        public static bool TryBuild(Transform parent, string model)
        {
            var prefab = string.IsNullOrEmpty(model) || ArtPending ? null : CharacterLibrary.FindPrefab(model);
            if (prefab == null) return false;
            var go = Object.Instantiate(prefab, parent, false);
            go.name = model;
            go.SetActive(true);
            var mat = VisualFactory.ItemMat(model, CharacterLibrary.FindTexture(model + "_albedo"));
            if (mat != null) foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.sharedMaterial = mat;
            return true;
        }
    }
}
