// Stand-in for UnityEngine's ScriptableObject (engine stand-in): declared here because the render
// pipeline asset derives from it; the core may add members in its own partial.
namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
    }
}
