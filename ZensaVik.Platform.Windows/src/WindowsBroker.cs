/*
 * Gets Microsoft work or school access tokens from the Web Account Manager in two ways that share
 * one request builder and one result reader. SilentAsync builds a request, picks a signed-in
 * account that fits the hint, and asks the broker with no UI. InteractiveAsync moves onto
 * UiContext when needed and has the broker draw its sheet over Owner or the foreground window.
 * Both paths build their request in RequestAsync and end in Read, which turns success into a
 * BrokerToken and every other status into an exception. Owner and UiContext are static settings
 * read at call time, so they must be set before an interactive request.
 */
using ZensaVik.Core;
using Windows.Security.Authentication.Web.Core;
using Windows.Security.Credentials;

namespace ZensaVik.Platform.Windows;

/// <summary>
/// Windows' Web Account Manager — the same OS facility that puts you in
/// Outlook already signed in. One call hands back an access token; if a
/// Windows account is signed in to Microsoft for Work or School, that
/// token arrives with no screen and no prompt.
///
/// It's a thin client of the OS's broker; nothing is stored or cached
/// here. When there's no signed-in account, or ZensaVik isn't approved
/// for the tenant, Windows simply says so and the caller can fall through
/// to the browser.
/// </summary>
public static class WindowsBroker
{
    private const string Provider = "https://login.microsoft.com";
    private const string Authority = "organizations"; // any work or school account

    /// <summary>
    /// The window Windows draws the work-account sign-in sheet over.
    /// Set, and it wins over the foreground window.
    /// </summary>
    public static nint Owner { get; set; }

    /// <summary>
    /// The context interactive requests are run on. When set, and the
    /// caller is elsewhere, the request is posted onto it.
    /// </summary>
    public static System.Threading.SynchronizationContext? UiContext { get; set; }

    // The foreground window, used as the owner when none was set.
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    /// <summary>
    /// Tries without a screen first — if the right account is already
    /// signed in to Windows this is the whole flow, no keyboard, no
    /// window, costs a round trip. If that fails for any reason the
    /// caller can still fall through to the browser. The silent call
    /// never prompts, so it needs no thread.
    /// </summary>
    public static async Task<BrokerToken> SilentAsync(
        string clientId, IEnumerable<string> scopes, string? loginHint)
    {
        var request = await RequestAsync(clientId, scopes, loginHint,
            WebTokenRequestPromptType.Default);

        // When an account is found the request is aimed at it; with none, the request-only
        // overload is used and the broker makes its own choice.
        var account = await AccountAsync(request.WebAccountProvider, clientId, loginHint);
        var result = account is not null
            ? await WebAuthenticationCoreManager.GetTokenSilentlyAsync(request, account)
            : await WebAuthenticationCoreManager.GetTokenSilentlyAsync(request);
        return Read(result, "silent");
    }

    /// <summary>Which account is signed in on the app's account provider.</summary>
    // The claimed address wins; with no claim or no match, the lone
    // account, so one-account machines keep their silence.
    private static async Task<WebAccount?> AccountAsync(
        WebAccountProvider provider, string clientId, string? loginHint)
    {
        try
        {
            var all = await WebAuthenticationCoreManager.FindAllAccountsAsync(
                provider, clientId);
            // Any status other than Success counts as no account, so the silent call still goes
            // ahead without one.
            if (all.Status != FindAllWebAccountsStatus.Success) return null;
            var accounts = all.Accounts.ToList();
            // With hint "a@x" and accounts "A@X" and "b@y", the case-insensitive match returns
            // "A@X"; with no match among two accounts the result is null, but a lone account is
            // returned even if its name differs from the hint.
            return accounts.FirstOrDefault(a =>
                       !string.IsNullOrEmpty(loginHint)
                       && a.UserName.Equals(loginHint, StringComparison.OrdinalIgnoreCase))
                   ?? (accounts.Count == 1 ? accounts[0] : null);
        }
        catch (Exception ex)
        {
            // Logged rather than swallowed, so a failure here doesn't
            // look like nothing was signed in.
            Diag.Warn("Windows sign-in: listing accounts failed", ex);
            return null;
        }
    }

    /// <summary>
    /// The interactive request: a window, and so a message loop. Runs on
    /// <see cref="UiContext"/> when one is set and the caller isn't on it.
    /// </summary>
    public static Task<BrokerToken> InteractiveAsync(
        string clientId, IEnumerable<string> scopes, string? loginHint)
    {
        var ui = UiContext;
        // With no context set, or when the caller is already on it, the request runs inline with
        // no hop.
        if (ui is null || SynchronizationContext.Current == ui)
            return InteractiveHereAsync(clientId, scopes.ToList(), loginHint);

        // RunContinuationsAsynchronously keeps the awaiting caller's code from running inline on
        // the UI thread when the result is set there.
        var done = new TaskCompletionSource<BrokerToken>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Scopes are copied to a list before posting, so a lazy sequence is enumerated on the
        // caller's thread rather than later on the UI context.
        var list = scopes.ToList();
        ui.Post(async _ =>
        {
            // The posted lambda is async void, so every exception must be caught here and moved
            // into the task; otherwise it would escape onto the context instead of reaching the
            // caller.
            try { done.SetResult(await InteractiveHereAsync(clientId, list, loginHint)); }
            catch (Exception ex) { done.SetException(ex); }
        }, null);
        return done.Task;
    }

