/*
 * Builds and owns the local player's rig. AttachLocalRig adds a character controller, a camera
 * under a pivot and a shake holder, a 24-slot inventory and the stats, controller, interaction and
 * combat components. It then parents a visual body to the rig and publishes the result as Local.
 * OnDestroy clears Local only when the destroyed instance is still the published one. Respawning
 * goes through ApplyLocalRespawn, which teleports, revives the stats and clears the death state
 * and screen. Damage is forwarded to PlayerStats.
 */
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

namespace MELDENEX
{
	public class Player : MonoBehaviour, IDamageable
	{
		/// <summary>
		/// Set only by AttachLocalRig; null before the rig exists and after it is destroyed.
		/// </summary>
		public static Player Local { get; private set; }

		public Inventory Inventory { get; private set; }
		public PlayerStats Stats { get; private set; }
		public PlayerController Controller { get; private set; }
		public PlayerInteraction Interaction { get; private set; }
		public PlayerCombat Combat { get; private set; }

		public Camera Cam { get; private set; }
		public Transform CamPivot { get; private set; }
		public NetPlayer Net { get; private set; }
		public PlayerBodyHandle OwnBody { get; private set; }
		public bool IsDead => Stats != null && Stats.IsDead;

		/// <summary>Finish the local player rig: controller, camera, components and own body.</summary>
		public static Player AttachLocalRig(GameObject go)
		{
			go.layer = GameConfig.LayerCharacters;
			var cc = go.AddComponent<CharacterController>();
			cc.height = 1.65f;
			cc.radius = 0.35f;
			// The center is half the height, so the 1.65 m capsule runs from the transform's
			// origin at the feet up to 1.65.
			cc.center = new Vector3(0f, 0.825f, 0f);
			cc.slopeLimit = 50f;
			cc.stepOffset = 0.4f;

			var player = go.AddComponent<Player>();

			var pivot = new GameObject("CamPivot");
			pivot.transform.SetParent(go.transform, false);
			pivot.transform.localPosition = new Vector3(0f, 1.62f, 0f);
			player.CamPivot = pivot.transform;

			var shakeHolder = new GameObject("ShakeHolder");
			shakeHolder.transform.SetParent(pivot.transform, false);
			shakeHolder.AddComponent<CameraShake>();

			// The MainCamera tag lets Camera.main resolve to this camera.
			var camGo = new GameObject("Camera") { tag = "MainCamera" };
			camGo.transform.SetParent(shakeHolder.transform, false);
			var cam = camGo.AddComponent<Camera>();
			cam.fieldOfView = 68f;
			cam.nearClipPlane = 0.08f;
			cam.farClipPlane = 600f;
			camGo.AddComponent<AudioListener>();
			player.Cam = cam;
			PostFX.EnableCamera(cam);

			player.Inventory = new Inventory(24);

			player.Stats = go.AddComponent<PlayerStats>();
			player.Controller = go.AddComponent<PlayerController>();
			player.Interaction = go.AddComponent<PlayerInteraction>();
			player.Combat = go.AddComponent<PlayerCombat>();
			player.Net = go.GetComponent<NetPlayer>();
			player.Stats.ServerAuthority = MELDENEX.Net.ServerRole;   // set before Kill()/TakeDamage

			// Player-owned visual body, driven by the body catalog index, ground speed,
			// anim byte and held item.
			var net = player.Net;
			// Each delegate reads net or the controller when it is invoked, not when the body is
			// built, and falls back to -1 or 0 when either is missing.
			var body = VisualFactory.PlayerBody(
				go.transform.position,
				() => net != null ? net.BodyCatalogIndex : -1,
				"OwnBody",
				false,
				() => player.Controller != null ? player.Controller.GroundSpeed : 0f,
				() => net != null ? net.LocalAnimByte : (byte)0,
				owner: true,
				() => net != null ? net.Held.Value : (byte)0);
			body.transform.SetParent(go.transform, false);
			body.transform.localPosition = Vector3.zero;
			body.transform.localRotation = Quaternion.identity;
			player.OwnBody = body.GetComponent<PlayerBodyHandle>();

			Local = player;
			return player;
		}

		/// <summary>Shared local respawn path (bed or respawn point — either route ends here).</summary>
		public void ApplyLocalRespawn(Vector3 pos, bool usedBed)
		{
			Teleport(pos);
			Stats.ReviveAfterDeath();
			if (GameManager.Instance != null) GameManager.Instance.ClearLocalDeath();
			HUDController.Instance?.HideDeathScreen();
			HUDController.Instance?.PushMessage(
				usedBed ? "You wake up where you claimed a bed. The world kept moving."
					    : "You come to at the edge of the settlement road.");
		}

		void OnDestroy()
		{
			if (Local == this) Local = null;
		}

		public void Teleport(Vector3 position)
		{
			// While enabled, a CharacterController overrides direct position writes, so it is
			// switched off for the move and back on.
			var cc = GetComponent<CharacterController>();
			cc.enabled = false;
			transform.position = position;
			cc.enabled = true;
		}

		public void TakeDamage(float amount, Transform source) => Stats.TakeDamage(amount, source);

		void Update()
		{
			if (Input.GetKeyDown(KeyCode.T) && !UIManager.InputBlocked)
			{
				// Acts only when no UI blocks input and the NetPlayer reports a companion view.
				if (Net != null && Net.HasCompanionView) Net.CmdCompanionToggle();
			}
		}
	}
}
