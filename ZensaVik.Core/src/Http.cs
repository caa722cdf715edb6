/*
 * Builds HttpClients with a 30-second timeout and a ZensaVik User-Agent, and reads optional
 * string properties from JSON.
 */
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Authentication;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using ZensaVik.Contracts;

namespace ZensaVik.Core;

/// <summary>HTTP clients: one place for the request timeout and the User-Agent. <paramref name="handler"/> is what they run through, when given.</summary>
internal static class Http
{
    public static HttpClient Create(HttpMessageHandler? handler)
    {
        // With disposeHandler false, disposing the client leaves a handed-in handler for its
        // owner.
        var http = handler != null ? new HttpClient(handler, disposeHandler: false) : new HttpClient();
        http.Timeout = TimeSpan.FromSeconds(30);
        // Uses major.minor.build from the entry assembly, or this one. Otherwise "0.0.0".
        var version = (Assembly.GetEntryAssembly() ?? typeof(Http).Assembly).GetName().Version?.ToString(3) ?? "0.0.0";
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"ZensaVik/{version}");
        return http;
    }
}

internal static class Json
{
    /// <summary>
    /// Returns null for a non-object, a missing property, or a non-string value such as a number.
    /// </summary>
    public static string? String(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object
        && obj.TryGetProperty(name, out var el)
        && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;
}
