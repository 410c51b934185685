// Stand-in for the game's RoundManager (game stand-in): the round's spawned enemies and the server's
// despawn of the round's props when the round ends.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;

    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public Transform spawnedScrapContainer;

    public void Awake()
    {
        Instance = this;
    }

    public override void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
        base.OnDestroy();
    }

    // Server: every item left outside the ship at the end of the round is removed (bodies' grab
    // handles and held items stay).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnPropsAtEndOfRound(bool despawnAllItems = false)
    {
        if (!IsServer)
        {
            return;
        }
        GrabbableObject[] items = Object.FindObjectsOfType<GrabbableObject>();
        for (int i = 0; i < items.Length; i++)
        {
            GrabbableObject item = items[i];
            if (item == null || item is RagdollGrabbableObject || item.isHeld)
            {
                continue;
            }
            if (!despawnAllItems && (item.isInShipRoom || item.isInElevator))
            {
                continue;
            }
            NetworkObject networkObject = item.NetworkObject;
            if (networkObject != null && networkObject.IsSpawned)
            {
                networkObject.Despawn(true);
            }
            else
            {
                Object.Destroy(item.gameObject);
            }
        }
    }
}
