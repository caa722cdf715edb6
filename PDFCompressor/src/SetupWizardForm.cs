/*
 * Runs first-time setup as one dialog whose pages are panels stacked in a single host. SetupWizard
 * decides which pages exist, their order, titles, skip rules and validation. This form builds the
 * controls, shows one page at a time and writes the answers into the shared AppSettings. Next,
 * Back and Skip each ask SetupWizard for the neighbouring page from FromAccount and SignInStep, so
 * the step list can shrink or grow as the licence arrives or the sending choice changes.
 * Activation, sign-in and the test send set busy, which blocks closing, and each ends by redrawing
 * its page.
 */
using ZensaVik.Contracts;
using ZensaVik.Core;
using ZensaVik.Platform.Windows;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PDFCompressor
{
    /// <summary>
    /// Walks a new user through activating, the practice's details, their own details, how link
    /// emails are sent, connecting a mail account when that was chosen, and a test send.
    /// The steps to take are <see cref="SetupWizard"/>'s; this form paints them and gathers the
    /// answers.
    /// </summary>
    internal sealed class SetupWizardForm : Form
    {
        /// <summary>
        /// Shared settings object. Every page reads its starting values here and the save steps
        /// write back to it, so later pages see earlier answers without reloading.
        /// </summary>
        readonly AppSettings settings;
        /// <summary>
        /// Holds the licence once activated. A null cloud.Licence is what every "not activated yet"
        /// check in this form tests.
        /// </summary>
        readonly CloudClient cloud;
        readonly PrivacyAck ack;
        /// <summary>
        /// Comes from the caller rather than from cloud. It is used only to lock the practice type
        /// box and to word that box's hint.
        /// </summary>
        readonly bool licensed;

        /// <summary>
        /// The strip of step names, refreshed by ShowSteps whenever the page or the step list
        /// changes.
        /// </summary>
        readonly LightSteps lblStep = new LightSteps();
        /// <summary>
        /// Header bar whose Step text ShowSteps rewrites as "Step n of m".
        /// </summary>
        readonly ModeBar mode = new ModeBar("Set up ZensaVik", "\uE713");
        readonly Label lblTitle = new Label();
        /// <summary>
        /// Shared error line under the page. GoTo clears it on every page change, and the save and
        /// validation steps write their problems into it.
        /// </summary>
        readonly Label lblError = new Label();
        /// <summary>
        /// Holds every page panel, each docked to fill it; GoTo keeps only the current one visible.
        /// </summary>
        readonly Panel host = new Panel();
        readonly Button btnBack = new PillButton();
        readonly Button btnNext = new PillButton();
        readonly Button btnSkip = new PillButton();

        /// <summary>
        /// Filled by NewPage while the constructor runs. GoTo walks it to show one panel and hide
        /// the rest.
        /// </summary>
        readonly Dictionary<SetupWizard.Page, Panel> pages = new Dictionary<SetupWizard.Page, Panel>();
        /// <summary>
        /// The page on show. It is set only in GoTo, and read by the Back and Skip handlers, by
        /// ActivateAsync's final redraw and by Relabel.
        /// </summary>
        SetupWizard.Page page;
        /// <summary>
        /// True while activation, a sign-in or a test send is running. FormClosing refuses to close
        /// while it is set.
        /// </summary>
        bool busy;

        // Welcome.
        readonly TextBox txtKey = new TextBox();
        readonly Button btnActivate = new PillButton();
        readonly Label lblActivate = new Label();
        readonly Label lblLater = new Label();
        readonly Label lblKey = new Label();
        readonly Label lblActivateNote = new Label();
        /// <summary>
        /// Not readonly because it is assigned from Row's return value in BuildActivate.
        /// ShowActivation hides it together with the key box.
        /// </summary>
        Label lblKeyHint;
        readonly LinkLabel lnkPortal = new LinkLabel();
        /// <summary>For people who have not signed up yet: opens the sign-up page.</summary>
        readonly LinkLabel lnkTrial = new LinkLabel();
        /// <summary>
        /// Practice details taken from the account. ShowActivation shows it only when FromAccount
        /// is true and places it under whichever label is last visible.
        /// </summary>
        readonly AccountDetails account = new AccountDetails(632, 200);

        // Practice and you.
        readonly ComboBox cboType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly TextBox txtName = new TextBox();
        readonly TextBox txtPhone = new TextBox();
        readonly TextBox txtEmail = new TextBox();
        readonly Label lblName = new Label(), lblPhone = new Label(), lblEmail = new Label();
        readonly Label lblNameHint = new Label();
        /// <summary>
        /// Multi-part name entry. It is focused with Select rather than Focus, both here and in
        /// SaveYou.
        /// </summary>
        readonly NameBoxes txtStaffName = new NameBoxes { Label = "Your" };
        readonly TextBox txtStaffEmail = new TextBox();
        readonly TextBox txtStaffMobile = new TextBox();

        // Email: how links are sent.
        SendWayPicker picker;
        /// <summary>
        /// The practice email the current picker was built for. ShowPicker compares against it to
        /// decide whether to rebuild.
        /// </summary>
        string pickerFor;

        // Email: connecting the account.
        readonly Label lblSignInWho = new Label();
        readonly Label lblSignInLine = new Label();
        readonly Label lblSignInState = new Label();
        readonly Button btnSignInMain = new PillButton();
        readonly Button btnSignInOther = new PillButton();
        readonly Button btnSignInStop = new PillButton();
        readonly Button btnSignOut = new PillButton();
        readonly LinkLabel lnkSignInOther = new LinkLabel();
        readonly LinkLabel lnkNeedApproval = new LinkLabel();
        /// <summary>
        /// Each approval card comes from ApprovalCard with its own retry: this one retries the
        /// Microsoft sign-in, the next one retries activation.
        /// </summary>
        Card approvalSignIn;
        Card approvalActivate;
        /// <summary>
        /// The mail service detected for serviceFor. It stays Unknown until ShowSignInAsync
        /// finishes its lookup.
        /// </summary>
        MailService service = MailService.Unknown;
        /// <summary>
        /// The address that service was detected for. When SignInAddress changes, detection runs
        /// again and otherService resets.
        /// </summary>
        string serviceFor;
        /// <summary>
        /// Flipped by the "Not Google?" / "Not Microsoft 365?" link to offer the other provider.
        /// GoogleChosen combines it with service.
        /// </summary>
        bool otherService;
        /// <summary>
        /// Non-null only while a sign-in runs. SignInAsync uses it to refuse a second attempt, and
        /// the Stop button, Disposed and FormClosing cancel through it.
        /// </summary>
        CancellationTokenSource signingIn;

        // Test.
        readonly Label lblTest = new Label();
        readonly Label lblTestWay = new Label();
        readonly Label lblTestTo = new Label();
        readonly Button btnTest = new PillButton();

        /// <summary>
        /// Where the welcome explanation sits when there is no key box under it, so a failure can
        /// be shown in the same place without the layout jumping about.
        /// </summary>
        Point? activateAt;
        /// <summary>
        /// Time of the last failed sign-in. SignInAsync ignores clicks within two seconds of it: a
        /// click 1.5 seconds after a failure does nothing, one 2.1 seconds after runs. Cancelled
        /// sign-ins do not set it.
        /// </summary>
        DateTime signInFailedAt = DateTime.MinValue;

        /// <summary>True when the practice details come from the account.</summary>
        bool FromAccount => PracticeAccount.Locked(settings);

        /// <summary>
        /// True only when the person actually chooses to send with a mail account. Until then the
        /// sign-in step is skipped, so nobody meets a sign-in they did not choose.
        /// </summary>
        bool SignInStep => picker is null ? settings.SendBy == "account" : picker.Selected?.SendBy == "account";

        /// <summary>
        /// Builds every page once, wires the navigation buttons and window events, then opens on
        /// the activation page. GoTo may move on from there at once if Activate is not in the
        /// current step list.
        /// </summary>
        public SetupWizardForm(AppSettings s, CloudClient c, PrivacyAck privacyAck, bool licensed)
        {
            settings = s; cloud = c; ack = privacyAck; this.licensed = licensed;

            Text = "Set up ZensaVik";
            // If the icon can't be extracted, the exception is swallowed and the form keeps its
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            Font = new Font("Segoe UI", 9.5f);
            // The bounds below are fixed pixel values for a 632-wide content column at x 24 in a
            // 680-wide client area. DPI scaling resizes them as a whole.
            AutoScaleMode = AutoScaleMode.Dpi;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            ClientSize = new Size(680, 684);

            mode.SetBounds(24, 10, 632, 28);
            lblStep.SetBounds(20, 44, 640, 34);

            lblTitle.SetBounds(24, 82, 632, 32);
            lblTitle.Font = Look.Heading;
            lblTitle.ForeColor = Look.Navy;

            // The host spans y 120 to 612. Below it are the error line and the bottom bar, which
            // is docked and 52 high.
            host.SetBounds(24, 120, 632, 492);

            lblError.SetBounds(24, 614, 632, 20);
            lblError.ForeColor = Ui.Bad;
            lblError.Font = new Font(Font, FontStyle.Bold);

            // The bottom bar holds Skip at the left and Back and Next at the right.
            Panel bar = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = Color.FromArgb(244, 246, 249) };
            btnSkip.SetBounds(16, 10, 150, 32);
            btnBack.Text = "Back"; btnBack.SetBounds(442, 10, 96, 32);
            btnNext.SetBounds(546, 10, 118, 32);
            btnNext.Font = new Font(Font, FontStyle.Bold);
            btnNext.FlatStyle = FlatStyle.Flat; btnNext.FlatAppearance.BorderSize = 0;
            btnNext.ForeColor = Color.White; btnNext.BackColor = Look.Accent;
            bar.Controls.AddRange(new Control[] { btnSkip, btnBack, btnNext });

            Controls.AddRange(new Control[] { mode, lblStep, lblTitle, host, lblError, bar });
            // This is the initial default. GoTo switches it to the Activate button while the
            // activation page is shown unlicensed, so Enter activates instead of moving on.
            AcceptButton = btnNext;

            // The builders must run before the first GoTo. GoTo reads cboType.SelectedItem and the
            // pages map, and RenderSignIn relies on the sign-in card created here.
            BuildActivate();
            BuildPractice();
            BuildYou();
            BuildEmail();
            BuildSignIn();
            BuildTest();

            // SetupWizard.Back returns null on the first step. GoTo hides the Back button then
            // anyway.
            btnBack.Click += (sender, e) => { var p = SetupWizard.Back(page, FromAccount, SignInStep); if (p is not null) GoTo(p.Value); };
            btnNext.Click += async (sender, e) => await NextAsync();
            // Skip moves on without validating or saving the current page. On the last page it
            // finishes the wizard, just as Next would.
            btnSkip.Click += (sender, e) =>
            {
                var p = SetupWizard.Next(page, FromAccount, SignInStep);
                if (p is not null) GoTo(p.Value); else Done();
            };
            // Cancels an in-flight sign-in so the awaited connect call stops when the form goes
            // away.
            Disposed += (sender, e) => signingIn?.Cancel();
            // Closing is refused while busy. Otherwise an in-flight sign-in is cancelled, and
            // closing from the title bar counts as finishing only when settings report the setup
            // as complete.
            FormClosing += (sender, e) =>
            {
                if (busy) { e.Cancel = true; return; }
                signingIn?.Cancel();
                if (settings.IsSetUp) Finish();
            };
            // Fits the window to the screen once its size is known.
            Load += (sender, e) => GuideForm.FitToScreen(this);

            // Runs after all pages are built, so it covers every fixed control. The picker, built
            // later, is enlarged separately in ShowPicker.
            Ui.Enlarge(this);
            GoTo(SetupWizard.Page.Activate);
        }

        /// <summary>
        /// Creates a page's panel hidden, adds it to the host and records it in pages. GoTo later
        /// decides which one is visible.
        /// </summary>
        Panel NewPage(SetupWizard.Page p)
        {
            var pnl = new Panel { Dock = DockStyle.Fill, Visible = false };
            host.Controls.Add(pnl);
            pages[p] = pnl;
            return pnl;
        }

        /// <summary>
        /// A full-width static label at the given y, in Slate unless another colour is passed.
        /// </summary>
        static Label Note(string text, int y, int height = 40, Color? colour = null)
        {
            return new Label { Text = text, Location = new Point(0, y), Size = new Size(632, height),
                ForeColor = colour ?? Look.Slate };
        }

        /// <summary>Puts a label, its box and an optional hint under it.</summary>
        Label Row(Panel p, Label label, string text, Control box, ref int y, string hint = null)
        {
            label.Text = text;
            label.Location = new Point(0, y + 3);
            label.AutoSize = true;
            p.Controls.Add(label);
            box.SetBounds(200, y, 360, 24);
            p.Controls.Add(box);
            Label hintLabel = null;
            if (hint is not null)
            {
                hintLabel = new Label { Text = hint, Location = new Point(200, y + 26), AutoSize = true,
                    ForeColor = Look.Muted, Font = new Font("Segoe UI", 8.25f) };
                p.Controls.Add(hintLabel);
            }
            y += hint is null ? 36 : 52;
            return hintLabel;
        }

        // --- 1. activate or trial ---

        void BuildActivate()
        {
            // The y values below chain from the key row. The note and portal link take y 0 to 76,
            // and the key row with its hint ends at 128.
            var p = NewPage(SetupWizard.Page.Activate);

            lblActivateNote.Text = "Paste your activation key. Owners and Admins find it in the portal.";
            lblActivateNote.SetBounds(0, 0, 632, 40);
            lblActivateNote.ForeColor = Look.Slate;

            lnkPortal.Text = "portal.example";
            lnkPortal.Location = new Point(0, 40);
            lnkPortal.AutoSize = true;
            lnkPortal.LinkClicked += (sender, e) =>
            {
                try { Shell.OpenUrl("https://portal.example"); }
                catch { }
            };
            p.Controls.AddRange(new Control[] { lblActivateNote, lnkPortal });

            int y = 76;
            txtKey.CharacterCasing = CharacterCasing.Upper;
            // A key already in settings is shown so the activation needs no pasting at all.
            if (cloud.Licence is null) txtKey.Text = settings.PreloadedActivationKey;
            // With the key row ending at 128, the button sits at 128, the result label at 172, the
            // trial link at 220, the later note at 248 and the approval card at 292. The card is
            // 154 high, so it ends at 446, inside the 492-high host.
            lblKeyHint = Row(p, lblKey, "Activation key", txtKey, ref y, "Starts with SR-");

            btnActivate.Text = "Activate";
            btnActivate.SetBounds(200, y, 120, 32);
            btnActivate.Font = new Font(Font, FontStyle.Bold);
            btnActivate.Click += async (sender, e) => await ActivateAsync();

            lblActivate.SetBounds(0, y + 44, 632, 44);
            lnkTrial.Text = "No account yet? Start a free trial";
            // Only the "Start a free trial" part is clickable, starting at the index of "Start" in
            // the full text.
            lnkTrial.LinkArea = new LinkArea(lnkTrial.Text.IndexOf("Start"), "Start a free trial".Length);
            lnkTrial.SetBounds(0, y + 92, 632, 22);
            lnkTrial.LinkClicked += (sender, e) =>
            {
                try { Shell.OpenUrl("https://portal.example/signup"); }
                catch { }
            };
            lblLater.Text = "Not now? Choose \"I'll activate later\". Sending stays locked until ZensaVik is activated.";
            lblLater.SetBounds(0, y + 120, 632, 40);
            lblLater.ForeColor = Look.Muted;

            // The account panel is added here but positioned and shown by ShowActivation.
            p.Controls.AddRange(new Control[] { btnActivate, lblActivate, lnkTrial, lblLater, account });

            // On a shared PC activating also signs in with Microsoft, so it is said here.
            if (WindowsPlatform.SharedHost)
                lblActivateNote.Text += " On this shared PC it also signs you in with Microsoft.";
            // Try again on this card re-runs ActivateAsync, which reads the key box again.
            approvalActivate = ApprovalCard(async () => await ActivateAsync());
            approvalActivate.Location = new Point(0, y + 164);
            p.Controls.Add(approvalActivate);
        }

        /// <summary>
        /// Microsoft's way of asking an administrator once, for a domain whose users have not all
        /// been given access; one button opens it, another copies the link for the administrator.
        /// </summary>
        Card ApprovalCard(Func<Task> retry)
        {
            var card = new Card
            {
                Size = new Size(632, 154), Fill = Look.WarnTint, Border = Look.Warn, Visible = false
            };
            var icon = new Label { Text = "\uE7BA", Font = Look.Icons(15), ForeColor = Look.Warn,
                Location = new Point(14, 14), Size = new Size(28, 28), BackColor = Look.WarnTint };
            var title = new Label
            {
                Text = "Your admin approves ZensaVik once", Font = Look.Section, ForeColor = Look.Navy,
                Location = new Point(50, 12), Size = new Size(566, 24), BackColor = Look.WarnTint
            };
            var said = new Label
            {
                Text = "Microsoft 365 needs an administrator to allow ZensaVik to send email for your organisation.",
                ForeColor = Look.Slate, Location = new Point(50, 40), Size = new Size(566, 40), BackColor = Look.WarnTint
            };
            var open = new PillButton
            {
                Text = "Approve as admin", Location = new Point(50, 86), Size = new Size(160, 32)
            };
            Primary(open);
            var copy = new PillButton
            {
                Text = "Copy link for my admin", Location = new Point(218, 86), Size = new Size(196, 32)
            };
            var again = new PillButton { Text = "Try again", Location = new Point(422, 86), Size = new Size(110, 32) };
            Label done = new Label
            {
                ForeColor = Look.Good, Location = new Point(50, 124), Size = new Size(566, 22),
                BackColor = Look.WarnTint
            };

            string url = MailApps.MicrosoftAdminConsentUrl(settings.MicrosoftClientId);
            open.Click += (sender, e) =>
            {
                try
                {
                    Shell.OpenUrl(url);
                    done.Text = "When it's approved, choose Try again.";
                    Diag.Info("Setup: opened Microsoft's admin approval page.");
                }
                catch (Exception ex) { Diag.Warn("Opening the approval page failed", ex); done.Text = "Couldn't open the page. Copy the link instead."; }
            };
            copy.Click += (sender, e) =>
            {
                try
                {
                    Clipboard.SetText(url);
                    done.Text = "Copied. Email it to your Microsoft 365 administrator, then choose Try again.";
                }
                catch (Exception ex) { Diag.Warn("Copying the approval link failed", ex); }
            };
            again.Click += async (sender, e) => { done.Text = ""; await retry(); };

            card.Controls.AddRange(new Control[] { icon, title, said, open, copy, again, done });
            return card;
        }

        /// <summary>
        /// Gives a button the same bold, borderless, accent-filled look as Next.
        /// </summary>
        static void Primary(Button b)
        {
            b.Font = new Font(b.Font, FontStyle.Bold);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.ForeColor = Color.White;
            b.BackColor = Look.Accent;
        }

        /// <summary>
        /// Redraws the activation page for the current licence. Once activated, the key entry
        /// controls and the activation approval card are hidden, and the result label moves to the
        /// top to confirm the organisation. Before activation, the result label keeps whatever text
        /// and colour the last attempt left, so an error stays visible.
        /// </summary>
        void ShowActivation()
        {
            bool active = cloud.Licence is not null;
            foreach (Control c in new Control[] { lblActivateNote, lnkPortal, lblKey, txtKey,
                lblKeyHint, btnActivate, lnkTrial, lblLater })
                c.Visible = !active;
            if (active && approvalActivate is not null) approvalActivate.Visible = false;
            // When there is nothing to type above it, the explanation takes that place instead of
            // leaving a gap under the heading.
            activateAt ??= lblActivate.Location;
            lblActivate.Location = active ? new Point(0, 0) : activateAt.Value;
            if (active)
            {
                lblActivate.ForeColor = Look.Good;
                // The replaced-details notice is added only when the last practice sync reports
                // that the account's details overwrote the ones typed here.
                lblActivate.Text = "✓  Activated for " + cloud.Licence.OrganisationName + "."
                    + (cloud.LastPracticeSync.Replaced
                        ? "  " + PracticeAccount.ReplacedNotice(settings.Words.Terms) : "");
            }
            account.Visible = FromAccount;
            // Sits 8 pixels under the last visible label: the result label when activated, the
            // "later" note otherwise.
            account.Location = new Point(0, (active ? lblActivate.Bottom : lblLater.Bottom) + 8);
            if (FromAccount) account.Show(settings);
        }

        /// <summary>
        /// Activates with the typed key and reports the outcome in the result label. It ends with
        /// GoTo on the current page, which redraws it: after a success this hides the key entry
        /// controls and may shrink the step list once FromAccount becomes true.
        /// </summary>
        async Task ActivateAsync()
        {
            string key = txtKey.Text.Trim();
            // A key shorter than 8 characters after trimming is rejected without contacting the
            // server. For example, "SR-12" is 5 characters and gets the "Enter the activation key"
            // message.
            if (key.Length < 8)
            {
                lblActivate.ForeColor = Ui.Bad;
                lblActivate.Text = "Enter the activation key. It starts with SR-.";
                return;
            }

            // Setting busy blocks closing until the finally block clears it. The call below has no
            // cancellation, so the window waits for it to finish.
            busy = true;
            btnActivate.Enabled = btnNext.Enabled = false;
            UseWaitCursor = true;
            lblActivate.ForeColor = Look.Slate;
            lblActivate.Text = "Checking the key...";
            try
            {
                // Runs the activation off the UI thread, and the form resumes afterwards to update
                // its labels.
                await Task.Run(() => cloud.ActivateAsync(key, Environment.MachineName, CancellationToken.None));
                // The key is cleared only after a success; after any failure it stays in the box
                // for another try.
                txtKey.Clear();
                Diag.Info("Activated from the setup wizard" + (cloud.LastPracticeSync.Replaced
                    ? "; the practice details typed here were replaced by the account's." : "."));
            }
            catch (CloudException ex)
            {
                lblActivate.ForeColor = Ui.Bad;
                lblActivate.Text = "Couldn't activate: " + ex.Message;
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                lblActivate.ForeColor = Ui.Bad;
                lblActivate.Text = "Couldn't activate: Windows couldn't create this PC's ZensaVik key (" + ex.Message + "). Try again, or ask your IT support.";
            }
            catch (Exception ex) when (ex is MailSendException or BrokerUiRequiredException)
            {
                // A Microsoft sign-in that would not finish: say what it looks like, and show the
                // administrator's approval so "Try again" is right there.
                Diag.Warn("Activation needs a Microsoft sign-in that didn't finish", ex);
                lblActivate.ForeColor = Ui.Bad;
                // The text depends on whether the error is the admin_approval code. Either way,
                // the approval card below is shown so its Try again can retry activation.
                lblActivate.Text = ex is MailSendException consent && consent.Code == MailApps.AdminApprovalCode
                    ? "Couldn't activate: Your Microsoft 365 administrator needs to approve ZensaVik once for your organisation."
                    : "Couldn't activate: the Microsoft sign-in didn't finish. If Microsoft asked for an administrator's approval, see below.";
                approvalActivate.Visible = true;
            }
            catch (Exception ex)
            {
                Diag.Error("Activation failed", ex);
                lblActivate.ForeColor = Ui.Bad;
                lblActivate.Text = "Couldn't activate: " + ex.Message;
            }
            finally
            {
                busy = false;
                btnActivate.Enabled = btnNext.Enabled = true;
                UseWaitCursor = false;
                // Redraws the same page whatever the outcome. If the page has dropped out of the
                // step list, GoTo moves on from it.
                GoTo(page);
            }
        }

        // --- 2. practice ---

        void BuildPractice()
        {
            // The practice fields start from settings. The labels are left blank here and filled
            // by Relabel from the chosen type's terms.
            var p = NewPage(SetupWizard.Page.Practice);
            p.Controls.Add(Note("Used in the emails ZensaVik sends and on the disclosure record. "
                + "Saved for everyone on this PC. Once activated, these come from your ZensaVik account.",
                0, 44));

            int y = 52;
            foreach (PracticeWords w in PracticeWords.All) cboType.Items.Add(w);
            // Starts on the practice type already in settings.
            cboType.SelectedItem = settings.Words;
            // A subscription decides the type, so the choice is not offered at all then.
            cboType.Enabled = !licensed;
            // The hint names the edition when a subscription fixes the type, and otherwise
            // explains what the type controls.
            Row(p, new Label(), "Type", cboType, ref y,
                licensed ? settings.Words.EditionName + ", set by your subscription" : "Sets the reasons for release and the wording");

            txtName.Text = settings.PracticeName;
            txtPhone.Text = settings.PracticePhone;
            txtEmail.Text = settings.PracticeEmail;
            Label nameHint = Row(p, lblName, "", txtName, ref y, settings.Words.NameExample);
            Row(p, lblPhone, "", txtPhone, ref y, "e.g. (07) 5555 1234");
            Row(p, lblEmail, "", txtEmail, ref y, "Replies to ZensaVik's emails come here");

            // Rewords the name, phone and email labels and the name hint from the selected type.
            // While the Practice page is showing it also retitles the page, so a new choice shows
            // before it is saved.
            void Relabel()
            {
                var w = (PracticeWords)cboType.SelectedItem;
                nameHint.Text = w.NameExample;
                lblName.Text = w.Terms.OrgLabel + " name";
                lblPhone.Text = w.Terms.OrgLabel + " phone";
                lblEmail.Text = w.Terms.OrgLabel + " email";
                if (page == SetupWizard.Page.Practice) lblTitle.Text = SetupWizard.Title(SetupWizard.Page.Practice, w.Terms);
            }
            cboType.SelectedIndexChanged += (sender, e) => Relabel();
            // Fills in the blank labels straight away for the starting selection.
            Relabel();
        }

        /// <summary>
        /// Checks the practice fields through SetupWizard and, if they pass, writes the type and
        /// trimmed values into settings and saves. Returns false to keep the wizard on this page.
        /// </summary>
        bool SavePractice()
        {
            var terms = ((PracticeWords)cboType.SelectedItem).Terms;
            string problem = SetupWizard.PracticeProblem(txtName.Text, txtPhone.Text, txtEmail.Text, terms);
            if (problem is not null)
            {
                lblError.Text = problem;
                (txtName.Text.Trim().Length == 0 ? (Control)txtName
                    : txtPhone.Text.Trim().Length == 0 ? txtPhone : txtEmail).Focus();
                return false;
            }
            // The values are written into the settings object before the save. If saving then
            // fails, they stay in memory while the page reports the error.
            settings.PracticeType = ((PracticeWords)cboType.SelectedItem).Type;
            settings.PracticeName = txtName.Text.Trim();
            settings.PracticePhone = txtPhone.Text.Trim();
            settings.PracticeEmail = txtEmail.Text.Trim();
            try
            {
                settings.SavePractice();
                return true;
            }
            catch (Exception ex)
            {
                Diag.Error("Saving the practice details failed", ex);
                lblError.Text = "Couldn't save the practice details: " + ex.Message;
                return false;
            }
        }

        // --- 3. you ---

        void BuildYou()
        {
            // Fills the name, email and mobile boxes from SetupWizard's defaults for this user. A
            // null name becomes an empty box.
            var p = NewPage(SetupWizard.Page.You);
            p.Controls.Add(Note("Just for you, on this PC.", 0, 24));
            int y = 36;
            txtStaffName.Text = SetupWizard.StaffName(settings, ack) ?? "";
            txtStaffEmail.Text = SetupWizard.DefaultEmail(settings);
            txtStaffMobile.Text = settings.StaffMobile;
            Row(p, new Label(), "Your name", txtStaffName, ref y, "On records, e.g. \"Code given by Jane Smith\"");
            Row(p, new Label(), "Your email", txtStaffEmail, ref y, "For your test link");
            Row(p, new Label(), "Your mobile (optional)", txtStaffMobile, ref y, "For the test code");
        }

        /// <summary>
        /// Checks the user's details through SetupWizard, then stores them with SetupWizard.SaveYou
        /// and persists them. Returns false to keep the wizard on this page.
        /// </summary>
        bool SaveYou()
        {
            string problem = SetupWizard.YouProblem(txtStaffName.Text, txtStaffEmail.Text, txtStaffMobile.Text);
            if (problem is not null)
            {
                lblError.Text = problem;
                (txtStaffName.Text.Trim().Length < 2 ? (Control)txtStaffName
                    : !LinkEmailText.IsAddress(txtStaffEmail.Text) ? txtStaffEmail
                    : txtStaffMobile).Select();
                return false;
            }
            SetupWizard.SaveYou(settings, txtStaffName.Text, txtStaffEmail.Text, txtStaffMobile.Text);
            try { settings.Save(); return true; }
            catch (Exception ex)
            {
                Diag.Error("Saving this user's details failed", ex);
                lblError.Text = "Couldn't save your details: " + ex.Message;
                return false;
            }
        }

        // --- 4. email ---

        /// <summary>
        /// The page is empty until it is first shown; <see cref="ShowPicker"/> fills it then.
        /// </summary>
        void BuildEmail()
        {
            NewPage(SetupWizard.Page.Email);
        }

        /// <summary>
        /// Builds the sending-way picker for the current practice email, preselecting the way
        /// SendWays suggests for what this PC has available.
        /// </summary>
        void ShowPicker()
        {
            // Rebuilt only when the practice email has changed; navigating back to this step needs
            // no fresh detection.
            if (picker is not null && pickerFor == settings.PracticeEmail) return;
            // This local page is the Email panel, not the field that holds the current step.
            var page = pages[SetupWizard.Page.Email];
            // The old picker is removed and disposed before its replacement is built, so only one
            // is ever in the panel.
            if (picker is not null) { page.Controls.Remove(picker); picker.Dispose(); }

            // Gathers what is available: the detected email app, whether Microsoft and Google
            // sign-in are ready, the practice email, and whether server email is allowed.
            var environment = new SendWays.Environment(EmailApp.Detect(),
                WindowsMailAccounts.MicrosoftReady(settings), WindowsMailAccounts.GoogleReady(settings),
                settings.PracticeEmail, !settings.ServerEmailOff);
            string ticked = SendWays.Preselect(environment, settings);

            picker = new SendWayPicker(settings, ticked, signInHere: false) { Location = new Point(0, 0) };
            // A new choice clears any error and refreshes the step list, because choosing or
            // leaving "account" adds or removes the sign-in step.
            picker.Changed += () => { lblError.Text = ""; ShowSteps(); };
            pickerFor = settings.PracticeEmail;
            Ui.Enlarge(picker);
            // Scrolling lets a picker taller than the page still be reached.
            page.AutoScroll = true;
            page.Controls.Add(picker);
            Diag.Info($"Setup: email choices shown (classic Outlook {(environment.Outlook == "classic" ? "found" : environment.Outlook)}), {ticked} ticked.");
        }

        void BuildSignIn()
        {
            // The Disconnect button shares the main sign-in button's place, because RenderSignIn
            // shows only one of them at a time.
            var p = NewPage(SetupWizard.Page.SignIn);

            lblSignInWho.SetBounds(0, 0, 632, 26);
            lblSignInWho.Font = Look.Section;
            lblSignInWho.ForeColor = Look.Navy;
            // An address may hold an "&"; without this it would underline the next letter instead.
            lblSignInWho.UseMnemonic = false;

            lblSignInLine.SetBounds(0, 30, 632, 40);
            lblSignInLine.ForeColor = Look.Slate;

            btnSignInMain.SetBounds(0, 78, 230, 34);
            Primary(btnSignInMain);
            btnSignInOther.SetBounds(238, 78, 200, 34);
            btnSignInStop.Text = "Stop waiting";
            btnSignInStop.SetBounds(446, 78, 120, 34);
            btnSignInStop.Visible = false;

            btnSignOut.Text = "Disconnect";
            btnSignOut.SetBounds(0, 78, 130, 34);
            btnSignOut.Visible = false;

            lnkSignInOther.SetBounds(0, 120, 632, 22);
            lblSignInState.SetBounds(0, 148, 632, 44);
            lnkNeedApproval.Text = "Microsoft asked for an administrator's approval?";
            lnkNeedApproval.SetBounds(0, 194, 632, 22);
            lnkNeedApproval.Visible = false;

            // Try again on this card always retries the Microsoft sign-in.
            approvalSignIn = ApprovalCard(() => SignInAsync(microsoft: true));
            approvalSignIn.Location = new Point(0, 222);

            p.Controls.AddRange(new Control[] { lblSignInWho, lblSignInLine, btnSignInMain, btnSignInOther,
                btnSignInStop, btnSignOut, lnkSignInOther, lblSignInState, lnkNeedApproval, approvalSignIn });

            // The main button signs in with Microsoft unless GoogleChosen puts Google forward.
            btnSignInMain.Click += async (sender, e) => await SignInAsync(!GoogleChosen);
            btnSignInOther.Click += async (sender, e) => await SignInAsync(microsoft: false);
            btnSignInStop.Click += (sender, e) => signingIn?.Cancel();
            // Switches to the other provider and redraws without repeating the mail-service
            // lookup.
            lnkSignInOther.LinkClicked += (sender, e) => { otherService = !otherService; RenderSignIn(); };
            lnkNeedApproval.LinkClicked += (sender, e) =>
            {
                approvalSignIn.Visible = true;
                lnkNeedApproval.Visible = false;
            };

            // A failed disconnect is only logged. The redraw then shows whatever HasMailAccount
            // reports.
            btnSignOut.Click += async (sender, e) =>
            {
                btnSignOut.Enabled = false;
                try { await WindowsMailAccounts.DisconnectAsync(settings); }
                catch (Exception ex) { Diag.Error("Email account: disconnecting failed", ex); }
                btnSignOut.Enabled = true;
                RenderSignIn();
            };
        }

        /// <summary>
        /// The address the link emails would come from: the person's own, else the clinic's.
        /// Shown on the sign-in step before <see cref="ShowSignInAsync"/> has looked anything up.
        /// </summary>
        string SignInAddress => settings.StaffEmail.Trim().Length > 0
            ? settings.StaffEmail.Trim()
            : settings.PracticeEmail.Trim();

        /// <summary>The sign-in to show: the detected one, or the other of the two when asked.</summary>
        bool GoogleChosen => (MailDetect.IsGoogle(service) && service != MailService.Unknown) != otherService;

        /// <summary>
        /// Looks up who handles the address's mail, once per address. Without a domain the mail
        /// servers are not looked up.
        /// </summary>
        async Task ShowSignInAsync()
        {
            // Runs detection only when the address differs from the last one looked up. While it
            // runs, the sign-in buttons and switch link are hidden and the line reads "Checking
            // your email...".
            string email = SignInAddress;
            if (serviceFor != email)
            {
                serviceFor = email;
                otherService = false;
                lblSignInWho.Text = "Sign in to send from " + email;
                lblSignInLine.Text = "Checking your email...";
                btnSignInMain.Visible = btnSignInOther.Visible = false;
                lnkSignInOther.Visible = false;

                string domain = MailDetect.Domain(email);
                // The MX lookup is given four seconds. A missing domain leaves mx null, and
                // MailDetect.From then decides from the address alone.
                var mx = domain is null ? null
                    : await WindowsDns.MxAsync(domain, TimeSpan.FromSeconds(4));
                service = MailDetect.From(email, mx);
                Diag.Info($"Setup: email service detected: {service}{(mx is null ? " (mail servers not looked up)" : "")}.");
                // The form may have closed during the lookup, so nothing on it is touched after
                // that.
                if (IsDisposed) return;
            }
            RenderSignIn();
        }

        /// <summary>Labels the sign-in for the service the clinic's mail is on, and offers the other.</summary>
        void RenderSignIn()
        {
            // Once an account is connected, only the confirmation and the Disconnect button show,
            // and every sign-in control is hidden.
            bool connected = settings.HasMailAccount;
            bool microsoftReady = WindowsMailAccounts.MicrosoftReady(settings);
            bool googleReady = WindowsMailAccounts.GoogleReady(settings);
            btnSignInStop.Visible = false;

            if (connected)
            {
                lblSignInWho.Text = "✓  Connected: " + settings.MailAccountAddress;
                lblSignInLine.Text = "Link emails go from this " + MailProviders.Name(settings.MailAccountProvider)
                    + " account. Choose Next to send a test.";
                lnkSignInOther.Visible = lnkNeedApproval.Visible = approvalSignIn.Visible = btnSignInMain.Visible
                    = btnSignInOther.Visible = false;
                btnSignOut.Visible = true;
                return;
            }
            btnSignOut.Visible = false;

            lblSignInWho.Text = "Sign in to send from " + SignInAddress;

            // Which of the two to put forward: what the address's mail runs on, or the other of the
            // two when asked for. Someone whose service is not known gets the big pair, to choose.
            bool undecided = service == MailService.Unknown;
            // The service to describe: Unknown when undecided; otherwise the detected service if
            // it belongs to the chosen provider, else that provider's standard one. For example, a
            // Google service with the toggle set gives Microsoft365.
            var shown = undecided ? MailService.Unknown
                : GoogleChosen ? (MailDetect.IsGoogle(service) ? service : MailService.GoogleWorkspace)
                : (MailDetect.IsMicrosoft(service) ? service : MailService.Microsoft365);

            // An InternetProvider service gets its own line. The main button and switch link are hidden for
            // it.
            lblSignInLine.Text = service == MailService.InternetProvider
                ? SetupWizard.SignInLine(service, googleReady)
                : SetupWizard.SignInLine(shown, googleReady);
            btnSignInMain.Visible = service != MailService.InternetProvider;
            // With the service still unknown, both providers are offered side by side, each
            // enabled only when that sign-in is ready on this PC.
            if (undecided)
            {
                btnSignInMain.Text = "Sign in with Microsoft";
                btnSignInMain.Enabled = microsoftReady;
                btnSignInOther.Text = googleReady ? "Sign in with Google" : "Google: coming soon";
                btnSignInOther.Enabled = googleReady;
                btnSignInOther.Visible = true;
                lnkSignInOther.Visible = false;
            }
            else
            {
                bool google = GoogleChosen;
                btnSignInMain.Text = google
                    ? (googleReady ? "Sign in with Google" : "Google: coming soon")
                    : "Sign in with Microsoft";
                btnSignInMain.Enabled = google ? googleReady : microsoftReady;
                btnSignInOther.Visible = false;
                lnkSignInOther.Text = google ? "Not Google? Sign in with Microsoft" : "Not Microsoft 365? Sign in with Google";
                lnkSignInOther.Visible = service != MailService.InternetProvider;
            }
        }

        /// <summary>
        /// Connects the chosen provider's mail account, waiting up to five minutes for the person
        /// to sign in. It disables navigation while waiting, shows Stop, and redraws the sign-in
        /// step when done.
        /// </summary>
        async Task SignInAsync(bool microsoft)
        {
            // Ignores the call while a sign-in is already running, or within two seconds of a
            // failure.
            if (signingIn is not null || DateTime.UtcNow - signInFailedAt < TimeSpan.FromSeconds(2)) return;

            lblSignInState.Text = "";
            approvalSignIn.Visible = false;
            lnkNeedApproval.Visible = false;
            busy = true;
            btnSignInMain.Enabled = btnSignInOther.Enabled = btnNext.Enabled = btnBack.Enabled = false;
            btnSignInStop.Visible = true;
            lblSignInState.ForeColor = Look.Slate;
            lblSignInState.Text = "Waiting for you to sign in...";

            // The source cancels itself after five minutes and is disposed when the block ends.
            // The field is cleared just after, so the guard above opens again.
            using (signingIn = new CancellationTokenSource(TimeSpan.FromMinutes(5)))
            {
                try
                {
                    if (microsoft) await WindowsMailAccounts.ConnectMicrosoftAsync(settings, signingIn.Token);
                    else await WindowsMailAccounts.ConnectGoogleAsync(settings, signingIn.Token);
                    lblSignInState.Text = "";
                    if (settings.HasMailAccount)
                        Diag.Info("Email account: connected (" + MailProviders.Name(settings.MailAccountProvider) + ").");
                }
                catch (OperationCanceledException)
                {
                    lblSignInState.ForeColor = Ui.Bad;
                    lblSignInState.Text = "Sign-in stopped. Try again.";
                }
                catch (MailSendException ex) when (ex.Code == MailApps.AdminApprovalCode)
                {
                    // The administrator has not approved ZensaVik for this domain: say so, and
                    // show the step that gets there.
                    Diag.Warn("Email account: Microsoft says the organisation hasn't approved ZensaVik", ex);
                    lblSignInState.ForeColor = Ui.Bad;
                    lblSignInState.Text = ex.Message;
                    approvalSignIn.Visible = true;
                    signInFailedAt = DateTime.UtcNow;
                }
                catch (Exception ex)
                {
                    Diag.Error("Email account: sign-in failed", ex);
                    lblSignInState.ForeColor = Ui.Bad;
                    lblSignInState.Text = ex.Message;
                    // The "administrator's approval?" link is offered only after a failed
                    // Microsoft sign-in.
                    lnkNeedApproval.Visible = microsoft;
                    signInFailedAt = DateTime.UtcNow;
                }
            }

            signingIn = null;
            busy = false;
            // If the form was disposed during the sign-in, the fields are still reset but no
            // control is touched.
            if (IsDisposed) return;
            btnNext.Enabled = btnBack.Enabled = true;
            RenderSignIn();
            // Without an account, focus moves to Back, which leads to choosing another sending
            // way.
            if (!settings.HasMailAccount) btnBack.Focus();
        }

        // --- 6. test ---

        void BuildTest()
        {
            // The test page: a note, the way and recipient lines filled by ShowTestState, the send
            // button, and the result label TestAsync writes.
            var p = NewPage(SetupWizard.Page.Test);
            p.Controls.Add(Note("Send a test secure link to yourself, the way you chose. It carries a small "
                + "test file and lasts a day.", 0, 40));

            lblTestWay.SetBounds(0, 44, 632, 22);
            lblTestWay.Font = new Font(Font, FontStyle.Bold);
            lblTestWay.ForeColor = Look.Navy;
            lblTestTo.SetBounds(0, 70, 632, 22);
            // The address line shows any "&" as written instead of as an underline.
            lblTestTo.UseMnemonic = false;

            btnTest.Text = "Send a test";
            btnTest.SetBounds(0, 104, 140, 34);
            btnTest.Font = new Font(Font, FontStyle.Bold);
            btnTest.Click += async (sender, e) => await TestAsync();

            lblTest.SetBounds(0, 150, 632, 80);
            p.Controls.AddRange(new Control[] { lblTestWay, lblTestTo, btnTest, lblTest });
        }

        /// <summary>
        /// True only when the licence includes SMS and the staff mobile normalises to a number.
        /// </summary>
        bool TestSms => cloud.Licence?.Sms == true && Mobile.Normalise(settings.StaffMobile) is not null;

        void ShowTestState()
        {
            // This environment is used only to look up the saved way's title, so the readiness
            // flags and email are left empty. An unmatched id shows "Your email app".
            var environment = new SendWays.Environment(EmailApp.Detect(), false, false, null, true);
            string id = SendWays.IdFor(settings);
            var option = SendWays.Options(environment).FirstOrDefault(o => o.Id == id);
            lblTestWay.Text = "Sending with: " + (option?.Title ?? "Your email app");
            lblTestTo.Text = "To: " + settings.StaffEmail
                + (TestSms ? ", code to " + Mobile.Display(Mobile.Normalise(settings.StaffMobile)) : "");
            // Sending needs secure links. While they are unavailable the button is disabled and
            // the label says to activate first. When they are available, the label keeps the last
            // test result.
            btnTest.Enabled = cloud.SecureLinksAvailable;
            if (!cloud.SecureLinksAvailable)
            {
                lblTest.ForeColor = Look.Slate;
                lblTest.Text = "Activate ZensaVik first (step 1), then send a test. You can skip this for now.";
            }
        }

        /// <summary>
        /// Sends a test link to the user's own email, and also a code to their mobile when TestSms
        /// allows. The result goes into the label. Busy and the disabled buttons hold the wizard
        /// still until the finally block.
        /// </summary>
        async Task TestAsync()
        {
            busy = true;
            btnTest.Enabled = btnNext.Enabled = btnBack.Enabled = false;
            UseWaitCursor = true;
            lblTest.ForeColor = Look.Slate;
            lblTest.Text = "Making a test link...";

            try
            {
                // The way is read once, so the callbacks below all use the same choice.
                string way = settings.SendBy;
                var result = await SetupWizard.SendTestAsync(cloud, settings, settings.StaffEmail, settings.StaffMobile,
                    link =>
                    {
                        // Server sending is used only when the cloud reports no server email
                        // problem. Otherwise it falls through to the null return and the email-app
                        // path.
                        if (way == "server" && cloud.ServerEmailProblem(request: false) is null)
                            return new ServerMailAccount(cloud, link.TransferId, link.Link, "ZensaVik test");
                        if (way == "account") return WindowsMailAccounts.Current(settings);
                        return null;  // your email app opens in the test itself
                    },
                    (to, email) => Open(way, to, email),
                    Path.Combine(Path.GetTempPath(), "ZensaVik setup test"));

                lblTest.ForeColor = result.Ok ? Look.Good : Ui.Bad;
                lblTest.Text = (result.Ok ? "✓  " : "") + result.Message;
                Diag.Info("Setup test: " + (result.Ok ? "sent" : "didn't go") + " by " + way + ".");
            }
            finally
            {
                busy = false;
                btnTest.Enabled = btnNext.Enabled = btnBack.Enabled = true;
                UseWaitCursor = false;
            }
        }

        /// <summary>
        /// Opens the test email for the person to send. The "outlook" way goes through NewEmail
        /// with this form as owner; every other way uses the default email app. Clipboard.SetText
        /// is passed to both as a copy fallback. Any exception is logged and counts as not opened.
        /// </summary>
        async Task<bool> Open(string way, string to, BrandedEmail email)
        {
            try
            {
                EmailOpenResult result = way == "outlook"
                    ? await NewEmail.OpenAsync(this, to, email.Subject, email.Text(), null, Clipboard.SetText, email)
                    : WindowsEmail.OpenInEmailApp(to, email.Subject, email.Text(), Clipboard.SetText);
                return result.Opened;
            }
            catch (Exception ex) { Diag.Warn("Setup test: couldn't open the email", ex); return false; }
        }

        // --- steps and navigation ---

        static string StepName(SetupWizard.Page p) => p switch
        {
            SetupWizard.Page.Activate => "Activate",
            SetupWizard.Page.Practice => "Practice",
            SetupWizard.Page.You => "You",
            SetupWizard.Page.Email => "Email",
            SetupWizard.Page.SignIn => "Sign in",
            SetupWizard.Page.Test => "Test",
            _ => p.ToString(),
        };

        /// <summary>
        /// Shows page p and redraws everything that depends on it: visibility, steps, title, button
        /// labels, the page's own state, and the Enter button. It is also called with the current
        /// page to refresh it.
        /// </summary>
        void GoTo(SetupWizard.Page p)
        {
            // Someone who backed off the sign-in step is not stuck with it in view.
            if (!SetupWizard.Pages(FromAccount, SignInStep).Contains(p))
                p = SetupWizard.Next(SetupWizard.Page.Activate, FromAccount, SignInStep).GetValueOrDefault();

            page = p;
            foreach (var item in pages) item.Value.Visible = item.Key == page;
            ShowSteps();

            // On the Practice page the title follows the unsaved combo choice; elsewhere it uses
            // the saved practice type's terms.
            lblTitle.Text = SetupWizard.Title(p, p == SetupWizard.Page.Practice
                ? ((PracticeWords)cboType.SelectedItem).Terms : settings.Words.Terms);
            lblError.Text = "";

            btnBack.Visible = SetupWizard.Back(page, FromAccount, SignInStep) is not null;
            btnNext.Text = SetupWizard.Next(page, FromAccount, SignInStep) is null ? "Finish" : "Next";
            // Skip is hidden on the activation page once a licence exists, even if that page
            // allows skipping.
            btnSkip.Visible = SetupWizard.CanSkip(p) && !(p == SetupWizard.Page.Activate && cloud.Licence is not null);
            btnSkip.Text = SetupWizard.SkipText(p);

            switch (p)
            {
                case SetupWizard.Page.Activate:
                    ShowActivation();
                    if (cloud.Licence is null) txtKey.Focus();
                    break;
                case SetupWizard.Page.Practice:
                    txtName.Focus();
                    break;
                case SetupWizard.Page.You:
                    if (txtStaffName.Text.Trim().Length < 2) txtStaffName.Select();
                    else txtStaffEmail.Focus();
                    break;
                case SetupWizard.Page.Email:
                    ShowPicker();
                    // ShowPicker has always created the picker by this point, so it is not null.
                    picker!.Focus();
                    break;
                case SetupWizard.Page.SignIn:
                    // Not awaited: the page shows at once while detection runs, and
                    // ShowSignInAsync redraws when it ends.
                    _ = ShowSignInAsync();
                    break;
                case SetupWizard.Page.Test:
                    ShowTestState();
                    break;
            }
            AcceptButton = p == SetupWizard.Page.Activate && cloud.Licence is null ? btnActivate : btnNext;
        }

        /// <summary>
        /// Recomputes the step names, current index, "Step n of m" text and Next/Finish label from
        /// the current step list. For example, index 2 of six steps gives "Step 3 of 6". Called
        /// from GoTo and whenever the picker's choice changes.
        /// </summary>
        void ShowSteps()
        {
            var order = SetupWizard.Pages(FromAccount, SignInStep);
            lblStep.Names = order.Select(StepName).ToArray();
            lblStep.Current = SetupWizard.IndexOf(page, FromAccount, SignInStep);
            mode.Step = $"Step {SetupWizard.IndexOf(page, FromAccount, SignInStep) + 1} of {order.Count}";
            btnNext.Text = SetupWizard.Next(page, FromAccount, SignInStep) is null ? "Finish" : "Next";
        }

        /// <summary>
        /// Validates and saves the current page, then moves to the next step or finishes. Any
        /// failed check leaves the wizard on the same page with the reason in the error line.
        /// </summary>
        async Task NextAsync()
        {
            var p = page;
            // On an unlicensed activation page, Next first checks the key and then activates. It
            // stays on the page if no licence results; ActivateAsync's own redraw has already run
            // by then.
            if (p == SetupWizard.Page.Activate && cloud.Licence is null)
            {
                string problem = SetupWizard.ActivateProblem(false, txtKey.Text);
                if (problem is not null) { lblError.Text = problem; return; }
                await ActivateAsync();
                if (cloud.Licence is null) return;
            }
            if (p == SetupWizard.Page.Practice && !SavePractice()) return;
            if (p == SetupWizard.Page.You && !SaveYou()) return;
            if (p == SetupWizard.Page.Email)
            {
                string problem = picker?.Problem();
                if (problem is not null) { lblError.Text = problem; return; }
            }
            // Committing the picker may switch the sign-in step on or off, and must happen before
            // the route out of this step is worked out.
            if (p == SetupWizard.Page.Email) picker?.Commit();
            // The sign-in step cannot be left forward without a connected account.
            if (p == SetupWizard.Page.SignIn && !settings.HasMailAccount)
            {
                lblError.Text = "Sign in first, or go Back and choose another way.";
                return;
            }

            // Worked out after any commit above, so a newly chosen way decides whether the sign-in
            // step follows.
            var next = SetupWizard.Next(p, FromAccount, SignInStep);
            if (next is not null) GoTo(next.Value);
            else Done();
        }

        /// <summary>Marks setup done for this user, without leaving the window.</summary>
        void Finish()
        {
            SetupWizard.Finish(settings);
            // A failed save is only logged, so the window still closes.
            try { settings.Save(); }
            catch (Exception ex) { Diag.Warn("Couldn't save this user's settings", ex); }
        }

        /// <summary>
        /// Marks setup done, then closes with OK. FormClosing still runs on the way out.
        /// </summary>
        void Done()
        {
            Finish();
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
