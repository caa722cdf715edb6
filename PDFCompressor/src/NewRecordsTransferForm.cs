/*
 * Starts an automated incoming records transfer: the patient's name and date of birth, the
 * practitioner asking for the records, and how the consent link reaches the patient. By SMS it
 * goes straight from ZensaVik, with a photo ID check when the plan offers one and staff want it.
 * By email the photo ID check is always part of it, and ConsentEmail gets the link to them. Given
 * a cancelled transfer, every field starts with its details, so starting again is one more click.
 */
using ZensaVik.Contracts;
using ZensaVik.Core;

namespace PDFCompressor;

/// <summary>"New automated transfer": the patient signs an electronic consent, and the records request follows.</summary>
internal sealed class NewRecordsTransferForm : StepForm
{
    /// <summary>
    /// Handed on only to ConsentEmail when the consent link goes by email.
    /// </summary>
    private readonly AppSettings settings;
    private readonly CloudClient cloud;
    /// <summary>
    /// Empty until LoadDoctorsAsync fills it, and left as it was if that read fails. While it is
    /// empty, the practitioner step offers only the button to add practitioners, and Next on that
    /// step can't pass.
    /// </summary>
    private IReadOnlyList<DoctorInfo> doctors = [];
    /// <summary>What staff typed or picked, kept on the form so it outlasts each step's rebuild.</summary>
    private string first, middle, surname, dob, mobile, email;
    /// <summary>
    /// Taken only from a prefill, with no field to change them, and passed unchanged to either
    /// start call; without a prefill both are empty.
    /// </summary>
    private readonly string oldPracticeName, oldPracticeEmail;
    /// <summary>
    /// Null until a practitioner is picked or prefilled; NextAsync needs it to match a loaded
    /// practitioner.
    /// </summary>
    private Guid? doctorId;
    private bool byEmail, photoId;

    protected override string[] Steps => ["Patient", "Practitioner", "Consent"];
    protected override string[] Titles => ["Who is the patient?", "Who is asking for the records?", "How does the patient sign?"];

    /// <summary>Text for the caller to show once the consent link has gone.</summary>
    public string Result { get; private set; } = "";

