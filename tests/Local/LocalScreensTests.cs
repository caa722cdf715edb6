using System.Security.Cryptography;
using ZensaVik.Core;

namespace ZensaVik.Tests.Local;

/// <summary>
/// What the screens that work without a licence stand on: the settings and practice files, the setup wizard's rules,
/// the privacy guide and the email templates, each through the Core code the screens call.
/// </summary>
public sealed class LocalScreensTests : IDisposable
{
    /// <summary>The per-user and shared files of one PC, in a folder of the test's own.</summary>
    private sealed class Paths(string folder) : IAppPaths
    {
        public string UserSettingsFile => Path.Combine(folder, "user", "settings.txt");
        public string PracticeFile => Path.Combine(folder, "shared", "practice.txt");
        public IEnumerable<string> OldPracticeFiles => [];
        public string PrivacyAckFile => Path.Combine(folder, "user", "privacy-ack.txt");
        public string DiagnosticLogFolder => Path.Combine(folder, "logs");
        public void CreateSharedFolder(string path) => Directory.CreateDirectory(path);
    }

    /// <summary>A fallback store that is never meant to be reached once the user key is in.</summary>
    private sealed class Refusing : ISecretStore
    {
        public string ProtectForUser(string plain) => throw new InvalidOperationException("fallback used");
        public string UnprotectForUser(string stored) => throw new InvalidOperationException("fallback used");
    }

    private readonly string folder = Path.Combine(Path.GetTempPath(), "zv-local-" + Guid.NewGuid().ToString("N"));
    private readonly Paths paths;
    private readonly UserKeySecrets secrets = new(new Refusing());

    public LocalScreensTests()
    {
        paths = new Paths(folder);
        secrets.Unlock(RandomNumberGenerator.GetBytes(32));
    }

