/*
 * Scriptable asset that owns at most one displayed point cloud; mesh_config being null means none
 * is shown. CommandPointCloud clears the old cloud, then creates the prefab under the Model with
 * an identity local transform. It picks a local or network reader, applies point budget v[0] and
 * radius v[1], assigns a camera and starts a delayed teleport. CommandPointCloudData forwards
 * incoming data to the current reader and is ignored when no cloud exists.
 */
using BAPointCloudRenderer.CloudController;
using BAPointCloudRenderer.ObjectCreation;
using UnityEngine;

namespace VRSketch4
{
    [CreateAssetMenu(fileName = "PointCloudStarter.asset", menuName = "VRSketch/PointCloudStarter", order=999)]
    public class PointCloudStarter : ScriptableObject
    {
        public Transform modelPointCloudPrefab;
        public GrayTool pointCloudGrayPrefab;

        internal ComputeBufMeshConfiguration mesh_config { get; private set; }

        public void AddGrayTool(ToolSelectionUI tsel_ui)
        {
            GameObject.Instantiate(pointCloudGrayPrefab, tsel_ui.transform);
        }

        public bool IsDisplayingPointCloud()
        {
            return mesh_config != null;
        }
        
        public void ClearPointCloud()
        {
            if (mesh_config != null)
                mesh_config.gameObject.DestroyGameObject();
            mesh_config = null;
        }
        
        public void CommandPointCloud(QCommand command, bool from_local_file)
        {
            ClearPointCloud();

            // An empty name only clears the cloud.
            if (string.IsNullOrEmpty(command.name))
                return;
            // With no camera, nothing is created and mesh_config stays null.
            if (BaroqueUI.Baroque.GetAllCameras().Length == 0)
                return;   /* not yet? */
            
            var pointcloudobj = GameObject.Instantiate(modelPointCloudPrefab, SceneLoader.Get<Model>().transform);
            pointcloudobj.localPosition = Vector3.zero;
            pointcloudobj.localRotation = Quaternion.identity;
            pointcloudobj.localScale = Vector3.one;
            
            mesh_config = pointcloudobj.GetComponent<ComputeBufMeshConfiguration>();
            var pcloud_loader = mesh_config.GetComponent<PointCloudLoader>();
            pcloud_loader.cloudReader = from_local_file
                ? (IPointCloudReader)new PointCloudLocalReader(command.name)
                : (IPointCloudReader)new PointCloudNetworkReader(command.name);

            var dynpoints = mesh_config.GetComponent<DynamicPointCloudSet>();
            dynpoints.pointBudget = (uint)command.v[0];
            mesh_config.pointRadius = (float)command.v[1];

            Camera camm = BaroqueUI.Baroque.GetAllCameras()[0];  /* IIRC always the same, randomly?! */
            dynpoints.userCamera = camm;   /* must do it after the PointCloudLoader.Update, so can't find out easily for itself  */
            // The coroutine runs on the Model because a ScriptableObject cannot start coroutines.
            SceneLoader.Get<Model>().StartCoroutine(TeleportOutOfWarehouse());
        }

        System.Collections.IEnumerator TeleportOutOfWarehouse()
        {
            // Waits 0.2 s, then starts leaving the warehouse with a 0.5 s fade-out.
            yield return new WaitForSeconds(0.2f);
            var tl = new Model.TeleportingOutOfWarehouse
            {
                fadeout_time = 0.5f,
            };
            tl.Start();
        }
        

        public void CommandPointCloudData(QCommand command)
        {
            if (mesh_config == null)
                return;
            // names[0] is the base path, which each network reader matches against its own, and
            // names[1] is the relative path.
            mesh_config.GetComponent<PointCloudLoader>().cloudReader.GotData(
                    command.names[0], command.names[1], command._rawdata);
        }
    }

}
