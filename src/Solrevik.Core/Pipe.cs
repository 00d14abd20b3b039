using System.Text.Json.Nodes;

namespace Solrevik.Core;

/// <summary>Kis IPC named pipe-on: egy JSON sorból álló kérés, egy JSON sorból álló válasz.</summary>
public static class Pipe
{
    /// <summary>A szolgáltatás szerverének neve (<c>\\.\pipe\solrevik-agent</c>).</summary>
    public const string Name = "solrevik-agent";

    /// <summary>Kérések fogadása, amíg le nem áll. Minden kapcsolatot külön feladat szolgál ki;
    /// a kezelő hibája <c>error</c> mezős válaszként megy vissza.</summary>
    public static async Task ServeAsync(Func<System.IO.Pipes.NamedPipeServerStream> create,
        Func<JsonObject, Task<JsonObject>> handle, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var server = create();
            try { await server.WaitForConnectionAsync(ct); }
            catch (OperationCanceledException) { await server.DisposeAsync(); break; }
            _ = Task.Run(async () =>
            {
                await using var s = server;
                try
                {
                    using var reader = new StreamReader(server, leaveOpen: true);
                    JsonObject reply;
                    try
                    {
                        var line = await reader.ReadLineAsync(ct) ?? "";
                        reply = await handle(JsonNode.Parse(line)!.AsObject());
                    }
                    catch (Exception e) when (e is not OperationCanceledException)
                    {
                        reply = new JsonObject { ["error"] = e.Message };
                    }
                    await using var writer = new StreamWriter(server, leaveOpen: true);
                    await writer.WriteLineAsync(reply.ToJsonString());
                }
                catch (Exception e) when (e is IOException or OperationCanceledException) { /* a kliens bontott vagy leáll */ }
            });
        }
    }

    /// <summary>Egy kérés–válaszos ügyfél. Ha a szerver válasz nélkül bont, IOException.</summary>
    public static async Task<JsonObject> AskAsync(JsonObject request, int timeoutMs = 2000, string name = Name)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        await using var client = new System.IO.Pipes.NamedPipeClientStream(".", name,
            System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.PipeOptions.Asynchronous);
        await client.ConnectAsync(cts.Token);
        await using (var writer = new StreamWriter(client, leaveOpen: true))
            await writer.WriteLineAsync(request.ToJsonString().AsMemory(), cts.Token);
        using var reader = new StreamReader(client, leaveOpen: true);
        var line = await reader.ReadLineAsync(cts.Token) ?? throw new IOException("A szolgáltatás nem válaszolt");
        return JsonNode.Parse(line)!.AsObject();
    }
}
