using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.IO;
#if UNITY_STANDALONE
using ICSharpCode.SharpZipLib.Zip;
#endif

namespace VRSketch4
{
    [CreateAssetMenu(fileName = "CustomSceneData.asset", menuName = "VRSketch/CustomSceneData", order = 999)]
    public class CustomSceneData : ScriptableObject
    {
#if UNITY_STANDALONE
        private byte[] loading_bundle_s;
        private byte[] loading_bundle_t;
        private GameObject custom_scene_root = null;
        private List<AssetBundle> loaded_bundles;
        private GameObject existing_static_lighting = null;


        public void ClearCustomSceneData()
        {
            this.loading_bundle_s = null;
            this.loading_bundle_t = null;
            this.MergeScenes(false);
        }
        public static bool IsCorrectPlatform(string name) { return CustomSceneData.IsCorrectPlatform(name, out _); }

        public static bool IsCorrectPlatform(string name, out char kind)
        {
            if (name == "win64_s.unitybundle") { kind = 's'; return true; }
            if (name == "win64_t.unitybundle") { kind = 't'; return true; }
            kind = '\0'; return false;
        }

        public void SetCustomSceneData(string name, byte[] rawdata)
        {
            char kind;
            if (!CustomSceneData.IsCorrectPlatform(name, out kind))
                return;
            switch (kind)
            {
                case 's': loading_bundle_s = rawdata; break;
                case 't': loading_bundle_t = rawdata; break;
            }
            if (loading_bundle_s != null && loading_bundle_t != null)
            {
                byte[] bundle_s = loading_bundle_s, bundle_t = loading_bundle_t;
                loading_bundle_s = null;
                loading_bundle_t = null;
                SceneLoader.StartCustomCoroutine(LoadCustomScene(bundle_s, bundle_t));
            }
        }

        private IEnumerator LoadCustomScene(byte[] bundle_s, byte[] bundle_t)
        {

            Debug.Log($"Decoding custom scene bundles: bundle_s = {bundle_s.Length} bytes, bundle_t = {bundle_t.Length} bytes");
            if (loaded_bundles == null) loaded_bundles = new List<AssetBundle>();
            this.MergeScenes(false);
            AssetBundleCreateRequest req1 = AssetBundle.LoadFromMemoryAsync(bundle_t);
            yield return req1;
            loaded_bundles.Add(req1.assetBundle);
            AssetBundleCreateRequest req = AssetBundle.LoadFromMemoryAsync(bundle_s);
            yield return req;
            AssetBundle myLoadedAssetBundle = req.assetBundle;
            loaded_bundles.Add(myLoadedAssetBundle);

            if (myLoadedAssetBundle == null)
            {
                Debug.LogError("Failed to load AssetBundle!");
                yield break;
            }

            if (!myLoadedAssetBundle.isStreamedSceneAssetBundle)
            {
                Debug.LogError("!isStreamedSceneAssetBundles");
                yield break;
            }

            string[] scenePath = myLoadedAssetBundle.GetAllScenePaths();

            string scene_path = scenePath[0];
            Debug.Log("Setting up custom scene: " + scene_path);

            string sceneName = System.IO.Path.GetFileNameWithoutExtension(scene_path);
            yield return SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Additive);

            SwitchToNewScene();
        }


        public static bool custom_scene_ready { get; private set; } = false;

        private void MergeScenes(bool custom_scene)
        {
            if (custom_scene_root != null)
            {
                Debug.Log($"Destroying custom_scene_root");
                this.custom_scene_root.DestroyGameObject();
            }
            this.custom_scene_root = null;
            if (loaded_bundles != null)
            {
                while (loaded_bundles.Count > (custom_scene ? 2 : 0))
                {
                    if (loaded_bundles[0] != null)
                    {
                        Debug.Log($"Unloading asset bundle");
                        loaded_bundles[0].Unload(unloadAllLoadedObjects: true);
                    }
                    loaded_bundles.RemoveAt(0);
                }
            }
            while (SceneManager.sceneCount > (custom_scene ? 2 : 1))
            {
                var scene0 = SceneManager.GetSceneAt(0);
                SceneManager.SetActiveScene(scene0);
                var scene1 = SceneManager.GetSceneAt(1);
                Debug.Log($"Deleting the custom scene: {scene1.name}");
                SceneManager.MergeScenes(scene1, scene0);
            }

            if (this.existing_static_lighting == null)
                this.existing_static_lighting = SceneLoader.FindObjectByName("Static Lighting");
            this.existing_static_lighting.SetActive(!custom_scene);

            custom_scene_ready = custom_scene;
        }

        private void SwitchToNewScene()
        {
            this.MergeScenes(true);

            if (SceneManager.sceneCount != 2)
            {
                Debug.LogError("Failed to load the new scene! (" + SceneManager.sceneCount + ")");
                return;
            }

            Scene new_scene = SceneManager.GetSceneAt(1);
            SceneManager.SetActiveScene(new_scene);

            var gameObjList = new_scene.GetRootGameObjects();

            this.custom_scene_root = SceneLoader.Get<Model>().NewGameObjStructure("CustomScene", null);
            foreach (var gameObj in gameObjList)
                gameObj.transform.SetParent(this.custom_scene_root.transform, false);

            foreach (var collider in custom_scene_root.GetComponentsInChildren<Collider>())
                collider.gameObject.layer = 18;

            Debug.Log("New scene now in use");
        }
#else
        public void ClearCustomSceneData() { }
        public static bool IsCorrectPlatform(string name) => false;
        public static bool IsCorrectPlatform(string name, out char kind) { kind = '\0'; return false; }
        public void SetCustomSceneData(string name, byte[] rawdata) { }
#endif
    }
}
