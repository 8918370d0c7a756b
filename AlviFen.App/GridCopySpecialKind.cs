/*
 * Enumerates the eight variants offered for copying grid content specially.
 */
namespace AlviFen.App;

public enum GridCopySpecialKind
{
    WithColumnNames,
    ColumnNames,
    ColumnNamesAndTypes,
    FormattedText,
    Delimited,
    Xml,
    Html,
    ResultQuery
}
