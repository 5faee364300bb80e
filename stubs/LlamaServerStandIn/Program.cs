// Stand-in for llama.cpp's llama-server, the host program SYRINEX-AI ships as runtime/llama-server.exe.
// It takes the same arguments the gateway gives the real server (-m model, --host, --port, --api-key,
// --embedding) and answers its OpenAI-compatible routes on loopback: /health, /v1/models,
// /v1/chat/completions (streamed as SSE or not), /v1/embeddings and /v1/images/generations.
// Every answer is computed from the request: a reply restates the last user message and names the
// evidence labels it was given, embeddings are hashed from the words of the text, and an image is a
// small PNG whose colour comes from a hash of the prompt. It runs no model.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

string? model = null, key = null;
string host = "127.0.0.1";
int port = 8080;
bool embeddings = false;
for (int i = 0; i < args.Length; i++)
{
    string next = i + 1 < args.Length ? args[i + 1] : string.Empty;
    switch (args[i])
    {
        case "-m" or "--model": model = next; i++; break;
        case "--host": host = next; i++; break;
        case "--port": port = int.Parse(next); i++; break;
        case "--api-key": key = next; i++; break;
        // Arguments not listed here are skipped silently, whereas llama-server stops with an
        // invalid-argument error.
        case "--embedding" or "--embeddings": embeddings = true; break;
    }
}
// The model file is only checked to exist and is never read, so any existing file is accepted,
// unlike llama-server, which fails when the file is not a loadable model.
if (model is null || !File.Exists(model))
{
    Console.Error.WriteLine("error: failed to load model '" + model + "'");
    return 1;
}
string modelId = Path.GetFileName(model);
HttpListener listener;
for (int attempt = 1; ; attempt++)
{
    listener = new HttpListener();
    listener.Prefixes.Add($"http://{host}:{port}/");
    // On Linux HttpListener.Start can throw when a health poll connects while it is still setting
    // up, and the port can stay busy for a moment after that; the listener is then started again.
    try { listener.Start(); break; }
    catch (Exception ex) when (ex is ArgumentNullException or HttpListenerException && attempt < 10) { listener.Close(); await Task.Delay(100); }
}
Console.WriteLine($"server listening on http://{host}:{port} model {modelId}{(embeddings ? " (embeddings)" : "")}");
while (true)
{
    HttpListenerContext context = await listener.GetContextAsync();
    _ = Task.Run(() => ServeAsync(context));
}