    /// <summary>
    /// The interactive request on the current thread, owned by
    /// <see cref="Owner"/> or else the foreground window.
    /// </summary>
    private static async Task<BrokerToken> InteractiveHereAsync(
        string clientId, IEnumerable<string> scopes, string? loginHint)
    {
        var request = await RequestAsync(clientId, scopes, loginHint,
            WebTokenRequestPromptType.Default);
        // An Owner of zero means unset, so the window in the foreground at the moment of the call
        // becomes the parent instead.
        var result = await WebAuthenticationCoreManagerInterop
            .RequestTokenForWindowAsync(Owner != 0 ? Owner : GetForegroundWindow(),
                                        request);
        return Read(result, "interactive");
    }

    private static async Task<WebTokenRequest> RequestAsync(
        string clientId, IEnumerable<string> scopes, string? loginHint,
        WebTokenRequestPromptType prompt)
    {
        var provider = await WebAuthenticationCoreManager.FindAccountProviderAsync(Provider, Authority)
                       ?? throw new BrokerUiRequiredException(
                           "Windows' Microsoft sign-in isn't available in this session.");

        // The broker takes scopes as one space-separated string; openid and profile are always
        // added and Distinct drops repeats, so ["Mail.Send", "openid"] becomes "Mail.Send openid
        // profile".
        var request = new WebTokenRequest(provider,
            string.Join(" ", scopes.Concat(new[] { "openid", "profile" }).Distinct()), clientId, prompt);
        request.Properties["api-version"] = "2.0";
        request.Properties["authority"] = "https://login.microsoftonline.com/organizations";
        // Only a non-empty hint is sent, so an empty string behaves like no hint.
        if (!string.IsNullOrEmpty(loginHint))
            request.Properties["LoginHint"] = loginHint;
        return request;
    }

    private static BrokerToken Read(WebTokenRequestResult result, string how)
    {
        switch (result.ResponseStatus)
        {
            case WebTokenRequestStatus.Success:
                var response = result.ResponseData[0];
                // A missing or empty ID token property gives null rather than an empty string,
                // which the log line and the caller both rely on.
                var id = response.Properties.TryGetValue("wamcompat_id_token", out var v) && v.Length > 0
                    ? v : null;
                // A response with no account gives an empty name; the log line only says whether
                // one was present and never writes the address.
                var account = response.WebAccount?.UserName ?? "";
                Diag.Info($"Windows sign-in ({how}): token for " +
                          $"{(account.Length > 0 ? "the session's account" : "an account")}, ID token " +
                          $"{(id is null ? "NOT returned" : "returned")}.");
                return new BrokerToken(response.Token, id, account);
            case WebTokenRequestStatus.UserInteractionRequired:
                // These throw the same exception type as a missing provider, so a caller can
                // handle needing a prompt, a cancel and no broker alike.
                throw new BrokerUiRequiredException("Microsoft wants you to sign in.");
            case WebTokenRequestStatus.UserCancel:
                throw new BrokerUiRequiredException("Microsoft sign-in was cancelled.");
            default:
                var error = result.ResponseError;
                // The detail puts the status first, then the error code as eight upper-case hex
                // digits, then the broker's message.
                var detail = error is null
                    ? result.ResponseStatus.ToString()
                    : $"{result.ResponseStatus} 0x{error.ErrorCode:X8} {error.ErrorMessage}";
                Diag.Warn($"Windows sign-in ({how}) failed: {detail}");
                // The one failure with a cure that isn't "sign in again":
                // the org admin must approve ZensaVik once, and until
                // they do every new user is refused.
                if (ZensaVik.Core.MailApps.AsksForAdminApproval(error?.ErrorMessage))
                    throw new MailSendException(
                        "Your Microsoft 365 administrator needs to approve ZensaVik once for " +
                        "your organisation.",
                        detail: detail, code: ZensaVik.Core.MailApps.AdminApprovalCode);
                // Any other failure shows the broker's message when it is non-empty, and otherwise
                // the status name.
                throw new MailSendException(
                    "Windows couldn't sign you in to Microsoft: " +
                    (error?.ErrorMessage is { Length: > 0 } e ? e : result.ResponseStatus.ToString()));
        }
    }
}
