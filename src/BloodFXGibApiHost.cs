/*
 * Answers gib API queries for the host: whether the gib kit is ready, the network policy, the
 * current frame, victim descriptions, and prefixed trace lines. DescribeVictim returns a
 * zero-valued BloodFXGibApiVictim unless the victim passes one of two checks. The first check
 * accepts the local player on any peer. The second accepts, only on the server, a controlled
 * player the server owns, whose roster slot and owner fields pass BloodFXGibApiGate.OwnsVictim. An
 * accepted victim is built from true, an alive flag taken from isPlayerDead, and the player's slot
 * id.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Experience.BloodFX;

// The host implementation installed as BloodFXGibApi.Host; the gib sources also use DescribeVictim directly.
internal sealed class BloodFXGibApiHost : IBloodFXGibApiHost
{
    public bool GibKitReady
    {
        // A missing Enabled config entry counts as disabled, so the kit is ready only when the
        // flag is on and gib assets are loaded.
        get { return (BloodFXBootstrap.Enabled?.Value ?? false) && BloodFXAssets.HasGibAssets; }
    }

    public BloodFXPolicy Policy
    {
        get { return BloodFXNet.Policy; }
    }

    public int Frame
    {
        get { return Time.frameCount; }
    }

    public BloodFXGibApiVictim Describe(PlayerControllerB victim)
    {
        return DescribeVictim(victim);
    }

    internal static BloodFXGibApiVictim DescribeVictim(PlayerControllerB victim)
    {
        if (victim == null)
        {
            return default(BloodFXGibApiVictim);
        }
        GameNetworkManager net = GameNetworkManager.Instance;
        if (net == null)
        {
            return default(BloodFXGibApiVictim);
        }
        // The local player is described from its own fields without any server or roster checks.
        if (net.localPlayerController == victim)
        {
            return new BloodFXGibApiVictim(true, !victim.isPlayerDead, (int)victim.playerClientId);
        }
        return DescribeHostDummy(victim);
    }

    private static BloodFXGibApiVictim DescribeHostDummy(PlayerControllerB victim)
    {
        NetworkManager net = NetworkManager.Singleton;
        // Victims that are not the local player can be described only on the server; a client gets
        // the zero-valued result.
        if (net == null || !net.IsServer)
        {
            return default(BloodFXGibApiVictim);
        }
        // Only a controlled player instance that the server itself owns is described here.
        if (!victim.isPlayerControlled || !victim.IsOwner)
        {
            return default(BloodFXGibApiVictim);
        }
        int slot = (int)victim.playerClientId;
        StartOfRound round = StartOfRound.Instance;
        // ClientPlayerList must exist because the gate receives it, and the slot must index
        // allPlayerScripts; for example, id 5 with four scripts is rejected.
        if (round == null || round.allPlayerScripts == null || round.ClientPlayerList == null
                || slot < 0 || slot >= round.allPlayerScripts.Length)
        {
            return default(BloodFXGibApiVictim);
        }
        PlayerControllerB roster = round.allPlayerScripts[slot];
        // The controller must be the same object stored at its own slot, so a stray instance
        // carrying a reused id is rejected.
        if (roster != victim)
        {
            return default(BloodFXGibApiVictim);
        }
        // Owner of the roster slot's NetworkObject, when that object exists.
        ulong? rosterOwner = null;
        // rosterOwner stays null when allPlayerObjects is short, the slot's object is missing, or
        // it has no NetworkObject, and the gate then receives null.
        if (round.allPlayerObjects != null && slot < round.allPlayerObjects.Length)
        {
            GameObject rosterObject = round.allPlayerObjects[slot];
            if (rosterObject != null)
            {
                NetworkObject networkObject = rosterObject.GetComponent<NetworkObject>();
                if (networkObject != null)
                {
                    rosterOwner = networkObject.OwnerClientId;
                }
            }
        }
        // The roster's owner fields must agree before the victim is described.
        if (!BloodFXGibApiGate.OwnsVictim(
                false, roster.isPlayerControlled, net.LocalClientId, 0uL, slot,
                roster.actualClientId, rosterOwner, round.ClientPlayerList))
        {
            return default(BloodFXGibApiVictim);
        }
        return new BloodFXGibApiVictim(true, !victim.isPlayerDead, slot);
    }

    public void Trace(string line)
    {
        // Every trace line is prefixed with "GibApi: " before it reaches the bootstrap trace.
        BloodFXBootstrap.Trace("GibApi: " + line);
    }
}
