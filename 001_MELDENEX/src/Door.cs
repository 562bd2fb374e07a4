/*
 * Opens and closes a door leaf by swinging its hinge object, and keeps the nav mesh in step with
 * its state. Create builds a pivot at the hinge with the leaf offset half a width from it, so a
 * turn about the pivot's local Y swings the leaf like a real door. Interact picks one of three
 * routes: a command to the owning structure's shell, a command carrying the world door id from a
 * non-server, or a local Toggle. SetOpen records the new state at once. Update then eases the
 * visible angle toward it, and the server spreads the change through noise and a broadcast.
 */
using UnityEngine;
using UnityEngine.AI;

namespace MELDENEX
{
    /// <summary>
    /// A hinged door leaf you walk up to and open by interaction. While it
    /// is shut, its NavMeshObstacle carves the nav mesh so agents route
    /// around it.
    /// </summary>
    public class Door : MonoBehaviour, IInteractable
    {
        public NetStructure CommandShell;

        public int WorldDoorId = -1;

        private Transform _hinge;
        private float _targetAngle;
        private float _currentAngle;
        private NavMeshObstacle _obstacle;
        private Quaternion _initialRot = Quaternion.identity;

        public bool IsOpen { get; private set; }

        public static Door Create(Transform parent, Vector3 hingeLocalPos, Quaternion localRot, float width, float height, Color color)
        {
            GameObject go = new GameObject("Door");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = hingeLocalPos;
            // The rotation must be set before AddComponent, because Awake runs inside that call
            // and stores localRotation as the closed pose that Update turns from.
            go.transform.localRotation = localRot;
            Door door = go.AddComponent<Door>();

            GameObject leaf = VisualFactory.Box(go.transform, new Vector3(width * 0.5f, 0f, 0f), new Vector3(width, height, 0.1f), color, "Leaf", true, false);
            door._hinge = go.transform;
            door._obstacle = leaf.AddComponent<NavMeshObstacle>();
            door._obstacle.carving = true;
            // Carving stays on while the obstacle moves, so the carved hole updates as the door
            // itself changes state.
            door._obstacle.carveOnlyStationary = false;
            door._obstacle.shape = NavMeshObstacleShape.Box;
            door._obstacle.size = new Vector3(1f, 1f, 1.4f);
            VisualFactory.SetLayerRecursive(go, GameConfig.LayerCharacters);
            return door;
        }

        public string GetPrompt(Player player) => this.IsOpen ? "Close door" : "Open door";

        public void Interact(Player player)
        {
            if (this.CommandShell != null)
            {
                // When a command shell is set, this side never changes the door directly; the
                // state arrives later through the structure's sync.
                player.Net?.CmdToggleDoor(this.CommandShell);
            }
            else if (this.WorldDoorId >= 0 && !Net.ServerRole)
            {
                player.Net?.CmdToggleWorldDoor(this.WorldDoorId);
            }
            else
            {
                this.Toggle();
            }
        }

        public void Toggle() => this.SetOpen(!this.IsOpen, false);

        /// <summary>
        /// A repeated request for the current state returns here with no sound, carving change or
        /// broadcast, so duplicates are harmless.
        /// </summary>
        public void SetOpen(bool open, bool fromSync = false, bool quiet = false)
        {
            if (this.IsOpen == open)
            {
                return;
            }

            this.IsOpen = open;
            this._targetAngle = this.IsOpen ? 105f : 0f;
            // A state that was already there when this side learned it makes no sound.
            if (!quiet) ProceduralAudio.Play(Sfx.Door, this.transform.position, 0.6f);
            if (this._obstacle != null)
            {
                // An open door stops carving, so agents can path through the doorway; a shut one
                // carves it out.
                this._obstacle.carving = !this.IsOpen;
            }

            // Changes that came from sync, and any change made on a non-server, stop here, so only
            // the server emits noise and rebroadcasts and no echo loop forms.
            if (fromSync || !Net.ServerRole)
            {
                return;
            }

            NoiseSystem.Emit(this.transform.position, 10f, this.transform);
            BuiltStructure structure = this.GetComponentInParent<BuiltStructure>();
            if (structure != null)
            {
                NetStructureSync.OnDoorStateChanged(structure, this.IsOpen);
            }
            else if (this.WorldDoorId >= 0)
            {
                NetWorld.Instance?.ServerBroadcastWorldDoor(this.WorldDoorId, this.IsOpen);
            }
        }

        private void Awake()
        {
            this._initialRot = this.transform.localRotation;
        }

        private void Update()
        {
            if (Mathf.Approximately(this._currentAngle, this._targetAngle))
            {
                return;
            }

            // At 240 degrees per second, a full swing from 0 to 105 degrees takes about 0.44 s.
            this._currentAngle = Mathf.MoveTowards(this._currentAngle, this._targetAngle, 240f * Time.deltaTime);
            this._hinge.localRotation = Quaternion.Euler(0f, this._currentAngle, 0f) * this._initialRot;
        }
    }
}
