using System;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel
{
    /// <summary>
    /// A table's content for the renderers: per row, per column, the pieces of each cell, with
    /// colours, dividers and row kinds alongside.
    /// </summary>
    internal sealed class TableContent
    {
        internal PanelColumn[] Columns;
        internal string[][][] Text;
        internal Color[,] Colors;
        internal string FieldSeparator;
        internal bool[] Dividers;
        internal ImpactRowKind[] Kinds;

        internal int Rows
        {
            get { return Text == null ? 0 : Text.Length; }
        }

        internal int ColumnCount
        {
            get { return Columns == null ? 0 : Columns.Length; }
        }

        /// <summary>
        /// One cell's pieces. Never null: a cell or row missing from the grid reads as the empty
        /// cell, so callers index without guarding.
        /// </summary>
        internal string[] Cell(int row, int column)
        {
            if (Text == null || row < 0 || row >= Text.Length) return Array.Empty<string>();
            string[][] cells = Text[row];
            if (cells == null || column < 0 || column >= cells.Length) return Array.Empty<string>();
            // A null cell inside a present row also reads as empty.
            return cells[column] ?? Array.Empty<string>();
        }
    }
}
