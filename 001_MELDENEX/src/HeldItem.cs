using System;
using UnityEngine;

namespace MELDENEX
{
	/// <summary>
	/// What a character holds in the right fist, by equipped hotbar slot — shown on the
	/// local rig AND on every remote body, from the same code. The visual construction
	/// functions take visuals-only inputs and touch no gameplay state.
	/// </summary>
	public static class HeldItem
	{
		/// <summary>
		/// Every slot's item id, known or not, maps to a kind, and unknown ids fall back to Fists.
		/// </summary>
		public static HeldKind KindFor(int slot, Inventory inv) => KindForItem(PlayerCombat.SlotItemIdFor(slot, inv));

		/// <summary>Map an item id to the held-prop kind.</summary>
		public static HeldKind KindForItem(string itemId)
		{
			switch (itemId)
			{
				case "baseball_bat":  return HeldKind.Bat;
				case "spiked_bat":    return HeldKind.SpikedBat;
				case "pipe_pistol":   return HeldKind.Pistol;
				case "torch":         return HeldKind.Torch;
				case "hammer":        return HeldKind.Hammer;
				case "molotov":       return HeldKind.Molotov;
				default:              return HeldKind.Fists;   // fists or unknown id
			}
		}

		/// <summary>Torch and Molotov point overhand (flame up); everything else runs
		/// along the forearm.</summary>
		public static bool PointsUp(HeldKind kind) => kind == HeldKind.Torch || kind == HeldKind.Molotov;

		/// <summary>How far along the prop's +Y axis the handle sits from the palm.</summary>
		public static float HandleY(HeldKind kind)
		{
			// The offsets match the Y position of each prop's Build geometry (bat 0.12, torch and
			// hammer 0.05, molotov 0.02), so the handle lands in the palm.
			switch (kind)
			{
				case HeldKind.Bat:
				case HeldKind.SpikedBat:
					return 0.12f;
				case HeldKind.Torch:
				case HeldKind.Hammer:
					return 0.05f;
				case HeldKind.Molotov:
					return 0.02f;
				default:
					return 0f;
			}
		}

		public static bool HasLight(HeldKind kind) => PointsUp(kind);

		/// <summary>The shared prop model this kind uses, if any. Only the pistol has one.</summary>
		public static string BoughtModel(HeldKind kind) => kind == HeldKind.Pistol ? "item_pistol" : null;

		/// <summary>True while this kind's shared art is still pending and a stand-in is used
		/// (<see cref="ItemProp.ArtPending"/>).</summary>
		public static bool BuiltBeforeArt(HeldKind kind) => BoughtModel(kind) != null && ItemProp.ArtPending;

		/// <summary>World position of a held item's muzzle — the prop's Muzzle child if it
		/// has one, otherwise <see cref="MuzzleLocal"/> in the prop's space.</summary>
		public static Vector3 MuzzleWorld(Transform prop)
		{
			if (prop == null) return Vector3.zero;
			var mz = prop.Find("Muzzle");
			return mz != null ? mz.position : prop.TransformPoint(MuzzleLocal);
		}

		/// <summary>Local-space muzzle tip used for props that lack a Muzzle child.</summary>
		public static readonly Vector3 MuzzleLocal = new Vector3(0f, 0.09f, 0.45f);

		/// <summary>Plant a held prop in the wearer's right hand. Torch/molotov point up along
		/// the body's up axis; everything else runs along the forearm. Used by the local
		/// player's own rig AND remote bodies.</summary>
		public static bool PlaceInHand(Transform prop, HeldKind kind, PlayerAnimator anim, Transform body)
		{
			// body is not null-checked and is dereferenced right after this guard.
			if (prop == null || anim == null || anim.RightHand == null) return false;
			Vector3 worldUp = body.up;
			var fist = anim.RightHand;
			// The forearm direction comes from the two rig bones, falling back to the body's forward.
			var lowerArm = anim.RightLowerArm;
			Vector3 forearm = lowerArm != null ? (fist.position - lowerArm.position) : body.forward;
			// If the two bones overlap the direction is near zero and Normalize would give a zero
			// vector, so the body's forward is used instead.
			if (forearm.sqrMagnitude < 1e-6f) forearm = body.forward;
			forearm.Normalize();
			// Pistols, bat, hammer — forearm. Torch and molotov — vertical.
			Vector3 fwd = PointsUp(kind) ? worldUp : forearm;
			// Upward props take the body's forward as their up, so they don't face the same way as
			// worldUp.
			Vector3 up = PointsUp(kind) ? body.forward : worldUp;
			// LookRotation breaks down when fwd and up are nearly parallel, for example a forearm
			// pointing straight up, so body.right is used as the up vector then.
			if (Mathf.Abs(Vector3.Dot(fwd, up)) > 0.98f) up = body.right;
			Quaternion rot = Quaternion.LookRotation(fwd, up);
			// Grip: hand centre minus the handle offset along the prop's +Y axis.
			Vector3 worldOff = rot * (Vector3.up * HandleY(kind));
			// Example: a bat held with an upright rotation sits 0.12 below the grip centre, so its
			// handle lies in the fist.
			prop.SetPositionAndRotation(anim.RightGripCentre - worldOff, rot);
			return true;
		}

