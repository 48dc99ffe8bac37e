/*
 * Implements a camera tool that takes photos or records videos from a preview frame held in the
 * hand, fixed on the headset, or shown by a camera icon fixed in the model or in real-world space.
 * Static mode flags, chosen from the popup menu, drive each hover. The hover builds the frame
 * overlay, places it from the live controller or from a per-controller saved position, and on a
 * trigger press starts or stops a recording or takes a picture. Saved positions hold both model
 * and world coordinates, and each fetch recomputes one from the other so that a fixed camera holds
 * its place when the model moves. Photo and video resolution settings are cached statically and
 * persisted as space-separated strings through the MessageBox registry helpers.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;
using System.Collections.Generic;
using System.Linq;
using BaroqueUI;
using VRSketch4.AffineSpace;
using VRSketch4.Dialog;

namespace VRSketch4
{
    public class T_Photo : ToolBase
    {
        /// <summary>
        /// Per-controller camera placement. Model and world coordinates are kept together, and
        /// last_from_world picks which of them is authoritative when FetchSavedPosition refreshes
        /// the other after the model transform has changed.
        /// </summary>
        private class SavedPos
        {
            /// <summary>
            /// False until a position is stored. FetchSavedPosition then seeds it from the current
            /// controller pose, and clearing it makes a hand-following camera drop any old
            /// placement.
            /// </summary>
            internal bool saved;
            internal bool last_from_world;    // which value was set last
            internal Vector3 model_position;
            internal Quaternion model_rotation;
            internal Vector3 world_position;
            internal Quaternion world_rotation;
        }

        public O_Pointer cameraIconPrefab;
        public O_Pointer imageFramePrefab;

        /// <summary>
        /// The bits combine. Fixed and WorldSpace give the four placements listed in
        /// CommonMenuCommands: neither is handheld, WorldSpace alone is on headset, Fixed alone is
        /// fixed in model, and both is fixed in player space. Video chooses video over photo.
        /// </summary>
        [Flags]
        public enum Mode { Video=0x1, Fixed=0x2, WorldSpace=0x4 }
        /// <summary>
        /// Static, so the chosen mode is shared by every instance and kept between uses of the
        /// tool.
        /// </summary>
        private static Mode mode;

        public enum TextOverride { None, PictureFolder, VideoFolder, Recording, RecError, PhotoError }
        /// <summary>
        /// Selects a status text for the frame overlay. It is reset to None on a new press, a mode
        /// change or a toolbox click, and it is set after a photo or when a recording ends.
        /// </summary>
        private static TextOverride text_override;

        /// <summary>
        /// Storage passed to controller.GetAdditionalData to get the SavedPos record for a given
        /// controller.
        /// </summary>
        private static SavedPos[] saved_positions;

        public struct ImageResolutionSettings
        {
            public int width;
            public int height;
            public int framerate;
            public int compression_level;
            public int no_audio;
            /// <summary>
            /// Returns a copy with the given height and a 16:9 width truncated to an even number.
            /// Other fields are replaced only when their argument is set: fps or compr above 0,
            /// noaudio at 0 or above. Example: height 480 gives 480*16/9/2 = 426.67, truncated to
            /// 426 and times 2 is 852; height 1080 gives 1920.
            /// </summary>
            public ImageResolutionSettings WithHeight(int height, int fps=0, int compr=0, int noaudio=-1)
            {
                return new ImageResolutionSettings {
                    width = (int)(height * 16 / 9f / 2f) * 2,
                    height = height,
                    framerate = fps > 0 ? fps : framerate,
                    compression_level = compr > 0 ? compr : compression_level,
                    no_audio = noaudio >= 0 ? noaudio : no_audio,
                };
            }
        }
        /// <summary>
        /// Both caches keep width 0 until GetImageResolutionSettings first loads them from the
        /// registry.
        /// </summary>
        private static ImageResolutionSettings _photo_resolution;
        private static ImageResolutionSettings _video_resolution;

        public override bool IsEditTool()
        {
            return false;
        }

        public override void HandleClickToolBoxButton()
        {
            text_override = TextOverride.None;
        }

        /// <summary>
        /// Saves the headset pose expressed in model coordinates, then returns the headset
        /// transform so callers can also use its world pose.
        /// </summary>
        static Transform SavePositionOnHeadset(Controller controller)
        {
            var headset = Baroque.GetHeadTransform();
            var model_tr = model.transform;
            SavePosition(controller,
                         model_tr.InverseTransformPoint(headset.position),
                         Quaternion.Inverse(model_tr.rotation) * headset.rotation);
            return headset;
        }

        /// <summary>
        /// Builds the preview frame overlay for one hover. Without Fixed, the frame follows the
        /// hand, with its position saved in model space, or the headset, whose world pose is given
        /// to the frame. With Fixed, a draggable camera icon is placed at the saved position, and
        /// that position is converted to world space for the frame.
        /// </summary>
        internal PhotoImageFrame AddImageFrameOverlay(Controller controller,
            Vector3d position, Quaternion rotation,
            Material highlight_material = null)
        {
            var obj = OverlayPointer(position, rotation, imageFramePrefab);
            var it = obj.GetComponent<PhotoImageFrame>();

            it.SetActiveText(controller, mode, text_override);

            if ((mode & Mode.Fixed) == 0)
            {
                /* If the camera follows you around, then always remember which model
                 * position it is at.  Note that in other cases we also save the value
                 * when starting a second camera in which we drag its position around.
                 */
                if ((mode & Mode.WorldSpace) == 0)
                {
                    SavePosition(controller, position, rotation);
                    it.ClearLocalPositionOfCamera();
                }
                else
                {
                    var headset = SavePositionOnHeadset(controller);
                    it.SetGlobalPositionOfCamera(headset.position, headset.rotation);
                }
            }
            else
            {
                // When a recording already follows this same controller, the camera icon is still
                // drawn but its first child is hidden. When another controller is recording in
                // video mode, the method returns before any camera icon is created.
                bool ignore_second_camera = false;
                if (PhotoImageFrame.video_recording != null)
                {
                    var gcfp = PhotoImageFrame.video_recording.GetComponent<PhotoImageFrame.GlobalCameraFollowsPosition>();
                    if (gcfp.follow_ctrl == controller)
                        ignore_second_camera = true;
                    else if ((mode & Mode.Video) != 0)
                        return it;
                }


                // if this is already true, FetchSavedPosition may give us a new value
                bool from_world = (mode & Mode.WorldSpace) != 0;
                // Passing from_world sets whether the saved record treats world or model
                // coordinates as authoritative. position and rotation are then replaced by the
                // stored model-space pose.
                FetchSavedPosition(controller, out position, out rotation,
                                    from_world);

                var camera = OverlayPointer(position, rotation, cameraIconPrefab);
                {
                    var camscr = camera.GetComponent<PhotoDragCamera>();
                    camscr.SetInitialControllerAndHighlight(controller, highlight_material);
                    camera.transform.GetChild(0).gameObject.SetActive(!ignore_second_camera);
                }

                // The icon pose is in model space, so it goes through the model transform to give
                // the frame its world pose.
                it.SetGlobalPositionOfCamera(model.transform.TransformPoint((Vector3)position),
                                             model.transform.rotation * rotation);
            }
            return it;
        }

        protected override bool HandleHover(Controller controller)
        {
            Vector3d position;
            Quaternion rotation;
            FetchCurrentImageFrameLocation(controller,
                out position, out rotation);

            var it = AddImageFrameOverlay(controller, position, rotation);

            it.HackHideFrame();

            CustomHint(controller, (mode & Mode.Video) == 0
                                 ? "take picture"
                                 : (PhotoImageFrame.video_recording == null
                                     ? "start video recording"
                                     : "stop video recording"));

            // The status text is reset first, so an earlier message does not linger once a new
            // photo or recording starts.
            if (PressDown(controller))
            {
                text_override = TextOverride.None;

                if ((mode & Mode.Video) != 0)
                {
                    if (PhotoImageFrame.video_recording == null)
                        it.StartVideoRecording(controller, mode);
                    else
                        PhotoImageFrame.StopVideoRecording();
                }
                else
                {
                    // True only in the on-headset placement, where WorldSpace is set and Fixed is
                    // clear. Example: Fixed|WorldSpace keeps both bits after masking, so it gives
                    // false.
                    bool fixed_pos = (mode & (Mode.Fixed | Mode.WorldSpace)) == Mode.WorldSpace;
                    bool worked = it.TakePhoto(fixed_pos);
                    // The result decides which status text the frame shows next.
                    text_override = worked ? TextOverride.PictureFolder : TextOverride.PhotoError;
                }
            }
            // Returns false on every path, including after a press.
            return false;
        }

        private static void FetchCurrentImageFrameLocation(Controller controller, out Vector3d position, out Quaternion rotation)
        {
            rotation = GetRot(controller);
            // The frame is offset from the controller by 0.09 through ShiftUpwards, using the
            // controller rotation.
            position = ShiftUpwards(GetPos(controller), rotation, 0.09f);
        }

        /// <summary>
        /// Records a pose given in model coordinates and derives its world pose from the current
        /// model transform, so both agree at the moment of saving. last_from_world is left
        /// unchanged.
        /// </summary>
        static internal void SavePosition(Controller controller, Vector3d position, Quaternion rotation)
        {
            SavedPos saved = controller.GetAdditionalData(ref saved_positions);

            var model_position = (Vector3)position;
            saved.model_position = model_position;
            saved.model_rotation = rotation;

            var model_tr = SceneLoader.Get<Model>().transform;
            saved.world_position = model_tr.TransformPoint(model_position);
            saved.world_rotation = model_tr.rotation * rotation;

            saved.saved = true;
        }

        /// <summary>
        /// Returns this controller's saved pose in model coordinates. When active_camera is given
        /// for a non-Fixed mode, the record is refreshed first: headset mode re-saves the headset
        /// pose, and hand mode marks the record unsaved. An unsaved record is seeded from the
        /// current controller frame location. When from_world is given, it updates which frame is
        /// authoritative.
        /// </summary>
        static internal void FetchSavedPosition(Controller controller, out Vector3d position, out Quaternion rotation,
                                                bool? from_world=null, Mode? active_camera=null)
        {
            SavedPos saved = controller.GetAdditionalData(ref saved_positions);

            if (active_camera != null && (active_camera.Value & Mode.Fixed) == 0)
            {
                if ((active_camera.Value & Mode.WorldSpace) == Mode.WorldSpace)
                    SavePositionOnHeadset(controller);
                else
                    saved.saved = false;   // when following your hand, forget any saved position
            }

            if (!saved.saved)
            {
                Vector3d curpos;
                Quaternion currot;
                FetchCurrentImageFrameLocation(controller, out curpos, out currot);
                SavePosition(controller, curpos, currot);
            }

            if (from_world != null)
                saved.last_from_world = from_world.Value;

            var model_tr = SceneLoader.Get<Model>().transform;
            // World coordinates win. The model-space pose is recomputed, so a camera fixed in
            // player space stays in place when the model transform moves, for example after
            // teleporting.
            if (saved.last_from_world)
            {
                Vector3 model_position = model_tr.InverseTransformPoint(saved.world_position);
                position = model_position;
                rotation = Quaternion.Inverse(model_tr.rotation) * saved.world_rotation;

                saved.model_position = model_position;
                saved.model_rotation = rotation;
            }
            else
            {
                // Model coordinates win. The world pose is refreshed, so the camera travels with
                // the model.
                Vector3 model_position = saved.model_position;
                position = model_position;
                rotation = saved.model_rotation;

                saved.world_position = model_tr.TransformPoint(model_position);
                saved.world_rotation = model_tr.rotation * rotation;
            }
        }


        /// <summary>
        /// Sets the status text once a recording finishes, showing either an error or the video
        /// folder.
        /// </summary>
        internal static void VideoRecordingDone(bool got_error)
        {
            text_override = got_error ? TextOverride.RecError : TextOverride.VideoFolder;
        }

        /// <summary>
        /// Lazily loads and caches the settings. The stored string is split on whitespace into up
        /// to five integers: width, height, framerate, compression and audio. Missing or unparsable
        /// fields become 0 and fall back to defaults. Example: with no stored setting, photos get
        /// 1920x1080 and videos get 1280x720, both at 24 FPS and compression 1.
        /// </summary>
        public static ImageResolutionSettings GetImageResolutionSettings(bool video)
        {
            var qual = video ? _video_resolution : _photo_resolution;
            if (qual.width == 0)
            {
                string str = MessageBox.ReadRegistry(video ? "unity_quality_video" : "unity_quality_photo", "");
                string[] fields = str.Split((char[])null);
                if (fields.Length > 0) int.TryParse(fields[0], out qual.width);
                if (fields.Length > 1) int.TryParse(fields[1], out qual.height);
                if (fields.Length > 2) int.TryParse(fields[2], out qual.framerate);
                if (fields.Length > 3) int.TryParse(fields[3], out qual.compression_level);
                if (fields.Length > 4) int.TryParse(fields[4], out qual.no_audio);

                // Width and height fall back together, so a partial pair is never used.
                if (qual.width <= 0 || qual.height <= 0)
                {
                    qual.width = video ? 1280 : 1920;
                    qual.height = video ? 720 : 1080;
                }
                if (qual.framerate <= 0)
                    qual.framerate = 24;
                if (qual.compression_level <= 0)
                    qual.compression_level = 1;  // a setting that supposedly gives the best speed

                if (video)
                    _video_resolution = qual;
                else
                    _photo_resolution = qual;
            }
            return qual;
        }

        /// <summary>
        /// Updates the cache and persists it. Video stores all five fields. Photo stores only width
        /// and height, so its framerate and compression are re-defaulted whenever the setting is
        /// next read from the registry.
        /// </summary>
        public static void StoreImageResolutionSettings(bool video, ImageResolutionSettings qual)
        {
            if (video)
            {
                _video_resolution = qual;
                string str = string.Format("{0} {1} {2} {3} {4}", qual.width, qual.height,
                                           qual.framerate, qual.compression_level, qual.no_audio);
                MessageBox.WriteRegistry("unity_quality_video", str);
            }
            else
            {
                _photo_resolution = qual;
                string str = string.Format("{0} {1}", qual.width, qual.height);
                MessageBox.WriteRegistry("unity_quality_photo", str);
            }
        }

        /// <summary>
        /// Builds the quality popup. A loop over photo and then video adds a header and height
        /// choices for each, and framerate, compression and audio choices for video only. Each
        /// callback applies WithHeight to the qual snapshot taken when the menu was built and
        /// stores the result, so picking one item keeps the other fields as they were at that
        /// moment.
        /// </summary>
        static void ConfigureResolutionSettings(Controller controller)
        {
            var menu = new List<PopupMenuItem>();

            for (int k = 0; k < 2; k++)
            {
                bool video = (k == 1);
                var qual = GetImageResolutionSettings(video);
                string level = video ? "videos: " : "photos: ";
                int[] nlines = video
                    ? new int[] { 2160, 1440, 1080, 720, 480, 360, 240 }
                    : new int[] { 2880, 2160, 1440, 1080, 720, 480, 360 };

                menu.Add(new PopupMenuItem(video ? "video" : "photo", PopupMenuItem.ECheckbox.Centered, null));
                // idx maps back into nlines, and the width is recomputed from the chosen height.
                menu.Add(new PopupMenuItem(nlines.Select(nline => zw(nline == qual.height, nline + "p")).ToArray(),
                                           idx => StoreImageResolutionSettings(video,
                                                     qual.WithHeight(nlines[idx])),
                                           level + "height (line count)"));

                // Photos get only the height choice, followed by a separator.
                if (!video)
                {
                    menu.Add(PopupMenuItem.separator);
                    continue;
                }

                int[] framerates = new int[] { 1, 4, 10, 24, 30, 40 };
                menu.Add(new PopupMenuItem(framerates.Select(nrate => zw(qual.framerate == nrate, nrate + " FPS")).ToArray(),
                                           idx => {
                                               int nrate = framerates[idx];
                                               StoreImageResolutionSettings(video,
                                                    qual.WithHeight(qual.height, fps: nrate));
                                           },
                                           level + "frames per second"));
                menu.Add(new PopupMenuItem(new string[] { zw(qual.compression_level == 1, "best speed"), zw(qual.compression_level == 2, "best compression") },
                                           idx => {
                                               // Choice 0 maps to compression level 1 and choice 1
                                               // to level 2, matching the checkmarks above.
                                               int compr = idx + 1;
                                               StoreImageResolutionSettings(video,
                                                    qual.WithHeight(qual.height, compr: compr));
                                           },
                                           level + "size of the created file.\n" +
                                                  "Should not affect quality; 'best speed' makes\n" +
                                                  "larger files but is needed if you pick a\n" +
                                                  "high resolution and/or high FPS."));
                menu.Add(new PopupMenuItem(new string[] { zw(qual.no_audio == 0, "record audio"), zw(qual.no_audio == 1, "separate .wav files"), zw(qual.no_audio == 2, "no audio") },
                                           idx => {
                                               // The choice index is stored directly as no_audio: 0
                                               // records audio, 1 gives separate files, and 2 gives
                                               // no audio.
                                               StoreImageResolutionSettings(video,
                                                    qual.WithHeight(qual.height, noaudio: idx));
                                           },
                                           level + "whether to record audio or not.\n" +
                                                  "The 'separate .wav files' option\n" +
                                                  "makes an audio-less video file\n" +
                                                  "plus two extra files: one from\n" +
                                                  "your microphone and one from\n" +
                                                  "what was played to you (e.g.\n" +
                                                  "collaborator voices).")); 
            }

            PopupMenu.ShowPopup(controller, menu);
        }

        /// <summary>
        /// Prefixes a checkmark when sel is true, to mark the current choice in a list.
        /// </summary>
        internal static string zw(bool sel, string text)
        {
            if (sel)
                text = "✓" + text;
            return text;
        }

        /// <summary>
        /// Builds the placement and photo/video items shared with other menus, after hiding the
        /// image frames temporarily. While a recording runs, the photo, video and quality items get
        /// no action, but the placement items stay enabled.
        /// </summary>
        public static List<PopupMenuItem> CommonMenuCommands(Controller ctrl)
        {
            PhotoImageFrame.HideImageFramesTemporarily();

            bool trigger_enabled = PhotoImageFrame.video_recording == null;

            var menu = new List<PopupMenuItem>();
            menu.Add(zx("handheld", Mode.Fixed | Mode.WorldSpace, 0,
                        "Camera is held in your hand", true));
            menu.Add(zx("on headset", Mode.Fixed | Mode.WorldSpace, Mode.WorldSpace,
                        "Camera is fixed on your headset", true));
            menu.Add(zx("fixed in model", Mode.Fixed | Mode.WorldSpace, Mode.Fixed,
                        "Camera is fixed in the model\n(if you teleport away, it will remain behind)", true));
            menu.Add(zx("fixed in player space", Mode.Fixed | Mode.WorldSpace, Mode.Fixed | Mode.WorldSpace,
                        "Camera is at a fixed real world position", true));
            menu.Add(PopupMenuItem.separator);
            menu.Add(zx("photo", Mode.Video, 0, null, trigger_enabled));
            menu.Add(zx("video", Mode.Video, Mode.Video, null, trigger_enabled));
            menu.Add(new PopupMenuItem("quality settings    ▶",
                    trigger_enabled ? new UnityEngine.Events.UnityAction(() => ConfigureResolutionSettings(ctrl)) : null));

            return menu;
        }

        /// <summary>
        /// Makes a bulleted item for one value of the bits under mask. Its action clears those
        /// bits, sets expected_mode and keeps the other bits. For example, choosing "on headset"
        /// when mode is Video|Fixed yields Video|WorldSpace. The bullet shows when the current bits
        /// already match.
        /// </summary>
        internal static PopupMenuItem zx(string description, Mode mask, Mode expected_mode,
                                         string hint, bool enabled)
        {
            UnityEngine.Events.UnityAction cb = null;
            if (enabled)
                cb = delegate {
                                  mode = (mode & ~mask) | expected_mode;
                                  text_override = TextOverride.None;
                              };
            return new PopupMenuItem(description, PopupMenuItem.BulletIf((mode & mask) == expected_mode), cb, hint);
        }

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            var menu = CommonMenuCommands(ctrl);

            menu.Add(PopupMenuItem.separator);
            // The controller pose is captured when the menu is built, so "bring camera here" saves
            // that pose even if the controller moves before the item is chosen. The item acts only
            // while Fixed is set.
            Vector3d position = GetPos(ctrl);
            Quaternion rotation = GetRot(ctrl);
            menu.Add(new PopupMenuItem("bring camera here", PopupMenuItem.ActionIf((mode & Mode.Fixed) != 0,
                     new UnityEngine.Events.UnityAction(() => SavePosition(ctrl, position, rotation)))));

            return menu;
        }

    }
}
