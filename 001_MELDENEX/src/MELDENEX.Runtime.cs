/*
 * Declares the shared game enums, the two handshake broadcast structs and the damage and
 * interaction interfaces, and registers FishNet reader and writer delegates for those structs, for
 * byte arrays and for the NetStructure and NetPickup behaviours. The registrations run through
 * RuntimeInitializeOnLoadMethod, so they are bound before scene code sends or receives these
 * types. Each writer and its matching reader handle fields in the same order, and that shared
 * order is the wire format. Adding, removing or reordering a struct field means changing both
 * methods together.
 */
using FishNet.CodeGenerating;
using FishNet.Managing;
using FishNet.Serializing;
using FishNet.Transporting;
using MELDENEX;

namespace MELDENEX
{
    /// <summary>
    /// Carries a protocol number, a game version and a player id in one broadcast;
    /// WriteProtocolHello sends them as Int32, string, string in this order.
    /// </summary>
    public struct ProtocolHello : FishNet.Broadcast.IBroadcast
    {
        public int protocol;
        public string gameVersion;
        public string playerId;
    }
    /// <summary>
    /// Broadcast with a pass/fail outcome and a reason, plus both sides' protocol numbers and the
    /// server version; it is sent as bool, string, Int32, string, Int32.
    /// </summary>
    public struct ProtocolResult : FishNet.Broadcast.IBroadcast
    {
        public bool passed;
        public string reason;
        public int serverProtocol;
        public string serverVersion;
        public int clientProtocol;
    }
}

namespace MELDENEX
{
    /// <summary>
    /// Backed by byte so each value fits in a single byte; Air is the default value 0.
    /// </summary>
    public enum CellClass : byte { Air, Block, Sheet, Rubble }
    public enum CellMaterial : byte
    {
        Terrain, WoodSoft, WoodHard, Stone, Concrete, MetalLight, MetalHeavy, Composite
    }
    // 특수 배치물 표식. 기본은 None(일반).
    public enum PieceSpecial { None, Door, Campfire, Workbench, Storage, Bed, SpikeTrap, Barricade, Satchel }
}

namespace MELDENEX
{
    // 셀 두께 방향. 두께 축은 셋뿐이다.
    // plate = 바닥판(Y) · wallX/wallZ = 벽(두께가 X/Z 방향).
    public static class CellOrient
    {
        /// <summary>
        /// PlateY is a floor plate and WallX and WallZ are walls whose thickness runs along X or Z;
        /// Count matches these three constants and must stay in step if an axis is added.
        /// </summary>
        public const byte PlateY = 0, WallX = 1, WallZ = 2;
        public const int Count = 3;
    }

    public enum ItemCategory { Material, Food, Drink, Medical, Weapon, Ammo, Tool }
    public enum HeldKind : byte { Fists, Bat, SpikedBat, Pistol, Torch, Hammer, Molotov }

    public enum Faction { Player, Pale, Traders, Holdout, Bandits }
    public enum CharacterKind : byte { Pale, Player, Npc }

    public enum DamageType : byte { Blunt, Sharp, Ballistic, Explosive, Fire }

    public enum NetMode { Host, Server, Client }

    // 캐릭터코어 리그 선택 — variant=변종, sex=성별.
    public enum PaleVariant { Common, Fresh, Withered }
    public enum PaleSex : byte { Male, Female }

    // 감염체 애니 상태(1바이트).
    public enum PaleAnimState : byte { Idle, Walk, Investigate, Chase, Attack, Dead }

    public enum SnapKind { GroundGrid, Edge, TopGrid, FreeSurface }

    public enum Sfx
    {
        /// <summary>
        /// None is -1, so the first real sound, UiClick, gets value 0 and None falls outside the
        /// range of playable entries.
        /// </summary>
        None = -1,
        UiClick, Pickup, Eat, Drink, Craft,
        MeleeSwing, MeleeHit, Gunshot, DryFire, Reload,
        Place, StructureBreak, Door,
        PlayerHurt, PaleHit, PaleDeath, Footstep,
        Explosion, Creak, CollapseGroan, FireCrackle, FireWhoosh, GlassBreak, WindGust
    }
    public enum CraftStation { None, Campfire, Workbench }
    public enum DialogueCondition { None, HasFood, IsRecruited, NotRecruited }
    public enum DialogueAction { None, OpenTrade, GiveFoodAndRecruit, SetFollow, SetWait, End }

    // 런처 상태 — 플레이어가 보는 상태 라벨.
    public enum LauncherState
    {
        None,
        Ok,
        Offline,
        Skipped,
        OnlineBlocked
    }


