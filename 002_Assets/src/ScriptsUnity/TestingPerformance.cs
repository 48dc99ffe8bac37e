/*
 * Declares an empty MonoBehaviour component with no fields or behaviour.
 */
using UnityEngine;

namespace VRSketch4
{
    public class TestingPerformance : MonoBehaviour
    {
    }
}
