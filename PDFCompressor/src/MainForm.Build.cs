/*
 * Builds the main window of a patient-record sender: a navy header with logo, version, edition
 * badge and step bar, a footer of Menu, Home, Back and Next, a right-hand activity column, and
 * numbered pages for the send wizard, the start page, email templates, the done page and clean-up.
 * The constructor creates one CloudClient with its local stores and then wires each control's
 * events to methods elsewhere in the partial class, such as GoTo, Next, AddFiles and
 * UpdateSummary. The controls are readonly fields, reused for every send rather than rebuilt. Work
 * that needs the network waits for Shown, and timers keep things fresh afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ZensaVik.Contracts;
using ZensaVik.Core;
using ZensaVik.Platform.Windows;
using Timer = System.Windows.Forms.Timer;


namespace PDFCompressor;

/// <summary>
/// The main window: the start page of actions, and the send wizard (whose records, recipient,
/// reasons, files, final check, progress, done). ZensaVik.Core's CloudClient drives the send
/// and this class presents it.
/// </summary>
internal sealed partial class MainForm : Form
{
    /// <summary>
    /// The constructor's last steps read its Count after the command-line files are added, and that
    /// count decides whether the window opens on page 0 or on the start page, 9.
    /// </summary>
    private readonly FileCheckList fileRows = new FileCheckList(); // one tick per file
    private readonly Label lblFilesFor = new Label();        // the named patient the files go with
    private readonly Label lblTickHint = new Label(); // what the ticks are for
    /// <summary>
    /// Built from the same WindowsPlatform paths and secrets as the other stores in this class and
    /// in the client set up below.
    /// </summary>
    private readonly SavedRecipientStore savedRecipients = SavedRecipientStore.For(WindowsPlatform.Paths, WindowsPlatform.Secrets);
    private readonly NameBoxes txtSubjectName = new NameBoxes();
    private readonly TextBox txtSubjectRef = new TextBox();
    private readonly Label lblSubject = new Label();
    private readonly Label lblSubjectRef = new Label();
    private readonly Label lblSubjectNote = new Label();
    private readonly List<Tile> kindTiles = new();
    private readonly Label lblSendingTo = new Label();
    private readonly Label lblSuggested = new Label();
    private readonly TextBox txtDob = new TextBox { AccessibleDescription = "DD/MM/YYYY" };
    private readonly Label lblDob = new Label();
    private readonly Label lblDobText = new Label();
    private readonly BigTick chkSamePatient = new BigTick();
    private readonly Label lblReady = new Label();
    private readonly FlowLayoutPanel expiryRow = new FlowLayoutPanel();   // link expiry and the open receipt
    private readonly TextBox txtPreview = new TextBox();   // the email the recipient will get
    private readonly FlowLayoutPanel sendRow = new FlowLayoutPanel();   // how the link email is sent
    private readonly CheckBox chkLinkReceipt = new CheckBox();   // tell me when they open it
    private readonly ComboBox cboLinkDays = new ComboBox();   // how long the link works for
    private readonly List<string> lastFiles = new();
    private readonly Button btnAdd = new PillButton(), btnCancel = new PillButton();
    private readonly FlowLayoutPanel filesFlow = new();
    private readonly Label lblProtect = new Label();
    private readonly Label lblLock = new Label();
    private readonly Label lblFilesNote = new Label();
    private readonly List<Tile> reasonTiles = new();
    /// <summary>
    /// Starts as an empty array, not null, so code that reads it before the first fetch can
    /// enumerate it without a null check.
    /// </summary>
    private IReadOnlyList<RecordsOutSummary> recordsOut = Array.Empty<RecordsOutSummary>();
    /// <summary>
    /// Using -1 rather than 0 lets a real count of zero waiting be told apart from no answer yet.
    /// </summary>
    private int recordsOutWaiting = -1;                  // −1 not read yet
    private readonly Card pnlAccess = new Card();
    private readonly Label lblAccess = new Label();
    private readonly EditionBadge lblEdition = new EditionBadge();
    /// <summary>
    /// Read once, when the form is constructed, and never changed afterwards.
    /// </summary>
    private readonly DateTimeOffset firstRun = WindowsPlatform.FirstRun();

    private Access access = Access.Open;
    private readonly Card checkCard = new Card();
    private readonly List<YesNo> checkAnswers = new();
    private readonly FlowLayoutPanel recipientFlow = new();
    private readonly Label lblFits = new Label();
    private readonly Label lblServerNote = new Label();
    private readonly ComboBox cboSendBy = new ComboBox();
    /// <summary>
    /// Kept parallel to cboSendBy's items: entry i in the combo stands for sendByKeys[i], so the
    /// two lists must be filled together and stay the same length.
    /// </summary>
    private readonly List<string> sendByKeys = new();        // which send style each combo entry stands for
    private readonly AppSettings settings = AppSettings.Load(WindowsPlatform.Paths, WindowsPlatform.Secrets);
    /// <summary>
    /// 24 × 60 × 60 × 1000 = 86,400,000 ms, one day, which still fits in the int that Interval
    /// takes.
    /// </summary>
    private readonly Timer licenceTimer = new Timer { Interval = 24 * 60 * 60 * 1000 };
    /// <summary>
    /// 5 × 60 × 1000 = 300,000 ms, five minutes between checks for received files, activity and
    /// transfers out.
    /// </summary>
    private readonly Timer receivedTimer = new Timer { Interval = 5 * 60 * 1000 };

    private readonly PrivacyAck ack = new PrivacyAck(WindowsPlatform.Paths.PrivacyAckFile);

    private readonly ProgressBar progress = new ProgressBar();
    private readonly TextBox log = new TextBox();

    /// <summary>
    /// makePage fills one slot per page index. The constructor uses 0 to 9 and CleanPage, so every
    /// page index has to stay below 11, the array's length.
    /// </summary>
    private readonly Panel[] pages = new Panel[11];
    private readonly StepBar stepBar = new StepBar();
    /// <summary>
    /// Starts hidden and with empty text. It is docked at the top of the content area near the end
    /// of the constructor.
    /// </summary>
    private readonly ModeBar modeBar = new ModeBar("", "") { Height = 36, Visible = false };
    private readonly Panel footer = new Panel();
    private readonly Label lblError = new Label();
    private readonly Label lblDoneText = new Label();
    private readonly TextBox txtRecord = new TextBox();
    private readonly Panel sendHost = new Panel();
    private readonly Button btnBack = new PillButton(), btnNext = new PillButton();
    private readonly Button btnMenu = new PillButton();
    private readonly PillButton btnHome = new PillButton("&Home", false, "\uE80F");
    private readonly Label lblRunTitle = new Label();
    private readonly FlowLayoutPanel donePanel = new FlowLayoutPanel();
    private readonly Button btnAgain = new PillButton();
    /// <summary>
    /// An enum field accepts any value of its underlying type, so casting -1 stores a value that
    /// marks the tiles as not built yet.
    /// </summary>
    private PracticeType kindsFor = (PracticeType)(-1);   // which group the tiles show; -1 not built yet
    private readonly List<SentOriginal> lastSent = new();   // the sent files with their copies, to clean up

    /// <summary>Putting the sent file back where the sender had it.</summary>
    private readonly IOriginalFileSystem originalFiles = new WindowsOriginalFiles();

    /// <summary>The standing offer to keep the sent originals, and where they go.</summary>
    private readonly KeptOriginalsStore keptOriginals = KeptOriginalsStore.For(WindowsPlatform.Paths, WindowsPlatform.Secrets);
    private string balloonVerb = "open";
    /// <summary>
    /// The row-removal handler on the files page deletes a file from disk only when its path is in
    /// this list. A file the user added from their own folders is only dropped from the list.
    /// </summary>
    private readonly List<string> printedFiles = new(); // printed by the sender, not released as files
    private readonly List<string> waitingPrints = new(); // file copies Windows is still sending, to clean up on success
    private readonly List<string> sentPrinted = new();  // per send like sentFiles, so they attach to the right record
    private readonly ToolTip startTips = new ToolTip { AutoPopDelay = 15000 };
    private readonly ActivityPanel activityPanel = new ActivityPanel();
    /// <summary>
    /// A second ActivityPanel built for the start page. It is wired to the same Opened,
    /// RefreshRequested, GiveCode and Revoke handlers as the side column.
    /// </summary>
    private readonly ActivityPanel statusPanel = new ActivityPanel(tabbed: true);
    private readonly Label groupSend = new Label(), groupReceive = new Label();
    private readonly Label groupTransfers = new Label(), groupRecords = new Label(), groupTools = new Label();
    private IReadOnlyList<ActivityItem> lastActivity = Array.Empty<ActivityItem>();
    private IReadOnlyList<RecordsTransferSummary> recordsIn = Array.Empty<RecordsTransferSummary>();
    /// <summary>
    /// Ticks every 2000 ms, two seconds.
    /// </summary>
    private readonly System.Windows.Forms.Timer followSends = new System.Windows.Forms.Timer { Interval = 2000 };
    private string sendStates = "";   // Sent Links rows led by status, when anything's still moving
    private readonly ActivityStore activityStore = ActivityStore.For(WindowsPlatform.Paths, WindowsPlatform.Secrets);
    /// <summary>
    /// DateTime.MinValue is earlier than any real check time.
    /// </summary>
    private DateTime activityCheckedAt = DateTime.MinValue;
    private List<PhotoIdWaiting> photoIdWaiting = new();

    /// <summary>
    /// The steps run in order: the cloud client, then the header, footer and activity column, then
    /// each page (0 to 6, the start page 9, then 8, 7 and CleanPage), the drop and cancel handlers,
    /// scaling, and the choice of first page. Network and setup work waits for Shown.
    /// </summary>
    public MainForm(string[] args)
    {
        // On send the cloud client encrypts the files and delivers them by email: a link to a page
        // that holds the files until the recipient opens them.
        var on = new CloudClient(settings, WindowsPlatform.DeviceKeys, typeof(MainForm).Assembly.GetName().Version!.ToString(3), Environment.OSVersion.Version.ToString())
        {
            StaffKeys = WindowsPlatform.StaffKeys,   // staff's private keys live on this machine only
            ReceivedFiles = WindowsPlatform.ReceivedFiles,
            ReceivedRecords = ReceivedStore.For(WindowsPlatform.Paths, WindowsPlatform.Secrets),
            Activity = activityStore,
            RecordsTransfers = RecordsTransferStore.For(WindowsPlatform.Paths, WindowsPlatform.Secrets),
            RecordsOut = RecordsOutStore.For(WindowsPlatform.Paths, WindowsPlatform.Secrets),   // the add-on's transfers out
            PracticePins = PracticePinStore.For(WindowsPlatform.Paths, WindowsPlatform.Secrets),   // kept where they were verified
            RegistryLog = KeyLogStore.For(WindowsPlatform.Paths, WindowsPlatform.Secrets),          // the registry since last seen, to spot a withdrawal
        };
        Cloud = on;
        cloud = on;
        // Shared mode has no place for staff to sign in, so the shared host signs in for them.
        if (WindowsPlatform.SharedHost)
        {
            // In shared mode, the sign-in object and the key-arrival callback are attached here,
            // before any other code in this constructor uses cloud.
            cloud.SharedHost = new SharedHostStart.SignIn(settings);
            cloud.UserKeyArrived = SharedHostStart.UserKeyArrived;
        }
        // Handle and the UI thread's SynchronizationContext exist only once the window handle is
        // created, which happens after this constructor. The broker gets both then, so it has an
        // owner window and a way back to the UI thread.
        HandleCreated += (_, _) =>
        {
            WindowsBroker.Owner = Handle;
            WindowsBroker.UiContext = System.Threading.SynchronizationContext.Current;
        };
        // Built only after cloud is set, since it is created from that client.
        secureLinks = SecureLinks.For(cloud);   // the list of links this device opened
        Text = $"ZensaVik {AppVersion} - www.vendor.example";
        // If the icon can't be extracted, the error is swallowed and the window keeps the default
        // icon.
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Font = new Font("Segoe UI", 9.5f);
        AutoScaleMode = AutoScaleMode.Font;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        // The layout below uses fixed coordinates that assume this 1030 × 660 client area. For
        // example, the website link is right-aligned to x = 1018, and the Next button ends at 748,
        // where the step bar ends.
        ClientSize = new Size(1030, 660);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;   // the form's own backing
        AllowDrop = true;          // a file dropped anywhere on the window starts the wizard

        // Fixed header bar: the logo on the left, the website on the right, dark navy band.
        var header = new Panel { Dock = DockStyle.Top, Height = 78, BackColor = Look.Navy };
        var logo = new LogoBox { Location = new Point(14, CleanPage), Size = new Size(160, 31), BackColor = Look.Navy };
        // If the embedded resource isn't found, GetManifestResourceStream returns null and
        // Image.FromStream throws. The catch then leaves the logo box blank rather than stopping
        // start-up.
        try { logo.Image = Image.FromStream(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("logo-horizontal-dark.png")!); }
        catch { }
        logo.AccessibleName = AppName;
        header.Controls.Add(logo);
        var lblVersion = new Label
        {
            Text = AppVersion, ForeColor = System.Drawing.Color.FromArgb(5, 199, 233), BackColor = Look.Navy,
            AutoSize = true, Font = new Font("Segoe UI", 8.5f), Location = new Point(16, 46)
        };
        header.Controls.Add(lblVersion);
        lblEdition.BackColor = Look.Navy;
        // Sits just right of the logo: 14 + 160 = 174 for logo.Right, plus 12, gives x = 186.
        lblEdition.Location = new Point(logo.Right + 12, 13);
        header.Controls.Add(lblEdition);
        var lblSite = new LinkLabel
        {
            Text = Website, AutoSize = true,
            LinkColor = System.Drawing.Color.FromArgb(5, 199, 233),
            ActiveLinkColor = Color.White,
            LinkBehavior = LinkBehavior.HoverUnderline,
            BackColor = Look.Navy,
        };
        // Right-aligned by measuring the text in the form's font. A link 140 pixels wide starts at
        // 1018 − 140 = 878, so it ends 12 pixels short of the 1030-pixel width.
        lblSite.Location = new Point(1018 - TextRenderer.MeasureText(Website, Font).Width, 12);
        lblSite.LinkClicked += (_, _) =>
        {
            // Any failure to open the browser is ignored, so a click that doesn't open anything
            // shows no error.
            try { Shell.OpenUrl("https://www.vendor.example"); }
            catch { }
        };
        header.Controls.Add(lblSite);
        stepBar.Names = StepNames;
        stepBar.BackColor = Look.Navy;
        stepBar.Font = new Font("Segoe UI", 9.5f);
        // The reserve is measured from the step bar's own left edge at 72: it covers the version
        // label's right end plus CleanPage. Math.Max keeps it at zero when that point falls before
        // 72.
        stepBar.Reserve = Math.Max(0, lblVersion.Left + lblVersion.PreferredWidth + CleanPage - 72);
        // The bar runs from x 72 to 748 (72 + 676), lining up with the right edge of the Next
        // button in the footer.
        stepBar.SetBounds(72, 40, 676, 34);
        header.Controls.Add(stepBar);

        // Footer band: Menu and Home lower-left, the wizard buttons (Back then Next) bottom-right.
        

        footer.Dock = DockStyle.Bottom;
        // 56 pixels tall, which leaves 12 pixels above and below the 32-pixel buttons placed at y
        // 12.
        footer.Height = 56;
        footer.BackColor = System.Drawing.Color.FromArgb(244, 246, 249);
        btnMenu.Text = "&Menu ▾";
        btnMenu.SetBounds(12, 12, 96, 32);
        // Secondary actions live here so the footer reads: Menu   Home   Back   Next.
        var menu = new ContextMenuStrip { Font = new Font("Segoe UI", 9.5f) };
        // Each menu item only calls a method elsewhere in the class. The items kept in fields
        // (menuReplies, menuReceived, menuPhotoId, menuDoctors) stay reachable after construction.
        menu.Items.Add("Privacy guide...", null, (_, _) => ShowGuide());
        menu.Items.Add("Setup...", null, (_, _) => RunSetupWizard());
        menu.Items.Add("Practice setup...", null, (_, _) => ShowSetup(false));
        // Email templates uses the same CheckAccess gate as the Email templates tile on the start
        // page.
        menuReplies = menu.Items.Add("Email templates...", null, (_, _) => { if (CheckAccess()) OpenReplies(); });
        menu.Items.Add("Request files...", null, (_, _) => OpenRequest());
        menuReceived = menu.Items.Add("Received...", null, async (_, _) => await OpenReceivedAsync());
        menuPhotoId = menu.Items.Add("Approve photo ID...", null, async (_, _) => await ApproveNextPhotoIdAsync());
        // Photo ID approval starts hidden, as does Our practitioners below.
        menuPhotoId.Visible = false;
        menu.Items.Add("Sent links...", null, (_, _) => OpenSentLinks());
        menu.Items.Add("Clean up files...", null, async (_, _) => await OpenCleanUpAsync());
        // The using declaration disposes the practitioners dialog as soon as ShowDialog returns.
        menuDoctors = menu.Items.Add("Our practitioners...", null, (_, _) => { using var dr = new DoctorsForm(cloud); dr.ShowDialog(this); });
        menuDoctors.Visible = false;
        menu.Items.Add("Contacts...", null, (_, _) =>
        {
            // Without a licence, Contacts shows an explanation and returns without opening the
            // form.
            if (cloud.Licence == null)
            {
                MessageBox.Show(this, "Activate ZensaVik to use your practice's contacts.", AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using var c = new ContactsForm(cloud, settings.PracticeType, null);
            c.ShowDialog(this);
        });
        // Without a licence, Usage does nothing and shows no message.
        menu.Items.Add("Usage...", null, (_, _) => { if (cloud.Licence != null) { using var u = new UsageForm(cloud); u.ShowDialog(this); } });
        menu.Items.Add("Code by phone...", null, (_, _) => OpenCallerCode());
        menu.Items.Add("Email account...", null, (_, _) =>
        {
            using var m = new EmailAccountForm(settings, firstRun: false);
            m.ShowDialog(this);
            FillSendBy();   // connecting or removing an account changes which ways are on offer
            UpdateSummary();
        });
        menu.Items.Add("Settings...", null, (_, _) => OpenAppSettings());
        menu.Items.Add("Activate ZensaVik...", null, (_, _) => OpenActivation());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Report a bug...", null, (_, _) => { using var fb = new FeedbackForm(settings, AppVersion, false); fb.ShowDialog(this); });
        menu.Items.Add("Request a feature...", null, (_, _) => { using var fb = new FeedbackForm(settings, AppVersion, true); fb.ShowDialog(this); });
        menu.Items.Add("Open ZensaVik folder", null, (_, _) => UserFiles.OpenRoot(this));
        menu.Items.Add("Open diagnostic log", null, (_, _) => OpenDiagnosticLog());
        menu.Items.Add("Check for updates...", null, (_, _) => CheckForUpdatesFromMenu());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("About ZensaVik", null, (_, _) => ShowAbout());
        // Passing a negative y of the menu's preferred height places the menu's bottom edge at the
        // button's top, so it opens upwards from the footer at the bottom of the window.
        btnMenu.Click += (_, _) => menu.Show(btnMenu, new System.Drawing.Point(0, -menu.PreferredSize.Height));

        btnBack.Text = "Back";
        // Back spans x 534 to 630, and Next spans 638 to 748, an 8-pixel gap. Next is the only
        // bold, filled button, marking it as the main action.
        btnBack.SetBounds(534, 12, 96, 32);
        btnNext.Text = "Next";
        btnNext.SetBounds(638, 12, 110, 32);
        btnNext.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        btnNext.FlatStyle = FlatStyle.Flat; btnNext.FlatAppearance.BorderSize = 0;
        btnNext.ForeColor = Color.White; btnNext.BackColor = Accent;
        btnBack.Click += (_, _) =>
        {
            // On the templates page, Back first steps back inside the reply panel. Only when
            // replyPanel.Back() returns false, with nothing left to step back to there, does it
            // return to the page in replyReturn.
            if (page == ReplyPage)
            {
                if (!replyPanel.Back()) GoTo(replyReturn);
                return;
            }
            // From page 0, Back goes to the start page (9). From any other page it goes to the
            // page one lower, so from the files page (3) to the reasons page (2).
            if (page == SubjectPage) GoTo(StartPage); else GoTo(page - 1);
        };
        // Next is awaited inside an async event handler, so the UI stays responsive while it runs.
        btnNext.Click += async (_, _) => await Next();
        btnHome.SetBounds(116, 12, 96, 32);
        btnHome.FitWidth(96);
        btnHome.Click += (_, _) => GoHome();
        // Left to right, the footer reads Menu (12), Home (116), Back (534), Next (638).
        footer.Controls.AddRange(new Control[] { btnMenu, btnHome, btnBack, btnNext });

        var content = Builder.content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 14, 20, 8) };

        // Quiet activity panel: every open track and receipt in one slim column, with the refresh
        // always in reach.
        activityPanel.Dock = DockStyle.Right;
        // The column's width comes from ActivityWidth, and Dock Right pins it to the right side.
        activityPanel.Width = ActivityWidth;
        activityPanel.Opened += OpenActivity;
        // The refresh button always forces a refresh. The Activated handler at the end passes
        // force: false.
        activityPanel.RefreshRequested += async () => await RefreshActivityAsync(force: true);
        activityPanel.GiveCode += async item => await GiveCodeAsync(item);

        // WinForms docks the last-added control first. So the header takes the full top width, the
        // activity column takes the right side below it, the footer sits at the bottom left of
        // that column, and the content panel fills what remains.
        Controls.Add(content);
        Controls.Add(footer);
        Controls.Add(activityPanel);
        Controls.Add(header);

        // --- Page 0: whose records ---
        pWhoseRecords = makePage(SubjectPage, SendFlow.Titles[0]);

        // The section heading sits at y 134 above the name label at 166, the name boxes at 188,
        // the reference at 232 and 254, and the lock note at 300.
        lblSendingTo.Location = new Point(0, 134); lblSendingTo.AutoSize = true;
        lblSendingTo.Font = Look.Section; lblSendingTo.ForeColor = Look.Navy; lblSendingTo.Text = "Whose records?";

        // Two boxes from the first question on, so the first and second names can't run together.
        lblSubject.Location = new Point(0, 166); lblSubject.AutoSize = true;
        lblSubject.Font = Look.Field; lblSubject.ForeColor = Look.Navy;
        // The name boxes are 440 wide and cap the name at 100 characters. The reference below is
        // 260 wide, capped at 40.
        txtSubjectName.SetBounds(0, 188, 440, 30);
        txtSubjectName.Font = new Font("Segoe UI", 12f);
        txtSubjectName.MaxLength = 100;

        lblSubjectRef.Location = new Point(0, 232); lblSubjectRef.AutoSize = true;
        lblSubjectRef.Font = Look.Field; lblSubjectRef.ForeColor = Look.Navy;
        txtSubjectRef.SetBounds(0, 254, 260, 30);
        txtSubjectRef.Font = new Font("Segoe UI", 12f);
        txtSubjectRef.MaxLength = 40;

        // Every keystroke in the name or the reference clears any shown error and refreshes the
        // summary.
        txtSubjectName.TextChanged += (_, _) => { ShowError(null); UpdateSummary(); };
        txtSubjectRef.TextChanged += (_, _) => { ShowError(null); UpdateSummary(); };

        // A non-wrapping row, so the lock icon stays on the same line as the note, and the note
        // wraps within its own 680-pixel width.
        lockNoteRow = new FlowLayoutPanel
        {
            Location = new Point(0, 300), Size = new Size(720, 48), WrapContents = false
        };
        lblSubjectNote.AutoSize = true;
        lblSubjectNote.MaximumSize = new Size(680, 0);
        lblSubjectNote.ForeColor = Look.Slate; lblSubjectNote.Margin = new Padding(0, 2, 0, 0);
        lblSubjectNote.Text = "These details stay on this PC for your records. We never put them in the email or SMS, or send them to ZensaVik.";
        lockNoteRow.Controls.AddRange(new Control[]
        {
            new Label { Text = "\uE72E", Font = Look.Icons(11f), AutoSize = true, ForeColor =  Look.Good, Margin = new Padding(0, 3, 6, 0) },
            lblSubjectNote,
        });
        pWhoseRecords.Controls.AddRange(new Control[] { lblSendingTo, lblSubject, txtSubjectName, lblSubjectRef, txtSubjectRef, lockNoteRow });

        // DOB is optional.
        lblDob.Text = "Date of birth"; lblDob.Location = new Point(460, 128); lblDob.AutoSize = true;
        lblDob.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold); lblDob.ForeColor = Look.Navy;
        // The date of birth sits at x 460, just right of the 440-wide name boxes that start at 0.
        txtDob.SetBounds(460, 150, 160, 30); txtDob.Font = new Font("Segoe UI", 12f);
        txtDob.MaxLength = 20;
        txtDob.AccessibleName = "Date of birth";
        lblDobText.Location = new Point(460, 184); lblDobText.AutoSize = true; lblDobText.ForeColor = Look.Slate;
        chkSamePatient.Text = "Same patient as the request form";
        chkSamePatient.Location = new Point(460, 214);
        chkSamePatient.FitToText();
        DobBox.Mask(txtDob);
        txtDob.TextChanged += (_, _) =>
        {
            // The entry is parsed against today's date on every change.
            var when = DateOfBirth.Parse(txtDob.Text, DateOnly.FromDateTime(DateTime.Today));
            // Empty text leaves the hint blank. A date that parses is shown as DateOfBirth.Text
            // gives it back. Anything else shows the "dd/mm/yyyy" pattern instead.
            lblDobText.Text = txtDob.Text.Trim().Length == 0 ? "" : (when is { } w ? DateOfBirth.Text(w) : "dd/mm/yyyy");
            lblDobText.ForeColor = when is null ? Look.WarnInk : Look.Slate; // flag a date that won't check without blocking
            // Any change to the date unticks "Same patient", so the confirmation has to be given
            // again for the new details.
            chkSamePatient.Checked = false;
            ShowError(null);
        };
        // A change to the name also unticks the box, for the same reason as the date.
        txtSubjectName.TextChanged += (_, _) => chkSamePatient.Checked = false;
        // samePatientAt holds the moment the box was ticked, and goes back to null when it is
        // unticked.
        chkSamePatient.CheckedChanged += (_, _) => { samePatientAt = chkSamePatient.Checked ? DateTime.Now : null; ShowError(null); };

        pWhoseRecords.Controls.AddRange(new Control[] { lblDob, txtDob, lblDobText, chkSamePatient });
        // The tiles are built in their unsigned form here.
        BuildKindTiles(enlarge: false);
        // --- Page 1: who the records go to ---
        var pRecipient = makePage(RecipientPage, SendFlow.Titles[1]);

        // ONE way in: the PRACTICE (search by name, work email, or staff ID), a saved recipient,
        // or typing one.
        recipientPanel = new RecipientPanel(pageWide: false, providers: settings.SignInProviders) { Location = new Point(0, 40) };
        recipientPanel.Changed += () => { ShowError(null); UpdateSummary(); };
        // Without a licence, the mailbox lookup never calls the cloud. It returns an
        // already-completed task holding a MailboxFind with both values null.
        recipientPanel.FindMailbox = (email, ct) => cloud.Licence != null
            ? cloud.FindMailboxAsync(email, ct)
            : System.Threading.Tasks.Task.FromResult(new MailboxFind(null, null));
        pRecipient.Controls.Add(recipientPanel);

        // --- Page 2: reasons, one friendly group at a time ---
        pReason = makePage(ReasonPage, SendFlow.Titles[2], "");

        // Reason tiles are built unsigned, like the kind tiles on page 0.
        BuildReasonTiles(enlarge: false);

        // checkCard, lblSuggested and formCard all sit at y 160 and 720 wide. They start hidden,
        // so what shows in that spot is decided by later calls such as ShowForm.
        checkCard.SetBounds(0, 160, 720, 60);
        checkCard.Fill = Look.Soft;
        checkCard.Visible = false;

        lblSuggested.SetBounds(0, 160, 720, 24);
        lblSuggested.ForeColor = Look.AccentInk; lblSuggested.Visible = false;

        // The attached form's card, in the same place as the check card.
        formCard = new InfoCard("", "", "\uE8A5", "Attach")
        {
            Bounds = new Rectangle(0, 160, 720, 60), Visible = false,
        };
        formCard.Action.Click += (_, _) => AttachOrRemoveForm();
        // Called only once formCard exists, with its Attach button already wired.
        ShowForm();

        pReason.Controls.AddRange(new Control[] { checkCard, formCard, lblSuggested });

        // --- Page 3: files ---
        var pFiles = makePage(FilesPage, SendFlow.Titles[3], "");

        // UseMnemonic is off so an ampersand in the patient's name shows as written rather than
        // underlining the next letter. AutoEllipsis cuts a long line at 720 pixels.
        lblFilesFor.SetBounds(0, 34, 720, 20);
        lblFilesFor.ForeColor = Look.Slate; lblFilesFor.AutoEllipsis = true;
        lblFilesFor.UseMnemonic = false;

        // The export card and the drop area both start at y 58. The export card starts hidden.
        exportCard = new InfoCard("", "", "\uE946", secondary: null)
        {
            Bounds = new Rectangle(0, 58, 720, 66),
            Fill = Look.AccentTint, Border = Look.AccentTint, Visible = false,
        };
        pFiles.Controls.Add(exportCard);

        // Drop target, then the file list, then the attach row.
        var drop = filesDrop = Builder.drop = new Card { Fill = Look.Soft, Dashed = true, Border = System.Drawing.Color.FromArgb(185, 198, 214), Radius = 12 };
        drop.SetBounds(0, 58, 720, 50);
        btnAdd.Text = "Add files"; btnAdd.AutoSize = true; btnAdd.MinimumSize = new Size(100, 32);
        btnAdd.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        btnAdd.FlatStyle = FlatStyle.Flat;
        btnAdd.BackColor = Color.White;
        btnAdd.ForeColor = Look.Accent;
        btnAdd.FlatAppearance.BorderColor = Look.Accent;

        var dropParts = Builder.dropParts = new Control[]
        {
            new Label { Text = "\uE898", Font = Look.Icons(16f), ForeColor = Look.Slate, AutoSize = true },
            new Label { Text = "Drop files here or", AutoSize = true, Font = new Font("Segoe UI", 10.5f), ForeColor = Look.Ink },
            btnAdd,
        };
        drop.Controls.AddRange(dropParts);
        drop.AllowDrop = true;           // a kept drop surface, never rebuilt
        // ReflowDrop runs on every layout pass, so the icon, the text and the Add button are
        // re-placed whenever the drop card's size changes.
        drop.Layout += (_, _) => ReflowDrop();

        // The list spans y 114 to 294, just above filesFlow at 300.
        fileRows.SetBounds(0, 114, 720, 180);
        fileRows.AllowDrop = true;       // drops over the list count too
        // Removing a row always drops it from the list. Only when printedFiles.Remove returns
        // true, so the file was printed in the app, is it also deleted from disk, with any delete
        // error ignored. FilesChanged runs last, on the updated list.
        fileRows.RemoveRequested += f => { fileRows.Remove(f); if (printedFiles.Remove(f.FilePath)) { try { File.Delete(f.FilePath); } catch { } } FilesChanged(); };
        fileRows.PreviewRequested += f =>
        {
            // A file is marked previewed only if Shell.OpenFile returned without throwing. On
            // failure the reason goes into the files note, which is made visible.
            try { Shell.OpenFile(f.FilePath); fileRows.MarkPreviewed(f); }
            catch (Exception e) { lblFilesNote.Text = $"Couldn't open {Path.GetFileName(f.FilePath)}: {e.Message}"; lblFilesNote.Visible = true; }
        };
        // A changed tick clears the error, updates the tick hint, and refreshes which navigation
        // buttons are enabled.
        fileRows.CheckedChanged += () => { ShowError(null); UpdateTickHint(); UpdateNav(); };

        // A top-down, non-wrapping flow that scrolls, so the hint, the note and the attach row
        // stack within 90 pixels.
        filesFlow.SetBounds(0, 300, 720, 90);
        filesFlow.FlowDirection = FlowDirection.TopDown; filesFlow.WrapContents = false;
        filesFlow.AutoScroll = true;
        lblTickHint.AutoSize = true;
        lblTickHint.MaximumSize = new Size(720, 0);
        lblTickHint.ForeColor = Look.AccentInk; lblTickHint.Margin = new Padding(0, 0, 0, 4);
        lblTickHint.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        lblFilesNote.AutoSize = true;
        lblFilesNote.MaximumSize = new Size(720, 0);   // wrap, don't run under the Next buttons
        lblFilesNote.ForeColor = Look.WarnInk; lblFilesNote.Visible = false;
        lblFilesNote.Margin = new Padding(0, 0, 0, 4);
        var attachRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 4) };
        lblProtect.AutoSize = true;
        lblProtect.Margin = new Padding(0, 2, 8, 0);
        lblLock.Text = "\uE72E"; lblLock.Font = Look.Icons(11f); lblLock.AutoSize = true;
        lblLock.Margin = new Padding(0, 3, 6, 0); lblLock.ForeColor = Look.Good;
        // The lock icon, the protection text and the info tip share one row that doesn't wrap.
        attachRow.Controls.AddRange(new Control[]
        {
            lblLock,
            lblProtect,
            new InfoTip("Each file is encrypted on this PC (AES-256) and uploaded. The recipient gets one email with a link, and proves who they are before they can open it. Nothing is attached, and no copies are made on this PC.", "About secure links") { Margin = new Padding(0, 2, 0, 0) },
        });
        filesFlow.Controls.AddRange(new Control[] { lblTickHint, lblFilesNote, attachRow });
        pFiles.Controls.AddRange(new Control[] { lblFilesFor, drop, fileRows, filesFlow });
        pFiles.Resize += (_, _) => LayoutFiles();

        // --- Page 4: final check (what's on offer to the recipient) ---
        var pReady = makePage(OptionsPage, SendFlow.Titles[4]);

        // UseMnemonic is off so an ampersand in a name shows literally, and AutoEllipsis trims the
        // line at 720 pixels.
        lblReady.SetBounds(0, 40, 720, 24);
        lblReady.Font = new Font("Segoe UI", 10.5f); lblReady.ForeColor = Look.Ink;
        lblReady.UseMnemonic = false;
        lblReady.AutoEllipsis = true;

        var linkBox = new Card { Bounds = new Rectangle(0, 70, 720, 264) };
        txtPreview.SetBounds(12, CleanPage, 696, 244);
        txtPreview.Multiline = true; txtPreview.ReadOnly = true; txtPreview.BorderStyle = BorderStyle.None;
        txtPreview.ScrollBars = ScrollBars.Vertical; txtPreview.BackColor = System.Drawing.Color.White;
        txtPreview.Font = new Font("Segoe UI", 9.5f);   // smaller, to fit the card without scrolling
        txtPreview.AccessibleName = "The email they'll get";
        linkBox.Controls.Add(txtPreview);

        // Expiry and the open receipt sit in one row, the way the link email is sent in another.
        recipientFlow.SetBounds(0, 342, 720, 112);
        recipientFlow.FlowDirection = FlowDirection.TopDown; recipientFlow.WrapContents = false;
        recipientFlow.AutoScroll = true;
        expiryRow.AutoSize = true; expiryRow.WrapContents = false;
        expiryRow.Margin = new Padding(0, 0, 0, 4);
        cboLinkDays.Width = 84; cboLinkDays.DropDownStyle = ComboBoxStyle.DropDownList;
        cboLinkDays.Margin = new Padding(0, 0, 18, 0);
        // One combo entry per value in LinkOptions.ExpiryDays, in the same order: 1 shows as "1
        // day" and 7 as "7 days". So combo index i stands for ExpiryDays[i].
        foreach (var d in LinkOptions.ExpiryDays) cboLinkDays.Items.Add(d == 1 ? "1 day" : $"{d} days");
        chkLinkReceipt.Text = "Email me when it's opened";
        chkLinkReceipt.AutoSize = true;
        chkLinkReceipt.Margin = new Padding(0, 3, 0, 0);
        // Runs after the expiry entries are filled, so the reset works on a filled list.
        ResetLinkOptions();
        expiryRow.Controls.AddRange(new Control[]
        {
            new Label { Text = "Link expires in", AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Look.Navy, Margin = new Padding(0, 4, 12, 0) },
            cboLinkDays, chkLinkReceipt,
        });
        // The handler is attached only after ResetLinkOptions, so the reset doesn't set off
        // UpdatePreview during construction.
        cboLinkDays.SelectedIndexChanged += (_, _) => UpdatePreview();

        sendRow.AutoSize = true; sendRow.WrapContents = false;
        sendRow.Margin = new Padding(0, 0, 0, 6);
        cboSendBy.Width = 424; cboSendBy.DropDownStyle = ComboBoxStyle.DropDownList;
        cboSendBy.Margin = new Padding(0, 0, 6, 0);
        sendRow.Controls.AddRange(new Control[]
        {
            new Label { Text = "Link email", AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Look.Navy, Margin = new Padding(0, 4, 12, 0) },
            cboSendBy,
            new InfoTip("The email holds only the link, never the files, the code or whose records they are. Your own email (a connected account, Outlook or your email app) keeps the link off ZensaVik's server. Menu > Email account sets your usual way.", "About the link email") { Margin = new Padding(0, 3, 0, 0) },
        });
        lblFits.AutoSize = true; lblFits.MaximumSize = new Size(720, 0);
        lblFits.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        lblFits.Margin = new Padding(0, 0, 0, 4);
        lblFits.ForeColor = Look.Good;
        lblServerNote.AutoSize = true; lblServerNote.MaximumSize = new Size(720, 0);
        lblServerNote.ForeColor = Look.Slate; lblServerNote.Visible = false;
        lblServerNote.Text = "Sent by ZensaVik's separate mail service, which never has your files.";
        recipientFlow.Controls.AddRange(new Control[] { expiryRow, sendRow, lblServerNote });

        pReady.Controls.AddRange(new Control[] { lblReady, linkBox, recipientFlow });
        // The send choices are filled before the SelectedIndexChanged handler is attached, so this
        // first fill doesn't save a setting.
        FillSendBy();
        cboSendBy.SelectedIndexChanged += (_, _) =>
        {
            // The fillingSendBy flag skips saving during a refill, as after the Email account
            // dialog, so only a choice the user makes is written back.
            if (fillingSendBy) return;
            SaveSendBy();
            UpdateSummary();
        };

        // --- Page 5: progress ---
        var pRun = makePage(RunPage, "");

        // Empties whatever makePage placed on the page, so the progress page holds only the run
        // title, progress bar, cancel button, log and done row.
        pRun.Controls.Clear();
        lblRunTitle.Location = new Point(0, 0); lblRunTitle.AutoSize = true;
        lblRunTitle.Font = Look.Heading; lblRunTitle.ForeColor = Look.Navy;
        // The 614-wide bar ends at 614, and Cancel sits at 624 to 720, a 10-pixel gap.
        progress.SetBounds(0, 40, 614, 24);
        btnCancel.Text = "Cancel";
        btnCancel.SetBounds(624, 37, 96, 30);
        log.SetBounds(0, 76, 720, 220);
        log.Multiline = true; log.ReadOnly = true; log.ScrollBars = ScrollBars.Vertical;
        log.Font = new Font("Consolas", 9f); log.BackColor = Look.Soft;
        donePanel.SetBounds(0, 304, 720, 40);
        donePanel.Visible = false;
        btnAgain.Text = "Start again"; btnAgain.AutoSize = true; btnAgain.MinimumSize = new Size(0, 32);
        donePanel.Controls.AddRange(new Control[] { btnAgain });
        pRun.Controls.AddRange(new Control[] { lblRunTitle, progress, btnCancel, log, donePanel });
        // Start again runs the same StartAgain as "Send more files" on the done row.
        btnAgain.Click += (_, _) => StartAgain();

        // --- Page 6: Send ---
        var pSend = makePage(SendPage, "Send");

        sendHost.SetBounds(0, 40, 720, 348);
        pSend.Controls.Add(sendHost);

        // --- Start page column: actions first, then one traffic-lights panel (only what needs a look) --
        var pStart = Builder.pStart = makePage(StartPage, "Actions");

        // Takes the first Label on the page, which can only be the heading from makePage, because
        // the group labels are added further down. This line has to stay before that loop.
        startHeading = pStart.Controls.OfType<Label>().First();
        startHeading.Visible = false;   // the panel's own title names it

        // The page's own AutoScroll gives it a scroll bar, so if the window's too small for all
        // the rows the bottom one can be reached.
        pStart.AutoScroll = true;
        // A maximum of 0 and Visible false hide the horizontal bar, leaving only vertical
        // scrolling on the start page.
        pStart.HorizontalScroll.Maximum = 0; pStart.HorizontalScroll.Visible = false;
        // The && short-circuits, so CheckLinks runs only when CheckAccess passes, and the wizard
        // opens only when both pass.
        sendTile = tile("&Send files", "\uE724", 0, () => { if (CheckAccess() && CheckLinks()) GoTo(SubjectPage); });
        requestTile = tile("&Request files", "\uE898", 1, () => OpenRequest());
        receivedTile = tile("R&eceived files", "\uE896", 2, async () => await OpenReceivedAsync());
        guideTile = tile("&Privacy guide", "\uEA18", 3, () => ShowGuide());
        replyTile = tile("Email &templates", "\uE8CA", 4, () => { if (CheckAccess()) OpenReplies(); });
        callerTile = tile("Code by p&hone", "\uE717", 5, () => OpenCallerCode());
        // Does nothing while any other form is open, since OpenForms.Count above 1 means something
        // besides this window. Otherwise it opens the sent links in revoke mode and then forces an
        // activity refresh.
        revokeTile = tile("Re&voke link", "\uE711", 6, async () => { if (Application.OpenForms.Count > 1) return; OpenSentLinks(openFirst: true); await RefreshActivityAsync(true); });
        // Both transfer tiles start hidden and open the same transfers view.
        recordsTile = tile("Transfer &in", "\uE8A5", 7, async () => await OpenTransfersAsync());
        recordsTile.Visible = false;
        recordsOutTile = tile("Transfer &out", "\uE724", 8, async () => await OpenTransfersAsync());
        recordsOutTile.Visible = false;
        cleanTile = tile("C&lean up files", "\uE74D", 8, async () => await OpenCleanUpAsync());
        checkTile = tile("Chec&k files", "\uE721", 9, () => OpenCheckFiles());

        cleanTile.Visible = false;

        // In high-contrast mode it takes the system's hot-track and window colours instead of the
        // accent and white. It is shown only when settings.PrivacyAssistant is on.
        btnAssistant = new Button
        {
            Text = "As&k about privacy  ›", AutoSize = true, TabIndex = 9,
            FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Padding = new Padding(2, 0, 2, 0),
            Visible = settings.PrivacyAssistant,
            ForeColor = SystemInformation.HighContrast ? SystemColors.HotTrack : Look.Accent,
            BackColor = SystemInformation.HighContrast ? SystemColors.Window : Color.White,
        };
        btnAssistant.FlatAppearance.BorderSize = 0;
        btnAssistant.FlatAppearance.MouseOverBackColor = Look.AccentTint;
        btnAssistant.Click += (_, _) => MessageBox.Show(this, "The privacy assistant isn't available yet.", AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);

        // The access warning card starts hidden and holds one wrapping label in warning colours.
        pnlAccess.Size = new Size(720, 64);
        pnlAccess.Fill = Look.WarnTint;
        pnlAccess.Border = System.Drawing.Color.FromArgb(240, 200, 150);
        pnlAccess.Visible = false;
        lblAccess.SetBounds(14, 8, 692, 50);
        lblAccess.ForeColor = Look.WarnInk;
        lblAccess.Font = new Font("Segoe UI", 9.5f);
        pnlAccess.Controls.Add(lblAccess);

        foreach (var (group, title) in new[]
        {
            (groupSend, "Send / receive"), (groupReceive, "To process"), (groupTransfers, "Patient transfers"),
            (groupRecords, "Sent links"), (groupTools, "Tools"),
        })
        {
            // The title shows in capitals, so "Patient transfers" becomes "PATIENT TRANSFERS".
            // With AutoSize off, the label's size comes from whatever lays out the page.
            group.Text = title.ToUpperInvariant();
            group.AutoSize = false;
            group.ForeColor = System.Drawing.Color.FromArgb(40, 55, 78);
            group.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            group.UseMnemonic = false;
            pStart.Controls.Add(group);
        }
        // The start page's panel gets the same handlers as the side column, plus Revoke and the
        // transfer events wired by WireStatusTransfers.
        statusPanel.Opened += OpenActivity;
        statusPanel.RefreshRequested += async () => await RefreshActivityAsync(force: true);
        statusPanel.GiveCode += async item => await GiveCodeAsync(item);
        statusPanel.Revoke += async item => await RevokeFromActivityAsync(item);
        WireStatusTransfers();
        pStart.Controls.AddRange(new Control[] { btnAssistant, pnlAccess, statusPanel });
        // The start page is laid out again whenever its client area changes size, including when
        // the scroll bar appears.
        pStart.ClientSizeChanged += (_, _) => LayoutStart();

        var pAssistant = makePage(ReplyPage, "Email templates", "Ready-made replies with your practice's details filled in. Adapt them to your policy: they're suggestions, not legal advice.");
        // The templates file sits in the same folder as the practice file. Known values are passed
        // as a lambda, so they are read each time they are needed and reflect the current settings
        // and name.
        replyPanel = new ReplyPanel(Path.Combine(Path.GetDirectoryName(WindowsPlatform.Paths.PracticeFile)!, "reply-templates.json"),
            () => ReplyTemplates.KnownValues(settings, MyName(), Reference));
        replyPanel.SetBounds(0, 40, 720, 348);
        // Moves inside the reply panel update the mode bar only while the templates page is
        // showing.
        replyPanel.Moved += () => { if (page == ReplyPage) ShowMode(); };
        pAssistant.Controls.Add(replyPanel);

        var pDone = Builder.pDone = makePage(DonePage, "Sent ✓");
        lblDoneText.SetBounds(0, 40, 720, 42);
        lblDoneText.Font = new Font("Segoe UI", 10f);
        lblRecord = new Label
        {
            Location = new Point(0, 92), AutoSize = true,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Look.Navy,
        };
        btnCopyRecord = new PillButton
        {
            Text = "Copy record", Size = new Size(120, 30), Location = new Point(600, 84),
            FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = Color.White,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
        };
        btnCopyRecord.FlatAppearance.BorderSize = 0;
        btnCopyRecord.Click += (_, _) =>
        {
            // Copying happens only when there is a record. The button then reads "Copied ✓", and
            // nothing shown here sets it back.
            if (txtRecord.Text.Length > 0)
            {
                Clipboard.SetText(txtRecord.Text);
                btnCopyRecord.Text = "Copied ✓";
            }
        };
        btnSaveRecord = new PillButton { Text = "Save...", Size = new Size(90, 30), Location = new Point(502, 84) };
        btnSaveRecord.Click += (_, _) =>
        {
            // With no record there is nothing to save, so the click returns at once.
            if (txtRecord.Text.Length == 0) return;
            var saved = UserFiles.SaveRecord(this, "Disclosure record", lastSubject?.Reference, txtRecord.Text);
            // When the record is saved and the transfer had a request form, the form is saved
            // beside it. Only invalid-data, I/O and access errors are caught. An invalid-data
            // error shows its own message, and the others are explained by SavedFiles.Problem with
            // the copy path and the Documents folder.
            if (saved is not null) Log($"Record saved: {Path.GetFileName(saved)}");
            // The request form, kept beside the record.
            if (saved is not null && lastTransfer?.Form is { } form)
                try { Log($"Request form saved with it: {Path.GetFileName(form.SaveWith(saved))}"); }
                catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
                {
                    Diag.Warn("Saving the request form with the record failed", e);
                    MessageBox.Show(this, e is InvalidDataException ? e.Message : SavedFiles.Problem(e, form.CopyPath(saved), UserFiles.Folders.Documents), AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
        };
        txtRecord.SetBounds(0, 118, 720, 150);
        txtRecord.Multiline = true; txtRecord.ReadOnly = true; txtRecord.ScrollBars = ScrollBars.Vertical;
        txtRecord.BackColor = Look.Soft;
        txtRecord.Font = new Font("Segoe UI", 9f);

        pDone.VisibleChanged += (_, _) =>
        {
            // Each time the done page is shown, its actions are refreshed. Hiding it resets
            // decidedRecord, so every visit starts undecided.
            if (pDone.Visible)
            {
                UpdateDoneActions();
            }
            else decidedRecord = false;
        };

        // This row of Send more, Home and Copy again is built here but placed on the clean-up page
        // below, not on the done page.
        doneButtons = new FlowLayoutPanel { Location = new Point(0, 120), Size = new Size(720, 44) };
        btnMore = new PillButton
        {
            Text = "Send more files", AutoSize = true, MinimumSize = new Size(0, 34),
            Font = new Font(Font, FontStyle.Bold), FlatStyle = FlatStyle.Flat,
            BackColor = Accent, ForeColor = Color.White,
        };
        btnMore.FlatAppearance.BorderSize = 0;
        btnMore.Click += (_, _) => StartAgain();
        var btnHomeA = new PillButton("Home", false, "\uE80F") { AutoSize = true, MinimumSize = new Size(90, 34) };
        btnHomeA.Click += (_, _) => GoHome();
        // Copy again starts hidden and, like Copy record, copies only a non-empty record.
        btnCopyAgain = new PillButton("Copy record again", false, "") { AutoSize = true, MinimumSize = new Size(0, 34), Visible = false };
        btnCopyAgain.Click += (_, _) =>
        {
            if (txtRecord.Text.Length > 0) { Clipboard.SetText(txtRecord.Text); btnCopyAgain.Text = "Copied ✓"; }
        };
        doneButtons.Controls.AddRange(new Control[] { btnMore, btnHomeA, btnCopyAgain });

        pDone.Controls.AddRange(new Control[] { lblDoneText, lblRecord, btnSaveRecord, btnCopyRecord, txtRecord });

        // --- Clean up files page (the tile in Actions, like Received Files) ---
        var pClean = makePage(CleanPage, SendFlow.Titles[6]);

        // A soft card that tells the user there is nothing to clean up.
        cleanNothing = new Card { Bounds = new Rectangle(0, 44, 720, 64), Fill = Look.Soft };
        cleanNothing.Controls.Add(new Label { Text = "Nothing to clean up", AutoSize = true, Location = new Point(14, CleanPage), BackColor = Look.Soft, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = Look.Navy });
        cleanNothing.Controls.Add(new Label { Text = "No copies were saved on this PC.", AutoSize = true, Location = new Point(14, 36), BackColor = Look.Soft, ForeColor = Look.Slate });
        pClean.Controls.AddRange(new Control[] { cleanNothing, doneButtons });

        // Inline error strip just above the footer
        lblError.Dock = DockStyle.Bottom; lblError.Height = 24;
        lblError.ForeColor = System.Drawing.Color.FromArgb(170, 40, 40);
        lblError.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        lblError.TextAlign = ContentAlignment.MiddleLeft;
        content.Controls.Add(lblError);

        // ----- Actions -----
        btnAdd.Click += (_, _) =>
        {
            // The filter list starts with All files, and OpenFileDialog's default filter index of
            // 1 selects it, so every file shows unless the user narrows it.
            using var d = new OpenFileDialog
            {
                Filter = "All files (*.*)|*.*|PDFs (*.pdf)|*.pdf|Word, Excel and PowerPoint|*.docx;*.docm;*.xlsx;*.xlsm;*.pptx;*.pptm|Photos and scans|*.jpg;*.jpeg;*.png;*.tif;*.tiff;*.bmp;*.gif;*.heic",
                Multiselect = true,
            };
            if (d.ShowDialog(this) == DialogResult.OK) AddFiles(d.FileNames);
        };

        // Drop files anywhere on the start page, not just on the file list itself:
        // sending back a request shouldn't depend on where the files land. Every tile
        // accepts a drop too, so the whole column is one target.
        Control[] tiles = { sendTile, requestTile, receivedTile, guideTile, replyTile, callerTile, revokeTile };
        pStart.AllowDrop = true;
        foreach (var t in tiles) t.AllowDrop = true;
        foreach (var target in new Control[] { this, fileRows, drop, pStart }.Concat(tiles.Cast<Control>()))
        {
            // A drop is allowed only when no send is running, the page is 0 to 3 or the start
            // page, and the data holds files. Otherwise Effect stays None and WinForms never
            // raises DragDrop.
            target.DragEnter += (_, e) => { if (!running && (page <= FilesPage || page == StartPage) && e.Data!.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
            // Dropped paths go to AddFiles first, then FilesArrived runs.
            target.DragDrop += (_, e) => { AddFiles((string[])e.Data!.GetData(DataFormats.FileDrop)!); FilesArrived(); };
        }

        // The null-conditional means Cancel, or closing the window, does nothing when cts is null.
        btnCancel.Click += (_, _) => cts?.Cancel();
        FormClosing += (_, _) => cts?.Cancel();

        // Fit the window to the screen it opens on.
        Load += (_, _) => GuideForm.FitToScreen(this);

        // The mode line sits above whatever page is showing, added last, so the wizard goes
        // beneath it.
        modeBar.Dock = DockStyle.Top;
        // SendToBack puts the mode bar last in the docking order, so it docks first at the top and
        // the pages take the space below it.
        content.Controls.Add(modeBar);
        modeBar.SendToBack();

        // Enlarge scales every control, so run it now, before first focus.
        Ui.Enlarge(this);
        // Set after Enlarge, so this zoom isn't scaled a second time by that pass.
        recipientPanel.Zoom = 1.15f;       // its one-line mode row is larger, to fill the column
        // Set only once every page and control above exists.
        startReady = true;
        // The side column's title is lined up with the start page heading: content padding plus
        // the heading's top.
        activityPanel.AlignTitle(content.Padding.Top + startHeading.Top, startHeading.Font);
        activityPanel.Revoke += async item => await RevokeFromActivityAsync(item);
        ApplyPracticeWords();   // the practice's own words on the start page
        UpdateSummary();
        LayoutFiles();

        // Files passed on the command line start the wizard.
        AddFiles(AppStart.CommandLine.Files);
        // With at least one file the wizard opens on page 0. With none, it opens on the start page
        // (9).
        GoTo(fileRows.Count > 0 ? 0 : 9);

        Shown += (_, _) =>
        {
            Log($"ZensaVik {AppVersion} ready.");
            Diag.Info($"Set up: practice {(settings.IsSetUp ? "yes" : "no")} ({settings.PracticeType}), email app {EmailApp.Detect()}, email account {(settings.HasMailAccount ? "connected" : "none")}, device {settings.DeviceId?.ToString() ?? "not activated"}.");
            // ShowAtStart returns true when this start migrated settings. In that case the send
            // way is reset to the default for the detected email app, the saved activation is
            // read, with failures only logged, and the setup wizard runs.
            bool migratedNow = SetupWizard.ShowAtStart(settings);
            if (migratedNow)
            {
                settings.SendBy = SendWays.DefaultFor(new SendWays.Environment(EmailApp.Detect(), false, false, null, true), settings.HasMailAccount);
                try { cloud.LoadSaved(); } catch (Exception e) { Diag.Warn("Reading the saved activation before the setup wizard failed", e); }
                RunSetupWizard();
            }
            // Practice setup is offered whenever the practice isn't set up yet, including after
            // the wizard above.
            if (!settings.IsSetUp) ShowSetup(true);
            // A saved email sign-in that Windows can no longer read.
            if (settings.HasMailAccount && settings.MailAccountProvider == MailProvider.Google && settings.GoogleSignInUnreadable)
            {
                // For the Google provider, the notice shows when the stored sign-in can't be read.
                // For any other provider the check below is used.
                ShowNotice(new ZensaVik.Core.Updates.Notice("Windows couldn't open your saved email sign-in. Connect it again in Menu > Email account.", ZensaVik.Core.Updates.NoticeKind.Warning, null), null);
            }
            else if (settings.HasMailAccount && settings.MailAccountProvider != MailProvider.Google)
            {
                bool? signedIn = UserProfileCheck.MicrosoftSignInReadable();
                // MicrosoftSignInReadable returns a bool?, and only false shows the notice. Null,
                // when it couldn't tell, shows nothing.
                if (signedIn is false) ShowNotice(new ZensaVik.Core.Updates.Notice("Windows couldn't open your saved email sign-in. You'll be asked to sign in again when you send.", ZensaVik.Core.Updates.NoticeKind.Warning, null), null);
            }
            if (SetupWizard.AskWhoAtStart(settings, migratedNow)) AskWho();
            if (!migratedNow) OfferEmailSignIn();   // the wizard does this on an upgrade
            // cloudStarted makes sure the cloud start runs only once, even if Shown is raised
            // again.
            if (!cloudStarted) StartCloudAsync();
        };

        // Once a day recheck the licence.
        licenceTimer.Tick += async (_, _) => { await RefreshLicenceAsync(); UpdateAccess(); await CheckHygieneAsync(); };
        // Every few minutes is frequent enough that an uploaded file shows up before the recipient
        // does, without hammering the API.
        receivedTimer.Tick += async (_, _) => { await CheckReceivedAsync(); await RefreshActivityAsync(true); await CheckRecordsOutAsync(); };
        // Returning to the window refreshes activity without forcing, and only once the cloud has
        // started.
        Activated += async (_, _) => { if (cloudStarted) await RefreshActivityAsync(force: false); };   // back from a preview: pick up anything that changed

        // The UI is alive, so it's safe to prepare things that touch disk and resources.
        ShowActivityLocal();
        SetUpTray();
    }
}
