/*
 * MarshalUtils copies native arrays passed through COM into managed arrays element by element at
 * the marshalled size, and writes boolean flags back as 4-byte integers.
 * WindowsPasswordComplexityPolicyUtils offers independent string tests for password rules, and
 * each Has test scans the string and returns true at the first match.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace ZenveLin
{
    using Interop = ZenveLin.Interop;

    [ComVisible(false)]
    public static class MarshalUtils
    {
        /// <summary>
        /// Reads count consecutive elements spaced by the marshalled size of T; a count of 0 gives
        /// an empty array without touching ptr, and ptr must point to at least count elements.
        /// </summary>
        public static T[] PtrToArray<T>(IntPtr ptr, uint count)
        {
            var items = new T[count];

            for (var i = 0; i < count; i++)
            {
                // Offsets grow by the marshalled size, e.g. for a 16-byte struct, element 3 starts
                // at byte 48.
                var valuePointer = IntPtr.Add(ptr, i * Marshal.SizeOf(typeof(T)));
                items[i] = (T)Marshal.PtrToStructure(valuePointer, typeof(T));
            }

            return items;
        }

        public static TTo[] PtrToArrayWithConversion<TFrom, TTo>(IntPtr ptr, uint count, Func<TFrom, TTo> convertFunc)
        {
            var items = PtrToArray<TFrom>(ptr, count);
            return items.Select(convertFunc).ToArray();
        }

        public static bool[] PtrToBoolArray(IntPtr ptr, uint count)
        {
            // Any nonzero int counts as true, so both 1 and -1 read as true.
            return PtrToArrayWithConversion<int, bool>(ptr, count, x => x != 0);
        }

        public static Guid[] PtrToGuidArray(IntPtr ptr, uint count)
        {
            return PtrToArrayWithConversion<GarsaviaSharedCode.PInvoke.GuidStruct, Guid>(ptr, count, x => x.ToGuid());
        }

        /// <summary>
        /// Writes items.Length ints at 4-byte steps, 1 for true and 0 for false; ptr must have room
        /// for all of them, which holds in Filter because the array was read from the same pointer.
        /// </summary>
        public static void BoolArrayToPtr(IntPtr ptr, bool[] items)
        {
            for (int i = 0; i < items.Length; i++)
            {
                Marshal.WriteInt32(ptr, i * Marshal.SizeOf(typeof(int)), items[i] ? 1 : 0);
            }
        }
    }

    [ComVisible(false)]
    public static class WindowsPasswordComplexityPolicyUtils
    {
        /// <summary>
        /// An empty string returns false here and in the other Has tests, and a null string throws.
        /// </summary>
        public static bool HasUppercase(string str)
        {
            foreach (var ch in str)
            {
                // char.IsUpper is Unicode-aware, so letters such as É count, not only A to Z.
                if (char.IsUpper(ch))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool HasLowercase(string str)
        {
            foreach (var ch in str)
            {
                if (char.IsLower(ch))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool HasBase10Digit(string str)
        {
            foreach (var ch in str)
            {
                // char.IsDigit accepts any Unicode decimal digit, such as Arabic-Indic digits, not
                // just 0 to 9.
                if (char.IsDigit(ch))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool HasSpecialCharacter(string str)
        {
            foreach (var ch in str)
            {
                // ASCII punctuation only; space, the apostrophe and the backslash are not in the
                // list and do not count.
                switch (ch)
                {
                    case '-':
                    case '!':
                    case '"':
                    case '#':
                    case '$':
                    case '%':
                    case '&':
                    case '(':
                    case ')':
                    case '*':
                    case ',':
                    case '.':
                    case '/':
                    case ':':
                    case ';':
                    case '?':
                    case '@':
                    case '[':
                    case ']':
                    case '^':
                    case '_':
                    case '`':
                    case '{':
                    case '|':
                    case '}':
                    case '~':
                    case '+':
                    case '<':
                    case '=':
                    case '>':
                        return true;
                }
            }

            return false;
        }

        public static bool HasCurrencySymbol(string str)
        {
            foreach (var ch in str)
            {
                if (ch == '€' || ch == '£')
                {
                    return true;
                }
            }

            return false;
        }

        public static bool HasUnicodeCharacter(string str)
        {
            foreach (var ch in str)
            {
                // Counts any UTF-16 code unit above 127, so the € and £ tested by
                // HasCurrencySymbol also match here, as does each half of a surrogate pair.
                if (ch > 127)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A null username or str throws.
        /// </summary>
        public static bool ContainsUsername(string username, string str)
        {
            if (username.Length < 3)
            {
                return false; // don't allow 2-letter usernames to contain random letters in the password
            }

            // Case-insensitive ordinal substring test, e.g. username bob matches password
            // myBOB123.
            if (str.IndexOf(username, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return false;
        }

        public static bool SimilarToDisplayName(string displayName, string str)
        {
            // Splits on the listed separators and tests each piece of 3 or more characters, e.g.
            // Smith, Jo yields Smith, an empty piece and Jo, and only Smith is searched for in
            // str.
            var words = displayName.Split(',', '.', '-', '_', ' ', '#', '\t');
            foreach (var word in words)
            {
                if (word.Length  < 3)
                {
                    continue;
                }

                if (str.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
