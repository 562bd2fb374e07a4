using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// The local player's vitals. With server authority (host, solo) they drain and regenerate
    /// here and damage lands here; on a client the server feeds health, hunger, thirst and death,
    /// and only stamina stays local.
    /// </summary>
    public class PlayerStats : MonoBehaviour
    {
        /// <summary>No damage reaches any player while set (harness switch).</summary>
        public static bool Invulnerable { get; set; }

        public bool ServerAuthority { get; set; }
        public float Health { get; private set; } = GameConfig.MaxHealth;
        public float Hunger { get; private set; } = GameConfig.MaxHunger;
        public float Thirst { get; private set; } = GameConfig.MaxThirst;
        public float Stamina { get; private set; } = GameConfig.MaxStamina;
        public bool IsDead { get; private set; }

        int _spentFrame = -10;

        void Update()
        {
            float dt = Time.deltaTime;
            if (IsDead) return;
            // Stamina comes back only once a frame has passed without spending any.
            if (Time.frameCount - _spentFrame > 1) Stamina = Mathf.Min(GameConfig.MaxStamina, Stamina + GameConfig.StaminaRegen * dt);
            if (!ServerAuthority) return;
            // The same model as ServerCharacter.TickRemote: drain, starve per empty vital, or
            // regenerate while both needs stay above 55.
            Hunger = Mathf.Max(0f, Hunger - GameConfig.HungerPerSecond * dt);
            Thirst = Mathf.Max(0f, Thirst - GameConfig.ThirstPerSecond * dt);
            int empty = (Hunger <= 0f ? 1 : 0) + (Thirst <= 0f ? 1 : 0);
            if (empty > 0)
            {
                var character = GetComponent<NetPlayer>()?.Character;
                if (character == null || !character.Godmode) Damage(GameConfig.StarveDamagePerSecond * empty * dt, false);
            }
            else if (Hunger > GameConfig.RegenNeedsThreshold && Thirst > GameConfig.RegenNeedsThreshold)
                Health = Mathf.Min(GameConfig.MaxHealth, Health + GameConfig.RegenPerSecond * dt);
        }

        /// <summary>Spends stamina if there is that much; false leaves it untouched.</summary>
        public bool SpendStamina(float amount)
        {
            if (Stamina < amount) return false;
            Stamina -= amount;
            _spentFrame = Time.frameCount;
            return true;
        }

        public void TakeDamage(float amount, Transform source)
        {
            if (!ServerAuthority) return;
            Damage(amount, true);
        }

        void Damage(float amount, bool feedback)
        {
            if (IsDead || Invulnerable || amount <= 0f) return;
            Health = Mathf.Max(0f, Health - amount);
            if (feedback) ApplyServerDamageFeedback(amount);
            if (Health <= 0f) Die();
        }

        /// <summary>Death whatever the invulnerability.</summary>
        public void Kill()
        {
            if (IsDead) return;
            Health = 0f;
            Die();
        }

        void Die()
        {
            IsDead = true;
            GameManager.Instance?.OnPlayerDied();
        }

        public void Consume(ItemDef def)
        {
            if (def == null || IsDead) return;
            Hunger = Mathf.Min(GameConfig.MaxHunger, Hunger + Mathf.Max(0f, def.HungerRestore));
            Thirst = Mathf.Min(GameConfig.MaxThirst, Thirst + Mathf.Max(0f, def.ThirstRestore));
            if (def.HealthRestore > 0f) Heal(def.HealthRestore);
            PlayConsumeAudio(def);
        }

        public void Heal(float amount)
        {
            if (!IsDead) Health = Mathf.Min(GameConfig.MaxHealth, Health + amount);
        }

        public void RestoreFull()
        {
            if (IsDead) return;
            Health = GameConfig.MaxHealth;
            Hunger = GameConfig.MaxHunger;
            Thirst = GameConfig.MaxThirst;
            Stamina = GameConfig.MaxStamina;
        }

        /// <summary>The revive values ServerCharacter.Revive gives a remote player.</summary>
        public void ReviveAfterDeath()
        {
            IsDead = false;
            Health = 55f;
            Hunger = Mathf.Max(Hunger, 30f);
            Thirst = Mathf.Max(Thirst, 30f);
            Stamina = GameConfig.MaxStamina;
        }

        public void ApplyServerStats(float health, float hunger, float thirst, bool dead)
        {
            Health = health;
            Hunger = hunger;
            Thirst = thirst;
            if (dead) SetDeadFromServer();
            else IsDead = false;
        }

        public void SetDeadFromServer()
        {
            if (IsDead) return;
            Health = 0f;
            Die();
        }

        /// <summary>The feel of a hit: a grunt and a jolt of the camera. Health itself comes with
        /// the stats push.</summary>
        public void ApplyServerDamageFeedback(float amount)
        {
            if (Net.Headless) return;
            ProceduralAudio.PlayUI(Sfx.PlayerHurt, 0.8f);
            CameraShake.Add(Mathf.Clamp01(amount / 40f));
        }

        public void WriteSave(PlayerSave p)
        {
            p.health = Health;
            p.hunger = Hunger;
            p.thirst = Thirst;
            p.stamina = Stamina;
        }

        public void FromSave(PlayerSave p)
        {
            Health = p.health;
            Hunger = p.hunger;
            Thirst = p.thirst;
            Stamina = p.stamina;
            IsDead = Health <= 0f;
        }

        /// <summary>Drinks gulp, food and medicine chew.</summary>
        public static void PlayConsumeAudio(ItemDef def)
        {
            if (def == null || Net.Headless) return;
            ProceduralAudio.PlayUI(def.ThirstRestore > def.HungerRestore ? Sfx.Drink : Sfx.Eat, 0.8f);
        }
    }
}
