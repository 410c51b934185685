// Stand-in for the game's DeadBodyInfo (game stand-in): a player's ragdoll corpse with its body-part
// rigidbodies, limb attachments (an enemy holding a limb), the grab object, the detached head, the ship
// flags and the kinematic/collision switches the game flips on it.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

public class DeadBodyInfo : MonoBehaviour
{
    public int playerObjectId;
    public PlayerControllerB playerScript;
    public CauseOfDeath causeOfDeath;

    // The ragdoll's rigidbodies, in the rig order the prefab gives them.
    public Rigidbody[] bodyParts = new Rigidbody[0];

    // A limb held at a point (an enemy's mouth or hand); the secondary pair is a second hold.
    public Rigidbody attachedLimb;
    public Transform attachedTo;
    public Rigidbody secondaryAttachedLimb;
    public Transform secondaryAttachedTo;
    public bool matchPositionExactly = true;

    public GrabbableObject grabBodyObject;
    public bool detachedHead;
    public Transform detachedHeadObject;
    public GameObject radarDot;

    public bool deactivated;
    public bool isInShip;
    public bool parentedToShip;
    public bool setMaterialToPlayerSuit = true;
    public bool overrideSpawnPosition;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        StartOfRound round = StartOfRound.Instance;
        if (playerScript == null && round != null && playerObjectId >= 0 && playerObjectId < round.allPlayerScripts.Length)
        {
            playerScript = round.allPlayerScripts[playerObjectId];
        }

        // The corpse wears the suit its player died in.
        if (setMaterialToPlayerSuit && playerScript != null && round != null)
        {
            Material suit = round.SuitMaterial(playerScript.currentSuitID);
            if (suit != null)
            {
                foreach (SkinnedMeshRenderer renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    renderer.sharedMaterial = suit;
                }
            }
        }

        // A body that falls in the ship rides with it.
        if (playerScript != null && playerScript.isInElevator && round != null && round.elevatorTransform != null)
        {
            transform.SetParent(round.elevatorTransform, true);
            parentedToShip = true;
            isInShip = true;
        }

        if (grabBodyObject == null)
        {
            grabBodyObject = GetComponentInChildren<GrabbableObject>(true);
        }
        RagdollGrabbableObject ragdollGrab = grabBodyObject as RagdollGrabbableObject;
        if (ragdollGrab != null)
        {
            ragdollGrab.ragdoll = this;
        }
        if (radarDot != null)
        {
            radarDot.SetActive(true);
        }

        SetBodyPartsKinematic(false);
        EnableCollisionOnBodyParts();
    }

    private void Update()
    {
        if (deactivated)
        {
            return;
        }
        HoldLimb(attachedLimb, attachedTo);
        HoldLimb(secondaryAttachedLimb, secondaryAttachedTo);

        StartOfRound round = StartOfRound.Instance;
        if (!parentedToShip && round != null && round.shipBounds != null && bodyParts.Length > 0 && bodyParts[0] != null)
        {
            isInShip = round.shipBounds.bounds.Contains(bodyParts[0].position);
        }
    }

    private void HoldLimb(Rigidbody limb, Transform point)
    {
        if (limb == null || point == null)
        {
            return;
        }
        if (matchPositionExactly)
        {
            limb.velocity = Vector3.zero;
            limb.position = point.position;
            limb.transform.position = point.position;
        }
        else
        {
            limb.velocity = (point.position - limb.position) * 10f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBodyPartsKinematic(bool setKinematic = true)
    {
        for (int i = 0; i < bodyParts.Length; i++)
        {
            if (bodyParts[i] == null)
            {
                continue;
            }
            if (setKinematic)
            {
                bodyParts[i].velocity = Vector3.zero;
            }
            bodyParts[i].isKinematic = setKinematic;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnableCollisionOnBodyParts()
    {
        for (int i = 0; i < bodyParts.Length; i++)
        {
            if (bodyParts[i] == null)
            {
                continue;
            }
            bodyParts[i].detectCollisions = true;
            Collider collider = bodyParts[i].GetComponent<Collider>();
            if (collider != null)
            {
                collider.enabled = true;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeactivateBody(bool setActive)
    {
        gameObject.SetActive(setActive);
        if (setActive)
        {
            deactivated = false;
            return;
        }
        deactivated = true;
        isInShip = false;
        if (grabBodyObject != null)
        {
            grabBodyObject.grabbable = false;
            grabBodyObject.grabbableToEnemies = false;
        }
    }
}
