/*
 * Calls the ZensaVik service for one practice and turns its failures into CloudException messages
 * people can read: Send covers requests that never got an answer, and Error covers refusals. The
 * key log held in RegistryLog is brought up to date by SyncKeyLogAsync before every trust
 * decision, and that includes CheckPracticeKeysAsync, CompareKeyLogAsync and FindMailboxAsync; a
 * log once refused stays refused and is reported only once. Email and SMS sends run in three
 * steps: get a ticket from the service, post it with the link key to the mailer, then record the
 * mailer's outcome against the ticket's row. Mailbox delivery first trusts the practice key, then
 * checks the mailbox key's vouch, and only then seals the link key to the mailbox.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Buffers.Text;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ZensaVik.Crypto;
using ZensaVik.Contracts;

namespace ZensaVik.Core;

public sealed partial class CloudClient
{
    /// <summary>
    /// Each call builds a new HttpClient. The base address is given exactly one trailing slash so
    /// that relative paths such as "v1/..." are appended to it instead of replacing its last path
    /// segment.
    /// </summary>
    private HttpClient Client()
    {
        var http = Http.Create(TestHandler);
        http.BaseAddress = new Uri(settings.ServerUrl.TrimEnd('/') + "/");
        http.DefaultRequestHeaders.Add(AppHeaders.LicenceKeys, string.Join(' ', Licence.CarriedKids));
        return http;
    }

    /// <summary>
    /// Turns HttpRequestException and TaskCanceledException from the call into a CloudException
    /// with a readable message, after logging the original exception. Any other exception passes
    /// through unchanged, and a response with a non-success status is returned as is for the caller
    /// to judge.
    /// </summary>
    private static async Task<HttpResponseMessage> Send(Func<Task<HttpResponseMessage>> call)
    {
        try
        {
            return await call();
        }
        catch (HttpRequestException ex)
        {
            Diag.Warn("ZensaVik service unreachable", ex);
            throw new CloudException("ZensaVik couldn't reach its service. Check the internet connection and try again.");
        }
        catch (TaskCanceledException ex)
        {
            Diag.Warn("ZensaVik service timed out", ex);
            throw new CloudException("The ZensaVik service didn't answer in time. Try again in a minute.");
        }
    }

    /// <summary>
    /// Builds the exception for a refused request from an optional JSON body with the fields error,
    /// code, manageUrl and index; each one is used only when it has the expected JSON kind. The
    /// message comes from the server's own error text first, then from CodeText, then from the
    /// status. For example, a 503 with no body gives the "had a problem" text, a 429 gives "Too
    /// many tries", and a 404 gives "returned 404 Not Found".
    /// </summary>
    private static CloudException Error(HttpResponseMessage resp, string body)
    {
        string? message = null, code = null, manageUrl = null;
        int? fileIndex = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String)
                message = error.GetString();
            if (root.TryGetProperty("code", out var codeElement) && codeElement.ValueKind == JsonValueKind.String)
                code = codeElement.GetString();
            if (root.TryGetProperty("manageUrl", out var url) && url.ValueKind == JsonValueKind.String)
                manageUrl = url.GetString();
            if (root.TryGetProperty("index", out var index) && index.ValueKind == JsonValueKind.Number)
                fileIndex = index.GetInt32();
        }
        catch (JsonException) { /* not JSON; the status speaks for it */ }

        message ??= CodeText(code) ?? ((int)resp.StatusCode) switch
        {
            >= 500 => "The ZensaVik service had a problem. Try again in a few minutes.",
            429 => "Too many tries. Wait a while and try again.",
            _ => $"The ZensaVik service returned {(int)resp.StatusCode} {resp.ReasonPhrase}.",
        };
        Diag.Warn($"ZensaVik service: {resp.RequestMessage?.Method} {resp.RequestMessage?.RequestUri?.AbsolutePath} " +
            $"returned HTTP {(int)resp.StatusCode}" + (code is null ? "" : ", code " + code) + ": " + message);
        // FileIndex stays null unless the body carried a numeric index.
        return new CloudException(message, (int)resp.StatusCode, code, manageUrl) { FileIndex = fileIndex };
    }

    /// <summary>
    /// Known codes get plan or subscription wording here; any other code returns null, so the
    /// status text is used instead.
    /// </summary>
    private static string? CodeText(string? code) => code switch
    {
        "feature_off" => "This isn't included in your practice's ZensaVik plan. An Owner can check the plan in the ZensaVik portal.",
        "file_too_large" => "A file is bigger than your practice's plan allows. Remove it, or send it another way.",
        "data_limit" => "Your practice has used this month's secure link data. An Owner can upgrade the plan in the ZensaVik portal.",
        "read_only" => "Your practice's ZensaVik subscription has ended. An Owner can pay or renew in the ZensaVik portal.",
        "upload_rejected" => "The ZensaVik service refused one of the files because it wasn't properly encrypted.",
        _ => null,
    };

    /// <summary>Null when there's no key log to check against.</summary>
    public KeyLogStore? RegistryLog { get; init; }

    /// <summary>
    /// Returns null when there is no log store or no pins, so callers can't tell this apart from a
    /// skipped check. A log already refused is returned without fetching anything. Otherwise pages
    /// of entries after LastSeq are fetched and checked with Licence.VerifyKeyLogHead until the
    /// server says no more are waiting or a problem is found.
    /// </summary>
    public async Task<KeyLogState?> SyncKeyLogAsync(CancellationToken ct)
    {
        var store = RegistryLog;
        if (store is null || PracticePins is null) return null;
        var state = store.Load();
        if (state.Problem is not null) return state;
        var start = state;
        try
        {
            // The 1000-page cap bounds the loop even when every page moves forward and still says
            // more are waiting.
            for (var pages = 0; pages < 1000; pages++)
            {
                var resp = await StaffAuthorized(
                    http => http.GetAsync($"v1/key-log?after={state.LastSeq}", ct), ct);
                var page = JsonSerializer.Deserialize<KeyLogPage>(resp.Body, JsonOptions)!;
                var before = state.LastSeq;
                state = state.Extend(page, Licence.VerifyKeyLogHead);
                // A page with nothing in it, that still claims more are waiting, would be
                // refetched forever. It's the server's doing; say so once and stop.
                if (state.Problem is null && page.More && state.LastSeq == before)
                    state = state.Refuse("chain", before);
                if (state.Problem is not null || !page.More) break;
            }
        }
        catch (Exception ex) when (ex is CloudException or HttpRequestException or JsonException)
        {
            // Pages taken in before a network, service or JSON failure are kept and saved below;
            // the sync just stops early.
            Diag.Warn("Couldn't bring the key log up to date", ex);
        }
        // The state is written only when it is a different object from the one loaded, so a sync
        // that took in nothing doesn't rewrite the store.
        if (!ReferenceEquals(state, start)) store.Save(state);
        // A problem is reported only when this sync raised it; a log that was already refused
        // returned earlier, so each problem is reported once.
        if (state.Problem is not null && start.Problem is null)
            await ReportKeyLogProblemAsync(state.Problem, state.ProblemSeq, ct);
        return state;
    }

    /// <summary>True when the server holds a newer practice key for our own practice that didn't
    /// come from an endorsed rotation of the one we hold.</summary>
    public bool OwnKeyWasReset { get; private set; }

    /// <summary>What the Transfer records tab should say about the registry state; null when
    /// there's nothing to say.</summary>
    public string? RegistryWarning => (RegistryLog?.Load().Problem) switch
    {
        "not_ours" => "ZensaVik's registry lists a practice key for your practice that isn't "
            + "yours. Nothing goes automatically until it's fixed. Call ZensaVik support.",
        not null => "ZensaVik couldn't check its practice registry on this PC, so call " +
            "practices you haven't dealt with before sending. We've told ZensaVik.",
        null when OwnKeyWasReset =>
            "Your practice passphrase was reset. Enter the new one in Transfer records. " +
            "If nobody at your practice reset it, call ZensaVik support.",
        null => null,
    };

    /// <summary>
    /// Logs the refusal first and swallows failures to report it, so the caller still gets the
    /// refused state it computed.
    /// </summary>
    private async Task ReportKeyLogProblemAsync(string reason, long? seq, CancellationToken ct)
    {
        Diag.Warn($"The key log was refused: {reason} at {seq}");
        try
        {
            await StaffAuthorized(
                http => http.PostAsJsonAsync("v1/key-log/problem",
                    new KeyLogProblemReport(reason, seq), JsonOptions, ct), ct);
        }
        catch (Exception ex) when (ex is CloudException or HttpRequestException)
        {
            Diag.Warn("Couldn't report the key log problem", ex);
        }
    }

    /// <summary>
    /// False when there is no log or the log is refused; otherwise true only when that exact
    /// organisation, version and key fingerprint are listed.
    /// </summary>
    private bool RegistryTrusts(Guid orgId, int version, byte[] publicKey)
    {
        var state = RegistryLog?.Load();
        return state is { Problem: null } && state.IsListed(
            orgId, version, PracticeKeys.Fingerprint(publicKey));
    }

    /// <summary>Make sure the log the server is serving says nothing about this practice that
    /// isn't what we hold.</summary>
    public async Task CheckPracticeKeysAsync(CancellationToken ct)
    {
        // Needs both a log store and this practice's own pin. It returns quietly when the log is
        // refused, when the key state can't be fetched, or when the practice isn't set up. Each of
        // those early returns leaves OwnKeyWasReset at its previous value.
        if (RegistryLog is null || PracticePins?.Own() is not { } own) return;
        var log = await SyncKeyLogAsync(ct);
        if (log is null || log.Problem is not null) return;
        KeyState state;
        try { state = await KeyStateAsync(ct); } catch (Exception ex) when (ex is CloudException or HttpRequestException)
        { Diag.Warn("Couldn't check the practice key", ex); return; }
        if (state.Setup == PracticeKeySetup.Create) return;
        var serverCurrent = state.Current;
        var serverFp = serverCurrent is null ? null
            : PracticeKeys.Fingerprint(Base64Url.DecodeFromChars(serverCurrent.PublicKey.AsSpan()));

        // No version of this practice's key in the log may read as retired when it never was, and
        // none may be one the server doesn't hold.
        foreach (var versions in log.For(own.OrganisationId).GroupBy(e => e.Version))
        {
            // Entries for one version are in log order, so the last entry gives that version's
            // current state; a version whose last entry is retired is not checked.
            var list = versions.ToList();
            if (list[^1].Kind == "retired") continue;
            // The log is refused when the entries for a version disagree, when the server has no
            // current key, when the version is newer than the server's current one, or when it
            // matches the server's or our own version but with a different fingerprint. For
            // example, an active version 3 in the log while the server's current key is version 2
            // is refused as not_ours.
            var fp = list[^1].Fingerprint;
            if (list.Any(e => e.Fingerprint != fp) ||       // conflicting states
                serverCurrent is null || versions.Key > serverCurrent.Version ||
                (versions.Key == serverCurrent.Version && fp != serverFp) ||
                (versions.Key == own.Version && fp != own.Fingerprint))
            {
                // This refusal is found here, not inside SyncKeyLogAsync, so it has to be saved
                // and reported here too.
                var refused = log.Refuse("not_ours", list[^1].Seq);
                RegistryLog.Save(refused);
                await ReportKeyLogProblemAsync("not_ours", list[^1].Seq, ct);
                return;
            }
        }

        // Cleared only after the log checks pass, so a true value always comes from the history
        // check below in this same run.
        OwnKeyWasReset = false;
        // History is fetched only when the server's current key is newer than the one we hold and
        // we actually hold a key.
        if (serverCurrent is not null && serverCurrent.Version > own.Version && own.PublicKey.Length > 0)
        {
            // Fetch the key history.
            try
            {
                var history = await StaffAuthorized(
                    http => http.GetAsync($"v1/practices/{own.OrganisationId}/keys", ct), ct);
                // Check is given the server's current key, the previous key and the endorsement;
                // any result other than PinCheck.Rotated counts as a reset.
                var keys = JsonSerializer.Deserialize<PracticeKeysResponse>(history.Body, JsonOptions)!;
                // Anything but an endorsed rotation means the key was reset.
                OwnKeyWasReset = PracticePins.Check(own.OrganisationId,
                    Base64Url.DecodeFromChars(keys.PublicKey.AsSpan()), keys.Version,
                    Dec(keys.PreviousPublicKey), keys.PreviousVersion, Dec(keys.Endorsement)) != PinCheck.Rotated;
            }
            catch (Exception ex) when (ex is CloudException or HttpRequestException or JsonException)
            { Diag.Warn("Couldn't check the practice key's history", ex); }
        }
    }

    /// <summary>Check a hash the server claims for a log position against the one held here, and
    /// refuse the log when they differ. Nothing is sent when this can't be checked.</summary>
    private async Task CompareKeyLogAsync(long? seq, string? hash, CancellationToken ct)
    {
        // Returns without refusing the log when there is no position, hash or store, when the log
        // is refused, when no hash is held for that position, or when the claimed hash isn't valid
        // base64url.
        if (seq is not long position || hash is null || RegistryLog is null) return;
        var log = await SyncKeyLogAsync(ct);
        if (log is not { Problem: null }) return;
        var held = log.HashAt(position);
        if (held is null) return;
        byte[] claimed;
        try { claimed = Base64Url.DecodeFromChars(hash.AsSpan()); }
        catch (FormatException) { return; }
        // FixedTimeEquals is also false when the lengths differ, so a claimed hash of the wrong
        // size refuses the log.
        if (CryptographicOperations.FixedTimeEquals(held, claimed)) return;
        RegistryLog.Save(log.Refuse("other_practice", position));
        await ReportKeyLogProblemAsync("other_practice", position, ct);
    }

    // ----- organisation trust (pin-on-first-use) -----

    /// <summary>Every other practice this PC has pinned, for the Transfer records tab. The practice
    /// code is derived from the pinned key.</summary>
    public IReadOnlyList<(PracticePin Pin, string? Code)> TrustedPractices() =>
        (PracticePins?.Load() ?? []).Where(p => !p.Own).OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
        .Select(p => (p, p.PublicKey.Length > 0 ? PracticeKeys.PracticeCode(Base64Url.DecodeFromChars(p.PublicKey.AsSpan())) : null))
        .ToList();

    /// <summary>Record that the practice's representative confirmed its code by ringing them.</summary>
    public void ConfirmTrustedByPhone(Guid orgId, string typed)
    {
        // Only a pin with a stored key can be confirmed. The typed code is checked against that
        // key, and a copy of the pin with CheckedByPhone set is saved.
        var pin = PracticePins?.Find(orgId);
        if (pin is not { PublicKey.Length: > 0 })
            throw new CloudException("ZensaVik hasn't dealt with that practice on this PC yet.");
        if (!CodeMatches(Base64Url.DecodeFromChars(pin.PublicKey.AsSpan()), typed))
            throw new CloudException($"That isn't {pin.Name}'s practice code. Check it with them again.");
        PracticePins.Save(pin with { CheckedByPhone = true });
    }

    // ----- Email and SMS through ZensaVik's mailer -----

    /// <summary>Email a transfer's link through ZensaVik's mailer, with the practice's email,
    /// name and phone on the message. A link without its key is refused.</summary>
    public async Task<LinkEmailResult> EmailLinkAsync(Guid transferId, string link, string to,
        string? reference, CancellationToken ct)
    {
        // The link key is checked before any request is made, so a link without a key fails
        // without a round trip.
        var key = LinkKeyOf(link);
        // Every address, name and phone is trimmed, and the reference passes through
        // LinkEmailText.CleanReference before it is sent.
        var request = new MailTicketRequest(to.Trim(), settings.PracticeEmail.Trim(), settings.PracticeName.Trim(),
            settings.PracticePhone.Trim(), LinkEmailText.CleanReference(reference), false, false);
        return await ThroughMailerAsync($"v1/transfers/{transferId}/email-ticket", request, key, ct);
    }

    /// <summary>Get a mail ticket from the service, then hand it with the link key to the
    /// mailer.</summary>
    internal async Task<LinkEmailResult> ThroughMailerAsync(string ticketPath, MailTicketRequest request,
        string key, CancellationToken ct)
    {
        // The ticket's EmailId is the row that ToMailerAsync reports the outcome against.
        var ticket = Read<MailTicketResponse>((await Authorized(
            http => http.PostAsJsonAsync(ticketPath, request, JsonOptions, ct), ct)).Body);

        return await ToMailerAsync(MailTicket.SendPath, new MailerSend(ticket.Ticket, request.To, key),
            ticket.EmailId, ct);
    }

    /// <summary>Text a link to a client's mobile, through the same ticket and mailer as
    /// email.</summary>
    public async Task<LinkEmailResult> SmsLinkAsync(Guid transferId, string link, string mobile, CancellationToken ct)
    {
        var key = LinkKeyOf(link);
        // A number that doesn't normalise is refused with status 0 and code mobile_invalid, before
        // any request is made.
        var to = Mobile.Normalise(mobile)
            ?? throw new CloudException("That isn't an Australian mobile number.", 0, "mobile_invalid");
        var request = new SmsTicketRequest(to, settings.PracticeName.Trim(), settings.PracticePhone.Trim());
        var ticket = Read<MailTicketResponse>((await Authorized(
            http => http.PostAsJsonAsync($"v1/transfers/{transferId}/sms-ticket", request, JsonOptions, ct), ct)).Body);

        return await ToMailerAsync(MailTicket.SmsPath, new MailerSms(ticket.Ticket, to, key), ticket.EmailId, ct);
    }

    /// <summary>Post a ticket to the mailer and record the outcome. Shared by the email and SMS
    /// sends.</summary>
    private async Task<LinkEmailResult> ToMailerAsync<T>(string path, T mailerBody, long rowId, CancellationToken ct)
    {
        MailerResult result;
        // The mailer is called through Client() directly rather than Authorized. The leading slash
        // is trimmed from the path so it resolves against the base address.
        using (var http = Client())
        {
            var resp = await Send(() => http.PostAsJsonAsync(path.TrimStart('/'), mailerBody, JsonOptions, ct));
            var raw = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                // The refusal is built (and logged) first, then a "failed" outcome is recorded,
                // then the service's refusal is thrown; an error while recording the outcome
                // doesn't replace it.
                var refusal = Error(resp, raw);
                await ReportAsync(rowId, new LinkEmailOutcomeReport("failed", null));
                throw refusal;
            }
            result = Read<MailerResult>(raw);
        }

        // On success the mailer's status and message id are recorded, and the send time returned
        // comes from Clock.
        await ReportAsync(rowId, new LinkEmailOutcomeReport(result.Status, result.MessageId));
        return new LinkEmailResult(result.Status, Clock().UtcDateTime);
    }

    /// <summary>Record the mailer's outcome for the Transfer records tab, without letting a
    /// failed report turn a send that worked into an error.</summary>
    private async Task ReportAsync(long emailId, LinkEmailOutcomeReport report)
    {
        // Uses CancellationToken.None so that cancelling the send doesn't also drop the outcome
        // record. Only CloudException is swallowed here.
        try
        {
            await Authorized(http => http.PostAsJsonAsync(
                $"v1/link-emails/{emailId}/outcome", report, JsonOptions, CancellationToken.None), CancellationToken.None);
        }
        catch (CloudException ex)
        {
            Diag.Warn($"Couldn't record the link email or SMS outcome ({report.Status})", ex);
        }
    }

    /// <summary>Have the service email a client their request link; the link itself never passes
    /// through the desktop.</summary>
    public async Task<LinkEmailResult> EmailRequestAsync(Guid requestId, string to, CancellationToken ct)
    {
        // The service sends this itself and its answer is returned as the result; no link key is
        // involved.
        var request = new SendRequestEmail(to.Trim(), settings.PracticeEmail.Trim(), settings.PracticeName.Trim(),
            settings.PracticePhone.Trim(), null, false, false);

        return Read<LinkEmailResult>((await Authorized(
            http => http.PostAsJsonAsync($"v1/requests/{requestId}/email", request, JsonOptions, ct), ct)).Body);
    }

    /// <summary>What stops the two server sends, or null when they can go ahead.</summary>
    public string? ServerEmailProblem(bool request = false)
    {
        // Checked in order: switched off, then activation (the request flag picks the Requests
        // licence or SecureLinksAvailable), then a valid practice email. The first check that
        // fails supplies the message.
        if (settings.ServerEmailOff)
            return "Your practice has switched off \"Let ZensaVik send it\". Send links from your own email.";
        if (request ? Licence is not { Requests: true } : !SecureLinksAvailable)
            return "Activate ZensaVik first.";
        if (!LinkEmailText.IsAddress(settings.PracticeEmail))
            return "Add your practice email in Practice setup, so replies come to you.";
        return null;
    }

    /// <summary>Remember that server sends were switched off, and save that in this user's
    /// settings.</summary>
    public void ServerEmailSwitchedOff()
    {
        // Calling this again does nothing. When saving fails, the flag stays set in memory for
        // this session.
        if (settings.ServerEmailOff) return;
        settings.ServerEmailOff = true;
        try { settings.Save(); } catch (Exception ex) { Diag.Warn("Couldn't save this user's settings", ex); }
        Diag.Info("Let ZensaVik send it: switched off for this practice (server_email_off).");
    }

    /// <summary>The 32-byte key after the link's <c>#</c>; a link missing it is refused here
    /// rather than after a round trip.</summary>
    internal static string LinkKeyOf(string link)
    {
        // The fragment is everything after the first '#', or empty when there is none, and an
        // empty fragment decodes to zero bytes. A 32-byte key is 43 base64url characters without
        // padding. The fragment text is returned, not the decoded bytes.
        var hash = link.IndexOf('#');
        var fragment = hash < 0 ? "" : link[(hash + 1)..];
        try
        {
            if (Base64Url.DecodeFromChars(fragment.AsSpan()).Length == 32) return fragment;
        }
        catch (FormatException) { /* refused below */ }
        throw new CloudException("This link has no key, so ZensaVik can't email it. Copy the link instead.");
    }

    // ----- Mailboxes (anonymous links) -----

    /// <summary>Ask the server which org a mailbox address points at and whether it has a mailbox
    /// set up. No mailbox is the common case and says nothing; a failure is also a miss, because
    /// the fallback is a normal link. A mailbox that IS found must then be trusted the same way
    /// an org is.</summary>
    public async Task<MailboxFind> FindMailboxAsync(string email, CancellationToken ct)
    {
        // An address that isn't an email, or missing pins, is a plain miss with no message.
        email = email.Trim();
        if (PracticePins is null || !SendFlow.IsEmail(email)) return new MailboxFind(null, null);

        MailboxLookup found;
        try
        {
            var resp = await Authorized(
                http => http.PostAsJsonAsync("v1/mailboxes/lookup", new MailboxLookupRequest(email), JsonOptions, ct), ct);
            found = JsonSerializer.Deserialize<MailboxLookup>(resp.Body, JsonOptions)!;
        }
        catch (CloudException)
        {
            // A service refusal, such as no mailbox for the address, is the common miss and isn't
            // logged.
            return new MailboxFind(null, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException)
        {
            Diag.Warn("Couldn't check whether an address is a ZensaVik mailbox", ex);
            return new MailboxFind(null, null);
        }

        try
        {
            // A key that isn't valid base64url throws FormatException, which is caught below as a
            // miss.
            var practiceKey = Base64Url.DecodeFromChars(found.PracticePublicKey.AsSpan());
            var mailboxKey = Base64Url.DecodeFromChars(found.MailboxPublicKey.AsSpan());

            // Bring the log up to date before the practice key is checked.
            await SyncKeyLogAsync(ct);
            // A non-null result means the practice key isn't trusted, and Changed picks which
            // message the sender sees. Either way the send falls back to a normal link.
            var trust = Trust(found.OrganisationId, found.PracticeName, practiceKey, found.Version, null, null, null, found.Listed);
            if (trust is not null)
            {
                Diag.Warn($"Mailbox {found.OrganisationId}: its practice key isn't trusted on this PC " +
                          $"({(trust.Changed ? "changed" : "not listed")})");
                return new MailboxFind(null, trust.Changed
                    ? $"{found.PracticeName}'s ZensaVik mailbox has a new key, so this goes as a normal link. " +
                      "Call ZensaVik support if that's unexpected."
                    : $"ZensaVik couldn't confirm {found.PracticeName}'s mailbox yet, so this goes as a normal link.");
            }

            // The mailbox key must be a P-256 key that the practice key vouched for.
            if (!MailboxKeys.IsP256(mailboxKey) ||
                !MailboxKeys.VerifyVouch(practiceKey, found.OrganisationId, found.Version,
                    mailboxKey, found.VouchTs, Base64Url.DecodeFromChars(found.Vouch.AsSpan())))
            {
                Diag.Warn($"Mailbox {found.OrganisationId}: the mailbox key's vouch didn't verify");
                return new MailboxFind(null,
                    $"ZensaVik couldn't confirm {found.PracticeName}'s mailbox, so this goes as a normal link.");
            }

            // Reached only when the practice key is trusted and the P-256 mailbox key's vouch
            // verified against that practice key, organisation, version and vouch time.
            return new MailboxFind(new MailboxTarget(email, found.OrganisationId, found.PracticeName,
                found.Version, mailboxKey), null);
        }
        catch (Exception ex) when (ex is FormatException or CloudException or HttpRequestException or CryptographicException)  // CryptographicException: bad key in an otherwise signed response
        {
            Diag.Warn("Couldn't check a ZensaVik mailbox's keys", ex);
            return new MailboxFind(null, null);
        }
    }

    /// <summary>Hand a transfer's link to a practice by dropping it at its mailbox, with the link
    /// key sealed to the mailbox key.</summary>
    public async Task DeliverToMailboxAsync(Guid transferId, string publicId, byte[] linkKey,
        MailboxSend send, CancellationToken ct)
    {
        // The link key is sealed together with the public id, organisation, version and mailbox
        // public key. The ephemeral key, nonce and sealed bytes are each sent as base64url.
        var target = send.Target;
        var wrapped = MailboxKeys.Seal(linkKey, publicId, target.OrganisationId, target.Version, target.MailboxPublicKey);
        // Details are sealed under the link key only when MailboxDetailsJson gives bytes;
        // otherwise the field is sent as null.
        var details = MailboxDetailsJson(send.Details);
        var request = new MailboxDeliveryRequest(
            target.OrganisationId,
            target.Email,
            Base64Url.EncodeToString(wrapped.EphemeralPublicKey),
            Base64Url.EncodeToString(wrapped.Nonce),
            Base64Url.EncodeToString(wrapped.Sealed),
            details.Length == 0 ? null : Base64Url.EncodeToString(
                MailboxKeys.SealDetails(linkKey, publicId, target.OrganisationId, details)),
            send.Reference);

        await Authorized(
            http => http.PostAsJsonAsync($"v1/transfers/{transferId}/mailbox-delivery",
                request, JsonOptions, ct), ct);
    }

    /// <summary>The details as sent to a mailbox: each field cut to its limit, and files dropped
    /// from the end until the JSON fits in 4096 bytes. Empty when there's nothing to send.</summary>
    public static byte[] MailboxDetailsJson(MailboxDetails details)
    {
        // Keeps the first max UTF-16 characters; a null value stays null.
        static string? Cut(string? value, int max) =>
            value is null ? null : value[..Math.Min(max, value.Length)];

        // Limits are 100 for About and SentBy, 40 for the labels and Number, 120 per file name and
        // 50 files; null file names are dropped.
        var d = new MailboxDetails(Cut(details.About, 100),
            Cut(details.AboutLabel, 40),
            Cut(details.Number, 40),
            Cut(details.NumberLabel, 40), Cut(details.SentBy, 100),
            details.Files?.Select(f => Cut(f, 120)).OfType<string>().Take(50).ToList());
        // Labels on their own don't count as details; without About, Number, SentBy or a file,
        // nothing is sent.
        if (d.About is null && d.Number is null && d.SentBy is null && (d.Files?.Count ?? 0) == 0) return [];

        var json = JsonSerializer.SerializeToUtf8Bytes(d, DetailsJsonOptions);
        // The last file is dropped until the JSON fits. For example, 50 plain ASCII names of 120
        // characters take at least 123 bytes each with their quotes and comma, over 6000 bytes in
        // all, so at least seventeen are dropped. The loop also stops when no files are left.
        while (json.Length > 4096 && (d.Files?.Count ?? 0) > 0)
        {
            d = d with { Files = d.Files!.Take(d.Files!.Count - 1).ToList() };
            json = JsonSerializer.SerializeToUtf8Bytes(d, DetailsJsonOptions);
        }
        return json;
    }

    // ----- Photo ID checks -----

    public async Task<IReadOnlyList<PhotoIdWaiting>> PhotoIdChecksAsync(CancellationToken ct)
    {
        // A JSON null body gives an empty list.
        var resp = await StaffAuthorized(http => http.GetAsync("v1/photo-id-checks", ct), ct);
        return JsonSerializer.Deserialize<List<PhotoIdWaiting>>(resp.Body, JsonOptions) ?? [];
    }

    public async Task<PhotoIdDetails> PhotoIdDetailsAsync(Guid checkId, CancellationToken ct)
    {
        // The check's details are read from the response body as PhotoIdDetails, through the same
        // StaffAuthorized call as the list above.
        var resp = await StaffAuthorized(http => http.GetAsync($"v1/photo-id-checks/{checkId}", ct), ct);
        return JsonSerializer.Deserialize<PhotoIdDetails>(resp.Body, JsonOptions)!;
    }
}
