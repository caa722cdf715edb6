/*
 * The Status tab's transfers table, apart from its drawing. TransferDashboard turns a transfer in
 * (a records request this practice made) or out (one another practice made of it) into a
 * TransferRow: who it concerns, the practice at the other end, where it is up to in words and
 * tone, and the one action that moves it on. TransferItem is the CardList card with the transfer's
 * direction added, TransferColumns gives the table and its header the same column offsets, and
 * TransferTableHeader names the columns.
 */
using System.ComponentModel;
using ZensaVik.Contracts;
using ZensaVik.Core;

namespace PDFCompressor;

/// <summary>One row of a <see cref="TransferTable"/>: a card whose title is the patient, with the way
/// the transfer goes and who is at the other end.</summary>
internal sealed class TransferItem : CardItem
{
    public string Patient { get => Title; set => Title = value; }
    public string Direction = "";
    public string Other = "";
    public bool Out;
}

/// <summary>Where a transfer row's parts start, shared by the rows and the header above them.</summary>
internal static class TransferColumns
{
    /// <summary>
    /// For a row <paramref name="width"/> wide at scale <paramref name="u"/>: the chip's offset into
    /// the card, then the x of the direction column, the status pill, the action button and the more
    /// control. The patient takes two fifths of what the action leaves, the direction three tenths.
    /// </summary>
    internal static (int Initials, int Line, int Direction, int ActionLeft, int More) At(int width, float u)
    {
        int initials = (int)(12 * u);
        // The 30·U more square ends 8·U inside the card's right edge.
        int more = width - 2 - (int)(42 * u);
        int actionLeft = more - (int)(130 * u);
        // The patient's name starts past the 38·U chip and its 12·U gap.
        int text = 1 + initials + (int)(50 * u);
        int room = Math.Max(0, actionLeft - text);
        int line = text + room * 2 / 5;
        return (initials, line, line + room * 3 / 10, actionLeft, more);
    }

    /// <summary>Where the patient's name starts, for the header's first column.</summary>
    internal static int Text(float u) => 1 + (int)(12 * u) + (int)(50 * u);
}

/// <summary>The column names over a <see cref="TransferTable"/>, in its columns.</summary>
internal sealed class TransferTableHeader : Control
{
    private string[] names = [];

    public TransferTableHeader()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        AccessibleRole = AccessibleRole.ColumnHeader;
    }

    /// <summary>Patient, other party, status and action, in that order.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string[] Names
    {
        get => names;
        set { names = value ?? []; AccessibleName = string.Join(", ", names); Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Parent?.BackColor ?? Color.White);
        // The same scale the table draws at, so the names sit over the columns.
        float u = Font.Size / 9.5f;
        var (_, line, direction, actionLeft, _) = TransferColumns.At(Width, u);
        int[] starts = [TransferColumns.Text(u), line, direction, actionLeft];
        using var f = new Font(Font.FontFamily, Font.Size * .85f, FontStyle.Bold);
        var ink = SystemInformation.HighContrast ? SystemColors.WindowText : Look.Slate;
        for (int i = 0; i < Math.Min(names.Length, starts.Length); i++)
        {
            int right = i + 1 < starts.Length ? starts[i + 1] - (int)(8 * u) : Width;
            TextRenderer.DrawText(e.Graphics, names[i].ToUpperInvariant(), f, new Rectangle(starts[i], 0, Math.Max(0, right - starts[i]), Height), ink,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }
    }
}

/// <summary>A transfer as the Status tab shows it. Open ones stay in the main rows; closed ones move to
/// "closed" after a day and to history after that.</summary>
internal sealed record TransferRow(Guid Id, bool Out, bool Open, DateTime When, string Patient, string Line,
    string Other, string Status, TransferTone Tone, string ActionLabel, bool Primary, bool Muted);

/// <summary>What each transfer's row says and offers, from what the server reports and what this PC holds.</summary>
internal static class TransferDashboard
{
    /// <summary>The row actions; TransferRowActions does each one.</summary>
    internal const string Collect = "Collect", Review = "Review", Finish = "Finish", Remind = "Remind", Open = "Open";

