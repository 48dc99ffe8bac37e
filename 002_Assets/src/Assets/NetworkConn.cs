/*
 * Listens on a fixed loopback TCP port for one local peer at a time. Each physics step it drains
 * that peer's queued commands and dispatches them by name to the model, selection, materials,
 * layers, scenes and dialogs. A load runs as clearmodel, then entities, materials and textures,
 * then modelcomplete and texturescomplete; the flush callback set up in CmdClearModel then calls
 * ModelIsNowLoaded, which clears model_is_updating and runs the actions DoWhenNotUpdating
 * deferred. local_conn and cloud_conn are the shared state that outgoing operations and position
 * updates go through, and ShutdownConn drops both before any new connection is installed.
 */
using BaroqueUI;
using HtmlAgilityPack;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VRSketch4.Dialog;
using VRSketchCloud;
using VRSketchTutorial;
using Debug = UnityEngine.Debug;
using Valve.VR;

namespace VRSketch4 {
public partial class NetworkConn : MonoBehaviour
{
    //VERSION ZONE
    //VERSION ZONE
    //VERSION ZONE
    //NEW VERSION

    public const string VRSKETCH_VERSION = "19.0.0";     //version of the client SketchUp extension and this Unity build
    /// <summary>
    /// Sent to the peer in KMyWindow on connect, and compared with the id carried by each
    /// clearmodel command.
    /// </summary>
    public const int    RB_VERSION_ID    = 190000;       //version id of the client SketchUp extension, for verification purposes

    //VERSION ZONE END
    //VERSION ZONE END
    //VERSION ZONE END

    public O_HeadSetAndController ghostHeadset;
    public O_HeadSetAndController ghostController;
    public O_Geometry o_geometry;
    
    public LessonManager1 lessonManager;
    public CloudNetworking cloudNetworkingPrefab;
    public MultiPlayer multiPlayerPrefab;
    
    /// <summary>
    /// Signature of the closure returned by GetThreadedOperationExecuter, which forwards one object
    /// and its optional raw payload to a captured connection.
    /// </summary>
    public delegate void OperationExecuter(object obj, byte[] rawdata);
    
    public const bool LISTEN_LOCAL = true;
    public const bool LISTEN_CLOUD = true;

    public const string PLATFORM = "win64";

    /// <summary>
    /// Default base for LoadRemoteModel when no base_url is passed; a setconfig command named
    /// cloud_server replaces it with names[0].
    /// </summary>
    public string cloud_base_url = "https://cloud.example";

    private Model model;
    /// <summary>
    /// Starts true, so position updates and deferred actions wait until the first load completes;
    /// CmdClearModel and CmdStartUpdate set it again and ModelIsNowLoaded clears it.
    /// </summary>
    private bool model_is_updating = true;
    /// <summary>
    /// Slot indices into done_updating, one per kind of deferred work; _DU_TOTAL is the slot count.
    /// </summary>
    const int DU_FEEDBACK = 0, DU_SELECTION = 1, DU_REUPDATE = 2, DU_CHANGELAYERS = 3, DU_STARTPOINTCLOUD = 4, _DU_TOTAL = 5;
    /// <summary>
    /// Holds at most one pending action per slot, so a second DoWhenNotUpdating call for the same
    /// slot during an update replaces the first rather than queueing behind it.
    /// </summary>
    private Action[] done_updating = new Action[_DU_TOTAL];
    /// <summary>
    /// -1 means no feedback removal is pending; CmdCancelWait sets it and the deferred removal
    /// resets it to -1.
    /// </summary>
    int feedback_id = -1;

    /// <summary>
    /// Rearmed on every full clearmodel and fired once loading finishes in ModelIsNowLoaded.
    /// </summary>
    StatEvent initial_model_stat_event;

    TcpListener         listener   = null;
    /// <summary>
    /// The single active command source; FixedUpdate reads commands only from it, and every
    /// replacement goes through ShutdownConn first.
    /// </summary>
    LocalThreadConnection local_conn   = null;
    public long sketchup_version { get; private set; }
    /// <summary>
    /// Filled from the id of the clearmodel command, the same value checked against RB_VERSION_ID,
    /// and compared in CheckRubyVersion.
    /// </summary>
    public long ruby_version { get; private set; }
    public float model_load_time { get; private set; }
    /// <summary>
    /// Non-null while a cloud model is being viewed; IsConnectedForEdits is false for as long as it
    /// is set.
    /// </summary>
    CloudNetworking     cloud_conn = null;
    /// <summary>
    /// A seconds value of zero means no load time is being measured; ModelIsNowLoaded zeroes it
    /// after logging.
    /// </summary>
    BaroqueUI.Timed.Time model_load_start_time;
    /// <summary>
    /// First history entry of the last clearmodel; a repeat of the same non-null id only clears
    /// geometry instead of resetting the whole scene.
    /// </summary>
    string temporary_model_id;

    VideoReaderWriter video = null;
    /// <summary>
    /// Shared sequence number for Log lines; the unexpected-command warning reuses the last value
    /// so it matches the preceding log line.
    /// </summary>
    static int _COUNT = 0;

