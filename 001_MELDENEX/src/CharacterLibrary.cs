using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// Reads the character-set bundle (`zg_characters.bundle`) from StreamingAssets
    /// and indexes its bodies, clips, textures, prefabs and raw blobs. Missing or
    /// unreadable bundles leave every body on its primitive proxy.
    /// </summary>
    public static class CharacterLibrary
    {
        /// <summary>The bundle file, nested under StreamingAssets.</summary>
        public const string BundleFile = "zg_characters.bundle";

        private static bool _kicked;
        private static bool _loaded;
        private static AssetBundleCreateRequest _bundleReq;
        private static AssetBundleRequest _assetsReq;
        private static AssetBundle _bundle;

        /// <summary>Every body the bundle may carry: Pale bodies per sex, player
        /// bodies and NPCs.</summary>
        public static readonly CharacterEntry[] Catalog = {
            new CharacterEntry { Sex = PaleSex.Female, Folder = "Assets/_Project/Art/Pale/Female", Model = "pale_female", ValueGain = 2.4f },
            new CharacterEntry { Sex = PaleSex.Male, Folder = "Assets/_Project/Art/Pale/Male", Model = "pale_male", ValueGain = 2.4f },
            new CharacterEntry { Kind = CharacterKind.Player, Folder = "Assets/_Project/Art/Player/Survivor", Model = "player_survivor", ValueGain = 2.4f },
            new CharacterEntry { Kind = CharacterKind.Player, Folder = "Assets/_Project/Art/Player/Wanderer", Model = "player_wanderer", ValueGain = 2.4f },
            new CharacterEntry { Kind = CharacterKind.Npc, Folder = "Assets/_Project/Art/Npc/Trader", Model = "npc_trader", ValueGain = 2.4f },
        };

        /// <summary>True if the catalogue carries a Pale body of this sex.</summary>
        public static bool InCatalog(PaleSex sex)
        {
            foreach (var c in Catalog) if (c.Kind == CharacterKind.Pale && c.Sex == sex) return true;
            return false;
        }

        /// <summary>Bundle names of catalogue NPCs, in catalogue order.</summary>
        public static List<string> NpcModels
        {
            get
            {
                var list = new List<string>();
                foreach (var c in Catalog) if (c.Kind == CharacterKind.Npc) list.Add(c.Model);
                return list;
            }
        }

        /// <summary>How many player bodies the catalogue carries.</summary>
        public static int PlayerCatalogCount
        {
            get
            {
                int n = 0;
                foreach (var c in Catalog) if (c.Kind == CharacterKind.Player) n++;
                return n;
            }
        }

        /// <summary>Deterministic body choice from a player id: even spread across
        /// the catalogue, stable across sessions. FNV-1a over the id chars.</summary>
        public static int PlayerBodyIndexFor(string playerId)
        {
            int n = PlayerCatalogCount;
            if (n <= 0) return 0;
            // These are the FNV-1a 32-bit offset basis and prime. Changing them or the catalogue's
            // player count reshuffles every player's default body.
            uint h = 2166136261u;
            // A null id hashes as an empty string and returns the offset basis mod n.
            string s = playerId ?? "";
            for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 16777619u; }
            // The uint modulo keeps the result in 0..n-1 even when the hash's top bit is set.
            return (int)(h % (uint)n);
        }

        /// <summary>
        /// Picks a player body. A valid saved body index wins; otherwise the least
        /// taken body is chosen from <paramref name="takenCounts"/> (counts per
        /// catalogue index, may be null), starting the search at the id's hash.
        /// </summary>
        public static int PickPlayerBody(string playerId, int savedIndex, int[] takenCounts)
        {
            int n = PlayerCatalogCount;
            if (n <= 0) return 0;
            // A saved index only holds while it is below PlayerCatalogCount. Shrinking the
            // catalogue sends the player back to the least-taken pick.
            if (savedIndex >= 0 && savedIndex < n) return savedIndex;
            int h0 = PlayerBodyIndexFor(playerId), k0 = h0, lo = int.MaxValue;
            for (int i = 0; i < n; i++)
            {
                // Starting at the id's hash and keeping the first strict minimum means players
                // with equal counts spread across bodies instead of all landing on index 0.
                int k = (h0 + i) % n;     // ties keep the first index reached from the id's hash
                // A null or short takenCounts counts the missing slots as zero, so those bodies
                // win any tie they reach first.
                int t = takenCounts != null && k < takenCounts.Length ? takenCounts[k] : 0;
                if (t < lo) { lo = t; k0 = k; }
            }
            return k0;
        }

        private static readonly Dictionary<PaleSex, CharacterBody> PaleBodies = new Dictionary<PaleSex, CharacterBody>();

        /// <summary>Player bodies in catalogue order; a missing body keeps a null slot.</summary>
        private static readonly List<CharacterBody> Players = new List<CharacterBody>();

        /// <summary>NPC bodies keyed by bundle name.</summary>
        private static readonly Dictionary<string, CharacterBody> Npcs = new Dictionary<string, CharacterBody>();

        /// <summary>Imported clips by object name.</summary>
        private static readonly Dictionary<string, AnimationClip> Clips = new Dictionary<string, AnimationClip>();

        /// <summary>Raw bundled bytes by object name.</summary>
        private static readonly Dictionary<string, byte[]> Blobs = new Dictionary<string, byte[]>();

        /// <summary>Bundled textures by object name.</summary>
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();

        /// <summary>Bundled prefabs by object name.</summary>
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        /// <summary>Clip folders shared across bodies rather than owned by one
        /// catalogue entry.</summary>
        public static readonly string[] SharedClipFolders = {
            "Assets/_Project/Art/Pale/Anim",
            "Assets/_Project/Art/Player/Anim",
            "Assets/_Project/Art/Npc/Anim",
        };

        /// <summary>Art folders outside the character catalogue: ground props and
        /// the pistol.</summary>
        public static readonly string[] ExtraArtFolders = {
            "Assets/_Project/Art/Ground",
            "Assets/_Project/Art/Items/Pistol",
        };

        public static bool TryGet(PaleSex sex, out CharacterBody body)
        {
            body = null;
            // Dedicated server: characters are cosmetic, so it answers like a
            // missing bundle and callers keep their proxies.
            if (Net.Headless) return false;

            if (!_kicked) EnsureLoading();
            Pump();
            if (!_loaded) return false;

            if (!PaleBodies.TryGetValue(sex, out body)) return false;
            return true;
        }

        /// <summary>Full path of the bundle under StreamingAssets.</summary>
        public static string BundlePath => System.IO.Path.Combine(Application.streamingAssetsPath, BundleFile);

        /// <summary>An imported clip by object name, or null.</summary>
        public static AnimationClip FindClip(string name)
        {
            return Clips.TryGetValue(name, out var c) ? c : null;
        }

        public static byte[] FindBlob(string name)
        {
            return Blobs.TryGetValue(name, out var b) ? b : null;
        }

        public static Texture2D FindTexture(string name)
        {
            return Textures.TryGetValue(name, out var t) ? t : null;
        }

        public static GameObject FindPrefab(string name)
        {
            return Prefabs.TryGetValue(name, out var g) ? g : null;
        }

        public static int BlobCount => Blobs.Count;

        /// <summary>True if the path is a tree file this bundle ships: a shape blob
        /// (.zgtree.bytes), a near/far atlas or a bark colour/normal texture of a
        /// <see cref="TreeLibrary"/> catalogue model. Meta, .st and .spm files and
        /// unknown assets return false.</summary>
        public static bool BundlesTreeFile(string path)
        {
            var p = path.Replace('\\', '/');
            string file = System.IO.Path.GetFileName(p);
            if (file.EndsWith(".meta") || file.EndsWith(".st") || file.EndsWith(".spm")) return false;
            foreach (var m in TreeLibrary.Catalog)
            {
                // Only the first catalogue model whose folder contains the path is checked. The
                // trailing slash keeps a folder from matching a sibling that shares its prefix.
                if (!p.StartsWith(m.Folder + "/")) continue;
                string stem = System.IO.Path.GetFileNameWithoutExtension(file);
                // ".zgtree" is stripped from the stem, so "x.zgtree.bytes" compares as "x" against
                // the atlas and bark names.
                if (stem.EndsWith(".zgtree")) stem = stem.Substring(0, stem.Length - ".zgtree".Length);
                if (file == TreeLibrary.BlobName(m.Model) + ".bytes") return true;   // shape blob
                return stem == TreeLibrary.NearAtlasName(m.Model)
                    || stem == TreeLibrary.FarAtlasName(m.Model)
                    || stem == m.BarkStem + "_Bark_Color"
                    || stem == m.BarkStem + "_Bark_Normal";
            }
            return false;
        }

        /// <summary>Kick the one-time async bundle load. Cheap and idempotent -
        /// call it from boot and on every spawn; <see cref="TryGet"/> pumps it.</summary>
        public static void EnsureLoading()
        {
            if (_kicked || Net.Headless) return;
            _kicked = true;

            // A missing file marks the load as done straight away, so callers stop pumping and
            // keep their proxies.
            if (!File.Exists(BundlePath))
            {
                _loaded = true;
                Debug.LogWarning($"[Characters] no bundle at {BundlePath} - every body falls back to its primitive proxy");
                return;
            }

            _bundleReq = AssetBundle.LoadFromFileAsync(BundlePath);
        }

        /// <summary>
        /// Block until the bundle is indexed, if loading has run at all. The async
        /// path (<see cref="TryGet"/>) is the no-hitch shape for gameplay; this
        /// synchronous finisher is for callers that need the bodies right now.
        /// </summary>
        public static void ForceLoadNow()
        {
            if (Net.Headless) return;
            if (!_kicked) EnsureLoading();
            if (_loaded) return;
            if (_bundleReq != null)
            {
                // Reading assetBundle before the request finishes makes Unity finish it
                // synchronously. That is what lets this path block instead of waiting for Pump.
                _bundle = _bundleReq.assetBundle;
                _bundleReq = null;
                if (_bundle == null) { _loaded = true; Debug.LogWarning("[Characters] bundle failed to open (forced) - every body falls back to its primitive proxy"); return; }
                // Any pending async asset request is dropped, and LoadAllAssets runs synchronously
                // in its place.
                _assetsReq = null;
                var all = _bundle.LoadAllAssets();
                Index(all);
                _loaded = true;
                Debug.Log($"[Characters] bundle loaded (forced): {BodyCount} bod(ies), {Clips.Count} clip(s), {Blobs.Count} blob(s)");
            }
            else if (_assetsReq != null)
            {
                var all = _assetsReq.allAssets;
                _assetsReq = null;
                Index(all);
                _loaded = true;
                Debug.Log($"[Characters] bundle loaded (forced): {BodyCount} bod(ies), {Clips.Count} clip(s), {Blobs.Count} blob(s)");
            }
        }

        /// <summary>The player body at a catalogue index, once the bundle is
        /// loaded; false while loading, out of range or missing.</summary>
        public static bool TryGetPlayer(int index, out CharacterBody body)
        {
            body = null;
            if (Net.Headless) return false;
            if (!_kicked) EnsureLoading();
            Pump();
            if (!_loaded) return false;
            if (index < 0 || index >= Players.Count) return false;
            body = Players[index];
            return body != null;
        }

        public static bool TryGetNpc(string model, out CharacterBody body)
        {
            body = null;
            if (Net.Headless || string.IsNullOrEmpty(model)) return false;
            if (!_kicked) EnsureLoading();
            Pump();
            if (!_loaded) return false;
            return Npcs.TryGetValue(model, out body);
        }

        public static int BodyCount => PaleBodies.Count + Players.Count + Npcs.Count;
        public static int ClipCount => Clips.Count;
        public static bool Loaded => _loaded;

        /// <summary>Drive the bundle's load machinery and conclude the load the
        /// tick it finishes.</summary>
        public static void Poll()
        {
            if (Net.Headless) return;
            if (!_kicked) EnsureLoading();
            Pump();
        }

        /// <summary>0..1 for a loading display, combining the bundle's two
        /// sequential halves (native bundle read 0-60%, then the asset load).
        /// 0 before the load starts.</summary>
        public static float Progress
        {
            get
            {
                if (_loaded) return 1f;
                // The bundle read counts for the first 60% and the asset load for the last 40%.
                // Halfway through the asset load reads 0.6 + 0.4 × 0.5 = 0.8.
                if (_bundleReq != null) return 0.6f * _bundleReq.progress;
                if (_assetsReq != null) return 0.6f + 0.4f * _assetsReq.progress;
                return 0f;
            }
        }

        private static void Pump()
        {
            // Once _loaded is set, nothing reloads, including after a failed open. Neither _kicked
            // nor _loaded is ever reset here.
            if (_loaded) return;

            if (_bundleReq != null && _bundleReq.isDone)
            {
                _bundle = _bundleReq.assetBundle;
                _bundleReq = null;
                if (_bundle == null)
                {
                    _loaded = true;
                    Debug.LogWarning("[Characters] bundle failed to open - every body falls back to its primitive proxy");
                    return;
                }

                // one async load of every asset in the bundle
                _assetsReq = _bundle.LoadAllAssetsAsync();
            }

            if (_assetsReq != null && _assetsReq.isDone)
            {
                var all = _assetsReq.allAssets;
                _assetsReq = null;
                Index(all);
                _loaded = true;
                Debug.Log($"[Characters] bundle loaded: {BodyCount} bod(ies), {Clips.Count} clip(s), {Blobs.Count} blob(s)");
            }
        }

        /// <summary>Index a resolved asset set into bodies / clips / blobs /
        /// textures / prefabs. Catalogue entries without a prefab are skipped
        /// (they stay proxies).</summary>
        private static void Index(UnityEngine.Object[] assets)
        {
            var prefabs = new Dictionary<string, GameObject>();
            var avatars = new Dictionary<string, Avatar>();
            var textures = new Dictionary<string, Texture2D>();
            foreach (var a in assets)
            {
                if (a == null) continue;
                // Clips named "__preview__" and clips of 0.01 s or less are left out of the clip
                // index.
                if (a is AnimationClip clip) { if (!clip.name.StartsWith("__preview__") && clip.length > 0.01f) Clips[clip.name] = clip; }
                else if (a is GameObject go) { prefabs[go.name] = go; Prefabs[go.name] = go; }
                else if (a is Avatar av) avatars[av.name] = av;
                else if (a is Texture2D tex) { textures[tex.name] = tex; Textures[tex.name] = tex; }
                else if (a is TextAsset ta) Blobs[ta.name] = ta.bytes;
            }

            // Players is cleared before it is refilled, so its indices match catalogue order among
            // player entries. That order is the one PickPlayerBody and PlayerBodyIndexFor count
            // in.
            Players.Clear();
            VisualFactory.OnArtLoaded();
            foreach (var c in Catalog)
            {
                if (!prefabs.TryGetValue(c.Model, out var prefab))
                {
                    // a player cut missing from the bundle keeps a null slot, so
                    // indices stay aligned with Catalog while that body falls back
                    // to its primitive proxy
                    if (c.Kind == CharacterKind.Player) Players.Add(null);
                    continue;
                }
                // The avatar name is the model name with "Avatar" appended, with no separator. For
                // example, "pale_female" looks up "pale_femaleAvatar".
                avatars.TryGetValue(c.Model + "Avatar", out var avatar);
                // fallback: read it back off the prefab's Animator
                if (avatar == null)
                {
                    var anim = prefab.GetComponent<Animator>();
                    if (anim != null) avatar = anim.avatar;
                }
                textures.TryGetValue(c.Model + "_albedo", out var albedo);
                textures.TryGetValue(c.Model + "_normal", out var normal);

                var body = new CharacterBody
                {
                    Kind = c.Kind, Sex = c.Sex, Model = c.Model,
                    ValueGain = c.ValueGain,
                    Prefab = prefab, Avatar = avatar, Albedo = albedo, Normal = normal,
                };
                if (c.Kind == CharacterKind.Player) Players.Add(body);
                else if (c.Kind == CharacterKind.Npc) Npcs[c.Model] = body;
                else PaleBodies[c.Sex] = body;
            }
        }
    }

    /// <summary>
    /// A scavengeable debris heap: each harvest yields a material from a fixed
    /// pool and shrinks the heap until it is used up.
    /// </summary>
    public class DebrisPile : MonoBehaviour, IInteractable
    {
        static readonly Ingredient[] YieldPool = {
            new Ingredient("wood_plank", 2), new Ingredient("scrap_metal", 1),
            new Ingredient("nails", 3), new Ingredient("stone_chunk", 2),
            new Ingredient("scrap", 3), new Ingredient("cloth", 1) };

        public string Id { get; private set; }
        public int UsesLeft { get; private set; }

        public static DebrisPile Attach(GameObject host, string id, int uses = 4)
        {
            var d = host.AddComponent<DebrisPile>();
            d.Id = id; d.UsesLeft = uses;
            WorldGenerator.Instance?.RegisterDebris(d);
            return d;
        }

        public string GetPrompt(Player player) => $"Scavenge debris ({UsesLeft} left)";

        public void Interact(Player player)
        {
            // This is only a client-side early out. ServerHarvest checks UsesLeft again on its
            // own.
            if (UsesLeft <= 0) return;
            player.Net?.CmdHarvestDebris(Id);
        }

        /// <summary>Authoritative harvest.</summary>
        public bool ServerHarvest(Inventory inv, Transform harvester, out string itemId, out int gained)
        {
            itemId = ""; gained = 0;
            if (UsesLeft <= 0) return false;
            UsesLeft--;
            // deterministic-ish yield: hash of map seed + id + depletion step
            int h = (WorldGenerator.Instance != null ? WorldGenerator.Instance.Seed : 0) * 31 ^ (Id.GetHashCode() + UsesLeft);
            var rng = new System.Random(h);
            var pick = YieldPool[rng.Next(YieldPool.Length)];
            // Next(0, 2) adds 0 or 1, so "nails" with a base of 3 gives 3 or 4.
            int amount = pick.count + rng.Next(0, 2);
            int added = inv.Add(pick.itemId, amount);
            // When the inventory takes nothing, the use is handed back, so a full inventory never
            // uses up the pile. itemId becomes null here, not the "" set on entry.
            if (added <= 0)
            {
                UsesLeft++; itemId = null;
                return false;
            }
            itemId = pick.itemId; gained = added;
            NoiseSystem.Emit(transform.position, GameConfig.NoiseScavenge, harvester);
            ProceduralAudio.Play(Sfx.MeleeHit, transform.position, 0.5f);
            ApplyDepletionVisual();
            return true;
        }

        void ApplyDepletionVisual()
        {
            // a shrinking trash heap: scale drops with depletion
            transform.localScale = Vector3.one * Mathf.Pow(0.88f, 4 - UsesLeft);
            // The short delay lets the harvest's sound and noise fire from a live object before it
            // goes.
            if (UsesLeft <= 0) Destroy(gameObject, 0.1f);
        }

        public void SetUsesFromSave(int uses)
        {
            UsesLeft = uses;
            // A saved count of zero or less removes the pile at once, with no delay and no sound.
            // Any other count takes the same scale as a live harvest.
            if (UsesLeft <= 0) Destroy(gameObject);
            else transform.localScale = Vector3.one * Mathf.Pow(0.88f, 4 - UsesLeft);
        }
    }
}
