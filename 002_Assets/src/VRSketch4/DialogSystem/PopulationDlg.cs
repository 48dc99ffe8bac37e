using UnityEngine;

namespace VRSketch4
{
    /* A dialog whose content is made of items created in code under a content RectTransform. */
    public class PopulationDlg : MonoBehaviour
    {
        /* removes every item from 'content' (the items are gone at once for the code that refills it) */
        public static void DestroyContent(Transform content)
        {
            for (int i = content.childCount - 1; i >= 0; i--)
            {
                GameObject child = content.GetChild(i).gameObject;
                child.SetActive(false);
                child.transform.SetParent(null, false);
                Destroy(child);
            }
        }
    }
}