    /// <summary>
    /// Opens the loopback listener before anything else, then registers SerializePosition as the
    /// controller serialize event and applies skybox, warehouse and occlusion settings.
    /// </summary>
    void Start()
    {
        model = SceneLoader.Get<Model>();

        try
        {
            listener = new TcpListener(System.Net.IPAddress.Loopback, 17352);
            listener.Start();
        }
        catch (SocketException e)
        {
            // A null listener makes FixedUpdate skip accepting, so the app keeps running without a
            // local peer; the error box is shown from a background thread.
            listener = null;
            BkgndThread.Start(() => MessageBox.Show($"Error setting up connection on loopback port {17352}\n\n{e}", "VR Sketch"));
        }

        
        // From here on, every serialize event of the tool UI drives SerializePosition, which sends
        // position updates.
        SceneLoader.Get<ToolSelectionUI>().SetUpdateEvent(ToolSelectionUI.UpdateEventNum.SERIALIZE, SerializePosition);

        SkyboxPicker.LoadFromRegistry();
        if (SkyboxPicker.AlwaysHideWarehouse) TableauChanger.UpdateTableau(TableauChanger.Tableau.Outside);
        CustomWarehouse.LoadFromRegistry(false);
        AddAmplifyOcclusion.Setup();
        foreach (var cam in Baroque.GetAllCameras()) cam.useOcclusionCulling = false;
    }

    /// <summary>
    /// Returns true, and shows a red toolbar box unless a message box is already visible, when the
    /// system headset type matches the one model this check names; otherwise false.
    /// </summary>
    bool HardwareTooOld()
    {
        if (OVRPlugin.GetSystemHeadsetType() == OVRPlugin.SystemHeadset.Oculus_Quest) {
            if (!VRSketch4.Dialog.MessageBoxDialog.IsMessageBoxVisible)
                VRSketch4.Dialog.MessageBoxDialog.OpenInToolbar("Quest 1 no longer supported", VRSketch4.Dialog.MessageBoxDialog.RED,
                              "You need to force your Quest 1 to install the version 17 of VR Sketch.  For details and the reason, see:\nhttps://cloud.example/quest1",
                              null, null, true, null);
            return true;
        }
        return false;
    }
    
    /// <summary>
    /// Prefixes each message with a running counter so related lines can be matched in the log.
    /// </summary>
    void Log(string msg)
    {
        Debug.Log($"[{_COUNT}] {msg}");
        _COUNT++;
    }

    /// <summary>
    /// Stops accepting, shuts down both connections and clears temporary files before the process
    /// is killed at the end.
    /// </summary>
    void OnApplicationQuit()
    {
        if (listener != null) listener.Stop();
        ShutdownConn();
        WarehouseData.ClearTemporaryStorage();
        CustomWarehouse.RemoveOldFile();
        Process.GetCurrentProcess().Kill();
    }

    public enum RecordOrPlay
    {
        None,
        Record,
        RecordPausedBlink1,
        RecordPausedBlink2,
        Play,
        DonePlaying
    }

    public RecordOrPlay IsRecordingOrPlayingVideo()
    {
        return RecordOrPlay.None;
    }

    public void StopVideo() { }
    
    /// <summary>
    /// Drops the local and cloud connections, clears the main download-stats flag only when a local
    /// connection existed, and schedules a settings page refresh.
    /// </summary>
    public void ShutdownConn()
    {
        StopVideo();

        if (local_conn != null) { local_conn.Shutdown(); local_conn = null; DownloadStats.show_main = false; }
        if (cloud_conn != null) { cloud_conn.Shutdown(); cloud_conn = null;                             }
        
        SceneLoader.OneShotEvent(SettingsDialog.RefreshCurrentPage);
    }

    /// <summary>
    /// Installs a non-socket binary connection as local_conn next to the cloud connection; the
    /// constructor used here disables the version check and picks up a collaboration session.
    /// </summary>
    public void AcceptedCloudConnection(IBinaryConnection local_binary_conn, CloudNetworking cloud_conn, bool early_message_mode)
    {
        ShutdownConn();
        local_conn = new LocalThreadConnection(local_binary_conn, early_message_mode);
        this.cloud_conn = cloud_conn;
        DownloadStats.show_main = true;
    }

    /// <summary>
    /// Called only after Pending() is true, so AcceptSocket returns at once; the new socket
    /// replaces any current connection.
    /// </summary>
    void AcceptNewConnection()
    {
        try
        {
            Socket socket = listener.AcceptSocket();
            Log("Accepted connection from " + socket.RemoteEndPoint);
            // Shutting down first keeps only one connection alive, so commands from an older peer
            // stop being read.
            ShutdownConn();
            local_conn = new LocalThreadConnection(socket);
            
            //WE ALSO SEND THE HANDLE OF THE TOPLEVEL TKINTER WINDOW, IF AVAILABLE
            local_conn.SendObj(new KMyWindow(){ hwnd = MessageBox.GetMyWindow(), vrsketch_version = RB_VERSION_ID }, null); //NOT qcmd() BECAUSE WE WANT IMMEDIATE SENDING

            // Socket connections hide the main download stats, whereas AcceptedCloudConnection
            // shows them.
            DownloadStats.show_main = false;
        }
        catch (SocketException e)
        {
            Debug.LogWarning("Newly accepted connection error: " + e);
        }
    }

    /// <summary>
    /// Accepts at most one new peer per step, then processes every command already queued before
    /// the step ends.
    /// </summary>
    private void FixedUpdate()
    {
        if (listener != null && listener.Pending())
            AcceptNewConnection();

        // Re-checks local_conn each pass because a disconnected command calls ShutdownConn, which
        // nulls it and ends the loop.
        while (local_conn != null)
        {
            var command = local_conn.GetCommand();
            if (command == null) {
                break;
            }
            ProcessIncomingLocalCommand(local_conn, command);
        }

        if (video != null) video.DoFixedUpdate();
    }

