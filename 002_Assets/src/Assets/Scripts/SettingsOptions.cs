/*
 * Holds the user's tool and movement options as static fields, each read from MessageBox's
 * registry by string key the first time a getter asks and cached after that. Stored values are
 * integer strings; missing or unparsable ones fall back to a default. PreparePanel copies the
 * cached values into the page's toggles, sliders and dropdown, then attaches listeners. Those
 * listeners update the cache and write the new value back with WriteRegistryLazy. Continuous
 * movement and walk-through-walls share one integer of bit flags, whose first read can also queue
 * a welcome message.
 */
using UnityEngine;
using UnityEngine.UI;
using BaroqueUI;

namespace VRSketch4.Dialog {
public class SettingsOptions : PageDlg {
    public Slider toolboxSizeSlider;
    public Text toolboxSizeText;
    public Toggle toolboxFixedToggle;
    public Toggle toolboxScaleOrRotateToggle;
    public Toggle toolboxShowAllTools;
    public Toggle toolboxContinuousMovement;
    public Toggle toolboxWalkThroughWalls;
    public Dropdown toolboxTurnAngle;
    public SliderWithText snapSlider;
    public Text snapSliderText;
    public Toggle roundAlongAxesToggle;


    /// <summary>
    /// Zero stands for "not yet read" here, unlike the nullable fields below.
    /// </summary>
    private static int option_toolbox_size;
    private static bool? option_toolbox_fixed = null;
    private static bool? option_restrict_scale_or_rotate = null;
    private static bool? option_show_all_tools = null;
    private static int? option_continuous_movement = null;
    private static int? option_turn_angle = null;
    private static int? option_snap_scale_mm = null;
    private static bool? option_snap_round_distance = null;

    public static float GetToolboxSize() {
        // A stored "0" parses to 0 and is returned as 0, but it leaves the field unread, so the
        // registry is read again on every call.
        if (option_toolbox_size == 0) {
            string setting = MessageBox.ReadRegistry("unity_toolbox_size", "");
            if (setting == "" || !int.TryParse(setting, out option_toolbox_size))
                option_toolbox_size = 100;
        }
        // Stored as a percentage: 100 (the default) gives 1.0, 150 gives 1.5.
        return option_toolbox_size * 0.01f;
    }

    public static bool GetToolboxFixed() {
        if (option_toolbox_fixed == null) {
            string setting = MessageBox.ReadRegistry("unity_toolbox_fixed", "");
            int value;
            // True only for a non-empty string parsing to a nonzero integer; "abc" or "0" give
            // false.
            option_toolbox_fixed = (setting != "" && int.TryParse(setting, out value) && value != 0);
        }
        return option_toolbox_fixed.Value;
    }

    public static bool GetRestrictScaleOrRotateOption() {
        if (option_restrict_scale_or_rotate == null) {
            string setting = MessageBox.ReadRegistry("unity_restrict_scale_or_rotate", "");
            int value;
            option_restrict_scale_or_rotate = (setting != "" && int.TryParse(setting, out value) && value != 0);
        }
        return option_restrict_scale_or_rotate.Value;
    }

    public static bool GetShowAllToolsOption() {
        if (option_show_all_tools == null) {
            string setting = MessageBox.ReadRegistry("unity_show_all_tools", "");
            int value;
            option_show_all_tools = (setting != "" && int.TryParse(setting, out value) && value != 0);
        }
        return option_show_all_tools.Value;
    }

    public static bool GetContinuousMovementOption() {
        // Bit 1 is continuous movement, bit 2 is walk-through-walls.
        return (GetContinuousMovementOptionFlags() & 1) != 0;
    }
    public static bool GetWalkThroughWallsOption() {
        return (GetContinuousMovementOptionFlags() & 2) != 0;
    }

