/*
 * Builds a small signed release package in a temporary folder and checks that
 * ReleasePackageIntegrity.Verify accepts it and rejects altered copies. Package writes a runtime
 * DLL and a readme. It records each file's size, lowercase SHA-256 hex and declared machine in a
 * JSON manifest, then signs the exact manifest bytes with a P-256 key. The rejection test changes
 * one thing at a time (key, file content, machine label, an extra file) and matches the error
 * message text.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Interchanger.Windows;
using Xunit;

namespace Interchanger.Windows.Tests;

public sealed class ReleasePackageIntegrityTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("interchanger-package-").FullName;
    /// <summary>
    /// A fresh P-256 key per test instance. Verify receives it to check the manifest signature.
    /// </summary>
    private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public void Dispose()
    {
        key.Dispose();
        Directory.Delete(root, recursive: true);
    }

    private void Package(string libraryMachine)
    {
        Directory.CreateDirectory(Path.Combine(root, "Runtime"));
        // Copies the assembly that defines ReleasePackageIntegrity, so the listed DLL is a real PE
        // image whose machine can be compared with the manifest.
        File.Copy(typeof(ReleasePackageIntegrity).Assembly.Location, Path.Combine(root, "Runtime", "Library.dll"), true);
        File.WriteAllText(Path.Combine(root, "readme.txt"), "package");
        // Only the DLL declares a machine value, and the readme's stays null.
        var files = new[] { ("Runtime/Library.dll", (string?)libraryMachine), ("readme.txt", null) }.Select(file =>
        {
            var bytes = File.ReadAllBytes(Path.Combine(root, file.Item1));
            return new { path = file.Item1, bytes = bytes.LongLength, sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), machine = file.Item2 };
        });
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 1, product = "Interchanger", version = "1.8.3", build = 7, architecture = "x64", files
        });
        File.WriteAllBytes(Path.Combine(root, ReleasePackageIntegrity.ManifestName), manifest);
        // The signature covers the very bytes written to disk, so the manifest file must not be
        // rewritten after signing.
        File.WriteAllBytes(Path.Combine(root, ReleasePackageIntegrity.SignatureName), key.SignData(manifest, HashAlgorithmName.SHA256));
    }

    [Fact]
    public void AcceptsTheSignedPackage()
    {
        Package("managed-il");
        // The expected version and build match the values written into the manifest.
        ReleasePackageIntegrity.Verify(root, key, "1.8.3", 7);
    }

    [Fact]
    public void RefusesAChangedFileAWrongMachineOrAnotherKey()
    {
        Package("managed-il");
        using (var other = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            Assert.Contains("signature", Assert.Throws<InvalidOperationException>(() => ReleasePackageIntegrity.Verify(root, other)).Message);
        // Appending one character makes the readme's length differ from its manifest entry.
        File.AppendAllText(Path.Combine(root, "readme.txt"), "!");
        Assert.Contains("size mismatch", Assert.Throws<InvalidOperationException>(() => ReleasePackageIntegrity.Verify(root, key)).Message);
        // Repackaging re-signs a consistent manifest, so only the declared "0x8664" disagrees with
        // the managed DLL.
        Package("0x8664");
        Assert.Contains("PE architecture", Assert.Throws<InvalidOperationException>(() => ReleasePackageIntegrity.Verify(root, key)).Message);
        Package("managed-il");
        // A file absent from the manifest fails the closure check even though every listed file
        // still matches.
        File.WriteAllText(Path.Combine(root, "extra.txt"), "unlisted");
        Assert.Contains("closure", Assert.Throws<InvalidOperationException>(() => ReleasePackageIntegrity.Verify(root, key)).Message);
    }
}
