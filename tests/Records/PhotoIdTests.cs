using System.Net.Http.Json;
using ZensaVik.Contracts;
using ZensaVik.Core;

namespace ZensaVik.Tests.Records;

/// <summary>
/// Photo ID approval as PhotoIdForm makes it: a consent emailed for a transfer in holds the
/// patient's page until the practice compares the verified ID with its record and approves.
/// </summary>
public sealed class PhotoIdTests : IDisposable
{
    private readonly Practices on = new();
    private readonly CancellationToken ct = CancellationToken.None;

    public void Dispose() => on.Dispose();

    [Fact]
    public async Task Photo_id_on_an_emailed_consent_is_compared_with_the_record_and_the_approval_opens_the_page()
    {
        var pc = on.Pc(Guid.NewGuid(), "New Town Medical", "office@newtown.example");
        var doctor = await pc.SaveDoctorAsync(null, new DoctorChange("GP", "Dr Ann Lee", "421k", "Sydney"), ct);
        var (local, link, _) = await pc.StartEmailRecordsTransferAsync("Jo", "Citizen", new DateOnly(1980, 2, 3), "jo@example.com", doctor,
            "Old Street Clinic", "records@oldstreet.example", ct);
        Assert.Equal("sent", (await pc.EmailConsentAsync(local.ConsentRequestId!.Value, "jo@example.com", link, ct)).Status);
        Assert.Contains(link, on.LastMessageTo("jo@example.com"));

        // The patient's page sends what the ID check read, and waits for the practice.
        var publicId = link.Split('#')[0].Split('/').Last();
        var keyHash = link.Split('#')[1].Split('.')[0];
        var read = new { firstName = "JO", lastName = "CITIZEN", dobDay = 3, dobMonth = 2, dobYear = 1980, documentType = "driving_licence", issuingCountry = "AU" };
        var waiting = await on.Get.PostAsJsonAsync($"c/{publicId}", new { keyHash, photoId = read });
        Assert.Contains("photo_id_waiting", await waiting.Content.ReadAsStringAsync());

        // Approve photo ID: the check is held against the transfer's own patient details.
        var check = Assert.Single(await pc.PhotoIdChecksAsync(ct));
        var record = pc.RecordsTransfers!.ForConsent(check.TargetId)!;
        var details = await pc.PhotoIdDetailsAsync(check.CheckId, ct);
        Assert.Equal(PhotoIdOutcome.Match, PhotoIdMatch.Outcome(record.PatientName, PhotoIdExpected.Iso(record.DateOfBirth), details));
        Assert.Equal("verified", await pc.DecidePhotoIdAsync(check.CheckId, new PhotoIdDecision(true, true, true, "Sam Staff", "auto"), ct));
        Assert.Empty(await pc.PhotoIdChecksAsync(ct));
        Assert.NotEmpty(await on.OpenAsPatientAsync(publicId, keyHash, "c"));
    }
}
