// Stand-in for the game's unlockables (game stand-in): UnlockableItem with its suit material, the
// UnlockablesList, and UnlockableSuit, the rack suit that switches a player's suit on every machine.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class UnlockableItem
{
    public string unlockableName;
    public int unlockableType;
    public Material suitMaterial;
    public bool alreadyUnlocked = true;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class UnlockableSuit : NetworkBehaviour
{
    public int suitID;

    // A player takes this suit from the rack: its owner asks the server, the server tells every client.
    public void SwitchSuitToThis(PlayerControllerB playerWhoTriggered)
    {
        if (playerWhoTriggered == null)
        {
            return;
        }
        SwitchSuitForPlayer(playerWhoTriggered, suitID);
        SwitchSuitServerRpc((int)playerWhoTriggered.playerClientId);
    }

    public void SwitchSuitServerRpc(int playerID)
    {
        if (!RunServerRpc(nameof(SwitchSuitServerRpc), playerID)) return;
        SwitchSuitClientRpc(playerID);
    }

    public void SwitchSuitClientRpc(int playerID)
    {
        if (!RunClientRpc(nameof(SwitchSuitClientRpc), playerID)) return;
        StartOfRound round = StartOfRound.Instance;
        if (round == null || playerID < 0 || playerID >= round.allPlayerScripts.Length)
        {
            return;
        }
        PlayerControllerB player = round.allPlayerScripts[playerID];
        if (player.IsOwner)
        {
            // The owner switched already.
            return;
        }
        SwitchSuitForPlayer(player, suitID);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SwitchSuitForPlayer(PlayerControllerB player, int suitID, bool playAudio = true)
    {
        StartOfRound round = StartOfRound.Instance;
        Material suit = round != null ? round.SuitMaterial(suitID) : null;
        if (player == null || suit == null)
        {
            return;
        }
        SetSuit(player.thisPlayerModel, suit);
        SetSuit(player.thisPlayerModelLOD1, suit);
        SetSuit(player.thisPlayerModelLOD2, suit);
        SetSuit(player.thisPlayerModelArms, suit);
        player.currentSuitID = suitID;
    }

    private static void SetSuit(Renderer renderer, Material suit)
    {
        if (renderer != null)
        {
            renderer.sharedMaterial = suit;
        }
    }
}
