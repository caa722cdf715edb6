/*
 * Shows either a picker of reply tiles or an editor for one reply, switching between the two
 * panels and raising Moved each time. Opening a tile fills the template with the practice's
 * current values into the text box. The status line then lists the placeholders that are still
 * unfilled. Saving turns the edited text back into a template and rewrites the whole shared
 * library file. Resetting and deleting rewrite it in the same way, and the in-memory saved list is
 * replaced only after a write succeeds.
 */
using ZensaVik.Core;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ZensaVik.Platform.Windows;

namespace PDFCompressor;

/// <summary>The reply assistant: a picker of reply templates and an editor for the chosen one.</summary>
/// <remarks>
/// <para>Every entry in the picker is a <see cref="ReplyTemplate"/>. The standard situations
/// come first, followed by the practice's own saved replies. Choosing, editing, copying,
/// opening as a new email and saving work the same way for each of them.</para>
/// </remarks>
internal sealed class ReplyPanel : UserControl
{
    /// <summary>
    /// The library file is read once in the constructor and rewritten in full by Write, which first
    /// creates its folder.
    /// </summary>
    private readonly string libraryPath;
    /// <summary>
    /// Called on every fill and save, so the practice's details are read fresh each time rather
    /// than captured once.
    /// </summary>
    private readonly Func<IReadOnlyDictionary<string, string>> values;
    /// <summary>
    /// Holds only stored entries, meaning the practice's own replies and changed standard ones; it
    /// always matches the last successful write.
    /// </summary>
    private List<ReplyTemplate> saved;
    /// <summary>
    /// Full height of the reply box, recorded by the first ShowNameRow call; zero means it has not
    /// been recorded yet.
    /// </summary>
    private int replyHeight;

    /// <summary>The template being edited, or <c>null</c> while a new reply is being written.</summary>
    private ReplyTemplate current;

    public bool Editing => pnlEdit.Visible;
    /// <summary>
    /// Raised after every switch between picker and editor.
    /// </summary>
    public event Action Moved;

    private readonly Panel pnlPick = new Panel();
    private readonly Panel pnlEdit = new Panel();
    private readonly FlowLayoutPanel tiles = new FlowLayoutPanel();
    private readonly Label lblName = new Label();
    private readonly Label lblAdvice = new Label();
    private readonly Label lblTodo = new Label();
    private readonly Card adviceCard = new Card();
    private readonly TextBox txtReply = new TextBox();
    private readonly TextBox txtNewName = new TextBox();
    private readonly Button btnOpen = new PillButton();
    private readonly Button btnCopy = new PillButton();
    private readonly Button btnSave = new PillButton();
    private readonly Button btnSaveAs = new PillButton();
    private readonly Button btnRemove = new PillButton();
    private readonly FlowLayoutPanel nameRow = new FlowLayoutPanel();
    private readonly FlowLayoutPanel buttons = new FlowLayoutPanel();

