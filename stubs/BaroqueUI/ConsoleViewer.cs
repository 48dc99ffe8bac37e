// Stand-in for BaroqueUI.ConsoleViewer (the maker's VR UI library, written from its callers): the in-VR log
// console panel. The callers only find it and hide it; Debug.Log goes to standard output in the stand-in.
using UnityEngine;

namespace BaroqueUI
{
    public class ConsoleViewer : MonoBehaviour
    {
    }
}
