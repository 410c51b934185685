// Stand-in for the game's enemies (game stand-in): EnemyAI and the enemies the plugin names, each with the
// kill it does to a player, run through the victim owner's KillPlayer the way the game runs it:
// JesterAI and MouthDogAI KillPlayerClientRpc(playerId), DressGirlAI.OnCollideWithPlayer(other), the
// ForestGiantAI grab with its EatPlayerAnimation coroutine and LateUpdate hold, CadaverBloomAI.BurstForth,
// the MouthDogAI body carry (TakeBodyInMouth / StopKillAnimation, stopped on every machine by a stand-in
// RPC); HoarderBugAI item handling;
// ButlerEnemyAI and SandWormAI as the plugin reads them.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class EnemyAI : NetworkBehaviour
{
    public bool isEnemyDead;
    public int currentBehaviourStateIndex;
    public PlayerControllerB targetPlayer;
    public PlayerControllerB inSpecialAnimationWithPlayer;

    public virtual void Start()
    {
        RoundManager round = RoundManager.Instance;
        if (round != null && !round.SpawnedEnemies.Contains(this))
        {
            round.SpawnedEnemies.Add(this);
        }
    }

    public void SwitchToBehaviourState(int stateIndex)
    {
        currentBehaviourStateIndex = stateIndex;
    }

    // Server: the behaviour state, on every machine.
    public void SwitchToBehaviourClientRpc(int stateIndex)
    {
        if (!RunClientRpc(nameof(SwitchToBehaviourClientRpc), stateIndex)) return;
        SwitchToBehaviourState(stateIndex);
    }

    // Server: the player this enemy is after, on every machine.
    public void SetTargetPlayerClientRpc(int playerId)
    {
        if (!RunClientRpc(nameof(SetTargetPlayerClientRpc), playerId)) return;
        targetPlayer = PlayerAt(playerId);
    }

    public virtual void OnCollideWithPlayer(Collider other)
    {
    }

    public void KillEnemy()
    {
        isEnemyDead = true;
    }

    protected static PlayerControllerB PlayerAt(int playerId)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || playerId < 0 || playerId >= round.allPlayerScripts.Length)
        {
            return null;
        }
        return round.allPlayerScripts[playerId];
    }
}

public class JesterAI : EnemyAI
{
    // Server: the jester catches a player; the victim's owner dies on the spot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillPlayerClientRpc(int playerId)
    {
        if (!RunClientRpc(nameof(KillPlayerClientRpc), playerId)) return;
        PlayerControllerB player = PlayerAt(playerId);
        if (player == null)
        {
            return;
        }
        inSpecialAnimationWithPlayer = player;
        if (player.IsOwner)
        {
            player.KillPlayer(Vector3.up * 2f, true, CauseOfDeath.Mauling, 0);
        }
        inSpecialAnimationWithPlayer = null;
    }
}

public class DressGirlAI : EnemyAI
{
    public PlayerControllerB hauntingPlayer;

    // Server: the girl haunts a player (state 0) and chases (state 1) on every machine.
    public void SetHauntingPlayerClientRpc(int playerId)
    {
        if (!RunClientRpc(nameof(SetHauntingPlayerClientRpc), playerId)) return;
        hauntingPlayer = PlayerAt(playerId);
    }

    // Server: the girl haunts a player and chases it (state 1) on every machine.
    public void ChasePlayerClientRpc(int playerId)
    {
        if (!RunClientRpc(nameof(ChasePlayerClientRpc), playerId)) return;
        hauntingPlayer = PlayerAt(playerId);
        SwitchToBehaviourState(1);
    }

    // The haunted player's machine: touching the chasing girl kills the haunted player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnCollideWithPlayer(Collider other)
    {
        base.OnCollideWithPlayer(other);
        if (currentBehaviourStateIndex != 1 || hauntingPlayer == null || other == null)
        {
            return;
        }
        PlayerControllerB player = other.GetComponent<PlayerControllerB>();
        if (player == null || player != hauntingPlayer || !player.IsOwner || player.isPlayerDead)
        {
            return;
        }
        player.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown, 1);
        SwitchToBehaviourState(0);
    }
}

public class MouthDogAI : EnemyAI
{
    public Transform mouthGrip;
    public bool inKillAnimation;
    public DeadBodyInfo carryingBody;

    private const int JawBodyPart = 5;
    private Coroutine _killAnimation;

    // Server: the dog bites a player; the victim's owner dies, and every machine's dog carries the body
    // in its mouth for a while once that machine has it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillPlayerClientRpc(int playerId)
    {
        if (!RunClientRpc(nameof(KillPlayerClientRpc), playerId)) return;
        PlayerControllerB player = PlayerAt(playerId);
        if (player == null)
        {
            return;
        }
        if (player.IsOwner)
        {
            player.KillPlayer(Vector3.zero, true, CauseOfDeath.Mauling, 0);
        }
        if (_killAnimation != null)
        {
            StopCoroutine(_killAnimation);
        }
        inKillAnimation = true;
        inSpecialAnimationWithPlayer = player;
        _killAnimation = StartCoroutine(KillPlayerAnimation(player));
    }

