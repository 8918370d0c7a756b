/*
 * Holds the literal text of each message kind as a compile-time string constant, so code that
 * builds or matches messages can share one spelling instead of repeating the text.
 */
namespace AlviFen.Core.Ipc;

public static class IpcKind
{
    /// <summary>
    /// A tag's text is what identifies it, so changing a value changes what a peer must send or
    /// expect, while the constant's name can change freely.
    /// </summary>
    public const string Hello = "hello";
    public const string HelloOk = "hello_ok";
    public const string Open = "open";
    public const string Execute = "execute";
    public const string Cancel = "cancel";
    public const string Close = "close";
    public const string ListObjects = "list_objects";
    public const string ListColumns = "list_columns";
    public const string GetDefinition = "get_definition";
    public const string GetJoinKeys = "get_join_keys";

    /// <summary>
    /// Because these are const, each value is copied into every assembly that uses it, so a changed
    /// value reaches those assemblies only after they are rebuilt.
    /// </summary>
    public const string OpenOk = "open_ok";
    public const string OpenError = "open_error";
    public const string ResultMeta = "result_meta";
    public const string RowBatch = "row_batch";
    public const string ResultEnd = "result_end";
    public const string NonQuery = "non_query";
    public const string ExecError = "exec_error";
    public const string BatchEnd = "batch_end";
    public const string ObjectList = "object_list";
    public const string ColumnList = "column_list";
    public const string DefinitionResult = "definition_result";
    public const string JoinKeysResult = "join_keys_result";
    public const string Fatal = "fatal";
}
