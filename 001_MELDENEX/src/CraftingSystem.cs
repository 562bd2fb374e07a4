using System;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.UI;

namespace MELDENEX
{
    // Crafting is a table of recipes, NOT hardcoded buttons. Listing a recipe here is the whole
    // cost of adding a craftable thing.
    //
    // WHY a parameter and not a boolean: the same station rule runs on the server (ServerCraft) and on the
    // client (CanCraft, which drives the button), and a client that could not see the station would grey out
    // a craft the server is about to approve.
    public static class CraftingSystem
    {
        /// <summary>
        /// This is the distance in world units within which a campfire or workbench counts as
        /// present.
        /// </summary>
        public const float StationRange = 4f;

        public static bool IsStationSatisfied(Recipe recipe, Vector3 playerPos)
        {
            switch (recipe.Station)
            {
                // A recipe whose Station is neither campfire nor workbench needs no station.
                case CraftStation.Campfire: return CampfireBehaviour.AnyNear(playerPos, StationRange);
                case CraftStation.Workbench: return WorkbenchBehaviour.AnyNear(playerPos, StationRange);
                default: return true;
            }
        }

        public static bool CanCraft(Recipe recipe, Player player, out string reason)
        {
            if (!IsStationSatisfied(recipe, player.transform.position))
            {
                // Any other unsatisfied station is reported as a workbench, since only those two
                // can fail here.
                reason = recipe.Station == CraftStation.Campfire ? "needs a campfire" : "needs a workbench";
                return false;
            }
            // The client check only decides the button, and the server repeats every test in
            // ServerCraft.
            if (!player.Inventory.Has(recipe.Ingredients)) { reason = "missing materials"; return false; }
            reason = null;
            return true;
        }

        public static bool Craft(Recipe recipe, Player player)
        {
            if (player == null || player.Net == null) return false;
            // Only the recipe index crosses the network, so a recipe not in RecipeDatabase cannot
            // be crafted.
            int index = RecipeDatabase.IndexOf(recipe);
            if (index < 0) return false;
            return player.Net.CmdCraft(index);
        }

        // Server side.
        public static bool ServerCraft(Recipe recipe, ServerCharacter who, out string reason)
        {
            if (!IsStationSatisfied(recipe, who.Position))
            {
                reason = recipe.Station == CraftStation.Campfire ? "needs a campfire" : "needs a workbench";
                return false;
            }
            if (who.Inv == null || !who.Inv.Has(recipe.Ingredients)) { reason = "missing materials"; return false; }

            // Ingredients are consumed only after both checks pass, so a refused craft takes
            // nothing.
            who.Inv.ConsumeAll(recipe.Ingredients);

            // Same rule as pickups — a full inventory keeps what fits and puts the rest on the ground.
            int added = who.Inv.Add(recipe.OutputItemId, recipe.OutputCount);
            // Add returns the count that fit, so spilled is the remainder, e.g. output 5
            // with 3 fitting drops 2.
            int spilled = recipe.OutputCount - added;
            if (spilled > 0) NetPickup.ServerSpawn(who.Position + Vector3.up * 0.5f + Vector3.forward * 0.8f, recipe.OutputItemId, spilled);
            reason = null;
            return true;
        }
    }
}
