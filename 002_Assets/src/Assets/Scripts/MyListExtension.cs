/*
 * Adds stack-style helpers to List<T>: Pop removes and returns the final element, and Last only
 * reads it; both throw on an empty list.
 */
using System.Collections.Generic;

namespace VRSketch4
{
    public static class MyListExtension
    {
        public static T Pop<T>(this List<T> list)
        {
            int index = list.Count - 1;
            T item = list[index];
            list.RemoveAt(index);
            return item;
        }

        public static T Last<T>(this List<T> list)
        {
            return list[list.Count - 1];
        }
    }
}
