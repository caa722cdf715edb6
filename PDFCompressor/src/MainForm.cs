/*
 * Holds the wizard's state and lets staff look up a reference that a caller quotes. The fields
 * record the current page, what was last entered and sent, the tray and menu items, the
 * update-notice flags and the activity list. OpenCallerCode first checks that the app is activated
 * and that the cloud client is not retired. It then shows a modal CallerCodeForm. That form
 * matches ids against sends kept in the local activity store. The activity list is refreshed once
 * the form closes.
 */
using System.Linq;
using System.Windows.Forms;
using ZensaVik.Contracts;
using ZensaVik.Core;

namespace PDFCompressor;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Used as the caption of the message boxes this form shows.
    /// </summary>
    private const string AppName = "ZensaVik";
    private const string Website = "www.sendapp.example";

    // Pages of the wizard, in the order they come in.
    private const int SubjectPage = 0;
    private const int RecipientPage = 1;
    private const int ReasonPage = 2;
    private const int FilesPage = 3;
    private const int OptionsPage = 4;
    private const int RunPage = 5;
    private const int SendPage = 6;
    private const int DonePage = 7;
    private const int ReplyPage = 8;
    private const int StartPage = 9;
    private const int CleanPage = 10;
    /// <summary>
    /// FirstPage has the same value as SubjectPage, so starting from the first page opens the
    /// subject step.
    /// </summary>
    private const int FirstPage = SubjectPage;

    private RecipientPanel recipientPanel;
    private Panel pWhoseRecords;
    private FlowLayoutPanel lockNoteRow;
    private RecipientKind sendingTo = null;   // no kind until a tile is chosen: BuildKindTiles restores a set one before the recipient page exists
    private DateTime? samePatientAt;
    private InfoCard formCard;
    private InfoCard exportCard;
    private Card filesDrop;
    private SignedRequestForm requestForm;
    private SendStart filesStart;
    private readonly ISecureLinks secureLinks;
    private SecureLinkResult lastLink;
    private Panel pReason;
    private ReplyPanel replyPanel;
    private int replyReturn;
    private const string CheckFilesPlans = "In the Business and Premium plans";
    private IOpenedEmail lastEmail;
    private ReleaseAuthority suggestedReason = null;
    private PracticeType reasonsFor = PracticeType.Health;
    private DirectSend lastSend;
    private bool fillingSendBy;
    private UserControl sendView;
    /// <summary>
    /// The as cast gives null instead of throwing when sendView is unset or does not implement
    /// ISendStep, so callers must allow for null.
    /// </summary>
    private ISendStep sendPanel => sendView as ISendStep;
    private RecordSubject lastSubject;
    /// <summary>
    /// These start as empty collections, so reading them before the first check or preview gives no
    /// entries rather than null.
    /// </summary>
    private IReadOnlyList<DateTime?> lastChecks = [];
    private IReadOnlyList<DateTime?> lastPreviews = [];
    private string lastRecipientName = "";
    private string lastRecipientCompany = "";
    private RecipientKind lastKind = RecipientKinds.Find("", RecipientKinds.Other);
    private TransferCheck lastTransfer;
    private OriginalsPanel originalsPanel;
    private string lastOriginals;
    private int hygieneFiles;
    private string hygieneNotice;
    private NotifyIcon tray;
    private ToolStripItem trayReceived;
    private ToolStripItem menuReceived;
    private ToolStripItem menuPhotoId;
    private ToolStripItem menuReplies;
    private ToolStripItem menuDoctors;
    private bool startHidden;
    private bool exiting;
    private bool cloudStarted;
    private PrintFolderWatcher printFolderWatcher;
    private Button btnCopyRecord, btnSaveRecord;
    private FlowLayoutPanel doneButtons;
    private StartTile sendTile, requestTile, receivedTile, guideTile, replyTile;
    private StartTile callerTile, revokeTile, recordsTile, recordsOutTile, cleanTile, checkTile;
    private Card cleanNothing;
    private bool recordsAvailable;
    private PillButton btnCopyAgain, btnMore;

    private const int ActivityWidth = 270;
    private string lastActivityNote;
    private TransferRowActions transferActions;
    private bool transferBusy;
    private bool startChecksRun;
    private string licenceChecked;
    private string activityNote;
    private bool activityBusy;
    private System.Windows.Forms.Label lblRecord, lblCheckNote;
    private bool startReady;
    private int startLayoutDepth;
    private Control pinTip;
    private string appliedEdition;
    private Button btnAssistant;
    private System.Windows.Forms.Label startHeading;
    private string confirmedRecipient;
    private LinkSmsSend lastSms;
    private readonly CloudClient cloud;

    /// <summary>
    /// The getter is static, so it can be read without a form instance, but only this class can
    /// assign it.
    /// </summary>
    internal static CloudClient Cloud { get; private set; }

    private ZensaVik.Core.Updates.UpdateService updates;
    private NoticeBox noticeBox;
    private bool updateRequiredShown;
    private bool updateWorking;
    private bool updatedNoticeDone;
    private bool closingForUpdate;
    private bool closingForInstaller;
    private int waiting;
    private CancellationTokenSource cts;
    private int page;
    private bool running;

    /// <summary>
    /// Null, empty or whitespace-only text in confirmedRecipient all count as having no email.
    /// </summary>
    private bool HasEmail => !string.IsNullOrWhiteSpace(confirmedRecipient);

    private void OpenCallerCode()
    {
        // Either condition stops the lookup: the user sees an information message and no form
        // opens.
        if (!settings.IsActivated || cloud.Retired)
        {
            MessageBox.Show(this, "Activate ZensaVik on this PC to look up a reference.", AppName,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The delegate lets the form turn an id into a local subject and reference. It uses only
        // activity items whose Kind is "send".
        using (var form = new CallerCodeForm(cloud, id =>
        {
            // Load runs every time the delegate is called, so each lookup reads the store as it is
            // at that moment. FirstOrDefault picks the earliest matching item if an id appears
            // more than once.
            var item = activityStore.Load().FirstOrDefault(i => i.Kind == "send" && i.Id == id);
            // Gives null when no local send has this id.
            return item is null ? null : new CallerLocal(item.SubjectText, item.Reference);
        }, settings.Words.Terms.SubjectLabel, MyName(), SentLinks))
        {
            // The using block disposes the form once the modal dialog returns.
            form.ShowDialog(this);
        }
        // This runs however the dialog was closed, so the activity list is always redrawn
        // afterwards.
        ShowActivityLocal();
    }
}
