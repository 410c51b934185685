// Stand-in for UnityEngine.SceneManagement (engine stand-in): scenes as names with their root objects,
// SceneManager.sceneLoaded and a stand-in LoadScene that unloads the active scene's objects (not those
// kept by DontDestroyOnLoad) and fires sceneLoaded.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    [Serializable]
    public partial struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;

        internal Scene(int handle)
        {
            m_Handle = handle;
        }

        public int handle
        {
            get { return m_Handle; }
        }

        public string name
        {
            get { return SceneManager.StandInName(m_Handle); }
        }

        public string path
        {
            get { return "Assets/Scenes/" + name + ".unity"; }
        }

        public int buildIndex
        {
            get { return SceneManager.StandInBuildIndex(m_Handle); }
        }

        public bool isLoaded
        {
            get { return SceneManager.StandInIsLoaded(m_Handle); }
        }

        public bool IsValid()
        {
            return m_Handle != 0;
        }

        public int rootCount
        {
            get { return GetRootGameObjects().Length; }
        }

        public GameObject[] GetRootGameObjects()
        {
            List<GameObject> roots = new List<GameObject>();
            GetRootGameObjects(roots);
            return roots.ToArray();
        }

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            foreach (GameObject go in GameObject.s_All)
            {
                if (!go.m_Destroyed && go.m_Scene.m_Handle == m_Handle && go.transform.parent is null)
                {
                    rootGameObjects.Add(go);
                }
            }
        }

        public static bool operator ==(Scene lhs, Scene rhs)
        {
            return lhs.m_Handle == rhs.m_Handle;
        }

        public static bool operator !=(Scene lhs, Scene rhs)
        {
            return lhs.m_Handle != rhs.m_Handle;
        }

        public bool Equals(Scene other)
        {
            return m_Handle == other.m_Handle;
        }

        public override bool Equals(object other)
        {
            return other is Scene s && s.m_Handle == m_Handle;
        }

        public override int GetHashCode()
        {
            return m_Handle;
        }
    }

    public static partial class SceneManager
    {
        private sealed class SceneInfo
        {
            public string name;
            public int buildIndex;
            public bool loaded;
        }

        private static readonly Dictionary<int, SceneInfo> s_Scenes = new Dictionary<int, SceneInfo>();
        private static readonly List<string> s_BuildScenes = new List<string>();
        private static int s_NextHandle;
        private static Scene s_Active;
        private static Scene s_DontDestroyOnLoad;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        static SceneManager()
        {
            s_DontDestroyOnLoad = NewScene("DontDestroyOnLoad", -1);
            s_Active = NewScene("Init", 0);
        }

        private static Scene NewScene(string name, int buildIndex)
        {
            int handle = ++s_NextHandle;
            s_Scenes[handle] = new SceneInfo { name = name, buildIndex = buildIndex, loaded = true };
            return new Scene(handle);
        }

        internal static Scene DontDestroyOnLoadScene
        {
            get { return s_DontDestroyOnLoad; }
        }

        internal static string StandInName(int handle)
        {
            return s_Scenes.TryGetValue(handle, out SceneInfo info) ? info.name : null;
        }

        internal static int StandInBuildIndex(int handle)
        {
            return s_Scenes.TryGetValue(handle, out SceneInfo info) ? info.buildIndex : -1;
        }

        internal static bool StandInIsLoaded(int handle)
        {
            return s_Scenes.TryGetValue(handle, out SceneInfo info) && info.loaded;
        }

        public static int sceneCount
        {
            get
            {
                int n = 0;
                foreach (KeyValuePair<int, SceneInfo> kv in s_Scenes)
                {
                    if (kv.Value.loaded && kv.Key != s_DontDestroyOnLoad.m_Handle)
                    {
                        n++;
                    }
                }
                return n;
            }
        }

        public static Scene GetActiveScene()
        {
            return s_Active;
        }

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded)
            {
                return false;
            }
            Scene old = s_Active;
            s_Active = scene;
            activeSceneChanged?.Invoke(old, scene);
            return true;
        }

        public static Scene GetSceneByName(string name)
        {
            foreach (KeyValuePair<int, SceneInfo> kv in s_Scenes)
            {
                if (kv.Value.loaded && kv.Value.name == name)
                {
                    return new Scene(kv.Key);
                }
            }
            return new Scene(0);
        }

        public static Scene GetSceneAt(int index)
        {
            int n = 0;
            foreach (KeyValuePair<int, SceneInfo> kv in s_Scenes)
            {
                if (kv.Value.loaded && kv.Key != s_DontDestroyOnLoad.m_Handle)
                {
                    if (n == index)
                    {
                        return new Scene(kv.Key);
                    }
                    n++;
                }
            }
            return new Scene(0);
        }

        // Stand-in only: the build list that LoadScene(int) and buildIndex use (a name not in it gets the next index).
        public static void SetBuildScenes(params string[] names)
        {
            s_BuildScenes.Clear();
            s_BuildScenes.AddRange(names);
        }

        public static void LoadScene(int sceneBuildIndex)
        {
            if (sceneBuildIndex < 0 || sceneBuildIndex >= s_BuildScenes.Count)
            {
                Debug.LogError("Scene with build index " + sceneBuildIndex + " couldn't be loaded because it has not been added to the build settings");
                return;
            }
            LoadScene(s_BuildScenes[sceneBuildIndex], LoadSceneMode.Single);
        }

        public static void LoadScene(string sceneName)
        {
            LoadScene(sceneName, LoadSceneMode.Single);
        }

        // Stand-in: loads at once. Single mode destroys the loaded scenes' objects (OnDisable/OnDestroy run),
        // except those in DontDestroyOnLoad or flagged DontSave, then fires sceneLoaded.
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            int buildIndex = s_BuildScenes.IndexOf(sceneName);
            if (buildIndex < 0)
            {
                s_BuildScenes.Add(sceneName);
                buildIndex = s_BuildScenes.Count - 1;
            }
            if (mode == LoadSceneMode.Single)
            {
                List<int> unloaded = new List<int>();
                foreach (KeyValuePair<int, SceneInfo> kv in s_Scenes)
                {
                    if (kv.Value.loaded && kv.Key != s_DontDestroyOnLoad.m_Handle)
                    {
                        unloaded.Add(kv.Key);
                    }
                }
                foreach (int handle in unloaded)
                {
                    Scene s = new Scene(handle);
                    foreach (GameObject root in s.GetRootGameObjects())
                    {
                        // HideFlags.DontSave objects outlive a scene load, as DontDestroyOnLoad ones do.
                        if ((root.hideFlags & HideFlags.DontSave) != HideFlags.DontSave)
                        {
                            Object.DestroyImmediate(root);
                        }
                    }
                    s_Scenes[handle].loaded = false;
                    sceneUnloaded?.Invoke(s);
                }
            }
            Scene scene = NewScene(sceneName, buildIndex);
            if (mode == LoadSceneMode.Single)
            {
                Scene old = s_Active;
                s_Active = scene;
                Time.s_LevelLoadTime = Time.s_Time;
                activeSceneChanged?.Invoke(old, scene);
            }
            sceneLoaded?.Invoke(scene, mode);
        }
    }
}
