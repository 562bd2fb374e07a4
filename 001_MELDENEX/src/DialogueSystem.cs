using System.Collections.Generic;

namespace MELDENEX
{
    /// <summary>
    /// The conversation in progress: which tree and node, who speaks, which options show and
    /// what picking one does. Created on first use; it owns the DialogueUI panel that shows it.
    /// Actions act on the server's NPC, so they take effect where that NPC lives (solo and host).
    /// </summary>
    public class DialogueSystem
    {
        static DialogueSystem _instance;
        public static DialogueSystem Instance => _instance ??= new DialogueSystem();

        public bool Active { get; private set; }
        public DialogueNode CurrentNode { get; private set; }
        public string SpeakerName { get; private set; }

        string _npcId, _treeId;
        bool _recruited;
        DialogueUI _ui;

        /// <param name="isOwnCompanion">The NPC is the asker's own companion: open its companion menu.</param>
        /// <param name="isRecruited">The NPC is recruited (the IsRecruited/NotRecruited conditions).</param>
        public void StartDialogue(string npcId, string treeId, string speakerName, bool isOwnCompanion, bool isRecruited)
        {
            // NPCs without a tree, such as bandits, have nothing to say.
            if (string.IsNullOrEmpty(treeId)) return;
            var node = (isOwnCompanion ? DialogueDatabase.GetNode(treeId, "companion") : null) ?? DialogueDatabase.GetNode(treeId, "start");
            if (node == null) return;
            _npcId = npcId; _treeId = treeId; _recruited = isRecruited;
            SpeakerName = speakerName; CurrentNode = node; Active = true;
            if (_ui == null && !Net.Headless) _ui = new DialogueUI(UIFactory.CreateCanvas("DialogueCanvas", 20).transform);
            _ui?.Show();
        }

        public List<DialogueOption> GetVisibleOptions()
        {
            var list = new List<DialogueOption>();
            if (CurrentNode == null) return list;
            foreach (var o in CurrentNode.Options) if (Passes(o.Condition)) list.Add(o);
            return list;
        }

        public void Choose(DialogueOption option)
        {
            if (!Active || option == null) return;
            var npc = NPCBase.FindById(_npcId) as SurvivorNPC;
            var player = Player.Local;
            switch (option.Action)
            {
                case DialogueAction.OpenTrade:
                    End();
                    player?.Net?.CmdOpenTradeLocal(npc);
                    return;
                case DialogueAction.GiveFoodAndRecruit:
                    string food = FoodIn(player != null ? player.Inventory : null);
                    if (npc == null || food == null || player.Net == null) { End(); return; }
                    player.Inventory.Remove(food, 1);
                    npc.Recruit(player.Net);
                    _recruited = true;
                    break;
                case DialogueAction.SetFollow: npc?.SetMode(SurvivorNPC.NpcMode.Follow); break;
                case DialogueAction.SetWait: npc?.SetMode(SurvivorNPC.NpcMode.Wait); break;
                case DialogueAction.End: End(); return;
            }
            var next = option.NextNodeId != null ? DialogueDatabase.GetNode(_treeId, option.NextNodeId) : null;
            if (next == null) { End(); return; }
            CurrentNode = next;
            _ui?.Refresh();
        }

        /// <summary>Closes the conversation and its panel.</summary>
        public void End()
        {
            Active = false;
            CurrentNode = null;
            _ui?.Hide();
        }

        bool Passes(DialogueCondition c)
        {
            switch (c)
            {
                case DialogueCondition.HasFood: return FoodIn(Player.Local != null ? Player.Local.Inventory : null) != null;
                case DialogueCondition.IsRecruited: return _recruited;
                case DialogueCondition.NotRecruited: return !_recruited;
                default: return true;
            }
        }

        /// <summary>The id of the first food item in the inventory, or null.</summary>
        static string FoodIn(Inventory inv)
        {
            if (inv == null) return null;
            foreach (var s in inv.Slots)
                if (s != null && ItemDatabase.Has(s.itemId) && ItemDatabase.Get(s.itemId).Category == ItemCategory.Food) return s.itemId;
            return null;
        }
    }
}
