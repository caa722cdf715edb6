using System.Text.Json;
using ZensaVik.Contracts;
using ZensaVik.Core;

namespace ZensaVik.Tests.Records;

/// <summary>
/// A records request answered by the practice that holds the records, as the Transfer out screens
/// drive it: opened from its pasted link, the patient's approval asked by SMS, the queued send
/// going out once the approval is collected, and the files read back by the practice that asked.
/// </summary>
public sealed class RecordsOutTests : IDisposable
{
    private readonly Practices on = new();
    private readonly CancellationToken ct = CancellationToken.None;

    public void Dispose() => on.Dispose();

    [Fact]
    public async Task Records_out_request_opened_from_its_link_is_sent_once_the_patient_approves_and_read_back_by_the_requester()
    {
        var asking = on.Pc(Guid.NewGuid(), "New Town Medical", "office@newtown.example");
        var holding = on.Pc(Guid.NewGuid(), "Old Street Clinic", "records@oldstreet.example", "Ola Old");
        var doctor = await asking.SaveDoctorAsync(null, new DoctorChange("GP", "Dr Ann Lee", "421k", "Sydney"), ct);
        var transfer = await asking.StartPaperRecordsTransferAsync("Jo", "Citizen", new DateOnly(1980, 2, 3), doctor,
            on.Pdf("signed consent.pdf", "paper consent"), "Old Street Clinic", "records@oldstreet.example", ct);
        var made = await asking.RequestRecordsAsync(transfer, "Old Street Clinic", "records@oldstreet.example",
            [("signed consent.pdf", "pdf", File.ReadAllBytes(transfer.PaperConsentPath!))], ct, "New Town Medical", "02 9555 0100");
        Assert.Null(made.DeliveredTo);

        // The link from the email, as the program is handed it (zensavik:records-out/...).
        var link = holding.ParseRecordsOutLink("zensavik:records-out/" + made.Link.Split(["/u/"], StringSplitOptions.None)[1])!;
        var local = (await holding.OpenRecordsOutAsync(link, Path.Combine(on.Folder, "out"), ct)).Local;
        Assert.Equal(("New Town Medical", "Jo Citizen"), (local.FromPractice, local.PatientName));
        Assert.StartsWith("%PDF", File.ReadAllText(local.RequestPdfPath!));
        await holding.ClaimRecordsOutAsync(local, false, ct);
        local = holding.PatientMatched(local, "0412 345 678");
        var records = on.Pdf("Citizen records.pdf", "Jo Citizen's records");
        Assert.Null(holding.AddRecordsOutFile(ref local, records, holding.RecordsOutLimits(local)));
        local = holding.FilesChecked(local);
        local = await holding.AskApprovalAsync(local, ct);
        local = holding.QueueRecordsOut(local);
        Assert.Empty(await holding.SendQueuedRecordsOutAsync(await holding.RecordsOutListAsync(ct), ct));

        // The patient approves on the page the SMS links to, giving their date of birth.
        var token = await on.OpenAsPatientAsync(local.ConfirmPublicId!, on.LastMessageTo("+61412345678").Split('#').Last().Trim(), "c", "+61412345678");
        var answer = new RecordsApprovalAnswer(1, "approve", "03/02/1980", DateTime.UtcNow, local.ConfirmPublicId!);
        await on.UploadAsPatientAsync(local.ConfirmPublicId!, token, holding,
            on.Write("approval.json", JsonSerializer.Serialize(answer, new JsonSerializerOptions(JsonSerializerDefaults.Web))), RecordsDocumentTypes.ApprovalFileType);

        // The holding practice's received check collects the approval, then sends what was queued.
        Assert.Equal(1, await holding.CollectRecordsApprovalsAsync(ct));
        var sent = Assert.Single(await holding.SendQueuedRecordsOutAsync(await holding.RecordsOutListAsync(ct), ct));
        Assert.Equal(("sent", "New Town Medical"), (sent.State, sent.FromPractice));
        Assert.Equal("sent", Assert.Single(await holding.RecordsOutListAsync(ct)).Status);
        local = holding.MakeRecordsOutNote(holding.RecordsOut!.Find(local.RequestId)!);
        Assert.StartsWith("%PDF", File.ReadAllText(local.NotePdfPath!));
        holding.CleanUpRecordsOut(local, [Path.Combine(on.Folder, "out")]);
        Assert.False(File.Exists(local.NotePdfPath));

        // The practice that asked collects the records, byte for byte as sent.
        var inbox = await asking.InboxAsync(ct);
        var got = await asking.CollectAsync(Assert.Single(inbox.Files), inbox, ct);
        Assert.Equal(File.ReadAllBytes(records), File.ReadAllBytes(got.SavedPath!));
        Assert.Equal("received", Assert.Single(await asking.RecordsTransferListAsync(ct)).Status);
    }
}