async Task ServeAsync(HttpListenerContext context)
{
    HttpListenerResponse response = context.Response;
    try
    {
        string path = context.Request.Url!.AbsolutePath.TrimEnd('/');
        // Answers ok at once, whereas llama-server answers 503 while the model is still loading.
        if (path == "/health") { await WriteJsonAsync(response, 200, new JsonObject { ["status"] = "ok" }); return; }
        if (key is not null && context.Request.Headers["Authorization"] != "Bearer " + key)
        {
            await WriteErrorAsync(response, 401, "Invalid API Key", "authentication_error");
            return;
        }
        JsonNode? body = null;
        if (context.Request.HttpMethod == "POST")
        {
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            body = JsonNode.Parse(await reader.ReadToEndAsync());
        }
        switch (path)
        {
            case "/v1/models":
                await WriteJsonAsync(response, 200, new JsonObject { ["object"] = "list", ["data"] = new JsonArray(new JsonObject { ["id"] = modelId, ["object"] = "model", ["owned_by"] = "llamacpp" }) });
                break;
            case "/v1/chat/completions" when body is not null:
                await ChatAsync(response, body);
                break;
            case "/v1/embeddings" when body is not null:
                if (!embeddings) { await WriteErrorAsync(response, 501, "This server does not support embeddings. Start it with `--embeddings`", "not_supported_error"); break; }
                JsonNode input = body["input"] ?? throw new InvalidDataException("input is required");
                string[] texts = input is JsonArray list ? list.Select(x => x!.GetValue<string>()).ToArray() : [input.GetValue<string>()];
                var data = new JsonArray(texts.Select((text, index) => (JsonNode)new JsonObject { ["object"] = "embedding", ["index"] = index, ["embedding"] = new JsonArray(Embed(text).Select(x => (JsonNode)x).ToArray()) }).ToArray());
                int tokens = texts.Sum(x => Words(x).Length);
                await WriteJsonAsync(response, 200, new JsonObject { ["object"] = "list", ["model"] = modelId, ["data"] = data, ["usage"] = new JsonObject { ["prompt_tokens"] = tokens, ["total_tokens"] = tokens } });
                break;
            case "/v1/images/generations" when body is not null:
                string prompt = body["prompt"]?.GetValue<string>() ?? throw new InvalidDataException("prompt is required");
                string[] size = (body["size"]?.GetValue<string>() ?? "64x64").Split('x');
                int width = Math.Clamp(int.Parse(size[0]), 1, 256), height = Math.Clamp(int.Parse(size[^1]), 1, 256);
                int count = Math.Clamp(body["n"]?.GetValue<int>() ?? 1, 1, 4);
                var images = new JsonArray(Enumerable.Range(0, count).Select(i => (JsonNode)new JsonObject { ["b64_json"] = Convert.ToBase64String(Png(prompt + "#" + i, width, height)), ["revised_prompt"] = prompt }).ToArray());
                await WriteJsonAsync(response, 200, new JsonObject { ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["data"] = images });
                break;
            default:
                await WriteErrorAsync(response, 404, "File Not Found", "not_found_error");
                break;
        }
    }
    catch (Exception ex) when (ex is JsonException or InvalidDataException or InvalidOperationException or FormatException)
    {
        await WriteErrorAsync(response, 400, ex.Message, "invalid_request_error");
    }
    catch (HttpListenerException) { }
    finally { try { response.Close(); } catch { } }
}

async Task ChatAsync(HttpListenerResponse response, JsonNode body)
{
    // Only messages, model, max_tokens and stream are read here; sampling fields such as
    // temperature are ignored, unlike llama-server.
    JsonArray messages = body["messages"]?.AsArray() ?? throw new InvalidDataException("messages is required");
    string Text(JsonNode? content) => content is JsonArray parts
        ? string.Concat(parts.Where(x => x?["type"]?.GetValue<string>() == "text").Select(x => x!["text"]!.GetValue<string>()))
        : content?.GetValue<string>() ?? string.Empty;
    string all = string.Join("\n", messages.Select(x => Text(x?["content"])));
    string lastUser = messages.LastOrDefault(x => x?["role"]?.GetValue<string>() == "user") is { } user ? Text(user["content"]) : throw new InvalidDataException("no user message");
    string[] labels = Regex.Matches(all, @"^\[(\w+)\] ", RegexOptions.Multiline).Select(x => "[" + x.Groups[1].Value + "]").Distinct().ToArray();
    string reply = "You said: " + lastUser.Trim() + (labels.Length > 0 ? " Evidence: " + string.Join(", ", labels) : string.Empty);
    string[] words = Regex.Matches(reply, @"\S+\s*").Select(x => x.Value).ToArray();
    // A reply cut short by max_tokens still ends with finish_reason stop, whereas llama-server
    // reports length.
    if (body["max_tokens"]?.GetValue<int>() is int max && max > 0) words = words.Take(max).ToArray();
    // Usage counts whitespace-separated words, not the tokens a model tokenizer would produce as
    // in llama-server.
    int promptTokens = Words(all).Length;
    var usage = new JsonObject { ["prompt_tokens"] = promptTokens, ["completion_tokens"] = words.Length, ["total_tokens"] = promptTokens + words.Length };
    string id = "chatcmpl-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(all)))[..12].ToLowerInvariant();
    long created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    string requested = body["model"]?.GetValue<string>() ?? modelId;
    if (body["stream"]?.GetValue<bool>() != true)
    {
        var message = new JsonObject { ["role"] = "assistant", ["content"] = string.Concat(words) };
        await WriteJsonAsync(response, 200, new JsonObject { ["id"] = id, ["object"] = "chat.completion", ["created"] = created, ["model"] = requested, ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = "stop" }), ["usage"] = usage });
        return;
    }
    response.StatusCode = 200;
    response.ContentType = "text/event-stream";
    response.SendChunked = true;
    Stream stream = response.OutputStream;
    async Task SendAsync(JsonObject delta, string? finish, JsonObject? usageNode = null)
    {
        var chunk = new JsonObject { ["id"] = id, ["object"] = "chat.completion.chunk", ["created"] = created, ["model"] = requested, ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finish }) };
        if (usageNode is not null) chunk["usage"] = usageNode;
        await stream.WriteAsync(Encoding.UTF8.GetBytes("data: " + chunk.ToJsonString() + "\n\n"));
        await stream.FlushAsync();
    }
    await SendAsync(new JsonObject { ["role"] = "assistant" }, null);
    foreach (string word in words) await SendAsync(new JsonObject { ["content"] = word }, null);
    await SendAsync(new JsonObject(), "stop", usage);
    await stream.WriteAsync(Encoding.UTF8.GetBytes("data: [DONE]\n\n"));
}

