// Stand-in for UnityEngine.SceneManagement (SceneManager, Scene, LoadSceneMode): scenes are named sets of root
// GameObjects. Their content is not an asset here: the start registers, per scene name, code that builds it
// (stand-in-only API: SceneManager.RegisterSceneBuilder(string name, Action build)). LoadScene takes effect at the
// end of the current frame, as in Unity (Single mode first destroys every object not marked DontDestroyOnLoad);
// LoadSceneAsync's operation is done then.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        internal SceneManager.SceneData Data { get { return SceneManager.Get(m_Handle); } }

        public string name { get { return Data?.name; } set { if (Data != null) Data.name = value; } }
        public bool IsValid() { return Data != null; }
        public GameObject[] GetRootGameObjects()
        {
            int h = m_Handle;
            return GameObject.SceneRoots().Where(g => g.m_sceneHandle == h).ToArray();
        }

        public bool Equals(Scene other) { return m_Handle == other.m_Handle; }
        public override bool Equals(object other) { return other is Scene s && Equals(s); }
        public override int GetHashCode() { return m_Handle; }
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

        internal static SceneData Get(int handle) { return s_scenes.FirstOrDefault(s => s.handle == handle); }
        internal static int activeHandle { get { return s_active; } }

        /// <summary>Stand-in only: the code that creates a scene's objects when that scene is loaded (it runs with the
        /// new scene active). The first scene, "Scene 0", is active from the start; rename it with SetFirstSceneName.</summary>
        public static void RegisterSceneBuilder(string sceneName, Action build) { s_builders[sceneName] = build; }
        public static void SetFirstSceneName(string sceneName) { s_scenes[0].name = sceneName; }

        public static Scene GetSceneByName(string name) { SceneData d = s_scenes.FirstOrDefault(s => s.name == name); return new Scene(d?.handle ?? 0); }

        public static void LoadScene(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); }
        public static void LoadScene(string sceneName, LoadSceneMode mode) { s_pending.Add((sceneName, mode, null)); }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation { isDone = false };
            s_pending.Add((sceneName, mode, op));
            return op;
        }

        public static int sceneCount { get { return s_scenes.Count; } }
        public static Scene GetSceneAt(int index) { return new Scene(s_scenes[index].handle); }
        public static bool SetActiveScene(Scene scene) { if (scene.Data == null) return false; s_active = scene.m_Handle; return true; }

        /// <summary>Moves the source scene's root objects into the destination scene and removes the source scene.</summary>
        public static void MergeScenes(Scene sourceScene, Scene destinationScene)
        {
            foreach (GameObject g in sourceScene.GetRootGameObjects()) g.m_sceneHandle = destinationScene.m_Handle;
            s_scenes.Remove(sourceScene.Data);
            if (s_active == sourceScene.m_Handle) s_active = destinationScene.m_Handle;
        }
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
