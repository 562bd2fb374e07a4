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
            IInteractable target = free ? LookedAt() : null;
            // A null prompt means the thing has nothing to offer right now.
            string prompt = target?.GetPrompt(_player);
            if (prompt != _shown)
            {
                _shown = prompt;
                HUDController.Instance?.SetPrompt(prompt);
            }
            if (prompt != null && Input.GetKeyDown(KeyCode.E)) target.Interact(_player);
        }

        /// <summary>The nearest interactable along the view ray. Solid things in front of it
        /// block; other triggers are seen through; the player's own colliders are skipped.</summary>
        IInteractable LookedAt()
        {
            var eye = _player.Cam.transform;
            RaycastHit[] hits = Physics.RaycastAll(eye.position, eye.forward, GameConfig.InteractRange,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit h in hits)
            {
                if (h.transform.IsChildOf(transform)) continue;
                var it = h.collider.GetComponentInParent<IInteractable>();
                if (it != null) return it;
                if (!h.collider.isTrigger) break;
            }
            return null;
        }
    }
}
