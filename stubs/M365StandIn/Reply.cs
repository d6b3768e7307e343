// Stand-in for Microsoft 365, not the real service: one request as the handlers see it, and
// their answer.
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;

namespace M365StandIn;

/// <summary>The signed-in caller of a request: a user, or an app when <see cref="User"/> is null.</summary>
public sealed record Caller(TenantUser? User, string ClientId);

/// <summary>A request: decoded path without its leading slash, first value of each query option.</summary>
public sealed record Req(string Method, string Origin, string Path, string RawPath, Dictionary<string, string> Query,
    byte[] Body, IHeaderDictionary Headers, Caller? Caller = null)
{
    public string? Q(string name) => Query.TryGetValue(name, out var v) ? v : null;

    public JsonObject JsonBody => (Body.Length > 0 ? JsonNode.Parse(Body) as JsonObject : null)
        ?? throw new ApiError(400, "invalidRequest", "A JSON object body is required.");

    /// <summary>This request's URL with one query option set, for next links.</summary>
    public string Link(string name, string value)
    {
        var q = new Dictionary<string, string?>(Query.Select(kv => KeyValuePair.Create(kv.Key, (string?)kv.Value))) { [name] = value };
        return QueryHelpers.AddQueryString(Origin + RawPath, q);
    }

    public static Req Parse(string method, string origin, string target, byte[] body, IHeaderDictionary headers)
    {
        var at = target.IndexOf('?');
        var rawPath = at < 0 ? target : target[..at];
        var query = QueryHelpers.ParseQuery(at < 0 ? "" : target[at..]).ToDictionary(kv => kv.Key, kv => kv.Value.ToString());
        return new Req(method, origin, Uri.UnescapeDataString(rawPath).TrimStart('/'), rawPath, query, body, headers);
    }
}

/// <summary>An answer: JSON, a file, a page, or a redirect.</summary>
public sealed class Reply
{
    public int Status { get; init; } = 200;
    public JsonNode? Json { get; init; }
    public string? File { get; init; }
    public string? Text { get; init; }
    public string ContentType { get; init; } = "application/json";
    public string? Location { get; init; }

    public static Reply Ok(JsonNode json, int status = 200) => new() { Json = json, Status = status };
    public static Reply NoContent => new() { Status = 204 };

    public async Task WriteAsync(HttpContext ctx)
    {
        ctx.Response.StatusCode = Status;
        if (Location is not null) ctx.Response.Headers.Location = Location;
        if (File is not null)
        {
            ctx.Response.ContentType = ContentType;
            await ctx.Response.SendFileAsync(File);
        }
        else if ((Text ?? Json?.ToJsonString()) is { } body)
        {
            ctx.Response.ContentType = ContentType;
            await ctx.Response.Body.WriteAsync(Encoding.UTF8.GetBytes(body));
        }
    }
}
