// Stand-in for UnityEngine's ScriptableObject (engine stand-in): a plain engine object made with
// CreateInstance. Declared here because the render pipeline asset derives from it and the game
// stand-in creates its item and level data with CreateInstance.
using System;

namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject instance = (ScriptableObject)Activator.CreateInstance(type, true);
            instance.name = string.Empty;
            return instance;
        }
    }
}
