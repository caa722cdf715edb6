/*
 * Builds a card that lists the sent originals as tick boxes, each beside a note label, with a
 * permanent-deletion warning and a delete button and a keep button below. The constructor lays
 * everything out from top to bottom using a running y offset. It then calls UpdateButtons, so
 * delete starts enabled only if an offerable file is ticked. Either button runs Answer once. For
 * delete, Answer gathers the ticked paths and passes them to the remove delegate. In both cases it
 * then locks the rows, hides the buttons and warning, shows a read-only result in their place,
 * moves focus to it and raises Decided.
 */
using ZensaVik.Core;

namespace PDFCompressor;

/// <summary>
/// THE OFFER. After a send lands, we sit the user down and name the files we sent, each
/// ticked if it can be offered for deletion. They decide. Keeping is the AFFIRMATIVE guaranteed
/// answer, so only a deliberate click on the delete button, or Tab then Space, removes anything.
/// Deleted files can't be restored, so a misclick here is genuinely expensive.
/// </summary>
sealed class OriginalsPanel : Card
{
	/// <summary>Raised once, after the answer exists, so the host can collapse back to the standard
	/// send panel. Same handoff the summary uses: one consistent result screen, never two competing.</summary>
	public event Action<IReadOnlyList<OriginalResult>?>? Decided;

	/// <summary>
	/// Set only by Answer. It stays false if delete is clicked with nothing chosen or if remove
	/// throws, so the panel can still be answered.
	/// </summary>
	public bool Answered { get; private set; }

	/// <summary>Keep is THE default and the one guaranteed answer. Exposed so the host can focus
	/// it directly rather than reverse-engineering which of its buttons happens to be default
	/// while this panel is up.</summary>
	public Button KeepButton => btnKeep;

	const int RowHeight = 30, MaxRowsShown = 5;

	readonly IReadOnlyList<OriginalOffer> offers;
	/// <summary>
	/// Takes the set of chosen paths and returns results that Answer reads back by position against
	/// the rows.
	/// </summary>
	readonly Func<ISet<string>, IReadOnlyList<OriginalResult>> remove;
	/// <summary>
	/// Holds one entry per offer, in the same order, so index i in rows, offers and results all
	/// refer to the same file.
	/// </summary>
	readonly List<(BigTick Box, Label Result)> rows = new();
	readonly Button btnDelete = new PillButton();
	readonly Button btnKeep = new PillButton();
	readonly Card warning = new();
	readonly TextBox txtResult = new();

	public OriginalsPanel(IReadOnlyList<OriginalOffer> offers, Func<ISet<string>, IReadOnlyList<OriginalResult>> remove)
	{
		this.offers = offers;
		this.remove = remove;
		Fill = Look.Soft; Border = Look.Line;
		Font = new Font("Segoe UI", 9.5f);

		// The card is a group, so a screen reader reads the question and the warning with it.
		AccessibleRole = System.Windows.Forms.AccessibleRole.Grouping;
		AccessibleName = "Delete the original files from this PC?";
		AccessibleDescription = "They've been sent. Check they're in your practice software first. Deleted for good. They don't go to the Recycle Bin and can't be restored.";

		var head = new Label
		{
			Text = "Delete the original files from this PC?", AutoSize = true,
			Location = new Point(14, 10), Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
			ForeColor = Look.Navy, UseMnemonic = false,
		};
		var sub = new Label
		{
			Text = "They've been sent. Check they're in your practice software first.",
			AutoSize = true, Location = new Point(14, 34), ForeColor = Look.Slate,
		};

		// The visible height is clamped to between one and five rows. With no offers the list is
		// still 30 px high; eight offers give 150 px with scrolling.
		int shown = Math.Max(1, Math.Min(MaxRowsShown, offers.Count));
		var list = new Panel
		{
			Location = new Point(14, 58),
			Size = new Size(692, shown * RowHeight),
			AutoScroll = offers.Count > MaxRowsShown, TabIndex = 0,
		};
		// Exposed as a list so a screen reader announces the files as one named collection,
		// even when it scrolls.
		list.AccessibleRole = System.Windows.Forms.AccessibleRole.List;
		list.AccessibleName = "Original files";

		// When the list scrolls, rows are 20 px narrower so the note labels end before the
		// vertical scroll bar.
		int rowWidth = offers.Count > MaxRowsShown ? 672 : 692;
		for (int i = 0; i < offers.Count; i++)
		{
			var offer = offers[i];
			// Every offerable file starts ticked. Files that are not offered show unticked and
			// disabled, so they can never reach the chosen set.
			var box = new BigTick
			{
				Text = offer.Name, Checked = offer.Offered, Enabled = offer.Offered,
				Location = new Point(0, i * RowHeight + 1), Size = new Size(300, 28),
				TabIndex = i, AccessibleName = offer.Name, AccessibleDescription = offer.Note,
				UseMnemonic = false,
			};
			// Names with an ampersand stay readable as text, never as a mnemonic.
			box.Font = new Font("Segoe UI", 9.5f);
			var result = new Label
			{
				Text = offer.Note, Location = new Point(310, i * RowHeight + 7),
				Size = new Size(rowWidth - 310, 20), AutoEllipsis = true, UseMnemonic = false,
				ForeColor = offer.Offered ? Look.Slate : Look.WarnInk,
			};
			// Re-evaluates the delete button on every tick change, including the changes Answer
			// makes in code.
			box.CheckedChanged += (_, _) => UpdateButtons();
			list.Controls.Add(box);
			list.Controls.Add(result);
			rows.Add((box, result));
		}
		int y = list.Bottom + 10;

		// THE PRECAUTION. Deleting skips the Recycle Bin, so the panel says plainly that it is
		// final. Amber on cream.
		warning.Fill = Look.WarnTint; warning.Border = Color.FromArgb(240, 200, 150); warning.Radius = 8;
		warning.SetBounds(14, y, 692, 34);
		warning.Controls.Add(new Label
		{
			Text = "\uE7BA", Font = Look.Icons(11f), ForeColor = Look.Warn, BackColor = Look.WarnTint,
			AutoSize = true, Location = new Point(10, 9),
		});
		warning.Controls.Add(new Label
		{
			Text = "Deleted for good. They don't go to the Recycle Bin and can't be restored.",
			AutoSize = true, Location = new Point(34, 8), ForeColor = Look.WarnInk,
			BackColor = Look.WarnTint, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
			UseMnemonic = false,
		});
		y = warning.Bottom + 10;

		btnDelete.Text = "Delete for good"; btnDelete.AutoSize = true; btnDelete.MinimumSize = new Size(0, 32);
		btnDelete.Location = new Point(14, y); btnDelete.TabIndex = 1;
		// The consequence is read aloud before the user can act.
		btnDelete.AccessibleDescription = warning.Controls[1].Text;
		btnDelete.Click += (_, _) => Answer(delete: true);

		btnKeep.Text = "&Keep them"; btnKeep.AutoSize = true; btnKeep.MinimumSize = new Size(110, 32);
		btnKeep.Font = new Font(Font, FontStyle.Bold);
		// Keep is the good answer, so it is the bold, safe default.
		btnKeep.Location = new Point(14 + TextRenderer.MeasureText(btnDelete.Text, Font).Width + 40, y);
		btnKeep.TabIndex = 2;
		btnKeep.Click += (_, _) => Answer(delete: false);

		// The RESULT, in its own accessible control. Every other line of this panel speaks; if
		// the result spoke nothing, a screen-reader user would never learn whether their files
		// were actually deleted.
		txtResult.ReadOnly = true; txtResult.BorderStyle = BorderStyle.None;
		txtResult.BackColor = Look.Soft; txtResult.ForeColor = Look.Good;
		// Placed where the warning sits, so once the warning is hidden the result takes its slot.
		txtResult.Location = new Point(14, warning.Top + 8); txtResult.Width = 692;
		txtResult.Visible = false; txtResult.TabIndex = 3;
		txtResult.AccessibleName = "Result";

		Controls.AddRange(new Control[] { head, sub, list, warning, btnDelete, btnKeep, txtResult });
		// y is the top of the button row; 32 is the buttons' minimum height, and 10 px is added as
		// a margin.
		Size = new Size(720, y + 32 + 10);
		UpdateButtons();
	}

