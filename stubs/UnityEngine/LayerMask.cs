// Stand-in for UnityEngine's LayerMask (engine stand-in): layer bit masks and the project's layer-name table.
// The table starts with Unity's built-in layers; the game stand-in names its own with SetLayerName.
using System;

namespace UnityEngine
{
    [Serializable]
    public partial struct LayerMask
    {
        private static readonly string[] s_Names = new string[32];

        static LayerMask()
        {
            s_Names[0] = "Default";
            s_Names[1] = "TransparentFX";
            s_Names[2] = "Ignore Raycast";
            s_Names[4] = "Water";
            s_Names[5] = "UI";
        }

        private int m_Mask;

        public int value
        {
            get { return m_Mask; }
            set { m_Mask = value; }
        }

        public static implicit operator int(LayerMask mask)
        {
            return mask.m_Mask;
        }

        public static implicit operator LayerMask(int intVal)
        {
            LayerMask m = new LayerMask();
            m.m_Mask = intVal;
            return m;
        }

        // Stand-in only: names a layer of the project's table (the game stand-in sets its layers this way).
        public static void SetLayerName(int layer, string layerName)
        {
            if (layer >= 0 && layer < 32)
            {
                s_Names[layer] = string.IsNullOrEmpty(layerName) ? null : layerName;
            }
        }

        public static string LayerToName(int layer)
        {
            if (layer < 0 || layer >= 32)
            {
                return string.Empty;
            }
            return s_Names[layer] ?? string.Empty;
        }

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName))
            {
                return -1;
            }
            for (int i = 0; i < 32; i++)
            {
                if (s_Names[i] == layerName)
                {
                    return i;
                }
            }
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null)
            {
                throw new ArgumentNullException(nameof(layerNames));
            }
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer != -1)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }
}
