/*
 * Signs a person in to a Microsoft or Google mailbox, records the provider and address in the
 * settings, and hands out mail-account objects whose token callbacks fetch access tokens when a
 * send needs them. Each connect method gets a token first and only then calls ForgetAsync, records
 * the new account and saves the settings. For Microsoft, Windows sign-in is tried first when
 * WindowsPlatform.UseWindowsSignIn is set. After that comes one cached MSAL client with a per-user
 * token cache file, and a browser prompt comes last. Google tokens come from a token source kept
 * in static fields and keyed by the refresh token. ProveAsync returns a token that proves to the
 * shared host who is signed in.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;
using ZensaVik.Core;
using ZensaVik.Contracts;

namespace ZensaVik.Platform.Windows;

/// <summary>The person's own mailbox, from either one.</summary>
public static class WindowsMailAccounts
{
    // Mail.Send is all the sending uses; it never reads inboxes.
    private static readonly string[] MicrosoftScopes = { "User.Read", "Mail.Send" };
    /// <summary>
    /// Every account object and sign-in call here uses this one client, and its ten-minute timeout
    /// bounds each request, sends included.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// MsalAsync builds the MSAL client once per client ID. msalFor holds the ID that msal was
    /// built for, so a changed ID in the settings makes MsalAsync build a new client.
    /// </summary>
    private static IPublicClientApplication? msal;
    private static string? msalFor;
    /// <summary>
    /// These hold the cached Google token source and the refresh token it was made from. Current
    /// rebuilds the source when the settings hold a different refresh token, and ForgetAsync clears
    /// both fields.
    /// </summary>
    private static GoogleTokenSource? google;
    private static string? googleFor;

    // MARK: Ready

    /// <summary>Ready to sign in to Microsoft.</summary>
    public static bool MicrosoftReady(AppSettings s) => s.MicrosoftClientId.Length > 0;

    /// <summary>Ready to sign in to Google.</summary>
    public static bool GoogleReady(AppSettings s) =>
        s.GoogleClientId.Length > 0 && s.GoogleClientSecret.Length > 0;

    // MARK: Use

    /// <summary>The signed-in mailbox, or null.</summary>
    public static IMailAccount? Current(AppSettings s)
    {
        // No account object is returned until the settings record an account, whatever client IDs
        // are set.
        if (!s.HasMailAccount) return null;
        // Microsoft 365 and personal both ride Entra.
        if ((s.MailAccountProvider is MailProvider.Microsoft365 or MailProvider.OutlookCom) && MicrosoftReady(s))
            return new GraphMailAccount(Http, s.MailAccountAddress,
                token: (refresh, ct) => MicrosoftTokenAsync(s, refresh, ct), s.MailAccountProvider);
        // Google needs a client ID, a secret and a stored refresh token. If any one is missing, or
        // the provider is neither Microsoft nor Google, the method falls through to null.
        if (s.MailAccountProvider == MailProvider.Google && GoogleReady(s) && s.GoogleRefreshToken.Length > 0)
        {
            // The token source is kept while the refresh token is the same, so a
            // fresh access token survives between uploads.
            if (google == null || googleFor != s.GoogleRefreshToken)
            {
                // The null third argument starts the source with no tokens. ConnectGoogleAsync
                // instead passes the tokens it has just received.
                google = new GoogleTokenSource(
                    new GoogleSignIn(Http, s.GoogleClientId, s.GoogleClientSecret),
                    s.GoogleRefreshToken, null);
                googleFor = s.GoogleRefreshToken;
            }
            // The method group binds the current source instance, so a later rebuild of the cached
            // source doesn't change accounts already handed out.
            return new GmailAccount(Http, s.MailAccountAddress, token: google.GetAsync);
        }
        return null;
    }

    // MARK: Microsoft

    /// <summary>Sign in; remember who.</summary>
    public static async Task ConnectMicrosoftAsync(AppSettings s, CancellationToken ct)
    {
        // Windows sign-in first, where it runs; the browser is what's left when it fails.
        if (WindowsPlatform.UseWindowsSignIn)
        {
            // A BrokerUiRequiredException is rethrown as a MailSendException for the person to
            // see. MailSendException and cancellation pass straight up. Any other failure is
            // logged, and the browser sign-in below runs instead.
            try
            {
                var token = await WindowsBroker.InteractiveAsync(s.MicrosoftClientId, MicrosoftScopes, null);
                // The access token is wrapped in a callback that ignores both of its arguments,
                // because AddressAsync takes the same callback shape as the account objects.
                var found = await GraphMailAccount.AddressAsync(
                    Http, token: (_, _) => Task.FromResult(token.AccessToken), ct);
                // The earlier sign-in is forgotten only after the new token and address were
                // obtained, so a failed attempt leaves the previous account recorded.
                await ForgetAsync(s);
                // The broker path always records Microsoft365, never OutlookCom.
                // MicrosoftTokenAsync sends only this value to the broker.
                s.MailAccountProvider = MailProvider.Microsoft365;
                // If Graph returns an empty address, the broker's account name is stored instead.
                s.MailAccountAddress = found.Length > 0 ? found : token.Account;
                // DisconnectAsync resets SendBy only while it still holds "account".
                s.SendBy = "account";
                s.Save();
                return;
            }
            catch (BrokerUiRequiredException ex)
            {
                throw new MailSendException(ex.Message, ex);
            }
            catch (Exception ex) when (ex is not MailSendException and not OperationCanceledException)
            {
                Diag.Warn("Windows sign-in for email failed; using the browser instead", ex);
            }
        }
        var app = await MsalAsync(s);
        AuthenticationResult result;
        try
        {
            // SelectAccount makes MSAL show the account picker even when it has an account cached.
            result = await Interactive(app, ct)
                .WithPrompt(Prompt.SelectAccount)   // a business and a personal account both work
                .ExecuteAsync(ct);
        }
        catch (MsalException ex)
        {
            // Every MSAL failure, cancellation included, reaches the caller as a
            // MailSendException.
            throw MicrosoftError(ex, s);
        }
        var address = await GraphMailAccount.AddressAsync(Http, token: (_, _) => Task.FromResult(result.AccessToken), ct);
        await ForgetAsync(s, result.Account);
        // The tenant ID on the result picks the provider, and any tenant other than the Microsoft
        // personal-account tenant is recorded as Microsoft365.
        s.MailAccountProvider = result.TenantId == MailApps.MicrosoftPersonalTenant ? MailProvider.OutlookCom : MailProvider.Microsoft365;
        s.MailAccountAddress = address.Length > 0 ? address : result.Account.Username;
        s.SendBy = "account";
        s.Save();
    }

    // MARK: Shared host

    /// <summary>Prove who's signed in, for the shared host.</summary>
    public static async Task<SharedHostProof?> ProveAsync(AppSettings s, bool interactive, CancellationToken ct)
    {
        // Only a Microsoft address serves as a login hint. With no hint, the MSAL cache lookup
        // below matches no account, so the silent MSAL step is skipped.
        var hint = s.MailAccountProvider == MailProvider.Microsoft365 ? s.MailAccountAddress : null;
        // Windows sign-in first, where it runs.
        if (WindowsPlatform.UseWindowsSignIn)
        {
            try
            {
                // The broker asks for the app's own API scope, not the mail scopes. Its access
                // token becomes the proof, labelled "microsoft-api", and an empty token falls
                // through to the next step.
                var token = await WindowsBroker.SilentAsync(
                    s.MicrosoftClientId, [MailApps.ZensaVikApiScope(s.MicrosoftClientId)], hint);
                if (token.AccessToken.Length > 0) return new SharedHostProof("microsoft-api", token.AccessToken);
            }
            catch (BrokerUiRequiredException) { /* asks, below */ }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Diag.Warn("Windows sign-in (silent) for the shared host failed", ex);
            }
            // In the interactive broker step, only a cancellation or an admin-approval
            // MailSendException stops the method. Other broker failures are logged, and the MSAL
            // path is tried.
            if (interactive)
            {
                try
                {
                    var token = await WindowsBroker.InteractiveAsync(
                        s.MicrosoftClientId, [MailApps.ZensaVikApiScope(s.MicrosoftClientId)], hint);
                    if (token.AccessToken.Length > 0) return new SharedHostProof("microsoft-api", token.AccessToken);
                }
                catch (BrokerUiRequiredException ex) when (ex.Message.Contains("cancelled"))
                {
                    throw new MailSendException(ex.Message, ex);
                }
                catch (MailSendException ex) when (ex.Code == MailApps.AdminApprovalCode)
                {
                    throw;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Diag.Warn("Windows sign-in (interactive) for the shared host failed", ex);
                }
            }
        }
        // The MSAL path proves identity with the ID token, labelled "microsoft", rather than with
        // the access token.
        var app = await MsalAsync(s);
        try
        {
            var account = (await app.GetAccountsAsync())
                .FirstOrDefault(a => hint != null && a.Username.Equals(hint, StringComparison.OrdinalIgnoreCase));
            if (account != null)
            {
                // Silent acquisition here uses the mail scopes. Any MsalException moves the flow
                // on to the interactive step.
                var silent = await app.AcquireTokenSilent(MicrosoftScopes, account).ExecuteAsync(ct);
                if (!string.IsNullOrEmpty(silent.IdToken))
                    return new SharedHostProof("microsoft", silent.IdToken);
            }
        }
        catch (MsalException) { /* ask, below */ }
        // A caller that isn't interactive gets an exception rather than a browser window.
        if (!interactive)
            throw new MailSendException("Microsoft wants you to sign in.");
        try
        {
            var builder = Interactive(app, ct).WithPrompt(Prompt.SelectAccount);
            if (hint != null) builder = builder.WithLoginHint(hint);
            var result = await builder.ExecuteAsync(ct);
            // An empty ID token is reported as a failure rather than returned.
            return !string.IsNullOrEmpty(result.IdToken)
                ? new SharedHostProof("microsoft", result.IdToken)
                : throw new MailSendException("Microsoft didn't confirm who you are. Try again.");
        }
        catch (MsalException ex)
        {
            throw MicrosoftError(ex, s);
        }
    }

    /// <summary>A browser window doing the sign-in.</summary>
    private static AcquireTokenInteractiveParameterBuilder Interactive(IPublicClientApplication app, CancellationToken ct)
    {
        // The person's own browser signs them in, and the page tells them to come back.
        return app.AcquireTokenInteractive(MicrosoftScopes)
            .WithUseEmbeddedWebView(false)
            .WithSystemWebViewOptions(new SystemWebViewOptions
            {
                HtmlMessageSuccess =
                    "<p style=\"font-family:Segoe UI,Arial,sans-serif;font-size:16px;margin:40px\">" +
                    "Signed in. You can close this window and go back to ZensaVik.</p>",
                HtmlMessageError =
                    "<p style=\"font-family:Segoe UI,Arial,sans-serif;font-size:16px;margin:40px\">" +
                    "Not signed in: {0} {1}. You can close this window.</p>",
                // Opened the way this app opens every link, as Google's sign-in is: MSAL's own
                // fallback runs cmd.exe, which only Windows has.
                OpenBrowserAsync = uri => { Shell.OpenUrl(uri.AbsoluteUri); return Task.CompletedTask; },
            });
    }

    /// <summary>
    /// The "admin_approval" code lets ProveAsync rethrow this exception past its catch-all handler.
    /// </summary>
    private static MailSendException MicrosoftError(MsalException ex, AppSettings s) =>
        new(MicrosoftProblem(ex, s), ex,
            code: MailApps.AsksForAdminApproval(ex.Message) ? MailApps.AdminApprovalCode : null);

    /// <summary>Microsoft's words, turned into something a person can act on.</summary>
    private static string MicrosoftProblem(MsalException ex, AppSettings s)
    {
        // Cancellation is matched on MSAL's error code. The admin-consent cases are matched on
        // codes in the message text, and any other message is passed on with a prefix.
        if (ex.ErrorCode == "authentication_canceled") return "Microsoft sign-in was cancelled.";
        var message = ex.Message;
        if (message.Contains("AADSTS65001") || message.Contains("AADSTS90094") || message.Contains("AADSTS90095"))
            return "Your Microsoft 365 administrator needs to approve ZensaVik once for your organisation. " +
                   "Send them this link: " + MailApps.MicrosoftAdminConsentUrl(s.MicrosoftClientId);
        return "Microsoft sign-in failed: " + message;
    }

    private static async Task<IPublicClientApplication> MsalAsync(AppSettings s)
    {
        // The built client is reused while the client ID is unchanged.
        if (msal != null && msalFor == s.MicrosoftClientId) return msal;
        // "common" signs in anyone: a business (Microsoft 365) account and a
        // personal one.
        var app = PublicClientApplicationBuilder.Create(s.MicrosoftClientId)
            .WithAuthority(Microsoft.Identity.Client.AzureCloudInstance.AzurePublic, "common")
            .WithRedirectUri("http://localhost")
            .Build();
        // The cache file is kept with Windows' own protection; elsewhere the helper asks for a
        // keyring this PC doesn't have, so there the sign-in lasts for the run.
        if (OperatingSystem.IsWindows())
            (await MsalCacheHelper.CreateAsync(
                new StorageCreationPropertiesBuilder("microsoft-signin.cache", WindowsPlatform.UserFolder).Build())
            ).RegisterCache(app.UserTokenCache);
        // The token cache file is registered before the client is stored, so every later caller
        // shares the same cached accounts in the per-user local folder.
        msal = app;
        msalFor = s.MicrosoftClientId;
        return app;
    }

    // MARK: Google

    /// <summary>Sign in to Google; remember who.</summary>
    public static async Task ConnectGoogleAsync(AppSettings s, CancellationToken ct)
    {
        // The same GoogleSignIn instance later backs the token source, so its client ID and secret
        // serve both sign-in and refresh.
        var signIn = new GoogleSignIn(Http, s.GoogleClientId, s.GoogleClientSecret);
        var tokens = await signIn.SignInAsync(Shell.OpenUrl, ct);
        // Without a refresh token and an address, the method throws before forgetting or saving
        // anything.
        if (tokens.RefreshToken == null || tokens.Email == null)
            throw new MailSendException("Google didn't confirm the account. Try connecting again.");
        await ForgetAsync(s);
        s.MailAccountProvider = MailProvider.Google;
        s.MailAccountAddress = tokens.Email;
        s.GoogleRefreshToken = tokens.RefreshToken;
        // The source starts with the tokens just received instead of null, as Current would give
        // it.
        google = new GoogleTokenSource(signIn, tokens.RefreshToken, tokens);
        googleFor = tokens.RefreshToken;
        s.SendBy = "account";
        s.Save();
    }

    // MARK: Disconnect

    /// <summary>Forget them.</summary>
    public static async Task DisconnectAsync(AppSettings s)
    {
        // The same forget step that the connect methods use runs first, so both Google and
        // Microsoft sign-ins are let go.
        await ForgetAsync(s);
        s.MailAccountProvider = MailProvider.Unknown;
        s.MailAccountAddress = "";
        // SendBy is replaced only when it is "account", and then with the default for the detected
        // email app. Any other choice stays.
        if (s.SendBy == "account")
            s.SendBy = SendWays.DefaultFor(new SendWays.Environment(EmailApp.Detect(), false, false, null, true), false);
        s.Save();
    }

    /// <summary>Let the sign-in go, keeping the given MSAL account if one is passed.</summary>
    private static async Task ForgetAsync(AppSettings s, IAccount? keep = null)
    {
        // The stored Google refresh token is revoked, and then the token and the cached token
        // source are cleared.
        if (s.GoogleRefreshToken.Length > 0)
        {
            await new GoogleSignIn(Http, s.GoogleClientId, s.GoogleClientSecret)
                .RevokeAsync(s.GoogleRefreshToken);
            s.GoogleRefreshToken = "";
            google = null;
            googleFor = null;
        }
        // Every cached MSAL account other than the kept one is removed, not just the recorded one.
        // Any failure here is swallowed.
        if (MicrosoftReady(s))
        {
            try
            {
                var app = await MsalAsync(s);
                foreach (var account in await app.GetAccountsAsync())
                    if (keep == null || account.HomeAccountId?.Identifier != keep.HomeAccountId?.Identifier)
                        await app.RemoveAsync(account);
            }
            catch { /* already signed out */ }
        }
    }

    // MARK: Tokens

    private static async Task<string> MicrosoftTokenAsync(AppSettings s, bool refresh, CancellationToken ct)
    {
        // Where Windows sign-in runs, the token comes from Windows.
        if (WindowsPlatform.UseWindowsSignIn && s.MailAccountProvider == MailProvider.Microsoft365)
        {
            // The broker is used only for Microsoft accounts, not personal ones. The silent call
            // comes first and the interactive one only on BrokerUiRequiredException. Other broker
            // failures are logged and fall through to MSAL.
            try
            {
                return (await WindowsBroker.SilentAsync(
                    s.MicrosoftClientId, MicrosoftScopes, s.MailAccountAddress)).AccessToken;
            }
            catch (BrokerUiRequiredException)
            {
                try
                {
                    return (await WindowsBroker.InteractiveAsync(
                        s.MicrosoftClientId, MicrosoftScopes, s.MailAccountAddress)).AccessToken;
                }
                catch (BrokerUiRequiredException ex)
                {
                    // A broker that still can't show its prompt ends the attempt rather than
                    // falling through to the browser.
                    throw new MailSendException(ex.Message, ex);
                }
                catch (Exception ex) when (ex is not MailSendException and not OperationCanceledException)
                {
                    Diag.Warn("Windows sign-in (interactive) failed; trying the browser", ex);
                }
            }
            catch (Exception ex) when (ex is not MailSendException and not OperationCanceledException)
            {
                Diag.Warn("Windows sign-in (silent) failed; trying the browser", ex);
            }
        }
        // The cached account whose name matches the recorded address is preferred,
        // case-insensitively. Otherwise any cached account is used.
        var app = await MsalAsync(s);
        var accounts = await app.GetAccountsAsync();
        var account = accounts.FirstOrDefault(a =>
            a.Username.Equals(s.MailAccountAddress, StringComparison.OrdinalIgnoreCase)) ?? accounts.FirstOrDefault();
        try
        {
            // Having no cached account is raised as UI-required, so it takes the same browser path
            // as an expired sign-in.
            if (account == null) throw new MsalUiRequiredException("no_account_for_login_hint", "not signed in");
            // When the caller passes refresh, the cached access token is skipped and a new one is
            // requested.
            var result = await app.AcquireTokenSilent(MicrosoftScopes, account)
                .WithForceRefresh(refresh)
                .ExecuteAsync(ct);
            return result.AccessToken;
        }
        catch (MsalUiRequiredException)
        {
            try
            {
                // The browser prompt is pre-filled with the recorded address.
                return (await Interactive(app, ct).WithLoginHint(s.MailAccountAddress)
                    .ExecuteAsync(ct)).AccessToken;
            }
            catch (MsalException ex)
            {
                throw MicrosoftError(ex, s);
            }
        }
        catch (MsalException ex)
        {
            throw MicrosoftError(ex, s);
        }
    }
}
