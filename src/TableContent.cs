/*
 * Holds one table's content for drawing: columns, cell text, colors and per-row flags. Rows and
 * ColumnCount read zero while Text or Columns is null, and Cell returns an empty array instead of
 * null or an exception.
 */
using System;
using GUI = UnityEngine.GUI;
using Color = UnityEngine.Color;
using FontStyle = UnityEngine.FontStyle;
using GUIContent = UnityEngine.GUIContent;
using GUIStyle = UnityEngine.GUIStyle;
using TextAnchor = UnityEngine.TextAnchor;

namespace SelroTra.GTFOCombatPanel
{
    internal sealed class TableContent
    {
        internal PanelColumn[] Columns;
        /// <summary>
        /// Indexed by row, then column, then the cell's strings; a row or cell may be null.
        /// </summary>
        internal string[][][] Text;
        internal Color[,] Colors;
        internal string FieldSeparator;
        internal bool[] Dividers;
        internal ImpactRowKind[] Kinds;
        internal string Figure;

        internal int Rows
        {
            get { return Text == null ? 0 : Text.Length; }
        }

        internal int ColumnCount
        {
            get { return Columns == null ? 0 : Columns.Length; }
        }

        internal string[] Cell(int row, int column)
        {
            if (Text == null || row < 0 || row >= Text.Length)
            {
                return Array.Empty<string>();
            }
            string[][] cells = Text[row];
            // A row shorter than the column count yields an empty cell, e.g. column 3 of a
            // two-cell row.
            return cells == null || column < 0 || column >= cells.Length ? Array.Empty<string>()
                : cells[column] ?? Array.Empty<string>();
        }
    }
}
