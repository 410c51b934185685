// Stand-in for ModelReplacementAPI's BodyReplacementBase: the component that mod puts on a player who
// wears a replacement avatar, with only the fields BloodFXExternalAvatarBridge reads. The mod's own
// work (building the avatar, hiding the player's model, the avatar's corpse) is done by whoever adds it.
using UnityEngine;

namespace ModelReplacement
{
    public class BodyReplacementBase : MonoBehaviour
    {
        public bool IsActive;
        public GameObject replacementModel;
        public GameObject replacementDeadBody;
        public GameObject deadBody;
        public string suitName;
    }
}
