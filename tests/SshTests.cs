/*
 * Tests PostgreSQL access over SSH against a local sshd and the host alias alvifen-pg in the
 * user's SSH config. One test reads the alias block back. Another discovers the server, opens a
 * tunnel, lists databases through it and checks that the local port closes with the tunnel. The
 * last checks that a refusing host yields neither an endpoint nor a tunnel.
 */
using System.Net.Sockets;
using AlviFen.App;

namespace AlviFen.Tests;

/// <summary>PostgreSQL via SSH contra o sshd de 127.0.0.1:2222 e o alias que o setup.sh grava no ~/.ssh/config.</summary>
public class SshTests
{
    private const string Alias = "alvifen-pg";

    [Fact]
    public void Config_reads_the_alias_host_block()
    {
        // Single fails if the alias has no host block or more than one.
        var host = SshConfig.LoadHosts().Single(h => h.Alias == Alias);
        Assert.Equal(("127.0.0.1", Environment.UserName, true), (host.HostName, host.User, host.HasKey));
    }

    [Fact]
    public async Task Discovery_tunnel_and_database_list_reach_the_local_postgres()
    {
        var found = (await SshPostgresDiscovery.DiscoverAsync(Alias)).ToList();
        // The discovered endpoints must include the default PostgreSQL port on loopback.
        Assert.Contains(found, e => (e.Host, e.Port) == ("127.0.0.1", 5432));

        int local;
        using (var tunnel = await SshTunnel.OpenMultiAsync(Alias, new[] { ("127.0.0.1", 5432) }))
        {
            // The tunnel maps each requested remote endpoint to a local port, looked up by the
            // same host and port pair.
            local = tunnel.LocalPortFor("127.0.0.1", 5432);
            // Usuário e banco criados por stubs/sybase/setup.sh (o setup.sh os usa para o PostgreSQL via SSH).
            var dbs = await PostgresSession.ListDatabasesAsync("127.0.0.1", local, "alvifen", "alvifen", "postgres");
            Assert.Contains("alvifen_sybase", dbs);
        }
        // Gives the tunnel time to close its listener after disposal; a connection attempt
        // afterwards must be refused.
        await Task.Delay(500);
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", local).Dispose());
    }

    [Fact]
    public async Task A_host_that_refuses_yields_no_endpoint_and_no_tunnel()
    {
        const string refusing = "ssh://127.0.0.1:1";
        Assert.Empty(await SshPostgresDiscovery.DiscoverAsync(refusing));
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => SshTunnel.OpenMultiAsync(refusing, new[] { ("127.0.0.1", 5432) }));
        Assert.Contains("não abriu", ex.Message);
    }
}
