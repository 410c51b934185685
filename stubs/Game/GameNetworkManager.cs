// Stand-in for the game's GameNetworkManager (game stand-in): the session holder next to the
// NetworkManager, with the local player and the disconnect that ends a session.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public PlayerControllerB localPlayerController;
    public bool isDisconnecting;
    public bool isHostingGame;

    public void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        isDisconnecting = false;
    }

    // Leaves the session: the network shuts down and the local player is forgotten.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect()
    {
        if (isDisconnecting)
        {
            return;
        }
        isDisconnecting = true;
        NetworkManager network = NetworkManager.Singleton;
        if (network != null)
        {
            network.Shutdown();
        }
        localPlayerController = null;
        isHostingGame = false;
        isDisconnecting = false;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }
}
