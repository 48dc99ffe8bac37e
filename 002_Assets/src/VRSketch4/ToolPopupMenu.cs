/*
 * Builds the popup menu shown when a controller's menu button is pressed for its current tool.
 * Hover selections are kept per controller in a shared static array, reached through
 * GetAdditionalData. AddHoverSelection fills them and ClearHoverSelections empties them. For edit
 * tools, the directly editable ones become common edit commands. ActionMenuClick then stacks
 * command groups separated by separators.
 */
using System.Collections.Generic;
using System.Linq;

namespace VRSketch4
{
    public static class ToolPopupMenu
    {
        /// <summary>
        /// Indexed per controller and filled through GetAdditionalData, so entries for controllers
        /// never used can stay null.
        /// </summary>
        static List<Selection.Select>[] hover_selections;   // per-controller

        public static void ClearHoverSelections()
        {
            // The array itself is null until some controller has added a hover selection.
            if (hover_selections != null)
                foreach (List<Selection.Select> sel in hover_selections)
                    if (sel != null)
                        sel.Clear();
        }

        public static void AddHoverSelection(BaroqueUI.Controller ctrl, Selection.Select closest)
        {
            ctrl.GetAdditionalData(ref hover_selections).Add(closest);
        }

        /// <summary>
        /// Appends lst2 after lst1, with a separator only when both are non-empty. For example, [a]
        /// plus [b,c] gives [a, sep, b, c].
        /// </summary>
        static void MergeBelow(List<PopupMenuItem> lst1, IEnumerable<PopupMenuItem> lst2)
        {
            if (System.Linq.Enumerable.Any(lst2))
            {
                if (lst1.Count > 0)
                    lst1.Add(PopupMenuItem.separator);
                lst1.AddRange(lst2);
            }
        }

        /// <summary>
        /// Prepends lst2, with a separator after it only if lst1 already had items. For example,
        /// [x] with [p,q] gives [p,q,x]; count 3 &gt; 2, so a separator goes at index 2, giving
        /// [p,q,sep,x].
        /// </summary>
        static void MergeAbove(List<PopupMenuItem> lst1, IEnumerable<PopupMenuItem> lst2)
        {
            int cnt2 = lst2.Count();
            if (cnt2 > 0)
            {
                lst1.InsertRange(0, lst2);
                if (lst1.Count > cnt2)
                    lst1.Insert(cnt2, PopupMenuItem.separator);
            }
        }

        static void AddCommandsForRecordOrPlay(List<PopupMenuItem> all_cmds)
        {
        }

        static void AddCommandsForCloudNetworking(BaroqueUI.Controller ctrl, List<PopupMenuItem> all_cmds)
        {
            var nc = SceneLoader.Get<NetworkConn>();
            VRSketchCloud.IMultiPlayerNetworking imp;
            if (nc.IsConnectedMultiplayer(out imp))
            {
                var mp = imp.GetMultiPlayer();
                // "mute" is shown checked while no voice data is sent, and clicking it flips that
                // flag.
                MergeAbove(all_cmds, new PopupMenuItem[] {
                    new PopupMenuItem("mute", PopupMenuItem.CheckedIf(mp.IsSendingVoiceData == false),
                        () => { mp.IsSendingVoiceData = !mp.IsSendingVoiceData; },
                        "when you are muted,\nother people cannot hear you"),
                });
            }
        }

        public static void ActionMenuClick(BaroqueUI.Controller controller, ToolBase tool)
        {
            if (tool == null || !tool.EnableMenuButton())
                return;

            List<PopupMenuItem> all_cmds;
            if (tool.IsEditTool())
            {
                all_cmds = ToolBase.FindTool<T_Select>().PrepareCommonMenuOptionsForAnyEditTool(
                    from item in controller.GetAdditionalData(ref hover_selections)
                    where item.IsDirectlyEditable()
                    select item);
            }
            else
            {
                all_cmds = new List<PopupMenuItem>();
            }

            IEnumerable<PopupMenuItem> tool_cmds = tool.ToolMenuCommands(controller);
            // A tool returning null means no menu appears at all, even when other groups would
            // have commands.
            if (tool_cmds == null)
                return;           /* BaroqueUI does not accept empty menus */
            MergeBelow(all_cmds, tool_cmds);

            var cmds2 = new List<PopupMenuItem>();
            T_SectionPlane.AddSectionPlaneCommands(cmds2);
            T_TapeMeasure.AddGuidePointCommands(cmds2);
            // MergeAbove prepends, so later calls land higher. The final order, top to bottom, is
            // mute, section/guide commands, edit commands, tool commands, then video stop.
            MergeAbove(all_cmds, cmds2);

            if (PhotoImageFrame.video_recording != null)
                MergeBelow(all_cmds, PhotoImageFrame.StopVideoMenuCommands());

            AddCommandsForCloudNetworking(controller, all_cmds);
            AddCommandsForRecordOrPlay(all_cmds);

            if (all_cmds.Count == 0)
                all_cmds.Add(new PopupMenuItem("<i>no options</i>", null, null));      /* BaroqueUI does not accept empty menus */

            Dialog.PopupMenu.ShowPopup(controller, all_cmds, 0, false);
        }
    }
}
