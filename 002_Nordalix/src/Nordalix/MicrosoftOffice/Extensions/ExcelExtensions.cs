/*
 * Compares two Excel ranges as single cells: same reference is true, a null or multi-cell side is
 * false, otherwise row and column must both match.
 */
using Microsoft.Office.Interop.Excel;
using System;

namespace Nordalix.MicrosoftOffice.Extensions
{
    internal static class ExcelExtensions
    {
        public static bool IsSameCell(this Range left, Range right)
        {
            if (ReferenceEquals(left, right)) return true;
            if (left == null || right == null) return false;
            if (left.Count != 1 || right.Count != 1) return false;
            return left.Row == right.Row && left.Column == right.Column;
        }
    }
}