		/// <summary>Visuals for the weapon a character holds, under <paramref name="parent"/>.
		/// Returns the attached light, if any. No pickup/damage logic touched.</summary>
		public static Light Build(Transform parent, HeldKind kind, bool firstPerson)
		{
			Light attached = null;

			switch (kind)
			{
				case HeldKind.Bat:
				{
					VisualFactory.Box(parent, new Vector3(0f, 0.12f, 0.25f), new Vector3(0.05f, 0.05f, 0.8f), new Color(0.60f, 0.45f, 0.25f), "Bat", false, false);
					break;
				}
				case HeldKind.SpikedBat:
				{
					VisualFactory.Box(parent, new Vector3(0f, 0.12f, 0.25f), new Vector3(0.06f, 0.06f, 0.8f), new Color(0.5f, 0.3f, 0.2f), "Bat", false, false);
					VisualFactory.Box(parent, new Vector3(0f, 0.17f, 0.45f), new Vector3(0.12f, 0.02f, 0.12f), new Color(0.7f, 0.7f, 0.75f), "Spikes", false, false);
					break;
				}
				case HeldKind.Pistol:
				{
					// Shared prop model first; boxes as a stand-in when it can't be built.
					if (!ItemProp.TryBuild(parent, BoughtModel(kind)))
					{
						VisualFactory.Box(parent, new Vector3(0f, 0f, 0.10f), new Vector3(0.06f, 0.14f, 0.12f), new Color(0.28f, 0.30f, 0.34f), "Grip", false, false);
						VisualFactory.Box(parent, new Vector3(0f, 0.09f, 0.28f), new Vector3(0.05f, 0.05f, 0.34f), new Color(0.38f, 0.40f, 0.44f), "Barrel", false, false);
					}
					break;
				}
				case HeldKind.Torch:
				{
					VisualFactory.Box(parent, new Vector3(0f, 0.05f, 0.15f), new Vector3(0.05f, 0.05f, 0.45f), new Color(0.45f, 0.32f, 0.2f), "Stick", false, false);
					var flame = VisualFactory.Sphere(parent, new Vector3(0f, 0.12f, 0.38f), 0.14f, new Color(1f, 0.6f, 0.15f), "Flame", false, true);
					attached = flame.AddComponent<Light>();
					attached.type = LightType.Point;
					attached.color = new Color(1f, 0.62f, 0.25f);
					attached.range = 12f;
					var flicker = flame.AddComponent<FlickerLight>();
					flicker.BaseIntensity = 7f;
					break;
				}
				case HeldKind.Hammer:
				{
					VisualFactory.Box(parent, new Vector3(0f, 0.05f, 0.12f), new Vector3(0.04f, 0.04f, 0.40f), new Color(0.5f, 0.38f, 0.25f), "Handle", false, false);
					VisualFactory.Box(parent, new Vector3(0f, 0.10f, 0.30f), new Vector3(0.16f, 0.07f, 0.08f), new Color(0.5f, 0.5f, 0.55f), "Head", false, false);
					break;
				}
				case HeldKind.Molotov:
				{
					VisualFactory.Box(parent, new Vector3(0f, 0.02f, 0.16f), new Vector3(0.07f, 0.18f, 0.07f), new Color(0.35f, 0.45f, 0.30f), "Bottle", false, false);
					var rag = VisualFactory.Sphere(parent, new Vector3(0f, 0.14f, 0.16f), 0.05f, new Color(1f, 0.55f, 0.15f), "Rag", false, true);
					attached = rag.AddComponent<Light>();
					attached.type = LightType.Point;
					attached.color = new Color(1f, 0.6f, 0.2f);
					attached.range = 5f;
					var flicker = rag.AddComponent<FlickerLight>();
					flicker.BaseIntensity = 3f;
					break;
				}
			}

			// Covers every renderer under the parent, not only the ones just built, so no held
			// prop casts shadows.
			foreach (var r in parent.GetComponentsInChildren<Renderer>())
				r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

			return attached;
		}
	}
}