    /// <summary>
    /// With no prefill, every text field starts empty, the SMS way is chosen and photo ID is off.
    /// </summary>
    public NewRecordsTransferForm(AppSettings s, CloudClient c, RecordsTransferLocal? prefill = null)
        : base("New automated transfer", "\uE8A5", 608, 356)
    {
        ModeText = "Transfer in";
        StepPrefix = "New transfer";
        settings = s;
        cloud = c;
        first = prefill?.PatientFirstName ?? "";
        middle = prefill?.PatientMiddleName ?? "";
        surname = prefill?.PatientSurname ?? "";
        // Stored as 1980-02-03, typed as 03/02/1980.
        dob = prefill is not null && DateTime.TryParseExact(prefill.DateOfBirth, "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var born)
            ? born.ToString("dd/MM/yyyy") : "";
        mobile = prefill?.Mobile is { } m ? Mobile.Display(m) : "";
        email = prefill?.ConsentEmail ?? "";
        // True only when the cancelled transfer had no mobile but did have a consent email, so one
        // that went by SMS comes back as SMS.
        byEmail = prefill is { Mobile: null, ConsentEmail: not null };
        photoId = prefill?.PhotoId ?? false;
        doctorId = prefill?.DoctorId;
        oldPracticeName = prefill?.OldPracticeName ?? "";
        oldPracticeEmail = prefill?.OldPracticeEmail ?? "";
        // The first step is shown before the practitioners load, so staff can type while the list
        // arrives.
        Shown += async (_, _) =>
        {
            Show(0);
            await LoadDoctorsAsync();
        };
    }

    private async Task LoadDoctorsAsync()
    {
        try { doctors = await cloud.DoctorsAsync(CancellationToken.None); }
        catch (Exception ex) when (ex is CloudException or HttpRequestException)
        {
            Status("Couldn't read your practitioners (" + ex.Message + ").", true);
            return;
        }
        // The practitioner step shows what just arrived.
        if (step == 1) Show(1);
    }

    /// <summary>
    /// Each step is rebuilt from the fields every time it is shown. Every control writes its
    /// changes straight back, so going back and forward loses nothing.
    /// </summary>
    protected override void Build(int i)
    {
        // The last of the three steps gets the sending label, every other step gets Next.
        SetNext(i == Steps.Length - 1 ? "&Send the link" : "&Next");
        switch (i)
        {
            case 0:
                Field("First name", first, 0, 280, 50).TextChanged += (o, _) => first = ((TextBox)o!).Text;
                Field("Middle name (optional)", middle, 62, 280, 50).TextChanged += (o, _) => middle = ((TextBox)o!).Text;
                Field("Surname", surname, 124, 280, 50).TextChanged += (o, _) => surname = ((TextBox)o!).Text;
                var born = Field("Date of birth", dob, 186, 160, 20);
                DobBox.Mask(born);
                born.TextChanged += (_, _) => dob = born.Text;
                break;
            case 1:
                if (doctors.Count == 0)
                {
                    Say("Add the practitioners who ask for records first. Their names go on the consent and the request.", 0);
                    var add = new PillButton("Our practitioners...", false, "\uE716") { Location = new Point(0, 48), Height = 34 };
                    add.FitWidth(160);
                    // After the dialog closes, the list is read again. If there are now
                    // practitioners, LoadDoctorsAsync rebuilds this step with the list in place of
                    // the button.
                    add.Click += async (_, _) =>
                    {
                        using (var f = new DoctorsForm(cloud)) f.ShowDialog(this);
                        await LoadDoctorsAsync();
                    };
                    body.Controls.Add(add);
                    break;
                }
                body.Controls.Add(new Label { Text = "Practitioner", Font = Look.Field, ForeColor = Look.Navy, AutoSize = true, Location = new Point(0, 0) });
                var list = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(0, 22), Width = 400, Font = new Font("Segoe UI", 11), AccessibleName = "Practitioner" };
                // Items go in the same order as doctors, so a selected index maps straight back to
                // a practitioner. With a provider number the item reads like "Name (1234)", and
                // without one it is just the name.
                foreach (var d in doctors) list.Items.Add(d.Name + (d.ProviderNumber.Length > 0 ? " (" + d.ProviderNumber + ")" : ""));
                // FindIndex gives -1 when doctorId is null or no longer among the practitioners,
                // which leaves nothing selected.
                list.SelectedIndex = doctors.ToList().FindIndex(d => d.Id == doctorId);
                list.SelectedIndexChanged += (_, _) => doctorId = list.SelectedIndex < 0 ? null : doctors[list.SelectedIndex].Id;
                body.Controls.Add(list);
                break;
            case 2:
                // An emailed consent always asks for photo ID, which this PC checks only where photo ID is offered.
                byEmail &= cloud.PhotoIdOffered;
                // Both radio buttons sit in the same panel, so checking one clears the other.
                var sms = new RadioButton { Text = "By SMS", AutoSize = true, Location = new Point(0, 0), Checked = !byEmail, Font = Look.Field };
                body.Controls.Add(sms);
                var phone = Field("Mobile", mobile, 26, 200, 20);
                phone.TextChanged += (_, _) => mobile = phone.Text;
                var photo = new CheckBox
                {
                    Text = "Add a photo ID check (driver licence and a selfie)", AutoSize = true, Location = new Point(0, 88),
                    Checked = photoId, Visible = cloud.PhotoIdOffered,
                };
                photo.CheckedChanged += (_, _) => photoId = photo.Checked;
                body.Controls.Add(photo);
                var mail = new RadioButton { Text = "By email, with a photo ID check", AutoSize = true, Location = new Point(0, 130), Checked = byEmail, Font = Look.Field };
                // When photo ID isn't offered, this box is never added to the panel. It stays on
                // its own so Way and the TextChanged handler below still have a box to work on.
                var address = new TextBox { Text = email };
                if (cloud.PhotoIdOffered)
                {
                    body.Controls.Add(mail);
                    address = Field("Email", email, 156, 320, 100);
                }
                address.TextChanged += (_, _) => email = address.Text;
                // Way runs only on the email button's CheckedChanged. Checking SMS clears the
                // email button, which fires that same event.
                void Way()
                {
                    byEmail = mail.Checked;
                    // The photo ID checkbox and the mobile number belong to the SMS way only.
                    phone.Enabled = photo.Enabled = !byEmail;
                    address.Enabled = byEmail;
                }
                mail.CheckedChanged += (_, _) => Way();
                // Sets the enabled state for the starting choice before staff touch anything.
                Way();
                Say("The patient signs on their phone. When they have, it shows under Status for you to check before the request goes.", 230, 40, false, Look.Slate);
                break;
        }
    }

