// Stand-in for the game's GrabbableObject (game stand-in): an item a player grabs, equips, pockets and
// drops, or an enemy carries; its placement flags (elevator, ship room, factory), its fall to the floor and
// the virtual members item classes override.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public Battery insertedBattery;
    public int scrapValue;

    public bool grabbable = true;
    public bool grabbableToEnemies = true;
    public bool deactivated;

    public bool isHeld;
    public bool isHeldByEnemy;
    public bool isPocketed;
    public bool heldByPlayerOnServer;
    public PlayerControllerB playerHeldBy;

    public bool isInElevator;
    public bool isInShipRoom;
    public bool isInFactory = true;

    public Collider[] propColliders = new Collider[0];
    public MeshRenderer mainObjectRenderer;

    // The fall to the floor after a drop, in the parent's local space.
    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;
    public float fallTime = 1f;
    public bool hasHitGround;

    public virtual void Start()
    {
        if (propColliders == null || propColliders.Length == 0)
        {
            propColliders = GetComponentsInChildren<Collider>();
        }
        if (mainObjectRenderer == null)
        {
            mainObjectRenderer = GetComponentInChildren<MeshRenderer>();
        }
        startFallingPosition = transform.localPosition;
        targetFloorPosition = transform.localPosition;
        fallTime = 1f;
        hasHitGround = true;
        if (itemProperties == null || itemProperties.itemSpawnsOnGround)
        {
            FallToGround();
        }
        if (grabbableToEnemies && !deactivated && !HoarderBugAI.grabbableObjectsInMap.Contains(gameObject))
        {
            HoarderBugAI.grabbableObjectsInMap.Add(gameObject);
        }
    }

    public virtual void Update()
    {
        if (isHeld || isHeldByEnemy || fallTime >= 1f)
        {
            return;
        }
        fallTime = Mathf.Min(1f, fallTime + Time.deltaTime * 2f);
        transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
        if (fallTime >= 1f && !hasHitGround)
        {
            hasHitGround = true;
            PlayDropSFX();
        }
    }

    // The item drops from where it is onto the floor below it, over the next frames.
    public void FallToGround()
    {
        Vector3 origin = transform.position;
        Vector3 floor = origin;
        if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 80f, GameLayers.ItemFallMask, QueryTriggerInteraction.Ignore))
        {
            floor = hit.point + Vector3.up * (itemProperties != null ? itemProperties.verticalOffset : 0f);
        }
        Transform parent = transform.parent;
        startFallingPosition = parent != null ? parent.InverseTransformPoint(origin) : origin;
        targetFloorPosition = parent != null ? parent.InverseTransformPoint(floor) : floor;
        if ((floor - origin).sqrMagnitude > 0.0001f)
        {
            fallTime = 0f;
            hasHitGround = false;
        }
    }

    public void EnablePhysics(bool enable)
    {
        for (int i = 0; i < propColliders.Length; i++)
        {
            if (propColliders[i] != null && !propColliders[i].isTrigger)
            {
                propColliders[i].enabled = enable;
            }
        }
    }

    // ---- players ------------------------------------------------------------------------

    // The owner of the grabbing player takes the item: held locally, then told to everyone.
    // The grabbing player's machine takes the item into the hand.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabItemOnClient()
    {
        isHeld = true;
        hasHitGround = false;
        fallTime = 1f;
        GrabItem();
    }

    public virtual void GrabItem()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void EquipItem()
    {
        isPocketed = false;
        EnableItemMeshes(true);
    }

    public virtual void PocketItem()
    {
        isPocketed = true;
        EnableItemMeshes(false);
    }

    public virtual void DiscardItem()
    {
        isHeld = false;
        isPocketed = false;
        heldByPlayerOnServer = false;
        playerHeldBy = null;
        EnableItemMeshes(true);
    }

    public virtual void PlayDropSFX()
    {
        AudioSource source = GetComponent<AudioSource>();
        if (source != null && itemProperties != null && itemProperties.dropSFX != null)
        {
            source.PlayOneShot(itemProperties.dropSFX, 1f);
        }
    }

    public void EnableItemMeshes(bool enable)
    {
        foreach (MeshRenderer renderer in GetComponentsInChildren<MeshRenderer>())
        {
            renderer.enabled = enable;
        }
    }

    // The holder lets go: the item falls to the floor under it.
    public void DropFrom(PlayerControllerB player)
    {
        if (!isHeld)
        {
            return;
        }
        hasHitGround = false;
        StartOfRound round = StartOfRound.Instance;
        Vector3 floor = transform.position;
        if (Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 30f,
                GameLayers.ItemFallMask, QueryTriggerInteraction.Ignore))
        {
            floor = hit.point + Vector3.up * (itemProperties != null ? itemProperties.verticalOffset : 0f);
        }
        bool inShip = round != null && round.shipBounds != null && round.shipBounds.bounds.Contains(floor);
        Transform parent = round == null ? null : inShip ? round.elevatorTransform : round.propsContainer;
        transform.SetParent(parent, true);
        isInElevator = inShip;
        isInShipRoom = round != null && round.shipInnerRoomBounds != null && round.shipInnerRoomBounds.bounds.Contains(floor);
        startFallingPosition = parent != null ? parent.InverseTransformPoint(transform.position) : transform.position;
        targetFloorPosition = parent != null ? parent.InverseTransformPoint(floor) : floor;
        fallTime = 0f;
        DiscardItem();
    }

    // ---- enemies ------------------------------------------------------------------------

    public virtual void GrabItemFromEnemy(EnemyAI enemy)
    {
        isHeldByEnemy = true;
    }

    public virtual void DiscardItemFromEnemy()
    {
        isHeldByEnemy = false;
    }
}

