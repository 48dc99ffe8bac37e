/*
 * Holds the rendering page of the settings dialog, plus a set of static rendering options that the
 * rest of the program reads through getters and `Setting` properties. Most options are read lazily
 * from the registry the first time they are asked for, cached in static fields, and written back
 * with `WriteRegistryLazy` when the user changes them. `PreparePanel` pushes the cached values
 * into the UI widgets, then attaches listeners that update the cache and the model. Many listeners
 * call `UpdateOptions`, which may copy some values from the model while `options_follows_sketchup`
 * is set, reapplies edges, shadows and fog, and refreshes this page. The custom-warehouse and sky
 * actions defer their work through `SceneLoader.OneShotEvent` or a teleport, then refresh the
 * page.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System;
using System.IO;
using System.Collections.Generic;
using VRSketch4.Dialog;

namespace VRSketch4.Dialog
{
    public class SettingsRendering : PageDlg
    {
        #region "Display" page
        public Toggle followsToggle;
        public Toggle hideEdgesToggle;
        public Toggle hideRestToggle;
        public Toggle turnsWithModelToggle;
        public Toggle groupsFrameToggle;
        public Toggle textLabelsToggle;
        public Toggle useTimeDateToggle;
        public Slider shadowTimeSlider;
        public Slider shadowDateSlider;
        public Button buttonPickSun;
        public Button buttonCustomWarehouse;
        public Slider fogSilder;
        public Slider fogBrightnessSlider;
        public Text noFogText;
        public Button skyboxOrientationButton;
        public Dropdown passthroughDropdown;
        public Slider edgeWidthSlider;
        public Slider alphaRestSlider;
        public SliderWithText[] settingSliders;
        public Text fpsText;
        public Toggle edgeStyleStandaloneToggle;
        public Toggle edgeStyleOnFaceToggle;
        public Transform edgeWidthBulle;

        /// <summary>
        /// One integer option stored in the registry under `reg_name`, holding a value in
        /// 0..`max_value`. A `current_value` of -1 means it has not been loaded yet, so the first
        /// read of `Value` goes to the registry.
        /// </summary>
        private class Setting
        {
            string reg_name;
            int default_value;
            int max_value;
            int current_value = -1;

            public Setting(string reg_name, int default_value, int max_value=100) {
                this.reg_name = reg_name;
                this.default_value = default_value;
                this.max_value = max_value;
            }

            /// <summary>
            /// On first read, an empty or non-integer registry entry falls back to `default_value`.
            /// The setter does nothing when the value is unchanged, so repeated slider events do
            /// not queue registry writes.
            /// </summary>
            public int Value {
                get {
                    if (current_value < 0) {
                        string txt = MessageBox.ReadRegistry(reg_name, "");
                        if (txt == "" || !int.TryParse(txt, out var i))
                            i = default_value;
                        current_value = i;
                    }
                    return current_value;
                }
                set {
                    if (current_value == value)
                        return;
                    current_value = value;
                    MessageBox.WriteRegistryLazy(reg_name, current_value.ToString());
                }
            }

            /// <summary>
            /// Binds a slider to this setting, mapping 0..`max_value` linearly onto
            /// 0..`slider.maxValue`. For example, with `max_value` 100 and a slider maximum of 10,
            /// a stored 80 shows as 8, and moving the slider to 5 stores 50. Passing a null
            /// callback makes the slider read-only.
            /// </summary>
            public void InitializeSliderWithText(SliderWithText st, Action<int> on_value_changed)
            {
                st.slider.interactable = on_value_changed != null;

                // Old listeners are removed before `value` is assigned, because assigning a Unity
                // slider's value fires `onValueChanged` and would otherwise run the previous
                // callback.
                st.slider.onValueChanged.RemoveAllListeners();
                st.slider.value = Mathf.Lerp(0f, st.slider.maxValue, Value / (float)max_value);
                st.defaultValue = Mathf.Lerp(0f, st.slider.maxValue, default_value / (float)max_value);
                st.UpdateSubcomponents();

                if (on_value_changed != null)
                    st.slider.onValueChanged.AddListener((float new_value) => {
                        // The slider position is rounded back to an integer in 0..`max_value`
                        // before it is stored, and the callback receives that rounded value.
                        Value = Mathf.RoundToInt(Mathf.Lerp(0, max_value, new_value / st.slider.maxValue));
                        on_value_changed(Value);
                    });
            }
        }
        /// <summary>
        /// These four settings feed `settingSliders[0]` through `settingSliders[3]` in this order,
        /// as bound in `PreparePanel`.
        /// </summary>
        static Setting option_quality = new Setting("unity_quality2", 100);
        static Setting option_q_shadows = new Setting("unity_q_shadows", 80);
        static Setting option_q_ambient_light = new Setting("unity_q_ambient", 50);
        static Setting option_q_ao = new Setting("unity_q_ao", 50);

        /// <summary>
        /// Quality counts as high only above 50, so the default of 100 is high.
        /// </summary>
        public static bool HighQualitySetting => option_quality.Value > 50;
        public static int ShadowsPercentageSetting => option_q_shadows.Value;
        public static int AmbientLightPercentageSetting => option_q_ambient_light.Value;
        public static int AmbientOcclusionPercentageSetting => option_q_ao.Value;

        /// <summary>
        /// While true, `UpdateOptions` overwrites show-edges, hide-rest and fog with values from
        /// the model. Most manual edits to those options set it to false.
        /// </summary>
        static bool options_follows_sketchup = true;
        static bool option_show_edges = true;
        static bool option_hide_rest_of_model = false;
        /// <summary>
        /// Sun direction supplied from outside through `SetupSunDirection`; it is used when
        /// time/date mode is on.
        /// </summary>
        static Quaternion option_sun_direction;
        /// <summary>
        /// Sun direction used when time/date mode is off. It is seeded from `option_sun_direction`
        /// by `SetupSunDirectionManual` while it still holds its default value.
        /// </summary>
        static Quaternion option_sun_direction_manual;
        /// <summary>
        /// Null means not yet read from the registry; the same applies to the two nullable flags
        /// below.
        /// </summary>
        static bool? option_sun_turns_with_model = null;
        static bool? option_groups_frame = null;
        static bool? option_text_labels = null;
        static bool option_use_time_date = true;
        /// <summary>
        /// Null means no shadow time is known, which disables the time and date sliders in
        /// `PreparePanel`.
        /// </summary>
        static DateTime? option_shadow_time;
        /// <summary>
        /// A negative value, like -1 for the width and backfaces below, marks the option as not yet
        /// loaded from the registry.
        /// </summary>
        static int option_default_back_face_mat = -1;
        static Model.FogInfo option_fog = null;
        static float option_edge_width = -1;
        static float option_edge_backfaces = -1;
        public enum EEdgeStyle { Unknown, Standalone, OnFace }
        static EEdgeStyle option_edge_style = EEdgeStyle.Unknown;
        static int? option_pseudo_opaque_alpha;

        public enum DefaultBackFaceMat { SameAsFront, Darker, Hidden }

        public static bool GetOptionShowEdges() { return option_show_edges; }
        public static bool GetOptionHideRestOfModel() { return option_hide_rest_of_model; }
        public static Model.FogInfo GetOptionFog() { return option_fog; }
        /// <summary>
        /// Lazily loaded. If the entry is missing or unparsable, `TryParse` writes 0 into the field
        /// and the default of 1.6 then replaces it.
        /// </summary>
        public static float GetOptionEdgeWidth()
        {
            if (option_edge_width < 0)
            {
                string txt = MessageBox.ReadRegistry("unity_edge_width", "");
                if (txt == "" || !float.TryParse(txt, out option_edge_width))
                    option_edge_width = 1.6f;
            }
            return option_edge_width;
        }
        /// <summary>
        /// Same lazy loading as the edge width, defaulting to 0. This value is the 0..1 fraction
        /// controlled by the slider in Standalone style.
        /// </summary>
        public static float GetOptionEdgeBackfaces()
        {
            if (option_edge_backfaces < 0)
            {
                string txt = MessageBox.ReadRegistry("unity_edge_backfaces", "");
                if (txt == "" || !float.TryParse(txt, out option_edge_backfaces))
                    option_edge_backfaces = 0f;
            }
            return option_edge_backfaces;
        }
        /// <summary>
        /// A missing entry or "standalone" gives Standalone; any other stored text, including
        /// "on_face", gives OnFace.
        /// </summary>
        public static EEdgeStyle GetOptionEdgeStyle()
        {
            if (option_edge_style == EEdgeStyle.Unknown)
            {
                string txt = MessageBox.ReadRegistry("unity_edge_style", "");
                switch (txt) { 
                case "":
                case "standalone":
                    option_edge_style = EEdgeStyle.Standalone;
                    break;
                default:
                    option_edge_style = EEdgeStyle.OnFace;
                    break;
                }
            }
            return option_edge_style;
        }

        /// <summary>
        /// The toggle shows as on only when edges are visible and this is the current style. Its
        /// listener ignores the new bool, so any change selects this style, stores `setting_name`,
        /// and turns edges back on (which stops following Sketchup) when they were hidden.
        /// </summary>
        static void SetupEdgeStyleToggle(Toggle toggle, EEdgeStyle style, string setting_name)
        {
            toggle.onValueChanged.RemoveAllListeners();
            toggle.isOn = option_show_edges && GetOptionEdgeStyle() == style;
                toggle.onValueChanged.AddListener((bool value) => {
                    if (GetOptionEdgeStyle() != style)
                    {
                        option_edge_style = style;
                        MessageBox.WriteRegistryLazy("unity_edge_style", setting_name);
                    }
                    if (!option_show_edges)
                    {
                        options_follows_sketchup = false;
                        option_show_edges = true;
                    }
                    UpdateOptions();
                });
        }

        /// <summary>
        /// Piecewise linear map from edge width to slider position: widths 0..1 use 20 per unit,
        /// 1..3 use 10 per unit, and above 3 use 5 per unit. Example: width 1.6 gives 20 + 0.6 * 10
        /// = 26.
        /// </summary>
        static float EdgeWidthToSliderValue(float v) =>
            (v <= 1f) ? v * 20f
            : (v <= 3f) ? 20f + (v - 1f) * 10f
            : 40f + (v - 3f) * 5f;
        /// <summary>
        /// Inverse of `EdgeWidthToSliderValue`: slider 26 gives 1 + 6 / 10 = 1.6. On the 1..50
        /// slider range this spans widths 0.05 to 5.
        /// </summary>
        static float SliderValueToEdgeWidth(float s) =>
            (s <= 20f) ? s / 20f
            : (s <= 40f) ? 1f + (s - 20f) / 10f
            : 3f + (s - 40f) / 5f;

        /// <summary>
        /// Rebuilds every widget on the page from the static options. Each widget follows the same
        /// order: remove listeners, assign the current value, then add listeners, so that assigning
        /// values does not trigger callbacks that write settings.
        /// </summary>
        public override void PreparePanel()
        {
            followsToggle.onValueChanged.RemoveAllListeners();
            followsToggle.isOn = options_follows_sketchup;
            followsToggle.onValueChanged.AddListener((bool value) => {
                options_follows_sketchup = value;
                UpdateOptions();
            });

            hideEdgesToggle.onValueChanged.RemoveAllListeners();
            hideEdgesToggle.isOn = !option_show_edges;
            // The listener ignores the toggle's state: it only hides edges when they are shown,
            // and re-showing edges happens through the edge-style toggles.
            hideEdgesToggle.onValueChanged.AddListener((bool value) => {
                if (option_show_edges)
                {
                    options_follows_sketchup = false;
                    option_show_edges = false;
                }
                UpdateOptions();
            });

            SetupEdgeStyleToggle(edgeStyleStandaloneToggle, EEdgeStyle.Standalone, "standalone");
            SetupEdgeStyleToggle(edgeStyleOnFaceToggle, EEdgeStyle.OnFace, "on_face");

            edgeWidthSlider.onValueChanged.RemoveAllListeners();
            // The same slider serves two purposes. In OnFace style it sets the edge width on a
            // 1..50 scale; in Standalone style it sets the backfaces fraction on a 0..10 scale.
            // With edges hidden, the slider is hidden.
            if (option_show_edges && GetOptionEdgeStyle() == EEdgeStyle.OnFace)
            {
                edgeWidthSlider.gameObject.SetActive(true);
                edgeWidthSlider.minValue = 1;
                edgeWidthSlider.maxValue = 50;
                edgeWidthSlider.value = EdgeWidthToSliderValue(GetOptionEdgeWidth());
                UnityAction display_edge_width = delegate() {
                    edgeWidthSlider.GetComponentInChildren<Text>().text =
                        string.Format("(width: {0:F2})", GetOptionEdgeWidth());
                };
                edgeWidthSlider.onValueChanged.AddListener((float value) =>
                {
                    option_edge_width = SliderValueToEdgeWidth(value);
                    display_edge_width();
                    SceneLoader.Get<Model>().geometry?.UpdateEdgeStyle();
                    MessageBox.WriteRegistryLazy("unity_edge_width",
                                                 string.Format("{0:F2}", option_edge_width));
                });
                display_edge_width();
                edgeWidthSlider.GetComponent<HintInPopupDialog>().hint =
                    "Change the apparent thickness\nof edges around faces.";
                // The y scale of `edgeWidthBulle` is negative in OnFace mode and positive in
                // Standalone mode, mirroring that element vertically between the two modes.
                var edgeloc = edgeWidthBulle.transform.localScale;
                edgeloc.y = -Mathf.Abs(edgeloc.y);
                edgeWidthBulle.transform.localScale = edgeloc;
            }
            else if (option_show_edges && GetOptionEdgeStyle() == EEdgeStyle.Standalone)
            {
                edgeWidthSlider.gameObject.SetActive(true);
                edgeWidthSlider.minValue = 0;
                edgeWidthSlider.maxValue = 10;
                // The slider shows the backfaces fraction raised to 0.625, and the listener raises
                // it back to 1.6 (the two exponents multiply to 1). Example: slider 5 gives
                // 0.5^1.6, about 0.33, which displays as 50%.
                edgeWidthSlider.value = Mathf.Pow(GetOptionEdgeBackfaces(), 0.625f) * 10;
                UnityAction display_edge_backfaces = delegate() {
                    edgeWidthSlider.GetComponentInChildren<Text>().text =
                        string.Format("(backfaces: {0}%)",
                                      Mathf.RoundToInt(Mathf.Pow(GetOptionEdgeBackfaces(), 0.625f) * 100f));
                };
                edgeWidthSlider.onValueChanged.AddListener((float value) =>
                {
                    // Dividing by 10 brings the 0..10 slider range to 0..1; the clamp keeps the
                    // power function in range.
                    value = Mathf.Clamp01(value / 10);
                    option_edge_backfaces = Mathf.Pow(value, 1.6f);
                    display_edge_backfaces();
                    SceneLoader.Get<Model>().geometry?.UpdateEdgeStyle();
                    MessageBox.WriteRegistryLazy("unity_edge_backfaces",
                                                 string.Format("{0:F4}", option_edge_backfaces));
                });
                display_edge_backfaces();
                edgeWidthSlider.GetComponent<HintInPopupDialog>().hint =
                    "If set to more than 0%,\nshows all edges behind faces.\nNote: slow on big models";
                var edgeloc = edgeWidthBulle.transform.localScale;
                edgeloc.y = Mathf.Abs(edgeloc.y);
                edgeWidthBulle.transform.localScale = edgeloc;
            }
            else
            {
                edgeWidthSlider.gameObject.SetActive(false);
            }

            hideRestToggle.onValueChanged.RemoveAllListeners();
            hideRestToggle.isOn = option_hide_rest_of_model;
            // Changing hide-rest is a manual edit, so the page stops following Sketchup, and the
            // network connection is told about the change.
            hideRestToggle.onValueChanged.AddListener((bool value) =>
            {
                options_follows_sketchup = false;
                option_hide_rest_of_model = value;
                UpdateOptions();
                SceneLoader.Get<NetworkConn>().HideRestOfModelSettingChanged();
            });

            // When the rest of the model is hidden, the alpha percentage does not apply, so "- )"
            // is shown instead of the value.
            UnityAction display_pseudo_opaque_alpha = delegate() {
                alphaRestSlider.GetComponentInChildren<Text>().text = !option_hide_rest_of_model
                    ? string.Format("{0}%)", GetOptionPseudoOpaqueAlpha())
                    : "- )";
            };
            alphaRestSlider.onValueChanged.RemoveAllListeners();
            // The slider works in steps of 5 percent: an alpha of 100 sits at 20, and slider
            // position 13 stores 65.
            alphaRestSlider.value = GetOptionPseudoOpaqueAlpha() / 5f;
            alphaRestSlider.onValueChanged.AddListener((float value) =>
            {
                option_pseudo_opaque_alpha = Mathf.RoundToInt(value * 5);
                display_pseudo_opaque_alpha();
                SceneLoader.Get<Model>().SetPseudoOpaqueAlpha();
                MessageBox.WriteRegistryLazy(
                    "unity_pseudo_opaque_alpha",
                    option_pseudo_opaque_alpha.ToString());
                // Moving the alpha slider implies the rest of the model should be visible, so it
                // turns off hide-rest and reports that change as well.
                if (option_hide_rest_of_model)
                {
                    options_follows_sketchup = false;
                    option_hide_rest_of_model = false;
                    UpdateOptions();
                    SceneLoader.Get<NetworkConn>().HideRestOfModelSettingChanged();
                }
            });
            display_pseudo_opaque_alpha();

            groupsFrameToggle.onValueChanged.RemoveAllListeners();
            groupsFrameToggle.isOn = GetOptionGroupsFrame();
            groupsFrameToggle.onValueChanged.AddListener((bool value) =>
            {
                SceneLoader.Get<Model>().frameAroundGroups = value;
                SceneLoader.Get<StaticGroupFrames>().UpdateGroupFrames();
                option_groups_frame = value;
                MessageBox.WriteRegistryLazy("unity_groups_frame", value ? "1" : "0");
            });

            textLabelsToggle.onValueChanged.RemoveAllListeners();
            textLabelsToggle.isOn = GetOptionTextLabels();
            textLabelsToggle.onValueChanged.AddListener((bool value) =>
            {
                option_text_labels = value;
                SceneLoader.Get<TextNotes>().UpdateTextNotes();
                MessageBox.WriteRegistryLazy("unity_text_labels", value ? "1" : "0");
            });

            // Time/date shadows need a link to Sketchup for edits. Without it the toggle reads as
            // off and cannot be clicked, whatever the stored option is.
            var no_link = !SceneLoader.Get<NetworkConn>().IsConnectedForEdits();
            var time_date = option_use_time_date && !no_link;

            useTimeDateToggle.onValueChanged.RemoveAllListeners();
            useTimeDateToggle.isOn = time_date;
            useTimeDateToggle.interactable = !no_link;
            useTimeDateToggle.onValueChanged.AddListener((bool value) =>
            {
                options_follows_sketchup = false;
                // The manual direction is seeded before the mode flips, so switching to manual
                // starts from the current sun position rather than the default rotation.
                SetupSunDirectionManual();
                option_use_time_date = value;
                UpdateOptions();
            });

            turnsWithModelToggle.onValueChanged.RemoveAllListeners();
            turnsWithModelToggle.isOn = GetOptionSunTurnsWithModel();
            turnsWithModelToggle.onValueChanged.AddListener((bool value) =>
            {
                option_sun_turns_with_model = value;
                UpdateOptions();
                // The registry write is deferred to a one-shot event, and the custom sky is saved
                // along with it when one is in use.
                SceneLoader.OneShotEvent(() => {
                    MessageBox.WriteRegistry("unity_sun_turns_with_model", value ? "1" : "0");
                    if (SkyboxPicker.CustomSkybox)
                        SkyboxPicker.SaveInRegistry();
                });
            });

            // Formats the shadow time as "HH:MM" and a month abbreviation with the day, for
            // example "jun.21". Both show "n/a" while no shadow time is known.
            UnityAction update_time_and_date_displayed = delegate() {
                string time_txt = "n/a";
                string date_txt = "n/a";
                if (option_shadow_time != null)
                {
                    var tod = option_shadow_time.Value.TimeOfDay;
                    time_txt = string.Format("{0:D2}:{1:D2}", tod.Hours, tod.Minutes);
                    string[] months = new string[] { "jan", "feb", "mar", "apr", "may", "jun",
                                                     "jul", "aug", "sep", "oct", "nov", "dec" };
                    date_txt = string.Format("{0}.{1:D2}", months[option_shadow_time.Value.Month - 1],
                                                           option_shadow_time.Value.Day);
                }
                shadowTimeSlider.GetComponentInChildren<Text>(true).text = time_txt;
                shadowDateSlider.GetComponentInChildren<Text>(true).text = date_txt;
            };

            // Rebuilds the shadow time from the two sliders: January 1 of the current year, plus
            // the time slider in seconds, plus the date slider in whole days. If the date runs
            // into the next year, it steps back one day at a time. For example, day index 365 in a
            // 365-day year lands on January 1 of the next year and is pulled back to December 31.
            UnityAction<float> update_time_and_date_cb = delegate(float _) {
                if (option_shadow_time == null)
                    return;
                var year = option_shadow_time.Value.Year;
                var value = new DateTime(year, 1, 1);
                value = value.AddSeconds(shadowTimeSlider.value);
                value = value.AddDays((int)shadowDateSlider.value);
                while (value.Year > year)
                    value = value.AddDays(-1);
                option_shadow_time = value;
                update_time_and_date_displayed();
                // Converts to seconds since 1970-01-01 and sends the value as a `KShadowTime`
                // operation through the network connection.
                long time_t = (long)value.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
                List<object> l = new List<object>();
                l.Add(new KShadowTime { time_t = time_t });
                SceneLoader.Get<NetworkConn>().ExecuteOperations(l, true);
            };

            shadowTimeSlider.onValueChanged.RemoveAllListeners();
            shadowDateSlider.onValueChanged.RemoveAllListeners();
            buttonPickSun.gameObject.SetActive(!time_date);
            shadowTimeSlider.gameObject.SetActive(time_date);
            shadowDateSlider.gameObject.SetActive(time_date);

            // Null means the hint on the shadow sliders is left as it is.
            string? shadow_hint;
            if (option_shadow_time != null)
            {
                shadowTimeSlider.interactable = true;
                shadowTimeSlider.value = (float)option_shadow_time.Value.TimeOfDay.TotalSeconds;
                shadowTimeSlider.onValueChanged.AddListener(update_time_and_date_cb);
                shadowDateSlider.interactable = true;
                // The date slider holds the zero-based day of the year, so January 1 is 0.
                shadowDateSlider.value = (float)(option_shadow_time.Value.DayOfYear - 1);
                shadowDateSlider.onValueChanged.AddListener(update_time_and_date_cb);
                // Restores the hint captured on an earlier call. If none has been captured yet,
                // this is null and the hint is not touched.
                shadow_hint = original_hint_shadows;
            }
            else
            {
                shadowTimeSlider.interactable = false;
                shadowDateSlider.interactable = false;
                shadow_hint = "Position of the sun outside the warehouse.\n" +
                    "CANNOT BE BASED ON DATE/TIME HERE:\n" +
                    "this would require a link with Sketchup";
            }
            update_time_and_date_displayed();

            if (shadow_hint != null)
            {
                var hip = shadowTimeSlider.GetComponentInParent<HintInPopupDialog>();
                // The hint from the scene is captured once, before it is first replaced, so it can
                // be restored later.
                if (original_hint_shadows == null)
                    original_hint_shadows = hip.hint;
                hip.hint = shadow_hint;
            }

            option_quality.InitializeSliderWithText(settingSliders[0], (int value) => AdjustDisplayQuality());
            option_q_shadows.InitializeSliderWithText(settingSliders[1], (int value) => AdjustDisplayQuality());
            option_q_ambient_light.InitializeSliderWithText(settingSliders[2], (int value) => AdjustDisplayQuality());
            option_q_ao.InitializeSliderWithText(settingSliders[3], (int value) => AdjustDisplayQuality());

            var cwbt = buttonCustomWarehouse.GetComponentInChildren<Text>();
            CWMode cwmode;
            string hint;
            // The custom-warehouse button has three modes. With no custom warehouse it offers Set;
            // outside the warehouse it offers Change; inside the warehouse it offers Reset.
            if (!CustomWarehouse.HasGotCustomWarehouse)
            {
                cwbt.text = "Set model as custom background";
                hint = "Replace the default warehouse background with\n" +
                       "the currently loaded model, at its current position.\n" +
                       "Note that edges are never shown on custom warehouse models";
                cwmode = CWMode.Set;
            }
            else if (!InWarehouseNow)
            {
                cwbt.text = "Change custom background model";
                hint = "Change the custom background model to the\n" +
                       "currently loaded model at its current position.\n" +
                       "Note that edges are never shown on custom warehouse models";
                cwmode = CWMode.Change;
            }
            else
            {
                cwbt.text = "Reset default warehouse";
                hint = "Remove the custom background model and\n" +
                       "use the default warehouse again";
                cwmode = CWMode.Reset;
            }
            buttonCustomWarehouse.onClick.RemoveAllListeners();
            // The mode is captured when the page is prepared, so the button keeps that action
            // until the page is rebuilt.
            buttonCustomWarehouse.onClick.AddListener(() => ClickCustomWarehouse(cwmode));
            buttonCustomWarehouse.GetComponent<HintInPopupDialog>().hint = hint;

            passthroughDropdown.onValueChanged.RemoveAllListeners();
            if (SkyboxPicker.CanEnablePassthrough)
            {
                passthroughDropdown.interactable = true;
                passthroughDropdown.options = new List<Dropdown.OptionData> {
                   new Dropdown.OptionData("Passthrough: disabled"),
                   new Dropdown.OptionData("Passthrough: regular mode"),
                   new Dropdown.OptionData("Passthrough: edge-enhanced")};
                // Skybox mode 32 maps to dropdown entry 1 and 33 to entry 2; any other mode shows
                // entry 0, "disabled".
                switch (SkyboxPicker.DefaultSkyboxMode)
                {
                case 32: passthroughDropdown.value=1; break;
                case 33: passthroughDropdown.value=2; break;
                default: passthroughDropdown.value=0; break;
                }
                passthroughDropdown.onValueChanged.AddListener((int value) =>
                {
                    // Maps dropdown entries back to modes 32 and 33. Entry 0 passes through as 0,
                    // which `UseDefaultSkybox` receives unchanged.
                    switch (value)
                    {
                    case 1: value = 32; break;
                    case 2: value = 33; break;
                    }
                    UseDefaultSkybox(value);
                });
            }
            else
            {
                passthroughDropdown.value = 0;
                passthroughDropdown.interactable = false;
            }

            // Shared by both fog sliders. It rebuilds the fog from both slider values on each
            // change. A density below 0.001 clears the fog entirely and swaps the brightness
            // slider for the no-fog text.
            UnityAction<float> fog_changed_cb = delegate(float value) {
                options_follows_sketchup = false;
                var density = fogSilder.value;
                var c = Color.Lerp(Color.black, Color.white, fogBrightnessSlider.value);
                if (density < 0.001) {
                    option_fog = null;
                    ShowBrightnessSlider(false);
                }
                else {
                    option_fog = new Model.FogInfo { density = density, color = c };
                    ShowBrightnessSlider(true);
                }
                SceneLoader.Get<Model>().SetFogInfo();
            };

            fogSilder.onValueChanged.RemoveAllListeners();
            fogSilder.value = option_fog != null ? option_fog.density : 0f;
            fogSilder.onValueChanged.AddListener(fog_changed_cb);

            fogBrightnessSlider.onValueChanged.RemoveAllListeners();
            // A fog with zero density is treated the same as no fog.
            if (option_fog == null || option_fog.density == 0f) {
                ShowBrightnessSlider(false);
            }
            else {
                fogBrightnessSlider.value = option_fog.color.g;
                ShowBrightnessSlider(true);
            }
            fogBrightnessSlider.onValueChanged.AddListener(fog_changed_cb);

            // Changing the sky orientation only applies to a custom sky image.
            skyboxOrientationButton.interactable = SkyboxPicker.CustomSkybox;
        }
        /// <summary>
        /// Shows either the brightness slider or the no-fog text, never both.
        /// </summary>
        void ShowBrightnessSlider(bool active)
        {
            fogBrightnessSlider.gameObject.SetActive(active);
            noFogText.gameObject.SetActive(!active);
        }

        /// <summary>
        /// Needs a controller that recently used the dialog; without one it does nothing. It
        /// switches the sun to manual mode, moves the user out of the warehouse, and starts the
        /// sun-picking tool from the current manual direction.
        /// </summary>
        public void PickSunDirection()
        {
            var ctrl = PopupDialogCanvas.most_recent_ctrl;
            if (!ctrl)
                return;
            options_follows_sketchup = false;
            SetupSunDirectionManual();
            option_use_time_date = false;
            UpdateOptions();
            SceneLoader.Get<Model>().TeleportOutOfWarehouseNow();

            var tool = base.GetComponentInChildren<T_PickSunDirection>();
            tool.Setup(option_sun_direction_manual);
            PopupDialogCanvas.Deselect();
            ToolBase.StartUsingTool(tool, ctrl);
        }

        public static void SetupSunDirection(Quaternion dir) {
            option_sun_direction = dir;
        }
        /// <summary>
        /// With no argument, it only copies the outside sun direction when the manual direction
        /// still holds the default quaternion, so a direction picked earlier is kept.
        /// </summary>
        public static void SetupSunDirectionManual(Quaternion? dir=null) {
            if (dir == null) {
                if (option_sun_direction_manual == default(Quaternion))
                    option_sun_direction_manual = option_sun_direction;
            }
            else
                option_sun_direction_manual = dir.Value;
        }
        /// <summary>
        /// Uses the outside sun direction in time/date mode and the manual one otherwise. The pitch
        /// is first brought to at least 270 by adding 360, then clamped to the 347.7..652.3 range.
        /// Example: a pitch of 10 becomes 370 and passes unchanged, while 300 is raised to 347.7.
        /// </summary>
        public static Quaternion GetOptionSunDirectionClampedToHorizon()
        {
            var d = option_use_time_date ? option_sun_direction : option_sun_direction_manual;
            var euler = d.eulerAngles;
            while (euler.x < 270f)
                euler.x += 360f;
            euler.x = Mathf.Clamp(euler.x, 347.7f, 3600-2947.7f);
            return Quaternion.Euler(euler);
        }
        /// <summary>
        /// Defaults to "1", that is on. A stored value that does not parse reads as off.
        /// </summary>
        public static bool GetOptionSunTurnsWithModel() {
            if (option_sun_turns_with_model == null) {
                var txt = MessageBox.ReadRegistry("unity_sun_turns_with_model", "1");
                int i;
                option_sun_turns_with_model = int.TryParse(txt, out i) && i != 0;
            }
            return option_sun_turns_with_model.Value;
        }
        /// <summary>
        /// Defaults to "0", that is off. A stored value that does not parse also reads as off.
        /// </summary>
        public static bool GetOptionGroupsFrame()
        {
            if (option_groups_frame == null)
            {
                var txt = MessageBox.ReadRegistry("unity_groups_frame", "0");
                int i;
                option_groups_frame = int.TryParse(txt, out i) && i != 0;
            }
            return option_groups_frame.Value;
        }
        /// <summary>
        /// Defaults to "1", that is on. Unlike the two getters above, a stored value that does not
        /// parse reads as on.
        /// </summary>
        public static bool GetOptionTextLabels()
        {
            if (option_text_labels == null)
            {
                var txt = MessageBox.ReadRegistry("unity_text_labels", "1");
                int i;
                option_text_labels = !int.TryParse(txt, out i) || i != 0;
            }
            return option_text_labels.Value;
        }
        /// <summary>
        /// A missing or non-integer entry gives 1, which is `Darker`. The stored integer is cast
        /// straight to the enum.
        /// </summary>
        public static DefaultBackFaceMat GetDefaultBackFaceOption() {
            if (option_default_back_face_mat < 0) {
                string txt = MessageBox.ReadRegistry("unity_default_back_face_mat", "");
                if (txt == "" || !int.TryParse(txt, out var i))
                    i = 1;
                option_default_back_face_mat = i;
            }
            return (DefaultBackFaceMat)option_default_back_face_mat;
        }
        /// <summary>
        /// An empty or non-integer entry gives 100.
        /// </summary>
        public static int GetOptionPseudoOpaqueAlpha()
        {
            if (option_pseudo_opaque_alpha == null)
            {
                string txt = MessageBox.ReadRegistry("unity_pseudo_opaque_alpha", "");
                if (!int.TryParse(txt, out var i))
                    i = 100;
                option_pseudo_opaque_alpha = i;
            }
            return option_pseudo_opaque_alpha.Value;
        }
        /// <summary>
        /// The shadow-slider hint as first found in the scene, kept so it can be restored after the
        /// "cannot be based on date/time" text has replaced it.
        /// </summary>
        static string? original_hint_shadows = null;

        public static void ClearShadowTime() {
            option_shadow_time = null;
        }
        /// <summary>
        /// `time_t` counts seconds since 1970-01-01, the same scale that the date sliders send back
        /// through `KShadowTime`.
        /// </summary>
        public static void SetupShadowTime(double time_t) {
            option_shadow_time = new DateTime(1970, 1, 1).AddSeconds(time_t);
        }

        /// <summary>
        /// Operation sent to the network connection with the command name "shadow_time" and the new
        /// time in seconds since 1970.
        /// </summary>
        [Serializable]
        public class KShadowTime {
            public long time_t;
            public string cmd = "shadow_time";
        }

        /// <summary>
        /// When following Sketchup, it reads the old hide-rest value before overwriting it, so a
        /// change can be detected and reported in a later one-shot event. Flag 7 of the model's
        /// allowed actions is negated to get show-edges, and flag 6 gives hide-rest. Edges, shadows
        /// and fog are then reapplied, and this page is refreshed.
        /// </summary>
        public static void UpdateOptions() {
            var model = SceneLoader.Get<Model>();
            if (options_follows_sketchup) {
                if (option_hide_rest_of_model != model.allowed_actions[6])
                    SceneLoader.OneShotEvent(
                        SceneLoader.Get<NetworkConn>().HideRestOfModelSettingChanged);
                option_show_edges = !model.allowed_actions[7];
                option_hide_rest_of_model = model.allowed_actions[6];
                option_fog = model.linear_fog_info;
            }
            if (model.geometry != null)
                model.geometry.UpdateEdgeStyle();
            model.SetShadowInfo();
            model.SetFogInfo();
            SettingsDialog.RefreshPage<SettingsRendering>();
        }

        /// <summary>
        /// Opens a file picker for a sky image, with extra buttons for the two built-in skies.
        /// </summary>
        public void SkyboxImageButton() {
            var ctrl = PopupDialogCanvas.most_recent_ctrl;
            if (!ctrl)
                return;
            var extra_buttons = new FileOpenDialog.ExtraButton[] {
                new FileOpenDialog.ExtraButton {
                    text = "use default sky",
                    action = () => UseDefaultSkybox(0),
                },
                new FileOpenDialog.ExtraButton {
                    text = "sunny sky",
                    action = () => UseDefaultSkybox(1),
                },
            };
            // The folder context is created once and reused, so the picker reopens where it was
            // last used. The first time, it starts in the directory of the current custom sky
            // file, if there is one.
            if (_skybox_folder_context == null) {
                _skybox_folder_context = FileOpenDialog.FolderContext.NewPictureContext();
                if (SkyboxPicker.CustomSkyboxFilename != null)
                    _skybox_folder_context.last_seen_directory =
                        Path.GetDirectoryName(SkyboxPicker.CustomSkyboxFilename);
            }
            FileOpenDialog.OpenFileOpenDialog(ctrl, "Sky 360° image file",
                UseSkyboxFile, _skybox_folder_context, base.transform, extra_buttons);
        }
        /// <summary>
        /// Deferred to a one-shot event. The registry save is nested in a further one-shot event,
        /// so it runs after the sky has been set.
        /// </summary>
        void UseDefaultSkybox(int index) {
            SceneLoader.OneShotEvent(() => {
                SkyboxPicker.SetDefaultSkybox(index);
                SceneLoader.OneShotEvent(SkyboxPicker.SaveInRegistry);
                SceneLoader.Get<Model>().TeleportOutOfWarehouseNow();
                SettingsDialog.RefreshPage<SettingsRendering>();
            });
        }
        void UseSkyboxFile(string path) {
            SelectAndLoadFileInUnity(path, path);
        }
        /// <summary>
        /// Only the part after the last slash or backslash is shown, so the message names the file
        /// without its directory. The message box is placed in front of the settings dialog when
        /// that dialog exists.
        /// </summary>
        static void ShowError(string display_path, string text)
        {
            var slash = display_path.LastIndexOfAny(new char[] { '/', '\\' });
            display_path = display_path.Substring(slash + 1);

            var dlg = PopupDialogsContainer.GetDialog<SettingsDialog>();
            var fixed_in_front_of = dlg != null ? dlg.transform : null;
            var ctrl = PopupDialogCanvas.most_recent_ctrl;
            MessageBoxDialog.OpenMessageBoxDialog(ctrl, "Error", MessageBoxDialog.RED,
                "'" + display_path + "'\n" + text, fixed_in_front_of, null, null);
        }
        /// <summary>
        /// `SetCustomSkybox` returns false when the file cannot be used, and an error is shown. On
        /// success the sky is saved later, the user leaves the warehouse so the sky is visible, and
        /// the page is refreshed.
        /// </summary>
        static void SelectAndLoadFileInUnity(string display_path, string path) {
            if (!SkyboxPicker.SetCustomSkybox(path)) {
                ShowError(display_path, "This file could not be opened.  " +
                    "Check the file.  Note that its size must be between 10 x 10 " +
                    "and 16384 x 16384 pixels.");
            }
            else
            {
                SceneLoader.OneShotEvent(SkyboxPicker.SaveInRegistry);
                SceneLoader.Get<Model>().TeleportOutOfWarehouseNow();
                SettingsDialog.RefreshPage<SettingsRendering>();
            }
        }

        /// <summary>
        /// The dialog is hidden while the orientation tool runs, and the tool's `reenable` callback
        /// shows it again. Deselecting happens before the tool starts, and the dialog is
        /// deactivated last.
        /// </summary>
        public void ChangeSkyOrientation()
        {
            var ctrl = PopupDialogCanvas.most_recent_ctrl;
            if (!SkyboxPicker.CustomSkybox || !ctrl)
                return;

            SceneLoader.Get<Model>().TeleportOutOfWarehouseNow();

            var dlg = base.GetComponentInParent<PopupDialogCanvas>().gameObject;
            var tool = base.GetComponentInChildren<T_PickSkyOrientation>();
            tool.Setup();
            tool.reenable = () => dlg.SetActive(true);
            PopupDialogCanvas.Deselect();
            ToolBase.StartUsingTool(tool, ctrl);
            dlg.SetActive(false);
        }

        static FileOpenDialog.FolderContext? _skybox_folder_context = null;

        bool InWarehouseNow {
            get {
                return TableauChanger.currentTableau == TableauChanger.Tableau.Warehouse;
            }
        }

        enum CWMode { Set, Change, Reset }

        /// <summary>
        /// Runs during a teleport back to the warehouse. For Set and Change, the new warehouse is
        /// dumped and loaded at once as a preview, then a one-shot confirm box either commits it to
        /// the registry or removes the new file and reloads the stored warehouse. Reset switches to
        /// the standard warehouse first and asks afterwards; declining reloads the stored custom
        /// warehouse. Any exception is logged rather than thrown.
        /// </summary>
        static void ClickCustomWarehouseNow(CWMode target_mode, Transform in_front_of)
        {
            try
            {
                switch (target_mode)
                {
                case CWMode.Set:
                case CWMode.Change:
                    CustomWarehouse.DumpNew(false);
                    CustomWarehouse.Reload(false);
                    SceneLoader.OneShotEvent(() =>
                    {
                        MessageBoxDialog.OpenMessageBoxDialog(null, "Custom warehouse", MessageBoxDialog.BLACK,
                            target_mode == CWMode.Set ?
                            "This is how the warehouse will look like in VR Sketch now.  It will remain this way until you " +
                            "click 'reset default warehouse'.  Proceed?" :
                            "Change the custom warehouse to this?", in_front_of,
                            (ctrl2, accept) =>
                            {
                                if (accept)
                                {
                                    CustomWarehouse.ConfirmNewFile();
                                    CustomWarehouse.StoreUpdatedRegistry();
                                }
                                else
                                {
                                    CustomWarehouse.RemoveNewFile();
                                    CustomWarehouse.LoadFromRegistry(true);
                                }
                                SceneLoader.OneShotEvent(() =>
                                {
                                    SettingsDialog.RefreshCurrentPage();
                                });
                            }, null);
                    });
                    break;

                case CWMode.Reset:
                    CustomWarehouse.ResetStandardWarehouse();
                    CustomWarehouse.RemoveNewFile();
                    SceneLoader.OneShotEvent(() =>
                    {
                        MessageBoxDialog.OpenMessageBoxDialog(null, "Custom warehouse", MessageBoxDialog.BLACK,
                            "Remove the custom warehouse?", in_front_of, (ctrl2, accept) =>
                            {
                                if (accept)
                                {
                                    CustomWarehouse.RemoveOldFile();
                                    CustomWarehouse.StoreUpdatedRegistry();
                                }
                                else
                                {
                                    CustomWarehouse.LoadFromRegistry(true);
                                }
                                SceneLoader.OneShotEvent(() =>
                                {
                                    SettingsDialog.RefreshCurrentPage();
                                });
                            }, null);
                    });
                    break;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Set and Change capture the model where it stands, so they are refused inside the
        /// warehouse. Otherwise a teleport starts, and the warehouse change runs as part of it.
        /// </summary>
        void ClickCustomWarehouse(CWMode target_mode)
        {
            if (InWarehouseNow && target_mode != CWMode.Reset)
            {
                MessageBoxDialog.OpenMessageBoxDialog(null, "Custom warehouse", MessageBoxDialog.BLACK,
                    "You must first exit the warehouse and put your model in the position you want.", buttonCustomWarehouse.transform,
                    null, null);
            }
            else
            {
                var ttscw = new TeleportingSetCustomWarehouse
                {
                    target_mode = target_mode,
                    in_front_of = buttonCustomWarehouse.transform,
                };
                ttscw.Start();
            }
        }

        /// <summary>
        /// Teleport that applies the custom-warehouse change before the base class changes
        /// location, so the user arrives in the updated warehouse.
        /// </summary>
        class TeleportingSetCustomWarehouse : Model.TeleportingBackToWarehouse
        {
            internal CWMode target_mode;
            internal Transform in_front_of;

            protected override void ChangeLocation(Model model)
            {
                SettingsRendering.ClickCustomWarehouseNow(target_mode, in_front_of);
                base.ChangeLocation(model);
            }
        }
        #endregion

        #region display FPS
        /// <summary>
        /// The text is assigned only when the FPS string has changed, which avoids touching the UI
        /// text every frame.
        /// </summary>
        void LateUpdate()
        {
            if (fpsText.text != FPSDisplay.current_fps)
                fpsText.text = FPSDisplay.current_fps;
        }
        #endregion

        /// <summary>
        /// Called whenever any of the four quality sliders changes. It re-tunes shaders first, then
        /// default material colors.
        /// </summary>
        public static void AdjustDisplayQuality()
        {
            SceneLoader.Get<Materials>().AdjustShadersForQuality();
            SceneLoader.Get<Materials>().AdjustDefaultMaterialColors();
        }
    }
}
