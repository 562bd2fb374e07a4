using System.Collections.Generic;

namespace MELDENEX
{
    /// <summary>The server's roll of recruited companions.</summary>
    public static class RecruitmentSystem
    {
        static readonly List<SurvivorNPC> Companions = new List<SurvivorNPC>();

        /// <summary>A companion restored from a save may register again; it is listed once.</summary>
        public static void Register(SurvivorNPC npc)
        {
            if (npc != null && !Companions.Contains(npc)) Companions.Add(npc);
        }

        public static void Unregister(SurvivorNPC npc) => Companions.Remove(npc);
    }
}