    /// <summary>
    /// Deferred until no update is running; an empty id list with null path and materials starts an
    /// update that the following flush recomputes.
    /// </summary>
    public void HideRestOfModelSettingChanged()
    {
        DoWhenNotUpdating(DU_REUPDATE, () => {
            if (local_conn != null && model.geometry != null)
            {
                int[] id_list = new int[0];
                model.StartUpdate(id_list, null, null);
                model.geometry.bkgnd_thread.RFlush(orient_anim_only: false);
            }
        });
    }
    
    /// <summary>
    /// Does nothing unless cloud layers were enabled by a layers command; otherwise pushes the
    /// current layer set to the background thread before the recompute.
    /// </summary>
    public void ChangeVisibleLayers()
    {
        DoWhenNotUpdating(DU_CHANGELAYERS, () => {
            if (model.cloud_layers) {
                model.geometry.bkgnd_thread.RSetLayersForCloud(model.all_layers);
                
                //force complete recompute
                int[] id_list = new int[0];
                model.StartUpdate(id_list, null, null);
                model.geometry.bkgnd_thread.RFlush(orient_anim_only: true);
            }
        });
    }

    void LogCommand(QCommand command, bool from_cloud)
    {
    }

    /// <summary>
    /// Runs when a flush has finished: completes either the first load or a later update, then
    /// drains the deferred actions.
    /// </summary>
    void ModelIsNowLoaded(bool orient_anim_only=false)
    {
        model_is_updating = false;
        // True only during the initial load, which hides the wait animation, activates tools and
        // applies the initial scale and stats.
        if (SceneLoader.Get<CreateBase>().IsLoadingModel())
        {
            SceneLoader.Get<WaitAnimation>().HideWaitAnimation();
            SceneLoader.Get<CreateBase>().DoneLoadingModel();
            SceneLoader.Get<ToolSelectionUI>().StartupActivate();
            SceneLoader.Get<SplashScreen>().CompleteLoadingModel();

            model.frameAroundGroups = SettingsRendering.GetOptionGroupsFrame();

            //set the initial model scale
            if (model.initial_scale == 0.0f) SceneLoader.OneShotEvent( () => {
                var telep = new Model.TeleportingBackToWarehouse(){ fadeout_time = 0.0f, telep_back = false };
                telep.Start();
            });

            initial_model_stat_event.Fire("model load");
            model.geometry.bkgnd_thread.EmitModelStats();

            // Computes load time from the timestamp set in CmdClearModel; e.g. start at 12.0 s and
            // now at 15.5 s gives 3.5.
            if (model_load_start_time.seconds != 0)
            {
                model_load_time = (float)(BaroqueUI.Timed.time - model_load_start_time);
                Debug.Log($"Model loaded in {model_load_time} seconds");
                model_load_start_time.seconds = 0;
            }

            SceneLoader.OneShotEvent(SettingsDialog.RefreshCurrentPage);
            // Forces a full selection update after the initial load even if the flush was
            // orientation-only.
            orient_anim_only = false;
            SceneLoader.Get<VSM_VRSketch>().RecomputeIncremental();
        }
        else
        {
            // The warehouse check runs only for full updates, not orientation or animation
            // flushes.
            if (!orient_anim_only) model.WarehouseDisappearsIfHighlyOutOfBounds();
            SceneLoader.Get<VSM_VRSketch>().RecomputeIncremental();
        }

        SceneLoader.Get<Selection>().UpdateComplete(orient_anim_only);
        // Slots run in index order: feedback, selection, re-update, layers, point cloud.
        for (int index=0; index<done_updating.Length; index++) {
            if (done_updating[index] != null) {
                // Clearing first means that if the action stores a new action in the same slot,
                // the new one survives instead of being wiped afterwards.
                Action tmp = done_updating[index];      //next line sets done_updating[index] to null before invoking tmp
                done_updating[index] = null;
                tmp();
            }
        }

        model.ChangeHoleInGround();
    }

