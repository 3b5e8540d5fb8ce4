namespace SelroTra.GTFOCombatPanel;
