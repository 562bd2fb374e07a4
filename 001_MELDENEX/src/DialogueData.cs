/*
 * Describes branching conversations as data and stores them by tree and node. Each DialogueNode
 * holds text plus a list of DialogueOption choices. An option can jump to another node by id,
 * carry an Action and a Condition, or do both. Nothing here evaluates actions or conditions.
 * DialogueDatabase fills its nested dictionaries on the first GetNode call, and that call returns
 * null when either the tree or the node is missing. Node ids only need to be unique within their
 * own tree: Maria's and Dev's trees both use "start".
 */
using System.Collections.Generic;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// One choice shown under a node; an option may set both Action and NextNodeId, as the
    /// food-and-recruit choice does to reach "joined" after its action.
    /// </summary>
    public class DialogueOption
    {
        public string Label;
        public string NextNodeId;            // null = end of tree
        /// <summary>
        /// Defaults to None, so options that only navigate need not set it.
        /// </summary>
        public DialogueAction Action = DialogueAction.None;
        /// <summary>
        /// Defaults to None, meaning no requirement is attached.
        /// </summary>
        public DialogueCondition Condition = DialogueCondition.None;
    }

    public class DialogueNode
    {
        public string Id;
        public string Text;
        /// <summary>
        /// Pre-created so the object initializers below can use the Options = { ... } form, which
        /// adds into this existing list.
        /// </summary>
        public List<DialogueOption> Options = new List<DialogueOption>();
    }

    public static class DialogueDatabase
    {
        /// <summary>
        /// Outer key is the tree id, inner key the node id; null until the first GetNode builds it.
        /// </summary>
        static Dictionary<string, Dictionary<string, DialogueNode>> _trees;

        public static DialogueNode GetNode(string treeId, string nodeId)
        {
            EnsureBuilt();
            // Both ids must be non-null because Dictionary.TryGetValue throws on a null key; a
            // missing tree or node returns null without logging, unlike the item and piece
            // lookups.
            if (_trees.TryGetValue(treeId, out var t) && t.TryGetValue(nodeId, out var n)) return n;
            return null;
        }

        static void EnsureBuilt()
        {
            // Guard so the trees are built only once.
            if (_trees != null) return;
            _trees = new Dictionary<string, Dictionary<string, DialogueNode>>();

            // ---------------- MARIA — Waystation trader ----------------
            const string MariaTree = "maria";
            // Maria's nodes form a loop around "start": the lore, lore2 and advice branches all
            // lead back there, and only the trade and end actions leave the tree.
            AddTree(MariaTree,
                new DialogueNode { Id="start",
                    Text = "Easy there — hands where I can see them. ...You're new. This is the Waystation. Neutral ground, Free Companies rules: no blades out, no debts unpaid. You buying or selling?",
                    Options = {
                        new DialogueOption{ Label="Let's trade.", Action=DialogueAction.OpenTrade },
                        new DialogueOption{ Label="What is this place?", NextNodeId="lore" },
                        new DialogueOption{ Label="Any advice for the area?", NextNodeId="advice" },
                        new DialogueOption{ Label="Just passing through.", Action=DialogueAction.End },
                    }},
                new DialogueNode { Id="lore",
                    Text = "Used to be a gas station. Now it's the only place in twenty miles where nobody's allowed to shoot anybody. Fifteen years since the Pale washed over everything, and trade routes are the closest thing to civilization left. I keep this one lit.",
                    Options = {
                        new DialogueOption{ Label="Who are the Free Companies?", NextNodeId="lore2" },
                        new DialogueOption{ Label="Back.", NextNodeId="start" },
                    }},
                new DialogueNode { Id="lore2",
                    Text = "Traders, couriers, a few honest mercenaries. We believe the day people stop moving and talking to each other is the day the Pale actually win. Grand philosophy. Mostly it means I count nails for a living.",
                    Options = {
                        new DialogueOption{ Label="Back.", NextNodeId="start" },
                    }},
                new DialogueNode { Id="advice",
                    Text = "Three things. One: Kruger's crew squats southwest — pay them or avoid them, your call, but don't trust them. Two: there's a kid holed up in the old Hendricks place southeast. Won't talk to me. Might talk to someone with food. Three: the Pale hear everything. Build in daylight, and never fire a gun you don't have to.",
                    Options = {
                        new DialogueOption{ Label="Thanks.", NextNodeId="start" },
                    }});

            // ---------------- DEV — the recruit stranger ----------------
            const string DevTree = "dev";
            // One tree holds two entry points: "start" for the recruitment exchange and
            // "companion" for the menu used afterward; the first reply in "start" carries the
            // NotRecruited condition and the recruit choice carries HasFood.
            AddTree(DevTree,
                new DialogueNode { Id="start",
                    Text = "STOP. Don't— don't come closer. I've got a bar and nothing to lose. ...You're not one of Kruger's. They don't knock.",
                    Options = {
                        new DialogueOption{ Label="Easy. I'm nobody's. Just a survivor.", NextNodeId="wary2", Condition=DialogueCondition.NotRecruited },
                        new DialogueOption{ Label="I'll leave you be.", Action=DialogueAction.End },
                    }},
                new DialogueNode { Id="wary2",
                    Text = "Then you know how it is. I haven't eaten in two days. Rain barrel's dry. I can swing this bar, I can keep watch, I can fix things — I just can't do it alone anymore. Nobody can, whatever they tell themselves.",
                    Options = {
                        new DialogueOption{ Label="[Give food] Come with me. We'll figure it out.", Action=DialogueAction.GiveFoodAndRecruit, NextNodeId="joined", Condition=DialogueCondition.HasFood },
                        new DialogueOption{ Label="I'll come back with food.", Action=DialogueAction.End },
                    }},
                new DialogueNode { Id="joined",
                    Text = "...You didn't have to do that. Name's Dev. I watch your back, you watch mine — that's the whole contract. Lead on.",
                    Options = {
                        new DialogueOption{ Label="Welcome aboard, Dev.", Action=DialogueAction.End },
                    }},
                // ---------------- DEV — companion menu ----------------
                new DialogueNode { Id="companion", Text="What do you need?",
                    Options = {
                        new DialogueOption{ Label="Follow me.", Action=DialogueAction.SetFollow },
                        new DialogueOption{ Label="Wait here.", Action=DialogueAction.SetWait },
                        new DialogueOption{ Label="How are you holding up?", NextNodeId="flavor" },
                        new DialogueOption{ Label="Nothing right now.", Action=DialogueAction.End },
                    }},
                new DialogueNode { Id="flavor",
                    Text = "Better. Full stomach changes the math on everything. ...I had people, before the Hendricks place. If we build something, let's make it the kind of place they'd have walked to.",
                    Options = {
                        new DialogueOption{ Label="We will.", NextNodeId="companion" },
                    }});
        }

        /// <summary>
        /// Nodes are passed as params, so a tree is declared in one call.
        /// </summary>
        static void AddTree(string treeId, params DialogueNode[] nodes)
        {
            var d = new Dictionary<string, DialogueNode>();
            // A repeated node id overwrites the earlier node, leaving only the last one reachable.
            foreach (var n in nodes) d[n.Id] = n;
            // Reusing a tree id replaces that whole tree rather than merging the two.
            _trees[treeId] = d;
        }
    }
}
