using Microsoft.Win32;
using ZensaVik.Platform.Windows;

namespace ZensaVik.Tests.Platform;

public class UpdatesTests
{
    [Fact]
    public void The_test_manifest_policy_points_updates_at_this_PC_and_a_remote_http_one_is_ignored()
    {
        using var policy = Registry.LocalMachine.CreateSubKey(@"Software\Policies\ZensaVik");
        try
        {
            policy.SetValue("UpdateManifestUrlForTesting", "http://127.0.0.1:5180/windows/latest.json");
            var local = WindowsUpdates.Source();
            Assert.True(local.IsTest);
            Assert.Equal("http://127.0.0.1:5180/windows/latest.json", local.ManifestUrl.ToString());

            // Same value name, now a remote host over plain http.
            policy.SetValue("UpdateManifestUrlForTesting", "http://updates.example.net/latest.json");
            Assert.False(WindowsUpdates.Source().IsTest);
        }
        finally { policy.DeleteValue("UpdateManifestUrlForTesting", false); }
    }
}