    private IEnumerator KillPlayerAnimation(PlayerControllerB player)
    {
        float waited = 0f;
        while (player.deadBody == null && waited < 3f)
        {
            waited += Time.deltaTime;
            yield return null;
        }
        if (player.deadBody != null)
        {
            TakeBodyInMouth(player.deadBody);
        }
        yield return new WaitForSeconds(3f);
        _killAnimation = null;
        StopKillAnimation();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeBodyInMouth(DeadBodyInfo body)
    {
        if (body == null || body.bodyParts == null || body.bodyParts.Length <= JawBodyPart)
        {
            return;
        }
        carryingBody = body;
        body.attachedTo = mouthGrip;
        body.attachedLimb = body.bodyParts[JawBodyPart];
        body.matchPositionExactly = true;
    }

    // Stand-in only: the server stops the dog's kill animation on every machine (the dog is hit or
    // called off), so every copy lets go of the body.
    public void StopKillAnimationClientRpc()
    {
        if (!RunClientRpc(nameof(StopKillAnimationClientRpc))) return;
        StopKillAnimation();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopKillAnimation()
    {
        if (_killAnimation != null)
        {
            StopCoroutine(_killAnimation);
            _killAnimation = null;
        }
        if (carryingBody != null && carryingBody.attachedTo == mouthGrip)
        {
            carryingBody.attachedTo = null;
            carryingBody.attachedLimb = null;
        }
        carryingBody = null;
        inKillAnimation = false;
        inSpecialAnimationWithPlayer = null;
    }
}

public class ForestGiantAI : EnemyAI
{
    public Transform holdPlayerPoint;
    public bool inEatingPlayerAnimation;

    // Server: the giant grabs a player.
    public void GrabPlayerServerRpc(int playerId)
    {
        if (!RunServerRpc(nameof(GrabPlayerServerRpc), playerId)) return;
        if (inEatingPlayerAnimation)
        {
            return;
        }
        GrabPlayerClientRpc(playerId, transform.position, (int)transform.eulerAngles.y);
    }

    public void GrabPlayerClientRpc(int playerId, Vector3 enemyPosition, int enemyYRot)
    {
        if (!RunClientRpc(nameof(GrabPlayerClientRpc), playerId, enemyPosition, enemyYRot)) return;
        PlayerControllerB player = PlayerAt(playerId);
        if (player == null || player.isPlayerDead)
        {
            return;
        }
        inEatingPlayerAnimation = true;
        StartCoroutine(EatPlayerAnimation(player, enemyPosition, enemyYRot));
    }

    // The giant lifts the player to its mouth, holds it there, then eats it: the victim's owner dies
    // with no body left.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator EatPlayerAnimation(PlayerControllerB playerBeingEaten, Vector3 enemyPosition, int enemyYRot)
    {
        inSpecialAnimationWithPlayer = playerBeingEaten;
        playerBeingEaten.inAnimationWithEnemy = this;
        playerBeingEaten.inSpecialInteractAnimation = true;
        transform.position = enemyPosition;
        transform.rotation = Quaternion.Euler(0f, enemyYRot, 0f);
        yield return new WaitForSeconds(1.5f);
        if (playerBeingEaten.IsOwner && playerBeingEaten.inAnimationWithEnemy == this)
        {
            playerBeingEaten.KillPlayer(Vector3.zero, false, CauseOfDeath.Crushing, 0);
        }
        yield return new WaitForSeconds(0.5f);
        if (playerBeingEaten.inAnimationWithEnemy == this)
        {
            playerBeingEaten.inAnimationWithEnemy = null;
        }
        playerBeingEaten.inSpecialInteractAnimation = false;
        inSpecialAnimationWithPlayer = null;
        inEatingPlayerAnimation = false;
    }

    // While it holds a player, the player is kept at the hold point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        PlayerControllerB held = inSpecialAnimationWithPlayer;
        if (held == null || holdPlayerPoint == null || held.isPlayerDead)
        {
            return;
        }
        held.transform.position = holdPlayerPoint.position;
    }
}

public class CadaverBloomAI : EnemyAI
{
    // The player this bloom grows in, and the one it burst out of.
    public PlayerControllerB infectedPlayer;
    public PlayerControllerB burstPlayer;
    public bool hasBurst;

    // The bloom growing in a living player, if any.
    public static CadaverBloomAI InfectionOf(PlayerControllerB player)
    {
        RoundManager round = RoundManager.Instance;
        if (player == null || round == null)
        {
            return null;
        }
        for (int i = 0; i < round.SpawnedEnemies.Count; i++)
        {
            CadaverBloomAI bloom = round.SpawnedEnemies[i] as CadaverBloomAI;
            if (bloom != null && !bloom.isEnemyDead && bloom.infectedPlayer == player)
            {
                return bloom;
            }
        }
        return null;
    }

