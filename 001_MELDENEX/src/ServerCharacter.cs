/*
 * Holds the server's view of one character: vitals, inventory, ammo, equipped slot, bed and
 * companion. When host-bound, each read and write forwards to Player.Local's stats, combat and
 * inventory. For a remote player, the private fields are the only copy; TickRemote, Damage, Heal,
 * ApplyConsume and Revive change them. WriteRecord and ApplyRecordRemote move this state to and
 * from a PlayerSave. A character saved while dead is written as already revived at the respawn
 * position.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MELDENEX
{
	/// <summary>The server's model of one character. For the listen host's own rig it's a thin
	/// view onto the real player; remote players keep their vitals, bag and mag ammo here.</summary>
	public class ServerCharacter
	{
		readonly NetPlayer _net;
		readonly bool _hostBound;
		readonly Inventory _inv;            // multiplayer only (host binds to the real rig inventory)
		bool _dead;                          // multiplayer only (host tracks via PlayerStats.IsDead)
		float _health = 100f, _hunger = 100f, _thirst = 100f, _stamina = 100f;

		// Settlement state that lives with the player.
		public int MagAmmo;
		/// <summary>
		/// Starts at 1, the slot GetEquippedSlot also reports for a host-bound character whose rig
		/// is gone.
		/// </summary>
		public int EquippedSlot = 1;
		public BuiltStructure Bed;
		public SurvivorNPC Companion;
		public bool WantsSleep;
		public bool Godmode;

		public ServerCharacter(NetPlayer net, bool hostBound)
		{
			_net = net;
			_hostBound = hostBound;
			if (!hostBound) _inv = new Inventory(24);
		}

		/// <summary>
		/// Null for remote characters and for the host when Player.Local is gone; host-bound
		/// members then fall back to full vitals or zero ammo, or do nothing.
		/// </summary>
		Player Rig => _hostBound ? Player.Local : null;
		public Inventory Inv => _hostBound ? Rig?.Inventory : _inv;
		public Vector3 Position => _net.transform.position;

		public float Health => _hostBound ? (Rig != null ? Rig.Stats.Health : 100f) : _health;
		public float Hunger => _hostBound ? (Rig != null ? Rig.Stats.Hunger : 100f) : _hunger;
		public float Thirst => _hostBound ? (Rig != null ? Rig.Stats.Thirst : 100f) : _thirst;
		public float Stamina => _hostBound ? (Rig != null ? Rig.Stats.Stamina : 100f) : _stamina;
		public bool IsDead => _hostBound ? (Rig != null && Rig.IsDead) : _dead;

		public int GetMagAmmo() => _hostBound ? (Rig != null ? Rig.Combat.MagAmmo : 0) : MagAmmo;
		public void SetMagAmmo(int value) { if (_hostBound) { if (Rig != null) Rig.Combat.MagAmmo = value; } else MagAmmo = value; }
		public int GetEquippedSlot() => _hostBound ? (Rig != null ? Rig.Combat.EquippedSlot : 1) : EquippedSlot;

		/// <summary>Remote players: drain hunger and thirst, recover stamina, starve or regenerate.</summary>
		public void TickRemote(float dt)
		{
			if (_hostBound || _dead) return;
			_hunger = Mathf.Max(0f, _hunger - GameConfig.HungerPerSecond * dt);
			_thirst = Mathf.Max(0f, _thirst - GameConfig.ThirstPerSecond * dt);
			_stamina = Mathf.Min(GameConfig.MaxStamina, _stamina + GameConfig.StaminaRegen * dt);
			// Counts empty needs, so with hunger and thirst both at 0 the damage is 2 ×
			// StarveDamagePerSecond × dt. Health regenerates only while both needs are above
			// RegenNeedsThreshold.
			int emptyVitals = (_hunger <= 0f ? 1 : 0) + (_thirst <= 0f ? 1 : 0);
			if (emptyVitals > 0) Damage(GameConfig.StarveDamagePerSecond * emptyVitals * dt);
			else if (_hunger > GameConfig.RegenNeedsThreshold && _thirst > GameConfig.RegenNeedsThreshold) _health = Mathf.Min(GameConfig.MaxHealth, _health + GameConfig.RegenPerSecond * dt);
		}

		public void Damage(float amount, Transform source = null, bool bypassInvulnerable = false)
		{
			if (Godmode && !bypassInvulnerable) return;
			// Any positive hit cancels a pending sleep request, for host and remote alike.
			if (amount > 0f) WantsSleep = false;
			if (_hostBound)
			{
				if (Rig == null) return;
				if (bypassInvulnerable) Rig.Stats.Kill();
				else Rig.Stats.TakeDamage(amount, source);
				return;
			}

			if (_dead) return;
			if (PlayerStats.Invulnerable && !bypassInvulnerable) return;
			_health -= amount;
			// _dead blocks later calls, so the death is reported once. Hits below 1 still lower
			// health but send no feedback.
			if (_health <= 0f) { _health = 0f; _dead = true; _net.ServerOnRemoteDied(); }
			else if (amount >= 1f) _net.ServerPushDamageFeedback(amount);
		}
		/// <summary>
		/// float.MaxValue plus the bypass flag ignores Godmode and the invulnerable flag; on the
		/// host it calls PlayerStats.Kill directly.
		/// </summary>
		public void Kill() => Damage(float.MaxValue, null, true);

		public void SpendStamina(float amount)
		{
			if (_hostBound) return;      // PlayerStats drains on its own tick for the local rig
			_stamina = Mathf.Max(0f, _stamina - amount);
		}

		public void ApplyConsume(ItemDef def)
		{
			if (_hostBound) { Rig?.Stats.Consume(def); return; }
			if (def.HungerRestore > 0f) _hunger = Mathf.Min(100f, _hunger + def.HungerRestore);
			if (def.ThirstRestore > 0f) _thirst = Mathf.Min(100f, _thirst + def.ThirstRestore);
			if (def.HealthRestore > 0f) Heal(def.HealthRestore);
		}

		public void Heal(float amount)
		{
			if (_hostBound) { Rig?.Stats.Heal(amount); return; }
			// A dead remote character cannot be healed; only Revive or a loaded record clears
			// _dead.
			if (!_dead) _health = Mathf.Min(100f, _health + amount);
		}

		/// <summary>Dev-menu recovery: fills all vitals of a living character.</summary>
		public void DevRestoreFull()
		{
			if (_hostBound) { Rig?.Stats.RestoreFull(); return; }
			if (_dead) return;
			_health = 100f;
			_hunger = 100f;
			_thirst = 100f;
			_stamina = 100f;
		}

		public void Revive()
		{
			if (_hostBound) { Rig?.Stats.ReviveAfterDeath(); return; }
			_dead = false;
			_health = 55f;
			_hunger = Mathf.Max(_hunger, 30f);
			_thirst = Mathf.Max(_thirst, 30f);
			_stamina = 100f;
		}

		/// <summary>Write vitals/inventory/body/bed reference into a save record.</summary>
		public void WriteRecord(PlayerSave p)
		{
			// If the host rig is gone, the else branch runs instead: Inv is then null, so an empty
			// item list is saved.
			if (_hostBound && Rig != null) { var r = SaveManager.BuildRecordFromLocalRig(); p.position = r.position; p.yaw = r.yaw; p.pitch = r.pitch; p.health = r.health; p.hunger = r.hunger; p.thirst = r.thirst; p.stamina = r.stamina; p.items = r.items; p.magAmmo = r.magAmmo; p.equippedSlot = r.equippedSlot; }
			else
			{
				p.position = _net.transform.position;
				p.yaw = _net.transform.eulerAngles.y;
				p.pitch = 0f;
				p.health = _health; p.hunger = _hunger; p.thirst = _thirst; p.stamina = _stamina;
				p.items = Inv != null ? Inv.ToSave() : new List<ItemStack>();
				p.magAmmo = MagAmmo; p.equippedSlot = EquippedSlot;
			}
			p.bodyIndex = _net.BodyCatalogIndex;
			// Stores the same values Revive applies. For example, a dead character with hunger 10
			// is saved with health 55, hunger 30 and the respawn position.
			if (IsDead)
			{
				p.health = 55f;
				p.hunger = Mathf.Max(p.hunger, 30f);
				p.thirst = Mathf.Max(p.thirst, 30f);
				p.stamina = 100f;
				p.position = _net.ServerRespawnPosition();
			}
			// -1 means no claimed bed.
			p.bedIndex = Bed != null ? BuildingSystem.Instance.SavedIndexOf(Bed) : -1;
		}

		/// <summary>Remote players: apply a restored record (vitals + bag + ammo).</summary>
		public void ApplyRecordRemote(PlayerSave p)
		{
			if (_hostBound || p == null) return;
			_health = p.health; _hunger = p.hunger; _thirst = p.thirst; _stamina = p.stamina;
			// A record with zero or negative health loads as dead.
			_dead = _health <= 0f;
			_inv.FromSave(p.items);
			MagAmmo = p.magAmmo;
			EquippedSlot = p.equippedSlot;
		}
	}
}
