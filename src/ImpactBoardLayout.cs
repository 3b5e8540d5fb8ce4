/*
 * Holds one evidence board as jagged arrays indexed by row, then column, and for text by part as
 * well, with accessors that tolerate any missing or short row. Rows counts only Text rows, so
 * Tones and Kinds can differ in length without changing it.
 */
namespace SelroTra.GTFOCombatPanel
{
    /// <summary>Shared terminal-evidence board state.</summary>
    public sealed class ImpactBoardLayout
    {
        public PanelColumn[] Columns;

        public string[][][] Text;

        public ImpactTone[][] Tones;

        public ImpactRowKind[] Kinds;

        public string Figure;

        public int Rows => Text == null ? 0 : Text.Length;

        public int ColumnCount => Columns == null ? 0 : Columns.Length;

        public string[] Cell(int row, int column)
        {
            // Out-of-range indices and null rows or cells all yield an empty array, never null.
            if (Text == null || row < 0 || row >= Text.Length)
            {
                return System.Array.Empty<string>();
            }
            string[][] rowCells = Text[row];
            return rowCells == null || column < 0 || column >= rowCells.Length ? System.Array.Empty<string>() : rowCells[column] ?? System.Array.Empty<string>();
        }

        public ImpactTone Tone(int row, int column)
        {
            if (Tones == null || row < 0 || row >= Tones.Length)
            {
                return ImpactTone.Neutral;
            }
            ImpactTone[] rowTones = Tones[row];
            return rowTones == null || column < 0 || column >= rowTones.Length ? ImpactTone.Neutral : rowTones[column];
        }

        /// <summary>
        /// Parts are joined with " / ", and an empty cell gives an empty string.
        /// </summary>
        public string Joined(int row, int column) { return string.Join(" / ", Cell(row, column)); }
    }
}
