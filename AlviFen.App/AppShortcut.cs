/*
 * Lists the application actions a shortcut can trigger, plus None.
 */
namespace AlviFen.App;

public enum AppShortcut
{
    None,
    NewTab,
    CommandPalette,
    SumCurrentColumn,
    ListTables,
    ListProcedures,
    ListFunctions,
    ListTriggers
}
