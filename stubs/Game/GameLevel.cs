// Stand-in only (game stand-in): builds the level the example plays in, the same way on host and client:
// the round objects (StartOfRound, RoundManager, GameNetworkManager), a room with floor and walls, the ship
// with its bounds and inner room, players with rigs, renderers and cameras, items, suits, one of each enemy
// the plugin names and the ragdoll prefabs. Scene network objects get fixed GlobalObjectIdHash values in a
// fixed order. Everything is built under inactive roots and switched on at the end, so Awake runs with the
// fields set, as for objects loaded with a scene.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;

public static class GameLevel
{
    // Scene network object hashes: distinct and fixed.
    public const uint StartOfRoundHash = 1001;
    public const uint RoundManagerHash = 1002;
    public const uint PlayerHashBase = 2000;
    public const uint ItemHashBase = 3000;
    public const uint SuitHashBase = 4000;
    public const uint EnemyHashBase = 5000;

    public const int MaxPlayers = 4;
    public const float PlayerSpacing = 1.5f;
    public const int BloodDropsPerPlayer = 8;

    // The ship sits at the room's north end; its inner room is its back half.
    public static readonly Vector3 ShipPosition = new Vector3(0f, 0f, 14f);
    public static readonly Vector3 ShipSize = new Vector3(8f, 4f, 10f);

    private static readonly List<Object> Built = new List<Object>();
    private static Shader _lit;
    private static AudioMixerGroup _sfxGroup;

    // The bone names of the player rig, parent first, with each bone's offset from its parent.
    private static readonly Bone[] RigBones =
    {
        new Bone("spine", "metarig", new Vector3(0f, 0.95f, 0f)),
        new Bone("spine.001", "spine", new Vector3(0f, 0.12f, 0f)),
        new Bone("spine.002", "spine.001", new Vector3(0f, 0.12f, 0f)),
        new Bone("spine.003", "spine.002", new Vector3(0f, 0.15f, 0f)),
        new Bone("spine.004", "spine.003", new Vector3(0f, 0.2f, 0f)),
        new Bone("shoulder.L", "spine.003", new Vector3(-0.08f, 0.12f, 0f)),
        new Bone("arm.L_upper", "shoulder.L", new Vector3(-0.12f, 0f, 0f)),
        new Bone("arm.L_lower", "arm.L_upper", new Vector3(-0.28f, 0f, 0f)),
        new Bone("hand.L", "arm.L_lower", new Vector3(-0.25f, 0f, 0f)),
        new Bone("shoulder.R", "spine.003", new Vector3(0.08f, 0.12f, 0f)),
        new Bone("arm.R_upper", "shoulder.R", new Vector3(0.12f, 0f, 0f)),
        new Bone("arm.R_lower", "arm.R_upper", new Vector3(0.28f, 0f, 0f)),
        new Bone("hand.R", "arm.R_lower", new Vector3(0.25f, 0f, 0f)),
        new Bone("thigh.L", "spine", new Vector3(-0.1f, -0.05f, 0f)),
        new Bone("shin.L", "thigh.L", new Vector3(0f, -0.42f, 0f)),
        new Bone("foot.L", "shin.L", new Vector3(0f, -0.4f, 0.05f)),
        new Bone("thigh.R", "spine", new Vector3(0.1f, -0.05f, 0f)),
        new Bone("shin.R", "thigh.R", new Vector3(0f, -0.42f, 0f)),
        new Bone("foot.R", "shin.R", new Vector3(0f, -0.4f, 0.05f)),
    };

    private readonly struct Bone
    {
        public readonly string Name;
        public readonly string Parent;
        public readonly Vector3 Offset;

        public Bone(string name, string parent, Vector3 offset)
        {
            Name = name;
            Parent = parent;
            Offset = offset;
        }
    }

    // The ragdoll's body parts in bodyParts order; index 5 is the chest, the part an enemy's jaw holds.
    private static readonly string[] RagdollParts =
    {
        "spine.004", "arm.L_upper", "arm.L_lower", "arm.R_upper", "arm.R_lower",
        "spine.003", "spine", "thigh.L", "shin.L", "thigh.R", "shin.R",
    };

