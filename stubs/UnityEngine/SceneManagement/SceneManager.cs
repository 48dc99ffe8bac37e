// Stand-in for UnityEngine.SceneManagement (SceneManager, Scene, LoadSceneMode): scenes are named sets of root
// GameObjects. Their content is not an asset here: the start registers, per scene name, code that builds it
// (stand-in-only API: SceneManager.RegisterSceneBuilder(string name, Action build)). LoadScene takes effect at the
// end of the current frame, as in Unity (Single mode first destroys every object not marked DontDestroyOnLoad).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }
    public enum UnloadSceneOptions { None = 0, UnloadAllEmbeddedSceneObjects = 1 }

    public struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode;
        public LoadSceneParameters(LoadSceneMode mode) { loadSceneMode = mode; }
    }

    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        internal SceneManager.SceneData Data { get { return SceneManager.Get(m_Handle); } }

        public int handle { get { return m_Handle; } }
        public string name { get { return Data?.name; } set { if (Data != null) Data.name = value; } }
        public string path { get { return Data == null ? null : "Assets/Scenes/" + Data.name + ".unity"; } }
        public int buildIndex { get { return Data?.buildIndex ?? -1; } }
        public bool isLoaded { get { return Data != null && Data.loaded; } }
        public bool isDirty { get { return false; } }
        public bool isSubScene { get; set; }
        public int rootCount { get { return GetRootGameObjects().Length; } }
        public bool IsValid() { return Data != null; }
        public GameObject[] GetRootGameObjects()
        {
            int h = m_Handle;
            return GameObject.SceneRoots().Where(g => g.m_sceneHandle == h).ToArray();
        }
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(GetRootGameObjects()); }

        public bool Equals(Scene other) { return m_Handle == other.m_Handle; }
        public override bool Equals(object other) { return other is Scene s && Equals(s); }
        public override int GetHashCode() { return m_Handle; }
        public static bool operator ==(Scene lhs, Scene rhs) { return lhs.m_Handle == rhs.m_Handle; }
        public static bool operator !=(Scene lhs, Scene rhs) { return lhs.m_Handle != rhs.m_Handle; }
        public override string ToString() { return name; }
    }

    public static class SceneManager
    {
        internal class SceneData { public int handle; public string name; public int buildIndex = -1; public bool loaded = true; }

        static readonly List<SceneData> s_scenes = new List<SceneData> { new SceneData { handle = 1, name = "Scene 0", buildIndex = 0 } };
        static readonly Dictionary<string, Action> s_builders = new Dictionary<string, Action>();
        static readonly List<(string name, LoadSceneMode mode, AsyncOperation op)> s_pending = new List<(string, LoadSceneMode, AsyncOperation)>();
        static int s_nextHandle = 2, s_active = 1;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        internal static SceneData Get(int handle) { return s_scenes.FirstOrDefault(s => s.handle == handle); }
        internal static int activeHandle { get { return s_active; } }

        /// <summary>Stand-in only: the code that creates a scene's objects when that scene is loaded (it runs with the
        /// new scene active). The first scene, "Scene 0", is active from the start; rename it with SetFirstSceneName.</summary>
        public static void RegisterSceneBuilder(string sceneName, Action build) { s_builders[sceneName] = build; }
        public static void SetFirstSceneName(string sceneName) { s_scenes[0].name = sceneName; }

        public static int sceneCount { get { return s_scenes.Count; } }
        public static int loadedSceneCount { get { return s_scenes.Count(s => s.loaded); } }
        public static int sceneCountInBuildSettings { get { return s_builders.Count; } }
        public static Scene GetActiveScene() { return new Scene(s_active); }
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.IsValid()) return false;
            Scene old = GetActiveScene();
            s_active = scene.m_Handle;
            if (old != scene) activeSceneChanged?.Invoke(old, scene);
            return true;
        }
        public static Scene GetSceneAt(int index) { return new Scene(s_scenes[index].handle); }
        public static Scene GetSceneByName(string name) { SceneData d = s_scenes.FirstOrDefault(s => s.name == name); return new Scene(d?.handle ?? 0); }
        public static Scene GetSceneByPath(string scenePath) { return GetSceneByName(System.IO.Path.GetFileNameWithoutExtension(scenePath)); }
        public static Scene GetSceneByBuildIndex(int buildIndex) { SceneData d = s_scenes.FirstOrDefault(s => s.buildIndex == buildIndex); return new Scene(d?.handle ?? 0); }
        public static Scene CreateScene(string sceneName)
        {
            SceneData d = new SceneData { handle = s_nextHandle++, name = sceneName };
            s_scenes.Add(d);
            return new Scene(d.handle);
        }

        public static void LoadScene(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); }
        public static void LoadScene(string sceneName, LoadSceneMode mode) { s_pending.Add((sceneName, mode, null)); }
        public static Scene LoadScene(string sceneName, LoadSceneParameters parameters) { LoadScene(sceneName, parameters.loadSceneMode); return default(Scene); }
        public static void LoadScene(int sceneBuildIndex) { LoadScene(s_builders.Keys.ElementAtOrDefault(sceneBuildIndex) ?? ("Scene " + sceneBuildIndex)); }
        public static AsyncOperation LoadSceneAsync(string sceneName) { return LoadSceneAsync(sceneName, LoadSceneMode.Single); }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            AsyncOperation op = new AsyncOperation { isDone = false };
            s_pending.Add((sceneName, mode, op));
            return op;
        }
        public static AsyncOperation UnloadSceneAsync(string sceneName) { return UnloadSceneAsync(GetSceneByName(sceneName)); }
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            SceneData d = scene.Data;
            if (d == null || s_scenes.Count <= 1) return null;
            foreach (GameObject g in scene.GetRootGameObjects()) Object.Destroy(g);
            s_scenes.Remove(d);
            d.loaded = false;
            if (s_active == d.handle) s_active = s_scenes[0].handle;
            sceneUnloaded?.Invoke(scene);
            return new AsyncOperation();
        }
        public static void MergeScenes(Scene sourceScene, Scene destinationScene)
        {
            foreach (GameObject g in sourceScene.GetRootGameObjects()) g.m_sceneHandle = destinationScene.m_Handle;
            SceneData d = sourceScene.Data;
            if (d == null) return;
            s_scenes.Remove(d);
            d.loaded = false;
            if (s_active == d.handle) s_active = destinationScene.m_Handle;
            sceneUnloaded?.Invoke(sourceScene);
        }
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            go.m_sceneHandle = scene.m_Handle;
        }

        // run by EngineLoop at the end of a frame
        internal static void ProcessPendingLoads()
        {
            while (s_pending.Count > 0)
            {
                var (name, mode, op) = s_pending[0];
                s_pending.RemoveAt(0);
                if (mode == LoadSceneMode.Single)
                {
                    foreach (GameObject g in GameObject.SceneRoots())
                        if (!g.m_dontDestroyOnLoad) EngineLoop.DestroyNow(g);
                    foreach (SceneData old in s_scenes.ToArray()) { s_scenes.Remove(old); old.loaded = false; sceneUnloaded?.Invoke(new Scene(old.handle)); }
                }
                SceneData d = new SceneData { handle = s_nextHandle++, name = name, buildIndex = s_builders.Keys.ToList().IndexOf(name) };
                s_scenes.Add(d);
                Scene scene = new Scene(d.handle);
                int prevActive = s_active;
                s_active = d.handle;
                if (s_builders.TryGetValue(name, out Action build)) build();
                else Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings");
                if (mode == LoadSceneMode.Additive && s_scenes.Any(s => s.handle == prevActive)) s_active = prevActive;
                Time.LevelLoaded();
                sceneLoaded?.Invoke(scene, mode);
                op?.Complete();
            }
        }
    }
}
