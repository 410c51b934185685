// Stand-in for the game's PlayerControllerB (game stand-in): a player's health, damage, critical state and
// heal through the owner, server and client RPC steps; death (KillPlayer -> KillPlayerServerRpc ->
// KillPlayerClientRpc) with the dead body spawned from StartOfRound.playerRagdolls[deathAnimation]; vanilla
// blood drops, footsteps, the rig, renderers, cameras and the flags the plugin reads.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public StartOfRound playersManager;

        // Identity: the slot (playerClientId) and the connected client's id.
        public ulong playerClientId;
        public ulong actualClientId;
        public string playerUsername = "Player";
        public int currentSuitID;

        // Health and state.
        public int health = 100;
        public bool criticallyInjured;
        public bool bleedingHeavily;
        public bool isPlayerDead;
        public bool isPlayerControlled;
        public CauseOfDeath causeOfDeath;
        public Vector3 placeOfDeath;
        public DeadBodyInfo deadBody;
        public bool overrideDontSpawnBody;

        // Where the player is.
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isInElevator;
        public Transform physicsParent;
        public Transform overridePhysicsParent;

        // Movement flags.
        public bool isJumping;
        public bool isFallingFromJump;
        public bool isFallingNoJump;
        public bool isClimbingLadder;
        public bool isUnderwater;
        public bool inSpecialInteractAnimation;
        public EnemyAI inAnimationWithEnemy;

        // Body, rig and renderers.
        public CharacterController thisController;
        public Transform thisPlayerBody;
        public SkinnedMeshRenderer thisPlayerModel;
        public SkinnedMeshRenderer thisPlayerModelLOD1;
        public SkinnedMeshRenderer thisPlayerModelLOD2;
        public SkinnedMeshRenderer thisPlayerModelArms;
        public Transform playerModelArmsMetarig;
        public Transform upperSpine;
        public Transform lowerSpine;
        public Animator playerBodyAnimator;
        public Camera gameplayCamera;
        public Transform cameraContainerTransform;
        public AudioSource movementAudio;
        public AudioClip[] footstepClips;

        // Vanilla blood: drops left on the floor and the decals on the body.
        public List<GameObject> playerBloodPooledObjects = new List<GameObject>();
        public int currentBloodIndex;
        public GameObject[] bodyBloodDecals = new GameObject[0];

        // Held items.
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer;
        public bool isHoldingObject;
        public Transform localItemHolder;

        // Below this health the player is critically injured; regeneration stops at it.
        private const int CriticalHealth = 20;
        private const float RegenInterval = 1f;
        private float _regenTimer;

        private void Awake()
        {
            if (thisPlayerBody == null)
            {
                thisPlayerBody = transform;
            }
        }

        private void Start()
        {
            if (playersManager == null)
            {
                playersManager = StartOfRound.Instance;
            }
        }

        private void Update()
        {
            // Only the ship-bounds flags and slow regeneration run here. The game's Update also
            // drives the owner's input, movement, camera and animation.
            StartOfRound round = playersManager != null ? playersManager : StartOfRound.Instance;
            if (round != null && !isPlayerDead)
            {
                Vector3 position = transform.position;
                isInElevator = round.shipBounds != null && round.shipBounds.bounds.Contains(position);
                isInHangarShipRoom = round.shipInnerRoomBounds != null && round.shipInnerRoomBounds.bounds.Contains(position);
            }

            // The owner regenerates slowly while below the critical line and heals out of it.
            if (!IsOwner || isPlayerDead || !isPlayerControlled || health >= CriticalHealth)
            {
                _regenTimer = 0f;
                return;
            }
            _regenTimer += Time.deltaTime;
            if (_regenTimer < RegenInterval)
            {
                return;
            }
            _regenTimer = 0f;
            health = Mathf.Min(health + 1, 100);
            if (health >= CriticalHealth && criticallyInjured)
            {
                MakeCriticallyInjured(false);
            }
        }

        public bool AllowPlayerDeath()
        {
            StartOfRound round = StartOfRound.Instance;
            return round != null && round.allowLocalPlayerDeath;
        }

        // ---- damage -------------------------------------------------------------------------

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true,
            CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false,
            Vector3 force = default(Vector3))
        {
            // hasDamageSFX and fallDamage are ignored in this stub, so no hurt sound or screen
            // effect plays. The game's version uses them for its damage feedback.
            if (!IsOwner || isPlayerDead || !AllowPlayerDeath())
            {
                return;
            }

            // Here any hit that brings health to zero or below kills outright. The game's version
            // first spares a player who is not critically injured when the hit is under 50,
            // leaving them at 5 health.
            if (health - damageNumber <= 0)
            {
                health = 0;
                KillPlayer(force, true, causeOfDeath, deathAnimation);
                return;
            }

            health = Mathf.Clamp(health - damageNumber, 0, 100);
            if (callRPC)
            {
                DamagePlayerServerRpc(damageNumber, health);
            }
            if (health < CriticalHealth && !criticallyInjured)
            {
                MakeCriticallyInjured(true);
            }
            if (damageNumber >= 10)
            {
                DropBlood(force.sqrMagnitude > 0f ? force.normalized : Vector3.down);
            }
        }

        public void DamagePlayerServerRpc(int damageNumber, int newHealthAmount)
        {
            if (!RunServerRpc(nameof(DamagePlayerServerRpc), damageNumber, newHealthAmount)) return;
            DamagePlayerClientRpc(damageNumber, newHealthAmount);
        }

        public void DamagePlayerClientRpc(int damageNumber, int newHealthAmount)
        {
            if (!RunClientRpc(nameof(DamagePlayerClientRpc), damageNumber, newHealthAmount)) return;
            DamageOnOtherClients(damageNumber, newHealthAmount);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamageOnOtherClients(int damageNumber, int newHealthAmount)
        {
            if (IsOwner)
            {
                return;
            }
            health = newHealthAmount;
            if (damageNumber >= 10)
            {
                DropBlood(Vector3.down);
            }
        }

        // A hit from another player (a shovel, say): the hitter asks the server, the server tells every
        // client, and the victim's owner takes the damage.
        public void DamagePlayerFromOtherClientServerRpc(int damageAmount, Vector3 hitDirection, int playerWhoHit)
        {
            if (!RunServerRpc(nameof(DamagePlayerFromOtherClientServerRpc), damageAmount, hitDirection, playerWhoHit)) return;
            int newHealth = Mathf.Clamp(health - damageAmount, 0, 100);
            DamagePlayerFromOtherClientClientRpc(damageAmount, hitDirection, playerWhoHit, newHealth);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayerFromOtherClientClientRpc(int damageAmount, Vector3 hitDirection, int playerWhoHit, int newHealthAmount)
        {
            if (!RunClientRpc(nameof(DamagePlayerFromOtherClientClientRpc), damageAmount, hitDirection, playerWhoHit, newHealthAmount)) return;
            if (!AllowPlayerDeath())
            {
                return;
            }
            if (IsOwner)
            {
                DamagePlayer(damageAmount, true, true, CauseOfDeath.Bludgeoning, 0, false, hitDirection * 30f);
            }
        }

        public void MakeCriticallyInjured(bool enable)
        {
            criticallyInjured = enable;
            bleedingHeavily = enable;
            if (enable)
            {
                MakeCriticallyInjuredServerRpc();
            }
            else
            {
                HealServerRpc();
            }
        }

        public void MakeCriticallyInjuredServerRpc()
        {
            if (!RunServerRpc(nameof(MakeCriticallyInjuredServerRpc))) return;
            MakeCriticallyInjuredClientRpc();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MakeCriticallyInjuredClientRpc()
        {
            if (!RunClientRpc(nameof(MakeCriticallyInjuredClientRpc))) return;
            bleedingHeavily = true;
            criticallyInjured = true;
        }

        public void HealServerRpc()
        {
            if (!RunServerRpc(nameof(HealServerRpc))) return;
            HealClientRpc();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HealClientRpc()
        {
            if (!RunClientRpc(nameof(HealClientRpc))) return;
            bleedingHeavily = false;
            criticallyInjured = false;
        }

        // ---- death --------------------------------------------------------------------------

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, Vector3 positionOffset = default(Vector3), bool setOverrideDropItems = false)
        {
            // setOverrideDropItems is ignored, and held items stay in ItemSlots when this stub
            // kills a player. The game's version drops the player's held items on death.
            if (!IsOwner || isPlayerDead || !AllowPlayerDeath())
            {
                return;
            }

            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            criticallyInjured = false;
            bleedingHeavily = false;
            this.causeOfDeath = causeOfDeath;
            placeOfDeath = transform.position;
            inSpecialInteractAnimation = false;

            // A bloom growing in this player bursts out of the corpse and leaves no body.
            CadaverBloomAI bloom = CadaverBloomAI.InfectionOf(this);
            if (bloom != null)
            {
                overrideDontSpawnBody = true;
                bloom.BurstForth(this, true, transform.position + Vector3.up, transform.forward);
            }
            if (overrideDontSpawnBody)
            {
                spawnBody = false;
            }

            SetPlayerModelVisible(false);
            if (spawnBody)
            {
                SpawnDeadBody((int)playerClientId, bodyVelocity, (int)causeOfDeath, this, deathAnimation, null, positionOffset);
            }
            KillPlayerServerRpc((int)playerClientId, spawnBody, bodyVelocity, (int)causeOfDeath, deathAnimation, positionOffset);
        }

        public void KillPlayerServerRpc(int playerId, bool spawnBody, Vector3 bodyVelocity, int causeOfDeath, int deathAnimation, Vector3 positionOffset)
        {
            if (!RunServerRpc(nameof(KillPlayerServerRpc), playerId, spawnBody, bodyVelocity, causeOfDeath, deathAnimation, positionOffset)) return;
            KillPlayerClientRpc(playerId, spawnBody, bodyVelocity, causeOfDeath, deathAnimation, positionOffset);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayerClientRpc(int playerId, bool spawnBody, Vector3 bodyVelocity, int causeOfDeath, int deathAnimation, Vector3 positionOffset)
        {
            if (!RunClientRpc(nameof(KillPlayerClientRpc), playerId, spawnBody, bodyVelocity, causeOfDeath, deathAnimation, positionOffset)) return;
            StartOfRound round = playersManager != null ? playersManager : StartOfRound.Instance;
            PlayerControllerB player = round != null && playerId >= 0 && playerId < round.allPlayerScripts.Length
                ? round.allPlayerScripts[playerId]
                : this;
            if (player.IsOwner)
            {
                // The owner already died and spawned its body in KillPlayer.
                return;
            }
            player.isPlayerDead = true;
            player.isPlayerControlled = false;
            player.health = 0;
            player.criticallyInjured = false;
            player.bleedingHeavily = false;
            player.causeOfDeath = (CauseOfDeath)causeOfDeath;
            player.placeOfDeath = player.transform.position;
            player.SetPlayerModelVisible(false);
            if (spawnBody)
            {
                player.SpawnDeadBody(playerId, bodyVelocity, causeOfDeath, player, deathAnimation, null, positionOffset);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnDeadBody(int playerId, Vector3 bodyVelocity, int causeOfDeath, PlayerControllerB deadPlayerController,
            int deathAnimation = 0, Transform overridePosition = null, Vector3 positionOffset = default(Vector3))
        {
            StartOfRound round = playersManager != null ? playersManager : StartOfRound.Instance;
            if (round == null || round.playerRagdolls == null || round.playerRagdolls.Count == 0)
            {
                return;
            }
            if (deathAnimation < 0 || deathAnimation >= round.playerRagdolls.Count)
            {
                deathAnimation = 0;
            }

            Transform at = overridePosition != null ? overridePosition : deadPlayerController.thisPlayerBody;
            Vector3 position = at.position + positionOffset;
            GameObject instance = Object.Instantiate(round.playerRagdolls[deathAnimation], position, at.rotation);
            DeadBodyInfo body = instance.GetComponent<DeadBodyInfo>();
            body.playerObjectId = playerId;
            body.playerScript = deadPlayerController;
            body.causeOfDeath = (CauseOfDeath)causeOfDeath;
            body.overrideSpawnPosition = overridePosition != null;
            deadPlayerController.deadBody = body;
            instance.SetActive(true);
            if (body.bodyParts != null)
            {
                for (int i = 0; i < body.bodyParts.Length; i++)
                {
                    if (body.bodyParts[i] != null)
                    {
                        body.bodyParts[i].velocity = bodyVelocity;
                    }
                }
            }
        }

        // ---- vanilla blood ------------------------------------------------------------------

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropBlood(Vector3 direction = default(Vector3), bool leaveBlood = true, bool leaveFootprint = false)
        {
            if (!leaveBlood || playerBloodPooledObjects == null || playerBloodPooledObjects.Count == 0)
            {
                return;
            }
            Vector3 origin = transform.position + Vector3.up * 0.5f + direction * 0.3f;
            if (!Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 3f, GameLayers.CollidersAndRoomMaskAndDefault,
                    QueryTriggerInteraction.Ignore))
            {
                return;
            }
            GameObject drop = playerBloodPooledObjects[currentBloodIndex % playerBloodPooledObjects.Count];
            currentBloodIndex = (currentBloodIndex + 1) % playerBloodPooledObjects.Count;
            if (drop == null)
            {
                return;
            }
            drop.transform.position = hit.point + hit.normal * 0.01f;
            drop.transform.rotation = Quaternion.LookRotation(-hit.normal);
            drop.SetActive(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetPlayerBloodObjects(bool resetBodyBlood = true)
        {
            if (playerBloodPooledObjects != null)
            {
                for (int i = 0; i < playerBloodPooledObjects.Count; i++)
                {
                    if (playerBloodPooledObjects[i] != null)
                    {
                        playerBloodPooledObjects[i].SetActive(false);
                    }
                }
            }
            if (resetBodyBlood && bodyBloodDecals != null)
            {
                for (int i = 0; i < bodyBloodDecals.Length; i++)
                {
                    if (bodyBloodDecals[i] != null)
                    {
                        bodyBloodDecals[i].SetActive(false);
                    }
                }
            }
        }

        // ---- footsteps ----------------------------------------------------------------------

        // The owner walks one step: the controller moves (held down onto the floor) and the step's
        // footstep plays. Stand-in for the game's input-driven movement.
        public void WalkStep(Vector3 direction, float stepLength = 0.7f)
        {
            if (!IsOwner || isPlayerDead || inSpecialInteractAnimation)
            {
                return;
            }
            direction.y = 0f;
            if (direction.sqrMagnitude > 0.0001f)
            {
                direction.Normalize();
                transform.rotation = Quaternion.LookRotation(direction);
            }
            Vector3 motion = direction * stepLength + Vector3.down * 0.2f;
            if (thisController != null)
            {
                thisController.Move(motion);
            }
            else
            {
                transform.position += direction * stepLength;
            }
            UpdatePlayerPositionServerRpc(transform.position, transform.eulerAngles.y, isInElevator, isInHangarShipRoom);
            PlayFootstepSound();
        }

        // The owner's position, on every other machine.
        public void UpdatePlayerPositionServerRpc(Vector3 newPos, float newYRot, bool inElevator, bool inShipRoom)
        {
            if (!RunServerRpc(nameof(UpdatePlayerPositionServerRpc), newPos, newYRot, inElevator, inShipRoom)) return;
            UpdatePlayerPositionClientRpc(newPos, newYRot, inElevator, inShipRoom);
        }

        public void UpdatePlayerPositionClientRpc(Vector3 newPos, float newYRot, bool inElevator, bool inShipRoom)
        {
            if (!RunClientRpc(nameof(UpdatePlayerPositionClientRpc), newPos, newYRot, inElevator, inShipRoom)) return;
            if (IsOwner)
            {
                return;
            }
            transform.position = newPos;
            transform.rotation = Quaternion.Euler(0f, newYRot, 0f);
            isInElevator = inElevator;
            isInHangarShipRoom = inShipRoom;
        }

        // Stand-in only: the server has this player's owner die (an entry point for the example, as an
        // enemy's kill is).
        public void KillPlayerOnOwnerClientRpc(Vector3 bodyVelocity, bool spawnBody, int causeOfDeath, int deathAnimation)
        {
            if (!RunClientRpc(nameof(KillPlayerOnOwnerClientRpc), bodyVelocity, spawnBody, causeOfDeath, deathAnimation)) return;
            if (IsOwner)
            {
                KillPlayer(bodyVelocity, spawnBody, (CauseOfDeath)causeOfDeath, deathAnimation);
            }
        }

        // The walk animation's footstep event: only the owner plays its local footstep.
        public void PlayFootstepSound()
        {
            if (IsOwner && !isPlayerDead)
            {
                PlayFootstepLocal();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayFootstepLocal()
        {
            if (movementAudio == null || footstepClips == null || footstepClips.Length == 0)
            {
                return;
            }
            AudioClip clip = footstepClips[Random.Range(0, footstepClips.Length)];
            if (clip != null)
            {
                movementAudio.PlayOneShot(clip, 0.6f);
            }
        }

        // ---- items --------------------------------------------------------------------------

        // The owner picks an item up; every other machine sees it in this player's hands.
        public void GrabObject(GrabbableObject item)
        {
            if (!IsOwner || isPlayerDead || item == null || !item.grabbable || item.isHeld || item.isHeldByEnemy || item.deactivated)
            {
                return;
            }
            int slot = System.Array.IndexOf(ItemSlots, null);
            if (slot < 0)
            {
                return;
            }
            TakeItem(item, slot);
            item.GrabItemOnClient();
            item.EquipItem();
            NetworkObject networkObject = item.NetworkObject;
            if (networkObject != null && networkObject.IsSpawned)
            {
                GrabObjectServerRpc(new NetworkObjectReference(networkObject), slot);
            }
        }

        public void GrabObjectServerRpc(NetworkObjectReference grabbedObject, int slot)
        {
            if (!RunServerRpc(nameof(GrabObjectServerRpc), grabbedObject, slot)) return;
            if (grabbedObject.TryGet(out NetworkObject networkObject))
            {
                GrabbableObject item = networkObject.GetComponent<GrabbableObject>();
                if (item != null)
                {
                    item.heldByPlayerOnServer = true;
                }
            }
            GrabObjectClientRpc(grabbedObject, slot);
        }

        public void GrabObjectClientRpc(NetworkObjectReference grabbedObject, int slot)
        {
            if (!RunClientRpc(nameof(GrabObjectClientRpc), grabbedObject, slot)) return;
            if (IsOwner || !grabbedObject.TryGet(out NetworkObject networkObject))
            {
                return;
            }
            GrabbableObject item = networkObject.GetComponent<GrabbableObject>();
            if (item != null && slot >= 0 && slot < ItemSlots.Length)
            {
                TakeItem(item, slot);
                item.EquipItem();
            }
        }

        private void TakeItem(GrabbableObject item, int slot)
        {
            ItemSlots[slot] = item;
            currentItemSlot = slot;
            currentlyHeldObjectServer = item;
            isHoldingObject = true;
            item.isHeld = true;
            item.playerHeldBy = this;
            item.transform.SetParent(localItemHolder != null ? localItemHolder : transform, true);
            item.transform.localPosition = Vector3.zero;
        }

        // Every held item falls to the floor, on every machine.
        public void DropAllHeldItemsAndSyncNonexact()
        {
            DropAllHeldItems();
            if (IsServer)
            {
                DropAllHeldItemsClientRpc();
            }
            else
            {
                DropAllHeldItemsServerRpc();
            }
        }

        public void DropAllHeldItemsServerRpc()
        {
            if (!RunServerRpc(nameof(DropAllHeldItemsServerRpc))) return;
            DropAllHeldItemsClientRpc();
        }

        public void DropAllHeldItemsClientRpc()
        {
            if (!RunClientRpc(nameof(DropAllHeldItemsClientRpc))) return;
            DropAllHeldItems();
        }

        public void DropAllHeldItems()
        {
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                GrabbableObject item = ItemSlots[i];
                ItemSlots[i] = null;
                if (item != null && item.playerHeldBy == this)
                {
                    item.DropFrom(this);
                }
            }
            currentlyHeldObjectServer = null;
            isHoldingObject = false;
        }

        // The local player sees its own arms and only the shadow of its body; other players are
        // seen whole, without first-person arms.
        public void SetViewedLocally(bool local)
        {
            if (thisPlayerModel != null)
            {
                thisPlayerModel.shadowCastingMode = local ? ShadowCastingMode.ShadowsOnly : ShadowCastingMode.On;
            }
            if (thisPlayerModelArms != null)
            {
                thisPlayerModelArms.gameObject.layer = local ? 0 : HiddenArmsLayer;
            }
            if (gameplayCamera != null)
            {
                gameplayCamera.enabled = local;
            }
        }

        private const int HiddenArmsLayer = 31;

        // A dead player's own model is hidden and its body no longer collides: its ragdoll (if any)
        // stands for it.
        public void SetPlayerModelVisible(bool visible)
        {
            if (thisController != null)
            {
                thisController.enabled = visible;
            }
            SkinnedMeshRenderer[] renderers = { thisPlayerModel, thisPlayerModelLOD1, thisPlayerModelLOD2, thisPlayerModelArms };
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null)
                {
                    renderers[i].enabled = visible;
                }
            }
        }

        // ---- revive -------------------------------------------------------------------------

        // Brings a dead player back at a spawn point: the body goes, health is full.
        public void Revive(Vector3 spawnPosition)
        {
            // The game's class has no Revive method; players are brought back through StartOfRound
            // there.
            if (deadBody != null)
            {
                Object.Destroy(deadBody.gameObject);
            }
            deadBody = null;
            isPlayerDead = false;
            isPlayerControlled = slotConnected;
            health = 100;
            criticallyInjured = false;
            bleedingHeavily = false;
            causeOfDeath = CauseOfDeath.Unknown;
            overrideDontSpawnBody = false;
            inSpecialInteractAnimation = false;
            inAnimationWithEnemy = null;
            transform.position = spawnPosition;
            SetPlayerModelVisible(true);
            ResetPlayerBloodObjects(true);
        }

        // Stand-in only: whether a client holds this slot (set by StartOfRound on connect/disconnect).
        public bool slotConnected;
    }
}
