/*
 * Runs a VR camera viewfinder. A hidden local camera renders into a render texture that is shown
 * on the frame's renderers, or, while a recording runs, the frame shows the shared recording
 * camera's texture instead. SetActiveText chooses the source through Setup, switches the label
 * objects, and updates the SelfViewer and the recording camera's follower. TakePhoto reads back
 * the render texture, saves a JPEG under a name from FileNameProducer, and flashes the border with
 * a coroutine. StartVideoRecording clones the local camera into the static video_recording camera,
 * and StopVideoRecording destroys it. Previews are rendered one per ToolSelectionUI update event
 * through a static queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using BaroqueUI;

namespace VRSketch4
{
    /// <summary>
    /// Inspector references come first and private per-frame state is declared at the end of the
    /// class; the static members are shared by every frame in the scene.
    /// </summary>
    public class PhotoImageFrame : MonoBehaviour
    {
        /// <summary>
        /// localCamera is disabled by Setup and only rendered by DoCapturePreview.
        /// StartVideoRecording clones it, so its pose and components are what the recording camera
        /// starts from.
        /// </summary>
        [Header("After modifying a prefab, make sure you apply it everywhere\n")]
        public Camera localCamera;
        public GameObject visualFrame;
        /// <summary>
        /// Each of these gets capture_mat as its shared material in Setup.
        /// </summary>
        public Renderer[] visualFrameRenderers;
        public Shader unlitTextureShader;

        /// <summary>
        /// SetActiveText turns these on and off from the mode bits and the text_override value.
        /// </summary>
        public GameObject textPhoto, textVideo, textRemote, textPhotoLocation,
            textVideoLocation, textRecording, textVideoError, textPhotoError, textHeadset;
        public Text textResolution;

        /// <summary>
        /// All border renderers end up sharing the single material returned by FlashingBorderMat,
        /// so one color change flashes the whole border.
        /// </summary>
        public Renderer[] borderRenderers;
        public Material blackBorderMaterial, redBorderMaterial;
        /// <summary>
        /// Instantiated by SelfViewer.Setup as the player figure that the frame's camera sees.
        /// </summary>
        public O_HeadSetAndController selfHeadsetPrefab;


        [NonSerialized]
        internal BaroqueUI.Controller controller;

        /// <summary>
        /// Non-null only between StartVideoRecording and StopVideoRecording; because it is static,
        /// every frame in video mode switches to it.
        /// </summary>
        internal static Camera video_recording { get; private set; }    // the one and only GameObject/Camera during recording

        /// <summary>
        /// Rebuilds the materials only when the source or the resolution changes. A resolution
        /// change resets texture_source to None so the early return below cannot hit. Example:
        /// going from a 1920x1080 photo setting to a 1280x720 video setting with Local both times
        /// forces a new 1280x720 render texture.
        /// </summary>
        void Setup(TextureSource requested_source, bool video)
        {
            T_Photo.ImageResolutionSettings qual = T_Photo.GetImageResolutionSettings(video);
            if (qual.width != resolution_settings.width || qual.height != resolution_settings.height)
                texture_source = TextureSource.None;
            resolution_settings = qual;

            if (texture_source == requested_source)
                return;

            // Destroys the old render texture, capture material and flashing border material;
            // FlashingBorderMat below creates a new border copy.
            Teardown();
            capture_mat = new Material(unlitTextureShader);
            capture_mat.renderQueue = 2996;     // on top of everything else in the frame, but below self_viewer overlays
            
            switch (requested_source)
            {
                case TextureSource.Local:
                    // The local camera now draws into the new texture, and the preview queue is
                    // asked to render it soon so the frame does not stay blank.
                    render_tex = MakeRenderTexture(localCamera, qual);
                    capture_mat.mainTexture = render_tex;
                    EnablePreviewCountdown();
                    break;
                case TextureSource.GlobalVideo:
                    // The recording camera's texture is only referenced and is never stored in
                    // render_tex, so Teardown does not destroy it.
                    capture_mat.mainTexture = video_recording.targetTexture;
                    break;
            }
            texture_source = requested_source;

            // In both cases the camera stays disabled and is drawn only through explicit Render
            // calls.
            localCamera.enabled = false;
            foreach (Renderer r in visualFrameRenderers)
                r.sharedMaterial = capture_mat;

            // Red border while showing the recording, black otherwise. The properties are copied
            // into the shared flashing material so the border renderers keep using it.
            Material border_mat = (texture_source == TextureSource.GlobalVideo) ? redBorderMaterial : blackBorderMaterial;
            FlashingBorderMat().CopyPropertiesFromMaterial(border_mat);

            // This checks the camera rather than self_viewer, so a SelfViewer is added at most
            // once per local camera.
            if (localCamera.GetComponent<SelfViewer>() == null)
            {
                self_viewer = localCamera.gameObject.AddComponent<SelfViewer>();
                self_viewer.Setup(selfHeadsetPrefab);
            }
            // Example labels: a 720-high video at 30 fps reads "720p 30fps", and a 1920x1080 photo
            // reads "1920x1080".
            textResolution.text = video
                ? $"{qual.height}p {qual.framerate}fps"
                : $"{qual.width}x{qual.height}";
        }

        /// <summary>
        /// Does nothing until Setup has attached a viewer. Disabling the component stops its
        /// pre-cull and post-render callbacks, so the player figure is never shown.
        /// </summary>
        void SetupSelfViewer(T_Photo.Mode mode, bool active)
        {
            if (self_viewer != null)
            {
                self_viewer.mode = mode;
                self_viewer.enabled = active;
            }
        }

        /// <summary>
        /// Creates an sRGB ARGB32 texture with a 24-bit depth buffer, assigns it as the camera's
        /// target and forces a 67 degree field of view. The caller becomes responsible for the
        /// returned texture.
        /// </summary>
        static RenderTexture MakeRenderTexture(Camera camera, T_Photo.ImageResolutionSettings qual)
        {
            var tex = new RenderTexture(new RenderTextureDescriptor(qual.width, qual.height,
                RenderTextureFormat.ARGB32, 24) { sRGB = true });
            camera.targetTexture = tex;
            camera.fieldOfView = 67;
            return tex;
        }

        /// <summary>
        /// Every reference is checked and then nulled, so repeated calls, or a call before any
        /// Setup, release nothing twice.
        /// </summary>
        void Teardown()
        {
            if (render_tex)
                render_tex.DestroyTexture();
            render_tex = null;

            if (capture_mat)
                capture_mat.DestroyMaterial();
            capture_mat = null;

            if (flashing_border_mat)
                flashing_border_mat.DestroyMaterial();
            flashing_border_mat = null;
        }

        /// <summary>
        /// Releases only what this frame owns; a running recording is not affected.
        /// </summary>
        void OnDestroy() { Teardown(); }

        
        /* ClearLocalPositionOfCamera: Resets the localCamera's local position and rotation.
         */
        public void ClearLocalPositionOfCamera()
        {
            var trans = localCamera.transform;
            trans.localPosition = Vector3.zero;
            trans.localRotation = Quaternion.identity;
        }


        /* SetGlobalPositionOfCamera: Changes the localCamera's position/rotation,
         * used after a path or a shot has been selected.
         */
        public void SetGlobalPositionOfCamera(Vector3 pos, Quaternion rot)
        {
            localCamera.transform.SetPositionAndRotation(pos, rot);
        }


        /* SetActiveText: Selects one of the texts to display, and picks the texture source for the frame.
         * 
         * Also updates the mode of the global video camera if it follows the given controller.
         */
        public void SetActiveText(BaroqueUI.Controller controller, T_Photo.Mode mode, T_Photo.TextOverride text_override) 
        {
            // Any set Video bit selects video resolution and, while a recording runs, the shared
            // recording source.
            bool video = (mode & T_Photo.Mode.Video) != 0;

            // The label is forced to Recording here unless an error message was requested.
            if (video && video_recording != null)
            {
                Setup(TextureSource.GlobalVideo, video);
                if (text_override != T_Photo.TextOverride.RecError)
                    text_override = T_Photo.TextOverride.Recording;
            }
            else
                Setup(TextureSource.Local, video);

            // Only the Fixed and WorldSpace bits are kept. The self viewer is enabled in every
            // case except WorldSpace without Fixed. Example: Fixed|WorldSpace leaves it enabled.
            T_Photo.Mode masked_mode = mode & (T_Photo.Mode.Fixed | T_Photo.Mode.WorldSpace);
            SetupSelfViewer(mode, masked_mode != T_Photo.Mode.WorldSpace);

            // The frame is reactivated here because HackHideFrame and HideImageFramesTemporarily
            // deactivate it.
            visualFrame.SetActive(true);

            // Mode labels appear only when text_override is zero. Each override value below turns
            // on exactly its own message object instead.
            textPhoto.SetActive(text_override == 0 && (mode & T_Photo.Mode.Video) == 0);
            textVideo.SetActive(text_override == 0 && (mode & T_Photo.Mode.Video) != 0);
            textRemote.SetActive(text_override == 0 && (mode & T_Photo.Mode.Fixed) != 0);
            textHeadset.SetActive(text_override == 0 && masked_mode == T_Photo.Mode.WorldSpace);
            textResolution.gameObject.SetActive(text_override == T_Photo.TextOverride.None);

            textPhotoLocation.SetActive(text_override == T_Photo.TextOverride.PictureFolder);
            textVideoLocation.SetActive(text_override == T_Photo.TextOverride.VideoFolder);
            textRecording.SetActive(text_override == T_Photo.TextOverride.Recording);
            textVideoError.SetActive(text_override == T_Photo.TextOverride.RecError);
            textPhotoError.SetActive(text_override == T_Photo.TextOverride.PhotoError);

            // Only the frame whose controller the recording camera follows passes its mode on to
            // it. When neither Fixed nor WorldSpace is set, this frame's visualFrame is hidden
            // during the recording camera's renders.
            if (video_recording != null)
            {
                var globalcam_follows = video_recording.GetComponent<GlobalCameraFollowsPosition>();
                if (globalcam_follows.follow_ctrl == controller)
                {
                    globalcam_follows.mode = mode;
                    if ((mode & (T_Photo.Mode.Fixed | T_Photo.Mode.WorldSpace)) == 0)
                    {
                        /* If capturing "live", hide this frame about to be rendered: it gives wrong images, plus it is ugly. */
                        globalcam_follows.hide_me = visualFrame;
                    }
                    else
                        globalcam_follows.hide_me = null;
                }
            }
        }

        /* HackHideFrame: hides the visual frame during the frame in which 'hack_dont_show_up_next_frame'
         * was first seen set.
         */
        [NonSerialized]     // set by other code, cleared by HackHideFrame()
        internal static bool hack_dont_show_up_next_frame;
        /// <summary>
        /// Static, so every frame compares against the same Unity frame number.
        /// </summary>
        static int hack_dont_show_up_framecount;          // in which frame we want to hide us

        /// <summary>
        /// The first call that sees the flag records the current Time.frameCount and clears the
        /// flag. Every frame calling during that same Unity frame then hides itself. Example: the
        /// flag is set and a call runs in frame 100, so all calls in frame 100 hide and calls in
        /// frame 101 do not.
        /// </summary>
        public void HackHideFrame()
        {
            if (hack_dont_show_up_next_frame)
            {
                hack_dont_show_up_framecount = Time.frameCount;
                hack_dont_show_up_next_frame = false;
            }
            if (hack_dont_show_up_framecount == Time.frameCount)
                visualFrame.SetActive(false);
        }

        /// <summary>
        /// Clones the first border renderer's current material once and assigns the copy to all
        /// border renderers. At least one border renderer must exist.
        /// </summary>
        Material FlashingBorderMat()
        {
            if (flashing_border_mat == null)
            {
                flashing_border_mat = new Material(borderRenderers[0].sharedMaterial);
                foreach (Renderer r in borderRenderers)
                    r.sharedMaterial = flashing_border_mat;
            }
            return flashing_border_mat;
        }

        /// <summary>
        /// The border and the image turn white at once, then the fade coroutine is restarted.
        /// border_coro is static, so a flash on any frame stops whatever fade was running.
        /// </summary>
        void FlashBorder(bool onheadset)
        {
            // first frame
            FlashingBorderMat().color = Color.white;
            capture_mat.color = Color.white;

            if (border_coro != null)
                SceneLoader.StopCustomCoroutine(border_coro);
            border_coro = SceneLoader.StartCustomCoroutine(_BecomeDarker(onheadset));
        }

        /// <summary>
        /// Fades over 0.4 s of Timed.time. The border lerps from white to black while the capture
        /// material's alpha falls as (1-t)^1.7; at 0.2 s, t is 0.5 and alpha is about 0.31. With
        /// onheadset, the player's view is tinted half-white and then faded back to clear once t
        /// reaches 0.1, which is 0.04 s.
        /// </summary>
        System.Collections.IEnumerator _BecomeDarker(bool onheadset)
        {
            if (onheadset)
                Baroque.FadeToColor(new Color(1, 1, 1, 0.5f), 0.02f);
            // One frame is shown fully white before timing starts.
            yield return null;
            Timed.Time start_time = Timed.time;
            bool restore_fadetocolor = true;
            const float FADE_DURATION = 0.4f;
            while (true)
            {
                float t = (Timed.time - start_time) / FADE_DURATION;
                if (restore_fadetocolor && t >= 0.1f)
                {
                    Baroque.FadeToColor(Color.clear, 0.2f);
                    restore_fadetocolor = false;
                }
                if (t > 1)
                    t = 1;
                // The materials are checked each step because Teardown can destroy them during the
                // fade.
                if (flashing_border_mat)
                    flashing_border_mat.color = Color.Lerp(Color.white, Color.black, t);
                if (capture_mat)
                    capture_mat.color = new Color(1, 1, 1, Mathf.Pow(1 - t, 1.7f));
                // t was clamped, so the last step sets exactly black and zero alpha before the
                // loop exits.
                if (t == 1)
                    break;
                yield return null;
            }
        }


        /* TakePhoto: Capture a photo from the local render texture, read back from the GPU as RGB24,
         * encode it as JPEG and save it into a new file.  Returns false on failure.
         */
        public bool TakePhoto(bool onheadset = false)
        {
            // Any exception during readback, encoding, naming or writing is logged as a warning
            // and returns false, which skips the flash and the stat ping.
            try
            {
                // Reads this frame's own render_tex, which holds what localCamera last rendered,
                // at JPEG quality 95.
                Texture2D copy = CopyTextureFromGPU.CopyTexture(render_tex, TextureFormat.RGB24);
                byte[] bytes = copy.EncodeToJPG(95);
                copy.DestroyTexture(); copy = null;
                string filename = photoFileNamer.GetNewFileName();
                File.WriteAllBytes(filename, bytes);
            } catch (Exception e) {
                Debug.LogWarning(e);
                return false;
            }

            FlashBorder(onheadset);
            StatEvent.Ping("T_PhotoPicture");
            return true;
        }

        /// <summary>
        /// Static, so numbering persists across all frames; photos and videos keep separate
        /// counters.
        /// </summary>
        static FileNameProducer photoFileNamer = new FileNameProducer(false);
        static FileNameProducer videoFileNamer = new FileNameProducer(true);


        /* FileNameProducer. A small helper class to produce (never used before) filenames in the "Pictures/VR Sketch"
         * or "Videos/VR Sketch" folder.  The filename follows the pattern "Photo 2020-01-31 (450).jpg" where 450 is the
         * next available number.
         */
        class FileNameProducer
        {
            bool video;
            int lastUsedNumber = 0;

            internal FileNameProducer(bool video) { this.video = video; }

            /// <summary>
            /// Looks up the user's Videos or Pictures folder through MessageBox.GetKnownFolderPath
            /// and creates it and its "VR Sketch" subfolder if missing. It runs on every new name.
            /// </summary>
            string GetPath_VRSketch()
            {
                string folder = MessageBox.GetKnownFolderPath(video ? MessageBox.FOLDERID_Videos : MessageBox.FOLDERID_Pictures);
                string vrsketch_path = Path.Combine(folder, "VR Sketch");
                if (!Directory.Exists(vrsketch_path))
                {
                    if (!Directory.Exists(folder))                     // Pictures/ or Videos/ dir doesn't exists
                        Directory.CreateDirectory(folder);
                    Directory.CreateDirectory(vrsketch_path);
                }
                return vrsketch_path;
            }

            /// <summary>
            /// After the first scan, the next number is tried directly. A folder scan happens only
            /// when lastUsedNumber is 0 or that candidate already exists. D3 pads to at least three
            /// digits, so 7 becomes "007" and 1000 stays "1000".
            /// </summary>
            internal string GetNewFileName()
            {
                string vrsketch_path = GetPath_VRSketch();
                string head = $"{(video ? "Video" : "Photo")} {DateTime.Now:yyyy'-'MM'-'dd} (";
                string type = video ? "mp4" : "jpg";
                string tail = ")." + type;

                Func<int, string> filename = (number) => Path.Combine(vrsketch_path, $"{head}{number:D3}{tail}");

                string fname;
                // The counter is incremented even when the candidate exists. The scan below can
                // only raise it, and the final loop continues from there.
                if (lastUsedNumber > 0 && !File.Exists(fname = filename(++lastUsedNumber)))
                    return fname;

                Regex detect_number = new Regex("[(](\\d+)[)]." + type + "$", RegexOptions.IgnoreCase);
                
                // Only names with today's date prefix and the matching extension are scanned.
                // Example: if "(007)" and "(012)" exist, lastUsedNumber becomes 12 and "(013)" is
                // returned when free. lastUsedNumber is not reset when the date changes.
                foreach (string fn in Directory.EnumerateFiles(vrsketch_path, head + "*" + tail))
                {
                    Match mo = detect_number.Match(fn);
                    if (mo.Success)
                    {
                        int n = int.Parse(mo.Groups[1].Value);
                        if (n > lastUsedNumber)
                            lastUsedNumber = n;
                    }
                }

                while (File.Exists(fname = filename(++lastUsedNumber))) ;
                return fname;
            }
        }

        // Message format for sending a photo to a remote view
        [System.Serializable]
        public class KSavePhoto
        {
            /// <summary>
            /// Every instance carries the fixed command string "save_photo".
            /// </summary>
            public string cmd = "save_photo";
            public int rawlength;
        }


        /* SelfViewer: A component placed on the local camera (not on the global one).
         * Makes the camera see you from the back, with a "you" in your hand
         */
        class SelfViewer : MonoBehaviour
        {
            O_HeadSetAndController selfHeadset;
            internal T_Photo.Mode mode;

            /// <summary>
            /// The figure is instantiated as a child of this camera and kept inactive except while
            /// this camera renders.
            /// </summary>
            internal void Setup(O_HeadSetAndController selfHeadsetPrefab)
            {
                selfHeadset = Instantiate(selfHeadsetPrefab, transform);
                selfHeadset.gameObject.SetActive(false);
                selfHeadset.hide_vline = true;
            }

            /// <summary>
            /// The figure is active only between this camera's pre-cull and post-render, so other
            /// cameras never draw it. Its pose follows the player's head, and its color and user
            /// name are refreshed on every render.
            /// </summary>
            void OnPreCull()
            {
                selfHeadset.gameObject.SetActive(true);

                var head = Baroque.GetHeadTransform();
                var pos = head.position;

                // In the case of global video recording, correct for the delay.  (In the future we should
                // probably not show the headset at all, it is a bit weird).
                T_Photo.Mode masked_mode = mode & (T_Photo.Mode.Fixed | T_Photo.Mode.WorldSpace);
                // In video mode the figure is shifted by the teleport position delay, unless both
                // Fixed and WorldSpace are set.
                if ((mode & T_Photo.Mode.Video) != 0
                    && (masked_mode != (T_Photo.Mode.Fixed | T_Photo.Mode.WorldSpace)))
                    pos += T_Teleport.GetPositionDelay();

                selfHeadset.transform.SetPositionAndRotation(pos, head.rotation);
                selfHeadset.UpdateBodyPosition(head.rotation, 1, 0f);
                CustomizeController customize_controller = SceneLoader.Get<CustomizeController>();
                var color = customize_controller.GetControllersColor();
                selfHeadset.SetPlayerColor(color);
                selfHeadset.SetUserName(customize_controller.MyUserName ?? "", flags: 0);
            }

            void OnPostRender()
            {
                selfHeadset.gameObject.SetActive(false);
            }
        }


        /* GlobalCameraFollowsPosition: A component placed on the (global) video camera per-recording.
         * 
         * Positions the global camera at the last recorded place of the headset (via a few method calls).
         */
        internal class GlobalCameraFollowsPosition : MonoBehaviour
        {
            /// <summary>
            /// SetActiveText compares this with its controller to decide which frame may update
            /// mode and hide_me.
            /// </summary>
            [NonSerialized]
            internal BaroqueUI.Controller follow_ctrl;

            internal T_Photo.Mode mode;
            /// <summary>
            /// Rendering of this object is switched off only during this camera's render.
            /// </summary>
            internal GameObject hide_me;
            /// <summary>
            /// The camera icon, shown only while the Fixed bit is set.
            /// </summary>
            internal O_Pointer overlay;

            const float DAMP_TIME_ATTENUATION = 0.1f;   // smaller = less apparent delay, but not null else it stutters
            /// <summary>
            /// Starting at negative infinity makes the first smoothing weight exp(-inf) = 0, so the
            /// first render jumps straight to the target rotation.
            /// </summary>
            Timed.Time cam_prev_time = Timed.Time.NegativeInfinity;

            /// <summary>
            /// Places the T_Photo camera icon at the camera's origin, marks it as dragged by
            /// follow_ctrl and keeps it hidden until OnPreCull decides.
            /// </summary>
            internal void Setup(BaroqueUI.Controller follow_ctrl, T_Photo.Mode mode)
            {
                this.follow_ctrl = follow_ctrl;
                this.mode = mode;
                overlay = Instantiate(ToolBase.FindTool<T_Photo>().cameraIconPrefab, transform);
                overlay.transform.localPosition = Vector3.zero;
                overlay.transform.localRotation = Quaternion.identity;
                var dc = overlay.GetComponent<PhotoDragCamera>();
                dc.SetInitialControllerAndHighlight(follow_ctrl, dc.dragHighlightMaterial);
                overlay.gameObject.SetActive(false);
            }

            /// <summary>
            /// Before each render, the saved pose of follow_ctrl is fetched in model space and
            /// converted to world space through the Model transform.
            /// </summary>
            void OnPreCull()
            {
                var follow_ctrl = this.follow_ctrl;
                Vector3d pos; Quaternion rot;
                T_Photo.FetchSavedPosition(follow_ctrl, out pos, out rot, active_camera: mode);

                var m = SceneLoader.Get<Model>();
                Vector3 pos0 = m.transform.TransformPoint((Vector3)pos);
                Quaternion rot0 = m.transform.rotation * rot;

                // In video mode the delay correction applies unless the masked mode is exactly
                // Fixed.
                if ((mode & T_Photo.Mode.Video) != 0
                    && (mode & (T_Photo.Mode.Fixed | T_Photo.Mode.WorldSpace)) != T_Photo.Mode.Fixed)
                    pos0 += T_Teleport.GetPositionDelay();

                // smooth camera
                float damp_attenuation = Mathf.Exp((cam_prev_time - Timed.time) / DAMP_TIME_ATTENUATION);
                Quaternion rot_before_effect = transform.rotation;
                rot0 = Quaternion.SlerpUnclamped(rot0, rot_before_effect, damp_attenuation);
                cam_prev_time = Timed.time;

                transform.SetPositionAndRotation(pos0, rot0);

                if (GetComponent<FastVideoCapture>().GotError)
                    T_Photo.VideoRecordingDone(true);   // failure, will automatically stop the camera

                // The frame is hidden just for this render and restored in OnPostRender.
                EnableHideMe(false);
                overlay.gameObject.SetActive((mode & T_Photo.Mode.Fixed) != 0);
            }

            void OnPostRender()
            {
                EnableHideMe(true);
            }

            /// <summary>
            /// Toggles every mesh renderer and canvas found under hide_me; nothing happens when
            /// hide_me is null.
            /// </summary>
            void EnableHideMe(bool enable)
            {
                if (hide_me != null)
                {
                    foreach (var mr in hide_me.GetComponentsInChildren<MeshRenderer>())
                        mr.enabled = enable;
                    foreach (var canvas in hide_me.GetComponentsInChildren<Canvas>())
                        canvas.enabled = enable;
                }
            }
        }

        /// <summary>
        /// Takes one queue entry per update event. Null entries are skipped without rendering and
        /// act as delay slots. When the queue is empty, the event unregisters itself.
        /// </summary>
        static void GlobalPhotoPreviewEvent(BaroqueUI.Controller[] controllers)
        {
            if (capture_previews.Count == 0)
                SceneLoader.Get<ToolSelectionUI>().SetUpdateEvent(
                    ToolSelectionUI.UpdateEventNum.PHOTOPREVIEW, null);
            else
            {
                var cam = capture_previews[0];
                capture_previews.RemoveAt(0);
                if (cam != null && cam.gameObject)      // "cam != null" must be checked also for deleted objects
                    cam.DoCapturePreview();
            }
        }
        /// <summary>
        /// Shared by all frames. An entry is either a frame waiting to render or a null used as a
        /// delay slot.
        /// </summary>
        static List<PhotoImageFrame> capture_previews = new List<PhotoImageFrame>();
        /// <summary>
        /// Registers the update event and removes this frame first, so it is queued at most once.
        /// Delay 0 puts it at the front. Otherwise nulls pad the queue to delay entries before it
        /// is appended. Example: an empty queue with delay 2 becomes [null, null, this], rendered
        /// on the third event.
        /// </summary>
        void EnablePreviewCountdown(int delay=0)
        {
            SceneLoader.Get<ToolSelectionUI>().SetUpdateEvent(
                ToolSelectionUI.UpdateEventNum.PHOTOPREVIEW, GlobalPhotoPreviewEvent);

            capture_previews.Remove(this);
            if (delay == 0)
                capture_previews.Insert(0, this);
            else
            {
                while (capture_previews.Count < delay)
                    capture_previews.Add(null);           // special value - just ignored
                capture_previews.Add(this);
            }
        }

        /// <summary>
        /// Requeues itself before rendering, so previews keep refreshing. When other frames already
        /// fill the queue, no padding nulls are added and frames take turns.
        /// </summary>
        void DoCapturePreview()
        {
            // one delay to let the camera move to its correct position, and 
            // one because many cameras use the next frame after an update
            EnablePreviewCountdown(delay: 2);

            localCamera.Render();
        }


        /// <summary>
        /// Yields a single popup entry that calls StopVideoRecording.
        /// </summary>
        public static IEnumerable<PopupMenuItem> StopVideoMenuCommands()
        {
            yield return new PopupMenuItem("stop video recording", "■", () => StopVideoRecording(), null);
        }

        /* StartVideoRecording: Clones the local camera into the global video camera, which records
         * into a new file and follows the saved position of the given controller.
         */
        public void StartVideoRecording(BaroqueUI.Controller controller, T_Photo.Mode mode)
        {
            // Precondition: no recording is running.
            Debug.Assert(video_recording == null);
            string filename = videoFileNamer.GetNewFileName();
            Camera cam = Instantiate(localCamera);
            // The clone's SelfViewer is removed; a new one configured with this recording's mode
            // is added below.
            var viewer = cam.GetComponent<SelfViewer>();
            if (viewer != null)
                viewer.DestroyComponent();
            // The clone gets its own render texture, so the frame's texture is not shared with the
            // recording.
            MakeRenderTexture(cam, resolution_settings);

            Debug.Assert(cam.GetComponent<FastVideoCapture>() == null);
            var video_capture = cam.gameObject.AddComponent<FastVideoCapture>();
            video_capture.outputPath = filename;
            video_capture.frameRate = resolution_settings.framerate;
            video_capture.compressionLevel = resolution_settings.compression_level;
            // no_audio 0 records audio and mixes it into the video, 1 records audio without
            // mixing, and 2 or more records no audio.
            video_capture.recordAudio = resolution_settings.no_audio < 2;
            video_capture.mixAudioInVideo = resolution_settings.no_audio == 0;

            cam.gameObject.AddComponent<GlobalCameraFollowsPosition>().Setup(controller, mode);

            viewer = cam.gameObject.AddComponent<SelfViewer>();
            viewer.mode = mode;
            viewer.Setup(selfHeadsetPrefab);
            T_Photo.Mode masked_mode = mode & (T_Photo.Mode.Fixed | T_Photo.Mode.WorldSpace);
            viewer.enabled = masked_mode != T_Photo.Mode.WorldSpace;

            // Assigned last; SetActiveText then switches video frames to this camera's texture.
            video_recording = cam;
            video_stat_event.Rearm();
        }

        /// <summary>
        /// Does nothing when no recording runs. Capture is disabled before the result is reported,
        /// then the whole camera object is destroyed and the stat event fires.
        /// </summary>
        public static void StopVideoRecording()
        {
            if (video_recording != null)
            {
                var video_capture = video_recording.GetComponent<FastVideoCapture>();
                video_capture.enabled = false;
                T_Photo.VideoRecordingDone(video_capture.GotError);
                video_recording.gameObject.DestroyGameObject();
                video_recording = null;
                video_stat_event.Fire("T_PhotoVideo");
            }
        }

        /// <summary>
        /// Deactivates each visible frame's visualFrame; SetActiveText activates it again.
        /// </summary>
        public static void HideImageFramesTemporarily()
        {
            foreach (var frame in FindObjectsOfType<PhotoImageFrame>())
                if (frame.visualFrame.activeInHierarchy)
                    frame.visualFrame.SetActive(false);
        }

        /// <summary>
        /// Rearmed when a recording starts and fired when it stops.
        /// </summary>
        static StatEvent video_stat_event;
        Material capture_mat, flashing_border_mat;
        RenderTexture render_tex;
        /// <summary>
        /// Static, so only one border fade runs at a time across all frames.
        /// </summary>
        static Coroutine border_coro;
        enum TextureSource { None, Local, GlobalVideo }        // not set up yet, the local camera, the global video camera
        SelfViewer self_viewer;
        /// <summary>
        /// Starts at None, so the first Setup always builds the materials.
        /// </summary>
        TextureSource texture_source;
        T_Photo.ImageResolutionSettings resolution_settings;

        public static void SkipNextFrame() { }
    }
}
