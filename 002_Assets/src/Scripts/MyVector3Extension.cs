/*
 * A spatial hash and two small vector helpers. Vector3Bag scales each key by INV_EPSILON, rounds
 * it to a grid cell and stores values in nested x, y and z dictionaries, where each cell holds a
 * linked list of nodes. Add goes through NearestKey, _GetLastDictionary and _InsertNode. EnumItems
 * floors the query and walks the 2x2x2 block of cells around it. The extension classes add a
 * perpendicular vector, clamped segment projection and a determinant sign test.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using System.Linq;


namespace VRSketch4 {

    public class Vector3Bag<T>
    {
        class Node
        {
            public Vector3 key;
            public T value;
            public Node next;
        }

        public const float EPSILON = 1e-05f;

        private const float INV_EPSILON = 1f / EPSILON;

        /// <summary>
        /// Keys are the cell indices held as floats, not world coordinates.
        /// </summary>
        Dictionary<float, Dictionary<float, Dictionary<float, Node>>> contents
                                                = new Dictionary<float, Dictionary<float, Dictionary<float, Node>>>();
        Vector3 NearestKey(Vector3 key)
        {
            key.x = Mathf.Round(key.x * INV_EPSILON);
            key.y = Mathf.Round(key.y * INV_EPSILON);
            key.z = Mathf.Round(key.z * INV_EPSILON);
            return key;
        }

        Vector3 FloorKey(Vector3 key)
        {
            key.x = Mathf.Floor(key.x * INV_EPSILON);
            key.y = Mathf.Floor(key.y * INV_EPSILON);
            key.z = Mathf.Floor(key.z * INV_EPSILON);
            return key;
        }

        /// <summary>
        /// Creates any missing x or y level, so only Add uses it. EnumItems uses TryGetValue
        /// instead, which keeps lookups from adding empty dictionaries.
        /// </summary>
        Dictionary<float, Node> _GetLastDictionary(Vector3 key)
        {
            Dictionary<float, Dictionary<float, Node>> x;
            if (!contents.TryGetValue(key.x, out x))
                contents[key.x] = x = new Dictionary<float, Dictionary<float, Node>>();

            Dictionary<float, Node> y;
            if (!x.TryGetValue(key.y, out y))
                x[key.y] = y = new Dictionary<float, Node>();

            return y;
        }

        Node _GetNode(Dictionary<float, Node> last_dict, float z)
        {
            Node node;
            last_dict.TryGetValue(z, out node);
            return node;
        }

        void _InsertNode(Dictionary<float, Node> last_dict, float z, Node new_node)
        {
            // Puts the cell's current head, or null, into new_node.next before replacing it. The
            // new node is prepended, and duplicate keys are kept.
            last_dict.TryGetValue(z, out new_node.next);
            last_dict[z] = new_node;
        }

        public void Add(Vector3 key, T value)
        {
            var nearest_key = NearestKey(key);
            var last_dict = _GetLastDictionary(nearest_key);
            // The unrounded key is stored, so EnumItems returns the exact position that was added.
            _InsertNode(last_dict, nearest_key.z, new Node { key = key, value = value });
        }

        public void Clear()
        {
            contents.Clear();
        }

        public IEnumerable<T> EnumValues(Vector3 key)
        {
            return EnumItems(key).Select(kv => kv.Value);
        }

        public IEnumerable<KeyValuePair<Vector3, T>> EnumItems(Vector3 key)
        {
            // Flooring and then trying offsets 0 and 1 covers every cell a nearby point could
            // round to. For example, x = 1.5e-5 floors to 1, so cells 1 and 2 are searched. A
            // stored x = 1.2e-5 rounds to 1 and is found. Results are not filtered by distance.
            var floor_key = FloorKey(key);
            for (int dx = 0; dx < 2; dx++)
            {
                Dictionary<float, Dictionary<float, Node>> c2;
                if (contents.TryGetValue(floor_key.x + dx, out c2))
                {
                    for (int dy = 0; dy < 2; dy++)
                    {
                        Dictionary<float, Node> c3;
                        if (c2.TryGetValue(floor_key.y + dy, out c3))
                        {
                            for (int dz = 0; dz < 2; dz++)
                            {
                                Node node;
                                if (c3.TryGetValue(floor_key.z + dz, out node))
                                {
                                    for (; node != null; node = node.next)
                                        yield return KeyValuePair.Create(node.key, node.value);
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    public static class MyVector3Extension
    {
        public static Vector3 Perpendicular(this Vector3 v)
        {
            // For a unit vector with |y| < .5, x or z must be non-zero, so (z, 0, -x) is non-zero.
            // Its dot product with v is xz - zx = 0. Otherwise y is non-zero, and (y, -x, 0) is
            // used. The result is not normalized.
            if (System.Math.Abs(v.y) < .5)
                return new Vector3(v.z, 0, -v.x);
            return new Vector3(v.y, -v.x, 0);
        }

        public static Vector3 ProjectOnSegment(this Vector3 v, Vector3 p1, Vector3 p2)
        {
            var p1_p2 = p2 - p1;
            var dot = Vector3.Dot(v - p1, p1_p2);
            // A degenerate segment with p1 == p2 gives dot 0 and returns p1 here, before
            // Vector3.Project runs.
            if (dot <= 0)
                return p1;
            if (dot >= p1_p2.sqrMagnitude)
                return p2;
            return Vector3.Project(v - p1, p1_p2) + p1;
        }
    }

    public static class Matrix4x4Extensions
    {
        public static bool NegativeDet(this Matrix4x4 mat)
        {
            //Calculate the determinant
            Vector3 Row1, Row2, Row3, CrossRow;
            // Unity indexes fields as m[row][col], so these are matrix columns despite the names.
            Row3.x = mat.m02; Row3.y = mat.m12; Row3.z = mat.m22;   // Z axis
            Row2.x = mat.m01; Row2.y = mat.m11; Row2.z = mat.m21;   // Y axis
            Row1.x = mat.m00; Row1.y = mat.m10; Row1.z = mat.m20;   // X axis
            CrossRow = Vector3.Cross(Row3, Row2);
            // Dot(Cross(c2, c1), c0) is the negated determinant of the upper 3x3. Identity gives
            // -1, so the result is false. Scale (-1, 1, 1) gives 1, so the result is true.
            float Det = Vector3.Dot(CrossRow, Row1);

            return Det > 0;
        }
    }

};  // namespace VRSketch4
