/*
 * Tracks which tool index one controller has selected and turns it into a live tool through the
 * selection UI. ActivateTool looks the tool up and calls SwitchToToolOnController only when it
 * differs from the last tool switched to. ForceSwitching clears that memory, so the next
 * activation switches even to the same tool. Selection changes go to Sentry as breadcrumbs.
 * Initialize must run first, because the other methods use tsel_ui and ctrl.
 */
using System;

namespace VRSketch4
{
    public class ToolController
    {
        public int selected_tool { get; private set; }

        public ToolSelectionUI tsel_ui;
        public BaroqueUI.Controller ctrl;
        public ToolBase tool;
        public ToolBase prev_tool;

        public void Initialize(ToolSelectionUI tsel_ui, BaroqueUI.Controller ctrl)
        {
            this.tsel_ui = tsel_ui;
            this.ctrl = ctrl;
            selected_tool = 0;
        }

        public void ActivateTool()
        {
            tool = tsel_ui.GetTool(selected_tool);
            // Skipping the switch when the tool is unchanged lets this run repeatedly without
            // re-switching every time.
            if (tool != prev_tool)
            {
                prev_tool = tool;
                tool.SwitchToToolOnController(ctrl);
            }
        }

        public void ForceSwitching()
        {
            prev_tool = null;
        }

        public void DeactivateTool()
        {
            // Any running operation is cancelled before the reference is dropped. prev_tool is
            // kept, so reactivating the same tool later does not switch again.
            Cancel();
            tool = null;
        }

        public void Cancel()
        {
            if (tool != null)
                tool.Cancel();
        }

        public override string ToString()
        {
            return string.Format("[ToolController {0} {1}]", selected_tool, tool);
        }

        public void SetSelectedTool(int index, string tool_name)
        {
            if (selected_tool != index)     /* don't report if it's the same */
            {
                selected_tool = index;
                ReportTool(ctrl, tool_name);
            }
        }

        public static void ReportTool(BaroqueUI.Controller ctrl, string tool_name)
        {
            Sentry.SentrySdk.AddBreadcrumb(String.Format("Tool{0}: {1}",
                                                         ctrl.index, tool_name));
        }

        public ToolBase GetSelectedTool()
        {
            return tsel_ui.GetTool(selected_tool);
        }
    }
}