    // The ragdoll prefabs by deathAnimation index; the last one's head comes off as its own object.
    public static readonly string[] RagdollNames =
    {
        "PlayerRagdoll", "PlayerRagdollHeadBurst", "PlayerRagdollHeadGone", "PlayerRagdollSlicedInHalf",
        "PlayerRagdollDetachedHead",
    };

    public static readonly string[] SuitNames = { "Orange suit", "Green suit", "Hazard suit" };

    /// <summary>
    /// Builds the level with <paramref name="playerCount"/> players (1 to 4) and returns its StartOfRound.
    /// Call it on every machine after the NetworkManager exists (the GameNetworkManager joins its object)
    /// and before it starts as host or client, so the scene network objects match; a second call first
    /// clears the previous level.
    /// </summary>
    public static StartOfRound Build(int playerCount)
    {
        playerCount = Mathf.Clamp(playerCount, 1, MaxPlayers);
        Clear();
        GameLayers.Register();
        _lit = Shader.Find("HDRP/Lit");
        _sfxGroup = new AudioMixerGroup();
        _sfxGroup.name = "SFX";
        HoarderBugAI.grabbableObjectsInMap.Clear();
        HoarderBugAI.HoarderBugItems.Clear();

        List<GameObject> roots = new List<GameObject>();

        GameObject environment = Root("Environment", roots);
        BuildRoom(environment.transform);

        GameObject ship = Root("HangarShip", roots);
        ship.transform.position = ShipPosition;
        Collider shipBounds;
        Collider innerRoom;
        AudioSource ship3DAudio;
        BuildShip(ship.transform, out shipBounds, out innerRoom, out ship3DAudio);

        GameObject props = Root("PropsContainer", roots);

        // The round objects.
        GameObject roundObject = Root("StartOfRound", roots);
        Network(roundObject, StartOfRoundHash);
        StartOfRound round = roundObject.AddComponent<StartOfRound>();
        round.elevatorTransform = ship.transform;
        round.shipBounds = shipBounds;
        round.shipInnerRoomBounds = innerRoom;
        round.propsContainer = props.transform;
        round.ship3DAudio = ship3DAudio;
        round.bodyCollisionSFX = new[] { Clip("BodyCollision1"), Clip("BodyCollision2") };
        round.levels = new[] { BuildLevel() };

        GameObject managerObject = Root("RoundManager", roots);
        Network(managerObject, RoundManagerHash);
        RoundManager manager = managerObject.AddComponent<RoundManager>();
        manager.spawnedScrapContainer = props.transform;

        // The session holder sits next to the NetworkManager, as in the game.
        GameNetworkManager gameNetwork;
        if (NetworkManager.Singleton != null)
        {
            gameNetwork = NetworkManager.Singleton.gameObject.AddComponent<GameNetworkManager>();
            Built.Add(gameNetwork);
        }
        else
        {
            gameNetwork = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            Built.Add(gameNetwork.gameObject);
        }

        // Suits and items.
        round.unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
        for (int i = 0; i < SuitNames.Length; i++)
        {
            round.unlockablesList.unlockables.Add(new UnlockableItem
            {
                unlockableName = SuitNames[i],
                suitMaterial = Mat(SuitNames[i].Replace(' ', '_')),
            });
        }
        round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();

        // The ragdoll prefabs: inactive templates.
        for (int i = 0; i < RagdollNames.Length; i++)
        {
            round.playerRagdolls.Add(BuildRagdoll(RagdollNames[i], round, i == RagdollNames.Length - 1));
        }

        // Players.
        GameObject playersRoot = Root("Players", roots);
        round.allPlayerScripts = new PlayerControllerB[playerCount];
        round.allPlayerObjects = new GameObject[playerCount];
        round.playerSpawnPositions = new Transform[playerCount];
        for (int i = 0; i < playerCount; i++)
        {
            GameObject spawn = new GameObject("PlayerSpawn" + i);
            spawn.transform.SetParent(environment.transform, false);
            spawn.transform.position = new Vector3((i - (playerCount - 1) * 0.5f) * PlayerSpacing, 0f, 0f);
            round.playerSpawnPositions[i] = spawn.transform;

            PlayerControllerB player = BuildPlayer(i, playersRoot.transform, spawn.transform.position, round);
            round.allPlayerScripts[i] = player;
            round.allPlayerObjects[i] = player.gameObject;
        }

        // Scene items: a flashlight, a scrap bottle and a belt bag, in the room.
        Item flashlight = ItemType(round, 1, "Flashlight", false, false);
        Item bottle = ItemType(round, 2, "Mug", false, true);
        Item beltBag = ItemType(round, 3, "Belt bag", false, false);
        Item body = ItemType(round, 4, "Body", true, false);
        flashlight.spawnPrefab = ItemPrefab<GrabbableObject>("FlashlightItem", flashlight);
        bottle.spawnPrefab = ItemPrefab<GrabbableObject>("MugItem", bottle);
        beltBag.spawnPrefab = ItemPrefab<BeltBagItem>("BeltBag", beltBag);
        body.spawnPrefab = null;
        SceneItem<GrabbableObject>("FlashlightItem", flashlight, ItemHashBase + 1, props.transform, new Vector3(3f, 0f, 3f));
        SceneItem<GrabbableObject>("MugItem", bottle, ItemHashBase + 2, props.transform, new Vector3(-3f, 0f, 3f));
        SceneItem<BeltBagItem>("BeltBag", beltBag, ItemHashBase + 3, props.transform, new Vector3(0f, 0f, 4f));

        // The suit rack in the ship.
        for (int i = 0; i < SuitNames.Length; i++)
        {
            GameObject suit = new GameObject(SuitNames[i]);
            suit.transform.SetParent(ship.transform, false);
            suit.transform.localPosition = new Vector3(3.5f, 1f, -1f + i * 0.5f);
            Network(suit, SuitHashBase + (uint)i);
            suit.AddComponent<UnlockableSuit>().suitID = i;
        }

        // One of each enemy the plugin names, spread along the room's south side.
        GameObject enemiesRoot = Root("Enemies", roots);
        uint enemyHash = EnemyHashBase;
        manager.SpawnedEnemies.Add(Enemy<JesterAI>("JesterEnemy", enemiesRoot.transform, new Vector3(-9f, 0f, -8f), enemyHash++));
        manager.SpawnedEnemies.Add(Enemy<DressGirlAI>("DressGirl", enemiesRoot.transform, new Vector3(-6f, 0f, -8f), enemyHash++));
        MouthDogAI dog = Enemy<MouthDogAI>("MouthDog", enemiesRoot.transform, new Vector3(-3f, 0f, -8f), enemyHash++);
        dog.mouthGrip = Child(dog.transform, "MouthGrip", new Vector3(0f, 1f, 1.2f));
        manager.SpawnedEnemies.Add(dog);
        ForestGiantAI giant = Enemy<ForestGiantAI>("ForestGiant", enemiesRoot.transform, new Vector3(0f, 0f, -8f), enemyHash++);
        giant.holdPlayerPoint = Child(giant.transform, "HoldPlayerPoint", new Vector3(0f, 6f, 1f));
        manager.SpawnedEnemies.Add(giant);
        manager.SpawnedEnemies.Add(Enemy<CadaverBloomAI>("CadaverBloom", enemiesRoot.transform, new Vector3(3f, 0f, -8f), enemyHash++));
        HoarderBugAI bug = Enemy<HoarderBugAI>("HoarderBug", enemiesRoot.transform, new Vector3(6f, 0f, -8f), enemyHash++);
        bug.grabTarget = Child(bug.transform, "GrabTarget", new Vector3(0f, 0.5f, 0.5f));
        bug.nestPosition = new Vector3(6f, 0f, -10f);
        manager.SpawnedEnemies.Add(bug);
        manager.SpawnedEnemies.Add(Enemy<ButlerEnemyAI>("Butler", enemiesRoot.transform, new Vector3(9f, 0f, -8f), enemyHash++));
        manager.SpawnedEnemies.Add(Enemy<SandWormAI>("SandWorm", enemiesRoot.transform, new Vector3(12f, -2f, -12f), enemyHash++));

        // The scene loads: every root comes alive, round objects first.
        for (int i = 0; i < roots.Count; i++)
        {
            roots[i].SetActive(true);
        }
        if (gameNetwork != null && !gameNetwork.gameObject.activeSelf)
        {
            gameNetwork.gameObject.SetActive(true);
        }
        return round;
    }

