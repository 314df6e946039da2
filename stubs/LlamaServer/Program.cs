// Stand-in for llama-server (llama.cpp): the command line, /health and the OpenAI-compatible
// /v1/chat/completions that InsightLlamaServerRuntime uses, on 127.0.0.1 only. It loads no
// weights; answers follow the request's JSON schema and are built from the request's own content.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LlamaServer;

internal static class Program
{
    // Flags this stand-in reads or accepts (value-taking ones are listed in ValueFlags).
    private static readonly string[] Flags =
    [
        "--model", "--host", "--port", "--ctx-size", "--gpu-layers", "--device", "--parallel", "--batch-size",
        "--ubatch-size", "--threads", "--threads-batch", "--cache-ram", "--ctx-checkpoints", "--no-cache-idle-slots",
        "--offline", "--no-context-shift", "--no-mmproj", "--no-kv-offload", "--no-op-offload", "--split-mode",
        "--main-gpu", "--list-devices", "--help",
    ];
    private static readonly HashSet<string> ValueFlags =
    [
        "-m", "--model", "--host", "--port", "--ctx-size", "--gpu-layers", "--device", "--parallel", "--batch-size",
        "--ubatch-size", "--threads", "--threads-batch", "--cache-ram", "--ctx-checkpoints", "--split-mode", "--main-gpu",
    ];

    private static int Main(string[] args)
    {
        if (args.Contains("--help"))
        {
            Console.WriteLine("usage: llama-server [options]\n\noptions:");
            foreach (var flag in Flags) Console.WriteLine("  " + flag);
            return 0;
        }
        if (args.Contains("--list-devices"))
        {
            Console.WriteLine("Available devices:"); // this stand-in computes on the CPU only
            return 0;
        }

        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var i = 0; i < args.Length; i++)
        {
            if (ValueFlags.Contains(args[i]) && i + 1 < args.Length) options[args[i] == "-m" ? "--model" : args[i]] = args[++i];
            else if (!Flags.Contains(args[i])) { Console.Error.WriteLine($"error: unknown argument: {args[i]}"); return 1; }
        }
        var host = options.GetValueOrDefault("--host", "127.0.0.1");
        // Real llama-server binds to whatever address --host names, but this stub refuses any
        // other host and exits with 1.
        if (host != "127.0.0.1")
        {
            Console.Error.WriteLine("error: this server binds to 127.0.0.1 only");
            return 1;
        }
        var port = int.Parse(options.GetValueOrDefault("--port", "8080"), CultureInfo.InvariantCulture);
        var context = int.Parse(options.GetValueOrDefault("--ctx-size", "4096"), CultureInfo.InvariantCulture);
        if (!options.TryGetValue("--model", out var model) || !IsGguf(model))
        {
            Console.Error.WriteLine("error: failed to load model (a GGUF file is required)");
            return 1;
        }

        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"main: server is listening on http://127.0.0.1:{port}");
        while (true)
        {
            var http = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Serve(http, Path.GetFileName(model), context));
        }
    }

    private static bool IsGguf(string path)
    {
        if (!File.Exists(path)) return false;
        using var stream = File.OpenRead(path);
        var magic = new byte[4];
        return stream.Read(magic) == 4 && magic.AsSpan().SequenceEqual("GGUF"u8);
    }

    private static void Serve(HttpListenerContext http, string model, int context)
    {
        try
        {
            var path = http.Request.Url!.AbsolutePath.TrimEnd('/');
            if (http.Request.HttpMethod == "GET" && path == "/health")
                Reply(http, 200, new JsonObject { ["status"] = "ok" });
            else if (http.Request.HttpMethod == "POST" && path is "/v1/chat/completions" or "/chat/completions")
                Complete(http, model, context);
            else
                Reply(http, 404, Error(404, "File Not Found", "not_found_error"));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException)
        {
            Reply(http, 400, Error(400, ex.Message, "invalid_request_error"));
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException)
        {
            // The client went away mid-answer; the server keeps serving.
        }
    }

    private static void Complete(HttpListenerContext http, string model, int context)
    {
        using var reader = new StreamReader(http.Request.InputStream, Encoding.UTF8);
        var request = JsonNode.Parse(reader.ReadToEnd())!.AsObject();
        var messages = request["messages"]!.AsArray().Select(m => (
            Role: m!["role"]!.GetValue<string>(), Content: m["content"]?.GetValue<string>() ?? "")).ToList();
        // Prompt size here is each message's text length over four, with no chat template or model
        // tokenizer as real llama-server applies. For example, messages of 10 and 7 characters
        // count as 3 + 2 = 5 tokens.
        var promptTokens = messages.Sum(m => Tokens(m.Content));
        if (promptTokens > context)
        {
            Reply(http, 400, Error(400, $"the request ({promptTokens} tokens) exceeds the available context size ({context} tokens), try increasing it", "exceed_context_size_error"));
            return;
        }

        var schema = request["response_format"]?["json_schema"]?["schema"] ?? request["response_format"]?["schema"];
        var answer = new SchemaAnswer(messages.Select(m => m.Content).ToList());
        var content = schema is null ? answer.Prose() : answer.Build(schema, "")?.ToJsonString() ?? "null";
        var finish = "stop";
        if (request["max_tokens"] is JsonValue max && Tokens(content) > max.GetValue<int>())
        {
            // Real llama-server stops sampling at max_tokens tokens, while this stub cuts the
            // finished answer to four characters per allowed token. With max_tokens 5, a
            // 30-character answer (8 tokens) keeps 20 characters and reports finish_reason length.
            content = content[..(max.GetValue<int>() * 4)];
            finish = "length";
        }
        Reply(http, 200, new JsonObject
        {
            ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N"),
            ["object"] = "chat.completion",
            ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["model"] = model,
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0,
                ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = content },
                ["finish_reason"] = finish,
            }),
            ["usage"] = new JsonObject
            {
                ["prompt_tokens"] = promptTokens,
                ["completion_tokens"] = Tokens(content),
                ["total_tokens"] = promptTokens + Tokens(content),
            },
        });
    }

    // About four characters per token, as a rough measure of a text's length in tokens.
    private static int Tokens(string text) => (text.Length + 3) / 4;

    private static JsonObject Error(int code, string message, string type) =>
        new() { ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["type"] = type } };

    private static void Reply(HttpListenerContext http, int status, JsonNode body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        http.Response.StatusCode = status;
        http.Response.ContentType = "application/json; charset=utf-8";
        http.Response.ContentLength64 = bytes.Length;
        http.Response.OutputStream.Write(bytes);
        http.Response.Close();
    }
}