    // Server: the bloom takes root in a player on every machine.
    public void InfectPlayerClientRpc(int playerId)
    {
        if (!RunClientRpc(nameof(InfectPlayerClientRpc), playerId)) return;
        infectedPlayer = PlayerAt(playerId);
        hasBurst = false;
    }

    // Server: the bloom bursts out of a player on every machine.
    public void BurstForthClientRpc(int playerId, bool kill, Vector3 burstPosition, Vector3 burstDirection)
    {
        if (!RunClientRpc(nameof(BurstForthClientRpc), playerId, kill, burstPosition, burstDirection)) return;
        BurstForth(PlayerAt(playerId), kill, burstPosition, burstDirection);
    }

    // The bloom bursts out at a place: out of the player it grew in, killing that player when asked to
    // (the victim's owner dies with no body left).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BurstForth(PlayerControllerB player, bool kill, Vector3 burstPosition, Vector3 burstDirection)
    {
        burstPlayer = player;
        hasBurst = true;
        if (infectedPlayer == player)
        {
            infectedPlayer = null;
        }
        transform.position = burstPosition;
        if (burstDirection.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.LookRotation(burstDirection);
        }
        if (kill && player != null && player.IsOwner && !player.isPlayerDead)
        {
            player.KillPlayer(burstDirection * 5f, false, CauseOfDeath.Unknown, 0);
        }
    }
}

public enum HoarderBugItemStatus
{
    Owned,
    Stolen,
    Returned
}

// Stand-in for the game's HoarderBugItem: an item in a hoarding bug's nest.
public class HoarderBugItem
{
    public GrabbableObject itemGrabbableObject;
    public HoarderBugItemStatus status;
    public Vector3 itemNestPosition;

    public HoarderBugItem(GrabbableObject newObject, HoarderBugItemStatus newStatus, Vector3 nestPosition)
    {
        itemGrabbableObject = newObject;
        status = newStatus;
        itemNestPosition = nestPosition;
    }
}

public class HoarderBugAI : EnemyAI
{
    // Every item a bug may go for, and every item in the bugs' nests.
    public static List<GameObject> grabbableObjectsInMap = new List<GameObject>();
    public static List<HoarderBugItem> HoarderBugItems = new List<HoarderBugItem>();

    public HoarderBugItem heldItem;
    public GrabbableObject targetItem;
    public Transform grabTarget;
    public Vector3 nestPosition;

    // Server: the bug picks an item up on every machine.
    public void GrabItemClientRpc(NetworkObjectReference objectReference)
    {
        if (!RunClientRpc(nameof(GrabItemClientRpc), objectReference)) return;
        if (objectReference.TryGet(out NetworkObject networkObject))
        {
            GrabItem(networkObject.GetComponent<GrabbableObject>());
        }
    }

    // Server: the bug drops what it holds, on every machine.
    public void DropItemClientRpc(Vector3 targetFloorPosition)
    {
        if (!RunClientRpc(nameof(DropItemClientRpc), targetFloorPosition)) return;
        DropItem(targetFloorPosition);
    }

    public void GrabItem(GrabbableObject item)
    {
        if (item == null || heldItem != null || !item.grabbableToEnemies || item.isHeld || item.deactivated)
        {
            return;
        }
        targetItem = null;
        item.transform.SetParent(grabTarget != null ? grabTarget : transform, false);
        item.transform.localPosition = Vector3.zero;
        item.GrabItemFromEnemy(this);
        heldItem = new HoarderBugItem(item, HoarderBugItemStatus.Owned, nestPosition);
        HoarderBugItems.Add(heldItem);
        grabbableObjectsInMap.Remove(item.gameObject);
    }

    public void DropItem(Vector3 targetFloorPosition)
    {
        if (heldItem == null)
        {
            return;
        }
        GrabbableObject item = heldItem.itemGrabbableObject;
        heldItem = null;
        if (item == null)
        {
            return;
        }
        StartOfRound round = StartOfRound.Instance;
        Transform parent = round != null ? round.propsContainer : null;
        item.transform.SetParent(parent, true);
        item.startFallingPosition = parent != null ? parent.InverseTransformPoint(item.transform.position) : item.transform.position;
        item.targetFloorPosition = parent != null ? parent.InverseTransformPoint(targetFloorPosition) : targetFloorPosition;
        item.fallTime = 0f;
        item.hasHitGround = false;
        item.DiscardItemFromEnemy();
        if (!grabbableObjectsInMap.Contains(item.gameObject))
        {
            grabbableObjectsInMap.Add(item.gameObject);
        }
    }
}

public class ButlerEnemyAI : EnemyAI
{
}

public class SandWormAI : EnemyAI
{
    public bool emerged;

    // Server: the worm comes up out of the ground (or goes back under) on every machine.
    public void EmergeClientRpc(bool emerge)
    {
        if (!RunClientRpc(nameof(EmergeClientRpc), emerge)) return;
        emerged = emerge;
    }
}
