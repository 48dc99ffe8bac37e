// Stand-in for BaroqueUI.KeyboardClicker (the maker's VR UI library, written from its callers): the characters
// typed by a key of the VR keyboard, given by its PC scan code (set 1), for the US layout (no AltGr characters,
// no dead keys). Unknown keys give "".
using System.Collections.Generic;
using UnityEngine;

namespace BaroqueUI
{
    public class KeyboardClicker : MonoBehaviour
    {
        /* scan code -> unshifted, shifted */
        static readonly Dictionary<int, string[]> s_us = Build();

        static Dictionary<int, string[]> Build()
        {
            var d = new Dictionary<int, string[]>();
            void Row(int first, string plain, string shifted)
            {
                for (int i = 0; i < plain.Length; i++)
                    d[first + i] = new string[] { plain[i].ToString(), shifted[i].ToString() };
            }
            Row(2, "1234567890-=", "!@#$%^&*()_+");
            Row(16, "qwertyuiop[]", "QWERTYUIOP{}");
            Row(30, "asdfghjkl;'`", "ASDFGHJKL:\"~");
            Row(43, "\\zxcvbnm,./", "|ZXCVBNM<>?");
            Row(57, " ", " ");
            Row(86, "\\", "|");
            return d;
        }

        /* next_scancode/next_shift: the key typed after a dead key (none on the US layout: then it's ignored) */
        public static string GetCharsFromKeys(int scancode, bool shift, bool altGr, int next_scancode = 0, bool next_shift = false)
        {
            if (altGr || !s_us.TryGetValue(scancode, out string[] chars))
                return "";
            return chars[shift ? 1 : 0];
        }
    }
}
