using System;
using System.Collections.Generic;
using UnityEngine;
using static MELDENEX.VisualFactory;

namespace MELDENEX
{
    /// <summary>
    /// One tree model's source folder and bark override.
    /// </summary>
    public class TreeModelEntry
    {
        public string Model;
        /// <summary>Source folder.</summary>
        public string Folder;
        /// <summary>
        /// Which model's bark the stem samples. Null = its own.
        /// </summary>
        public string BarkModel;
        /// <summary>
        /// A null BarkModel falls back to the model's own name.
        /// </summary>
        public string BarkStem => BarkModel ?? Model;
        /// <summary>
        /// Near-lod plane count. Default 2.
        /// </summary>
        public int NearLod = 2;
    }

    /// <summary>
    /// The registry of processed tree assets and the species they stand in for.
    /// </summary>
    public static class TreeLibrary
    {
        public const string Root = "Assets/_Project/Art/Trees/";

        /// <summary>
        /// Per tree species, the registered models that stand in for it.
        /// </summary>
        public static string[] StandIns(TreeSpecies species)
        {
            switch (species)
            {
                // Species share models. The order of this array is what ModelFor indexes, so
                // reordering changes which model every existing variant gets.
                case TreeSpecies.Birch: return new[] { "Pine_A", "Pine_B", "Pine_C", "Pine_D" };
                case TreeSpecies.Poplar: return new[] { "Cypress_Forest_Desktop" };
                case TreeSpecies.Willow: return new[] { "Conifer" };
                case TreeSpecies.Buddleia: return new[] { "Pine_A", "Pine_B" };
                case TreeSpecies.Hedge: return new[] { "Cypress_Forest_Desktop" };
                default: return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Models listed in StandIns should appear here; one that is missing gets no bark override
        /// and the default NearLod.
        /// </summary>
        public static readonly TreeModelEntry[] Catalog =
        {
            new TreeModelEntry { Model = "Pine_A", Folder = Root + "Pine_A" },
            new TreeModelEntry { Model = "Pine_B", Folder = Root + "Pine_B" },
            // Pine_C/D use Pine_B's bark.
            new TreeModelEntry { Model = "Pine_C", Folder = Root + "Pine_C", BarkModel = "Pine_B" },
            new TreeModelEntry { Model = "Pine_D", Folder = Root + "Pine_D", BarkModel = "Pine_B" },
            new TreeModelEntry { Model = "Conifer", Folder = Root + "Conifer" },
            new TreeModelEntry { Model = "Cypress_Forest_Desktop", Folder = Root + "Cypress" },
        };

        private static readonly Dictionary<string, TreeNormalizer.Asset> Assets = new Dictionary<string, TreeNormalizer.Asset>();
        private static readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();

        public static string BlobName(string model) => model + ".zgtree";
        public static string NearAtlasName(string model) => model + "_Color";
        public static string FarAtlasName(string model) => model + "_Billboard_Color";
        /// <summary>The bark albedo and normal, under the bark stem's name,
        /// falling back to the model's own name when it is not catalogued.</summary>
        public static string BarkAlbedoName(string model) => (Entry(model)?.BarkStem ?? model) + "_Bark_Color";
        public static string BarkNormalName(string model) => (Entry(model)?.BarkStem ?? model) + "_Bark_Normal";

        /// <summary>
        /// Headless counts as ready at once, since every lookup there returns null or 0 without
        /// touching the library.
        /// </summary>
        public static bool Ready => Net.Headless || CharacterLibrary.Loaded;

        /// <summary>How many of the catalogue's assets are actually baked.</summary>
        public static int ModelCount
        {
            get
            {
                if (Net.Headless) return 0;
                int n = 0;
                foreach (var e in Catalog)
                    if (CharacterLibrary.FindBlob(BlobName(e.Model)) != null) n++;
                return n;
            }
        }

        /// <summary>
        /// The parsed asset - null when the blob is missing or unreadable.
        /// A blob that fails to parse is remembered as null so a bad bake
        /// warns once rather than every call.
        /// </summary>
        public static TreeNormalizer.Asset Asset(string model)
        {
            if (model == null || Net.Headless) return null;
            if (Assets.TryGetValue(model, out var cached)) return cached;
            var bytes = CharacterLibrary.FindBlob(BlobName(model));
            TreeNormalizer.Asset a = null;
            if (bytes != null)
            {
                try { a = TreeNormalizer.Deserialize(bytes); }
                catch (Exception e)
                {
                    Debug.LogWarning($"[Trees] {model}: blob unreadable, falling back to the generated mesh - {e.Message}");
                }
            }
            // Caches null as well, so a missing or bad blob is looked up and warned about only
            // once until ResetCache.
            Assets[model] = a;
            return a;
        }

        public static TreeModelEntry Entry(string model)
        {
            foreach (var e in Catalog) if (e.Model == model) return e;
            return null;
        }

        /// <summary>
        /// The species' stand-in model for a variant - null when none fits.
        /// </summary>
        public static string ModelFor(TreeSpecies species, int variant)
        {
            var set = StandIns(species);
            if (set.Length == 0) return null;
            // The double modulo keeps negative variants in range: with 4 models, variant -1 gives
            // index 3.
            return set[((variant % set.Length) + set.Length) % set.Length];
        }

        public static Mesh TryMesh(TreeSpecies species, TreeLod lod, int variant, out string model)
        {
            model = ModelFor(species, variant);
            if (model == null || Net.Headless) return null;
            // Near and far meshes of one model are cached apart under ":near" and ":far" keys.
            string key = model + (lod == TreeLod.Near ? ":near" : ":far");
            if (Meshes.TryGetValue(key, out var cached)) return cached;
            var a = Asset(model);
            if (a == null)
            {
                // Clears model so callers do not pair a real model name with a missing mesh. A
                // failed asset is not stored under this key, so later calls come back here, reach
                // the cached null asset, and return null.
                model = null;
                return null;
            }
            var m = TreeNormalizer.BuildMesh(lod == TreeLod.Near ? a.Near : a.Far, "ZG_Tree_" + key);
            Meshes[key] = m;
            return m;
        }

        /// <summary>The atlas for a lod, or null.</summary>
        public static Texture2D Atlas(string model, TreeLod lod) =>
            model == null ? null :
            CharacterLibrary.FindTexture(lod == TreeLod.Near ? NearAtlasName(model) : FarAtlasName(model));

        /// <summary>Drops cached meshes and assets.</summary>
        public static void ResetCache()
        {
            // Meshes built at runtime are destroyed explicitly; clearing the dictionary alone
            // would leave them alive.
            foreach (var m in Meshes.Values)
                if (m != null) UnityEngine.Object.Destroy(m);
            Meshes.Clear();
            Assets.Clear();
        }
    }
}