// Stand-in for the game's RagdollGrabbableObject: the grab handle of a dead body.
public class RagdollGrabbableObject : GrabbableObject
{
    public DeadBodyInfo ragdoll;
    public bool heldByEnemy;

    public override void Start()
    {
        base.Start();
        if (ragdoll == null)
        {
            ragdoll = GetComponentInParent<DeadBodyInfo>();
        }
    }

    public override void Update()
    {
        // The handle follows its body; it never falls on its own.
    }

    public override void GrabItem()
    {
        base.GrabItem();
        if (ragdoll != null)
        {
            ragdoll.SetBodyPartsKinematic(true);
        }
    }

    public override void DiscardItem()
    {
        base.DiscardItem();
        if (ragdoll != null)
        {
            ragdoll.SetBodyPartsKinematic(false);
            ragdoll.EnableCollisionOnBodyParts();
        }
    }

    public override void GrabItemFromEnemy(EnemyAI enemy)
    {
        base.GrabItemFromEnemy(enemy);
        heldByEnemy = true;
    }

    public override void DiscardItemFromEnemy()
    {
        base.DiscardItemFromEnemy();
        heldByEnemy = false;
    }
}

// Stand-in for the game's BeltBagItem: a bag that takes other items in.
public class BeltBagItem : GrabbableObject
{
    public System.Collections.Generic.List<GrabbableObject> objectsInBag = new System.Collections.Generic.List<GrabbableObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryAddObjectToBag(GrabbableObject gObject)
    {
        if (gObject == null || gObject == this || objectsInBag.Contains(gObject) || gObject.itemProperties == null
            || gObject.itemProperties.twoHanded)
        {
            return;
        }
        objectsInBag.Add(gObject);
        gObject.transform.SetParent(transform, false);
        gObject.transform.localPosition = Vector3.zero;
        gObject.EnablePhysics(false);
        gObject.EnableItemMeshes(false);
        gObject.isPocketed = true;
    }
}

// Stand-in for the game's Battery (an item's charge).
public class Battery
{
    public bool empty;
    public float charge;

    public Battery(bool isEmpty, float newCharge)
    {
        empty = isEmpty;
        charge = newCharge;
    }
}
