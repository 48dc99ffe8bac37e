// Stand-in for UnityEngine.AssetBundle and AssetBundleCreateRequest. The engine's bundle format can't be read here:
// a bundle loaded from memory stands for a streamed-scene bundle of one empty scene, "Assets/Bundle<N>.unity", which
// SceneManager.LoadSceneAsync then loads (with no objects); Unload destroys the bundle object.
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        static int s_count;
        readonly string m_scene;

        AssetBundle()
        {
            m_scene = "Bundle" + ++s_count;
            SceneManager.RegisterSceneBuilder(m_scene, () => { });
        }

        public bool isStreamedSceneAssetBundle { get { return true; } }
        public string[] GetAllScenePaths() { return new[] { "Assets/" + m_scene + ".unity" }; }
        public void Unload(bool unloadAllLoadedObjects) { Object.DestroyImmediate(this); }

        public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary)
        {
            return new AssetBundleCreateRequest { assetBundle = new AssetBundle() };
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }
}
