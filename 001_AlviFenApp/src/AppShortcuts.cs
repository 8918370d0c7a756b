namespace AlviFen.App;

/// <summary>Atalhos globais da janela principal (tratados em <c>MainForm.ProcessCmdKey</c>).</summary>
public static class AppShortcuts
{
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

    /// <summary>Texto do atalho para mostrar em menus e na paleta de comandos ("" se não houver).</summary>
    public static string Label(AppShortcut shortcut) => shortcut switch
    {
        AppShortcut.NewTab => "Ctrl+T",
        AppShortcut.CommandPalette => "Ctrl+Shift+P",
        AppShortcut.SumCurrentColumn => "F6",
        AppShortcut.ListTables => "Ctrl+Shift+T",
        AppShortcut.ListProcedures => "Ctrl+Shift+R",
        AppShortcut.ListFunctions => "Ctrl+Shift+U",
        AppShortcut.ListTriggers => "Ctrl+Shift+G",
        _ => "",
    };
}
