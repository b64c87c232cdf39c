// Stand-in for the host game's player controller as the plug-in calls it: movement and stamina,
// health and damage, the item slots. Written from the plug-in's calls.
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public Camera gameplayCamera;
        public string playerUsername = "Player";
        public ulong playerClientId, actualClientId;
        public bool isPlayerControlled, isPlayerDead, criticallyInjured;
        public CauseOfDeath causeOfDeath;
        public int health = 100;
        public float sprintMeter = 1f, movementSpeed = 4.6f, jumpForce = 13f, climbSpeed = 4f, grabDistance = 3f;
        public bool isSprinting, isCrouching, isClimbingLadder, inSpecialInteractAnimation;
        public bool isInHangarShipRoom, isInElevator, isInsideFactory;
        public bool isTypingChat, inTerminalMenu, disableMoveInput, disableLookInput, disableInteract;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public SkinnedMeshRenderer thisPlayerModel;
        public Transform headCostumeContainer, playerGlobalHead;
        public Light nightVision, helmetLight;
        public QuickMenuManager quickMenuManager;
        public InteractTrigger hoveringOverTrigger;

        // Walks with W/A/S/D, sprinting with Shift while there is stamina, unless typing, at the
        // terminal or with movement disabled; notes whether it stands in the ship's room.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (!isPlayerControlled || isPlayerDead) return;
            var room = StartOfRound.Instance != null ? StartOfRound.Instance.shipInnerRoomBounds : null;
            if (room != null)
            {
                Vector3 p = room.transform.InverseTransformPoint(transform.position) - room.center;
                isInHangarShipRoom = isInElevator = Mathf.Abs(p.x) <= room.size.x / 2f && Mathf.Abs(p.y) <= room.size.y / 2f && Mathf.Abs(p.z) <= room.size.z / 2f;
            }
            var kb = Keyboard.current;
            Vector3 move = Vector3.zero;
            if (!isTypingChat && !inTerminalMenu && !disableMoveInput)
            {
                if (kb.wKey.isPressed) move += Vector3.forward;
                if (kb.sKey.isPressed) move += Vector3.back;
                if (kb.aKey.isPressed) move += Vector3.left;
                if (kb.dKey.isPressed) move += Vector3.right;
            }
            isSprinting = move != Vector3.zero && kb.leftShiftKey.isPressed && sprintMeter > 0f;
            transform.position += transform.rotation * move.normalized * (movementSpeed * (isSprinting ? 2.25f : 1f) * Time.deltaTime);
        }

        // Stamina: drains while sprinting (full to empty in 5 s), refills otherwise (in 10 s).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate()
        {
            if (!isPlayerControlled || isPlayerDead) return;
            sprintMeter = Mathf.Clamp01(sprintMeter + (isSprinting ? -Time.deltaTime / 5f : Time.deltaTime / 10f));
        }

        // Dies at 0 health; below 10 it is critically injured.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
                                 int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (!isPlayerControlled || isPlayerDead) return;
            health = Mathf.Max(0, health - damageNumber);
            if (health == 0) { isPlayerDead = true; this.causeOfDeath = causeOfDeath; }
            else if (health < 10) MakeCriticallyInjured(true);
            if (HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(health, true);
        }

        public void MakeCriticallyInjured(bool enable) => criticallyInjured = enable;

        // Takes the item into the first free slot and holds it: it must be within reach of the
        // camera, and a slot free. The item held before goes into its pocket.
        public bool GrabObject(GrabbableObject g)
        {
            int slot = System.Array.FindIndex(ItemSlots, s => s == null);
            if (g == null || g.isHeld || !g.grabbable || isPlayerDead || slot < 0
                || Vector3.Distance(gameplayCamera.transform.position, g.transform.position) > grabDistance) return false;
            if (currentlyHeldObjectServer != null) currentlyHeldObjectServer.isPocketed = true;
            currentItemSlot = slot;
            ItemSlots[slot] = currentlyHeldObjectServer = g;
            g.playerHeldBy = this;
            g.isHeld = g.hasBeenHeld = g.heldByPlayerOnServer = true;
            g.isPocketed = false;
            g.transform.SetParent(transform, true);
            g.SetControlTipsForItem();
            return true;
        }

        // Drops the held item in front: on the ship when standing in it, else in the level.
        public void DiscardHeldObject()
        {
            var g = ReleaseHeld();
            if (g == null) return;
            g.isInShipRoom = g.isInElevator = isInHangarShipRoom;
            g.isInFactory = isInsideFactory;
            Transform parent = isInHangarShipRoom ? StartOfRound.Instance.elevatorTransform
                : RoundManager.Instance != null ? RoundManager.Instance.spawnedScrapContainer : null;
            // The container of a level left behind is destroyed: then no parent.
            g.transform.SetParent(parent != null ? parent : null, true);
            g.transform.position = transform.position + transform.forward * 0.6f + Vector3.up * 0.5f;
            g.fallTime = 0f;
        }

        public void DespawnHeldObject()
        {
            var g = ReleaseHeld();
            if (g != null) g.NetworkObject.Despawn(true);
        }

        GrabbableObject ReleaseHeld()
        {
            var g = currentlyHeldObjectServer;
            if (g == null) return null;
            ItemSlots[currentItemSlot] = currentlyHeldObjectServer = null;
            g.playerHeldBy = null;
            g.isHeld = g.heldByPlayerOnServer = g.isPocketed = false;
            if (HUDManager.Instance != null) HUDManager.Instance.ChangeControlTipMultiple(null);
            return g;
        }
    }
}