    protected override async Task NextAsync()
    {
        // Parsed on every Next with today's date passed in. Only step 0 rejects a null date, and
        // dob can only be changed there.
        var born = DateOfBirth.Parse(dob, DateOnly.FromDateTime(DateTime.Today));
        switch (step)
        {
            case 0:
                if (first.Trim().Length == 0 || surname.Trim().Length == 0) { Status("Enter the patient's first name and surname.", true); break; }
                if (born is null) { Status("Enter the date of birth, like 3/2/1980.", true); break; }
                Show(1);
                break;
            case 1:
                // Also true when doctors is empty or doctorId is null, so both cases stop here.
                if (doctors.All(d => d.Id != doctorId)) { Status("Choose the practitioner.", true); break; }
                Show(2);
                break;
            case 2:
                // Only the chosen way's contact is checked, so a stale mobile number doesn't block
                // an emailed consent.
                if (!byEmail && Mobile.Normalise(mobile) is null) { Status("Enter an Australian mobile number, like 0412 345 678.", true); break; }
                if (byEmail && !LinkEmailText.IsAddress(email)) { Status("Enter the patient's email address.", true); break; }
                // The date can't be null here, because step 0 had to accept it before step 2 could
                // be reached.
                await StartAsync(born!.Value);
                break;
        }
    }

    /// <summary>Next stays off while the transfer is made, so it can't be made twice.</summary>
    private async Task StartAsync(DateOnly born)
    {
        var doctor = doctors.First(d => d.Id == doctorId);
        btnNext.Enabled = false;
        Status("Making the transfer...", false);
        try
        {
            if (byEmail)
            {
                // The email path gets back the link and its expiry, and sends them itself through
                // ConsentEmail.
                var (local, link, expires) = await cloud.StartEmailRecordsTransferAsync(first, surname, born, email.Trim(), doctor,
                    oldPracticeName, oldPracticeEmail, CancellationToken.None, middle);
                var sent = await ConsentEmail.SendAsync(this, settings, cloud, local.ConsentRequestId!.Value, email.Trim(), link, expires, t => Status(t, false));
                // A null from SendAsync means the email didn't go. The transfer still exists, so
                // staff are sent to Status to send it again.
                Result = sent ?? $"{local.PatientName}'s consent link is ready, but it wasn't emailed. Send it again from Status.";
            }
            else
            {
                // The photo ID flag is checked against PhotoIdOffered again, because a prefilled
                // true survives on a PC where the checkbox is hidden.
                var local = await cloud.StartRecordsTransferAsync(first, surname, born, mobile, doctor,
                    oldPracticeName, oldPracticeEmail, CancellationToken.None, photoId && cloud.PhotoIdOffered, middle);
                Result = $"Consent link sent to {local.PatientName} by SMS.";
            }
            ShowDone("Consent link sent", Result + " You'll see it under Status when they've signed.");
        }
        catch (Exception ex) when (ex is CloudException or HttpRequestException or IOException)
        {
            Status(ex.Message, true);
            btnNext.Enabled = true;
        }
    }
}