static string[] Words(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

// Each lower-cased word adds +1 or -1 to one of 64 dimensions chosen by its hash; the result is unit length.
static float[] Embed(string text)
{
    var vector = new float[64];
    foreach (Match word in Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}]+"))
    {
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(word.Value));
        vector[hash[0] % 64] += (hash[1] & 1) == 0 ? 1 : -1;
    }
    double norm = Math.Sqrt(vector.Sum(x => (double)x * x));
    return norm == 0 ? vector : vector.Select(x => (float)(x / norm)).ToArray();
}

// A solid-colour RGB PNG; the colour is the first three bytes of the text's SHA-256.
static byte[] Png(string text, int width, int height)
{
    byte[] rgb = SHA256.HashData(Encoding.UTF8.GetBytes(text))[..3];
    var raw = new MemoryStream();
    using (var zlib = new ZLibStream(raw, CompressionLevel.Optimal, true))
        for (int y = 0; y < height; y++)
        {
            zlib.WriteByte(0);
            for (int x = 0; x < width; x++) zlib.Write(rgb);
        }
    var png = new MemoryStream();
    png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
    void Chunk(string type, byte[] data)
    {
        byte[] typed = [.. Encoding.ASCII.GetBytes(type), .. data];
        png.Write(BigEndian((uint)data.Length));
        png.Write(typed);
        png.Write(BigEndian(Crc32(typed)));
    }
    Chunk("IHDR", [.. BigEndian((uint)width), .. BigEndian((uint)height), 8, 2, 0, 0, 0]);
    Chunk("IDAT", raw.ToArray());
    Chunk("IEND", []);
    return png.ToArray();
}

static byte[] BigEndian(uint value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];

static uint Crc32(byte[] data)
{
    uint crc = 0xFFFFFFFF;
    foreach (byte b in data)
    {
        crc ^= b;
        for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
    }
    return ~crc;
}

static async Task WriteJsonAsync(HttpListenerResponse response, int status, JsonNode value)
{
    byte[] bytes = Encoding.UTF8.GetBytes(value.ToJsonString());
    response.StatusCode = status;
    response.ContentType = "application/json";
    response.ContentLength64 = bytes.Length;
    await response.OutputStream.WriteAsync(bytes);
}

static Task WriteErrorAsync(HttpListenerResponse response, int status, string message, string type) =>
    WriteJsonAsync(response, status, new JsonObject { ["error"] = new JsonObject { ["code"] = status, ["message"] = message, ["type"] = type } });
