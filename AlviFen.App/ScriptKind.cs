/*
 * Enumerates the four statement kinds a script can be generated as.
 */
namespace AlviFen.App;

public enum ScriptKind
{
    Select,
    Insert,
    Update,
    Delete
}