    /// <summary>
    /// Resets all per-model state for a new load and wires the background-thread callbacks to this
    /// connection.
    /// </summary>
    void CmdClearModel(LocalThreadConnection local_conn, Vector3d[] min_max, float initial_scale=0.0f, int num_cdef_estimates=1, bool tutorial=false, long sketchup_version=0, long ruby_version=0)
    {
        lessonManager.StopTutorial();
        // Removes a leftover cloud networking object only when no cloud model is being viewed, so
        // a cloud session that feeds this local connection survives.
        if (cloud_conn == null) RemoveCloudNetworking();

        this.sketchup_version = sketchup_version;
        this.ruby_version = ruby_version;

        // Marks the model as updating so deferred actions and position sends wait for the load's
        // flush.
        model_is_updating = true;
        model.SetupEmptyModel(min_max, initial_scale, tutorial);

        SceneLoader.Get<CustomizeController>().StartCustomizing();
        SceneLoader.Get<SplashScreen>().ShowSplashScreen(num_cdef_estimates, local_conn.mp_session);
        SceneLoader.Get<NoteLines>().ClearNoteLines();
        SceneLoader.Get<PointCloudStarter>().ClearPointCloud();
        SettingsRendering.AdjustDisplayQuality();
        SceneLoader.Get<CustomSceneData>().ClearCustomSceneData();

        // The background thread reports only Flush; the callback then polls once per OneShotEvent
        // until the first large sketch has stopped waiting.
        model.geometry.bkgnd_thread.progress               = (msg, orient_anim) => {
                                                                 Debug.Assert(msg == "Flush");
                                                                 Action wait_flush = null;
                                                                 wait_flush = () => {
                                                                     var geometry = model.geometry;
                                                                     if (geometry == null) return;
                                                                     // Re-schedules itself while flushing is pending;
                                                                     // once done, it completes the load only if the
                                                                     // connection captured here is still the current one,
                                                                     // so a stale load is ignored.
                                                                     if (geometry.large_sketches[0].WaitingToFlush)
                                                                         SceneLoader.OneShotEvent(wait_flush);
                                                                     else if (this.local_conn == local_conn) ModelIsNowLoaded(orient_anim);
                                                                 };
                                                                 SceneLoader.OneShotEvent(wait_flush);
                                                             };

        // Refresh requests go to the connection that started this load; cdefs without an id are
        // skipped.
        model.geometry.bkgnd_thread.refresh_cdef = (cdef) => { if (cdef.cdef_id.HasValue) local_conn.SendObj(new KRefreshCDef(){ id=cdef.cdef_id.Value}, null); };

        ExecuteOp.RemoveBlinkingGameObjects(0);
        
        // The load time is reset and the start stamped; ModelIsNowLoaded reads both.
        model_load_time = 0;
        model_load_start_time = BaroqueUI.Timed.time;
    }

    void CmdCustomSceneData(string name, byte[] rawdata)
    {
        SceneLoader.Get<CustomSceneData>().SetCustomSceneData(name, rawdata);
    }

    void CmdMaterials(string[] material_names, Matrix4x4d edit_transform)
    {
        model.SetEditTransform(edit_transform);
        SceneLoader.Get<Materials>().SetNames(material_names);
    }

    /// <summary>
    /// Null undo history and group path become empty arrays before use; the model's current
    /// materials are passed along so the update can map them.
    /// </summary>
    void CmdStartUpdate(Matrix4x4d axes_transform, int[] id_list, double[] path_group_id=null, string[] undo_history=null, int undone_ops=0)
    {
        model.SetAxesTransform(axes_transform);
        if (undo_history == null) undo_history = new string[0];
        model.SetUndoHistory(undo_history, undone_ops);
        if (path_group_id == null) path_group_id = new double[0];

        //To start the update, we need to build a list of the materials that we have.
        SourceMaterial[] all_model_materials = SceneLoader.Get<Materials>().GetAllModelMaterials();
        model.StartUpdate(id_list, path_group_id, all_model_materials);

        // Set after StartUpdate, so actions deferred from here wait for the next flush.
        model_is_updating = true;
    }

    /// <summary>
    /// Hands one definition to the background thread and advances the splash progress by one
    /// received cdef.
    /// </summary>
    void CmdSetEntities(int cdef_id, byte[] rawdata, Vector3d[] bounds_estimate=null, int flags=0, string name=null, QDynComp[] dyncomps=null)
    {
        model.geometry.bkgnd_thread.RSetEntities(cdef_id, rawdata, bounds_estimate, flags, name, dyncomps);
        SceneLoader.Get<SplashScreen>().ProgressReceiveCDef();
    }

    /// <summary>
    /// Flushes everything received so far, which triggers the progress callback and then
    /// ModelIsNowLoaded.
    /// </summary>
    void CmdModelComplete(int num_textures = 0)
    {
        model.geometry.bkgnd_thread.RFlush(orient_anim_only: false);
        SceneLoader.Get<SplashScreen>().CompleteReceivedAllCDefs(num_textures);
    }

    /// <summary>
    /// Sets up material readers for the given directories, marks textures complete and ends early
    /// message mode on the local connection.
    /// </summary>
    void CmdTexturesComplete(string[] skm_directories=null)
    {
        LocalFilesSkmReader.Initialize(skm_directories);
        RemoteSkmReader.Initialize();
        MaterialSkmContent.ClearCache();

        model.geometry.textures_complete = true;
        SceneLoader.Get<SplashScreen>().CompleteReceivedAllTextures();
        if (local_conn != null) local_conn.StopEarlyMessageMode();
    }

    /// <summary>
    /// An id of 0 pins feedback_id to 0; otherwise a larger id raises it, unless it is already 0.
    /// From -1, ids 5 then 3 leave 5; after a 0, later ids are ignored until the deferred removal
    /// resets it.
    /// </summary>
    void CmdCancelWait(int command_id)
    {
        if (command_id == 0) feedback_id = command_id;
        else if (feedback_id != 0 && command_id > feedback_id) feedback_id = command_id;
            
        DoWhenNotUpdating(DU_FEEDBACK, () => {
            ExecuteOp.RemoveBlinkingGameObjects(feedback_id);
            feedback_id = -1;
        });
    }
    
