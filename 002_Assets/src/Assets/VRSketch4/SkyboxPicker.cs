/*
 * Chooses the scene skybox and, on OVR rigs, passthrough, and also drives a loading splash screen.
 * SkyboxPicker keeps static state, and every setter ends in _UpdateSkybox, which applies the first
 * of three choices that is set: a loaded panorama, then a uniform tint, then the numbered default
 * mode, where modes 32 and 33 turn passthrough on. The choice round-trips through the registry key
 * "unity_skybox". SplashScreen copies its first child's widgets onto every other child, then steps
 * through None, Step1 (geometry), Step2 (processing), Step3 (textures) and Ready as loader
 * callbacks arrive. Worker threads only write counters, and Update polls the BVH fraction to
 * decide when loading has finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;
using UnityEngine;
using BaroqueUI;


namespace VRSketch4
{
    public static class SkyboxPicker
    {
        //note: always write skyboxes with width = 2 * height

        static Material default_skybox_material;
        /// <summary>
        /// When non-null and no panorama is loaded, the skybox becomes a new material on the
        /// startup skybox's shader, tinted with this color.
        /// </summary>
        static Color? uniform_color = null;
        /// <summary>
        /// Material built by SetCustomSkybox; it owns its texture, which FreeSkybox destroys.
        /// Non-null means a custom skybox is shown and wins over everything else.
        /// </summary>
        static Material overridden_skybox_material;
        static string custom_skybox_filename;
        static int default_skybox_mode;
        /// <summary>
        /// Yaw in degrees, written negated into the panoramic material's _Rotation.
        /// FixCustomSkyboxOrientation adds the model's yaw changes to it.
        /// </summary>
        static double custom_skybox_rotation;
        /// <summary>
        /// Model yaw seen at the previous FixCustomSkyboxOrientation call, so that each call only
        /// adds the change since then.
        /// </summary>
        static double prev_model_transform_y;
        static bool passthrough_enabled;  // true if passthrough is forced by default_skybox_mode >= 32

        public static bool CanEnablePassthrough  // true if OVR is active
        {
            get { return Baroque.GetCameraRigTransform().GetComponent<OVRManager>() != null; }
        }

        /// <summary>
        /// Recomputes RenderSettings.skybox from the fields above, using the panorama first, then
        /// the tint, then default_skybox_mode. Passthrough state is reset first, so only the
        /// default branch with mode 32 or 33 can turn it on. Example: mode 33 keeps the startup
        /// material, sets passthrough_number to 1 and sets passthrough_enabled to true.
        /// </summary>
        private static void _UpdateSkybox()
        {
            // -1 means no passthrough layer is selected; it stays -1 unless the mode is 32 or 33.
            int passthrough_number = -1;
            passthrough_enabled = false;
            if (default_skybox_material == null)
            {
                // Captures the startup skybox on the first call, before any branch below replaces
                // RenderSettings.skybox, so later calls can restore it and reuse its shader.
                default_skybox_material = RenderSettings.skybox;
            }
            if (overridden_skybox_material != null)
            {
                RenderSettings.skybox = overridden_skybox_material;
            }
            else if (uniform_color != null)
            {
                // Reuses the startup shader so that only _Tint differs from the default look.
                RenderSettings.skybox = new Material(default_skybox_material.shader);
                RenderSettings.skybox.SetColor("_Tint", uniform_color.Value);
            }
            else
            {
                switch (default_skybox_mode)
                {
                    case 1:
                        RenderSettings.skybox = SceneLoader.Get<Materials>().skyboxNoCloudsMat;
                        break;
                    case 32:
                    case 33:
                        RenderSettings.skybox = default_skybox_material;
                        // Mode 32 selects passthrough layer 0 and mode 33 selects layer 1, counted
                        // in the order the loop in the deferred action finds them.
                        passthrough_number = default_skybox_mode - 32;
                        passthrough_enabled = true;
                        break;
                    default:
                        RenderSettings.skybox = default_skybox_material;
                        break;
                }
            }
            // call OneShotEvent() to give enough time for everything to be initialized at the start
            OVRManager mgr = Baroque.GetCameraRigTransform().GetComponent<OVRManager>();
            // Work is only scheduled when passthrough must toggle or a layer must be chosen, and
            // nothing happens without an OVRManager. The lambda reads the static
            // passthrough_enabled when it runs, not when it is queued.
            if (mgr && (mgr.isInsightPassthroughEnabled != passthrough_enabled || passthrough_number >= 0))
                SceneLoader.OneShotEvent(() =>
                {
                    foreach (Camera cam in Baroque.GetAllCameras())
                    {
                        cam.backgroundColor = Color.clear;
                        // With passthrough on, the cameras clear to a transparent solid color
                        // instead of drawing the skybox.
                        cam.clearFlags = passthrough_enabled ? CameraClearFlags.SolidColor : CameraClearFlags.Skybox;
                    }

                    int childindex = 0;
                    GameObject lastfoundgameobject = null;
                    // Each distinct layer GameObject gets the next index, and only the one whose
                    // index equals passthrough_number stays active, so -1 deactivates them all.
                    // Passing true includes inactive layers, which lets a hidden layer be switched
                    // back on.
                    foreach (OVRPassthroughLayer childlayer in mgr.transform.parent.GetComponentsInChildren<OVRPassthroughLayer>(true))
                    {
                        if (childlayer.gameObject == lastfoundgameobject)  //duplicate, these are editor-only gameobjects that get duplicated on launch
                            continue;    
                        lastfoundgameobject = childlayer.gameObject;
                        lastfoundgameobject.SetActive(childindex == passthrough_number);
                        childindex++;
                    }
                    mgr.isInsightPassthroughEnabled = passthrough_enabled;
                });
        }

        /// <summary>
        /// Passing null clears the tint and falls back to the default mode, unless a panorama is
        /// loaded, which still wins.
        /// </summary>
        public static void SetUniformColor(Color? uniform = null)
        {
            uniform_color = uniform;
            _UpdateSkybox();
        }

        public static bool CustomSkybox
        {
            get { return overridden_skybox_material != null; }
        }

        public static bool CustomSkyboxTurnsWithModel
        {
            get { return Dialog.SettingsRendering.GetOptionSunTurnsWithModel(); }
        }

        public static string CustomSkyboxFilename
        {
            get { return custom_skybox_filename; }
        }

        public static int DefaultSkyboxMode
        {
            get { return default_skybox_mode; }
        }

        public static bool AlwaysHideWarehouse
        {
            // True only while default mode 32 or 33 is in effect with no panorama or tint
            // overriding it.
            get { return passthrough_enabled; }
        }

        /// <summary>
        /// Destroys the panorama texture and drops the material but does not touch
        /// RenderSettings.skybox, which is why both callers then run _UpdateSkybox.
        /// </summary>
        static void FreeSkybox()
        {
            if (overridden_skybox_material != null)
            {
                Texture tex = overridden_skybox_material.GetTexture("_MainTex");
                if (tex)
                    tex.DestroyTexture();
                overridden_skybox_material = null;
            }
        }

        /// <summary>
        /// Also discards any panorama, so CustomSkybox is false afterwards; a uniform tint, if set,
        /// still overrides the mode.
        /// </summary>
        public static void SetDefaultSkybox(int skymode)
        {
            FreeSkybox();
            default_skybox_mode = skymode;
            _UpdateSkybox();
        }

        /// <summary>
        /// Averages the pixels of row y and forces alpha to 1; SetCustomSkybox uses the first and
        /// last rows to fill the area above and below the panorama.
        /// </summary>
        static Color MeanColor(Texture2D tex, int y)
        {
            Color total = new Color(0, 0, 0, 0);
            int width = tex.width;
            for (int i = 0; i < width; i++)
                total += tex.GetPixel(i, y);
            total *= 1f / width;
            total.a = 1f;
            return total;
        }

        public static bool SetCustomSkybox(string filename)
        {
            /* Load an image.  VERY slow (several seconds).  If it works, display it and return true.
             */
            Texture2D tex = new Texture2D(1, 1, TextureFormat.ARGB32, false);
            bool ok;
            // A missing file or unreadable data yields ok = false instead of throwing.
            try { ok = tex.LoadImage(File.ReadAllBytes(filename), markNonReadable: false); }
            catch { ok = false; }
            if (ok && (tex.width > 8 || tex.height > 8))  // sometimes the window closes but we don't know, so do >8
            {
                // The filename is only recorded once the image has loaded.
                custom_skybox_filename = filename;
                FreeSkybox();

                overridden_skybox_material = new Material(SceneLoader.Get<Materials>().panoramicShader);
                overridden_skybox_material.SetColor("_TopColor", MeanColor(tex, 0));
                overridden_skybox_material.SetColor("_BottomColor", MeanColor(tex, tex.height - 1));
                // _YScale compares the image with a 2:1 panorama: 4096x2048 gives 1, and a
                // 4096x1024 strip gives 2. _YStart then centers it: with ysc 2, (1 - 1/2) * 0.5 =
                // 0.25.
                float ysc = tex.width * 0.5f / tex.height;
                overridden_skybox_material.SetFloat("_YScale", ysc);
                overridden_skybox_material.SetFloat("_YStart", (1f - 1f / ysc) * 0.5f);  // centered
                // Repeat horizontally so the seam at 360 degrees joins; clamp vertically so the
                // top and bottom rows don't bleed into each other.
                tex.wrapModeU = TextureWrapMode.Repeat;
                tex.wrapModeV = TextureWrapMode.Clamp;
                // Uploads the texture and drops the CPU copy, so MeanColor must run before this
                // line because GetPixel needs the readable data.
                tex.Apply(false, makeNoLongerReadable: true);
                overridden_skybox_material.SetTexture("_MainTex", tex);
                _UpdateSkybox();
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Returns (yaw, vertical offset) in degrees, or zero without a panorama. The y part
        /// inverts SetCustomSkyboxOrientation: _YStart 0.5 gives 0, and 0.25 gives -45. With
        /// save_reg and turning enabled, the model's current yaw is subtracted so that the saved
        /// yaw is relative to the model.
        /// </summary>
        public static Vector2 GetCustomSkyboxOrientation(bool save_reg = false)
        {
            if (!CustomSkybox)
                return Vector2.zero;
            float yrot = (float)custom_skybox_rotation;
            float yvec = overridden_skybox_material.GetFloat("_YStart");
            if (save_reg && CustomSkyboxTurnsWithModel)
                yrot -= SceneLoader.Get<Model>().transform.localEulerAngles.y;
            return new Vector2(yrot, (yvec * 180f) - 90);
        }

        /// <summary>
        /// Does nothing without a panorama, so it only works after SetCustomSkybox has succeeded,
        /// as in LoadFromRegistry. v.y = 0 gives _YStart 0.5, and -90 gives 0.
        /// </summary>
        public static void SetCustomSkyboxOrientation(Vector2 v)
        {
            if (!CustomSkybox)
                return;
            custom_skybox_rotation = v.x;
            _UpdateRotationInMaterial();
            overridden_skybox_material.SetFloat("_YStart", (v.y + 90) / 180f);
        }

        static void _UpdateRotationInMaterial()
        {
            overridden_skybox_material.SetFloat("_Rotation", -(float)custom_skybox_rotation);
        }

        /// <summary>
        /// Called repeatedly, it turns the panorama by the model's yaw change since the last call;
        /// going from 30 to 45 adds 15, and a wrap from 359 to 1 adds -358, which is the same turn
        /// modulo 360. prev_model_transform_y is updated even when nothing turns, so switching the
        /// option on later does not apply a stored jump.
        /// </summary>
        public static void FixCustomSkyboxOrientation(bool screen_is_black)
        {
            double yrot = SceneLoader.Get<Model>().transform.localEulerAngles.y;
            if (CustomSkybox && CustomSkyboxTurnsWithModel)
            {
                double delta = yrot - prev_model_transform_y;
                custom_skybox_rotation += delta;
                _UpdateRotationInMaterial();
            }
            prev_model_transform_y = yrot;
        }

        /// <summary>
        /// Accepted values are "" or "N" for default mode N, or "yaw,ystart filename" for a
        /// panorama; the first space splits the numbers from the filename, so the filename may
        /// itself contain spaces. A number that fails to parse returns with nothing changed. An
        /// image that fails to load falls through to default mode 0.
        /// </summary>
        public static void LoadFromRegistry()
        {
            string skybox = MessageBox.ReadRegistry("unity_skybox", "");
            int skymode = 0;
            int space_pos = skybox.IndexOf(' ');
            if (space_pos > 0)
            {
                //custom
                string custom_filename = skybox.Substring(space_pos + 1);
                float[] values;
                try
                {
                    values = skybox.Substring(0, space_pos).Split(',').Select(s1 =>
                        float.Parse(s1, NumberStyles.Float | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture)).ToArray();
                }
                catch
                {
                    return;
                }
                if (values.Length >= 2 && custom_filename != "")
                {
                    if (SetCustomSkybox(custom_filename))
                    {
                        SetCustomSkyboxOrientation(new Vector2(values[0], values[1]));
                        return;
                    }
                }
            }
            else if (skybox != "")
            {
                // Text that doesn't parse leaves skymode at 0.
                int.TryParse(skybox, out skymode);
            }
            SetDefaultSkybox(skymode);
        }

        /// <summary>
        /// Writes the format LoadFromRegistry reads, using invariant culture so decimals keep '.',
        /// as in "30,-45 sky.jpg". Mode 0 with no panorama writes an empty string, and the uniform
        /// tint is not saved.
        /// </summary>
        public static void SaveInRegistry()
        {
            string skyboxval = "";
            if (CustomSkybox)
            {
                Vector2 v = GetCustomSkyboxOrientation(save_reg: true);
                string v1 = v[0].ToString(CultureInfo.InvariantCulture);
                string v2 = v[1].ToString(CultureInfo.InvariantCulture);
                skyboxval = string.Format("{0},{1} {2}", v1, v2, custom_skybox_filename);
            }
            else if (default_skybox_mode != 0)
                skyboxval = string.Format("{0}", default_skybox_mode);
            MessageBox.WriteRegistry("unity_skybox", skyboxval);
        }
    }


    public class SplashScreen: MonoBehaviour
    {
        /// <summary>
        /// The order matters because Show compares levels with &gt;=; Ready sits below Step1, so it
        /// hides every bar.
        /// </summary>
        enum ShowLevel
        {
            None,
            Ready,
            Step1,
            Step2,
            Step3,
        }

        struct Splash
        {
            internal UnityEngine.UI.Scrollbar scrollbar;
            internal UnityEngine.UI.Scrollbar scrollbar2;
            internal UnityEngine.UI.Scrollbar scrollbarT;
            internal GameObject whiteBoxIcon;
            internal GameObject textureSlidingArea;
            internal UnityEngine.UI.Text infoText;
        }

        public Transform collaborationCode;
        public GameObject collabScreenNotePrefab;
        List<Splash> splash_screens;
        int num_cdef_estimates;   // number of cdefs to load
        int received_cdefs;
        /// <summary>
        /// Written by worker threads and read once per frame in Update: 0 until a worker reports, a
        /// fraction while the BVH is being built, and -1 when it is done.
        /// </summary>
        volatile float fraction_bvhgroups_estimate;
        /// <summary>
        /// -1 marks textures as finished; CompleteReceivedAllCDefs keeps a -1 in place, so an
        /// earlier texture completion is not undone.
        /// </summary>
        int num_textures;
        int received_textures;
        GameObject collab_screen_note;
        ShowLevel show_level;


        /// <summary>
        /// Copies every child of child 0 except collaborationCode into each other child, keeping
        /// the names, so that the Find paths below resolve under every child.
        /// </summary>
        void Start()
        {
            /* duplicate the children of the first one so that all of them look more or less the same */
            for (int i = 1; i < transform.childCount; i++)
            {
                Transform tr1 = transform.GetChild(0);
                Transform tr = transform.GetChild(i);
                for (int j = 0; j < tr1.childCount; j++)
                {
                    Transform child = tr1.GetChild(j);
                    if (child == collaborationCode)
                        continue;    // skip the collaboration code, there must be only one such,
                      // at index 0
                    Transform child_copy = Instantiate(child, tr, false);
                    // Instantiate appends "(Clone)" to names; restoring the name keeps the Find
                    // lookups working.
                    child_copy.gameObject.name = child.gameObject.name;
                }
            }

            splash_screens = new List<Splash>();
            for (int i = 0; i < transform.childCount; i++)
            {
                Transform tr = transform.GetChild(i);
                splash_screens.Add(new Splash {
                    scrollbar = tr.Find("GeometryScrollbar1").GetComponent<UnityEngine.UI.Scrollbar>(),
                    scrollbar2 = tr.Find("GeometryScrollbar2").GetComponent<UnityEngine.UI.Scrollbar>(),
                    scrollbarT = tr.Find("TextureScrollbar").GetComponent<UnityEngine.UI.Scrollbar>(),
                    whiteBoxIcon = tr.Find("GeometryScrollbar2/GeometryImage").gameObject,
                    textureSlidingArea = tr.Find("TextureScrollbar/Sliding Area").gameObject,
                    infoText = tr.Find("InfoText").GetComponent<UnityEngine.UI.Text>(),
                });
            }
            Show(ShowLevel.None);
        }


        /// <summary>
        /// The text checks run in order, so each later level overwrites the earlier text. Ready
        /// hides all bars and only sets its text.
        /// </summary>
        void Show(ShowLevel level)
        {
            foreach (var splash in splash_screens)
            {
                splash.scrollbar.gameObject.SetActive(level >= ShowLevel.Step1);
                splash.scrollbar2.gameObject.SetActive(level >= ShowLevel.Step2);
                splash.whiteBoxIcon.SetActive(level >= ShowLevel.Step3);
                splash.scrollbarT.gameObject.SetActive(level >= ShowLevel.Step1);
                splash.textureSlidingArea.SetActive(level >= ShowLevel.Step2);
                if (level >=ShowLevel.Step1)
                    splash.infoText.text = "Loading geometry...";
                if (level >= ShowLevel.Step2)
                    splash.infoText.text = "Processing geometry...";
                if (level >= ShowLevel.Step3)
                    splash.infoText.text = "Loading textures...";
                if (level == ShowLevel.Ready)
                    splash.infoText.text = "Ready";
            }
            // collaborationCode exists only under child 0, so it is toggled once, outside the
            // loop.
            collaborationCode.gameObject.SetActive(level == ShowLevel.None);
            show_level = level;
        }

        public void ShowSplashScreen(int num_cdef_estimates, VRSketchCloud.MultiPlayerNetworking mp_session = null)
        {
            // can only be called on the main thread
            this.num_cdef_estimates = num_cdef_estimates;
            this.received_cdefs = 0;
            this.fraction_bvhgroups_estimate = 0;
            this.num_textures = 0;
            this.received_textures = 0;
            foreach (var splash in splash_screens)
            {
                splash.scrollbar.size = 0;
                splash.scrollbar2.size = 0;
                splash.scrollbarT.size = 0;
            }

            gameObject.SetActive(true);
            Show(ShowLevel.Step1);
            SceneLoader.Get<WaitAnimation>().StartWaitAnimation(false);
            if (mp_session != null)
                mp_session.DoneStartingUp();
            ShowCollabScreenNote(mp_session != null);
        }
        

        /// <summary>
        /// Replaces any previous note, so repeated calls never leave two of them.
        /// </summary>
        public void ShowCollabScreenNote(bool active)
        {
            if (collab_screen_note != null)
            {
                collab_screen_note.DestroyGameObject();
                collab_screen_note = null;
            }
            if (active)
                collab_screen_note = Instantiate(collabScreenNotePrefab);
        }

        /// <summary>
        /// Fills the first geometry bar as received/estimate, so 3 of 12 gives 0.25. Counts beyond
        /// the estimate are ignored, and once CompleteReceivedAllCDefs sets the estimate to -1,
        /// every later call returns early.
        /// </summary>
        public void ProgressReceiveCDef()
        {
            // can be called from any thread
            received_cdefs += 1;
            if (received_cdefs > num_cdef_estimates)
                return;
            foreach (var splash in splash_screens)
                splash.scrollbar.size = (float)received_cdefs / num_cdef_estimates;
        }

        /// <summary>
        /// Only acts in Step1, and it moves the screen to Step2, which is what limits it to one
        /// run.
        /// </summary>
        public void CompleteReceivedAllCDefs(int num_textures)
        {
            // happens at most once
            if (show_level == ShowLevel.Step1)
            {
                num_cdef_estimates = -1;
                foreach (var splash in splash_screens)
                    splash.scrollbar.size = 1;
                Show(ShowLevel.Step2);
                if (this.num_textures != -1)   // unavailable also if using VR (no textures at all)
                    this.num_textures = num_textures;
            }
        }

        /// <summary>
        /// When loading skips the cdef stream, this completes Step1 with 0 textures and then moves
        /// from Step2 to Step3. With 0 textures, every ProgressReceiveTexture call returns early
        /// because 1 &gt; 0.
        /// </summary>
        public void CompleteLoadingModel()
        {
            if (show_level == ShowLevel.Step1)
            {
                // model version of the function above
                CompleteReceivedAllCDefs(0);
            }
            if (show_level == ShowLevel.Step2)
                Show(ShowLevel.Step3);
        }

        /// <summary>
        /// Five of 20 gives 0.25. While num_textures is 0 or -1, every call returns early.
        /// </summary>
        public void ProgressReceiveTexture()
        {
            // can be called from any thread
            received_textures += 1;
            if (received_textures > num_textures)
                return;
            foreach (var splash in splash_screens)
                splash.scrollbarT.size = (float)received_textures / num_textures;
        }

        /// <summary>
        /// Stores only the fraction; the bar itself is updated from Update on the main thread.
        /// </summary>
        public void Th_SetBVHTreeEstimate(int count, int estimated_total)
        {
            // can be called from any thread
            fraction_bvhgroups_estimate = (float)count / estimated_total;
        }

        /// <summary>
        /// Update needs this -1 before it can finish loading.
        /// </summary>
        public void Th_BVHTreeComplete()
        {
            // can be called from any thread
            fraction_bvhgroups_estimate = -1;  // complete
        }

        /// <summary>
        /// Setting -1 lets Update finish and stops CompleteReceivedAllCDefs from overwriting the
        /// count.
        /// </summary>
        public void CompleteReceivedAllTextures()
        {
            // happens at most once
            num_textures = -1;
            foreach (var splash in splash_screens)
                splash.scrollbarT.size = 1;
        }

        /// <summary>
        /// Finishing needs all three: Step3 from CompleteLoadingModel, a BVH fraction of -1 and
        /// num_textures of -1. Ready then deactivates the GameObject on the next frame, which also
        /// stops Update.
        /// </summary>
        void Update()
        {
            if (show_level >= ShowLevel.Step2)
            {
                // try reading the BVH tree calculation fraction
                float frac_bvh = fraction_bvhgroups_estimate;
                // The value was copied once so that both tests agree even if a worker writes
                // meanwhile; 0 leaves the bar unchanged.
                if (frac_bvh > 0)
                {
                    foreach (var splash in splash_screens)
                        splash.scrollbar2.size = frac_bvh;
                }
                else if (show_level == ShowLevel.Step3 && frac_bvh == -1)
                {
                    // finished processing geometry, now waiting for textures
                    if (num_textures == -1)
                        AllComplete();
                    else
                    {
                        foreach (var splash in splash_screens)
                            splash.scrollbar2.size = 1;
                    }
                }
            }

            else if (show_level == ShowLevel.Ready)
                gameObject.SetActive(false);
        }

        void AllComplete()
        {
            // all loading complete now
            Show(ShowLevel.Ready);
            SceneLoader.Get<WaitAnimation>().HideWaitAnimation();
            if (collab_screen_note != null)
                collab_screen_note.GetComponentInChildren<CollabCode>().Collapse();
        }
    }
}
