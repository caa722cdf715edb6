/*
 * Stand-in for the Windows Runtime's Web Account Manager types (Windows.Security.Credentials and
 * Windows.Security.Authentication.Web.Core, and the WebAuthenticationCoreManagerInterop helper)
 * that WindowsBroker.cs signs in through. No package serves them for net48, and there is no
 * sign-in broker here: this PC answers as a Windows without one does. FindAccountProviderAsync
 * finds no provider, so the broker's caller falls back to the browser sign-in; the other requests
 * answer that the broker is not available on this PC.
 */
namespace Windows.Security.Credentials
{
    /// <summary>An account provider, such as Microsoft's work or school accounts.</summary>
    public sealed class WebAccountProvider
    {
        public WebAccountProvider(string id, string authority) { Id = id; Authority = authority; }
        public string Id { get; }
        public string Authority { get; }
    }

    /// <summary>An account signed in to Windows.</summary>
    public sealed class WebAccount
    {
        public WebAccount(WebAccountProvider provider, string userName) { WebAccountProvider = provider; UserName = userName; }
        public WebAccountProvider WebAccountProvider { get; }
        public string UserName { get; }
    }
}

namespace Windows.Security.Authentication.Web.Core
{
    using Windows.Security.Credentials;

    public enum WebTokenRequestPromptType { Default, ForceAuthentication }

    public enum WebTokenRequestStatus { Success, UserCancel, AccountSwitch, UserInteractionRequired, AccountProviderNotAvailable, ProviderError }

    public enum FindAllWebAccountsStatus { Success, NotAllowedByProvider, NotSupportedByProvider, ProviderError }

    /// <summary>A token request to one provider.</summary>
    public sealed class WebTokenRequest
    {
        public WebTokenRequest(WebAccountProvider provider, string scope, string clientId, WebTokenRequestPromptType promptType)
        {
            WebAccountProvider = provider;
            Scope = scope;
            ClientId = clientId;
            PromptType = promptType;
        }
        public WebAccountProvider WebAccountProvider { get; }
        public string Scope { get; }
        public string ClientId { get; }
        public WebTokenRequestPromptType PromptType { get; }
        public IDictionary<string, string> Properties { get; } = new Dictionary<string, string>();
    }

    /// <summary>One token in a successful answer.</summary>
    public sealed class WebTokenResponse
    {
        public WebTokenResponse(string token, WebAccount? account) { Token = token; WebAccount = account; }
        public string Token { get; }
        public WebAccount? WebAccount { get; }
        public IDictionary<string, string> Properties { get; } = new Dictionary<string, string>();
    }

    /// <summary>The provider's error code and text.</summary>
    public sealed class WebProviderError
    {
        public WebProviderError(uint errorCode, string errorMessage) { ErrorCode = errorCode; ErrorMessage = errorMessage; }
        public uint ErrorCode { get; }
        public string ErrorMessage { get; }
    }

    /// <summary>The answer to a token request.</summary>
    public sealed class WebTokenRequestResult
    {
        public WebTokenRequestResult(WebTokenRequestStatus status, IReadOnlyList<WebTokenResponse> data, WebProviderError? error)
        { ResponseStatus = status; ResponseData = data; ResponseError = error; }
        public WebTokenRequestStatus ResponseStatus { get; }
        public IReadOnlyList<WebTokenResponse> ResponseData { get; }
        public WebProviderError? ResponseError { get; }
    }

    /// <summary>The accounts signed in to one provider.</summary>
    public sealed class FindAllAccountsResult
    {
        public FindAllAccountsResult(FindAllWebAccountsStatus status, IReadOnlyList<WebAccount> accounts) { Status = status; Accounts = accounts; }
        public FindAllWebAccountsStatus Status { get; }
        public IReadOnlyList<WebAccount> Accounts { get; }
    }

    /// <summary>Windows' sign-in broker, as a PC without one answers.</summary>
    public static class WebAuthenticationCoreManager
    {
        /// <summary>The Windows error for a broker that isn't there (0x80070490, element not found).</summary>
        internal const uint NotFound = 0x80070490;

        internal static WebTokenRequestResult NotAvailable() => new(WebTokenRequestStatus.AccountProviderNotAvailable,
            Array.Empty<WebTokenResponse>(), new WebProviderError(NotFound, "Windows sign-in is not available on this PC."));

        public static Task<WebAccountProvider?> FindAccountProviderAsync(string webAccountProviderId, string authority) =>
            Task.FromResult<WebAccountProvider?>(null);

        public static Task<FindAllAccountsResult> FindAllAccountsAsync(WebAccountProvider provider, string clientId) =>
            Task.FromResult(new FindAllAccountsResult(FindAllWebAccountsStatus.NotSupportedByProvider, Array.Empty<WebAccount>()));

        public static Task<WebTokenRequestResult> GetTokenSilentlyAsync(WebTokenRequest request) => Task.FromResult(NotAvailable());

        public static Task<WebTokenRequestResult> GetTokenSilentlyAsync(WebTokenRequest request, WebAccount account) => Task.FromResult(NotAvailable());
    }

    /// <summary>The window-owned interactive request, as a PC without the broker answers.</summary>
    public static class WebAuthenticationCoreManagerInterop
    {
        public static Task<WebTokenRequestResult> RequestTokenForWindowAsync(nint appWindow, WebTokenRequest request) =>
            Task.FromResult(WebAuthenticationCoreManager.NotAvailable());
    }
}