    /// <summary>
    /// Dispatches one command by its cmd string; nothing is returned, and unknown names only log a
    /// warning.
    /// </summary>
    void ProcessIncomingLocalCommand(LocalThreadConnection local_conn, QCommand command)
    {
        // A command with no name carries raw remote player position data for the collaboration
        // session.
        if (String.IsNullOrEmpty(command.cmd))
        {
            local_conn.ReceiveRemotePlayerPosition(command._rawdata);
        }
        else if (command.cmd == "mouse") {
            var mouse_reporter = SceneLoader.Get<MouseReporter>();
            // A missing vector means the mouse left the view; otherwise it lists 3D points to
            // report.
            if (command.v == null) {
                mouse_reporter.MouseInactive();
            }
            else {
                mouse_reporter.MouseActive(QCommand.Vec3dList(command.v));
            }
        }
        else
        {
            LogCommand(command, cloud_conn != null);
            switch (command.cmd)
            {
                case "clearmodel":
                    // The first history entry identifies a temporary model; a repeat of the same
                    // id only clears geometry and skips the full reset.
                    var new_temporary_model_id = (command.history != null && command.history.Length > 0) ? command.history[0] : null;
                    if (new_temporary_model_id != null && new_temporary_model_id == temporary_model_id) {
                        model.geometry.bkgnd_thread.RClearGeometry();
                        return;
                    }
                    temporary_model_id = new_temporary_model_id;
                    // The version box appears only when the id differs from RB_VERSION_ID, falls
                    // outside -19999..-10000 and the connection checks versions; e.g. -15000
                    // passes silently while 180000 warns.
                    if (command.id != RB_VERSION_ID && (command.id > -10000 || command.id < -19999) && local_conn.check_version) {
                        SceneLoader.OneShotEvent( () =>
                                                          MessageBoxDialog.OpenMessageBoxDialog (null, "Version mismatch", MessageBoxDialog.RED,
                                                                                                 $"This is VR Sketch {VRSKETCH_VERSION} (code {RB_VERSION_ID}). But the internal version of the SketchUp extension " +
                                                                                                 $"is {command.id}. Please close and restart VR Sketch.")
                                                );
                    }

                    // v[0] is the cdef estimate count and is read unconditionally, v[1] nonzero
                    // means tutorial, v[2] is the other version value and v[3] the initial scale;
                    // the command id becomes ruby_version.
                    CmdClearModel(local_conn, QCommand.Vec3dList(command.transform), (command.v.Length > 3) ? (float)command.v[3] : 0.0f,
                                              (int)command.v[0], command.v.Length > 1 && command.v[1] != 0, (command.v.Length > 2 ? (long)command.v[2] : 0), command.id);
                    // Rearmed after the reset so it fires once when this load finishes.
                    initial_model_stat_event.Rearm();
                    break;
                case "setentities":
                    // A missing or empty v gives flags 0.
                    CmdSetEntities(command.id, command._rawdata, QCommand.Vec3dList(command.transform), command.v == null || command.v.Length == 0 ? 0 : (int)command.v[0],
                                                                                                       command.name, command.dyncomp);
                    break;
                case "addentities":
                    model.geometry.bkgnd_thread.RAddEntities(command.id, command._rawdata, QCommand.Vec3dList(command.transform), command.name, command.dyncomp);
                    break;
                case "auto_transform_cdefs_done":
                    // Starts an update with no ids, then flushes so the auto-transformed
                    // definitions are recomputed.
                    model.geometry.bkgnd_thread.RStartUpdate(new int[0], command.v, null, null);
                    model.geometry.bkgnd_thread.RFlush(orient_anim_only: false);
                    break;
                case "remove_cdefs":
                    model.geometry.bkgnd_thread.RRemoveCDefs(command.id_list);
                    break;
                case "modelcomplete":
                    CmdModelComplete((int)command.v[0]);
                    break;
                case "cancelwait":
                    CmdCancelWait(command.id);
                    break;
                case "texturescomplete":
                    CmdTexturesComplete(command.names);
                    break;
                case "updatecomplete":
                    model.geometry.bkgnd_thread.RFlush(orient_anim_only: false);
                    break;
                case "custom_scene_data":
                    CmdCustomSceneData(command.name, command._rawdata);
                    break;
                case "teleport":
                    model.TeleportCommand(command.v, null);
                    break;
                case "setconfig":
                    // The cloud_server setting changes only the base URL here; every other setting
                    // goes to the model together with whether a cloud model is being viewed.
                    if (command.name == "cloud_server") {
                        cloud_base_url = command.names[0];
                    }
                    else {
                        model.SetConfig(command.name, command.v, command.names, null, cloud_conn != null);
                    }
                    break;
                case "start_update":
                    CmdStartUpdate(QCommand.Matrix(command.transform), command.id_list, command.v, command.history, command.undone_ops);
                    break;
                case "materials":
                    CmdMaterials(command.names, QCommand.Matrix(command.transform));
                    break;
                case "material":
                    //goes to our local material manager
                    SceneLoader.Get<Materials>().ImportMaterial(command);
                    break;
                case "texture":
                    SceneLoader.Get<Materials>().ImportTexture(command);
                    SceneLoader.Get<SplashScreen>().ProgressReceiveTexture();
                    break;
                case "selection":
                    // Deferred until the update finishes, so the selection refers to the updated
                    // geometry.
                    DoWhenNotUpdating(DU_SELECTION, () => SceneLoader.Get<Selection>().SetSelection(command.id_list, QCommand.Vec3dList(command.v)));
                    break;
                case "shadow_info":
                    model.SetShadowAndFogInfoFromNetwork(command.v, command.transform);
                    break;
                case "select_mat":
                    model.materials.TryReplaceMaterialByName(command.name);
                    break;
                case "new_mat":
                    MaterialBaseContent.GotMsgNewMat(command.name);
                    break;
                case "components":
                    SettingsComponents.UpdateComponentList(command);
                    break;
                case "component_thumbnail":
                    SettingsComponents.UpdateComponentThumbnail(command);
                    break;
                case "notes":
                    SceneLoader.Get<NoteLines>().SetNoteLines(command.notes, command._rawdata);
                    break;
                case "notes_delta":
                    SceneLoader.Get<NoteLines>().SetNoteLinesDelta(command, command._rawdata);
                    break;
                case "found_faces":
                    T_Pencil.got_msg_found_faces = true;
                    break;
                case "scenes":
                    // Rebuilds the scene list from names alone; locations and hidden layers arrive
                    // later through set_scene.
                    model.all_scenes.Clear();
                    foreach (var scene_name in command.names)
                        model.all_scenes.Add(new Model.Scene() { name = scene_name });
                    SettingsScenes.UpdatedSceneList();
                    break;
                case "set_scene":
                    // Only the upper bound is checked before writing into the scene.
                    if (command.id < model.all_scenes.Count)
                    {
                        model.all_scenes[command.id].v_location = command.v;
                        model.all_scenes[command.id].hidden_layers = command.id_list;
                    }
                    break;
                case "layers":
                    // One layer per name, with visibility taken from bit 0 of the matching id_list
                    // entry, so id_list needs at least as many entries as names.
                    var layers = new Model.Layer[command.names.Length];
                    for (var index=0; index<command.names.Length; index++)
                    {
                        bool is_visible = (command.id_list[index] & 1) != 0;
                        layers[index] = new Model.Layer()
                        {
                            name = command.names[index],
                            self_visible = is_visible,
                            default_visible = is_visible
                        };
                    }
                    // Each history entry encodes one folder; the expanded state of existing
                    // folders is kept by matching entity ids.
                    if (command.history != null) {
                        var expanded_folders = new HashSet<int>(SettingsLayers.EnumLayerFolders()
                                                                              .Where(fld => fld.expanded)
                                                                              .Select(fld => fld.entity_id));
                        var found_fld_entity_id = new Dictionary<int, Model.LFolder>();
                        foreach (var encoded_folder in command.history) {
                            // Entry format is ids, an optional trailing '!', a colon, then the
                            // name: "7,3,0,2!:Walls" is folder 7 under folder 3, holding layers 0
                            // and 2, hidden by default.
                            var soul = encoded_folder.Split(new char[]{':'}, 2);
                            if (soul.Length != 2)
                                continue;

                            var self_visible = !soul[0].EndsWith("!");
                            var ids = soul[0].TrimEnd('!').Split(',').Select(s => {
                                int i;
                                // Unparsable ids become -1, which never matches a layer index and
                                // finds no parent.
                                if (!Int32.TryParse(s, out i))
                                    i = -1;
                                return i;
                            }).ToArray();

                            // Needs at least a folder id and a parent id; entries without them are
                            // skipped.
                            if (ids.Length < 2)
                                continue;
                            
                            var folder_id = ids[0];
                            // A parent is found only if it appeared earlier in the list; otherwise
                            // the folder sits at the top level.
                            found_fld_entity_id.TryGetValue(ids[1], out Model.LFolder parent);
                            var folder = new Model.LFolder() {
                                name = soul[1],
                                folder = parent,
                                self_visible = self_visible,
                                default_visible = self_visible,
                                entity_id = folder_id,
                                expanded = expanded_folders.Contains(folder_id)
                            };
                            found_fld_entity_id[folder_id] = folder;

                            // Entries after the first two are layer indices; out-of-range ones are
                            // ignored.
                            for (var ix = 2; ix < ids.Length; ix++) {
                                var layer_ix = ids[ix];
                                if (layer_ix >= 0 && layer_ix < layers.Length)
                                    layers[layer_ix].folder = folder;
                            }
                        }
                    }
                    
                    model.all_layers = layers;
                    
                    // A positive v[0] turns cloud layers on and pushes the layers to the
                    // background thread; this command never turns them off.
                    if (command.v != null && command.v.Length >= 1 && command.v[0] > 0) {
                        model.cloud_layers = true;
                        model.geometry.bkgnd_thread.RSetLayersForCloud(layers);
                    }

                    SettingsLayers.UpdatedLayerList();
                    
                    break;
                case "debug":
                    Debug.Log($"net debug: {command.name}");
                    break;
                case "start_tutorial":
                    lessonManager.StartTutorial(command.id);
                    break;
                case "start_tutorial_video":
                    lessonManager.StartTutorialVideo(command._rawdata);
                    break;
                case "load_remote_model":
                    var load_model_url = command.name;
                    LoadRemoteModel(load_model_url, null);
                    break;
                case "model_filename":
                    model.filename = command.name;
                    break;
                case "model_filename_save":
                    // Codes: 0 save failed, 1 saved, -1 ask for confirmation then save through the
                    // select tool, -2 saving disabled; other codes do nothing.
                    switch (command.id)
                    {
                        case 0: ShowMessageBox("Error", true, $"Failed to save file '{command.name}'"); break;
                        case 1: model.filename = command.name;
                                SceneLoader.Get<TextOnController>().SetText(TextOnController.Usage.Temporary, "saved"); break;
                        case -1: ShowMessageBox("Save model...", false, $"This model will be saved in the file\n{command.name}", null,
                                                                    ctrl => T_Select.ExecuteSave(command.name)); break;
                        case -2: ShowMessageBox("Error", true, $"File saving is disabled in SketchUp"); break;
                    }
                    break;
                case "skm_loaded":
                    RemoteSkmReader.CommandSkmLoaded(command);
                    break;
                case "point_cloud":
                    // Deferred so the point cloud starts only after the current update is done; it
                    // is also told whether this is a socket connection.
                    DoWhenNotUpdating(DU_STARTPOINTCLOUD, () => SceneLoader.Get<PointCloudStarter>().CommandPointCloud(command, RealLocalConnection));
                    break;
                case "point_cloud_data":
                    SceneLoader.Get<PointCloudStarter>().CommandPointCloudData(command);
                    break;
                case "recdata":
                    var audio_recorder = PopupDialogsContainer.GetDialog<AudioDlgPlayer>();
                    // Recording data is dropped when no audio dialog is open.
                    if (audio_recorder != null) {
                        audio_recorder.RecDataCommand(command);
                    }
                    break;
                case "text_on_controller":
                    // Fewer than two names shows name as temporary controller text; otherwise
                    // names[0] is the box title and names[1] its text.
                    if (command.names == null || command.names.Length < 2) SetErrorTextOnController(command.name);
                         else ShowMessageBox(command.names[0], false, command.names[1]);
                    break;
                case "private_warehouse_reply":
                    WarehouseData.PrivateSearchResult.CommandReply(command);
                    break;
                case "disconnected":
                    // Shutting down here also ends the FixedUpdate command loop.
                    ShutdownConn();
                    Log("Lost connection");
                    break;
                
                default:
                    // Uses the counter of the last Log line, since Log increments after writing.
                    Debug.LogWarning($"[{_COUNT-1}] Unexpected local command: {command.cmd}");
                    break;
            }
        }
    }

