/*
 * Hosts several PageDlg pages behind a column of tab buttons, showing one page at a time.
 * ActivatePageNumber recreates every tab button from the active or inactive prefab, then shows the
 * chosen page, runs its PreparePanel and hides the others one frame later. The static
 * last_visited_page carries the choice across dialog instances, and the static helpers find the
 * open dialog to fetch or refresh a page.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace VRSketch4.Dialog
{
    public class SettingsDialog : MonoBehaviour
    {
        public float buttonsX;
        public float buttonsYFirst, buttonsYStep;
        public Transform settingsBtnActive, settingsBtnInactive;
        public Text titleText;
        public PageDlg[] allPages;

        Transform[] settings_buttons;
        /// <summary>
        /// Static, so a newly opened dialog returns to the last page shown.
        /// </summary>
        static int last_visited_page = 0;

        void Start()
        {
            // Skipped if a page was already activated before Start, for example through
            // ActivatePage.
            if (settings_buttons == null)
            {
                foreach (PageDlg page in allPages)
                    page.gameObject.SetActive(false);
                ActivatePageNumber(last_visited_page);
            }
        }

        void ActivatePageNumber(int page_number)
        {
            // Includes inactive objects. Without a canvas nothing is built.
            var cr = GetComponentInChildren<PopupDialogCanvas>(true);
            if (cr == null) return;
            // Buttons are placed from the canvas's left edge. With width 400 and buttonsX 30, x is
            // -170, and each index moves y by buttonsYStep.
            float halfwidth = (cr.transform as RectTransform).rect.width * 0.5f;

            if (settings_buttons == null)
                settings_buttons = new Transform[allPages.Length];

            for (int i = 0; i < settings_buttons.Length; i++)
            {
                Transform setbtn = settings_buttons[i];
                if (setbtn != null)
                {
                    // Every button is rebuilt, so the chosen index gets the active prefab and the
                    // rest get the inactive one.
                    setbtn.gameObject.DestroyGameObject();
                    settings_buttons[i] = null;
                }

                var prefab = i == page_number ? settingsBtnActive : settingsBtnInactive;
                setbtn = Instantiate(prefab, cr.transform);
                settings_buttons[i] = setbtn;

                setbtn.localPosition = new Vector3(buttonsX - halfwidth,
                                                   buttonsYFirst + i * buttonsYStep,
                                                   0);
                setbtn.localRotation = Quaternion.identity;
                setbtn.localScale = Vector3.one;
                setbtn.GetComponentInChildren<Text>().text = allPages[i].pageName;
                // Copied so each listener opens its own page, not the loop's final index.
                int pagenum = i;
                setbtn.GetComponentInChildren<ButtonWithTransition>().onClick.AddListener(delegate
                {
                    ActivatePageNumber(pagenum);
                });

                _HideOrShowPanel(allPages[i], i == page_number);
            }
            last_visited_page = page_number;
        }

        void _HideOrShowPanel(PageDlg page, bool active)
        {
            page.pageActive = active;
            if (active)
            {
                titleText.text = page.pageName;
                page.gameObject.SetActive(true);
                page.PreparePanel();
            }
            else
            {
                // pageActive is already false at this point, so RefreshPage skips the page during
                // the frame before it is deactivated.
                StartCoroutine(_Activate(page, active));
            }
        }

        System.Collections.IEnumerator _Activate(PageDlg page, bool active)
        {
            yield return null;
            page.gameObject.SetActive(active);
        }

        /// <summary>
        /// Returns the page even when it is inactive. Returns null when no SettingsDialog is open.
        /// </summary>
        public static T GetPage<T>() where T : PageDlg
        {
            SettingsDialog dlg = PopupDialogsContainer.GetDialog<SettingsDialog>();
            if (dlg == null)
                return null;
            return dlg.GetComponentInChildren<T>(true);
        }

        public void ActivatePage<T>() where T : PageDlg
        {
            for (int i = 0; i < allPages.Length; i++)
            {
                if (allPages[i] is T)
                {
                    ActivatePageNumber(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Re-runs PreparePanel only while that page is the shown one.
        /// </summary>
        public static void RefreshPage<T>() where T : PageDlg
        {
            T page = GetPage<T>();
            if (page != null && page.pageActive)
                page.PreparePanel();
        }

        /* These two Refresh?Page() functions are very different.  DO NOT MERGE
         * THEM INTO ONE WITH DEFAULT ARGUMENT T=whatever_is_current_page() !!
         *
         * RefreshPage<T> refreshes the T page regardless of whether it is current.
         * RefreshCurrentPage re-opens the last page I was looking at. */

        public static void RefreshCurrentPage()
        {
            SettingsDialog dlg = PopupDialogsContainer.GetDialog<SettingsDialog>();
            if (dlg != null)
                dlg.ActivatePageNumber(last_visited_page);
        }
    }
}
