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
    /// <summary>
    /// Turns one text command at a time into game, configuration and BloodFX API calls, and keeps
    /// the gore signal listeners it has subscribed and the lines they record until the next status.
    /// </summary>
    public sealed class Commands
    {
        /// <summary>
        /// Usage text printed for an unknown command. P is an index into the round's player
        /// scripts, KEY is an integer key, and bracketed arguments are optional, with the defaults
        /// chosen in Run.
        /// </summary>
        public const string Help =
            "frames N | seconds S | wait-clients N | wait-dead P | damage P AMOUNT [CAUSE] | hit P AMOUNT | injure P | heal P |\n" +
            "kill P CAUSE [ANIMATION [SPEED]] | enemy-kill jester|ghostgirl|dog|giant|bloom P | dog-carry | dog-drop |\n" +
            "walk P STEPS [X Z] | suit P ID | avatar P | round-start | ship-leave | revive | end-round | disconnect |\n" +
            "pickup P ITEM | drop P | bag ITEM | bug-grab ITEM | bug-drop | set \"SECTION\" \"KEY\" VALUE |\n" +
            "api-gib P SOURCE KIND | api-query P SOURCE | api-corpse P KIND | creature-bleed KEY X Y Z [CONTACTS] |\n" +
            "creature-stream KEY X Y Z [CREATURE] | creature-wound KEY X Y Z [CREATURE] | creature-pulse stream|wound KEY [INTENSITY] |\n" +
            "creature-stream-end KEY | creature-wound-end KEY | creature-slash KEY X Y Z | creature-mark KEY X Y Z |\n" +
            "impact-splatter KEY X Y Z NX NY NZ | creature-prewarm | finisher P | finisher-end | signal plain|gib|tint|throw|off | status";

        private readonly ExampleHost _host;
        /// <summary>
        /// Lines recorded by subscribed gore listeners. Status prints them and then empties the
        /// list, so each status shows only the signals raised since the previous one.
        /// </summary>
        private readonly List<string> _signals = new List<string>();
        /// <summary>
        /// One undo action per subscription made by Signal. "off" runs all of them and clears the
        /// list.
        /// </summary>
        private readonly List<Action> _unsubscribe = new List<Action>();

        /// <summary>The blood colour the example's modded creature bleeds.</summary>
        private static readonly Color CreatureTint = new Color(0.2f, 0.6f, 0.1f, 1f);

        public Commands(ExampleHost host)
        {
            _host = host;
        }

        private StartOfRound Round => _host.Round;

        /// <summary>
        /// Splits the line into words and dispatches on the first. The argument helpers throw on a
        /// missing or malformed argument, which ends the command early. Several commands block
        /// here, pumping engine frames until their condition holds.
        /// </summary>
        public void Run(string line)
        {
            List<string> a = Split(line);
            // Blank lines and lines whose first word starts with # are skipped before the echo, so
            // comment lines in a command file print nothing.
            if (a.Count == 0 || a[0].StartsWith("#"))
            {
                return;
            }
            Console.WriteLine("> " + line.Trim());
            switch (a[0])
            {
                case "frames": EngineLoop.Frames(Int(a, 1)); break;
                // The timer's end is fixed when the command runs, and the extra 30 seconds is only
                // Until's limit. So "seconds 5" waits about 5 s, with a 35 s cap.
                case "seconds": ExampleHost.Until(Timer(Float(a, 1)), Float(a, 1) + 30f); break;
                case "wait-clients":
                    // The count must reach N + 1 ids, so "wait-clients 1" waits until two ids are
                    // connected.
                    ExampleHost.Until(() => _host.Network.ConnectedClientsIds.Count >= Int(a, 1) + 1, 30f);
                    break;
                // The player is looked up again on every poll, for up to 30 s.
                case "wait-dead": ExampleHost.Until(() => Player(a, 1).isPlayerDead, 30f); break;
                case "damage":
                    // The force is (0, 0, 4). Without a CAUSE, the death cause falls back to
                    // Bludgeoning through Cause.
                    Player(a, 1).DamagePlayer(Int(a, 2), true, true, Cause(a, 3), 0, false, new Vector3(0f, 0f, 1f) * 4f);
                    break;
                case "hit": Player(a, 1).DamagePlayerFromOtherClientServerRpc(Int(a, 2), Vector3.forward, 0); break;
                case "injure": Player(a, 1).MakeCriticallyInjured(true); break;
                case "heal": Player(a, 1).HealServerRpc(); break;
                case "kill":
                    // Without SPEED the push is (0, 2, 3) as written. With it, that direction is
                    // normalised and scaled, so speed 10 gives about (0, 5.55, 8.32). ANIMATION at
                    // a[3] defaults to 0.
                    Vector3 push = a.Count > 4 ? new Vector3(0f, 2f, 3f).normalized * Float(a, 4) : new Vector3(0f, 2f, 3f);
                    Player(a, 1).KillPlayer(push, true, Cause(a, 2), a.Count > 3 ? Int(a, 3) : 0);
                    break;
                case "enemy-kill": EnemyKill(a[1], Player(a, 2)); break;
                case "dog-carry":
                    // Takes the first dog and the first dead body found in the scene. With either
                    // missing, the call throws and the command fails.
                    Object.FindObjectOfType<MouthDogAI>().TakeBodyInMouth(Object.FindObjectOfType<DeadBodyInfo>());
                    break;
                case "dog-drop": Object.FindObjectOfType<MouthDogAI>().StopKillAnimationClientRpc(); break;
                case "walk":
                    // The step count is parsed again on every pass. Each step is followed by 20
                    // pumped frames so the movement plays out. The direction is Vector3.right
                    // unless X and Z are given.
                    for (int i = 0; i < Int(a, 2); i++)
                    {
                        Player(a, 1).WalkStep(a.Count > 4 ? new Vector3(Float(a, 3), 0f, Float(a, 4)) : Vector3.right);
                        EngineLoop.Frames(20);
                    }
                    break;
                case "suit": UnlockableSuit.SwitchSuitForPlayer(Player(a, 1), Int(a, 2)); break;
                case "avatar": ExampleAvatar.Put(Player(a, 1)); break;
                case "round-start": Round.StartGame(); break;
                case "ship-leave": Round.ShipLeave(); break;
                case "revive": Round.ReviveDeadPlayersClientRpc(); break;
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
                    // Looks the entry up by section and key (quote them to keep spaces), sets it
                    // from its serialised text, and prints the value read back, which shows how
                    // the entry stored it.
                    ConfigEntryBase entry = _host.Plugin.Config[new ConfigDefinition(a[1], a[2])];
                    entry.SetSerializedValue(a[3]);
                    Console.WriteLine($"{a[1]} / {a[2]} = {entry.GetSerializedValue()}");
                    break;
                case "api-gib":
                    // SOURCE is passed through as text and KIND is parsed as an integer. The API's
                    // answer is printed as returned.
                    Console.WriteLine("RequestGib: " + BloodFXGibApi.RequestGib(Player(a, 1), a[2], Int(a, 3)));
                    break;
                case "api-query":
                    // The player index P also serves as the body id passed to IsBodyGibbed.
                    Console.WriteLine($"GibApi: available={BloodFXGibApi.IsAvailable} kinds={BloodFXGibApi.AuthorizedKindMask(a[2])}" +
                        $" limbs={BloodFXGibApi.AuthorizedFixedLimbMask(a[2])} gibbed[{a[1]}]={BloodFXGibApi.IsBodyGibbed(Int(a, 1))}");
                    break;
                case "api-corpse":
                    // P is used both as the body id and to pick the player whose position is the
                    // impact point. The impact has an up normal and a downward velocity of 20.
                    Console.WriteLine("RequestCorpseImpactGib: " + BloodFXGibApi.RequestCorpseImpactGib(
                        Int(a, 1), a[2], Player(a, 1).transform.position, Vector3.up, Vector3.down * 20f));
                    break;
                // KEY and the position X Y Z come from a[1..4]. CONTACTS defaults to 3, and the
                // intensity is always 1.
                case "creature-bleed":
                    Console.WriteLine($"IsAvailable: {BloodFXCreatureBlood.IsAvailable}, PlayCreatureBleed: " + BloodFXCreatureBlood.PlayCreatureBleed(
                        Int(a, 1), Vec(a, 2), Vector3.up, CreatureTint, a.Count > 5 ? Int(a, 5) : 3, 1f));
                    break;
                case "creature-stream":
                    // Creature finds or creates the object named by a[5] (default "Creature" plus
                    // KEY) and moves it to X Y Z. Follow then reports a point one unit above it
                    // for as long as it exists.
                    Transform streamSource = Creature(a, 5, a[1], Vec(a, 2)).transform;
                    Console.WriteLine("BeginCreatureStream: " + BloodFXCreatureBlood.BeginCreatureStream(
                        Int(a, 1), streamSource, Follow(streamSource), 1f, "example", CreatureTint));
                    break;
                // The wound is attached to the creature's transform at a local offset of half a
                // unit up, facing forward. It uses the same "example" owner text as the matching
                // end command.
                case "creature-wound":
                    Console.WriteLine("BeginCreatureWound: " + BloodFXCreatureBlood.BeginCreatureWound(
                        Int(a, 1), Creature(a, 5, a[1], Vec(a, 2)).transform, Vector3.up * 0.5f, Vector3.forward, CreatureTint, 1f, "example"));
                    break;
                case "creature-pulse":
                    // Intensity defaults to 1. Any first word other than "wound" pulses a stream,
                    // so "creature-pulse stream 4 2" pulses stream key 4 at intensity 2.
                    float pulseIntensity = a.Count > 3 ? Float(a, 3) : 1f;
                    if (a[1] == "wound")
                    {
                        BloodFXCreatureBlood.PulseCreatureWound(Int(a, 2), pulseIntensity, Vector3.right);
                    }
                    else
                    {
                        BloodFXCreatureBlood.PulseCreatureStream(Int(a, 2), pulseIntensity);
                    }
                    break;
                // The end calls pass the same "example" text that was given when the stream or
                // wound began.
                case "creature-stream-end": BloodFXCreatureBlood.EndCreatureStream(Int(a, 1), "example"); break;
                case "creature-wound-end": BloodFXCreatureBlood.EndCreatureWound(Int(a, 1), "example"); break;
                case "creature-slash":
                    Console.WriteLine("PlayCreatureSlash: " + BloodFXCreatureBlood.PlayCreatureSlash(Int(a, 1), Vec(a, 2), Vector3.forward, CreatureTint, 1f));
                    break;
                case "creature-mark":
                    // The mark is placed half a unit above the creature's origin. Only whether the
                    // call returned a non-null object is printed.
                    Transform creatureBody = Creature(a, 5, a[1], Vec(a, 2)).transform;
                    Console.WriteLine("PlaceCreatureBodyMark: " + (BloodFXCreatureBlood.PlaceCreatureBodyMark(
                        Int(a, 1), creatureBody, creatureBody.position + Vector3.up * 0.5f, Vector3.forward, CreatureTint, 1f, "example") != null));
                    break;
                // The normal NX NY NZ is read from a[5..7] and reused, multiplied by -10, as the
                // impact velocity, so a normal of (0, 1, 0) gives a velocity of (0, -10, 0).
                case "impact-splatter":
                    Console.WriteLine("PlayImpactSplatter: " + BloodFXCreatureBlood.PlayImpactSplatter(
                        Int(a, 1), Vec(a, 2), Vec(a, 5), Vec(a, 5) * -10f, 1f));
                    break;
                // Prints the prewarm result and then the prewarmed flag, read right after it.
                case "creature-prewarm":
                    Console.WriteLine($"PrewarmCreatureBlood: {BloodFXCreatureBlood.PrewarmCreatureBlood()}, " +
                        $"IsCreatureBloodPrewarmed: {BloodFXCreatureBlood.IsCreatureBloodPrewarmed()}");
                    break;
                case "finisher":
                    PlayerControllerB victim = Player(a, 1);
                    // The && short-circuits: while FinisherGoreReady is false, BeginFinisherGore
                    // is never called and false is printed. The key 7 and the owner "example"
                    // match those in finisher-end.
                    Console.WriteLine("BeginFinisherGore: " + (BloodFXDirector.FinisherGoreReady &&
                        BloodFXDirector.BeginFinisherGore(7, victim.transform, Follow(victim.transform),
                        new BloodFXFinisherTargets(victim, victim.transform, 0), 1f, "example")));
                    break;
                case "finisher-end": BloodFXDirector.EndFinisherGore(7, "example"); break;
                case "signal": Signal(a[1]); break;
                case "status": Console.WriteLine(Status()); break;
                default: Console.WriteLine("unknown command; commands:\n" + Help); break;
            }
        }

        /// <summary>What the world holds now: decals, pieces, heads, pools, prints and the policy.</summary>
        public string Status()
        {
            // Builds one line of counts, then one indented line each for the projector groups, the
            // piece groups, every head, every avatar corpse, the policy and each recorded signal.
            var text = new StringBuilder();
            text.Append($"status t={Time.time:F1}s: worldDecals={BloodFXDecalRegistry.WorldCount} pools={BloodFXDecalRegistry.PoolCount}");
            // For each player: the body decal count, keyed by the player's instance id, then
            // either death with corpse presence or current health.
            foreach (PlayerControllerB player in Round.allPlayerScripts)
            {
                text.Append($" bodyDecals[{player.playerClientId}]={BloodFXDecalRegistry.BodyCount(player.GetInstanceID())}");
                text.Append(player.isPlayerDead ? $"(dead, corpse={(player.deadBody != null ? "yes" : "no")})" : $"(hp {player.health})");
            }
            text.Append($" gibPieces={BloodFXGibPieces.LiveCount}");
            // Corpse parts held still with no collision: torn limbs, or a consumed corpse.
            text.Append($" heldParts={Round.allPlayerScripts.Where(p => p.isPlayerDead && p.deadBody != null)
                .SelectMany(p => p.deadBody.bodyParts).Count(part => part != null && part.isKinematic && !part.detectCollisions)}");
            text.Append($" heads={Object.FindObjectsOfType<BloodFXHeadBody>().Length}");
            // Counts every method patched by any Harmony instance in the process, not only this
            // plugin's.
            text.Append($" patchedMethods={HarmonyLib.Harmony.GetAllPatchedMethods().Count()}");
            // Only active and enabled projectors are counted, grouped by their object's name into
            // NAME=COUNT pairs.
            var projectors = Object.FindObjectsOfType<DecalProjector>().Where(p => p.isActiveAndEnabled)
                .GroupBy(p => p.gameObject.name).Select(g => $"{g.Key}={g.Count()}");
            text.Append("\n  projectors: " + string.Join(", ", projectors));
            // Pieces are recognised by sitting on the gib layer with a mesh, and are grouped by
            // mesh name.
            text.Append("\n  pieces: " + string.Join(", ", Object.FindObjectsOfType<MeshFilter>()
                .Where(f => f.gameObject.layer == BloodFXGibPieces.GibLayer && f.sharedMesh != null)
                .GroupBy(f => f.sharedMesh.name).Select(g => $"{g.Key}={g.Count()}")));
            // The label comes from the head's child scan node. "visual" and "mesh" both look for a
            // direct child named HeadVisual, and the null-conditional chain prints blank when a
            // part is absent.
            foreach (BloodFXHeadBody head in Object.FindObjectsOfType<BloodFXHeadBody>())
            {
                text.Append($"\n  head: '{head.GetComponentInChildren<ScanNodeProperties>()?.headerText}' at {head.transform.position}" +
                    $" visual={head.transform.Find("HeadVisual") != null} grabbable={head.grabbable} held={head.isHeld}" +
                    $" byEnemy={head.isHeldByEnemy} pocketed={head.isPocketed}" +
                    $" mesh={head.transform.Find("HeadVisual")?.GetComponentInChildren<MeshFilter>()?.sharedMesh?.name}");
            }
            // Only avatars that have a replacement dead body are reported.
            foreach (ExampleAvatar avatar in Object.FindObjectsOfType<ExampleAvatar>().Where(a => a.replacementDeadBody != null))
            {
                // Limbs the plugin took off the avatar's corpse are its bones scaled to nothing.
                text.Append($"\n  avatar corpse of '{avatar.name}': collapsed=" + string.Join(",", avatar.replacementDeadBody
                    .GetComponentsInChildren<Transform>(true).Where(t => t.localScale == Vector3.zero).Select(t => t.name)));
            }
            text.Append("\n  policy: " + BloodFXNet.Policy);
            foreach (string signal in _signals)
            {
                text.Append("\n  signal: " + signal);
            }
            // Cleared after being appended, so each signal appears in exactly one status.
            _signals.Clear();
            return text.ToString();
        }

        /// <summary>
        /// Finds the first enemy of the named kind in the scene and triggers its kill on the
        /// player's client id. The ghost girl is first set to chase the player, then made to
        /// collide with the player's collider. A missing enemy makes the call throw.
        /// </summary>
        private void EnemyKill(string enemy, PlayerControllerB player)
        {
            int id = (int)player.playerClientId;
            switch (enemy)
            {
                case "jester": Object.FindObjectOfType<JesterAI>().KillPlayerClientRpc(id); break;
                case "ghostgirl":
                    DressGirlAI girl = Object.FindObjectOfType<DressGirlAI>();
                    girl.ChasePlayerClientRpc(id);
                    girl.OnCollideWithPlayer(player.GetComponent<Collider>());
                    break;
                case "dog": Object.FindObjectOfType<MouthDogAI>().KillPlayerClientRpc(id); break;
                case "giant": Object.FindObjectOfType<ForestGiantAI>().GrabPlayerServerRpc(id); break;
                case "bloom":
                    Object.FindObjectOfType<CadaverBloomAI>().BurstForthClientRpc(id, true, player.transform.position, Vector3.up);
                    break;
                default: Console.WriteLine("unknown enemy " + enemy); break;
            }
        }

        private static Func<bool> Timer(float seconds)
        {
            // The end time is captured when Timer is called, not when the returned check first
            // runs.
            float end = Time.time + seconds;
            return () => Time.time >= end;
        }

        /// <summary>The pose a mod hands over: a point above the transform, lost once it is destroyed.</summary>
        private static BloodFXWoundPose Follow(Transform source) => (out Vector3 point, out Vector3 direction) =>
        {
            // Unity's null comparison treats a destroyed transform as null, so the pose then
            // returns false and the point falls back to zero.
            point = source != null ? source.position + Vector3.up : Vector3.zero;
            direction = Vector3.up;
            return source != null;
        };

        /// <summary>A modded creature: the named object (default "Creature" + key), placed at the position.</summary>
        private static GameObject Creature(List<string> a, int nameIndex, string key, Vector3 position)
        {
            string name = a.Count > nameIndex ? a[nameIndex] : "Creature" + key;
            // An existing object with that name is reused, so repeated commands with one KEY move
            // the same creature instead of creating more.
            GameObject creature = GameObject.Find(name) ?? new GameObject(name);
            creature.transform.position = position;
            return creature;
        }

        /// <summary>Subscribes one gore signal listener of a kind, or unsubscribes every one ("off").</summary>
        private void Signal(string kind)
        {
            // Each call adds one more listener, so running "signal plain" twice records every
            // plain signal twice until "off".
            switch (kind)
            {
                case "plain":
                    Action<Vector3, Vector3, float> plain = (origin, direction, weight) =>
                        _signals.Add($"plain at {origin} dir {direction} weight {weight:F2}");
                    BloodFXGoreSignal.Subscribe(plain);
                    _unsubscribe.Add(() => BloodFXGoreSignal.Unsubscribe(plain));
                    break;
                case "gib":
                    Action<Vector3, Vector3, float, bool> gib = (origin, direction, weight, isGib) =>
                        _signals.Add($"gib at {origin} dir {direction} weight {weight:F2} gib={isGib}");
                    BloodFXGoreSignal.SubscribeWithGibFlag(gib);
                    _unsubscribe.Add(() => BloodFXGoreSignal.UnsubscribeWithGibFlag(gib));
                    break;
                case "tint":
                    Action<Vector3, Vector3, float, bool, Color> tint = (origin, direction, weight, isGib, color) =>
                        _signals.Add($"tint at {origin} dir {direction} weight {weight:F2} gib={isGib} tint={color}");
                    BloodFXGoreSignal.SubscribeWithTint(tint);
                    _unsubscribe.Add(() => BloodFXGoreSignal.UnsubscribeWithTint(tint));
                    break;
                case "throw":
                    // This listener throws on every signal it receives, and it stays subscribed
                    // until "off".
                    Action<Vector3, Vector3, float> faulty = (origin, direction, weight) =>
                        throw new InvalidOperationException("example listener fault");
                    BloodFXGoreSignal.Subscribe(faulty);
                    _unsubscribe.Add(() => BloodFXGoreSignal.Unsubscribe(faulty));
                    break;
                case "off":
                    _unsubscribe.ForEach(unsubscribe => unsubscribe());
                    _unsubscribe.Clear();
                    break;
                default: Console.WriteLine("unknown signal kind " + kind); break;
            }
        }

        /// <summary>
        /// P indexes allPlayerScripts directly, so it is a slot number. An out-of-range index
        /// throws.
        /// </summary>
        private PlayerControllerB Player(List<string> a, int index) => Round.allPlayerScripts[Int(a, index)];

        /// <summary>
        /// Matches either the object name or the item's display name. First throws when nothing
        /// matches, which fails the command.
        /// </summary>
        private static GrabbableObject Item(List<string> a, int index) =>
            Object.FindObjectsOfType<GrabbableObject>().First(item => item.name == a[index] || item.itemProperties?.itemName == a[index]);

        /// <summary>
        /// Parses the enum name, ignoring case. An unknown name throws, and a missing argument
        /// gives Bludgeoning.
        /// </summary>
        private static CauseOfDeath Cause(List<string> a, int index) =>
            a.Count > index ? (CauseOfDeath)Enum.Parse(typeof(CauseOfDeath), a[index], true) : CauseOfDeath.Bludgeoning;

        /// <summary>
        /// Uses the invariant culture, so a number reads the same under any locale. A missing index
        /// throws.
        /// </summary>
        private static int Int(List<string> a, int index) => int.Parse(a[index], CultureInfo.InvariantCulture);

        private static float Float(List<string> a, int index) => float.Parse(a[index], CultureInfo.InvariantCulture);

        /// <summary>
        /// Reads three consecutive floats, so Vec(a, 2) uses a[2], a[3] and a[4].
        /// </summary>
        private static Vector3 Vec(List<string> a, int index) => new Vector3(Float(a, index), Float(a, index + 1), Float(a, index + 2));

        /// <summary>Words split on blanks; a "quoted text" is one word, "" an empty one.</summary>
        private static List<string> Split(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            // wasQuoted marks that the current word had quotes, so a pair of quotes with nothing
            // between them still yields an empty word: set "A B" "" 1 gives set, A B, an empty
            // word, and 1. Quotes inside a word are dropped, so x"y z" becomes one word, xy z.
            bool quoted = false, wasQuoted = false;
            foreach (char c in line.Trim())
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    wasQuoted = true;
                }
                else if (c == ' ' && !quoted)
                {
                    // Runs of spaces outside quotes add nothing, because the word is then empty
                    // and unquoted. Only the space character separates words; tabs stay inside
                    // them.
                    if (word.Length > 0 || wasQuoted) words.Add(word.ToString());
                    word.Clear();
                    wasQuoted = false;
                }
                else
                {
                    word.Append(c);
                }
            }
            // Flushes the last word, which has no trailing space after Trim.
            if (word.Length > 0 || wasQuoted) words.Add(word.ToString());
            return words;
        }
    }
}
