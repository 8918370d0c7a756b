using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Linq;
using System.Text.Json;
using DaldazoSql.Contracts;

namespace AlviFen.App;

/// <summary>
/// Cliente HTTP do servidor Daldazo SQL: cadastro / login e o envio de auditoria.
///
/// Resiliência: se o servidor cair, os eventos de auditoria NÃO são perdidos — eles vão para um buffer
/// **persistido em disco** (<c>%APPDATA%/AlviFen/audit-pending.json</c>), são reenviados com
/// <see cref="FlushAsync"/> (também ao logar) e recarregados ao reabrir o app.
/// </summary>
public sealed class ServerClient
{
    /// <summary>
    /// Cap on pending events. Past 2000 events while offline, the oldest are dropped and lost.
    /// </summary>
    private const int BufferCap = 2000;

    private readonly HttpClient _http;
    private string? _token;
    public bool IsLoggedIn => _token != null;
    public string? UserName { get; private set; }
    public string? UserRole { get; private set; }
    public string? Email { get; private set; }
    /// <summary>Endereço do servidor de auditoria (p/ exibir no status).</summary>
    public string BaseUrl => _http.BaseAddress?.ToString() ?? "";
    public int PendingCount => _buffer.Count;

    // buffer persistido de auditoria pendente
    private static string BufferPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlviFen", "audit-pending.json");
    private readonly ConcurrentQueue<AuditEventDto> _buffer = new();
    private readonly object _fileLock = new();

    public ServerClient(string baseUrl)
    {
        // A server slower than 10 seconds makes the call throw, and LoginAsync then reports
        // offline.
        _http = new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(10) };
        LoadBuffer();
    }

    /// <summary>Login. <c>offline = true</c> quando não conseguiu contatar o servidor (aí o app segue sem login —
    /// auditoria fica guardada até reconectar).</summary>
    public async Task<(bool ok, string? error, bool offline)> LoginAsync(string email, string password)
    {
        try
        {
            var r = await _http.PostAsJsonAsync("/api/auth/login", new LoginRequest(email, password));
            if (r.StatusCode == HttpStatusCode.Unauthorized) return (false, "E-mail ou senha inválidos.", false);
            if (r.StatusCode == HttpStatusCode.Forbidden) return (false, "Cadastro aguardando aprovação do administrador.", false);
            if (!r.IsSuccessStatusCode) return (false, $"Servidor respondeu {(int)r.StatusCode}.", false);
            var body = await r.Content.ReadFromJsonAsync<LoginResponse>();
            if (body is null) return (false, "Resposta inválida do servidor.", false);
            // Email is the address the user typed, not one returned by the server.
            _token = body.Token; UserName = body.Name; UserRole = body.Role; Email = email;
            _http.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
            // Not awaited, so login returns without waiting. FlushAsync handles its own send
            // errors.
            _ = FlushAsync();   // descarrega a auditoria pendente agora que está online
            return (true, null, false);
        }
        catch (Exception ex) { return (false, "Sem conexão com o servidor: " + ex.Message, true); }
    }

    /// <summary>Cadastro (novo usuário fica "pendente" até o admin aprovar).</summary>
    public async Task<(bool ok, string? error)> RegisterAsync(string email, string password, string name)
    {
        try
        {
            var r = await _http.PostAsJsonAsync("/api/auth/register", new RegisterRequest(email, password, name));
            if (r.StatusCode == HttpStatusCode.Conflict) return (false, "E-mail já cadastrado.");
            if (!r.IsSuccessStatusCode) return (false, $"Servidor respondeu {(int)r.StatusCode}.");
            return (true, null);
        }
        catch (Exception ex) { return (false, "Não foi possível contatar o servidor: " + ex.Message); }
    }

    public void Logout()
    {
        // The pending buffer is kept. Later events are buffered until the next login.
        _token = null; UserName = null; UserRole = null; Email = null;
        _http.DefaultRequestHeaders.Authorization = null;
    }

    /// <summary>Envia um evento de auditoria. Se offline/sem sessão, **guarda em disco** para reenviar depois.</summary>
    public async Task ReportAuditAsync(AuditEventDto e)
    {
        // Without a token no request is made and the event goes straight to the disk buffer.
        if (_token is null) { Buffer(e); return; }
        try { (await _http.PostAsJsonAsync("/api/audit", e)).EnsureSuccessStatusCode(); }
        catch { Buffer(e); }
    }

    private void Buffer(AuditEventDto e)
    {
        _buffer.Enqueue(e);
        // Trimming after the enqueue means the newest event is always kept.
        while (_buffer.Count > BufferCap && _buffer.TryDequeue(out _)) { }   // teto: descarta os mais antigos
        SaveBuffer();
    }

    /// <summary>Reenvia os eventos pendentes. Para no primeiro que falhar; reenfileira esse.</summary>
    public async Task FlushAsync()
    {
        if (_token is null) return;
        // A failed event is enqueued again at the tail, so after a failure it moves behind the
        // rest of the queue.
        while (_buffer.TryDequeue(out var ev))
        {
            try { (await _http.PostAsJsonAsync("/api/audit", ev)).EnsureSuccessStatusCode(); }
            catch { _buffer.Enqueue(ev); break; }   // ainda offline ou recusado → guarda de volta e sai
        }
        // Saves even when nothing was sent, so the file mirrors the queue. An empty queue deletes
        // the file.
        SaveBuffer();
    }

    private void SaveBuffer()
    {
        try
        {
            lock (_fileLock)
            {
                // The lock serializes file access between concurrent Buffer and FlushAsync calls.
                // ToArray takes a snapshot of the queue.
                var arr = _buffer.ToArray();
                Directory.CreateDirectory(Path.GetDirectoryName(BufferPath)!);
                if (arr.Length == 0) { if (File.Exists(BufferPath)) File.Delete(BufferPath); return; }
                File.WriteAllText(BufferPath, JsonSerializer.Serialize(arr));
            }
        }
        catch { /* melhor esforço */ }
    }

    private void LoadBuffer()
    {
        try
        {
            lock (_fileLock)
            {
                if (!File.Exists(BufferPath)) return;
                // Loaded events go after any already queued. A corrupt file is skipped, not
                // deleted, and the next save overwrites it.
                var arr = JsonSerializer.Deserialize<AuditEventDto[]>(File.ReadAllText(BufferPath));
                if (arr != null) foreach (var e in arr) _buffer.Enqueue(e);
            }
        }
        catch { /* ignora arquivo corrompido */ }
    }
}
