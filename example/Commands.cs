// The game's side of the plugin's jobs, one command a line, and the calls another mod makes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using GameNetcodeStuff;
using TelviVia.Experience.BloodFX;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;

namespace BloodFX.Example
{
    public sealed class Commands
    {
        public const string Help =
            "frames N | seconds S | wait-clients N | damage P AMOUNT [CAUSE] | hit P AMOUNT | injure P | heal P |\n" +
            "kill P CAUSE [ANIMATION [SPEED]] | enemy-kill jester|ghostgirl|dog|giant|bloom P | dog-carry | dog-drop |\n" +
            "walk P STEPS [X Z] | suit P ID | round-start | ship-leave | revive | end-round | disconnect |\n" +
            "pickup P ITEM | drop P | bag ITEM | bug-grab ITEM | bug-drop | set \"SECTION\" \"KEY\" VALUE |\n" +
            "api-gib P SOURCE KIND | api-query P SOURCE | api-corpse P KIND | creature-bleed X Y Z | creature-stream KEY X Y Z | creature-stream-end KEY |\n" +
            "creature-wound KEY X Y Z | creature-wound-end KEY | creature-slash X Y Z | creature-mark X Y Z | impact-splatter X Y Z |\n" +
            "creature-prewarm | finisher P | finisher-end | signal | status";

        private readonly ExampleHost _host;
        private readonly List<string> _signals = new List<string>();

        public Commands(ExampleHost host)
        {
            _host = host;
        }

        private StartOfRound Round => _host.Round;

