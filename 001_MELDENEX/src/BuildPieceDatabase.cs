/*
 * Holds the fixed catalog of build pieces, created once on first use by EnsureBuilt, which every
 * public member calls before reading the shared static list and dictionary. The list keeps
 * declaration order, and IndexOf reports positions in that order. The dictionary serves id lookups
 * through Get. Piece sizes are computed from GameConfig's grid cell and wall height during that
 * first build. Afterward, any piece whose id KitStamps recognizes has its listed cost replaced by
 * KitStamps.CostFor.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>All buildable pieces. Boxes are placeholder geometry.</summary>
    public static class BuildPieceDatabase
    {
        /// <summary>
        /// Pieces in declaration order; a null value here is the "not built yet" signal that
        /// EnsureBuilt checks.
        /// </summary>
        static List<BuildPieceDef> _pieces;
        /// <summary>
        /// Id-to-definition index over the same objects as the list; a repeated Id would leave both
        /// entries in the list but only the later one reachable here.
        /// </summary>
        static Dictionary<string, BuildPieceDef> _byId;

        /// <summary>
        /// Hands out the built list itself behind a read-only interface, so its order matches what
        /// IndexOf returns.
        /// </summary>
        public static IReadOnlyList<BuildPieceDef> All { get { EnsureBuilt(); return _pieces; } }

        public static BuildPieceDef Get(string id)
        {
            EnsureBuilt();
            // The null check keeps a null id away from TryGetValue, which throws on null keys;
            // unknown or null ids log an error and yield null, so callers must handle null.
            if (id != null && _byId.TryGetValue(id, out var d)) return d;
            Debug.LogError($"[BuildPieceDatabase] Unknown piece id '{id}'");
            return null;
        }

        public static int IndexOf(BuildPieceDef def)
        {
            EnsureBuilt();
            // Linear scan comparing with ==; a definition that is not in the list, or null, falls
            // through to -1.
            for (int i = 0; i < _pieces.Count; i++) if (_pieces[i] == def) return i;
            return -1;
        }

        static void EnsureBuilt()
        {
            // Everything below runs once; later calls return here immediately.
            if (_pieces != null) return;
            // Read once at first build, so later changes to these config values do not resize
            // pieces already built; a wall, for example, becomes S wide, H tall and 0.18 thick.
            float S = GameConfig.BuildGridCell, H = GameConfig.BuildWallHeight;   // wall footprint and height
            // Two wood tints shared by the entries below: wood for walls and furniture, woodDk for
            // floors, roof, door and workbench.
            var wood = new Color(0.50f, 0.36f, 0.22f);
            var woodDk = new Color(0.40f, 0.29f, 0.18f);
            _pieces = new List<BuildPieceDef>
            {
                // ---- GROUND LINE (sit on TerrainGrid cells) ----
                new BuildPieceDef { Id="foundation", Name="Foundation", Desc="Level ground to build on.",
                    Cost=new[]{ new Ingredient("wood_plank",2) }, MaxHp=250,
                    Snap=SnapKind.GroundGrid, Size=new Vector3(S,0.25f,S), Tint=woodDk },
                // ---- EDGE LINE (boundaries between ground cells + door holes) ----
                new BuildPieceDef { Id="wall", Name="Wall", Desc="Keeps the outside out.",
                    Cost=new[]{ new Ingredient("wood_plank",2), new Ingredient("nails",2) }, MaxHp=180,
                    Snap=SnapKind.Edge, Size=new Vector3(S,H,0.18f), Tint=wood },
                new BuildPieceDef { Id="doorway", Name="Doorway", Desc="A wall with intentions.",
                    Cost=new[]{ new Ingredient("wood_plank",2), new Ingredient("nails",1) }, MaxHp=160,
                    Snap=SnapKind.Edge, Size=new Vector3(S,H,0.18f), Tint=wood },
                new BuildPieceDef { Id="window_wall", Name="Window Wall", Desc="See them coming.",
                    Cost=new[]{ new Ingredient("wood_plank",2), new Ingredient("nails",2) }, MaxHp=150,
                    Snap=SnapKind.Edge, Size=new Vector3(S,H,0.18f), Tint=wood },
                // A grid doorway is two 1-unit cells tall with the lintel at 2.0, so the leaf is 2.0 tall.
                new BuildPieceDef { Id="door", Name="Wooden Door", Desc="Openable. Barrable. Yours.",
                    Cost=new[]{ new Ingredient("wood_plank",1), new Ingredient("scrap_metal",1) }, MaxHp=120,
                    Snap=SnapKind.FreeSurface, Special=PieceSpecial.Door, Size=new Vector3(1.1f,2.0f,0.12f), Tint=woodDk },
                new BuildPieceDef { Id="roof", Name="Roof Panel", Desc="Rain is the least of it.",
                    Cost=new[]{ new Ingredient("wood_plank",2), new Ingredient("nails",1) }, MaxHp=140,
                    Snap=SnapKind.TopGrid, Size=new Vector3(S,0.18f,S), Tint=woodDk },
                // ---- FREE SURFACE ----
                new BuildPieceDef { Id="barricade", Name="Barricade", Desc="Fast planks over a gap. Buys time.",
                    Cost=new[]{ new Ingredient("wood_plank",1) }, MaxHp=90,
                    Snap=SnapKind.FreeSurface, Special=PieceSpecial.Barricade, Size=new Vector3(1.6f,1.7f,0.25f), Tint=wood },
                new BuildPieceDef { Id="spike_trap", Name="Spike Trap", Desc="The Pale don't watch their step.",
                    Cost=new[]{ new Ingredient("wood_plank",1), new Ingredient("nails",4) }, MaxHp=70,
                    Snap=SnapKind.GroundGrid, Special=PieceSpecial.SpikeTrap, Size=new Vector3(S,0.5f,S), Tint=new Color(.45f,.4f,.35f) },
                new BuildPieceDef { Id="campfire", Name="Campfire", Desc="Warmth, light, boiled water. And a beacon.",
                    Cost=new[]{ new Ingredient("stone_chunk",3), new Ingredient("wood_plank",2) }, MaxHp=80,
                    Snap=SnapKind.FreeSurface, Special=PieceSpecial.Campfire, Size=new Vector3(1.1f,0.5f,1.1f), Tint=new Color(.4f,.38f,.36f) },
                new BuildPieceDef { Id="workbench", Name="Workbench", Desc="Where scrap becomes intention.",
                    Cost=new[]{ new Ingredient("wood_plank",4), new Ingredient("scrap_metal",2), new Ingredient("nails",4) }, MaxHp=120,
                    Snap=SnapKind.FreeSurface, Special=PieceSpecial.Workbench, Size=new Vector3(1.8f,1.0f,0.9f), Tint=woodDk },
                new BuildPieceDef { Id="storage_crate", Name="Storage Crate", Desc="A place for everything you pried loose.",
                    Cost=new[]{ new Ingredient("wood_plank",3), new Ingredient("nails",2) }, MaxHp=100,
                    Snap=SnapKind.FreeSurface, Special=PieceSpecial.Storage, Size=new Vector3(1.0f,0.9f,1.0f), Tint=wood },
                new BuildPieceDef { Id="bed", Name="Bedroll & Frame", Desc="Claim a place in the world. Sets your respawn; sleep through the night.",
                    Cost=new[]{ new Ingredient("wood_plank",2), new Ingredient("cloth",4) }, MaxHp=90,
                    Snap=SnapKind.FreeSurface, Special=PieceSpecial.Bed, Size=new Vector3(1.0f,0.4f,2.0f), Tint=new Color(.5f,.45f,.5f) },
                new BuildPieceDef { Id="satchel_charge", Name="Satchel Charge", Desc="Demolition in a bag. Place, arm, and be somewhere else.",
                    Cost=new[]{ new Ingredient("gunpowder",3), new Ingredient("scrap",2), new Ingredient("cloth",1) }, MaxHp=40,
                    Snap=SnapKind.FreeSurface, Special=PieceSpecial.Satchel, Size=new Vector3(0.5f,0.32f,0.36f), Tint=new Color(.36f,.33f,.24f) },
            };
            // Built only after the list is complete so every piece is indexed.
            _byId = new Dictionary<string, BuildPieceDef>();
            foreach (var p in _pieces) _byId[p.Id] = p;
            // Runs after indexing; because the list and dictionary hold the same objects, a
            // replaced Cost is seen through Get as well as All.
            foreach (var p in _pieces)
                if (KitStamps.IsStamp(p.Id)) p.Cost = KitStamps.CostFor(p.Id);
        }
    }
}