    /// <summary>
    /// Builds both panels with the editor hidden. The tiles stay empty until ShowPicker is called.
    /// </summary>
    public ReplyPanel(string libraryPath, Func<IReadOnlyDictionary<string, string>> values)
    {
        this.libraryPath = libraryPath;
        this.values = values;
        Font = new Font("Segoe UI", 9.5f);
        saved = ReplyTemplates.Load(libraryPath).ToList();

        pnlPick.Dock = DockStyle.Fill;
        pnlPick.Controls.Add(new Label
        {
            Text = "What are they asking for?",
            AutoSize = true,
            Location = new Point(0, 0),
            Font = Look.Section,
            ForeColor = Look.Navy,
        });
        tiles.SetBounds(0, 30, 720, 310);
        tiles.AutoScroll = true;
        pnlPick.Controls.Add(tiles);

        pnlEdit.Dock = DockStyle.Fill;
        pnlEdit.Visible = false;

        var back = new LinkLabel
        {
            Text = "‹ Choose another",
            AutoSize = true,
            Location = new Point(0, 2),
            LinkColor = Look.Accent,
        };
        back.LinkClicked += (s, e) => ShowPicker();

        lblName.SetBounds(130, 0, 590, 22);
        lblName.Font = Look.Section;
        lblName.ForeColor = Look.Navy;
        lblName.AutoEllipsis = true;

        adviceCard.SetBounds(0, 26, 720, 58);
        adviceCard.Fill = Look.Soft;
        adviceCard.Controls.Add(new Label
        {
            Text = "\uE946",
            Font = Look.Icons(12),
            ForeColor = Look.Accent,
            AutoSize = true,
            Location = new Point(10, 10),
        });
        lblAdvice.SetBounds(36, 8, 676, 44);
        lblAdvice.ForeColor = Look.Ink;
        adviceCard.Controls.Add(lblAdvice);

        txtReply.SetBounds(0, 92, 720, 196);
        txtReply.Multiline = true;
        txtReply.AcceptsReturn = true;
        txtReply.ScrollBars = ScrollBars.Vertical;
        txtReply.Font = new Font("Segoe UI", 10);
        // Each edit rechecks the placeholders, so any message from Copy or Open is replaced on the
        // next keystroke.
        txtReply.TextChanged += (s, e) => ShowTodo();

        // The single status line shared by the placeholder check and every success or error
        // message.
        lblTodo.SetBounds(0, 292, 720, 20);
        lblTodo.AutoEllipsis = true;

        buttons.Bounds = new Rectangle(0, 314, 720, 40);
        buttons.WrapContents = false;
        Style(btnOpen, "Open as a new email", primary: true);
        Style(btnCopy, "Copy");
        Style(btnSave, "Save changes");
        Style(btnSaveAs, "Save as my own...");
        Style(btnRemove, "Reset");
        buttons.Controls.AddRange([btnOpen, btnCopy, btnSave, btnSaveAs, btnRemove]);

        btnOpen.Click += async (s, e) =>
        {
            // Splits the text into a subject and a body; Copy instead copies the whole text
            // unsplitted.
            var (subject, body) = ReplyTemplates.Split(txtReply.Text);
            try
            {
                // The recipient is left empty for the user to add; a result whose Opened is false
                // means no email window appeared.
                if ((await NewEmail.OpenAsync(FindForm(), to: "", subject, body)).Opened)
                    Say("Opened as a new email. Add their address, check it, then send.", Look.Good);
                else
                    Say("No email was opened. Click Copy and paste the text into a new email.", Look.WarnInk);
            }
            catch (Exception x)
            {
                Diag.Error("Reply: opening a new email failed", x);
                Say($"Couldn't open a new email ({x.Message}). Copy the text instead.", Look.WarnInk);
            }
        };
        btnCopy.Click += (s, e) =>
        {
            try
            {
                Clipboard.SetText(txtReply.Text);
                Say("Copied: subject line first, then the text.", Look.Good);
            }
            catch (Exception x)
            {
                Diag.Warn("Reply: copying failed", x);
                Say($"Couldn't copy: {x.Message}", Look.WarnInk);
            }
        };
        // Keeping the current key overwrites the saved entry with that key; a new key and the
        // typed name are used only when current is null.
        btnSave.Click += (s, e) =>
            Keep(current?.Key ?? "my-" + Guid.NewGuid().ToString("N")[..8], current?.Name ?? txtNewName.Text);
        // Clearing the name stops an earlier name from being saved again by accident.
        btnSaveAs.Click += (s, e) => { ShowNameRow(true); txtNewName.Text = ""; txtNewName.Focus(); };
        btnRemove.Click += (s, e) => Remove();

        // ShowNameRow moves this row under the reply box whenever it shows or hides it.
        nameRow.Bounds = new Rectangle(0, 254, 720, 34);
        nameRow.Visible = false;
        nameRow.WrapContents = false;
        txtNewName.Width = 300;
        txtNewName.AccessibleDescription = "Name, e.g. Workers compensation claim";
        txtNewName.Margin = new Padding(0, 2, 8, 0);
        var confirm = new PillButton { Text = "Save", AutoSize = true, MinimumSize = new Size(70, 30), Margin = new Padding(0) };
        var never = new LinkLabel
        {
            Text = "Cancel",
            AutoSize = true,
            Margin = new Padding(10, 7, 0, 0),
            LinkColor = Look.Accent,
        };
        // Always a new key, such as "my-" plus the first eight hex digits of a GUID, so Save as
        // never overwrites an existing entry.
        confirm.Click += (s, e) => Keep("my-" + Guid.NewGuid().ToString("N")[..8], txtNewName.Text);
        never.LinkClicked += (s, e) => ShowNameRow(false);
        nameRow.Controls.AddRange([new Label
        {
            Text = "Save as",
            AutoSize = true,
            Margin = new Padding(0, 6, 8, 0),
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
        }, txtNewName, confirm, never]);

        // Controls added first sit frontmost, so the name row draws above the reply box where they
        // overlap.
        pnlEdit.Controls.AddRange([nameRow, back, lblName, adviceCard, txtReply, lblTodo, buttons]);
        Controls.AddRange([pnlEdit, pnlPick]);
    }