	/// <summary>Land the keyboard on the safe answer. Once decided, on the result, since keep
	/// is no longer on the panel at all.</summary>
	public void FocusDefault()
	{
		// After an answer the keep button is hidden, so focus goes to the result with no text
		// highlighted.
		if (Answered) { txtResult.Select(); txtResult.SelectionLength = 0; return; }
		btnKeep.Select();
	}

	/// <summary>
	/// For example, if every offer has Offered false, no box is enabled, delete stays disabled and
	/// keep is the only answer.
	/// </summary>
	void UpdateButtons() => btnDelete.Enabled = !Answered && rows.Any(r => r.Box.Enabled && r.Box.Checked);

	void Answer(bool delete)
	{
		if (Answered) return;
		IReadOnlyList<OriginalResult>? results = null;
		if (delete)
		{
			// The comparison ignores case, so two offers whose paths differ only in case are
			// passed once.
			var chosen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			for (int i = 0; i < offers.Count; i++)
				if (rows[i].Box.Enabled && rows[i].Box.Checked) chosen.Add(offers[i].Sent.Path);
			// With nothing ticked there is no answer: the panel stays live and Decided is not
			// raised.
			if (chosen.Count == 0) return;
			UseWaitCursor = true;
			// The finally block restores the cursor even if remove throws; Answered is then still
			// false.
			try { results = remove(chosen); } finally { UseWaitCursor = false; }
		}
		// Set before the boxes change below, so their CheckedChanged handlers see it and keep
		// delete disabled.
		Answered = true;
		foreach (var (box, _) in rows) box.Enabled = false;
		btnDelete.Visible = btnKeep.Visible = warning.Visible = false;

		if (results != null)
		{
			// Rows are paired with results by position. Rows beyond the end of results keep their
			// original tick and note.
			for (int i = 0; i < rows.Count && i < results.Count; i++)
			{
				var (box, label) = rows[i];
				// After this, the ticks show what was actually deleted rather than what was
				// chosen.
				box.Checked = results[i].Deleted;
				label.Text = results[i].Note;
				label.ForeColor = results[i].Deleted ? Look.Good : Look.WarnInk;
				box.AccessibleDescription = results[i].Note;
			}
			txtResult.Text = OriginalFiles.Summary(results);
			txtResult.ForeColor = results.Any(r => r.Deleted) ? Look.Good : Look.WarnInk;
		}
		else
		{
			txtResult.Text = "Kept. Nothing was deleted.";
			txtResult.ForeColor = Look.Slate;
			// Clears every tick so no kept file still looks marked for deletion.
			foreach (var (box, _) in rows) box.Checked = false;
		}
		txtResult.Visible = true;
		// Shrinks the card to end just below the result, dropping the space the button row used.
		Height = txtResult.Bottom + 12;

		// Move focus onto the result so a screen reader announces the outcome.
		txtResult.Select(); txtResult.SelectionStart = 0; txtResult.SelectionLength = 0;
		// Handlers receive null for keep and the per-file results for delete. The Answered guard
		// means this runs at most once.
		Decided?.Invoke(results);
	}
}