    /// <summary>
    /// Finds any CloudNetworking in the scene and destroys its object.
    /// </summary>
    void RemoveCloudNetworking()
    {
        var cn = FindObjectOfType<CloudNetworking>();
        if (cn != null && cn) DestroyExtensions.DestroyGameObject(cn.gameObject);
    }

    /// <summary>
    /// Either switches a running collaboration session to a new code or instantiates a fresh cloud
    /// networking object that loads the URL.
    /// </summary>
    public void LoadRemoteModel(string url, string base_url=null)
    {
        if (base_url == null) base_url = cloud_base_url;

        // URLs with the multiedit: prefix skip the validity check; other URLs must pass it against
        // the base URL.
        if (!url.StartsWith("multiedit:") && !CloudNetworking.IsValidRemoteModel(base_url, url))
        {
            Debug.LogError("not a valid remote model url: "+url);
            return;
        }

        // The old connection and cloud object are dropped before the new load starts.
        ShutdownConn();
        RemoveCloudNetworking();

        if (url.StartsWith("multiedit:")) {
            //We already have a collab network running, we just ask the current CollabCode
            //to reactivate itself as needed.
            var collab_code = UnityEngine.Object.FindObjectOfType<CollabCode>();
            if (collab_code == null) {
                //VR Sketch was booted straight into a MultiEdit link.  We should show the
                //collab screen, but because of where this is called, the other path to show
                //the collab screen doesn't work.
                SceneLoader.Get<SplashScreen>().ShowCollabScreenNote(true);
                collab_code = UnityEngine.Object.FindObjectOfType<CollabCode>();
                Debug.Assert(collab_code != null);
            }
            
            // The rest of the URL after the prefix is passed as the session code; e.g.
            // "multiedit:abc" yields "abc".
            var code_guid = url.Substring("multiedit:".Length);
            //we wanna change a collab session in progress!
            collab_code.SendCodeFromNetworkConn(code_guid);
        }
        else {
            // A new instance per load; its connection later arrives through
            // AcceptedCloudConnection.
            CloudNetworking net = Instantiate(cloudNetworkingPrefab);
            net.LoadRemoteModel(base_url, url);
        }
    }