    /// <summary>
    /// Every button gets the same height and spacing; only the primary one gets the flat accent
    /// look.
    /// </summary>
    private static void Style(Button b, string text, bool primary = false)
    {
        b.Text = text;
        b.AutoSize = true;
        b.MinimumSize = new Size(0, 34);
        b.Margin = new Padding(0, 0, 8, 0);
        if (!primary) return;
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0;
        b.BackColor = Look.Accent;
        b.ForeColor = Color.White;
        b.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
    }

    /// <summary>Rebuild the picker: the standard situations, then the practice's own replies.</summary>
    public void ShowPicker()
    {
        // Scales tile sizes by 1.15 and truncates, for example 172 becomes 197, 54 becomes 62 and
        // 8 becomes 9.
        int z(int n) => (int)(n * 1.15f);
        Tile Make(string text, string glyph, Action open)
        {
            var t = new Tile
            {
                Text = text,
                Glyph = glyph,
                Font = Font,
                Size = new Size(z(172), z(54)),
                Margin = new Padding(0, 0, z(8), z(8)),
                AutoCheck = false,
            };
            t.Click += (s, e) => open();
            tiles.Controls.Add(t);
            return t;
        }

        // The list is copied first because disposing a control removes it from the collection
        // being iterated.
        foreach (var c in tiles.Controls.Cast<Control>().ToList()) c.Dispose();
        // The tiles open entries from this merged list, which is matched by Key.
        var shelves = ReplyTemplates.Merge(saved);

        // The standard situations, in their fixed order. A situation whose template
        // is missing gets no tile.
        foreach (var situation in ReplyTemplates.Situations)
        {
            var shelf = shelves.FirstOrDefault(t => t.Key == situation.TemplateKey);
            if (shelf is not null)
                Make(situation.Short, situation.Glyph, () => Open(shelf));
        }

        // The practice's own saved replies.
        foreach (var shelf in shelves.Where(ReplyTemplates.IsOwn))
            Make(shelf.Name, "\uE8A5", () => Open(shelf));

        // The New reply tile is always last and opens the editor with no template.
        Make("New reply", "\uE710", () => Open(null));
        pnlEdit.Visible = false;
        pnlPick.Visible = true;
        Moved?.Invoke();
    }

    private void Open(ReplyTemplate t)
    {
        // Keep and Remove both act on current, so it must be set before anything else.
        current = t;
        var own = t is not null && ReplyTemplates.IsOwn(t);

        // A standard template the practice has saved a changed version of can be
        // reset to the standard wording; the practice's own replies can be deleted.
        var changed = t is not null && !own
                      && saved.Any(x => x.Key == t.Key);

        lblName.Text = t?.Name ?? "New reply";
        var advice = t is null ? null : ReplyTemplates.SituationFor(t.Key)?.Advice;
        lblAdvice.Text = advice is not null
            ? "From the privacy guide: " + advice
            : "Your practice's own reply. Keep patient names and clinical details out of the subject line.";
        // A new reply has an empty key and name, and its body starts with placeholders for the
        // recipient, sender and practice.
        var model = t ?? new ReplyTemplate("", "", "", "Dear {{recipient_name}},\n\n\n\nKind regards,\n{{sender_name}}\n{{practice_name}}");
        txtReply.Text = ReplyTemplates.Fill(model, values());
        btnSave.Visible = t is not null;
        btnRemove.Visible = own || changed;
        btnRemove.Text = own ? "Delete" : "Reset to the standard";
        // The name row is shown only for a new reply, which has no name until one is typed.
        ShowNameRow(t is null);
        if (t is null) txtNewName.Text = "";
        pnlPick.Visible = false;
        pnlEdit.Visible = true;
        Moved?.Invoke();
        ShowTodo();
        // Moves the caret to the start so the subject line is in view.
        txtReply.SelectionStart = 0;
        txtReply.ScrollToCaret();
    }

