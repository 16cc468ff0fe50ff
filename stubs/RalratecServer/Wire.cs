// Part of the plain in-memory stand-in for the Ralratec API (see Program.cs), not the platform.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace RalratecServer;

/// <summary>An error answer, as the client reads it: <c>{"code","error", …}</c> with the status.</summary>
public sealed class ApiError(int status, string code, string message, Dictionary<string, object?>? extra = null) : Exception(message)
{
    /// <summary>The HTTP status.</summary>
    public int Status => status;

    /// <summary>The stable error code.</summary>
    public string Code => code;

    /// <summary>Seconds to wait, sent as <c>Retry-After</c> and <c>retryAfter</c>.</summary>
    public int? RetryAfterSeconds { get; init; }

    public static ApiError NotFound(string what) => new(404, "NOT_FOUND", what + " was not found.");

    public static ApiError Conflict(string message) => new(409, "CONFLICT", message);

    public static ApiError Invalid(string field, string message) => new Issues().Add(field, message).Error();

    /// <summary>Writes the error as the response.</summary>
    public Task WriteAsync(HttpContext ctx)
    {
        var body = new Dictionary<string, object?> { ["code"] = code, ["error"] = Message };
        foreach (var (name, value) in extra ?? new())
        {
            body[name] = value;
        }

        if (RetryAfterSeconds is { } wait)
        {
            ctx.Response.Headers.RetryAfter = wait.ToString(CultureInfo.InvariantCulture);
            body["retryAfter"] = wait;
        }

        ctx.Response.StatusCode = status;
        return ctx.Response.WriteAsJsonAsync(body);
    }
}

/// <summary>The problems found in one request body, answered together as 400 VALIDATION_ERROR.</summary>
public sealed class Issues
{
    private readonly List<(string Field, string Message)> _found = new();

    public Issues Add(string field, string message)
    {
        _found.Add((field, message));
        return this;
    }

    /// <summary>Notes the field when the value is null or blank, and hands the value back.</summary>
    public string Require(string? value, string field)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            Add(field, field + " is required.");
        }

        return value ?? "";
    }

    public ApiError Error() => new(400, "VALIDATION_ERROR", string.Join(" ", _found.Select(f => f.Message)),
        new() { ["issues"] = _found.Select(f => new { field = f.Field, message = f.Message }).ToArray() });

    public void ThrowIfAny()
    {
        if (_found.Count > 0)
        {
            throw Error();
        }
    }
}

/// <summary>Small helpers every route file shares.</summary>
public static class Wire
{
    /// <summary>The record stored under <paramref name="id"/>, else 404 NOT_FOUND naming <paramref name="what"/>.</summary>
    public static T Of<T>(Dictionary<string, T> all, string? id, string what) =>
        id is not null && all.TryGetValue(id, out var found) ? found : throw ApiError.NotFound(what + " " + id);

    /// <summary>One page of <paramref name="all"/>; the cursor is the offset of the next page, null after the last.</summary>
    public static (List<T> Items, string? NextCursor) Page<T>(IEnumerable<T> all, int? limit, string? cursor)
    {
        var list = all.ToList();
        var from = int.TryParse(cursor, out var offset) && offset > 0 ? offset : 0;
        var size = Math.Clamp(limit ?? 50, 1, 1000);
        var items = list.Skip(from).Take(size).ToList();
        return (items, from + size < list.Count ? (from + size).ToString(CultureInfo.InvariantCulture) : null);
    }

    /// <summary>The page as the client's <c>Page&lt;T&gt;</c> reads it.</summary>
    public static IResult PageResult<T>(IEnumerable<T> all, int? limit, string? cursor)
    {
        var (items, next) = Page(all, limit, cursor);
        return Results.Ok(new { items, nextCursor = next });
    }

    /// <summary>The request body as a JSON object; an empty body is an empty object.</summary>
    public static async Task<JsonObject> BodyAsync(this HttpRequest request)
    {
        if (request.ContentLength == 0 || (request.ContentLength is null && !request.HasJsonContentType()))
        {
            return new JsonObject();
        }

        return await JsonNode.ParseAsync(request.Body) as JsonObject
            ?? throw ApiError.Invalid("body", "The body must be a JSON object.");
    }

    public static string? Str(this JsonNode? node, string name) =>
        node?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    public static long? Long(this JsonNode? node, string name) =>
        node?[name] is JsonValue v && v.TryGetValue<long>(out var n) ? n : null;

    public static bool? Bool(this JsonNode? node, string name) =>
        node?[name] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;

    public static IEnumerable<string> Strings(this JsonNode? node, string name) =>
        node?[name] is JsonArray a ? a.Select(x => x?.GetValue<string>() ?? "") : Enumerable.Empty<string>();

    /// <summary>A copy of the node, safe to keep after the request.</summary>
    public static JsonNode? Copy(this JsonNode? node) => node?.DeepClone();

    /// <summary>A date or date-time query value, or null when absent or not one.</summary>
    public static DateTimeOffset? When(string? value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at) ? at : null;

    /// <summary>
    /// The last instant a <c>to</c> query value covers. The client sends whole seconds and drops the
    /// fraction, so a <c>to</c> of whole seconds covers all of that second; a finer one is exact.
    /// </summary>
    public static DateTimeOffset? Until(string? value) =>
        When(value) is not { } at ? null : at.Ticks % TimeSpan.TicksPerSecond == 0 ? at.AddSeconds(1).AddTicks(-1) : at;

    /// <summary>A text/csv answer: a header row, then one row per item, each cell quoted when it must be.</summary>
    public static IResult Csv(string fileName, IEnumerable<string> header, IEnumerable<IEnumerable<object?>> rows)
    {
        static string Cell(object? value)
        {
            var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            return text.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
        }

        var csv = new StringBuilder().AppendJoin(',', header.Select(Cell)).Append("\r\n");
        foreach (var row in rows)
        {
            csv.AppendJoin(',', row.Select(Cell)).Append("\r\n");
        }

        return Results.File(Encoding.UTF8.GetBytes(csv.ToString()), "text/csv", fileName);
    }

    /// <summary>A one-page PDF that shows <paramref name="lines"/> as text.</summary>
    public static IResult Pdf(string fileName, IEnumerable<string> lines)
    {
        static string Escape(string s) => new string(s.Select(c => c < 32 || c > 126 ? '?' : c).ToArray())
            .Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

        var text = new StringBuilder("BT /F1 11 Tf 50 800 Td 14 TL\n");
        foreach (var line in lines.Take(55))
        {
            text.Append('(').Append(Escape(line)).Append(") Tj T*\n");
        }

        text.Append("ET");
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            "<< /Length " + text.Length + " >>\nstream\n" + text + "\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
        }

        var xref = pdf.Length;
        pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
        foreach (var offset in offsets)
        {
            pdf.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
        }

        pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
        return Results.File(Encoding.ASCII.GetBytes(pdf.ToString()), "application/pdf", fileName);
    }
}
