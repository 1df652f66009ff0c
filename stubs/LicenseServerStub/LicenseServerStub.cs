// STAND-IN for the licence server, which cannot be had here. A small HTTP server on 127.0.0.1
// that answers every request, activations included, with a refusal (403 and a JSON message), so no
// licence is ever granted through it. Tests start it in-process; by hand:
//   dotnet run --project stubs/LicenseServerStub -- 5099
using System.Net;
using System.Text;

namespace EvlaVio.Stubs;

public sealed class LicenseServerStub : IDisposable
{
    private const string Refusal =
        "{\"activated\":false,\"message\":\"Activation refused: this licence server stand-in grants no licences.\"}";

    private readonly HttpListener _listener = new();

    /// <summary>The address to hand to LicenseService, e.g. http://127.0.0.1:5099.</summary>
    public string Url { get; }

    public LicenseServerStub(int port)
    {
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }

            var body = Encoding.UTF8.GetBytes(Refusal);
            context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();

    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 5099;
        using var stub = new LicenseServerStub(port);
        Console.WriteLine($"Licence server stand-in on {stub.Url} (refuses every activation). Ctrl+C stops it.");
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
    }
}