    /// <summary>
    /// Skips sending while the model is updating; video updates run regardless.
    /// </summary>
    private void SerializePosition(Controller[] controllers)
    {
        if (!model_is_updating)
            SendPositionUpdate();

        if (video != null) video.DoPositionUpdate();
    }

    ActivityDetector activity_detector;

    /// <summary>
    /// Sends only over connections that are set and not disconnected, then pings the activity
    /// detector.
    /// </summary>
    private void SendPositionUpdate()
    {
        if (local_conn  != null && !local_conn .IsDisconnected()) local_conn .SendPositionUpdate();
        if (cloud_conn  != null && !cloud_conn .IsDisconnected()) cloud_conn .SendPositionUpdate();

        activity_detector.Ping();
    }

    /// <summary>
    /// Returns true only when the list was sent; an empty list returns false with no message, and
    /// without report_errors failures are silent.
    /// </summary>
    public bool ExecuteOperations(List<object> descriptions, bool report_errors=true)
    {
        if (descriptions.Count == 0) return false;
        else if (local_conn != null && !local_conn.IsDisconnected()) {
            local_conn.SendObjs(descriptions);
            return true;
        }
        else if (!report_errors) return false;

        string msg;
        // The message tells a dropped connection apart from never having one.
        if (local_conn != null && local_conn.IsDisconnected()) msg = "Lost\nSkUp";
        else msg = "No\nEdits";
        SceneLoader.Get<TextOnController>().SetText(TextOnController.Usage.Temporary, msg);
        return false;
    }    

