using System;
using System.Collections;
using System.Windows.Controls;

/// <summary>
/// Natural-order comparer: digit runs compare as numbers, other runs as ordinal-culture strings, so
/// "Unit9" sorts before "Unit10".
/// </summary>
public class AlphanumComparatorFast : IComparer
{
    public int Compare(object x, object y)
    {
        // Accept only strings; anything else (e.g. ListViewItem/ListBoxItem)
        // compares as equal, with no chance of exception.
        string s1 = x as string;
        if (s1 == null)
        {
            return 0;
        }
        string s2 = y as string;
        if (s2 == null)
        {
            return 0;
        }

        int len1 = s1.Length;
        int len2 = s2.Length;
        int marker1 = 0;
        int marker2 = 0;

        // Walk through two the strings with two markers.
        while (marker1 < len1 && marker2 < len2)
        {
            char ch1 = s1[marker1];
            char ch2 = s2[marker2];

            // Some buffers we can build up characters in for each chunk.
            char[] space1 = new char[len1];
            int loc1 = 0;
            char[] space2 = new char[len2];
            int loc2 = 0;

            // Walk through all following characters that are digits or
            // characters in BOTH strings starting at the appropriate marker.
            // Collect char arrays.
            do
            {
                space1[loc1++] = ch1;
                marker1++;

                if (marker1 < len1)
                {
                    ch1 = s1[marker1];
                }
                else
                {
                    break;
                }
            } while (char.IsDigit(ch1) == char.IsDigit(space1[0]));

            do
            {
                space2[loc2++] = ch2;
                marker2++;

                if (marker2 < len2)
                {
                    ch2 = s2[marker2];
                }
                else
                {
                    break;
                }
            } while (char.IsDigit(ch2) == char.IsDigit(space2[0]));

            // If we have collected numbers, compare them numerically.
            // Otherwise, if we have strings, compare them alphabetically.
            string str1 = new string(space1);
            string str2 = new string(space2);

            int result;

            // Numeric compare only when both chunks start with a digit; a digit chunk against a
            // letter chunk falls to string comparison.
            if (char.IsDigit(space1[0]) && char.IsDigit(space2[0]))
            {
                // Compared as digit text without leading zeros, so a run of any length orders by
                // value: the longer run is the larger number, and runs of equal length compare
                // digit by digit.
                string thisNumericChunk = new string(space1, 0, loc1).TrimStart('0');
                string thatNumericChunk = new string(space2, 0, loc2).TrimStart('0');
                result = thisNumericChunk.Length != thatNumericChunk.Length
                    ? thisNumericChunk.Length.CompareTo(thatNumericChunk.Length)
                    : string.CompareOrdinal(thisNumericChunk, thatNumericChunk);
            }
            else
            {
                result = str1.CompareTo(str2);
            }

            if (result != 0)
            {
                return result;
            }
        }
        // All chunks matched. The string with characters left over sorts last ("A01" before
        // "A1b"); when both ran out, the shorter string sorts first: "A1" before "A01".
        int leftOver = (len1 - marker1) - (len2 - marker2);
        return leftOver != 0 ? leftOver : len1 - len2;
    }
}
