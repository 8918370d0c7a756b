/*
 * Checks the parser that splits a SQL Anywhere procedure into numbered steps, and the
 * NotebookStepSql helpers that turn a single step into SQL that runs on its own. The Procedure
 * sample contains one statement of each kind the parser classifies. A single parse therefore
 * checks the name, parameters, step kinds, ids, read and write objects, and called procedures
 * together. The helper test feeds each builder one statement and compares the exact SQL text it
 * returns.
 */
using AlviFen.Core.Debugging;

namespace AlviFen.Tests;

public class DebuggingTests
{
    private const string Procedure = """
        create procedure DBA.sp_fecha_cliente(in @cliente integer, @limite numeric(10,2) default 100)
        begin
          declare local temporary table #pedidos (pedido_id integer);
          set @total = 0;
          insert into #pedidos select pedido_id from pedido where cliente_id = @cliente;
          if @total > @limite then
            update pedido set valor = 0 where cliente_id = @cliente;
          else
            delete from pedido where cliente_id = @cliente;
          end if;
          call DBA.sp_log(@cliente);
          select * from #pedidos join pedido on pedido.pedido_id = #pedidos.pedido_id;
        end
        """;

    [Fact]
    public void Parser_splits_a_procedure_into_steps()
    {
        var doc = SqlProcedureStepParser.Parse(Procedure);

        Assert.Equal("DBA.sp_fecha_cliente", doc.ProcedureName);
        // @cliente has no default, so it is required. @limite's default of 100 makes it optional,
        // and its type keeps (10,2) whole despite the comma inside it.
        Assert.Equal(new[] { ("@cliente", "integer", (string?)null, true), ("@limite", "numeric(10,2)", "100", false) },
            doc.Parameters.Select(p => (p.Name, p.Type, p.DefaultValue, p.Required)));
        // If and Else are their own steps around the branch bodies. end if and the begin/end pair
        // produce no step, and the trailing select becomes SelectFinal.
        Assert.Equal("DeclareTempTable SetVariable Insert If Update Else Delete Call SelectFinal", string.Join(" ", doc.Steps.Select(s => s.Kind)));
        // Step ids start at 1 and run without gaps.
        Assert.Equal(Enumerable.Range(1, doc.Steps.Count), doc.Steps.Select(s => s.StepId));
        var insert = doc.Steps[2];
        // Steps[2] is the insert. The temp table it fills counts as a write and the table in its
        // select as a read.
        Assert.Equal(("#pedidos", "pedido"), (insert.WriteObjects.Single(), insert.ReadObjects.Single()));
        // Steps[7] is the call, and the callee keeps its schema prefix.
        Assert.Equal(new[] { "DBA.sp_log" }, doc.Steps[7].CalledProcedures);
        // Statements split on semicolons, and the trailing semicolon adds no empty statement.
        Assert.Equal(new[] { "begin transaction", "commit" }, SqlProcedureTokenizer.SplitStatements("begin transaction; commit;").Select(s => s.Text));
    }

    [Fact]
    public void NotebookStepSql_builds_the_step_sql()
    {
        // A declare becomes a drop wrapped in an exception handler followed by a create. Running
        // the step twice therefore does not fail on an existing table, and on commit preserve rows
        // keeps the rows after a commit.
        Assert.Equal("begin drop table #t exception when others then end;\ncreate local temporary table #t (id integer) on commit preserve rows;",
            NotebookStepSql.ForDeclareTempTable("declare local temporary table #t (id integer);"));
        Assert.StartsWith("begin drop table #t exception when others then end;\ncreate local temporary table #t",
            NotebookStepSql.ForDeclareTempTable("create local temporary table #t (id integer);"));
        // The IF condition is wrapped in a select with an inline if...endif, so running the step
        // reports whether its branch would run.
        Assert.Equal("select if @x > 0 then 'SIM — ramo executado' else 'NÃO — ramo ignorado' endif as Avaliacao;",
            NotebookStepSql.ForIfCondition("if @x > 0 then"));
        // Each parameter becomes a variable, dropped first if it exists. The default clause is
        // stripped from the type and the supplied value is assigned.
        Assert.Equal("begin drop variable @c exception when others then end;\ncreate variable @c integer;\nset @c = 7;\n",
            NotebookStepSql.SeedParameters([("@c", "integer default 1", "7")]));
        // Only variable declares are extracted; the temp table declare is skipped.
        Assert.Equal(new[] { ("@n", "varchar(10)") }, NotebookStepSql.ExtractLocalVariables("declare @n varchar(10); declare local temporary table #t (a int);"));
        Assert.True(NotebookStepSql.IsLocalVariableDeclare("declare @n integer = 1;"));
        Assert.False(NotebookStepSql.IsLocalVariableDeclare("declare local temporary table #t (a int);"));
    }
}
