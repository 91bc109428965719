/*
 * Checks that the installed application folder matches a signed release manifest before the engine
 * starts. VerifyBeforeEngineLaunchAsync works synchronously: it reads the running assembly's
 * version and build, takes the signing certificate from the running executable, and calls the
 * certificate overload of Verify. Both Verify overloads load the manifest and its detached
 * signature from the root, check the signature, and then pass to VerifyManifest. VerifyManifest
 * checks the manifest's fixed fields and compares every file in the folder by name, size, SHA-256
 * hash and PE machine. Failed checks throw InvalidOperationException.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Interchanger.Windows;

/// <summary>Verifies the signed app manifest before every engine launch.</summary>
internal static partial class ReleasePackageIntegrity
{
    /// <summary>
    /// Both files sit at the package root and are left out of the file comparison.
    /// </summary>
    internal const string ManifestName = "Interchanger.release-manifest.json";
    internal const string SignatureName = "Interchanger.release-manifest.sig";

    internal static Task VerifyBeforeEngineLaunchAsync(string enginePath)
    {
        // The method is not async, so a failure throws from the call itself rather than being
        // stored in the returned task.
        VerifyApplicationFiles(enginePath);
        return Task.CompletedTask;
    }

    private static void VerifyApplicationFiles(string enginePath)
    {
        // Trimming the trailing separator, as in "C:\App\" becoming "C:\App", keeps the root in
        // the same form as the full paths built from it.
        var root = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        var expectedVersion = assembly.GetName().Version?.ToString(3)
            ?? throw new InvalidOperationException("The application version is unavailable.");
        var build = assembly.GetCustomAttribute<System.Reflection.AssemblyFileVersionAttribute>()?.Version
            ?.Split('.') is { Length: 4 } versionParts && int.TryParse(versionParts[3], out var value)
                ? value
                : throw new InvalidOperationException("The application build is unavailable.");
        var processPath = Environment.ProcessPath
            ?? throw new InvalidOperationException("The application path is unavailable.");
        X509Certificate2 signer;
        // An unsigned executable makes CreateFromSignedFile throw CryptographicException, which is
        // rethrown as InvalidOperationException.
        try { signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(processPath)); }
        catch (CryptographicException) { throw new InvalidOperationException("The release application is not Authenticode-signed."); }
        // The manifest must be signed by the same certificate that signs the running executable.
        Verify(root, signer, expectedVersion: expectedVersion, expectedBuild: build);
        var expectedEngine = Path.Combine(root, "Runtime", "Interchanger.Engine.exe");
        // Runs only after the folder has passed verification; the engine must be exactly
        // Runtime\Interchanger.Engine.exe under that root.
        if (!Path.GetFullPath(enginePath).Equals(expectedEngine, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The internal engine path is outside the verified package.");
    }

    /// <summary>
    /// Passing null for expectedVersion or expectedBuild skips that check; validateChain false
    /// skips the chain and revocation checks.
    /// </summary>
    internal static void Verify(
        string root,
        X509Certificate2 applicationSigner,
        bool validateChain = true,
        string? expectedVersion = null,
        int? expectedBuild = null)
    {
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        var manifestPath = Path.Combine(root, ManifestName);
        var signaturePath = Path.Combine(root, SignatureName);
        if (!File.Exists(manifestPath) || !File.Exists(signaturePath))
            throw new InvalidOperationException("The package integrity manifest is missing.");
        var manifestBytes = File.ReadAllBytes(manifestPath);
        if (validateChain)
        {
            using var chain = new X509Chain();
            // Revocation is checked online for every certificate except the root, with a
            // five-second limit on each retrieval.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
            chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(5);
            if (!chain.Build(applicationSigner))
                throw new InvalidOperationException("The application signing chain is invalid.");
        }
        var signature = File.ReadAllBytes(signaturePath);
        // The ECDSA key is tried first and RSA with PKCS#1 v1.5 padding second; a certificate with
        // neither leaves ok false.
        using var ecdsa = applicationSigner.GetECDsaPublicKey();
        bool ok;
        if (ecdsa is null)
        {
            using var rsa = applicationSigner.GetRSAPublicKey();
            ok = rsa is not null && rsa.VerifyData(manifestBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        else
        {
            // This overload expects the signature in the fixed-width IEEE P1363 form, r followed
            // by s.
            ok = ecdsa.VerifyData(manifestBytes, signature, HashAlgorithmName.SHA256);
        }
        if (!ok)
            throw new InvalidOperationException("The package integrity manifest signature is invalid.");
        // The manifest is parsed only after its raw bytes have passed the signature check.
        VerifyManifest(root, manifestBytes, expectedVersion, expectedBuild);
    }

    /// <summary>
    /// Checks against a given ECDSA key, with no certificate and no chain validation.
    /// </summary>
    internal static void Verify(
        string root,
        ECDsa integrityKey,
        string? expectedVersion = null,
        int? expectedBuild = null)
    {
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        var manifestPath = Path.Combine(root, ManifestName);
        var signaturePath = Path.Combine(root, SignatureName);
        if (!File.Exists(manifestPath) || !File.Exists(signaturePath))
            throw new InvalidOperationException("The package integrity manifest is missing.");
        var manifestBytes = File.ReadAllBytes(manifestPath);
        var signature = File.ReadAllBytes(signaturePath);
        if (!integrityKey.VerifyData(manifestBytes, signature, HashAlgorithmName.SHA256))
            throw new InvalidOperationException("The package integrity manifest signature is invalid.");
        VerifyManifest(root, manifestBytes, expectedVersion, expectedBuild);
    }

    private static void VerifyManifest(
        string root, byte[] manifestBytes, string? expectedVersion, int? expectedBuild)
    {
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        var manifest = JsonSerializer.Deserialize<PackageManifest>(
            manifestBytes, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException("The release manifest is malformed.");
        // The manifest must have schema 1, the fixed product name, x64 architecture and at least
        // one file.
        if (manifest.SchemaVersion != 1
            || manifest.Product != "Interchanger"
            || manifest.Architecture != "x64"
            || manifest.Files.Length == 0)
            throw new InvalidOperationException("The release manifest contract is invalid.");
        // && binds tighter than ||, so each comparison applies only when its expected value is
        // supplied.
        if (expectedVersion is not null && manifest.Version != expectedVersion
            || expectedBuild is not null && manifest.Build != expectedBuild)
            throw new InvalidOperationException("The release manifest version/build is invalid.");
        // Keys are compared case-insensitively, so TryAdd rejects two entries that differ only in
        // case or separator.
        var declared = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in manifest.Files)
        {
            var relative = NormalizeRelative(entry.Path);
            if (!declared.TryAdd(relative, entry)
                || entry.Bytes < 0
                || entry.Sha256.Length != 64 || entry.Sha256.Any(c => !Uri.IsHexDigit(c))
                || entry.Machine is not (null or "0x8664" or "managed-il"))
                throw new InvalidOperationException("The release manifest contains an invalid file entry.");
        }
        // Lists every file below root as a relative path with forward slashes, sorted. Only the
        // top-level manifest and signature are dropped.
        var actual = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(root, path).Replace('\\', '/'))
            .Where(path => !path.Equals(ManifestName, StringComparison.OrdinalIgnoreCase)
                && !path.Equals(SignatureName, StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.OrdinalIgnoreCase).ToArray();
        // A stray file, such as a log in the root, or a declared file that is missing, makes the
        // two sorted lists differ and fails here.
        if (!actual.SequenceEqual(declared.Keys.Order(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException("The installed package closure differs from its manifest.");
        foreach (var path in actual)
        {
            // The lookup always succeeds because the sequences matched under the same comparer.
            var entry = declared[path];
            var full = Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar));
            var info = new FileInfo(full);
            // The size is checked first so a wrong size fails without hashing.
            if (info.Length != entry.Bytes)
                throw new InvalidOperationException($"Package file size mismatch: {path}");
            using var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read);
            var actualHash = SHA256.HashData(stream);
            var expectedHash = Convert.FromHexString(entry.Sha256);
            // Sixty-four hex characters decode to 32 bytes, the SHA-256 length.
            if (!CryptographicOperations.FixedTimeEquals(actualHash, expectedHash))
                throw new InvalidOperationException($"Package file hash mismatch: {path}");
            // Only entries that declare a Machine are read as PE images; the stream is reused
            // after hashing.
            if (entry.Machine is not null && ReadPEKind(stream) != entry.Machine)
                throw new InvalidOperationException($"Package PE architecture mismatch: {path}");
        }
    }

    private static string NormalizeRelative(string value)
    {
        // Rejects empty, whitespace-only and rooted paths such as "C:/x" or "/x".
        if (string.IsNullOrWhiteSpace(value) || Path.IsPathRooted(value))
            throw new InvalidOperationException("The release manifest contains an unsafe path.");
        var normalized = value.Replace('\\', '/');
        // An empty component rejects "a//b" and "dir/", and "." or ".." rejects relative steps, so
        // every entry names a path below root.
        if (normalized.Split('/').Any(component => component is "" or "." or ".."))
            throw new InvalidOperationException("The release manifest contains an unsafe path.");
        return normalized;
    }

    // The PE machine of a package file: "0x8664" for x64, "managed-il" for an IL-only image.
    private static string? ReadPEKind(Stream stream)
    {
        // Hashing left the stream at its end, so it is rewound before the headers are read.
        stream.Position = 0;
        try
        {
            // LeaveOpen leaves the stream to be disposed by the caller's using.
            using var reader = new System.Reflection.PortableExecutable.PEReader(
                stream, System.Reflection.PortableExecutable.PEStreamOptions.LeaveOpen);
            var headers = reader.PEHeaders;
            // An ILOnly image reports "managed-il" whatever its machine; otherwise the machine is
            // four lowercase hex digits, so 0x14c gives "0x014c".
            return headers.CorHeader?.Flags.HasFlag(System.Reflection.PortableExecutable.CorFlags.ILOnly) == true
                ? "managed-il"
                : $"0x{(ushort)headers.CoffHeader.Machine:x4}";
        }
        catch (BadImageFormatException)
        {
            // Null never equals a declared Machine, so a file that is not a PE image fails the
            // architecture check.
            return null;
        }
    }

    /// <summary>
    /// Shape of the manifest JSON, matched to property names case-insensitively.
    /// </summary>
    private sealed record PackageManifest(
        int SchemaVersion,
        string Product,
        string Version,
        int Build,
        string Architecture,
        FileEntry[] Files);

    /// <summary>
    /// Bytes is the exact file size, Sha256 is 64 hex characters, and Machine is optional.
    /// </summary>
    private sealed record FileEntry(string Path, long Bytes, string Sha256, string? Machine);
}
