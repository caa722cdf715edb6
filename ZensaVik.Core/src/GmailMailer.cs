/*
 * Signs a sender in to Google with the loopback-redirect and PKCE flow, then keeps an access token
 * usable for Gmail sends. SignInAsync opens a one-use local listener and sends the browser to the
 * consent page. It ignores stray requests until the redirect carrying its own state arrives, then
 * trades the code at the token endpoint. TokenAsync serves both that exchange and RefreshAsync,
 * and turns each reply into GoogleTokens with the email read from the id_token. GoogleTokenSource
 * holds the latest tokens and refreshes only when they have run out or a refresh is forced.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZensaVik.Core;

/// <summary>What sign-in gives: the short-lived <see cref="AccessToken"/>, its
/// <see cref="ExpiresAt"/>, the long-lived <see cref="RefreshToken"/>, and the
/// signed-in <see cref="Email"/> address.</summary>
public sealed record GoogleTokens(string AccessToken, DateTime ExpiresAt, string? RefreshToken, string? Email);

/// <summary>
/// Google sign-in for an installed app (RFC 8252 loopback redirect with PKCE),
/// and the token endpoint calls that follow it.
/// </summary>
public sealed class GoogleSignIn(HttpClient http, string clientId, string clientSecret)
{
    // openid + email: who the token identifies, so the sender sees the address
    // ZensaVik will send from. gmail.send: the one capability it needs.
    public const string Scopes = "openid email https://www.googleapis.com/auth/gmail.send";

    private const string AuthorizeEndpoint = "https://accounts.google.com/o/oauth2/v2/auth";
    internal const string TokenEndpoint = "https://oauth2.googleapis.com/token";
    internal const string RevokeEndpoint = "https://oauth2.googleapis.com/revoke";

    /// <summary>Opens the consent page via <paramref name="openBrowser"/> and waits
    /// for Google to redirect back to the loopback listener. Throws
    /// <see cref="MailSendException"/> if the sender declines or no token can be had.</summary>
    public async Task<GoogleTokens> SignInAsync(Action<string> openBrowser, CancellationToken ct)
    {
        // Port 0 lets the operating system pick a free port, and binding to loopback means only
        // this machine can reach the redirect.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            // The same redirect string must appear both in the consent URL and in the token
            // exchange, or Google rejects the code.
            var redirect = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            // PKCE (RFC 7636): the code is redeemable only by someone who ran
            // the flow from this device.
            var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
            // State is fresh per sign-in. A redirect whose state differs is answered but never
            // exchanged.
            var state = Base64Url(RandomNumberGenerator.GetBytes(16));
            openBrowser(AuthorizeUrl(redirect, state, Challenge(verifier)));

            // A browser that pre-connects or follows up with favicon.ico must
            // not fail the sign-in, so listen until the request that carries
            // this sign-in's state arrives (within the caller's timeout).
            while (true)
            {
                // Cancelling ct ends the wait here. The finally block then stops the listener on
                // every exit path.
                using var client = await listener.AcceptTcpClientAsync().WaitAsync(ct);
                var query = await ReadRequestQueryAsync(client, ct);
                var error = query?.GetValueOrDefault("error");
                var code = query?.GetValueOrDefault("code");
                var returnedState = query?.GetValueOrDefault("state");
                // A null query (a non-GET request or another path) or a bare "/" carries neither
                // code nor error, so the browser gets a neutral page and listening goes on.
                if (code is null && error is null)
                {
                    await ReplyAsync(client, "Nothing to do here.", ct);
                    continue;
                }
                if (returnedState != state)
                {
                    await ReplyAsync(client, "This sign-in didn't come from ZensaVik. Close this window.", ct);
                    continue;
                }
                // The browser is answered before throwing or exchanging, so its window shows a
                // result even if the token call later fails.
                await ReplyAsync(client, error is null
                    ? "Signed in. You can close this window and go back to ZensaVik."
                    : "Not signed in. You can close this window.", ct);
                if (error is not null)
                    throw new MailSendException(error == "access_denied"
                        ? "Google sign-in was cancelled."
                        : $"Google sign-in failed ({error}).");
                // The code is non-null here: error is null, and the check above ruled out both
                // being null.
                return await TokenAsync(new()
                {
                    ["code"] = code!,
                    ["code_verifier"] = verifier,
                    ["redirect_uri"] = redirect,
                    ["grant_type"] = "authorization_code",
                }, ct);
            }
        }
        finally { listener.Stop(); }
    }

    /// <summary>
    /// Each value is escaped separately, so the spaces in the scope list become %20 and the
    /// redirect's colons and slashes are encoded.
    /// </summary>
    internal string AuthorizeUrl(string redirect, string state, string challenge) =>
        AuthorizeEndpoint + "?" + string.Join("&", new Dictionary<string, string>
        {
            ["client_id"] = clientId,
            ["redirect_uri"] = redirect,
            ["response_type"] = "code",
            ["scope"] = Scopes,
            ["code_challenge"] = challenge,
            ["code_challenge_method"] = "S256",
            ["state"] = state,
            // A refresh token is only issued on consent (prompt), and the
            // sender may hold several Google accounts (account chooser).
            ["access_type"] = "offline",
            ["prompt"] = "consent select_account",
        }.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)));

    /// <summary>Trades a stored refresh token for a fresh access token.</summary>
    public Task<GoogleTokens> RefreshAsync(string refreshToken, CancellationToken ct) => TokenAsync(
        new() { ["refresh_token"] = refreshToken, ["grant_type"] = "refresh_token" }, ct);

    /// <summary>Best effort: tells Google to invalidate the token.</summary>
    public async Task RevokeAsync(string token)
    {
        // The response is disposed unread. Any exception goes to Diag.Warn and is not rethrown, so
        // sign-out never fails because of this call.
        try { (await http.PostAsync(RevokeEndpoint, new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = token }))).Dispose(); }
        catch (Exception ex) { Diag.Warn("Couldn't tell Google to revoke the sign-in", ex); }
    }

    private async Task<GoogleTokens> TokenAsync(Dictionary<string, string> form, CancellationToken ct)
    {
        // Client credentials are added here, so both the code exchange and the refresh send them.
        form["client_id"] = clientId;
        form["client_secret"] = clientSecret;
        HttpResponseMessage res;
        // Only HttpRequestException is turned into the offline message. Other exceptions from the
        // post, such as cancellation, pass through unchanged.
        try { res = await http.PostAsync(TokenEndpoint, new FormUrlEncodedContent(form), ct); }
        catch (HttpRequestException ex)
        { throw new MailSendException("Couldn't reach Google. Check the internet connection and try again.", ex); }
        using (res)
        {
            JsonNode? json = null;
            // An unparseable body leaves json null, so the status check below still reports the
            // HTTP code.
            try { json = JsonNode.Parse(await res.Content.ReadAsStringAsync(ct)); } catch { }
            if (!res.IsSuccessStatusCode)
                throw new MailSendException(json?["error"]?.GetValue<string>() == "invalid_grant"
                    ? "Google needs you to sign in again (Settings > Email account)."
                    : $"Google sign-in failed ({(int)res.StatusCode} {json?["error"]}).");
            var access = json?["access_token"]?.GetValue<string>()
                ?? throw new MailSendException("Google didn't give a sign-in token.");
            // Renew a minute early to cover the send that follows this call.
            var seconds = json?["expires_in"]?.GetValue<int>() ?? 3600;
            // The expiry is set 60 seconds early: the default 3600 gives 59 minutes from now.
            // RefreshToken is null whenever the reply carries none.
            return new GoogleTokens(
                access,
                DateTime.UtcNow.AddSeconds(seconds - 60),
                json?["refresh_token"]?.GetValue<string>(),
                // The address comes from the id_token's own payload, with no
                // separate userinfo round trip.
                EmailFromIdToken(json?["id_token"]?.GetValue<string>()));
        }
    }

    /// <summary>The "email" claim of an id_token from Google's token endpoint.
    /// Read without checking the signature: the token just came over TLS from
    /// that endpoint in response to this call.</summary>
    internal static string? EmailFromIdToken(string? idToken)
    {
        var parts = idToken?.Split('.');
        if (parts is not { Length: 3 }) return null;
        try
        {
            // The payload is base64url. Swapping '-' and '_' back and padding to a multiple of 4
            // lets Convert read it. For example, a length of 10 gets "==" and a length of 12 gets
            // nothing.
            var b64 = parts[1].Replace('-', '+').Replace('_', '/');
            b64 += new string('=', (4 - b64.Length % 4) % 4);
            return JsonNode.Parse(Convert.FromBase64String(b64))?["email"]?.GetValue<string>();
        }
        catch { return null; }
    }

    internal static string Challenge(string verifier) =>
        Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>
    /// Padding is dropped and the URL-unsafe characters are swapped. The 32-byte verifier becomes
    /// 43 characters and the 16-byte state 22.
    /// </summary>
    private static string Base64Url(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>The redirect's query. Bounded: a browser always closes its side
    /// after its request, so this waits out only a slow or silent client.</summary>
    private static async Task<Dictionary<string, string>?> ReadRequestQueryAsync(TcpClient client, CancellationToken ct)
    {
        var stream = client.GetStream();
        var buffer = new byte[8192];
        var read = 0;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source ends the read after 10 seconds, or earlier if the caller cancels.
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        while (read < buffer.Length)
        {
            int n;
            // A silent client that outlasts the timeout is treated like any other stray request.
            try { n = await stream.ReadAsync(buffer.AsMemory(read), timeout.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
            if (n == 0) break;
            read += n;
            // Only the request line is needed, so reading stops at the first CRLF, when the peer
            // closes, or when the 8 KB buffer is full.
            if (Encoding.ASCII.GetString(buffer, 0, read).Contains("\r\n")) break;
        }
        var firstLine = Encoding.ASCII.GetString(buffer, 0, read).Split("\r\n")[0].Split(' ');
        if (firstLine.Length < 2 || firstLine[0] != "GET" ||
            (firstLine[1] != "/" && !firstLine[1].StartsWith("/?")))
            return null; // favicon and the like: the caller answers, keep listening
        // "/?" is stripped, and a bare "/" yields an empty dictionary rather than null. For
        // example, "/?code=a%2Fb&state=x" gives code "a/b" and state "x". The first of any
        // duplicate keys wins, and '+' becomes a space in values only.
        return (firstLine[1].Length > 2 ? firstLine[1][2..] : "")
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .GroupBy(p => Uri.UnescapeDataString(p[0]))
            .ToDictionary(g => g.Key, g => Uri.UnescapeDataString((g.First().ElementAtOrDefault(1) ?? "").Replace('+', ' ')));
    }

    private static async Task ReplyAsync(TcpClient client, string message, CancellationToken ct)
    {
        var body = "<!doctype html><meta charset=\"utf-8\"><title>ZensaVik</title>" +
            $"<p style=\"font-family:Segoe UI,Arial,sans-serif;font-size:16px;margin:40px\">{WebUtility.HtmlEncode(message)}</p>";
        var bytes = Encoding.UTF8.GetBytes(body);
        // Content-Length counts UTF-8 bytes, not characters. Connection: close tells the browser
        // not to reuse the socket that is disposed after the reply.
        var head = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n");
        var stream = client.GetStream();
        await stream.WriteAsync(head, ct);
        await stream.WriteAsync(bytes, ct);
    }
}

/// <summary>
/// Hands out a valid access token: reuses the one on file, or trades the refresh
/// token for a new one when it has run out or a refresh is asked for. The first
/// token can be handed in by the sign-in that produced it. Not thread-safe: one
/// send at a time.
/// </summary>
public sealed class GoogleTokenSource(GoogleSignIn signIn, string refreshToken, GoogleTokens? first = null)
{
    /// <summary>
    /// A token handed in by sign-in is used until it expires, so the first send needs no refresh.
    /// </summary>
    private GoogleTokens? current = first;

    public async Task<string> GetAsync(bool refresh, CancellationToken ct)
    {
        // ExpiresAt already runs a minute early, so a token returned here has at least that margin
        // left.
        if (!refresh && current is not null && current.ExpiresAt > DateTime.UtcNow)
            return current.AccessToken;
        // Every refresh trades the refresh token given at construction, whatever refresh token the
        // reply carries.
        current = await signIn.RefreshAsync(refreshToken, ct);
        return current.AccessToken;
    }
}