    /// <summary>A records request this practice made, for a patient joining it.</summary>
    internal static TransferRow In(RecordsTransferSummary t, RecordsTransferLocal? local, DateTime nowUtc)
    {
        var consent = local?.ConsentPdfPath ?? local?.PaperConsentPath;
        var received = local?.RecordsFiles is { Count: > 0 };
        var (status, tone, action, open) = t.Status switch
        {
            "waiting_consent" => ("Waiting for consent", TransferTone.Blue, "", true),
            "signed" => ("Consent signed", TransferTone.Amber, consent is null ? Collect : Review, true),
            "waiting_records" when RecordsReminder.Due(t, nowUtc, local?.Urgent ?? false) => ("Overdue", TransferTone.Red, Remind, true),
            "waiting_records" => (t.Preparing ? "Being prepared" : t.OpenedAt is not null ? "Opened" : "Requested", TransferTone.Blue, "", true),
            "received" => ("Records received", TransferTone.Green, received ? Finish : Collect, true),
            "declined" => ("Declined", TransferTone.Red, "", false),
            "done" => ("Done", TransferTone.Green, "", false),
            "cancelled" => ("Cancelled", TransferTone.Grey, "", false),
            _ => (t.Status, TransferTone.Grey, "", true),
        };
        var when = t.DoneAt ?? t.DeclinedAt ?? t.ReceivedAt ?? t.RequestedAt ?? t.SignedAt ?? t.CreatedAt;
        var line = (t.ReceivedAt is { } r ? "Received " + Day(r) : t.RequestedAt is { } q ? "Requested " + Day(q)
            : t.SignedAt is { } s ? "Signed " + Day(s) : "Started " + Day(t.CreatedAt)) + " · " + t.DoctorName;
        var practice = local?.OldPracticeName is { Length: > 0 } p ? p : "the previous practice";
        return new TransferRow(t.TransferId, false, open, when, local?.PatientName ?? "Set up on another PC", line,
            "from " + practice, status, tone, action, action.Length > 0, !open);
    }

    /// <summary>A records request another practice made of this one.</summary>
    internal static TransferRow Out(RecordsOutSummary r, RecordsOutLocal? local, bool sending, DateTime nowUtc)
    {
        // What this PC is doing with it, once it has been opened here.
        var state = local is null ? null : RecordsAutoSend.State(local, r.Status, sending, nowUtc);
        var (status, tone, action, open) = r.Status switch
        {
            "sent" => (r.Delivered ? "Delivered" : "Sent", TransferTone.Green, local is { CleanedAt: null } ? Finish : "", local is { CleanedAt: null }),
            "declined" => ("Declined", TransferTone.Grey, "", false),
            "closed" => ("Closed", TransferTone.Grey, "", false),
            "expired" => ("Expired", TransferTone.Grey, "", false),
            _ when state == RecordsSendStates.Sending => ("Sending", TransferTone.Blue, "", true),
            _ when state == RecordsSendStates.Waiting => ("Waiting for the patient", TransferTone.Blue, Open, true),
            _ when state is RecordsSendStates.Declined or RecordsSendStates.DobMismatch => ("Patient didn't approve", TransferTone.Amber, Open, true),
            _ when state == RecordsSendStates.Error => ("Not sent", TransferTone.Red, Open, true),
            "new" => (r.Urgent ? "New, urgent" : "New request", r.Urgent ? TransferTone.Red : TransferTone.Amber, Open, true),
            _ => (r.Status == "preparing" ? "Being prepared" : "Opened", TransferTone.Blue, Open, true),
        };
        var line = (r.Urgent ? "Urgent · " : "") + "Asked " + Day(r.CreatedAt) + " by " + r.PractitionerName;
        return new TransferRow(r.RequestId, true, open, r.SentAt ?? r.CreatedAt,
            local is { PatientName.Length: > 0 } ? local.PatientName : "Records request", line,
            "to " + r.FromPractice, status, tone, action, action.Length > 0, !open);
    }

    /// <summary>Open rows first, then the newest.</summary>
    internal static IEnumerable<TransferRow> Order(IEnumerable<TransferRow> rows) =>
        rows.OrderByDescending(r => r.Open).ThenByDescending(r => r.When);

    private static string Day(DateTime t) =>
        (t.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(t, DateTimeKind.Utc) : t).ToLocalTime().ToString("d MMM");
}
