/*
 * Routes each request on a pool thread by its first path segment to one of two portals: download
 * paths get file bytes, and rest paths go to Portal.Call.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace BitrixStub;

/// <summary>
/// Заглушка (stand-in) REST API Битрикс24: HTTP-сервер на loopback, который обслуживает два портала
/// сразу. Вебхук: http://127.0.0.1:порт/{cloud|boxed}/rest/{userId}/{token}/{метод};
/// файлы отдаются GET-запросом по http://127.0.0.1:порт/{cloud|boxed}/download/{id}.
/// </summary>
public sealed class StubServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public Portal Cloud { get; }
    public Portal Boxed { get; }

    /// <summary>Порт 0 — взять свободный.</summary>
    public StubServer(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        var root = $"http://127.0.0.1:{port}";
        Cloud = Portal.Load("cloud", root);
        Boxed = Portal.Load("boxed", root);
        _listener.Prefixes.Add(root + "/");
        _listener.Start();
        new Thread(Listen) { IsBackground = true }.Start();
    }

    private void Listen()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = _listener.GetContext(); }
            catch { return; }
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Обрыв соединения клиентом не должен ронять заглушку.
                try { Handle(ctx); }
                catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
            });
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var parts = ctx.Request.Url.AbsolutePath.Trim('/').Split('/');
        var portal = parts[0] == "cloud" ? Cloud : parts[0] == "boxed" ? Boxed : null;
        byte[] bytes;
        int status;
        if (portal != null && parts.Length == 3 && parts[1] == "download" && portal.Download(int.Parse(parts[2])) is { } file)
        {
            (status, bytes) = (200, file);
        }
        else if (portal != null && parts.Length == 5 && parts[1] == "rest")
        {
            string body;
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            // Как и Битрикс24, имена параметров читаются без учёта регистра: программа шлёт их в camelCase.
            var options = new JsonNodeOptions { PropertyNameCaseInsensitive = true };
            // Parameters come only from the JSON body and the query string is ignored, whereas
            // Bitrix24 also reads them from the query.
            var p = string.IsNullOrWhiteSpace(body) ? new JsonObject(options) : JsonNode.Parse(body, options)!.AsObject();
            JsonNode answer;
            (status, answer) = portal.Call(int.TryParse(parts[2], out var userId) ? userId : 0, parts[3], parts[4], p);
            bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
            ctx.Response.ContentType = "application/json; charset=utf-8";
        }
        else
        {
            (status, bytes) = (404, Encoding.UTF8.GetBytes("Not found"));
        }
        ctx.Response.StatusCode = status;
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }

    public void Dispose() => _listener.Close();
}