        public void Run(string line)
        {
            List<string> a = Split(line);
            if (a.Count == 0 || a[0].StartsWith("#"))
            {
                return;
            }
            Console.WriteLine("> " + line.Trim());
            switch (a[0])
            {
                case "frames": EngineLoop.Frames(Int(a, 1)); break;
                case "seconds": ExampleHost.Until(Timer(Float(a, 1)), Float(a, 1) + 30f); break;
                case "wait-clients":
                    ExampleHost.Until(() => _host.Network.ConnectedClientsIds.Count >= Int(a, 1) + 1, 30f);
                    break;
                case "damage":
                    Player(a, 1).DamagePlayer(Int(a, 2), true, true, Cause(a, 3), 0, false, new Vector3(0f, 0f, 1f) * 4f);
                    break;
                case "hit": Player(a, 1).DamagePlayerFromOtherClientServerRpc(Int(a, 2), Vector3.forward, 0); break;
                case "injure": Player(a, 1).MakeCriticallyInjured(true); break;
                case "heal": Player(a, 1).HealServerRpc(); break;
                case "kill":
                    Vector3 push = a.Count > 4 ? new Vector3(0f, 2f, 3f).normalized * Float(a, 4) : new Vector3(0f, 2f, 3f);
                    Player(a, 1).KillPlayer(push, true, Cause(a, 2), a.Count > 3 ? Int(a, 3) : 0);
                    break;
                case "enemy-kill": EnemyKill(a[1], Player(a, 2)); break;
                case "dog-carry":
                    Object.FindObjectOfType<MouthDogAI>().TakeBodyInMouth(Object.FindObjectOfType<DeadBodyInfo>());
                    break;
                case "dog-drop": Object.FindObjectOfType<MouthDogAI>().StopKillAnimation(); break;
                case "walk":
                    for (int i = 0; i < Int(a, 2); i++)
                    {
                        Player(a, 1).WalkStep(a.Count > 4 ? new Vector3(Float(a, 3), 0f, Float(a, 4)) : Vector3.right);
                        EngineLoop.Frames(20);
                    }
                    break;
                case "suit": UnlockableSuit.SwitchSuitForPlayer(Player(a, 1), Int(a, 2)); break;
                case "round-start": Round.StartGame(); break;
                case "ship-leave": Round.ShipLeave(); break;
                case "revive": Round.ReviveDeadPlayers(); break;
                case "end-round":
                    Console.WriteLine("bodies in ship: " + Round.GetBodiesInShip());
                    RoundManager.Instance.DespawnPropsAtEndOfRound(true);
                    break;
                case "disconnect": GameNetworkManager.Instance.Disconnect(); break;
                case "pickup": Player(a, 1).GrabObject(Item(a, 2)); break;
                case "drop": Player(a, 1).DropAllHeldItemsAndSyncNonexact(); break;
                case "bag": Object.FindObjectOfType<BeltBagItem>().TryAddObjectToBag(Item(a, 1)); break;
                case "bug-grab":
                    Object.FindObjectOfType<HoarderBugAI>().GrabItemClientRpc(new Unity.Netcode.NetworkObjectReference(Item(a, 1).NetworkObject));
                    break;
                case "bug-drop":
                    HoarderBugAI bug = Object.FindObjectOfType<HoarderBugAI>();
                    bug.DropItemClientRpc(bug.transform.position);
                    break;
                case "set":
                    ConfigEntryBase entry = _host.Plugin.Config[new ConfigDefinition(a[1], a[2])];
                    entry.SetSerializedValue(a[3]);
                    Console.WriteLine($"{a[1]} / {a[2]} = {entry.GetSerializedValue()}");
                    break;
                case "api-gib":
                    Console.WriteLine("RequestGib: " + BloodFXGibApi.RequestGib(Player(a, 1), a[2], Int(a, 3)));
                    break;
                case "api-query":
                    Console.WriteLine($"GibApi: available={BloodFXGibApi.IsAvailable} kinds={BloodFXGibApi.AuthorizedKindMask(a[2])}" +
                        $" limbs={BloodFXGibApi.AuthorizedFixedLimbMask(a[2])} gibbed[{a[1]}]={BloodFXGibApi.IsBodyGibbed(Int(a, 1))}");
                    break;
                case "api-corpse":
                    Console.WriteLine("RequestCorpseImpactGib: " + BloodFXGibApi.RequestCorpseImpactGib(
                        Int(a, 1), a[2], Player(a, 1).transform.position, Vector3.up, Vector3.down * 20f));
                    break;
                case "creature-bleed":
                    Console.WriteLine("PlayCreatureBleed: " + BloodFXCreatureBlood.PlayCreatureBleed(1, Vec(a, 1), Vector3.up, Color.red, 3, 1f));
                    break;
                case "creature-stream":
                    Console.WriteLine("BeginCreatureStream: " + BloodFXCreatureBlood.BeginCreatureStream(
                        Int(a, 1), Marker("Creature" + a[1], Vec(a, 2)).transform, Pose(Vec(a, 2)), 1f, "example"));
                    BloodFXCreatureBlood.PulseCreatureStream(Int(a, 1), 1f);
                    break;
                case "creature-stream-end": BloodFXCreatureBlood.EndCreatureStream(Int(a, 1), "example"); break;
                case "creature-wound":
                    Console.WriteLine("BeginCreatureWound: " + BloodFXCreatureBlood.BeginCreatureWound(
                        Int(a, 1), Marker("Wound" + a[1], Vec(a, 2)).transform, Vector3.zero, Vector3.up, Color.red, 1f, "example"));
                    BloodFXCreatureBlood.PulseCreatureWound(Int(a, 1), 1f, Vector3.right);
                    break;
                case "creature-wound-end": BloodFXCreatureBlood.EndCreatureWound(Int(a, 1), "example"); break;
                case "creature-slash":
                    Console.WriteLine("PlayCreatureSlash: " + BloodFXCreatureBlood.PlayCreatureSlash(2, Vec(a, 1), Vector3.forward, Color.red, 1f));
                    break;
                case "creature-mark":
                    Console.WriteLine("PlaceCreatureBodyMark: " + (BloodFXCreatureBlood.PlaceCreatureBodyMark(
                        3, Marker("Creature", Vec(a, 1)).transform, Vec(a, 1), Vector3.up, Color.red, 1f, "example") != null));
                    break;
                case "impact-splatter":
                    Console.WriteLine("PlayImpactSplatter: " + BloodFXCreatureBlood.PlayImpactSplatter(4, Vec(a, 1), Vector3.back, Vector3.forward * 10f, 1f));
                    break;
                case "creature-prewarm":
                    Console.WriteLine("PrewarmCreatureBlood: " + BloodFXCreatureBlood.PrewarmCreatureBlood());
                    break;
                case "finisher":
                    PlayerControllerB victim = Player(a, 1);
                    Console.WriteLine("BeginFinisherGore: " + (BloodFXDirector.FinisherGoreReady &&
                        BloodFXDirector.BeginFinisherGore(7, victim.transform, Pose(victim.transform.position + Vector3.up),
                        new BloodFXFinisherTargets(victim, victim.transform, 0), 1f, "example")));
                    break;
                case "finisher-end": BloodFXDirector.EndFinisherGore(7, "example"); break;
                case "signal":
                    BloodFXGoreSignal.SubscribeWithGibFlag((origin, direction, weight, gib) =>
                        _signals.Add($"gore at {origin} weight {weight:F2} gib={gib}"));
                    break;
                case "status": Console.WriteLine(Status()); break;
                default: Console.WriteLine("unknown command; commands:\n" + Help); break;
            }
        }

