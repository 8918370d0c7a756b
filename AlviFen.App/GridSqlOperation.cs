/*
 * Enumerates the eight SQL statement forms that can be built from grid data.
 */
namespace AlviFen.App;

public enum GridSqlOperation
{
    Select,
    Insert,
    Update,
    Delete,
    WhereIn,
    OrderBy,
    GroupBy,
    CreateTable
}