    /// <summary>
    /// Captures the connection current at this call, so the closure keeps targeting it even after
    /// local_conn is replaced, and sends nothing once it reports disconnected.
    /// </summary>
    public OperationExecuter GetThreadedOperationExecuter()
    {
        LocalThreadConnection l_conn = local_conn;
        
        return (object obj, byte[] rawdata) =>
        {
            if (l_conn != null && !l_conn.IsDisconnected()) l_conn.SendObj(obj, rawdata);
        };
    }

    /// <summary>
    /// The text is set through OneShotEvent rather than immediately.
    /// </summary>
    public static void SetErrorTextOnController(string text)
    {
        SceneLoader.OneShotEvent( () => SceneLoader.Get<TextOnController>().SetText(TextOnController.Usage.Temporary, text));
    }

    public static void ReportGenericNetworkError()
    {
        string error = "Network\nError";
        SetErrorTextOnController(error);
    }

    /// <summary>
    /// Sends a single object straight away; false means no live local connection.
    /// </summary>
    public bool ExecuteDirectOperation(object op, byte[] rawdata=null)
    {
        if (local_conn != null && !local_conn.IsDisconnected()) {
            local_conn.SendObj(op, rawdata);
            return true;
        }
        return false;
    }

    public void SendWarning(string html_text)
    {
        List<object> operations = new List<object>() {
            new KWarning() { html_text = html_text }
        };
        ExecuteOperations(operations);
    }

    /// <summary>
    /// Requires a live local connection, no cloud model, and a false entry in the model's allowed
    /// actions.
    /// </summary>
    public bool IsConnectedForEdits()
    {
        return local_conn != null && !local_conn.IsDisconnected() && cloud_conn == null &&  !model.allowed_actions[13];
    }

    public bool IsConnectedRemotely()
    {
        return cloud_conn != null && !cloud_conn.IsDisconnected();
    }

    public bool IsViewingCloudModel()
    {
        return cloud_conn != null;
    }

    public void CloudExecuteOperations(List<object> operations)
    {
        if (IsConnectedRemotely()) cloud_conn.CloudExecuteOperations(operations);
    }

    /// <summary>
    /// Reports the local connection's collaboration session, or null when there is no live
    /// connection.
    /// </summary>
    public bool IsConnectedCollaboratively(out MultiPlayerNetworking mp_session)
    {
        mp_session = (local_conn == null || local_conn.IsDisconnected()) ? null : local_conn.mp_session;
        return mp_session != null;
    }

    /// <summary>
    /// Prefers the local collaboration session over the cloud connection, and succeeds only if the
    /// chosen one has a multiplayer object.
    /// </summary>
    public bool IsConnectedMultiplayer(out IMultiPlayerNetworking mpnet)
    {
        if (IsConnectedCollaboratively(out MultiPlayerNetworking mp_session)) mpnet = mp_session;
        else if (IsConnectedRemotely()) mpnet = cloud_conn;
        else mpnet = null;
        return mpnet != null && mpnet.GetMultiPlayer() != null;
    }
    
    /// <summary>
    /// Runs the action now when idle; during an update it stores it in its slot for
    /// ModelIsNowLoaded.
    /// </summary>
    void DoWhenNotUpdating(int index, Action act)
    {
        if (model_is_updating) done_updating[index] = act;
        else act();
    }

    /// <summary>
    /// ruby_version is 0 until a clearmodel sets it, so any positive requirement fails before then
    /// and shows an error box.
    /// </summary>
    public bool CheckRubyVersion(long req_ruby_version)
    {
        if (ruby_version >= req_ruby_version) return true;

        ShowMessageBox("Error", true, $"This command cannot be completed because the 'VR Sketch' extension inside SketchUp is too old.");
        return false;
    }

    /// <summary>
    /// Null when no coroutine is running; ShowMessageBox creates it and starts the coroutine
    /// together.
    /// </summary>
    Queue<Action> pending_message_boxes;

    IEnumerator ShowNextPendingMessageBoxes()
    {
        while (true) {
            // Yields before checking, so the box enqueued in the same event is in the queue at the
            // first check.
            yield return null;

            if (pending_message_boxes.Count == 0) {
                // Resetting to null lets the next ShowMessageBox start a new coroutine.
                pending_message_boxes = null;
                yield break;
            }

            // Shows one box per frame at most, and only while none is visible and no update runs.
            if (!MessageBoxDialog.IsMessageBoxVisible && !model_is_updating) pending_message_boxes.Dequeue().Invoke();
        }
    }

    /// <summary>
    /// Queues the box through OneShotEvent; boxes then open one after another in call order.
    /// </summary>
    public void ShowMessageBox(string title, bool is_red, string text, Action<Controller, bool> click_yes_no = null,
                               Action<Controller> click_ok = null, bool force_non_modal=false, string force_ok_text_with_cancel=null)
    {
        SceneLoader.OneShotEvent( () => {
                                            if (pending_message_boxes == null) {
                                                pending_message_boxes = new Queue<Action>();
                                                StartCoroutine(ShowNextPendingMessageBoxes());
                                            }

                                            pending_message_boxes.Enqueue(() => MessageBoxDialog.OpenInToolbar(title, is_red ? MessageBoxDialog.RED : MessageBoxDialog.BLACK, 
                                                                                                                text, click_yes_no, click_ok, force_non_modal, force_ok_text_with_cancel) );
        });
    }

    /// <summary>
    /// True only for connections built from an accepted socket.
    /// </summary>
    public bool RealLocalConnection {
        get => local_conn?.real_local_connection == true;
    }
}
}
