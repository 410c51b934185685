// Stand-in for the game's StartOfRound (game stand-in): the round's players and their slots, the ship
// (elevator, bounds, inner room), items, suits, ragdoll prefabs; clients connecting and leaving; the round
// start (openingDoorsSequence), the ship leaving (ShipHasLeft), the end-of-round body count
// (GetBodiesInShip) and the revive of every dead player (ReviveDeadPlayers).
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;

    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public GameObject[] allPlayerObjects = new GameObject[0];
    public PlayerControllerB localPlayerController;
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public int connectedPlayersAmount;
    public Transform[] playerSpawnPositions = new Transform[0];

    public Transform elevatorTransform;
    public Collider shipBounds;
    public Collider shipInnerRoomBounds;
    public Transform propsContainer;
    public int currentShipItemCount;
    public List<PlayerPhysicsRegion> CurrentPlayerPhysicsRegions = new List<PlayerPhysicsRegion>();

    public AllItemsList allItemsList;
    public UnlockablesList unlockablesList;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public List<GameObject> playerRagdolls = new List<GameObject>();

    public int collidersAndRoomMaskAndDefault = GameLayers.CollidersAndRoomMaskAndDefault;
    public Camera activeCamera;
    public AudioSource ship3DAudio;
    public AudioClip[] bodyCollisionSFX = new AudioClip[0];

    public bool allowLocalPlayerDeath = true;
    public bool inShipPhase = true;
    public bool shipDoorsEnabled;
    public bool shipHasLanded;
    public bool shipIsLeaving;

    // Stand-in only: the body count of the last round's end, for the example's status.
    public int lastBodiesInShip;

    private bool _callbacksAdded;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        Instance = this;
        AddCallbacks();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        AddCallbacks();
        // A host started before this round existed has connected already: it takes its own slot now.
        NetworkManager network = NetworkManager.Singleton;
        if (IsServer && network != null && !ClientPlayerList.ContainsKey(network.LocalClientId))
        {
            OnClientConnect(network.LocalClientId);
        }
        SetLocalPlayer();
    }

    private void AddCallbacks()
    {
        NetworkManager network = NetworkManager.Singleton;
        if (network != null && !_callbacksAdded)
        {
            _callbacksAdded = true;
            network.OnClientConnectedCallback += OnClientConnectedCallback;
            network.OnClientDisconnectCallback += OnClientDisconnectCallback;
        }
    }

    public override void OnDestroy()
    {
        NetworkManager network = NetworkManager.Singleton;
        if (network != null && _callbacksAdded)
        {
            network.OnClientConnectedCallback -= OnClientConnectedCallback;
            network.OnClientDisconnectCallback -= OnClientDisconnectCallback;
        }
        if (Instance == this)
        {
            Instance = null;
        }
        base.OnDestroy();
    }

    public Material SuitMaterial(int suitID)
    {
        if (unlockablesList == null || suitID < 0 || suitID >= unlockablesList.unlockables.Count
            || unlockablesList.unlockables[suitID] == null)
        {
            return null;
        }
        return unlockablesList.unlockables[suitID].suitMaterial;
    }

    // ---- connections ------------------------------------------------------------------------

    private void OnClientConnectedCallback(ulong clientId)
    {
        if (IsServer)
        {
            OnClientConnect(clientId);
        }
    }

    private void OnClientDisconnectCallback(ulong clientId)
    {
        if (!IsServer || !ClientPlayerList.TryGetValue(clientId, out int slot))
        {
            return;
        }
        OnClientDisconnectClientRpc(slot, clientId);
    }

    // Server: a client joined; the host takes slot 0, a client the first slot no one holds.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnClientConnect(ulong clientId)
    {
        if (!IsServer)
        {
            return;
        }
        int slot = 0;
        if (clientId != NetworkManager.ServerClientId)
        {
            slot = 1;
            while (slot < allPlayerScripts.Length && allPlayerScripts[slot].slotConnected)
            {
                slot++;
            }
        }
        if (slot >= allPlayerScripts.Length)
        {
            return;
        }
        ClientPlayerList[clientId] = slot;
        NetworkObject playerObject = allPlayerScripts[slot].NetworkObject;
        if (playerObject != null && playerObject.OwnerClientId != clientId)
        {
            playerObject.ChangeOwnership(clientId);
        }

        // Every client learns the whole roster, the joining one included.
        List<ulong> clients = new List<ulong>(ClientPlayerList.Keys);
        ulong[] ids = clients.ToArray();
        int[] slots = new int[ids.Length];
        for (int i = 0; i < ids.Length; i++)
        {
            slots[i] = ClientPlayerList[ids[i]];
        }
        OnPlayerConnectedClientRpc(clientId, slot, ids, slots);
    }

    public void OnPlayerConnectedClientRpc(ulong clientId, int assignedPlayerObjectId, ulong[] connectedPlayerIdsOrdered, int[] connectedSlots)
    {
        if (!RunClientRpc(nameof(OnPlayerConnectedClientRpc), clientId, assignedPlayerObjectId, connectedPlayerIdsOrdered, connectedSlots)) return;
        for (int i = 0; i < connectedPlayerIdsOrdered.Length && i < connectedSlots.Length; i++)
        {
            ClaimSlot(connectedPlayerIdsOrdered[i], connectedSlots[i]);
        }
        ClaimSlot(clientId, assignedPlayerObjectId);
        connectedPlayersAmount = ClientPlayerList.Count;
        SetLocalPlayer();
    }

    private void ClaimSlot(ulong clientId, int slot)
    {
        if (slot < 0 || slot >= allPlayerScripts.Length)
        {
            return;
        }
        ClientPlayerList[clientId] = slot;
        PlayerControllerB player = allPlayerScripts[slot];
        player.actualClientId = clientId;
        player.playerClientId = (ulong)slot;
        player.slotConnected = true;
        if (!player.isPlayerDead)
        {
            player.isPlayerControlled = true;
        }
    }

    private void SetLocalPlayer()
    {
        NetworkManager network = NetworkManager.Singleton;
        if (network != null && !network.IsServer && !network.IsConnectedClient)
        {
            // Not in a session yet, or a joining client: the slot comes when the host tells it.
            return;
        }
        ulong local = network != null ? network.LocalClientId : 0UL;
        int slot = ClientPlayerList.TryGetValue(local, out int found) ? found : (int)local;
        if (slot >= 0 && slot < allPlayerScripts.Length)
        {
            localPlayerController = allPlayerScripts[slot];
            for (int i = 0; i < allPlayerScripts.Length; i++)
            {
                allPlayerScripts[i].SetViewedLocally(i == slot);
            }
            activeCamera = localPlayerController.gameplayCamera;
            GameNetworkManager game = GameNetworkManager.Instance;
            if (game != null)
            {
                game.localPlayerController = localPlayerController;
            }
        }
    }

    public void OnClientDisconnectClientRpc(int playerObjectNumber, ulong clientId)
    {
        if (!RunClientRpc(nameof(OnClientDisconnectClientRpc), playerObjectNumber, clientId)) return;
        OnPlayerDC(playerObjectNumber, clientId);
    }

    // Every machine: a client left; its slot is freed and its player and body cleared.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerDC(int playerObjectNumber, ulong clientId)
    {
        if (playerObjectNumber < 0 || playerObjectNumber >= allPlayerScripts.Length)
        {
            return;
        }
        PlayerControllerB player = allPlayerScripts[playerObjectNumber];
        ClientPlayerList.Remove(clientId);
        connectedPlayersAmount = ClientPlayerList.Count;
        player.slotConnected = false;
        player.isPlayerControlled = false;
        player.isPlayerDead = false;
        player.health = 100;
        player.criticallyInjured = false;
        player.bleedingHeavily = false;
        if (player.deadBody != null)
        {
            Object.Destroy(player.deadBody.gameObject);
            player.deadBody = null;
        }
        player.ResetPlayerBloodObjects(true);
        player.SetPlayerModelVisible(true);
        if (IsServer && player.NetworkObject != null && player.NetworkObject.OwnerClientId != NetworkManager.ServerClientId)
        {
            player.NetworkObject.ChangeOwnership(NetworkManager.ServerClientId);
        }
    }

    // ---- the round --------------------------------------------------------------------------

    // Server: lands the ship and opens the doors on every machine.
    public void StartGame()
    {
        if (!IsServer)
        {
            return;
        }
        StartGameClientRpc();
    }

    public void StartGameClientRpc()
    {
        if (!RunClientRpc(nameof(StartGameClientRpc))) return;
        inShipPhase = false;
        shipIsLeaving = false;
        StartCoroutine(openingDoorsSequence());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator openingDoorsSequence()
    {
        shipHasLanded = false;
        yield return new WaitForSeconds(1f);
        shipHasLanded = true;
        shipDoorsEnabled = true;
    }

    // Server: the ship takes off; on every machine it has left a moment later.
    public void ShipLeave()
    {
        if (!IsServer || inShipPhase)
        {
            return;
        }
        ShipLeaveClientRpc();
    }

    public void ShipLeaveClientRpc()
    {
        if (!RunClientRpc(nameof(ShipLeaveClientRpc))) return;
        shipIsLeaving = true;
        shipDoorsEnabled = false;
        StartCoroutine(shipLeaveSequence());
    }

    private IEnumerator shipLeaveSequence()
    {
        yield return new WaitForSeconds(2f);
        ShipHasLeft();
    }

    // Every machine: the ship is gone. The server despawns the round's props, counts the bodies
    // brought back and ends the game for everyone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipHasLeft()
    {
        shipHasLanded = false;
        if (!IsServer)
        {
            return;
        }
        RoundManager round = RoundManager.Instance;
        int bodies = GetBodiesInShip();
        if (round != null)
        {
            round.DespawnPropsAtEndOfRound();
        }
        EndOfGameClientRpc(bodies);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetBodiesInShip()
    {
        int bodies = 0;
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            PlayerControllerB player = allPlayerScripts[i];
            if (player == null || !player.isPlayerDead || player.deadBody == null || player.deadBody.deactivated)
            {
                continue;
            }
            if (player.deadBody.isInShip)
            {
                bodies++;
            }
        }
        return bodies;
    }

    public void EndOfGameClientRpc(int bodiesInsured)
    {
        if (!RunClientRpc(nameof(EndOfGameClientRpc), bodiesInsured)) return;
        lastBodiesInShip = bodiesInsured;
        StartCoroutine(EndOfGame(bodiesInsured));
    }

    private IEnumerator EndOfGame(int bodiesInsured)
    {
        yield return new WaitForSeconds(1f);
        ReviveDeadPlayers();
        inShipPhase = true;
        shipIsLeaving = false;
    }

    // Stand-in only: the server revives every dead player on every machine (as the end of a game does).
    public void ReviveDeadPlayersClientRpc()
    {
        if (!RunClientRpc(nameof(ReviveDeadPlayersClientRpc))) return;
        ReviveDeadPlayers();
    }

    // Every machine: every dead player comes back at its spawn point, bodies and blood cleared.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveDeadPlayers()
    {
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            PlayerControllerB player = allPlayerScripts[i];
            if (player == null)
            {
                continue;
            }
            Vector3 spawn = i < playerSpawnPositions.Length && playerSpawnPositions[i] != null
                ? playerSpawnPositions[i].position
                : player.transform.position;
            if (player.isPlayerDead || player.deadBody != null)
            {
                player.Revive(spawn);
            }
            else
            {
                player.health = 100;
                player.criticallyInjured = false;
                player.bleedingHeavily = false;
                player.ResetPlayerBloodObjects(true);
            }
        }
    }
}
