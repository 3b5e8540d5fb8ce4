namespace SelroTra.GTFOCombatPanel;

// Where a column's words sit once widened to fill their slot.
public static class PanelAlignmentPolicy
{
    // Outside the settlement table every column is right-aligned; inside it, each column keeps its own setting.
    public static bool IsRightAligned(bool settlementTable, bool columnRightAligned) =>
        !settlementTable || columnRightAligned;
}
