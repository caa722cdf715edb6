using ZensaVik.Core;
using ZensaVik.Crypto;

namespace ZensaVik.Tests.Records;

/// <summary>
/// The practice passphrase as PracticeKeyForm drives it through CloudClient: made on one PC and
/// kept locked on the server, entered on another, changed, and the key log every practice reads
/// refused and reported when it was tampered with.
/// </summary>
public sealed class PracticeKeyTests : IDisposable
{
    private readonly Practices on = new();
    private readonly CancellationToken ct = CancellationToken.None;

    public void Dispose() => on.Dispose();

    [Fact]
    public async Task Practice_key_is_made_locked_on_the_server_and_unlocked_only_with_its_passphrase()
    {
        var org = Guid.NewGuid();
        var front = on.Pc(org, "New Town Medical", "office@newtown.example");
        var back = on.Pc(org, "New Town Medical", "office@newtown.example", "Bo Back");
        Assert.Equal(PracticeKeySetup.Create, await front.PracticeKeySetupAsync(ct));
        var passphrase = await front.CreatePracticeKeyAsync(ct);
        Assert.Null(PracticeKeys.Problem(passphrase));
        Assert.Equal(PracticeKeySetup.Ready, await front.PracticeKeySetupAsync(ct));

        // Another PC of the practice unlocks the key the server holds with the passphrase, and nothing else.
        Assert.Equal(PracticeKeySetup.Enter, await back.PracticeKeySetupAsync(ct));
        var wrong = string.Join(" ", passphrase.Split(' ').Reverse());
        Assert.Equal("That passphrase isn't right.", (await Assert.ThrowsAsync<PracticeKeyException>(() => back.EnterPassphraseAsync(wrong, ct))).Message);
        await back.EnterPassphraseAsync(passphrase, ct);
        Assert.Equal(PracticeKeySetup.Ready, await back.PracticeKeySetupAsync(ct));
        Assert.Equal(front.OwnPracticeCode, back.OwnPracticeCode);

        // Changed on one PC: the other enters the new passphrase, and the old one no longer opens it.
        var changed = await front.ChangePassphraseAsync(passphrase, ct);
        Assert.Equal(PracticeKeySetup.Enter, await back.PracticeKeySetupAsync(ct));
        await Assert.ThrowsAsync<PracticeKeyException>(() => back.EnterPassphraseAsync(passphrase, ct));
        await back.EnterPassphraseAsync(changed, ct);
        Assert.Equal(PracticeKeySetup.Ready, await back.PracticeKeySetupAsync(ct));
        Assert.NotEqual(front.OwnPracticeCode, on.Pc(Guid.NewGuid(), "Other", "x@other.example").OwnPracticeCode);
    }

    [Fact]
    public async Task Key_log_tampered_with_on_the_server_is_refused_reported_and_warned_about()
    {
        var org = Guid.NewGuid();
        var pc = on.Pc(org, "New Town Medical", "office@newtown.example");
        await pc.CreatePracticeKeyAsync(ct);
        await on.Pc(Guid.NewGuid(), "Old Street Clinic", "records@oldstreet.example").CreatePracticeKeyAsync(ct);
        await pc.CheckPracticeKeysAsync(ct);
        Assert.Null(pc.RegistryWarning);

        // A new practice is listed, and someone at the server swaps its entry's key for another's.
        await on.Pc(Guid.NewGuid(), "Third Practice", "third@example.com").CreatePracticeKeyAsync(ct);
        var field = typeof(ZensaVik.CloudStub.CloudServer).GetField("keyLog", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        var log = (List<ZensaVik.Contracts.KeyLogEntryDto>)field.GetValue(on.Server)!;
        log[2] = log[2] with { Fingerprint = log[1].Fingerprint };

        await pc.CheckPracticeKeysAsync(ct);
        Assert.Equal("chain", pc.RegistryLog!.Load().Problem);
        Assert.Contains("We've told ZensaVik", pc.RegistryWarning);
        Assert.Equal("chain", Assert.Single(on.Server.KeyLogProblemsOf(org)).Reason);
    }
}
