/*
 * Loads, holds and writes the app's settings, which live in two key=value text files: a shared
 * practice file and a per-user file. Load reads both files and looks up each practice key in the
 * shared file first and then in the user file. It moves practice details found in an older file
 * into the shared one, and decrypts the activation and Google sign-in through the secret store.
 * Save rewrites the per-user file, and SavePractice and SavePracticeFromAccount write the shared
 * file through WritePracticeFile. Only Load sets the paths and secret store, so settings must come
 * from Load before any save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ZensaVik.Contracts;

namespace ZensaVik.Core;

/// <summary>Practice settings. The practice details and the sign-in clients are written to a shared folder so
/// every Windows account on the PC gets them; the staff member's own details, how they send email and their
/// on or off choices are kept per Windows user. Practice details from an older file are moved on at load.</summary>
public sealed class AppSettings
{
    // The stored activation and Google sign-in as they were written, while Windows can't decrypt them, so a
    // save keeps them as they were rather than erasing them.
    private string unreadableLicence, unreadableGoogle;

    /// <summary>
    /// Written as SettingsVersion on every Save; Load never reads it back.
    /// </summary>
    private const int CurrentVersion = 4;

    /// <summary>
    /// Set only by Load. Stores throws while this is null, so an instance made with new can't be
    /// saved.
    /// </summary>
    private IAppPaths paths;
    /// <summary>
    /// Decrypts the licence and Google sign-in in Load and encrypts them per Windows user in Save.
    /// </summary>
    private ISecretStore secrets;

    // The practice details, kept in the shared practice file so every account on the PC sees the same ones.
    public string PracticeName { get; set; } = "";
    public string PracticePhone { get; set; } = "";
    public string PracticeEmail { get; set; } = "";
    public string PrivacyOfficer { get; set; } = "";
    public string PrivacyOfficerContact { get; set; } = "";
    /// <summary>
    /// Stored as its word key and read back through PracticeWords.Parse; Words is derived from it.
    /// </summary>
    public PracticeType PracticeType { get; set; }
    /// <summary>The practice's clinical record program as the person typed it; empty when they left it.</summary>
    public string ClinicalSoftware { get; set; } = "";
    /// <summary>What each type is spoken with, written down once here and nowhere else.</summary>
    public PracticeWords Words => PracticeWords.For(PracticeType);
    /// <summary>The practice's online account the details were filled in from, if any.</summary>
    public Guid? PracticeAccountId { get; set; }
    /// <summary>Whether the practice details came from the practice's online account.</summary>
    public bool PracticeFromAccount => PracticeAccountId != null;
    /// <summary>
    /// Kept in the user file as 1 or 0, although it is listed among the practice details.
    /// </summary>
    public bool WhoAsked { get; set; }
    /// <summary>
    /// Null means the practice file has no EmailSignature line, and SavePractice then writes none.
    /// Text with line breaks is stored escaped on one line.
    /// </summary>
    public string EmailSignature { get; set; }
    /// <summary>
    /// Written to the practice file as 1 or 0; only the text 1 reads back as true.
    /// </summary>
    public bool ServerAddsSignature { get; set; }
    // The Microsoft sign-in client travels with the practice so every account is signed in the same way.
    public string MicrosoftClientId { get; set; } = MailApps.MicrosoftClientId;
    // The Google sign-in client is stored once for the practice.
    public string GoogleClientId { get; set; } = "";
    /// <summary>
    /// Written to the practice file only when it isn't empty; an empty stored value leaves this
    /// default in place.
    /// </summary>
    public string GoogleClientSecret { get; set; } = "";
    public string ServerUrl { get; set; } = "https://api.zensavik.example";
    /// <summary>The activation key found in the settings when they were loaded.</summary>
    public string PreloadedActivationKey { get; private set; } = "";
    /// <summary>The signed licence; empty until this install has been activated.</summary>
    public string LicenceJwt
    {
        get => licenceJwt;
        // Assigning any value, empty included, drops the undecryptable stored copy, so the next
        // Save encrypts this value instead of writing back the old text.
        set { licenceJwt = value; unreadableLicence = null; }
    }

    /// <summary>True when the stored activation couldn't be decrypted by Windows.</summary>
    public bool LicenceUnreadable => unreadableLicence != null;
    /// <summary>True when the stored Google sign-in couldn't be decrypted by Windows.</summary>
    public bool GoogleSignInUnreadable => unreadableGoogle != null;
    /// <summary>
    /// Read as a long; a missing or non-numeric value gives 0.
    /// </summary>
    public long LicenceNewestIat { get; set; }
    public bool DeviceRetired { get; set; }
    /// <summary>
    /// Parsed like LicenceNewestIat: 0 when the value is missing or not a number.
    /// </summary>
    public long DeviceCollectUntil { get; set; }

    /// <summary>True when this device has an id and a licence.</summary>
    public bool IsActivated => DeviceId != null && LicenceJwt.Length > 0;
    /// <summary>
    /// Null when the user file holds no valid GUID, and IsActivated is then false.
    /// </summary>
    public Guid? DeviceId { get; set; }
    /// <summary>
    /// Load assigns this field directly, not through LicenceJwt, so that the unreadable copy it has
    /// just recorded isn't cleared again.
    /// </summary>
    private string licenceJwt = "";
    /// <summary>True once the first-run setup is done.</summary>
    public bool SetupDone { get; set; }
    // ---- the reply-by-email account --------------------------------------------------------------------------
    /// <summary>Which company the connected mail account belongs to; Unknown until one has been connected.</summary>
    public MailProvider MailAccountProvider { get; set; }
    /// <summary>The long-lived sign-in for the connected Google account, protected per Windows user like the
    /// activation; one Windows can't decrypt is kept as it was rather than erased.</summary>
    public string GoogleRefreshToken
    {
        get => googleRefreshToken;
        // As with LicenceJwt, any assignment drops the kept undecryptable copy.
        set { googleRefreshToken = value; unreadableGoogle = null; }
    }
    /// <summary>Whether the person has been offered to connect a mail account.</summary>
    public bool MailAccountOffered { get; set; }
    // ---- the privacy context note ------------------------------------------------------------------------------
    /// <summary>Is the privacy-context note turned on? Kept per person.</summary>
    public bool PrivacyAssistant { get; set; }
    // ---- tips shown once ---------------------------------------------------------------------------------------
    public bool TrayTipShown { get; set; }
    public bool PinTipShown { get; set; }
    // ---- state the Start screen remembers ----------------------------------------------------------------
    /// <summary>When the hygiene prompt was last completed, in UTC; null when never.</summary>
    public DateTime? HygieneLastAt { get; set; }
    // ---- the staff member handling transfers ------------------------------------------------
    /// <summary>The staff member's details, kept per person.</summary>
    public string StaffName { get; set; } = "";
    public string StaffEmail { get; set; } = "";
    public string StaffMobile { get; set; } = "";
    // ---- delivery preferences ------------------------------------------------------------------------------
    /// <summary>The sign-in providers chosen; null when none was stored, empty when "none" was.</summary>
    public IReadOnlyList<string> SignInProviders { get; set; }
    public bool ServerEmailOff { get; set; }
    /// <summary>
    /// Load always leaves this as one of the SendWays keys, and never as account unless a mail
    /// account is connected.
    /// </summary>
    public string SendBy { get; set; } = "mailto";           // mailto | outlook | account
    /// <summary>The connected mail account's email address.</summary>
    public string MailAccountAddress { get; set; } = "";
    /// <summary>
    /// Load assigns this directly for the same reason as licenceJwt.
    /// </summary>
    private string googleRefreshToken = "";
    /// <summary>
    /// Defaults to on, and a missing key is also read as on.
    /// </summary>
    public bool Notifications { get; set; } = true;
    /// <summary>Offer to move or copy the originals after every transfer.</summary>
    public bool AskRemoveOriginals { get; set; } = true;
    // ---- the print folder -------------------------------------------------------------------
    public bool PrintFolderOn { get; set; } = true;
    public string PrintFolder { get; set; } = "";

    /// <summary>
    /// Needs both a known provider and an address; either one alone counts as no account, which
    /// also moves SendBy away from account at load.
    /// </summary>
    public bool HasMailAccount => MailAccountProvider != MailProvider.Unknown && MailAccountAddress.Length > 0;
    /// <summary>
    /// A name or phone made only of spaces counts as missing. This also decides whether Load writes
    /// the practice details to the shared file.
    /// </summary>
    public bool IsSetUp => PracticeName.Trim().Length > 0 && PracticePhone.Trim().Length > 0;

    /// <summary>
    /// The keys AccountLines writes. SavePracticeFromAccount removes lines with these keys before
    /// writing fresh ones, so the two lists must stay in step.
    /// </summary>
    private static readonly string[] AccountKeys =
        ["PracticeName", "PracticePhone", "PracticeEmail", "PrivacyOfficer", "PrivacyOfficerContact", "PracticeType", "ClinicalSoftware", "FromAccount"];

    /// <summary>
    /// Splits each line at its first '=', so a value may contain '='. A line without '=', or one
    /// starting with it, is skipped, and a repeated key keeps its last value. A missing file or
    /// folder quietly gives an empty dictionary, and any other read error is logged and also gives
    /// an empty one.
    /// </summary>
    private static Dictionary<string, string> ReadFile(string path)
    {
        var values = new Dictionary<string, string>();
        try
        {
            foreach (var line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) values[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
        }
        catch (Exception e)
        {
            Diag.Warn("Couldn't read a settings file", e);
        }
        return values;
    }

    /// <summary>True when a stored value was protected by Windows rather than by the app's own key.</summary>
    public static bool WindowsProtected(string stored) => !stored.StartsWith("k1:", StringComparison.Ordinal);

    public static AppSettings Load(IAppPaths paths, ISecretStore secrets)
    {
        // Keeps the paths and secret store on the new instance so that later saves can reach the
        // files.
        var settings = new AppSettings { paths = paths, secrets = secrets };
        var user = ReadFile(paths.UserSettingsFile);
        var practice = ReadFile(paths.PracticeFile);
        // A shared file that has content but gave no lines, for example while it is locked, is
        // left alone.
        bool practiceUnread = practice.Count == 0 && File.Exists(paths.PracticeFile) && new FileInfo(paths.PracticeFile).Length > 0;
        bool migrated = false;
        // Older practice files are tried in order only while nothing has been found. The first one
        // with any lines is used and marks the load as migrated, and none is read when the shared
        // file already has lines.
        foreach (var oldFile in paths.OldPracticeFiles)
        {
            if (practice.Count > 0 || practiceUnread) break;
            migrated = (practice = ReadFile(oldFile)).Count > 0;
        }

        settings.PracticeName = Practice("PracticeName");
        settings.PracticePhone = Practice("PracticePhone");
        settings.PracticeEmail = Practice("PracticeEmail");
        settings.PrivacyOfficer = Practice("PrivacyOfficer");
        settings.PrivacyOfficerContact = Practice("PrivacyOfficerContact");
        settings.PracticeType = PracticeWords.Parse(Practice("PracticeType"));
        // A value that Clean turns into null is kept as empty.
        settings.ClinicalSoftware = ZensaVik.Contracts.ClinicalSoftware.Clean(Practice("ClinicalSoftware")) ?? "";
        // Read from the practice file only, with no fallback to the user file. A missing key gives
        // null, while a key with an empty value gives an empty signature.
        settings.EmailSignature = practice.TryGetValue("EmailSignature", out var signature) ? Unescape(signature) : null;
        settings.ServerAddsSignature = Practice("ServerAddsSignature") == "1";
        var microsoftClientId = Practice("MicrosoftClientId");
        // Empty stored client values keep the defaults rather than blanking them.
        if (!string.IsNullOrEmpty(microsoftClientId)) settings.MicrosoftClientId = microsoftClientId;
        var googleClientId = Practice("GoogleClientId");
        if (!string.IsNullOrEmpty(googleClientId)) settings.GoogleClientId = googleClientId;
        var googleClientSecret = Practice("GoogleClientSecret");
        if (!string.IsNullOrEmpty(googleClientSecret)) settings.GoogleClientSecret = googleClientSecret;
        var server = Practice("SmsGateway");
        // A plain http address on any other host is ignored, and the default stays.
        if (server.StartsWith("https://") || server.StartsWith("http://localhost") || server.StartsWith("http://127.0.0.1"))
            settings.ServerUrl = server;
        settings.PreloadedActivationKey = Practice("ActivationKey").Trim();
        settings.PracticeAccountId = Guid.TryParse(practice.GetValueOrDefault("FromAccount", ""), out var account) ? account : null;

        // Writes the shared file when it had no lines or its details came from an older file, but
        // only for a practice that is set up, so a PC with nothing entered gets no blank shared
        // file. A failure is only logged, so loading still completes.
        if ((practice.Count == 0 || migrated) && settings.IsSetUp && !practiceUnread)
        {
            try
            {
                settings.SavePractice();
            }
            catch (Exception e)
            {
                Diag.Warn("Couldn't move the practice details to the shared folder", e);
            }
        }

        settings.DeviceId = Guid.TryParse(User("DeviceId", ""), out var device) ? device : null;
        // When decryption fails, Unprotect keeps the stored text in the unreadable field so that
        // Save writes it back unchanged.
        settings.licenceJwt = Unprotect(User("Licence", ""), out settings.unreadableLicence, "saved activation");
        settings.LicenceNewestIat = long.TryParse(User("LicenceNewestIat", ""), out var newestIat) ? newestIat : 0L;
        settings.DeviceRetired = User("DeviceRetired", "0") == "1";
        settings.DeviceCollectUntil = long.TryParse(User("DeviceCollectUntil", ""), out var collectUntil) ? collectUntil : 0L;
        // Used only to choose the fallback send way below; Save never writes this key.
        bool outlookDrafts = User("OutlookDrafts", "0") == "1";
        // Any other text, including an empty one, gives Unknown.
        settings.MailAccountProvider = User("MailAccount", "") switch
        {
            "microsoft" => MailProvider.Microsoft365,
            "outlookcom" => MailProvider.OutlookCom,
            "google" => MailProvider.Google,
            _ => MailProvider.Unknown,
        };
        settings.MailAccountAddress = User("MailAccountAddress", "");
        settings.googleRefreshToken = Unprotect(User("GoogleRefreshToken", ""), out settings.unreadableGoogle, "Google sign-in");
        settings.MailAccountOffered = User("MailAccountOffered", "0") == "1";
        settings.PrivacyAssistant = User("PrivacyAssistant", "0") == "1";
        settings.Notifications = User("Notifications", "1") == "1";
        settings.PrintFolderOn = User("PrintFolderOn", "1") == "1";
        settings.AskRemoveOriginals = User("AskRemoveOriginals", "1") == "1";
        settings.PrintFolder = User("PrintFolder", "");
        settings.TrayTipShown = User("TrayTipShown", "0") == "1";
        settings.PinTipShown = User("PinTipShown", "0") == "1";
        // Parsed with the invariant culture. A time with no zone is taken as UTC and the result is
        // kept in UTC, matching the round-trip text that Save writes.
        settings.HygieneLastAt = DateTime.TryParse(User("HygieneLastAt", ""), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var hygieneAt) ? hygieneAt : null;
        settings.SignInProviders = ParseProviders(User("SignInProviders", ""));
        settings.ServerEmailOff = User("ServerEmailOff", "0") == "1";
        settings.SetupDone = User("SetupDone", "0") == "1";
        // Whenever the user file has a StaffName key, its value is used, even an empty one. Only
        // when the key is absent is the name taken from the privacy acknowledgement file, and
        // empty is used when that file gives none.
        settings.StaffName = user.TryGetValue("StaffName", out var staffName) ? staffName : new PrivacyAck(paths.PrivacyAckFile).Name() ?? "";
        settings.StaffEmail = User("StaffEmail", "");
        settings.StaffMobile = User("StaffMobile", "");
        settings.WhoAsked = User("WhoAsked", "0") == "1";
        var fallbackSendBy = outlookDrafts ? "outlook" : "mailto";
        // With no user file, SendBy defaults to mailto. With a user file that lacks SendBy, a
        // connected mail account gives account; otherwise the OutlookDrafts flag decides, so
        // OutlookDrafts=1 gives outlook.
        settings.SendBy = User("SendBy", user.Count == 0 ? "mailto" : settings.HasMailAccount ? "account" : fallbackSendBy);
        // A value that isn't a SendWays key, or account without a connected mail account, falls
        // back the same way.
        if (!SendWays.Keys.Contains(settings.SendBy)) settings.SendBy = fallbackSendBy;
        if (settings.SendBy == "account" && !settings.HasMailAccount) settings.SendBy = fallbackSendBy;
        return settings;

        string User(string key, string fallback) => user.TryGetValue(key, out var value) ? value : fallback;

        // Looks up a practice key in the shared file first and then in the user file, so details
        // stored only per user still load.
        string Practice(string key) => practice.TryGetValue(key, out var value) ? value : User(key, "");

        // A non-empty stored value that decrypts to empty counts as unreadable: the stored text
        // goes out through unreadable, and empty is returned. The warning is logged only for
        // values protected by Windows rather than by the app's own key.
        string Unprotect(string stored, out string unreadable, string what)
        {
            var plain = secrets.UnprotectForUser(stored);
            unreadable = stored.Length > 0 && plain.Length == 0 ? stored : null;
            if (unreadable != null && WindowsProtected(stored))
                Diag.Warn("Windows couldn't decrypt this user's " + what + " on this PC; it's kept as it was. This happens when the user profile doesn't keep AppData\\Roaming\\Microsoft\\Protect, or the PC was rebuilt.");
            return plain;
        }
    }

    /// <summary>
    /// Rewrites the whole per-user file from the current properties, so any other lines it held are
    /// dropped. Each protected value writes its kept undecryptable text when there is one, and is
    /// freshly encrypted otherwise.
    /// </summary>
    public void Save()
    {
        var (userPaths, store) = Stores();
        Directory.CreateDirectory(Path.GetDirectoryName(userPaths.UserSettingsFile));
        // Uses the same texts that Load maps back, so the provider survives a save and reload.
        string mailAccount = MailAccountProvider switch
        {
            MailProvider.Microsoft365 => "microsoft",
            MailProvider.OutlookCom => "outlookcom",
            MailProvider.Google => "google",
            _ => "",
        };
        // A null DeviceId or HygieneLastAt writes its key with an empty value, which Load reads
        // back as null.
        File.WriteAllLines(userPaths.UserSettingsFile, new[]
        {
            "SendBy=" + SendBy,
            "SetupDone=" + (SetupDone ? "1" : "0"),
            "StaffName=" + OneLine(StaffName),
            "StaffEmail=" + OneLine(StaffEmail),
            "StaffMobile=" + OneLine(StaffMobile),
            "WhoAsked=" + (WhoAsked ? "1" : "0"),
            "MailAccount=" + mailAccount,
            "MailAccountAddress=" + OneLine(MailAccountAddress),
            "GoogleRefreshToken=" + (unreadableGoogle ?? store.ProtectForUser(GoogleRefreshToken)),
            "MailAccountOffered=" + (MailAccountOffered ? "1" : "0"),
            "PrivacyAssistant=" + (PrivacyAssistant ? "1" : "0"),
            "Notifications=" + (Notifications ? "1" : "0"),
            "PrintFolderOn=" + (PrintFolderOn ? "1" : "0"),
            "PrintFolder=" + OneLine(PrintFolder),
            "AskRemoveOriginals=" + (AskRemoveOriginals ? "1" : "0"),
            "TrayTipShown=" + (TrayTipShown ? "1" : "0"),
            "PinTipShown=" + (PinTipShown ? "1" : "0"),
            "HygieneLastAt=" + HygieneLastAt?.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
            "SignInProviders=" + ProvidersText(SignInProviders),
            "ServerEmailOff=" + (ServerEmailOff ? "1" : "0"),
            "DeviceId=" + DeviceId?.ToString(),
            "Licence=" + (unreadableLicence ?? store.ProtectForUser(LicenceJwt)),
            "LicenceNewestIat=" + LicenceNewestIat.ToString(),
            "DeviceRetired=" + (DeviceRetired ? "1" : "0"),
            "DeviceCollectUntil=" + DeviceCollectUntil.ToString(),
            "SettingsVersion=" + CurrentVersion.ToString(),
        });
    }

    /// <summary>
    /// Replaces the whole shared file, so lines it doesn't list are dropped, unlike
    /// SavePracticeFromAccount. Optional keys are left out while they hold their defaults. An
    /// access failure is rethrown with a message for the person.
    /// </summary>
    public void SavePractice()
    {
        var (practicePaths, _) = Stores();
        practicePaths.CreateSharedFolder(Path.GetDirectoryName(practicePaths.PracticeFile));
        try
        {
            var lines = new List<string>();
            lines.AddRange(AccountLines());
            // Left empty at the default; on reload an empty value doesn't start with https, so the
            // default comes back.
            lines.Add("SmsGateway=" + (ServerUrl == "https://api.zensavik.example" ? "" : ServerUrl));
            // Left out when the signature is null, so Load reads back null rather than an empty
            // signature.
            if (EmailSignature != null) lines.Add("EmailSignature=" + Escape(EmailSignature));
            lines.Add("ServerAddsSignature=" + (ServerAddsSignature ? "1" : "0"));
            if (MicrosoftClientId != MailApps.MicrosoftClientId) lines.Add("MicrosoftClientId=" + OneLine(MicrosoftClientId));
            if (GoogleClientId != "") lines.Add("GoogleClientId=" + OneLine(GoogleClientId));
            if (GoogleClientSecret != "") lines.Add("GoogleClientSecret=" + OneLine(GoogleClientSecret));
            WritePracticeFile(practicePaths.PracticeFile, lines.ToArray());
        }
        catch (UnauthorizedAccessException)
        {
            throw new UnauthorizedAccessException("this Windows account can't change the practice details on this PC. Ask the person who first set up the app, or your IT support, to update them (or run the app once as administrator).");
        }
    }

    /// <summary>
    /// PracticeType is written as its word key. ClinicalSoftware and FromAccount are written only
    /// when set, so a missing key reads back as empty or null.
    /// </summary>
    private string[] AccountLines()
    {
        var lines = new List<string>
        {
            "PracticeName=" + OneLine(PracticeName),
            "PracticePhone=" + OneLine(PracticePhone),
            "PracticeEmail=" + OneLine(PracticeEmail),
            "PrivacyOfficer=" + OneLine(PrivacyOfficer),
            "PrivacyOfficerContact=" + OneLine(PrivacyOfficerContact),
            "PracticeType=" + Words.Key,
        };
        if (ClinicalSoftware.Length > 0) lines.Add("ClinicalSoftware=" + ClinicalSoftware);
        if (PracticeAccountId is Guid account) lines.Add("FromAccount=" + account.ToString());
        return lines.ToArray();
    }

    /// <summary>Writes the account's practice details into the shared practice file, keeping its other lines.</summary>
    public void SavePracticeFromAccount()
    {
        var (practicePaths, _) = Stores();
        practicePaths.CreateSharedFolder(Path.GetDirectoryName(practicePaths.PracticeFile));
        // A missing file or folder just leaves no other lines, and the result then holds only the
        // account lines.
        var others = new List<string>();
        try
        {
            others.AddRange(File.ReadAllLines(practicePaths.PracticeFile));
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
        }
        // For example, a file holding PracticeName=Old and ServerAddsSignature=1 ends up with the
        // fresh account lines first, followed by ServerAddsSignature=1.
        others.RemoveAll(line =>
        {
            int eq = line.IndexOf('=');
            return eq > 0 && AccountKeys.Contains(line.Substring(0, eq));
        });
        WritePracticeFile(practicePaths.PracticeFile, [.. AccountLines(), .. others]);
    }

    /// <summary>
    /// Writes a temporary file beside the target, named with eight hex characters of a new GUID,
    /// and then moves it over the target. On an IO or access error, it tries to delete the
    /// temporary file, ignoring any failure, and then writes the target directly; a failure there
    /// reaches the caller.
    /// </summary>
    private static void WritePracticeFile(string path, string[] lines)
    {
        string temp = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
        try
        {
            File.WriteAllLines(temp, lines);
            File.Move(temp, path, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            try
            {
                File.Delete(temp);
            }
            catch (Exception)
            {
            }
            File.WriteAllLines(path, lines);
        }
    }

    /// <summary>
    /// Throws when the instance didn't come from Load.
    /// </summary>
    private (IAppPaths, ISecretStore) Stores() =>
        (paths ?? throw new InvalidOperationException("settings were not loaded"), secrets);

    /// <summary>
    /// Null gives an empty text, an empty list gives none, and any other list is joined with
    /// spaces, so google and microsoft give "google microsoft".
    /// </summary>
    internal static string ProvidersText(IReadOnlyList<string> providers)
    {
        if (providers == null) return "";
        return providers.Count == 0 ? "none" : string.Join(' ', providers);
    }

    /// <summary>
    /// Reverses ProvidersText. Empty gives null, none gives an empty list, and other text is split
    /// on spaces, lowercased, de-duplicated and sorted, so " Microsoft google google " gives
    /// google, microsoft.
    /// </summary>
    internal static IReadOnlyList<string> ParseProviders(string text)
    {
        var trimmed = text.Trim();
        return trimmed switch
        {
            "" => null,
            "none" => new List<string>(),
            _ => trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p => p.ToLowerInvariant()).Distinct().Order().ToList(),
        };
    }

    /// <summary>
    /// Null gives empty. Each CR and LF becomes a space before trimming, so "a", CR, LF, "b" gives
    /// "a  b" with two spaces.
    /// </summary>
    private static string OneLine(string v) => (v ?? "").Replace("\r", " ").Replace("\n", " ").Trim();

    /// <summary>
    /// Line endings are first made LF, then backslashes are doubled, and only then does each LF
    /// become a backslash and n. In that order, the backslashes added for line breaks aren't
    /// doubled again.
    /// </summary>
    internal static string Escape(string v) =>
        v.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\\", "\\\\").Replace("\n", "\\n");

    /// <summary>
    /// A backslash followed by n gives CR LF, and a backslash followed by any other character gives
    /// that character, so a doubled backslash turns back into one. Text escaped by Escape therefore
    /// comes back with CR LF line breaks.
    /// </summary>
    internal static string Unescape(string v)
    {
        var text = new StringBuilder();
        for (int i = 0; i < v.Length; i++)
        {
            if (v[i] == '\\' && i + 1 < v.Length)
            {
                i++;
                text.Append(v[i] == 'n' ? "\r\n" : v[i].ToString());
            }
            else
            {
                text.Append(v[i]);
            }
        }
        return text.ToString();
    }
}

/// <summary>
/// An immutable pair of a subject and a reference text, compared by value.
/// </summary>
public sealed record CallerLocal(string Subject, string Reference)
{
}
