// Stand-in for the game's ScanNodeProperties (game stand-in): what the scanner shows for a node.
using UnityEngine;

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int nodeType;
    public int minRange;
    public int maxRange;
    public bool requiresLineOfSight;
    public int scrapValue;
    public int creatureScanID;
}
