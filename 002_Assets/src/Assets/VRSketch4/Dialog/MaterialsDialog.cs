/*
 * Materials dialog driven by a dropdown of pages. Index 0 is the home page of model spheres, and
 * each higher index is one skm directory from the reader. Start picks a local or remote reader
 * depending on the connection, then a coroutine fills the dropdown once directory names arrive.
 * ChoosePage swaps the two panels and keeps each page's content position in pages_saved_y. Static
 * helpers let other code find the open dialog and refresh it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;


namespace VRSketch4.Dialog
{
    public class MaterialsDialog : MonoBehaviour
    {
        public MaterialSphereContent spheresContent;
        public MaterialSkmContent skmSquaresContent;
        public Dropdown choosePageDropdown;
        public Button buttonHome;
        public GameObject mainHomePanel;
        public GameObject mainSkmPanel;
        public Sprite duplicateIcon;
        public Sprite changeColorIcon;
        public Sprite quickPaletteIcon;

        ISkmReader skm_reader;
        /// <summary>
        /// One slot per dropdown option, resized in PopulateChoosePage; until then only the home
        /// page has a slot.
        /// </summary>
        Vector3[] pages_saved_y = new Vector3[1];
        int prev_active_page;

        private void Start()
        {
            if (SceneLoader.Get<NetworkConn>().RealLocalConnection)
                skm_reader = new LocalFilesSkmReader();
            else
                skm_reader = new RemoteSkmReader();

            mainSkmPanel.SetActive(false);
            StartCoroutine(PopulateChoosePage());
        }

        IEnumerator PopulateChoosePage()
        {
            // Shows the home page at once and disables the dropdown until the directories have
            // loaded.
            ChoosePage(0);
            choosePageDropdown.interactable = false;

            // Relays the reader's yields so this coroutine waits exactly as long as the load.
            foreach (var x in skm_reader.LoadAndWaitDirectoryNames())
                yield return x;

            var options = new List<Dropdown.OptionData>();
            // Keeps the existing first option for home and appends one per directory, so dropdown
            // index n maps to directory n-1.
            options.Add(choosePageDropdown.options[0]);
            foreach (string dir in skm_reader.GetSkmDirNames())
                options.Add(new Dropdown.OptionData(dir));

            choosePageDropdown.options = options;
            pages_saved_y = new Vector3[options.Count];
            choosePageDropdown.interactable = true;
        }

        public void DoClickHome() { choosePageDropdown.value = 0; }

        public void ChoosePage(int value)
        {
            if (value > 0)
            {
                skmSquaresContent.skmFiles = skm_reader.GetSkmFiles(value - 1);
                skmSquaresContent.skm_reader = skm_reader;
                skmSquaresContent.UpdateMatList();
            }

            buttonHome.interactable = value > 0;

            var go_show = (value == 0) ? mainHomePanel : mainSkmPanel;
            var go_hide = (prev_active_page == 0) ? mainHomePanel : mainSkmPanel;
            var content_show = go_show.GetComponentInChildren<MaterialBaseContent>(true).transform;
            var content_hide = go_hide.GetComponentInChildren<MaterialBaseContent>(true).transform;

            // Saves the position of the page being left before prev_active_page is overwritten.
            pages_saved_y[prev_active_page] = content_hide.localPosition;
            prev_active_page = value;

            // Two different skm directories share mainSkmPanel, so switching between them only
            // restores the position. Moving to or from home also swaps panels.
            if (content_hide != content_show)
            {
                go_show.SetActive(true);
                content_hide.position = new Vector3(0, 1000, 0);  // hide it by putting stuff far away
#pragma warning disable CS0618
                SceneLoader.OneShotEvent(() =>
#pragma warning restore CS0618
                {
                    // The old panel is deactivated later, and only if the dropdown still shows
                    // this page, so a quick switch back does not hide the panel now in use.
                    if (choosePageDropdown.value == value)
                        go_hide.SetActive(false);
                });
            }
            // A page never visited gets the zero vector from its fresh slot.
            content_show.localPosition = pages_saved_y[value];
        }

        /// <summary>
        /// Returns false when no dialog is open. Otherwise it returns the content of the page the
        /// dropdown currently shows.
        /// </summary>
        public static bool TryGetMaterialBaseContent(out MaterialBaseContent mbc)
        {
            MaterialsDialog mdialog = PopupDialogsContainer.GetDialog<MaterialsDialog>();
            if (mdialog == null)
            {
                mbc = null;
                return false;
            }
            if (mdialog.choosePageDropdown.value == 0)
                mbc = mdialog.spheresContent;
            else
                mbc = mdialog.skmSquaresContent;
            return true;
        }

        public static void UpdateAllMaterials()
        {
            /* Only update the spheres content here, because Canvas.RendererCanvas()
             * is very slow (it might go into the mode O(n^2) of amount of elements?).
             */
            var mdialog = PopupDialogsContainer.GetDialog<MaterialsDialog>();
            if (mdialog != null)
                mdialog.spheresContent.UpdateMatList();
        }

        public static void UpdateCurrentMaterial()
        {
            if (TryGetMaterialBaseContent(out var mbc))
                mbc.UpdateCurrentMaterial();
        }
    }
}
