// STAND-IN for the product's translation gateway, not a translator: it speaks the protocol the QwenMt
// clients speak and computes each answer from the request. Each line of text comes back marked with
// its target language, OCR reads the picture's PNG header (its size), and a translated picture is the
// input with a PNG text chunk naming the target language. Every call needs a Bearer token and counts
// characters against the account's allowance.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Hashing;
using System.Text;
using System.Text.Json;

namespace FastTranslation.Stubs.Gateway;

public static class TranslationEndpoints
{
    public static void MapTranslation(this WebApplication app)
    {
        // Finished picture tasks by id: the owner and the marked picture.
        var pictures = new ConcurrentDictionary<string, (GatewayUser User, byte[] Png)>();

        // qwen-mt: chat completions with translation_options.
        app.MapPost("/v1/chat/completions", async (HttpRequest request, GatewayState state) =>
        {
            var (user, refused) = Admit(request, state);
            if (user is null) return refused!;
            var body = await request.ReadFromJsonAsync<JsonElement>();
            var text = body.GetProperty("messages")[0].GetProperty("content").GetString() ?? string.Empty;
            var target = body.GetProperty("translation_options").GetProperty("target_lang").GetString();
            // Every line is marked, as the speech captions of one batch come joined by "\n".
            var answer = string.Join('\n', text.Split('\n').Select(line => $"[{target}] {line}"));
            Count(user, text.Length);
            return ChatCompletion(body.GetProperty("model").GetString(), answer, text.Length, answer.Length);
        });

        // qwen-vl-ocr: chat completions with the picture as a data URL.
        app.MapPost("/v1/ocr/chat/completions", async (HttpRequest request, GatewayState state) =>
        {
            var (user, refused) = Admit(request, state);
            if (user is null) return refused!;
            var body = await request.ReadFromJsonAsync<JsonElement>();
            var part = body.GetProperty("messages")[0].GetProperty("content").EnumerateArray()
                .First(p => p.GetProperty("type").GetString() == "image_url");
            var png = DecodePng(part.GetProperty("image_url").GetProperty("url").GetString());
            if (png is null) return Error(400, "invalid_parameter", "image is not a PNG data URL");
            var text = $"Image {BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16))} x {BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20))}, {png.Length} bytes";
            Count(user, text.Length);
            return ChatCompletion("qwen-vl-ocr", text, png.Length / 100, text.Length);
        });

        // qwen-mt-image: an asynchronous task, finished by the time it is first queried.
        app.MapPost("/v1/image/services/aigc/image2image/image-synthesis", async (HttpRequest request, GatewayState state) =>
        {
            var (user, refused) = Admit(request, state);
            if (user is null) return refused!;
            var input = (await request.ReadFromJsonAsync<JsonElement>()).GetProperty("input");
            var png = DecodePng(input.GetProperty("image_url").GetString());
            if (png is null) return Error(400, "invalid_parameter", "image is not a PNG data URL");
            var mark = $"Translated {input.GetProperty("source_lang").GetString()} -> {input.GetProperty("target_lang").GetString()}";
            var id = Guid.NewGuid().ToString("N");
            pictures[id] = (user, Mark(png, mark));
            Count(user, mark.Length);
            return Results.Json(new { request_id = Guid.NewGuid().ToString("D"), output = new { task_id = id, task_status = "PENDING" } });
        });

        app.MapGet("/v1/image/tasks/{id}", (string id, HttpRequest request, GatewayState state) =>
        {
            var (user, refused) = Admit(request, state, counted: false);
            if (user is null) return refused!;
            if (!pictures.TryGetValue(id, out var task) || task.User != user)
                return Results.Json(new { output = new { task_id = id, task_status = "UNKNOWN" } });
            var imageUrl = $"{request.Scheme}://{request.Host}/v1/image/results/{id}";
            return Results.Json(new { output = new { task_id = id, task_status = "SUCCEEDED", image_url = imageUrl } });
        });

        // The result address carries its own access, as a signed storage URL does.
        app.MapGet("/v1/image/results/{id}", (string id) =>
            pictures.TryGetValue(id, out var task) ? Results.Bytes(task.Png, "image/png") : Results.NotFound());
    }

    /// <summary>The token's user, or the refusal: 401 without a valid token, quota_exhausted past the allowance.</summary>
    private static (GatewayUser? User, IResult? Refused) Admit(HttpRequest request, GatewayState state, bool counted = true)
    {
        var user = state.UserFor(request);
        if (user is null)
            return (null, Error(401, "unauthorized", "invalid or expired token"));
        if (counted && user.Usage().RemainingMonthlyChars <= 0)
            return (null, Error(402, "quota_exhausted", "本月额度已用完"));
        return (user, null);
    }

    private static void Count(GatewayUser user, long characters) => Interlocked.Add(ref user.CharactersUsed, characters);

    private static IResult Error(int status, string code, string message)
        => Results.Json(new { error = new { code, message } }, statusCode: status);

    private static IResult ChatCompletion(string? model, string content, int promptTokens, int completionTokens)
        => Results.Json(new
        {
            id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
            @object = "chat.completion",
            created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            model,
            choices = new[] { new { index = 0, message = new { role = "assistant", content }, finish_reason = "stop" } },
            usage = new { prompt_tokens = promptTokens, completion_tokens = completionTokens, total_tokens = promptTokens + completionTokens },
        });

    /// <summary>The bytes of a "data:image/png;base64," URL when they are a PNG with its header; else null.</summary>
    private static byte[]? DecodePng(string? dataUrl)
    {
        var comma = dataUrl?.IndexOf("base64,", StringComparison.Ordinal) ?? -1;
        if (comma < 0) return null;
        try
        {
            var bytes = Convert.FromBase64String(dataUrl![(comma + "base64,".Length)..]);
            return bytes.Length >= 33 && bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })
                ? bytes
                : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>The picture with a tEXt chunk after its header chunk: a valid PNG that says what was done.</summary>
    private static byte[] Mark(byte[] png, string text)
    {
        var data = Encoding.Latin1.GetBytes("Comment\0" + text);
        var chunk = new byte[12 + data.Length];
        BinaryPrimitives.WriteInt32BigEndian(chunk, data.Length);
        Encoding.ASCII.GetBytes("tEXt").CopyTo(chunk, 4);
        data.CopyTo(chunk, 8);
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(8 + data.Length), Crc32.HashToUInt32(chunk.AsSpan(4, 4 + data.Length)));
        // Signature (8) and IHDR (25) come first.
        return [.. png.AsSpan(0, 33), .. chunk, .. png.AsSpan(33)];
    }
}
