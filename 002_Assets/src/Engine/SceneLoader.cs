/*
 * Loads each prefab and ScriptableObject found under the configured Resources paths into the
 * scene, keeping one object per exact type in a static table that Get<T>() reads. Awake builds the
 * table and parents model and studio instances; Start then clears a scene named Temporary, runs
 * the IResourceWithStart hooks and queues shader warmup. The same instance also hosts coroutines
 * for other code and runs queued one-shot actions from Update. With no resource paths it skips all
 * of this and loads "Scene 1".
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;


namespace VRSketch4 {

  public class SceneLoader : MonoBehaviour {

    [Tooltip("Loads the scene when play mode starts." +
        "  This finds all prefabs in the 'Resources/<resourcePath>/' directories and instantiates them into the scene." +
        "  They cannot have cross-prefab links;" +
        " instead, they have an Awake or Start script which fills in the links by calling SceneLoader.Get<T>()." +
        " You can also just call SceneLoader.Get<T>() at runtime, with in theory no performance hit over reading it from a field of your object.")]
    public string[] resourcePaths;

    /// <summary>
    /// Keyed by exact runtime type: a later object of the same type replaces an earlier one, and
    /// Get&lt;T&gt;() finds nothing for a base class or an interface.
    /// </summary>
    static Dictionary<System.Type, Object> loaded_components;

    /// <summary>
    /// Each T gets its own static constructor, run once on first access, which copies the table
    /// entry into a readonly field; calling Get&lt;T&gt;() before Awake has registered T caches
    /// null for the rest of the run.
    /// </summary>
    static class Storage<T> where T : Object
    {
      internal static readonly T link;
      static Storage()
      {
        Object obj;
        if (loaded_components != null && loaded_components.TryGetValue(typeof(T), out obj))
          link = obj as T;
      }
    }

    void Awake()
    {
      ConsoleScreen.InitializeSentry();

      if (resourcePaths == null || resourcePaths.Length == 0)
        return;

      loaded_components = new Dictionary<System.Type, Object>();

      // Registering itself lets the coroutine helpers reach this instance through
      // Get<SceneLoader>().
      loaded_components[typeof(SceneLoader)] = this;

      /* a GameObject to put all warehouse geometry under.  Must be done before loading them */
      GameObject static_geometry = CustomWarehouse.Initialize();

      foreach (string resourcePath in resourcePaths)
        LoadGameObjectsFromResources(resourcePath, static_geometry);

      var tableau_changer = static_geometry.AddComponent<TableauChanger>();
      tableau_changer.tableauxSelection = TableauChanger.Tableau.Warehouse;
    }

    static void LoadGameObjectsFromResources(string resourcePath, GameObject static_geometry)
    {
      var models = new List<GameObject>();
      var studios = new List<GameObject>();
      foreach (ScriptableObject sobj in Resources.LoadAll<ScriptableObject>(resourcePath))
      {
        loaded_components[sobj.GetType()] = sobj;
        SerializeVRTools.RegisterPrefabs(sobj, () => sobj.name);
      }
      foreach (GameObject go in Resources.LoadAll<GameObject>(resourcePath))
      {
        string name = go.name;
        string original_name = name;

        // Prefabs whose names start with EditorOnly_ are neither instantiated nor registered.
        if (name.StartsWith("EditorOnly_"))
          continue;

        GameObject instance = Object.Instantiate(go);

        Model.SetNoTransform(instance.transform);

        // The Model_ and Studio_ prefixes are stripped from the instance name and the instances
        // are remembered for reparenting, while SerializeVRTools receives the full original name.
        if (name.StartsWith("Model_"))
        {
          models.Add(instance);
          name = name.Substring("Model_".Length);
        }
        else if (name.StartsWith("Studio_"))
        {
          studios.Add(instance);
          name = name.Substring("Studio_".Length);
        }
        instance.name = name;

        // Null components are skipped; each remaining script is registered under its own type.
        foreach (MonoBehaviour script in instance.GetComponents<MonoBehaviour>())
          if (script != null)
            loaded_components[script.GetType()] = script;

        SerializeVRTools.RegisterPrefabs(instance, () => original_name);
      }
      SerializeVRTools.RegisterDone();

      /* Setup the models as children of the singleton Model object */
      var model_object = Get<Model>();
      foreach (GameObject go in models)
        go.transform.SetParent(model_object.transform);

      /* Setup the studios as children of the object "Studio" under StaticGeometry */
      /* (Too bad, if the dashboard prefab has conflicting material (super-)names) */
      var static_studio = static_geometry.transform.Find("Studio");
      foreach (GameObject go in studios)
        go.transform.SetParent(static_studio);
    }

    void Start()
    {
      if (resourcePaths == null || resourcePaths.Length == 0)
      {
        /* if no resourcePaths, then load the next scene */
        UnityEngine.SceneManagement.SceneManager.LoadScene("Scene 1");
      }
      else
      {
        /* this is the end of the initial loading sequence */
        Scene tmpscn = SceneManager.GetSceneByName("Temporary");
        // Root objects are destroyed immediately before the asynchronous unload starts.
        if (tmpscn.IsValid())
        {
          foreach (var go in tmpscn.GetRootGameObjects())
            DestroyExtensions.DestroyGameObjectImmediate(go);
          SceneManager.UnloadSceneAsync(tmpscn);
        }

        ToolBase.InitializeAfterLoading();

        // Start runs after every Awake, so each IResourceWithStart sees the complete table.
        foreach (Object comp in loaded_components.Values)
          if (comp is IResourceWithStart)
            ((IResourceWithStart)comp).Start();

        TableauChanger.UpdateTableau(TableauChanger.Tableau.Warehouse);

        /* most shaders should be put in the build because they appear somewhere in a resource.
         * This line loads any that didn't get used after all, otherwise the first time we use
         * a shader causes a noticeable latency. */
        OneShotEvent(Shader.WarmupAllShaders);
      }
    }


    public static T Get<T>() where T : Object
    {
      return Storage<T>.link;
    }

    public static GameObject FindObjectByName(string name)
    {
      var go = GameObject.Find(name);
      if (go == null)
        throw new System.Exception("FindObjectByName: not found: " + name);
      return go;
    }


    /* ---------- coroutines stuff ---------- */

    public static Coroutine StartCustomCoroutine(IEnumerator coroutine)
    {
      return Get<SceneLoader>().StartCoroutine(coroutine);
    }

    public static void StopCustomCoroutine(Coroutine coro)
    {
      Get<SceneLoader>().StopCoroutine(coro);
    }

    /// <summary>
    /// Stops the previous coroutine, if any, and stores the new one in coro.
    /// </summary>
    public static void RestartCustomCoroutine(ref Coroutine coro, IEnumerator coroutine)
    {
      if (coro != null)
        StopCustomCoroutine(coro);
      coro = StartCustomCoroutine(coroutine);
    }


    /// <summary>
    /// Shared between callers on any thread, hence the lock in both OneShotEvent and Update.
    /// </summary>
    static readonly List<System.Action> oneshot_events = new List<System.Action>();
    public static void OneShotEvent(System.Action ev)
    {
        lock (oneshot_events)
        {
            oneshot_events.Add(ev);
        }
    }

    /// <summary>
    /// Copies and clears the queue under the lock, then runs the actions outside it, so an action
    /// may queue another that runs on the next Update; an exception is logged and the remaining
    /// actions still run.
    /// </summary>
    void Update()
    {
        System.Action[] to_do;
        lock (oneshot_events)
        {
            if (oneshot_events.Count == 0)
                return;
            to_do = oneshot_events.ToArray();
            oneshot_events.Clear();
        }
        foreach (var ev in to_do)
        {
            try
            {
                ev();
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
  }
}
