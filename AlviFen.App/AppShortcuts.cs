namespace AlviFen.App;

/// <summary>Atalhos globais da janela principal (tratados em <c>MainForm.ProcessCmdKey</c>).</summary>
public static class AppShortcuts
{
    /// <summary>
    /// Matches the whole key combination, modifiers included. Ctrl+T and Ctrl+Shift+T are different
    /// shortcuts, and any extra modifier gives None.
    /// </summary>
    public static AppShortcut FromKeys(Keys keyData) => keyData switch
    {
        Keys.Control | Keys.T => AppShortcut.NewTab,
        Keys.Control | Keys.Shift | Keys.P => AppShortcut.CommandPalette,
        Keys.F6 => AppShortcut.SumCurrentColumn,
        Keys.Control | Keys.Shift | Keys.T => AppShortcut.ListTables,
        Keys.Control | Keys.Shift | Keys.R => AppShortcut.ListProcedures,
        Keys.Control | Keys.Shift | Keys.U => AppShortcut.ListFunctions,
        Keys.Control | Keys.Shift | Keys.G => AppShortcut.ListTriggers,
        _ => AppShortcut.None,
    };
}