    private void ShowNameRow(bool show)
    {
        // Later calls reuse the recorded height so the box doesn't shrink again. For example, 196
        // minus 34 minus 6 gives 156, and the name row's top becomes 92 plus 156 plus 4, which is
        // 252.
        var h0 = replyHeight == 0 ? replyHeight = txtReply.Height : replyHeight;
        nameRow.Visible = show;
        txtReply.Height = show ? h0 - nameRow.Height - 6 : h0;
        nameRow.Top = txtReply.Bottom + 4;
    }

    public bool Back()
    {
        // Returns false while the picker is showing, so the caller handles Back itself.
        if (!Editing) return false;
        ShowPicker();
        return true;
    }

    private void ShowTodo()
    {
        // Placeholder names are shown with spaces, so "recipient_name" appears as "recipient
        // name".
        var open = ReplyTemplates.Unfilled(txtReply.Text);
        Say(open.Count == 0 ? "Everything is filled in." : "Still to fill in: " + string.Join(", ", open.Select(p => p.Replace('_', ' '))),
            open.Count == 0 ? Look.Good : Look.WarnInk);
    }

    private void Say(string text, Color colour)
    {
        lblTodo.Text = text;
        lblTodo.ForeColor = colour;
    }

    private void Keep(string key, string name)
    {
        // A blank name stops the save before anything is written.
        if (string.IsNullOrWhiteSpace(name))
        {
            Say("Give it a name first.", Look.WarnInk);
            txtNewName.Focus();
            return;
        }
        // Unfill builds a template from the edited text and the current values, under the given
        // key and name.
        var kept = ReplyTemplates.Unfill(key, name, txtReply.Text, values());
        // Any entry with the same key is replaced; if the write fails, nothing else changes and
        // the error message stays.
        if (!Write(saved.Where(x => x.Key != key).Append(kept).ToList())) return;
        current = kept;
        lblName.Text = kept.Name;
        ShowNameRow(false);
        btnSave.Visible = true;
        // The entry now exists in the saved list, so it can always be reset or deleted.
        btnRemove.Visible = true;
        btnRemove.Text = ReplyTemplates.IsOwn(kept) ? "Delete" : "Reset to the standard";
        Say("Saved for everyone at the practice.", Look.Good);
    }

    private void Remove()
    {
        // A new reply has nothing stored, so there is nothing to remove.
        if (current is null) return;
        if (!Write(saved.Where(x => x.Key != current.Key).ToList())) return;

        // The practice's own reply is gone, so go back to the picker; a changed
        // standard template reopens with the standard wording.
        if (ReplyTemplates.IsOwn(current))
        {
            ShowPicker();
            return;
        }
        // The standard wording is looked up by key, and the message is set after Open so that it
        // replaces Open's placeholder status.
        Open(ReplyTemplates.All.First(t => t.Key == current.Key));
        Say("Back to the standard wording.", Look.Good);
    }

    private bool Write(List<ReplyTemplate> next)
    {
        try
        {
            // The folder is created before every write so that saving works on first use.
            WindowsPlatform.Paths.CreateSharedFolder(Path.GetDirectoryName(libraryPath)!);
            ReplyTemplates.Save(libraryPath, next);
            // The saved list is replaced only after Save returns without an exception.
            saved = next;
            return true;
        }
        catch (Exception x)
        {
            Diag.Error("Reply: saving the templates failed", x);
            Say($"Couldn't save: {x.Message}", Look.WarnInk);
            return false;
        }
    }
}