        /// <summary>What the world holds now: decals, pieces, heads, pools, prints and the policy.</summary>
        public string Status()
        {
            var text = new StringBuilder();
            text.Append($"status t={Time.time:F1}s: worldDecals={BloodFXDecalRegistry.WorldCount} pools={BloodFXDecalRegistry.PoolCount}");
            foreach (PlayerControllerB player in Round.allPlayerScripts)
            {
                text.Append($" bodyDecals[{player.playerClientId}]={BloodFXDecalRegistry.BodyCount((int)player.playerClientId)}");
                text.Append(player.isPlayerDead ? $"(dead, corpse={(player.deadBody != null ? "yes" : "no")})" : $"(hp {player.health})");
            }
            text.Append($" gibPieces={BloodFXGibPieces.LiveCount}");
            text.Append($" heads={Object.FindObjectsOfType<BloodFXHeadBody>().Length}");
            text.Append($" patchedMethods={HarmonyLib.Harmony.GetAllPatchedMethods().Count()}");
            var projectors = Object.FindObjectsOfType<DecalProjector>().Where(p => p.isActiveAndEnabled)
                .GroupBy(p => p.gameObject.name).Select(g => $"{g.Key}={g.Count()}");
            text.Append("\n  projectors: " + string.Join(", ", projectors));
            foreach (BloodFXHeadBody head in Object.FindObjectsOfType<BloodFXHeadBody>())
            {
                text.Append($"\n  head: '{head.GetComponentInChildren<ScanNodeProperties>()?.headerText}' at {head.transform.position}" +
                    $" visual={head.transform.Find("HeadVisual") != null} grabbable={head.grabbable} held={head.isHeld}" +
                    $" byEnemy={head.isHeldByEnemy} pocketed={head.isPocketed}");
            }
            text.Append("\n  policy: " + BloodFXNet.Policy);
            foreach (string signal in _signals)
            {
                text.Append("\n  signal: " + signal);
            }
            _signals.Clear();
            return text.ToString();
        }

        private void EnemyKill(string enemy, PlayerControllerB player)
        {
            int id = (int)player.playerClientId;
            switch (enemy)
            {
                case "jester": Object.FindObjectOfType<JesterAI>().KillPlayerClientRpc(id); break;
                case "ghostgirl":
                    DressGirlAI girl = Object.FindObjectOfType<DressGirlAI>();
                    if (_host.Network.IsServer)
                    {
                        girl.ChasePlayerClientRpc(id);
                    }
                    girl.OnCollideWithPlayer(player.GetComponent<Collider>());
                    break;
                case "dog": Object.FindObjectOfType<MouthDogAI>().KillPlayerClientRpc(id); break;
                case "giant": Object.FindObjectOfType<ForestGiantAI>().GrabPlayerServerRpc(id); break;
                case "bloom":
                    Object.FindObjectOfType<CadaverBloomAI>().BurstForth(player, true, player.transform.position, Vector3.up);
                    break;
                default: Console.WriteLine("unknown enemy " + enemy); break;
            }
        }

        private static Func<bool> Timer(float seconds)
        {
            float end = Time.time + seconds;
            return () => Time.time >= end;
        }

        private static BloodFXWoundPose Pose(Vector3 origin) => (out Vector3 point, out Vector3 direction) =>
        {
            point = origin;
            direction = Vector3.up;
            return true;
        };

        private static GameObject Marker(string name, Vector3 position)
        {
            GameObject marker = GameObject.Find(name) ?? new GameObject(name);
            marker.transform.position = position;
            return marker;
        }

        private PlayerControllerB Player(List<string> a, int index) => Round.allPlayerScripts[Int(a, index)];

        private static GrabbableObject Item(List<string> a, int index) =>
            Object.FindObjectsOfType<GrabbableObject>().First(item => item.name == a[index] || item.itemProperties?.itemName == a[index]);

        private static CauseOfDeath Cause(List<string> a, int index) =>
            a.Count > index ? (CauseOfDeath)Enum.Parse(typeof(CauseOfDeath), a[index], true) : CauseOfDeath.Bludgeoning;

        private static int Int(List<string> a, int index) => int.Parse(a[index], CultureInfo.InvariantCulture);

        private static float Float(List<string> a, int index) => float.Parse(a[index], CultureInfo.InvariantCulture);

        private static Vector3 Vec(List<string> a, int index) => new Vector3(Float(a, index), Float(a, index + 1), Float(a, index + 2));

        /// <summary>Words split on blanks; a "quoted text" is one word.</summary>
        private static List<string> Split(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            bool quoted = false;
            foreach (char c in line.Trim())
            {
                if (c == '"')
                {
                    quoted = !quoted;
                }
                else if (c == ' ' && !quoted)
                {
                    if (word.Length > 0) words.Add(word.ToString());
                    word.Clear();
                }
                else
                {
                    word.Append(c);
                }
            }
            if (word.Length > 0) words.Add(word.ToString());
            return words;
        }
    }
}
