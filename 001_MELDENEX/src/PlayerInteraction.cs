using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// Finds the interactable the player looks at (within reach, triggers such as water
    /// included), shows its prompt on the HUD and uses it on E.
    /// </summary>
    public class PlayerInteraction : MonoBehaviour
    {
        Player _player;
        string _shown;

        void Start() => _player = GetComponent<Player>();

        void Update()
        {
            if (_player == null || _player.Cam == null) return;
            bool free = !_player.IsDead && !UIManager.InputBlocked
                && (BuildingSystem.Instance == null || !BuildingSystem.Instance.InBuildMode);
            Vector3Int? fire = null;
            IInteractable target = free ? LookedAt(out fire) : null;
            // A null prompt means the thing has nothing to offer right now.
            string prompt = target != null ? target.GetPrompt(_player) : fire != null ? "Beat out the flames" : null;
            if (prompt != _shown)
            {
                _shown = prompt;
                HUDController.Instance?.SetPrompt(prompt);
            }
            if (prompt == null || !Input.GetKeyDown(KeyCode.E)) return;
            if (target != null) target.Interact(_player);
            else _player.Net?.CmdDouseCell(fire.Value.x, fire.Value.y, fire.Value.z);
        }

        /// <summary>The nearest interactable along the view ray. Solid things in front of it
        /// block; other triggers are seen through; the player's own colliders are skipped. A
        /// burning grid cell in front comes back in <paramref name="fire"/>.</summary>
        IInteractable LookedAt(out Vector3Int? fire)
        {
            fire = null;
            var eye = _player.Cam.transform;
            RaycastHit[] hits = Physics.RaycastAll(eye.position, eye.forward, GameConfig.InteractRange,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit h in hits)
            {
                if (h.transform.IsChildOf(transform)) continue;
                var it = h.collider.GetComponentInParent<IInteractable>();
                if (it != null) return it;
                if (GridSystem.IsGridCollider(h.collider) && GridSystem.CellFromHit(h.point, h.normal, out int x, out int y, out int z)
                    && Cell.IsBurning(GridSystem.Instance.Grid.Get(x, y, z)))
                    fire = new Vector3Int(x, y, z);
                if (!h.collider.isTrigger) break;
            }
            return null;
        }
    }
}