    private static int GetContinuousMovementOptionFlags() {
        if (option_continuous_movement == null) {
            // During the tutorial both flags read as off, and nothing is cached, so the registry
            // is read once the tutorial is over.
            if (SceneLoader.Get<Model>().tutorial)
                return 0;

            string setting = MessageBox.ReadRegistry("unity_continuous_movement", "");
            // With no stored value, continuous movement defaults to on with walking through walls
            // off, and a welcome message about motion sickness is queued. The message box's
            // callback stores the current flags, which also writes them to the registry.
            if (setting == "") {
                option_continuous_movement = 1;
                SceneLoader.OneShotEvent(() =>
                    SceneLoader.Get<NetworkConn>().ShowMessageBox("Welcome to VR Sketch!", false,
                        "We attempt to give you the most comfortable experience for long " +
                        "sessions.  A notable exception to this rule is 'continuous " +
                        "movements'.  This is an often-requested feature that lets you " +
                        "walk around (joystick up/down, or top/bottom of the touchpad). It " +
                        "is more natural at first try than the alternative: teleporting.\n" +
                        "\n" +
                        "However, it is known to cause motion sickness to some people, either " +
                        "quickly or after a while.  In that case, please take a break, and " +
                        "consider disabling this feature for the best experience.  The option " +
                        "'continuous movement' is in the context menu for the teleport tool " +
                        "(B/Menu button), as well as in the Options page of the settings dialog box.",
                        null, ctrl => SetContinuousMovementOptionFlags(option_continuous_movement.Value), true, "Got it!"));
            }
            else {
                int ivalue;
                // An unparsable value turns both flags off.
                if (!int.TryParse(setting, out ivalue))
                    ivalue = 0;
                option_continuous_movement = ivalue;
            }
        }
        return option_continuous_movement.Value;
    }

    public static void SetContinuousMovementOption(bool value) {
        // Reading first keeps the other bit: flags 3 with value false become 2.
        int flags = GetContinuousMovementOptionFlags();
        if (value)
            flags = flags | 1;
        else
            flags = flags & ~1;
        SetContinuousMovementOptionFlags(flags);
    }

    public static void SetWalkThroughWallsOption(bool value) {
        int flags = GetContinuousMovementOptionFlags();
        if (value)
            flags = flags | 2;
        else
            flags = flags & ~2;
        SetContinuousMovementOptionFlags(flags);
    }

    /// <summary>
    /// Updates the cache, writes the registry lazily, and queues a refresh of the options page,
    /// whose PreparePanel sets the walk-through toggle's interactable state from bit 1.
    /// </summary>
    private static void SetContinuousMovementOptionFlags(int value) {
        option_continuous_movement = value;
        MessageBox.WriteRegistryLazy("unity_continuous_movement", value.ToString());
        SceneLoader.OneShotEvent(() => SettingsDialog.RefreshPage<SettingsOptions>());
    }

    public static int GetJoystickTurnAngleOption() {
        if (option_turn_angle == null) {
            string setting = MessageBox.ReadRegistry("unity_joystick_turn_angle", "");
            int value;
            if (setting == "" || !int.TryParse(setting, out value))
                value = 30;
            option_turn_angle = value;
        }
        return option_turn_angle.Value;
    }

    public static double GetSnapScale() {
        // Converts millimetres to metres: the default 22 mm gives 0.022.
        return GetSnapScaleMm() * .001f;
    }
    public static int GetSnapScaleMm() {
        if (option_snap_scale_mm == null) {
            string setting = MessageBox.ReadRegistry("unity_snapscale", "");
            // Falls back to an older key when the current one is missing.
            if (setting == "")
                setting = MessageBox.ReadRegistry("cfg_snapscale3", "");
            int value;
            if (setting == "" || !int.TryParse(setting, out value))
                value = 22;
            option_snap_scale_mm = value;
        }
        return option_snap_scale_mm.Value;
    }

    public static bool GetSnapRoundDistanceOption() {
        if (option_snap_round_distance == null) {
            string setting = MessageBox.ReadRegistry("unity_snap_round_distance", "");
            int value;
            // Unlike the other boolean options this defaults to true: only a stored zero or
            // negative number turns it off.
            option_snap_round_distance = (setting == "" || !int.TryParse(setting, out value) || value > 0);
        }
        return option_snap_round_distance.Value;
    }