    public void Dispose()
    {
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    /// <summary>A practice set up as Practice setup saves it, read back as the next start reads it.</summary>
    private AppSettings Practice(string name = "Hill & Lee Clinic")
    {
        var s = AppSettings.Load(paths, secrets);
        (s.PracticeName, s.PracticePhone, s.PracticeEmail) = (name, "07 5555 1234", "office@hill.example");
        (s.PrivacyOfficer, s.PrivacyOfficerContact) = ("Dr Jane Smith", "07 5555 9999");
        s.SavePractice();
        return AppSettings.Load(paths, secrets);
    }

    [Fact]
    public void Practice_and_settings_saved_by_their_screens_are_read_back_on_the_next_start()
    {
        var s = Practice();
        s.PracticeType = PracticeType.Legal;
        s.EmailSignature = "Kind regards,\r\nHill & Lee";
        s.ServerAddsSignature = true;
        s.SavePractice();
        (s.StaffName, s.StaffEmail, s.StaffMobile, s.WhoAsked) = ("Ann Lee", "ann@hill.example", "0412 345 678", true);
        (s.SendBy, s.Notifications, s.AskRemoveOriginals, s.PrintFolder, s.SetupDone) = ("server", false, false, "/tmp/Scans", true);
        s.LicenceJwt = "header.payload.signature";
        s.Save();

        var back = AppSettings.Load(paths, secrets);
        Assert.Equal(("Hill & Lee Clinic", "07 5555 1234", "office@hill.example", "Dr Jane Smith", "07 5555 9999"),
            (back.PracticeName, back.PracticePhone, back.PracticeEmail, back.PrivacyOfficer, back.PrivacyOfficerContact));
        Assert.Equal((PracticeType.Legal, "Kind regards,\r\nHill & Lee", true), (back.PracticeType, back.EmailSignature, back.ServerAddsSignature));
        Assert.Equal(("Ann Lee", "ann@hill.example", "0412 345 678", true), (back.StaffName, back.StaffEmail, back.StaffMobile, back.WhoAsked));
        Assert.Equal(("server", false, false, "/tmp/Scans", true), (back.SendBy, back.Notifications, back.AskRemoveOriginals, back.PrintFolder, back.SetupDone));
        Assert.Equal("header.payload.signature", back.LicenceJwt);
        Assert.DoesNotContain("payload", File.ReadAllText(paths.UserSettingsFile));
        Assert.DoesNotContain("Ann Lee", File.ReadAllText(paths.PracticeFile));
    }

    [Fact]
    public void Setup_wizard_walks_its_pages_in_order_and_stops_at_each_missing_field()
    {
        Assert.Equal([SetupWizard.Page.Activate, SetupWizard.Page.Practice, SetupWizard.Page.You, SetupWizard.Page.Email, SetupWizard.Page.Test],
            SetupWizard.Pages(fromAccount: false));
        Assert.Equal([SetupWizard.Page.Activate, SetupWizard.Page.You, SetupWizard.Page.Email, SetupWizard.Page.SignIn, SetupWizard.Page.Test],
            SetupWizard.Pages(fromAccount: true, signIn: true));
        Assert.Equal(SetupWizard.Page.SignIn, SetupWizard.Next(SetupWizard.Page.Email, false, signIn: true));
        Assert.Equal(SetupWizard.Page.Test, SetupWizard.Next(SetupWizard.Page.Email, false));
        Assert.Null(SetupWizard.Next(SetupWizard.Page.Test, false));
        Assert.Null(SetupWizard.Back(SetupWizard.Page.Activate, false));
        // A page the list no longer holds counts as the first.
        Assert.Equal(SetupWizard.Page.You, SetupWizard.Next(SetupWizard.Page.Practice, fromAccount: true));

        Assert.Equal("Paste your activation key, or choose \"I'll activate later\".", SetupWizard.ActivateProblem(false, " "));
        Assert.Null(SetupWizard.ActivateProblem(true, ""));
        Assert.Equal("Enter the practice name and phone number.", SetupWizard.PracticeProblem(" ", "07 5555 1234", ""));
        Assert.Equal("Enter the firm name and phone number.", SetupWizard.PracticeProblem("Hill & Lee", "", "", Terminology.For(PracticeType.Legal)));
        Assert.Equal("That practice email doesn't look right.", SetupWizard.PracticeProblem("Hill", "07 5555 1234", "office@"));
        Assert.Null(SetupWizard.PracticeProblem("Hill", "07 5555 1234", ""));
        Assert.Equal("Enter your name.", SetupWizard.YouProblem("A", "ann@hill.example", ""));
        Assert.Equal("Enter your email address.", SetupWizard.YouProblem("Ann Lee", "ann@hill", ""));
        Assert.Equal("That mobile number doesn't look right.", SetupWizard.YouProblem("Ann Lee", "ann@hill.example", "12"));
        Assert.Null(SetupWizard.YouProblem("Ann Lee", "ann@hill.example", ""));

        // The wizard opens on a PC with nothing set up, and closes for good once finished.
        var s = AppSettings.Load(paths, secrets);
        Assert.True(SetupWizard.ShowAtStart(s));
        SetupWizard.SaveYou(s, "  Ann   Lee ", " ann@hill.example ", "12");
        Assert.Equal(("Ann Lee", "ann@hill.example", "", true), (s.StaffName, s.StaffEmail, s.StaffMobile, s.WhoAsked));
        SetupWizard.Finish(s);
        Assert.False(SetupWizard.ShowAtStart(s));
    }

    [Fact]
    public void Privacy_guide_carries_the_practice_details_encoded_and_tells_other_businesses_how_to_read_it()
    {
        var html = PrivacyGuide.Html(Practice());
        Assert.Contains("<b>Your practice:</b> Hill &amp; Lee Clinic, 07 5555 1234", html);
        Assert.Contains("Tell Dr Jane Smith (07 5555 9999) straight away.", html);
        Assert.DoesNotContain("<!--", html);
        Assert.DoesNotContain("Written for health practices", html);

        var firm = AppSettings.Load(paths, secrets);
        (firm.PracticeType, firm.PracticeName, firm.PrivacyOfficer) = (PracticeType.Legal, "", "");
        html = PrivacyGuide.Html(firm);
        Assert.Contains("Written for health practices.", html);
        Assert.Contains("read \"patient\" as your client", html);
        Assert.DoesNotContain("Your practice:", html);
        Assert.Contains("Tell your practice manager straight away.", html);
    }

    [Fact]
    public void Template_filled_for_the_practice_edited_saved_and_picked_again_with_the_edit()
    {
        var values = ReplyTemplates.KnownValues(Practice(), "Ann Lee", null);
        var b = ReplyTemplates.Merge([]).Single(t => t.Key == "b");
        var filled = ReplyTemplates.Fill(b, values);
        Assert.StartsWith("Subject: Patient records - request for secure transmission method\r\n\r\nDear {{recipient_name}},", filled);
        Assert.Contains("refer any request for an exception to Dr Jane Smith, 07 5555 9999 so it", filled);
        Assert.EndsWith("Kind regards,\r\nAnn Lee\r\nHill & Lee Clinic", filled);
        Assert.Equal(["recipient_name"], ReplyTemplates.Unfilled(filled));
        Assert.Equal(("Patient records - request for secure transmission method", filled.Substring(filled.IndexOf("Dear", StringComparison.Ordinal))),
            ReplyTemplates.Split(filled));

        // Save changes: the practice's values go back to their placeholders, and the edit stays.
        var library = Path.Combine(folder, "shared", "reply-templates.json");
        Directory.CreateDirectory(Path.GetDirectoryName(library)!);
        var edited = ReplyTemplates.Unfill(b.Key, b.Name, filled.Replace("Dear {{recipient_name}},", "Dear Claims team,"), values);
        ReplyTemplates.Save(library, [edited]);
        var picked = ReplyTemplates.Merge(ReplyTemplates.Load(library)).Single(t => t.Key == "b");
        Assert.StartsWith("Dear Claims team,\n", picked.Body);
        Assert.EndsWith("{{sender_name}}\n{{practice_name}}", picked.Body);
        Assert.Equal(7, ReplyTemplates.Merge(ReplyTemplates.Load(library)).Count);
        Assert.Empty(ReplyTemplates.Unfilled(ReplyTemplates.Fill(picked, values)));
    }
}
