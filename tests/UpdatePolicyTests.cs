/*
 * Feeds WindowsUpdatePolicy.Evaluate a one-entry JSON release list. An offer is expected only for
 * a version newer than the installed one whose download URL uses https, the expected host and an
 * ".exe" file.
 */
using System.Text;
using Interchanger.Windows;
using Xunit;

namespace Interchanger.Windows.Tests;

public sealed class UpdatePolicyTests
{
    /// <summary>
    /// Wraps the version and URL in the release-list shape and compares against 1.8.3 unless told
    /// otherwise.
    /// </summary>
    private static WindowsUpdateOffer? Evaluate(string version, string url, string installed = "1.8.3") =>
        WindowsUpdatePolicy.Evaluate(Encoding.UTF8.GetBytes(
            $$$"""[{"value":{"version":"{{{version}}}","windows_download_url":"{{{url}}}"}}]"""), installed);

    [Fact]
    public void OffersOnlyANewerWindowsInstallerFromTheDownloadHost()
    {
        const string installer = "https://downloads.example/api/download?file=Interchanger-1.9.0.exe";
        Assert.Equal("1.9.0", Evaluate("1.9.0", installer)?.Version);
        Assert.Null(Evaluate("1.8.3", installer));
        Assert.Null(Evaluate("1.9.0", "http://downloads.example/api/download?file=Interchanger-1.9.0.exe"));
        Assert.Null(Evaluate("1.9.0", "https://elsewhere.example/api/download?file=Interchanger-1.9.0.exe"));
        Assert.Null(Evaluate("1.9.0", "https://downloads.example/api/download?file=Interchanger-1.9.0.dmg"));
        // Input that is not JSON yields no offer rather than an exception.
        Assert.Null(WindowsUpdatePolicy.Evaluate("not json"u8, "1.8.3"));
    }
}
