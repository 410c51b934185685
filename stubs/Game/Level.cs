// Stand-in for the game's level data (game stand-in): SelectableLevel with its spawnable map objects,
// SpawnableMapObject, the Landmine hazard (its audio source) and PlayerPhysicsRegion, a moving region
// players stand in (its transform, its network object and its priority).
using Unity.Netcode;
using UnityEngine;

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public int levelID;
    public SpawnableMapObject[] spawnableMapObjects = new SpawnableMapObject[0];
}

public class SpawnableMapObject
{
    public GameObject prefabToSpawn;
}

public class Landmine : NetworkBehaviour
{
    public AudioSource mineAudio;
}

public class PlayerPhysicsRegion : MonoBehaviour
{
    public Transform physicsTransform;
    public NetworkObject parentNetworkObject;
    public int priority;
}
