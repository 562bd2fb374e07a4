/*
 * Runs the server side of a player's melee, ranged fire, reload, respawn and dev commands, and
 * sends results back to the owning client. Each public Cmd method takes one of two paths: on a
 * server or host it calls the matching Server method directly, and otherwise it forwards through
 * the matching Rpc method. Melee and ranged attacks cast physics rays from the given origin and
 * direction and sort the hits by distance. The nearest voxel-grid cell or damageable object then
 * decides the AttackOutcome. Dev commands are all gated by DevDenied and report back through
 * NotifyOwner or DenyOwner.
 */
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// The networked body each connected client owns. Carries synced cosmetics
    /// (name, body colour), the requested animation state and the held item,
    /// and runs the server side of combat, reload, respawn and dev commands.
    /// </summary>
    public partial class NetPlayer : NetworkBehaviour
    {
        /// <summary>
        /// Static registry shared by every NetPlayer instance in the process, not one list per
        /// object.
        /// </summary>
        public static readonly List<NetPlayer> All = new List<NetPlayer>();

        /// <summary>
        /// Synced from server to clients; held as readonly fields so the SyncVar objects themselves
        /// are never replaced, only their values.
        /// </summary>
        public readonly SyncVar<string> DisplayName = new SyncVar<string>();
        public readonly SyncVar<byte> BodyIndex = new SyncVar<byte>();
        public readonly SyncVar<byte> AnimState = new SyncVar<byte>();
        public readonly SyncVar<byte> Held = new SyncVar<byte>();

        // ---- Server-side melee --------------------------------------------

        private AttackOutcome ServerMelee(Vector3 origin, Vector3 dir, WeaponStats w, out string detail)
        {
            detail = null;
            // Stamina and noise are spent before any target is found, so a swing that hits nothing
            // still costs stamina and can be heard.
            Character.SpendStamina(GameConfig.MeleeStaminaCost);
            NoiseSystem.Emit(Character.Position, w.NoiseRadius, transform);

            bool gridHit;
            int gx, gy, gz;
            // FindMeleeTarget returns null whenever it reports a grid hit, so target and gridHit
            // are never both set.
            IDamageable target = FindMeleeTarget(origin, dir, w.Range, out gridHit, out gx, out gy, out gz);
            // The sphere cast can start past a block that sits right against the player. This
            // fallback checks the single cell 0.6 units along the swing, for example origin (4.9,
            // 1.5, 2.0) facing +x gives probe x 5.5 and cell (5, 1, 2).
            if (target == null && !gridHit && GridSystem.Instance != null)
            {
                Vector3 probe = origin + dir * 0.6f;
                int cx = Mathf.FloorToInt(probe.x), cy = Mathf.FloorToInt(probe.y), cz = Mathf.FloorToInt(probe.z);
                if (Cell.IsSolid(GridSystem.Instance.Grid.Get(cx, cy, cz))) { gridHit = true; gx = cx; gy = cy; gz = cz; }
            }
            if (MPSmokeHarness.IsRequested)
                Debug.Log($"[NetPlayer] melee: target={(target != null ? target.GetType().Name : "null")} " +
                          $"gridHit={gridHit} cell=({gx},{gy},{gz})");

            // A grid cell takes precedence over any object target, and the cell logic decides
            // between Hit, Miss and the repair outcomes.
            if (gridHit) return ServerMeleeGridCell(gx, gy, gz, w, ref detail);
            if (target == null) return AttackOutcome.Miss;

            // A hammer on a placed structure repairs it instead of damaging it. Any other weapon,
            // or a hammer on a non-structure damageable, falls through to TakeDamage.
            if (w.IsHammer && target is BuiltStructure repairStruct)
            {
                if (repairStruct.Hp >= repairStruct.MaxHp)
                { detail = $"{repairStruct.Def.Name} doesn't need repairs."; return AttackOutcome.RepairFull; }
                // One plank is spent per swing, and only after the full-health check, so swinging
                // at an undamaged structure costs nothing.
                if (!Character.Inv.Remove("wood_plank", 1))
                { detail = "Repairs need planks."; return AttackOutcome.RepairNoPlanks; }
                repairStruct.Repair(GameConfig.RepairPerPlank);
                ProceduralAudio.Play(Sfx.Place, repairStruct.transform.position, 0.7f);
                detail = $"Repaired {repairStruct.Def.Name} ({Mathf.RoundToInt(repairStruct.Hp)}/{Mathf.RoundToInt(repairStruct.MaxHp)}).";
                return AttackOutcome.Repaired;
            }
            target.TakeDamage(w.Damage, transform);
            return AttackOutcome.Hit;
        }

        private AttackOutcome ServerMeleeGridCell(int gx, int gy, int gz, WeaponStats w, ref string detail)
        {
            GridSystem grid = GridSystem.Instance;
            ushort cell = grid.Grid.Get(gx, gy, gz);
            // Only structural cells can be damaged or repaired here. A non-structural solid cell,
            // such as terrain, still counts as a Hit, which gives feedback without changing the
            // grid, and an empty cell is a Miss.
            if (!Cell.IsStructural(cell)) return Cell.IsSolid(cell) ? AttackOutcome.Hit : AttackOutcome.Miss;
            // Hammer repairs the exact cell; other weapons damage it.
            if (w.IsHammer)
            {
                GridSystem.CellRepairResult r = grid.ServerTryRepairCell(gx, gy, gz, Character, out string msg);
                detail = msg;
                switch (r)
                {
                    case GridSystem.CellRepairResult.Repaired:
                        ProceduralAudio.Play(Sfx.Place, new Vector3(gx + 0.5f, gy + 0.5f, gz + 0.5f), 0.7f);
                        return AttackOutcome.Repaired;
                    case GridSystem.CellRepairResult.AlreadyFull: return AttackOutcome.RepairFull;
                    case GridSystem.CellRepairResult.NoMaterials: return AttackOutcome.RepairNoPlanks;
                    // Any other repair result the grid reports is mapped to a plain Hit.
                    default: return AttackOutcome.Hit;
                }
            }
            grid.ServerDamageCell(gx, gy, gz, w.Damage, w.DmgType);
            return AttackOutcome.Hit;
        }

        private AttackOutcome ServerFireRanged(Vector3 origin, Vector3 dir, WeaponStats w)
        {
            int mag = Character.GetMagAmmo();
            // The magazine count lives on Character, and one round is spent before the ray is
            // cast, so a shot that hits nothing still uses ammo.
            if (mag <= 0) return AttackOutcome.NoAmmo;
            Character.SetMagAmmo(mag - 1);
            NoiseSystem.Emit(Character.Position, w.NoiseRadius, transform);

            bool hit = false;
            RaycastHit[] hits = Physics.RaycastAll(origin, dir, w.Range, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            // RaycastAll does not return hits in distance order, so they are sorted here so the
            // first blocking collider along the ray is the one that counts.
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit h in hits)
            {
                // Colliders under any NetPlayer root are skipped, so the shot passes through the
                // shooter and every other player body.
                if (IsPlayerRoot(h.transform)) continue;
                if (GridSystem.IsGridCollider(h.collider))
                {
                    GridSystem.CellFromHit(h.point, h.normal, out int gx, out int gy, out int gz);
                    GridSystem grid = GridSystem.Instance;
                    if (MPSmokeHarness.IsRequested)
                        Debug.Log($"[NetPlayer] ranged: grid cell ({gx},{gy},{gz}) value=0x{grid.Grid.Get(gx, gy, gz):X4}");
                    if (Cell.IsStructural(grid.Grid.Get(gx, gy, gz)))
                    { grid.ServerDamageCell(gx, gy, gz, w.Damage, w.DmgType); hit = true; }
                    // The first grid collider ends the shot whether or not its cell was
                    // structural. Only structural cells take damage, and other cells stop the
                    // bullet for free.
                    break; // terrain / unknown solids stop the shot
                }
                var dmg = h.collider.GetComponentInParent<IDamageable>();
                // Dead damageables and Player instances are passed over, so players are never
                // damaged by this path.
                if (dmg != null && !dmg.IsDead && !(dmg is Player))
                {
                    if (MPSmokeHarness.IsRequested)
                        Debug.Log($"[NetPlayer] ranged: damageable {dmg.GetType().Name} at {h.point}");
                    dmg.TakeDamage(w.Damage, transform); hit = true; break;
                }
                // A solid collider with no live damageable blocks the shot. Without this check the
                // ray would pass through props to targets behind them.
                if (!h.collider.isTrigger) break;
            }
            return hit ? AttackOutcome.FiredHit : AttackOutcome.Fired;
        }

        private IDamageable FindMeleeTarget(Vector3 origin, Vector3 dir, float range,
                                            out bool gridHit, out int gx, out int gy, out int gz)
        {
            gridHit = false; gx = gy = gz = 0;
            // A sphere of radius 0.45 makes melee forgiving of aim, unlike the thin ray used for
            // ranged fire.
            RaycastHit[] hits = Physics.SphereCastAll(origin, 0.45f, dir, range, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit h in hits)
            {
                if (IsPlayerRoot(h.transform)) continue;
                // The first grid collider along the sweep wins. Its cell is returned through the
                // out parameters and the object search stops.
                if (GridSystem.IsGridCollider(h.collider))
                {
                    GridSystem.CellFromHit(h.point, h.normal, out gx, out gy, out gz);
                    gridHit = true;
                    return null;
                }
                var dmg = h.collider.GetComponentInParent<IDamageable>();
                // Unlike ranged fire, non-damageable solid colliders do not end this loop, so
                // melee can reach a damageable behind a prop within range.
                if (dmg != null && !dmg.IsDead && !(dmg is Player)) return dmg;
            }
            return null;
        }

        /// <summary>
        /// Checks the top of the hierarchy, so a hit on any child collider of a player counts as
        /// that player.
        /// </summary>
        private static bool IsPlayerRoot(Transform t) =>
            t.root.GetComponent<NetPlayer>() != null;

        // ---- Reload (item-slot path) --------------------------------------

        public void CmdReload(int slot)
        {
            if (IsServerInitialized) ServerReload(slot);
            else RpcReload(slot);
        }

        private void ServerReload(int slot)
        {
            string itemId = PlayerCombat.SlotItemIdFor(slot, Character.Inv);
            var w = itemId != null ? ItemDatabase.Get(itemId)?.Weapon : null;
            // Reload needs a ranged weapon in the slot that the inventory still contains;
            // otherwise the request is ignored without feedback.
            if (w == null || !w.Ranged || Character.Inv.CountOf(itemId) <= 0) return;
            int mag = Character.GetMagAmmo();
            int space = w.MagSize - mag;
            if (space <= 0) return;
            // Only as many rounds as fit and as are carried are moved. For example, MagSize 8, mag
            // 3 and 2 rounds carried gives space 5, take 2 and a new mag of 5.
            int take = Mathf.Min(space, Character.Inv.CountOf(w.AmmoItemId));
            if (take <= 0) { NotifyOwner("No rounds left.", Sfx.None); return; }
            Character.Inv.Remove(w.AmmoItemId, take);
            Character.SetMagAmmo(mag + take);
            // A host-owned player is updated directly, and a remote owner is told through a target
            // RPC carrying the new magazine count.
            if (Owner != null && Owner.IsLocalClient) Player.Local?.Combat.OnReloadResult(mag + take);
            else if (Owner != null) TargetReloadResult(Owner, mag + take);
        }

        // ---- find-based combat actions ------------------------------------

        /// <summary>Client reports which hotbar slot the held item lives in.</summary>
        public void CmdReportEquipped(int slot)
        {
            if (IsServerInitialized) { if (Character != null) Character.EquippedSlot = slot; }
            else RpcReportEquipped(slot);
        }

        /// <summary>Server-authoritative respawn: revive the character at the bed
        /// or spawn, push the fresh stats and tell the owner where it landed.</summary>
        public void CmdRespawn()
        {
            if (IsServerInitialized) ServerRespawn();
            else RpcRespawn();
        }

        private void ServerRespawn()
        {
            // Respawn only happens for a dead character; repeated or stale requests do nothing.
            if (Character == null || !Character.IsDead) return;
            // Whether a bed exists and the landing position are read before Revive, and the owner
            // receives this same pair of values.
            bool bed = Character.Bed != null;
            Vector3 pos = ServerRespawnPosition();
            Character.Revive();
            // Forced so the revived health and other stats reach clients at once rather than
            // waiting for the next gated push.
            PushStats(force: true);
            if (Owner != null && Owner.IsLocalClient) Player.Local?.ApplyLocalRespawn(pos, bed);
            else if (Owner != null) TargetRespawned(Owner, pos, bed);
        }

        public Vector3 ServerRespawnPosition()
        {
            BuiltStructure bed = Character != null ? Character.Bed : null;
            // The bed position is raised 1.2 units and moved 0.8 units along the bed's forward
            // axis so the body lands beside it rather than inside it. Without a bed the world
            // spawn is used, or the origin if no world generator exists.
            if (bed != null) return bed.transform.position + Vector3.up * 1.2f + bed.transform.forward * 0.8f;
            return WorldGenerator.Instance != null ? WorldGenerator.Instance.PlayerSpawn : Vector3.zero;
        }

        // ---- owner feedback (called server-side from Character) -----------

        /// <summary>Stats are force-pushed at once and remote owners are told
        /// about the damage taken.</summary>
        public void ServerPushDamageFeedback(float amount)
        {
            PushStats(force: true);
            // A host's own player is not sent TargetDamaged; only remote owners get it.
            if (Owner != null && !Owner.IsLocalClient) TargetDamaged(Owner, amount);
        }

        public void ServerOnRemoteDied()
        {
            PushStats(force: true);
            if (Owner != null && !Owner.IsLocalClient) TargetDied(Owner);
        }

        // ---- smoke hook (only runs when MPSmokeHarness.IsRequested) -------

        /// <summary>Debug-only path: lets a smoke-test client order its own
        /// server-side death to exercise respawn.</summary>
        public void CmdSmokeKill()
        {
            if (IsServerInitialized) ServerSmokeKill();
            else RpcSmokeKill();
        }

        private void ServerSmokeKill()
        {
            // Checked again on the server, so the smoke-test kill does nothing unless the harness
            // is active on the server side.
            if (!MPSmokeHarness.IsRequested) return;
            Character?.Kill();
        }

        // ---- Dev tools (server-authoritative) -----------------------------
        // Gated refusal: one placement for every cheat. The server checks the
        // dev switch first — when off, nothing happens and the reason is sent
        // back to the owner.

        private bool DevDenied()
        {
            // Returns true when the command must be refused, after the reason has been sent to the
            // owner. Every dev handler below returns early on true.
            if (Net.DevTools) return false;
            DenyOwner("Dev tools are disabled on this server.");
            return true;
        }

        public bool CmdDevGive(string itemId, int count)
        {
            // Cleared before each request so that a reason read afterwards does not belong to an
            // earlier command.
            LastDenyReason = null;
            if (IsServerInitialized) return ServerDevGive(itemId, count);
            RpcDevGive(itemId, count);
            // On a client, true only means the request was sent; refusals arrive later through the
            // server's messages.
            return true;
        }

        private bool ServerDevGive(string itemId, int count)
        {
            if (DevDenied() || Character == null || Character.Inv == null) return false;
            if (!ItemDatabase.Has(itemId)) { DenyOwner($"No such item '{itemId}'."); return false; }
            // The count is clamped to 1..999, so 0 gives 1 and 5000 gives 999. Add reports how
            // many fit, and that count is what the message shows.
            int added = Character.Inv.Add(itemId, Mathf.Clamp(count, 1, 999));
            if (added <= 0) { DenyOwner("Inventory is full."); return false; }
            NotifyOwner($"[dev] +{added} {ItemDatabase.Get(itemId).Name}", Sfx.Pickup);
            return true;
        }

        public void CmdDevKit(byte kitIndex)
        {
            LastDenyReason = null;
            if (IsServerInitialized) ServerDevKit(kitIndex);
            else RpcDevKit(kitIndex);
        }

        private void ServerDevKit(byte kitIndex)
        {
            if (DevDenied() || Character == null || Character.Inv == null) return;
            // kitIndex is a byte, so only the upper bound needs checking against the kit table.
            if (kitIndex >= DevTools.Kits.Length) { DenyOwner("No such kit."); return; }
            DevTools.Kit k = DevTools.Kits[kitIndex];
            foreach ((string id, int n) in k.Items) Character.Inv.Add(id, n);
            NotifyOwner("[dev] " + k.Name + " added.", Sfx.Pickup);
        }

        /// <summary>Set the server's world clock.</summary>
        public void CmdDevSetHour(float hour)
        {
            LastDenyReason = null;
            if (IsServerInitialized) ServerDevSetHour(hour);
            else RpcDevSetHour(hour);
        }

        private void ServerDevSetHour(float hour)
        {
            if (DevDenied()) return;
            var tm = TimeManager.Instance;
            if (tm == null) return;
            // Wraps any value into [0, 24), so 26 becomes 2 and -1 becomes 23.
            hour = Mathf.Repeat(hour, 24f);
            // An hour not later than now steps to the next day.
            int day = tm.Day + (hour > tm.Hour + 0.01f ? 0 : 1);
            tm.SetTime(day, hour);
            NotifyOwner($"[dev] Clock set — Day {day}, {DevTools.FmtHour(hour)}.", Sfx.None);
        }

        /// <summary>Skip straight to the next day at the same hour.</summary>
        public void CmdDevAdvanceDay()
        {
            LastDenyReason = null;
            if (IsServerInitialized) ServerDevAdvanceDay();
            else RpcDevAdvanceDay();
        }

        private void ServerDevAdvanceDay()
        {
            if (DevDenied()) return;
            var tm = TimeManager.Instance;
            if (tm == null) return;
            tm.SetTime(tm.Day + 1, tm.Hour);
            // The day is read after SetTime, so the message shows the new day.
            NotifyOwner($"[dev] Day {tm.Day} — one day of weather applied.", Sfx.None);
        }

        /// <summary>Jump the clock to just before the next storm within a 60-day
        /// horizon.</summary>
        public void CmdDevJumpToStorm()
        {
            LastDenyReason = null;
            if (IsServerInitialized) ServerDevJumpToStorm();
            else RpcDevJumpToStorm();
        }

        private void ServerDevJumpToStorm()
        {
            if (DevDenied()) return;
            var tm = TimeManager.Instance;
            if (tm == null) return;
            int seed = TimeManager.WorldSeedSafe;
            // Searches up to 60 days ahead of the current day using the world seed; a negative
            // result means no storm was found.
            int day = DevTools.NextStormDay(seed, tm.Day, 60);
            if (day < 0) { DenyOwner("No storm on the 60-day horizon."); return; }
            float start = Weather.StormStartHour(seed, day);
            // Lands 15 minutes before the storm but never before 06:00. For example, a start of
            // 18.5 gives 18.25, and a start of 6.1 gives 6.0.
            tm.SetTime(day, Mathf.Max(6f, start - 0.25f));
            NotifyOwner($"[dev] Day {day} — storm {DevTools.FmtHour(start)}–{DevTools.FmtHour(start + GameConfig.StormDurationHours)}.", Sfx.None);
        }

        /// <summary>Spawn a specific Pale variant 10 m ahead of the caller, on
        /// nav-mesh ground. Refused in safe zones.</summary>
        public bool CmdDevSpawnPale(byte variant)
        {
            LastDenyReason = null;
            if (IsServerInitialized) return ServerDevSpawnPale(variant);
            RpcDevSpawnPale(variant);
            return true;
        }

        private bool ServerDevSpawnPale(byte variant)
        {
            if (DevDenied() || Character == null || Character.IsDead) return false;
            // Forward is flattened onto the ground plane. When the player faces almost straight up
            // or down, the flat vector is near zero, so world forward is used instead.
            Vector3 ahead = transform.forward;
            ahead.y = 0f;
            Vector3 probe = transform.position + (ahead.sqrMagnitude > 0.01f ? ahead.normalized : Vector3.forward) * 10f;
            // The safe-zone check uses the raw probe point 10 units ahead, before it is snapped to
            // the nav mesh.
            if (WorldGenerator.Instance != null && WorldGenerator.Instance.IsInSafeZone(probe))
            { DenyOwner("Can't spawn Pale inside a safe zone."); return false; }
            // Looks for walkable nav-mesh ground within 8 units of the probe and spawns at the
            // nearest point found.
            if (!UnityEngine.AI.NavMesh.SamplePosition(probe, out var hit, 8f, UnityEngine.AI.NavMesh.AllAreas))
            { DenyOwner("No walkable ground ahead."); return false; }

            // Out-of-range variant bytes are clamped to 2, so 7 spawns variant 2.
            PaleVariant v = (PaleVariant)Mathf.Clamp(variant, 0, 2);
            PaleZombie.Spawn(hit.position, v);
            NotifyOwner($"[dev] {v} Pale spawned ahead.", Sfx.None);
            return true;
        }

        public void CmdDevClearPale()
        {
            LastDenyReason = null;
            if (IsServerInitialized) ServerDevClearPale();
            else RpcDevClearPale();
        }

        private void ServerDevClearPale()
        {
            if (DevDenied()) return;
            int n = 0;
            // Live Pale are counted before ClearAll so the message reports how many were alive
            // when the command ran.
            foreach (var z in PaleZombie.All) if (z != null && !z.IsDead) n++;
            PaleDirector.Instance?.ClearAll();
            NotifyOwner($"[dev] Cleared {n} Pale.", Sfx.None);
        }

        /// <summary>Pause/resume ambient spawning without touching live Pale.</summary>
        public void CmdDevAmbientPale(bool on)
        {
            LastDenyReason = null;
            if (IsServerInitialized) ServerDevAmbientPale(on);
            else RpcDevAmbientPale(on);
        }

        private void ServerDevAmbientPale(bool on)
        {
            if (DevDenied()) return;
            // A static flag, so pausing affects ambient spawning for the whole server and not only
            // for this caller.
            PaleDirector.AmbientSpawningEnabled = on;
            NotifyOwner(on ? "[dev] Ambient Pale spawning RESUMED." : "[dev] Ambient Pale spawning PAUSED (live Pale unaffected).", Sfx.None);
        }

        /// <summary>Server-authoritative full restore for the caller (the client
        /// asks rather than setting its own values).</summary>
        public void CmdDevRestore()
        {
            LastDenyReason = null;
            if (IsServerInitialized) ServerDevRestore();
            else RpcDevRestore();
        }

        private void ServerDevRestore()
        {
            if (DevDenied() || Character == null) return;
            // Refused while dead so the full restore cannot stand in for the respawn path.
            if (Character.IsDead) { DenyOwner("You're dead — respawn first."); return; }
            Character.DevRestoreFull();
            // Forced push so the restored values reach clients at once.
            PushStats(force: true);
            NotifyOwner("[dev] Restored to full.", Sfx.UiClick);
        }

        /// <summary>Godmode: server-authoritative flag on Character, gated like
        /// every dev verb.</summary>
        public void CmdDevGodmode(bool on)
        {
            LastDenyReason = null;
            if (IsServerInitialized) ServerDevGodmode(on);
            else RpcDevGodmode(on);
        }

        private void ServerDevGodmode(bool on)
        {
            if (DevDenied() || Character == null) return;
            Character.Godmode = on;
            NotifyOwner(on ? "[dev] Godmode ON — damage ignored (hunger still drains)." : "[dev] Godmode OFF.", Sfx.None);
        }

        /// <summary>Teleport to a curated POI — server validates the index and
        /// the ground height, then orders the owner to pose onto it.</summary>
        public bool CmdDevTeleport(byte poi)
        {
            LastDenyReason = null;
            if (IsServerInitialized) return ServerDevTeleport(poi);
            RpcDevTeleport(poi);
            return true;
        }

        private bool ServerDevTeleport(byte poi)
        {
            if (DevDenied() || Character == null || Character.IsDead) return false;
            if (poi >= WorldGenerator.DevPois.Length) { DenyOwner("No such place."); return false; }
            (string Name, Vector3 Pos) p = WorldGenerator.DevPois[poi];
            Vector3 pos = p.Pos;
            // The POI is snapped to nav-mesh ground within 6 units and raised 0.3 units. If no
            // ground is found, the stored position is used unchanged.
            if (UnityEngine.AI.NavMesh.SamplePosition(pos, out var hit, 6f, UnityEngine.AI.NavMesh.AllAreas))
                pos = hit.position + Vector3.up * 0.3f;
            if (Owner != null && Owner.IsLocalClient) Player.Local?.Teleport(pos);
            else if (Owner != null) TargetPose(Owner, pos, transform.eulerAngles.y, 0f, false);
            NotifyOwner("[dev] Teleported to " + p.Name + ".", Sfx.None);
            return true;
        }

        /// <summary>Server-side horizontal range check against the character's
        /// position.</summary>
        private bool InRange(Vector3 target, float max)
        {
            if (Character == null) return false;
            Vector3 d = target - Character.Position;
            // Height is ignored and squared lengths are compared, avoiding a square root. For
            // example, with max 3 the offset (2, 5, 2) becomes (2, 0, 2), whose squared length 8
            // is within 9, so the target is in range.
            d.y = 0f;
            return d.sqrMagnitude <= max * max;
        }

        // ---- server stat broadcast (gated) --------------------------------

        private float _pushedHealth = -1f;
        private float _pushedHunger = -1f;
        private float _pushedThirst = -1f;

        /// <summary>Server-side item exclusivity: a lease lives only for the act
        /// it covers.</summary>
        private static readonly Dictionary<Inventory, NetPlayer> SrvLocks = new Dictionary<Inventory, NetPlayer>();
    }
}
