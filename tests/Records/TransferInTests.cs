using System.Text.Json;
using ZensaVik.Contracts;
using ZensaVik.Core;

namespace ZensaVik.Tests.Records;

/// <summary>
/// A records transfer between two practices on the stand-in, as the Transfer in screens drive it:
/// the patient's consent by SMS, the consent collected and reviewed, the records request sent
/// straight to the previous practice, answered there, and the records collected and filed.
/// </summary>
public sealed class TransferInTests : IDisposable
{
    private readonly Practices on = new();
    private readonly CancellationToken ct = CancellationToken.None;

    public void Dispose() => on.Dispose();

    [Fact]
    public async Task Transfer_in_goes_from_the_patients_consent_to_records_received_from_the_previous_practice()
    {
        var newPractice = on.Pc(Guid.NewGuid(), "New Town Medical", "office@newtown.example");
        var oldPractice = on.Pc(Guid.NewGuid(), "Old Street Clinic", "records@oldstreet.example", "Ola Old");
        // Both practices have made their practice passphrase, so the request can go straight across.
        await newPractice.CreatePracticeKeyAsync(ct);
        await oldPractice.CreatePracticeKeyAsync(ct);
        var doctor = await newPractice.SaveDoctorAsync(null, new DoctorChange("GP", "Dr Ann Lee", "421k", "Sydney"), ct);

        // NewRecordsTransferForm: consent by SMS.
        var local = await newPractice.StartRecordsTransferAsync("Jo", "Citizen", new DateOnly(1980, 2, 3), "0412 345 678", doctor,
            "Old Street Clinic", "records@oldstreet.example", ct);
        var consentLink = on.LastMessageTo("+61412345678").Split(' ').Last().Trim();
        var (publicId, keyHash) = (consentLink.Split('#')[0].Split('/').Last(), consentLink.Split('#')[1]);

        // The patient signs on the consent page, which uploads the signed answers.
        var token = await on.OpenAsPatientAsync(publicId, keyHash, "c", "+61412345678");
        // Usage counts the two texts this month: the consent link and the patient's code.
        Assert.Equal(2, (await newPractice.UsageAsync(ct)).Sms.Used);
        var wording = RecordsConsent.Current;
        var answers = new RecordsConsentAnswers(1, wording.Version, wording.Sha256Hex,
            new ConsentPatient("Jo", "", "Citizen", "1980-02-03", new ConsentAddress("1 High St", "Sydney", "NSW", "2000"), "jo@example.com", "0412345678"),
            [], new ConsentPreviousPractice("Old Street Clinic"), new ConsentReceiving("New Town Medical", "", "", "", "Dr Ann Lee", ""),
            wording.Required(false), new ConsentSignature("Jo Citizen", true, null, 400, 120), DateTime.UtcNow);
        await on.UploadAsPatientAsync(publicId, token, newPractice, on.Write("consent.json", JsonSerializer.Serialize(answers, new JsonSerializerOptions(JsonSerializerDefaults.Web))), RecordsDocumentTypes.ConsentFileType);

        // Received: the consent is collected and filed as a PDF, and the wizard's prompt is raised.
        var inbox = await newPractice.InboxAsync(ct);
        Assert.Null((await newPractice.CollectAsync(Assert.Single(inbox.Files), inbox, ct)).Problem);
        Assert.Equal("consent_signed", Assert.Single(newPractice.TakeRecordsPrompts()).Kind);
        local = newPractice.RecordsTransfers!.Find(local.TransferId)!;
        Assert.Empty(RecordsTransferCheck.Differences(answers, local));
        Assert.StartsWith("%PDF", File.ReadAllText(local.ConsentPdfPath!));

        // RecordsWizardForm: reviewed, then the request sent to the previous practice with the consent.
        local = newPractice.MarkConsentReviewed(local);
        var made = await newPractice.RequestRecordsAsync(local, "Old Street Clinic", "records@oldstreet.example",
            [(Path.GetFileName(local.ConsentPdfPath!), "pdf", File.ReadAllBytes(local.ConsentPdfPath!))], ct, "New Town Medical", "02 9555 0100");
        Assert.Equal("Old Street Clinic", made.DeliveredTo);
        // The practice key screen lists it, trusted from the registry; its code read out by phone checks it.
        var (pin, code) = Assert.Single(newPractice.TrustedPractices());
        Assert.Equal(("Old Street Clinic", oldPractice.OwnPracticeCode), (pin.Name, code));
        Assert.Throws<CloudException>(() => newPractice.ConfirmTrustedByPhone(pin.OrganisationId, newPractice.OwnPracticeCode!));
        newPractice.ConfirmTrustedByPhone(pin.OrganisationId, code!.ToLowerInvariant());
        Assert.True(newPractice.PracticePins!.Find(pin.OrganisationId)!.CheckedByPhone);

        // The previous practice finds it in its own ZensaVik, checks the patient and sends the records.
        var request = Assert.Single(await oldPractice.RecordsOutListAsync(ct));
        Assert.True(request.Delivered);
        var opened = await oldPractice.OpenDeliveredAsync(request, Path.Combine(on.Folder, "out"), _ => null, ct);
        var outLocal = oldPractice.PatientMatched(opened.Local, "0412 345 678");
        Assert.Equal("Jo Citizen", outLocal.PatientName);
        Assert.Null(oldPractice.AddRecordsOutFile(ref outLocal, on.Pdf("Citizen records.pdf", "Jo Citizen's records"), oldPractice.RecordsOutLimits(outLocal)));
        outLocal = oldPractice.FilesChecked(outLocal);
        outLocal = await oldPractice.OverrideApprovalAsync(outLocal, "phone", null, true, ct);
        outLocal = await oldPractice.SendRecordsOutAsync(outLocal, null!, ct);
        Assert.NotNull(outLocal.SentAt);

        // Received again: the records are filed with the transfer, then RecordsFinishForm makes the record PDF and cleans up.
        inbox = await newPractice.InboxAsync(ct);
        Assert.Null((await newPractice.CollectAsync(Assert.Single(inbox.Files), inbox, ct)).Problem);
        Assert.Equal("records_received", Assert.Single(newPractice.TakeRecordsPrompts()).Kind);
        local = newPractice.RecordsTransfers.Find(local.TransferId)!;
        Assert.Equal("Jo Citizen's records", File.ReadAllText(Assert.Single(local.RecordsFiles!).Path).Split('\n')[2].TrimStart('%', ' '));
        var server = Assert.Single(await newPractice.RecordsTransferListAsync(ct));
        Assert.Equal("received", server.Status);
        var record = newPractice.MakeTransferRecord(local, Path.Combine(on.Folder, "Records"), server,
            new ConsentReceiving("New Town Medical", "", "", "", "Dr Ann Lee", ""));
        Assert.StartsWith("%PDF", File.ReadAllText(record));
        var cleaned = newPractice.CleanUpTransfer(newPractice.RecordsTransfers.Find(local.TransferId)!,
            [newPractice.ReceivedFiles.Folder, Path.Combine(on.Folder, "Records")]);
        Assert.Empty(cleaned.Left);
        Assert.False(File.Exists(record));
        await newPractice.SetRecordsTransferStatusAsync(local.TransferId, "done", ct);
        Assert.Equal("done", Assert.Single(await newPractice.RecordsTransferListAsync(ct)).Status);
    }
}
