/*
 * Covers reading ODBC data sources from the registry, building connection strings, the Sybase
 * driver filter, and the FrameProtocol write/read pair. The registry tests write a user DSN under
 * HKCU with a random name and read it back through ConnectionDiscoveryService or DsnRegistry. They
 * delete the DSN in finally, so a failed assert leaves no entry behind. The frame test writes two
 * messages to a memory stream, rewinds it and reads them back until end of stream.
 */
using AlviFen.Core.Connections;
using AlviFen.Core.Ipc;
using Microsoft.Win32;

namespace AlviFen.Tests;

public class CoreTests
{
    /// <summary>
    /// This key maps each DSN name to its driver description. A DSN's attributes live in a separate
    /// subkey of ODBC.INI named after the DSN.
    /// </summary>
    private const string DataSources = @"Software\ODBC\ODBC.INI\ODBC Data Sources";

    [Fact]
    public void Discovery_reads_user_dsns_of_both_views_from_the_registry()
    {
        // The Guid suffix makes a clash with an existing DSN unlikely.
        var name = "AlviFenTeste_" + Guid.NewGuid().ToString("N");
        using var sources = Registry.CurrentUser.CreateSubKey(DataSources);
        sources.SetValue(name, "PostgreSQL Unicode");
        try
        {
            var all = new ConnectionDiscoveryService(new RegistryReader()).Discover();
            var mine = all.Where(d => d.Name == name).ToList();
            // The single HKCU entry is reported twice, once per registry view, in X86 then X64
            // order.
            Assert.Equal("X86 X64", string.Join(" ", mine.Select(d => d.Platform)));
            Assert.All(mine, d => Assert.Equal((DsnScope.User, "PostgreSQL Unicode"), (d.Scope, d.Driver)));
            // O DSN do stand-in (stubs/sybase/setup.sh) passa no filtro Sybase; o de teste, não.
            var sybase = SybaseDrivers.OnlySybase(all).Select(d => d.Name).ToList();
            // Needs the DSN created by stubs/sybase/setup.sh to exist on the machine.
            Assert.Contains(SybaseStandIn.Dsn, sybase);
            Assert.DoesNotContain(name, sybase);
        }
        finally { sources.DeleteValue(name); }
    }

    [Fact]
    public void DsnRegistry_reads_driver_and_attributes()
    {
        var name = "AlviFenTeste_" + Guid.NewGuid().ToString("N");
        using var sources = Registry.CurrentUser.CreateSubKey(DataSources);
        sources.SetValue(name, "SQL Anywhere 17");
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\ODBC\ODBC.INI\" + name))
        {
            key.SetValue("ServerName", "vendas");
        }
        try
        {
            var attrs = DsnRegistry.Read(name);
            Assert.Equal("SQL Anywhere 17", attrs.DriverName);
            // The value was written as ServerName but is read as servername, so the lookup does
            // not depend on the key's case.
            Assert.Equal("vendas", attrs.Values["servername"]);

            // A DSN that does not exist yields a null driver and no values rather than an
            // exception.
            var missing = DsnRegistry.Read(name + "_x");
            Assert.Null(missing.DriverName);
            Assert.Empty(missing.Values);
        }
        finally
        {
            sources.DeleteValue(name);
            // Both the name entry and the attribute subkey are removed, because the test created
            // both.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\ODBC\ODBC.INI\" + name);
        }
    }

    /// <summary>
    /// Keys and values are trimmed and the keyword matches in any case. Spaces inside the value, as
    /// in "Vendas 2", are kept. A string with only a Driver, or only spaces, gives null.
    /// </summary>
    [Theory]
    [InlineData("DSN=Vendas;UID=dba", "Vendas")]
    [InlineData(" uid = dba ; dsn = Vendas 2 ; ", "Vendas 2")]
    [InlineData("Driver={SQL Anywhere 17};Host=srv", null)]
    [InlineData(" ", null)]
    public void ExtractDsnName_finds_the_dsn_keyword(string connectionString, string? expected) =>
        Assert.Equal(expected, ConnectionStringFactory.ExtractDsnName(connectionString));

    [Fact]
    public void FromDsnAttributes_skips_driver_and_empty_values()
    {
        // The Driver attribute is dropped because the driver name passed in is written as
        // Driver={...}. PWD is dropped for being empty. The remaining pairs keep their insertion
        // order, each ending in a semicolon.
        var attrs = new Dictionary<string, string> { ["Driver"] = "dbodbc17.dll", ["ServerName"] = "srv", ["PWD"] = "", ["DBN"] = "vendas" };
        Assert.Equal("Driver={SQL Anywhere 17};ServerName=srv;DBN=vendas;", ConnectionStringFactory.FromDsnAttributes("SQL Anywhere 17", attrs));
        // A DSN connection string carries only the name; scope, platform and driver do not appear.
        Assert.Equal("DSN=Vendas;", ConnectionStringFactory.ForDsn(new DsnInfo("Vendas", DsnScope.User, OdbcPlatform.X64, "SQL Anywhere 17")));
    }

    [Theory]
    [InlineData(null, false)]
    public void SybaseDrivers_recognises_sql_anywhere_drivers(string? driver, bool expected) =>
        Assert.Equal(expected, SybaseDrivers.IsSybase(driver));

    [Fact]
    public async Task FrameProtocol_round_trips_frames_until_end_of_stream()
    {
        using var stream = new MemoryStream();
        // null! puts a real null cell in the row and ã adds a non-ASCII character, so the test
        // checks that both survive the round trip.
        await FrameProtocol.WriteAsync(stream, new IpcMessage { Kind = "row_batch", Rows = [["1", null!, "ã"]] }, default);
        await FrameProtocol.WriteAsync(stream, new IpcMessage { Kind = "result_end", RowCount = 1, Truncated = true }, default);
        stream.Position = 0;

        var rows = await FrameProtocol.ReadAsync(stream, default);
        var end = await FrameProtocol.ReadAsync(stream, default);
        Assert.Equal(new[] { "1", null, "ã" }, rows!.Rows![0]);
        Assert.Equal(("result_end", 1L, true), (end!.Kind, end.RowCount, end.Truncated));
        // Reading at end of stream returns null instead of throwing.
        Assert.Null(await FrameProtocol.ReadAsync(stream, default));
    }
}
