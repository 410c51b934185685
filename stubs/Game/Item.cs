// Stand-in for the game's Item and AllItemsList (game stand-in): an item type's properties (names, pose,
// sounds, flags) and the list of every item type.
using System.Collections.Generic;
using UnityEngine;

public class Item : ScriptableObject
{
    public int itemId;
    public string itemName;
    public GameObject spawnPrefab;
    public Texture2D itemIcon;

    public bool twoHanded;
    public bool twoHandedAnimation;
    public float weight = 1f;
    public bool itemSpawnsOnGround = true;
    public bool isScrap;
    public bool saveItemVariable;
    public int creditsWorth;
    public bool requiresBattery;
    public bool syncGrabFunction;
    public bool syncUseFunction;
    public bool syncDiscardFunction;
    public bool syncInteractLRFunction;
    public bool canBeInspected;
    public string[] toolTips = new string[0];
    public Mesh[] meshVariants = new Mesh[0];
    public Material[] materialVariants = new Material[0];

    public string grabAnim;
    public float grabAnimationTime;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
    public Vector3 restingRotation;
    public float verticalOffset;

    public AudioClip grabSFX;
    public AudioClip dropSFX;
    public AudioClip pocketSFX;
    public AudioClip throwSFX;
    public AudioClip[] clinkAudios = new AudioClip[0];
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}