    public interface IDamageable
    {
        void TakeDamage(float amount, UnityEngine.Transform source);
        bool IsDead { get; }
    }
    public interface IInteractable
    {
        string GetPrompt(Player player);
        void Interact(Player player);
    }
}

namespace FishNet.Serializing.Generated
{
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    public static class GeneratedWriters___Internal
    {
        [UnityEngine.RuntimeInitializeOnLoadMethod]
        private static void InitializeOnce()
        {
            // Each SetWrite binds the delegate that GenericWriter uses for that type; the readers
            // class must bind the matching reader or the type cannot make the round trip.
            GenericWriter<global::MELDENEX.ProtocolHello>.SetWrite(WriteProtocolHello);
            GenericWriter<global::MELDENEX.ProtocolResult>.SetWrite(WriteProtocolResult);
            GenericWriter<byte[]>.SetWrite(WriteByteArray);
            GenericWriter<global::MELDENEX.NetStructure>.SetWrite(WriteNetStructure);
            GenericWriter<global::MELDENEX.NetPickup>.SetWrite(WriteNetPickup);
        }
        public static void WriteProtocolHello(this Writer writer, global::MELDENEX.ProtocolHello value)
        {
            // The order of these calls is the wire order: Int32 protocol, then gameVersion, then
            // playerId, which ReadProtocolHello reads back in exactly this order.
            writer.WriteInt32(value.protocol);
            writer.WriteString(value.gameVersion);
            writer.WriteString(value.playerId);
        }
        public static void WriteProtocolResult(this Writer writer, global::MELDENEX.ProtocolResult value)
        {
            writer.WriteBoolean(value.passed);
            writer.WriteString(value.reason);
            writer.WriteInt32(value.serverProtocol);
            writer.WriteString(value.serverVersion);
            writer.WriteInt32(value.clientProtocol);
        }
        public static void WriteByteArray(this Writer writer, byte[] value) => writer.WriteArray<byte>(value);
        /// <summary>
        /// Behaviours are written as network references through WriteNetworkBehaviour, not as field
        /// values; the reader casts the returned NetworkBehaviour back, so a reference to a
        /// different behaviour type would fail that cast.
        /// </summary>
        public static void WriteNetStructure(this Writer writer, global::MELDENEX.NetStructure value) => writer.WriteNetworkBehaviour(value);
        public static void WriteNetPickup(this Writer writer, global::MELDENEX.NetPickup value) => writer.WriteNetworkBehaviour(value);
    }
}

namespace FishNet.Serializing.Generated
{
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    public static class GeneratedReaders___Internal
    {
        [UnityEngine.RuntimeInitializeOnLoadMethod]
        private static void InitializeOnce()
        {
            GenericReader<global::MELDENEX.ProtocolHello>.SetRead(ReadProtocolHello);
            GenericReader<global::MELDENEX.ProtocolResult>.SetRead(ReadProtocolResult);
            GenericReader<byte[]>.SetRead(ReadByteArray);
            GenericReader<global::MELDENEX.NetStructure>.SetRead(ReadNetStructure);
            GenericReader<global::MELDENEX.NetPickup>.SetRead(ReadNetPickup);
        }

        public static global::MELDENEX.ProtocolHello ReadProtocolHello(Reader reader)
        {
            return new global::MELDENEX.ProtocolHello
            {
                // Object initializer members are evaluated in textual order, so these reads take
                // values off the stream in the same order the writer put them on.
                protocol = reader.ReadInt32(),
                gameVersion = reader.ReadStringAllocated(),
                playerId = reader.ReadStringAllocated()

            };
        }
        public static global::MELDENEX.ProtocolResult ReadProtocolResult(Reader reader)
        {
            return new global::MELDENEX.ProtocolResult
            {
                // The five reads mirror WriteProtocolResult field by field: bool, string, Int32,
                // string, Int32.
                passed = reader.ReadBoolean(),
                reason = reader.ReadStringAllocated(),
                serverProtocol = reader.ReadInt32(),
                serverVersion = reader.ReadStringAllocated(),
                clientProtocol = reader.ReadInt32()
            };
        }
        public static byte[] ReadByteArray(Reader reader) => reader.ReadArrayAllocated<byte>();
        public static global::MELDENEX.NetStructure ReadNetStructure(Reader reader) => ((global::MELDENEX.NetStructure)reader.ReadNetworkBehaviour());
        public static global::MELDENEX.NetPickup ReadNetPickup(Reader reader) => ((global::MELDENEX.NetPickup)reader.ReadNetworkBehaviour());
    }
}

namespace FishNet.Serializing.Generated
{
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    public static class GeneratedComparers___Internal
    {
        [UnityEngine.RuntimeInitializeOnLoadMethod]
        private static void InitializeOnce()
        {
        }
    }
}
