// Stand-in for the game's player controller: health, stamina, weight, fear, footsteps, inventory and the input handlers the mod patches.
using System.Collections;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff
{
    /// <summary>
    /// Simulates one player on its own machine. Update and LateUpdate run their movement, sprint
    /// meter, exhaustion, sinking, fear, drowning and footstep logic only for the owner of a
    /// controlled, living player, and footsteps reach enemies through
    /// RoundManager.PlayAudibleNoise. Damage flows through DamagePlayer into KillPlayer, which
    /// empties every slot through Drop. Grabbing casts a ray from gameplayCamera, waits
    /// grabObjectAnimationTime in a coroutine, then fills the first free slot; slot 50 stands for
    /// ItemOnlySlot throughout.
    /// </summary>
    public class PlayerControllerB : NetworkBehaviour, IHittable
    {
        public ulong playerClientId, actualClientId, playerSteamId;
        public string playerUsername = "Player";
        public bool isPlayerControlled, isPlayerDead, hasBegunSpectating, sentPlayerValues;
        public CauseOfDeath causeOfDeath;
        public int health = 100;
        public bool criticallyInjured;

        public float sprintMeter = 1f, sprintTime = 11f;
        public bool isSprinting, isExhausted, isCrouching;
        private bool isWalking;
        public Vector2 moveInputVector;
        public float movementSpeed = 4.6f, jumpForce = 13f, climbSpeed = 4f, grabDistance = 3f;
        public float carryWeight = 1f;
        public int isMovementHindered;
        public float hinderedMultiplier = 1f;
        public bool isSinking;
        public float sinkingValue, sinkingSpeedMultiplier;
        public float slipperyFloor;
        public bool jetpackControls;
        public float fallValue;
        public bool takingFallDamage;
        private float footstepTimer;

        public bool isUnderwater;
        public float drowningTimer = 1f;
        public float insanityLevel, maxInsanityLevel = 50f;

        public bool isInsideFactory, isInHangarShipRoom;
        public bool inTerminalMenu, inSpecialMenu, isTypingChat, inSpecialInteractAnimation, inShockingMinigame;
        public EnemyAI inAnimationWithEnemy;
        public InteractTrigger hoveringOverTrigger, previousHoveringOverTrigger, currentTriggerInAnimationWith;

        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot, currentlyHeldObjectServer;
        public int currentItemSlot;
        public bool twoHanded, isGrabbingObjectAnimation;
        public float grabObjectAnimationTime = 0.4f;
        private float timeSinceSwitchingSlots = 1f;

        public QuickMenuManager quickMenuManager;
        public Camera gameplayCamera;
        public TextMeshProUGUI cursorTip;
        public Light nightVision;
        public CharacterController thisController;

        // The scene's player object brings its camera, controller, cursor tip and night vision light.
        private void Awake()
        {
            thisController = gameObject.AddComponent<CharacterController>();
            gameplayCamera = new GameObject("PlayerCamera").AddComponent<Camera>();
            gameplayCamera.transform.SetParent(transform, false);
            gameplayCamera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            nightVision = gameplayCamera.gameObject.AddComponent<Light>();
            cursorTip = new GameObject("CursorTip").AddComponent<TextMeshProUGUI>();
            quickMenuManager = FindObjectOfType<QuickMenuManager>();
        }

        // Walking, the exhaustion thresholds, the critical-injury limp, sinking, fear and footsteps.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (!IsOwner || !isPlayerControlled || isPlayerDead)
            {
                return;
            }
            isWalking = moveInputVector.sqrMagnitude > 0f;
            if (isSprinting && this.sprintMeter < 0.02f)
            {
                isExhausted = true;
            }
            else if (isExhausted && this.sprintMeter > 0.2f && !isSprinting)
            {
                isExhausted = false;
            }
            isSprinting = isSprinting && isWalking && !isExhausted;

            float speed = movementSpeed / this.carryWeight;
            if (isSprinting)
            {
                speed *= 2.25f;
            }
            if (this.criticallyInjured)
            {
                speed *= 0.6f;
            }
            if (isMovementHindered > 0)
            {
                speed /= 2f * hinderedMultiplier;
            }
            if (isSinking)
            {
                sinkingValue = Mathf.Clamp01(sinkingValue + Time.deltaTime * this.sinkingSpeedMultiplier);
                if (sinkingValue >= 1f)
                {
                    KillPlayer(default, false, CauseOfDeath.Suffocation, 0, default);
                    return;
                }
            }
            else
            {
                sinkingValue = 0f;
            }
            // The position is set directly, so thisController's collisions and gravity play no
            // part here, unlike the game, which moves the player through its CharacterController.
            transform.position += (transform.right * moveInputVector.x + transform.forward * moveInputVector.y) * (speed * Time.deltaTime);

            SetPlayerSanityLevel();
            SetFaceUnderwaterFilters();
            if (isWalking && RoundManager.Instance != null && (footstepTimer += Time.deltaTime) >= (isSprinting ? 0.3f : 0.5f))
            {
                footstepTimer = 0f;
                PlayFootstepLocal();
            }
        }

        // The sprint meter drains with the weight carried and refills at rest, faster standing than walking.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate()
        {
            timeSinceSwitchingSlots += Time.deltaTime;
            if (!IsOwner || !isPlayerControlled || isPlayerDead)
            {
                return;
            }
            if (isSprinting)
            {
                sprintMeter = Mathf.Clamp01(sprintMeter - Time.deltaTime / sprintTime * this.carryWeight);
            }
            else
            {
                sprintMeter = Mathf.Clamp01(sprintMeter + Time.deltaTime / (sprintTime + (isWalking ? 9f : 4f)));
            }
            SetHoverTipAndCurrentInteractTrigger();
        }

        public bool AllowPlayerDeath() => StartOfRound.Instance == null || !StartOfRound.Instance.inShipPhase;

        // A hit under 50 that would kill a player who is not yet critically injured leaves 5 health.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (!IsOwner || isPlayerDead || !AllowPlayerDeath())
            {
                return;
            }
            health = health - damageNumber <= 0 && !criticallyInjured && damageNumber < 50 ? 5 : Mathf.Clamp(health - damageNumber, 0, 100);
            if (HUDManager.Instance != null)
            {
                HUDManager.Instance.UpdateHealthUI(health, true);
            }
            if (health <= 0)
            {
                KillPlayer(force, true, causeOfDeath, deathAnimation, default);
                return;
            }
            if (health < 10 && !criticallyInjured)
            {
                MakeCriticallyInjured(true);
            }
            if (callRPC)
            {
                DamageOnOtherClients(damageNumber, health);
            }
        }

        // Stands for the RPC: the other clients' copies of this player take the health sent.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamageOnOtherClients(int damageNumber, int newHealthAmount)
        {
            if (!IsOwner)
            {
                health = newHealthAmount;
            }
        }

        /// <summary>
        /// This stub ignores bodyVelocity, spawnBody, deathAnimation and positionOffset: no body is
        /// spawned and nothing is sent to other clients, unlike the game, which spawns a dead body
        /// when spawnBody is set.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0,
            Vector3 positionOffset = default)
        {
            if (!IsOwner || isPlayerDead || !AllowPlayerDeath())
            {
                return;
            }
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            criticallyInjured = false;
            this.causeOfDeath = causeOfDeath;
            DropAllHeldItems();
            if (HUDManager.Instance != null)
            {
                HUDManager.Instance.UpdateHealthUI(0, false);
            }
        }

        public void MakeCriticallyInjured(bool enable) => criticallyInjured = enable;

        // Fall damage by how fast the player hit the ground.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayerHitGroundEffects()
        {
            if (!IsOwner || !takingFallDamage || jetpackControls)
            {
                return;
            }
            if (fallValue < -48.5f)
            {
                DamagePlayer(100, true, true, CauseOfDeath.Gravity, 0, false, default);
            }
            else if (fallValue < -45f)
            {
                DamagePlayer(80, true, true, CauseOfDeath.Gravity, 0, false, default);
            }
            else if (fallValue < -40f)
            {
                DamagePlayer(50, true, true, CauseOfDeath.Gravity, 0, false, default);
            }
            else if (fallValue < -38f)
            {
                DamagePlayer(30, true, true, CauseOfDeath.Gravity, 0, false, default);
            }
        }

        // The owner's step: sprinting is heard farther than walking.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayFootstepLocal()
        {
            if (isSprinting)
            {
                RoundManager.Instance.PlayAudibleNoise(transform.position, 22f, 0.6f, 0, isInHangarShipRoom, 7);
            }
            else
            {
                RoundManager.Instance.PlayAudibleNoise(transform.position, 17f, 0.4f, 0, isInHangarShipRoom, 6);
            }
        }

        // The same step as the server plays it for another player.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayFootstepServer()
        {
            if (isSprinting)
            {
                RoundManager.Instance.PlayAudibleNoise(transform.position, 22f, 0.6f, 0, isInHangarShipRoom, 7);
            }
            else
            {
                RoundManager.Instance.PlayAudibleNoise(transform.position, 17f, 0.4f, 0, isInHangarShipRoom, 6);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [ClientRpc]
        public void SyncCrouchingClientRpc(bool setCrouch)
        {
            if (!IsOwner)
            {
                isCrouching = setCrouch;
            }
        }

        // Under water the breath lasts 12 seconds, then the player drowns.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetFaceUnderwaterFilters()
        {
            if (!isUnderwater)
            {
                drowningTimer = Mathf.Clamp01(drowningTimer + Time.deltaTime);
                return;
            }
            drowningTimer -= Time.deltaTime / 12f;
            if (drowningTimer <= 0f)
            {
                drowningTimer = 1f;
                KillPlayer(default, true, CauseOfDeath.Drowning, 0, default);
            }
        }

        // Fear rises inside the facility and settles outside.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPlayerSanityLevel()
        {
            insanityLevel = isInsideFactory
                ? Mathf.Min(maxInsanityLevel, insanityLevel + Time.deltaTime * 0.2f)
                : Mathf.Max(0f, insanityLevel - Time.deltaTime * 0.5f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void JumpToFearLevel(float targetFearLevel, bool onlyGoUp = true)
        {
            var round = StartOfRound.Instance;
            if (round != null && (!onlyGoUp || targetFearLevel > round.fearLevel))
            {
                round.fearLevel = targetFearLevel;
            }
        }

        // Slot 50 is the utility slot.
        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            if (fillSlotWithItem != null)
            {
                if (slot == 50) ItemOnlySlot = fillSlotWithItem;
                else ItemSlots[slot] = fillSlotWithItem;
            }
            currentItemSlot = slot;
            currentlyHeldObjectServer = slot == 50 ? ItemOnlySlot : ItemSlots[slot];
            twoHanded = currentlyHeldObjectServer != null && currentlyHeldObjectServer.itemProperties.twoHanded;
            if (HUDManager.Instance != null)
            {
                HUDManager.Instance.holdingTwoHandedItem.SetActive(this.twoHanded);
            }
            timeSinceSwitchingSlots = 0f;
        }

        [ServerRpc]
        public void SwitchToSlotServerRpc(int slot) => SwitchToSlotClientRpc(slot);

        [ClientRpc]
        public void SwitchToSlotClientRpc(int slot)
        {
            if (!IsOwner)
            {
                SwitchToItemSlot(slot);
            }
        }

        // A scroll moves to the next slot, never while both hands are full or right after a switch.
        public void ScrollMouse_performed(InputAction.CallbackContext context)
        {
            if (!IsOwner || isPlayerDead || inTerminalMenu || isGrabbingObjectAnimation || this.twoHanded || timeSinceSwitchingSlots < 0.3f)
            {
                return;
            }
            int slot = (currentItemSlot + (context.ReadValue<float>() < 0f ? ItemSlots.Length - 1 : 1)) % ItemSlots.Length;
            SwitchToItemSlot(slot);
            SwitchToSlotServerRpc(slot);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UseUtilitySlot_performed(InputAction.CallbackContext context)
        {
            if (!IsOwner || isPlayerDead || ItemOnlySlot == null || this.twoHanded || timeSinceSwitchingSlots < 0.3f)
            {
                return;
            }
            SwitchToItemSlot(50);
            SwitchToSlotServerRpc(50);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Interact_performed(InputAction.CallbackContext context)
        {
            if (!IsOwner || isPlayerDead || inTerminalMenu || isTypingChat || inSpecialMenu || hoveringOverTrigger != null)
            {
                return;
            }
            if (!this.twoHanded)
            {
                BeginGrabObject();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Discard_performed(InputAction.CallbackContext context)
        {
            if (IsOwner && !isPlayerDead && currentlyHeldObjectServer != null)
            {
                Drop(currentlyHeldObjectServer);
            }
        }

        // The item under the crosshair goes into the first free slot once the grab animation ends.
        public void BeginGrabObject()
        {
            if (!IsOwner || isPlayerDead || this.twoHanded || isGrabbingObjectAnimation || gameplayCamera == null)
            {
                return;
            }
            var eye = gameplayCamera.transform;
            if (!Physics.Raycast(new Ray(eye.position, eye.forward), out RaycastHit hit, grabDistance, -1))
            {
                return;
            }
            var item = hit.collider.GetComponentInParent<GrabbableObject>();
            int slot = System.Array.IndexOf(ItemSlots, null);
            if (item == null || item.isHeld || slot < 0)
            {
                return;
            }
            isGrabbingObjectAnimation = true;
            grabObjectAnimationTime = 0.4f;
            StartCoroutine(GrabObject(item, slot));
        }

        private IEnumerator GrabObject(GrabbableObject item, int slot)
        {
            for (float waited = 0f; waited < grabObjectAnimationTime; waited += Time.deltaTime)
            {
                yield return null;
            }
            isGrabbingObjectAnimation = false;
            item.playerHeldBy = this;
            item.isHeld = true;
            carryWeight += Mathf.Clamp(item.itemProperties.weight - 1f, 0f, 10f);
            SwitchToItemSlot(slot, item);
            item.GrabItemOnClient();
        }

        // Hold-to-use triggers fill the HUD's bar while Interact is held.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClickHoldInteraction()
        {
            if (hoveringOverTrigger == null || this.twoHanded || HUDManager.Instance == null)
            {
                return;
            }
            HUDManager.Instance.HoldInteractionFill(1f);
        }

        // The crosshair ray finds the trigger or item in reach and sets the cursor tip.
        public void SetHoverTipAndCurrentInteractTrigger()
        {
            if (cursorTip == null || gameplayCamera == null || inSpecialMenu)
            {
                return;
            }
            cursorTip.text = "";
            hoveringOverTrigger = null;
            var eye = gameplayCamera.transform;
            if (!Physics.Raycast(new Ray(eye.position, eye.forward), out RaycastHit hit, grabDistance, -1))
            {
                return;
            }
            var trigger = hit.collider.GetComponentInParent<InteractTrigger>();
            if (trigger != null)
            {
                hoveringOverTrigger = trigger;
                if (!trigger.interactable) cursorTip.text = trigger.disabledHoverTip;
            }
            else if (hit.collider.GetComponentInParent<GrabbableObject>() != null)
            {
                cursorTip.text = this.twoHanded ? "[Hands full]" : "Grab : [E]";
            }
        }

        /// <summary>
        /// itemsFall and disconnecting are ignored here: items are only unlinked from the player
        /// and stay where they are, unlike the game, which lets them fall to the ground when
        /// itemsFall is set.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropAllHeldItems(bool itemsFall = true, bool disconnecting = false)
        {
            foreach (var item in ItemSlots)
            {
                if (item != null) Drop(item);
            }
            if (ItemOnlySlot != null) Drop(ItemOnlySlot);
        }

        /// <summary>
        /// Nothing is sent over the network here; this is the same local drop as DropAllHeldItems.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropAllHeldItemsAndSync() => DropAllHeldItems();

        private void Drop(GrabbableObject item)
        {
            item.playerHeldBy = null;
            item.isHeld = false;
            carryWeight = Mathf.Max(1f, carryWeight - Mathf.Clamp(item.itemProperties.weight - 1f, 0f, 10f));
            int slot = System.Array.IndexOf(ItemSlots, item);
            if (slot >= 0) ItemSlots[slot] = null;
            if (ItemOnlySlot == item) ItemOnlySlot = null;
            if (currentlyHeldObjectServer == item)
            {
                currentlyHeldObjectServer = null;
                twoHanded = false;
            }
        }

        // Hit by a shovel or a knife: the force in health, at 20 a point.
        [MethodImpl(MethodImplOptions.NoInlining)]
        bool IHittable.Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID)
        {
            DamagePlayer(force * 20, true, true, CauseOfDeath.Bludgeoning, 0, false, hitDirection);
            return true;
        }
    }
}