    /// <summary>Destroys what the last Build made (at the end of the frame, as Destroy does).</summary>
    public static void Clear()
    {
        for (int i = 0; i < Built.Count; i++)
        {
            if (Built[i] != null)
            {
                Object.Destroy(Built[i]);
            }
        }
        Built.Clear();
    }

    // ---- room and ship ------------------------------------------------------------------------

    private static void BuildRoom(Transform parent)
    {
        // The floor's top is at y = 0; the walls close a 40 x 40 m room.
        Solid("Floor", parent, new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f), GameLayers.Colliders, "Concrete");
        Solid("WallNorth", parent, new Vector3(0f, 2f, 20.5f), new Vector3(40f, 4f, 1f), GameLayers.Room, "Wall");
        Solid("WallSouth", parent, new Vector3(0f, 2f, -20.5f), new Vector3(40f, 4f, 1f), GameLayers.Room, "Wall");
        Solid("WallEast", parent, new Vector3(20.5f, 2f, 0f), new Vector3(1f, 4f, 40f), GameLayers.Room, "Wall");
        Solid("WallWest", parent, new Vector3(-20.5f, 2f, 0f), new Vector3(1f, 4f, 40f), GameLayers.Room, "Wall");
        Solid("Crate", parent, new Vector3(6f, 0.5f, 2f), new Vector3(1f, 1f, 1f), GameLayers.Default, "Wood");
    }

    private static void BuildShip(Transform ship, out Collider bounds, out Collider innerRoom, out AudioSource audio)
    {
        // The ship stands on the room's floor; its back wall is its own.
        Solid("ShipWallBack", ship, new Vector3(0f, 2f, ShipSize.z * 0.5f + 0.1f), new Vector3(ShipSize.x, 4f, 0.2f), GameLayers.Room, "ShipWall");

        GameObject boundsObject = new GameObject("ShipBounds");
        boundsObject.layer = GameLayers.Triggers;
        boundsObject.transform.SetParent(ship, false);
        boundsObject.transform.localPosition = new Vector3(0f, ShipSize.y * 0.5f, 0f);
        BoxCollider box = boundsObject.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = ShipSize;
        bounds = box;

        GameObject roomObject = new GameObject("ShipInnerRoomBounds");
        roomObject.layer = GameLayers.Triggers;
        roomObject.transform.SetParent(ship, false);
        roomObject.transform.localPosition = new Vector3(0f, ShipSize.y * 0.5f, ShipSize.z * 0.25f);
        BoxCollider room = roomObject.AddComponent<BoxCollider>();
        room.isTrigger = true;
        room.size = new Vector3(ShipSize.x, ShipSize.y, ShipSize.z * 0.5f);
        innerRoom = room;

        GameObject speaker = new GameObject("Ship3DAudio");
        speaker.transform.SetParent(ship, false);
        speaker.transform.localPosition = new Vector3(0f, 3f, 0f);
        audio = Speaker(speaker);
    }

    private static SelectableLevel BuildLevel()
    {
        SelectableLevel level = ScriptableObject.CreateInstance<SelectableLevel>();
        level.name = "ExperimentationLevel";
        level.PlanetName = "41 Experimentation";
        GameObject mine = new GameObject("Landmine");
        mine.SetActive(false);
        Built.Add(mine);
        AudioSource mineAudio = Speaker(mine);
        mine.AddComponent<Landmine>().mineAudio = mineAudio;
        level.spawnableMapObjects = new[] { new SpawnableMapObject { prefabToSpawn = mine } };
        return level;
    }

    // ---- players ------------------------------------------------------------------------------

    private static PlayerControllerB BuildPlayer(int slot, Transform parent, Vector3 position, StartOfRound round)
    {
        GameObject root = new GameObject(slot == 0 ? "Player" : "Player (" + slot + ")");
        root.layer = GameLayers.Player;
        root.tag = "Player";
        root.transform.SetParent(parent, false);
        root.transform.position = position;
        Network(root, PlayerHashBase + (uint)slot);

        CharacterController controller = root.AddComponent<CharacterController>();
        controller.center = new Vector3(0f, 0.9f, 0f);
        controller.height = 1.8f;
        controller.radius = 0.3f;

        PlayerControllerB player = root.AddComponent<PlayerControllerB>();
        player.playersManager = round;
        player.playerClientId = (ulong)slot;
        player.actualClientId = (ulong)slot;
        player.playerUsername = "Player #" + slot;
        player.thisPlayerBody = root.transform;
        player.thisController = controller;
        player.localItemHolder = Child(root.transform, "LocalItemHolder", new Vector3(0.3f, 1.2f, 0.4f));

        // The body model and its rig.
        GameObject model = new GameObject("ScavengerModel");
        model.transform.SetParent(root.transform, false);
        Dictionary<string, Transform> rig = BuildRig(model.transform);
        player.upperSpine = rig["spine.004"];
        player.lowerSpine = rig["spine.003"];
        player.playerBodyAnimator = rig["metarig"].gameObject.AddComponent<Animator>();
        Material suit = round.SuitMaterial(0);
        player.thisPlayerModel = BodyRenderer("LOD1", model.transform, rig, suit);
        player.thisPlayerModelLOD1 = BodyRenderer("LOD2", model.transform, rig, suit);
        player.thisPlayerModelLOD2 = BodyRenderer("LOD3", model.transform, rig, suit);

        // The camera, with the first-person arms under it.
        Transform cameraContainer = Child(root.transform, "CameraContainer", new Vector3(0f, 1.6f, 0f));
        player.cameraContainerTransform = cameraContainer;
        GameObject cameraObject = new GameObject("MainCamera");
        cameraObject.transform.SetParent(cameraContainer, false);
        player.gameplayCamera = cameraObject.AddComponent<Camera>();
        player.gameplayCamera.enabled = false;

        GameObject arms = new GameObject("ScavengerModelArms");
        arms.transform.SetParent(cameraContainer, false);
        arms.transform.localPosition = new Vector3(0f, -1.4f, 0.1f);
        Dictionary<string, Transform> armsRig = BuildRig(arms.transform);
        player.playerModelArmsMetarig = armsRig["metarig"];
        player.thisPlayerModelArms = BodyRenderer("ArmsLOD", arms.transform, armsRig, suit);

        // Voice and footsteps.
        GameObject movement = new GameObject("Audios");
        movement.transform.SetParent(root.transform, false);
        player.movementAudio = Speaker(movement);
        player.footstepClips = new[] { Clip("Footstep1"), Clip("Footstep2"), Clip("Footstep3") };

        // Vanilla blood: pooled floor drops and body decals, all off.
        GameObject bloodPool = new GameObject("PlayerBloodPool" + slot);
        bloodPool.transform.SetParent(parent, false);
        for (int i = 0; i < GameLevel.BloodDropsPerPlayer; i++)
        {
            GameObject drop = new GameObject("BloodDrop" + i);
            drop.transform.SetParent(bloodPool.transform, false);
            drop.SetActive(false);
            player.playerBloodPooledObjects.Add(drop);
        }
        GameObject bodyBlood = new GameObject("BodyBloodDecal");
        bodyBlood.transform.SetParent(rig["spine.003"], false);
        bodyBlood.SetActive(false);
        player.bodyBloodDecals = new[] { bodyBlood };

        return player;
    }

    // Builds metarig and the bones under it; returns them by name, metarig included.
    private static Dictionary<string, Transform> BuildRig(Transform model)
    {
        Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
        GameObject metarig = new GameObject("metarig");
        metarig.transform.SetParent(model, false);
        bones["metarig"] = metarig.transform;
        for (int i = 0; i < RigBones.Length; i++)
        {
            Bone bone = RigBones[i];
            bones[bone.Name] = Child(bones[bone.Parent], bone.Name, bone.Offset);
        }
        return bones;
    }

    private static SkinnedMeshRenderer BodyRenderer(string name, Transform parent, Dictionary<string, Transform> rig, Material suit)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        SkinnedMeshRenderer renderer = go.AddComponent<SkinnedMeshRenderer>();
        List<Transform> bones = new List<Transform>();
        foreach (KeyValuePair<string, Transform> bone in rig)
        {
            if (bone.Key != "metarig")
            {
                bones.Add(bone.Value);
            }
        }
        renderer.bones = bones.ToArray();
        renderer.rootBone = rig["spine"];
        renderer.sharedMesh = BoxMesh(name + "Mesh", new Vector3(0.5f, 1.8f, 0.3f), new Vector3(0f, 0f, 0f));
        renderer.sharedMaterial = suit;
        return renderer;
    }

    // ---- ragdolls -----------------------------------------------------------------------------

    private static GameObject BuildRagdoll(string name, StartOfRound round, bool detachedHead)
    {
        GameObject root = new GameObject(name);
        root.SetActive(false);
        Built.Add(root);
        root.layer = GameLayers.PlayerRagdoll;
        DeadBodyInfo body = root.AddComponent<DeadBodyInfo>();

        Dictionary<string, Transform> rig = BuildRig(root.transform);
        body.bodyParts = new Rigidbody[RagdollParts.Length];
        for (int i = 0; i < RagdollParts.Length; i++)
        {
            Transform bone = rig[RagdollParts[i]];
            bone.gameObject.layer = GameLayers.PlayerRagdoll;
            Rigidbody part = bone.gameObject.AddComponent<Rigidbody>();
            part.mass = 3f;
            BoxCollider collider = bone.gameObject.AddComponent<BoxCollider>();
            collider.size = new Vector3(0.15f, 0.15f, 0.15f);
            body.bodyParts[i] = part;
        }
        // Each part hangs on the nearest part above it.
        for (int i = 0; i < RagdollParts.Length; i++)
        {
            Transform bone = rig[RagdollParts[i]];
            Rigidbody above = bone.parent != null ? bone.parent.GetComponentInParent<Rigidbody>() : null;
            if (above != null)
            {
                CharacterJoint joint = bone.gameObject.AddComponent<CharacterJoint>();
                joint.connectedBody = above;
            }
        }

        Material suit = round.SuitMaterial(0);
        BodyRenderer("LOD1", root.transform, rig, suit);

        GameObject scan = new GameObject("ScanNode");
        scan.layer = GameLayers.ScanNode;
        scan.transform.SetParent(rig["spine.003"], false);
        scan.AddComponent<BoxCollider>().isTrigger = true;
        ScanNodeProperties properties = scan.AddComponent<ScanNodeProperties>();
        properties.headerText = "Body";
        properties.subText = "Deceased";
        properties.nodeType = 1;
        properties.maxRange = 13;

        GameObject radar = new GameObject("RadarDot");
        radar.transform.SetParent(rig["spine.003"], false);
        radar.SetActive(false);
        body.radarDot = radar;

        if (detachedHead)
        {
            GameObject head = new GameObject("DetachedHead");
            head.layer = GameLayers.PlayerRagdoll;
            head.transform.SetParent(root.transform, false);
            head.transform.localPosition = rig["spine.004"].position - root.transform.position + Vector3.up * 0.15f;
            head.AddComponent<MeshFilter>().sharedMesh = BoxMesh("DetachedHeadMesh", new Vector3(0.25f, 0.3f, 0.25f), Vector3.zero);
            head.AddComponent<MeshRenderer>().sharedMaterial = suit;
            head.AddComponent<BoxCollider>().size = new Vector3(0.25f, 0.3f, 0.25f);
            head.AddComponent<Rigidbody>().mass = 2f;
            body.detachedHead = true;
            body.detachedHeadObject = head.transform;
        }

        GameObject grab = new GameObject("GrabBody");
        grab.layer = GameLayers.Props;
        grab.transform.SetParent(rig["spine.003"], false);
        grab.AddComponent<BoxCollider>().isTrigger = true;
        RagdollGrabbableObject handle = grab.AddComponent<RagdollGrabbableObject>();
        handle.ragdoll = body;
        handle.grabbableToEnemies = false;
        body.grabBodyObject = handle;
        return root;
    }

    // ---- items, enemies -----------------------------------------------------------------------

    private static Item ItemType(StartOfRound round, int id, string itemName, bool twoHanded, bool scrap)
    {
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = itemName.Replace(' ', '_');
        item.itemId = id;
        item.itemName = itemName;
        item.twoHanded = twoHanded;
        item.isScrap = scrap;
        item.verticalOffset = 0.1f;
        item.grabSFX = Clip(item.name + "Grab");
        item.dropSFX = Clip(item.name + "Drop");
        item.pocketSFX = Clip(item.name + "Pocket");
        item.throwSFX = Clip(item.name + "Throw");
        item.itemIcon = new Texture2D(64, 64);
        item.itemIcon.name = item.name + "Icon";
        item.grabAnim = twoHanded ? "HoldLung" : "HoldOneHanded";
        item.positionOffset = new Vector3(0f, 0.05f, 0.1f);
        round.allItemsList.itemsList.Add(item);
        return item;
    }

    private static GameObject ItemPrefab<T>(string name, Item item) where T : GrabbableObject
    {
        GameObject prefab = ItemObject<T>(name, item);
        prefab.SetActive(false);
        Built.Add(prefab);
        return prefab;
    }

    private static void SceneItem<T>(string name, Item item, uint hash, Transform props, Vector3 position) where T : GrabbableObject
    {
        GameObject go = ItemObject<T>(name, item);
        go.transform.SetParent(props, false);
        go.transform.position = position + Vector3.up * item.verticalOffset;
        Network(go, hash);
        T grabbable = go.GetComponent<T>();
        grabbable.isInFactory = true;
    }

    private static GameObject ItemObject<T>(string name, Item item) where T : GrabbableObject
    {
        GameObject go = new GameObject(name);
        go.layer = GameLayers.Props;
        go.tag = "PhysicsProp";
        BoxCollider collider = go.AddComponent<BoxCollider>();
        collider.size = new Vector3(0.3f, 0.3f, 0.3f);
        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = Mat(item.name + "Mat");
        go.AddComponent<MeshFilter>().sharedMesh = BoxMesh(item.name + "Mesh", new Vector3(0.3f, 0.3f, 0.3f), Vector3.zero);
        Speaker(go);
        T grabbable = go.AddComponent<T>();
        grabbable.itemProperties = item;
        grabbable.mainObjectRenderer = renderer;
        return go;
    }

    private static T Enemy<T>(string name, Transform parent, Vector3 position, uint hash) where T : EnemyAI
    {
        GameObject go = new GameObject(name);
        go.layer = GameLayers.Enemies;
        go.tag = "Enemy";
        go.transform.SetParent(parent, false);
        go.transform.position = position;
        Network(go, hash);
        BoxCollider collider = go.AddComponent<BoxCollider>();
        collider.isTrigger = true;
        collider.center = new Vector3(0f, 1f, 0f);
        collider.size = new Vector3(1f, 2f, 1f);
        return go.AddComponent<T>();
    }

    // ---- helpers ------------------------------------------------------------------------------

    private static GameObject Root(string name, List<GameObject> roots)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        roots.Add(go);
        Built.Add(go);
        return go;
    }

    private static Transform Child(Transform parent, string name, Vector3 localPosition)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go.transform;
    }

    private static void Network(GameObject go, uint hash)
    {
        NetworkObject networkObject = go.AddComponent<NetworkObject>();
        networkObject.GlobalObjectIdHash = hash;
    }

    private static void Solid(string name, Transform parent, Vector3 localPosition, Vector3 size, int layer, string material)
    {
        GameObject go = new GameObject(name);
        go.layer = layer;
        go.isStatic = true;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        go.AddComponent<BoxCollider>().size = size;
        go.AddComponent<MeshFilter>().sharedMesh = BoxMesh(name + "Mesh", size, Vector3.zero);
        go.AddComponent<MeshRenderer>().sharedMaterial = Mat(material);
    }

    private static Material Mat(string name)
    {
        Material material = new Material(_lit);
        material.name = name;
        return material;
    }

    private static AudioSource Speaker(GameObject go)
    {
        AudioSource source = go.AddComponent<AudioSource>();
        source.outputAudioMixerGroup = _sfxGroup;
        return source;
    }

    private static AudioClip Clip(string name)
    {
        // Each clip holds 4410 samples on one channel at 44100 Hz, so it lasts 0.1 s. No data is
        // written and no reader is given, so its samples stay zero and it plays silence.
        AudioClip clip = AudioClip.Create(name, 4410, 1, 44100, false);
        return clip;
    }

    private static Mesh BoxMesh(string name, Vector3 size, Vector3 center)
    {
        // Only the bounds are set: the mesh has no vertices or triangles. Every renderer given one
        // of these meshes, the skinned body renderers included, draws nothing, though the bounds
        // still carry the box's size and centre.
        Mesh mesh = new Mesh();
        mesh.name = name;
        mesh.bounds = new Bounds(center, size);
        return mesh;
    }
}