    public override void PreparePanel() {
        // Listeners are removed before setting isOn, so loading the page does not fire them and
        // write the registry; they are added back after.
        toolboxContinuousMovement.onValueChanged.RemoveAllListeners();
        toolboxContinuousMovement.isOn = GetContinuousMovementOption();
        toolboxContinuousMovement.onValueChanged.AddListener(SetContinuousMovementOption);

        toolboxWalkThroughWalls.onValueChanged.RemoveAllListeners();
        // Walking through walls can be changed only while continuous movement is on.
        toolboxWalkThroughWalls.interactable = GetContinuousMovementOption();
        toolboxWalkThroughWalls.isOn = GetWalkThroughWallsOption();
        toolboxWalkThroughWalls.onValueChanged.AddListener(SetWalkThroughWallsOption);

        {
            // Dropdown entries in index order; a chosen index maps back to its angle through this
            // array.
            int[] ANGLES = new int[] { 90, 45, 30, 15, 1, 0 };

            toolboxTurnAngle.onValueChanged.RemoveAllListeners();
            int angle = GetJoystickTurnAngleOption();
            int ANGLE_current = 0;
            // Picks the smallest listed angle not below the stored one: 20 selects index 2 (30),
            // 100 stays at index 0 (90), 0 selects index 5.
            for (int i = 1; i < ANGLES.Length; i++)
                if (angle <= ANGLES[i])
                    ANGLE_current = i;
            toolboxTurnAngle.value = ANGLE_current;
            toolboxTurnAngle.onValueChanged.AddListener(value => {
                option_turn_angle = ANGLES[value];
                MessageBox.WriteRegistryLazy("unity_joystick_turn_angle", option_turn_angle.Value.ToString());
            });
        }

        updateToolBoxSizeText();
        toolboxSizeSlider.onValueChanged.RemoveAllListeners();
        // The slider counts in steps of 5%: 100% shows as 20, and slider value 21 stores 105.
        toolboxSizeSlider.value = GetToolboxSize() * 100f / 5;
        toolboxSizeSlider.onValueChanged.AddListener(value => {
            option_toolbox_size = Mathf.RoundToInt(value * 5.0f);
            updateToolBoxSizeText();
            MessageBox.WriteRegistryLazy("unity_toolbox_size", option_toolbox_size.ToString());
        });

        toolboxFixedToggle.onValueChanged.RemoveAllListeners();
        toolboxFixedToggle.isOn = GetToolboxFixed();
        toolboxFixedToggle.onValueChanged.AddListener(value => {
            option_toolbox_fixed = value;
            MessageBox.WriteRegistryLazy("unity_toolbox_fixed", value ? "1" : "0");
        });

        toolboxScaleOrRotateToggle.onValueChanged.RemoveAllListeners();
        toolboxScaleOrRotateToggle.isOn = GetRestrictScaleOrRotateOption();
        toolboxScaleOrRotateToggle.onValueChanged.AddListener(value => {
            option_restrict_scale_or_rotate = value;
            MessageBox.WriteRegistryLazy("unity_restrict_scale_or_rotate", value ? "1" : "0");
        });

        toolboxShowAllTools.onValueChanged.RemoveAllListeners();
        toolboxShowAllTools.isOn = GetShowAllToolsOption();
        toolboxShowAllTools.onValueChanged.AddListener(value => {
            option_show_all_tools = value;
            MessageBox.WriteRegistryLazy("unity_show_all_tools", value ? "1" : "0");
        });

        updateSnapSliderText();
        snapSlider.onValueChanged.RemoveAllListeners();
        snapSlider.value = fromSnapScale(GetSnapScaleMm());
        snapSlider.onValueChanged.AddListener(value => {
            option_snap_scale_mm = toSnapScale(value);
            updateSnapSliderText();
            // Writes the value just cached, then queues
            // ToolBase.ChangedTopLevelScalePositionRotation after the snap scale changes.
            MessageBox.WriteRegistryLazy("unity_snapscale", GetSnapScaleMm().ToString());
            SceneLoader.OneShotEvent(() => ToolBase.ChangedTopLevelScalePositionRotation());
        });

        roundAlongAxesToggle.onValueChanged.RemoveAllListeners();
        roundAlongAxesToggle.isOn = GetSnapRoundDistanceOption();
        roundAlongAxesToggle.onValueChanged.AddListener(value => {
            option_snap_round_distance = value;
            MessageBox.WriteRegistryLazy("unity_snap_round_distance", value ? "1" : "0");
        });
    }

    void updateToolBoxSizeText() {
        toolboxSizeText.text = Mathf.RoundToInt(GetToolboxSize() * 100f).ToString() + "%";
    }

    internal static float fromSnapScale(int mm)
    {
        // Maps millimetres to slider position, half a step per mm below 30 mm and a fifth above:
        // 22 mm gives 10, 30 mm gives 14, 35 mm gives 15.
        return mm < 30 ? 0.5f * mm - 1f : 0.2f * mm + 8f;
    }
    internal static int toSnapScale(float value)
    {
        // Inverse of fromSnapScale, rounded to whole millimetres: slider 10 gives 22 mm, 15 gives
        // 35 mm, 0 gives 2 mm.
        return Mathf.RoundToInt(value < 15 ? 2f * value + 2f : 5f * value - 40f);
    }
    void updateSnapSliderText()
    {
        // Reads the cached value, so it shows the slider's latest choice before the lazy registry
        // write.
        int mm = GetSnapScaleMm();
        snapSliderText.text = mm.ToString() + "mm";
    }
}

}
