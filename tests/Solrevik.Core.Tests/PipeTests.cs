using System.IO.Pipes;

namespace Solrevik.Core.Tests;

public class PipeTests
{
    [Fact]
    public async Task ServeAsync_AnswersThroughAgentCore_UntilCancelled()
    {
        // A fresh pipe name per run keeps this test from meeting another server on the same name.
        var name = "solrevik-test-" + Guid.NewGuid().ToString("N");
        var handlers = new Dictionary<string, Func<JsonObject, Task<JsonObject>>>
        {
            ["machine"] = req => Task.FromResult(new JsonObject { ["asked"] = (string?)req["cmd"] }),
        };
        using var cts = new CancellationTokenSource();
        var serving = Pipe.ServeAsync(
            () => new NamedPipeServerStream(name, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous),
            new AgentCore("1.2.3", extra: handlers).HandleAsync, cts.Token);

        Assert.Equal("1.2.3", (string?)(await Pipe.AskAsync(new JsonObject { ["cmd"] = "status" }, 5000, name))["version"]);
        Assert.Equal("machine", (string?)(await Pipe.AskAsync(new JsonObject { ["cmd"] = "machine" }, 5000, name))["asked"]);
        // An unknown command is answered with an error naming it, and the next request still gets
        // an answer.
        Assert.Contains("nope", (string?)(await Pipe.AskAsync(new JsonObject { ["cmd"] = "nope" }, 5000, name))["error"]);
        Assert.True((bool?)(await Pipe.AskAsync(new JsonObject { ["cmd"] = "status" }, 5000, name))["ok"]);

        cts.Cancel();
        // WhenAny returns serving only if ServeAsync ends within 5 seconds of cancellation.
        Assert.Same(serving, await Task.WhenAny(serving, Task.Delay(5000)));
    }
}
