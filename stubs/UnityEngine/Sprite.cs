// Stand-in for UnityEngine's Sprite (engine stand-in): declared (partial) because the game's item data holds
// an icon; the render side may add members in its own partial.
namespace UnityEngine
{
    public partial class Sprite : Object
    {
    }
}
