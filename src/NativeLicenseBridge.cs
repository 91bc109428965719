/*
 * Wraps a native library's C entry points for license state, activation, validation, deactivation,
 * a local broker, job-context signing and support tokens, turning integer return codes and text
 * buffers into managed results. A resolver registered in the static constructor points the library
 * name at a Runtime subfolder of the application directory. License operations run on the thread
 * pool through InvokeAsync and are translated by MapOperation, while the plain state query goes
 * through MapState; both read the masked key only for the Paid code. In most public methods a
 * missing library, entry point or bad image becomes an Unavailable result, null, or an
 * InvalidOperationException.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Interchanger.Windows;

/// <summary>
/// Bridges the native entitlement engine. It contains no availability duration,
/// subscription state, signing material, or credential store. Callers receive masked application
/// state only.
/// </summary>
internal static class NativeLicenseBridge
{
    /// <summary>
    /// Web defaults give case-insensitive property matching, and snake_case naming maps a property
    /// such as IdentityId to identity_id; only SupportTokenAsync uses these options.
    /// </summary>
    private static readonly JsonSerializerOptions SupportJson = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>
    /// Because the class has an explicit static constructor, the resolver is registered before any
    /// member, including the extern methods, is first used. A second SetDllImportResolver
    /// registration for this assembly would throw.
    /// </summary>
    static NativeLicenseBridge()
    {
        NativeLibrary.SetDllImportResolver(
            typeof(NativeLicenseBridge).Assembly,
            ResolveLibrary);
    }

    /// <summary>
    /// Every DllImport below names this library, and ResolveLibrary matches it by exact string
    /// comparison.
    /// </summary>
    private const string LibraryName = "Interchanger.WindowsHost";
    /// <summary>
    /// Status codes shared with the native side. MapState recognizes only Trial and Paid, while
    /// MapOperation recognizes all six.
    /// </summary>
    private const int Trial = 0;
    private const int Paid = 1;
    private const int Rejected = 2;
    private const int Unavailable = 3;
    private const int InvalidInput = 4;
    private const int TimedOut = 5;

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int interchanger_windows_license_state_v1();

    /// <summary>
    /// Buffer-filling entry points receive the StringBuilder's capacity. Callers here treat a
    /// return of 1 as success for the masked key and support token, but 0 for broker start and job
    /// context.
    /// </summary>
    [DllImport(LibraryName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    private static extern int interchanger_windows_masked_license_key_v1(
        StringBuilder output, int capacity);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int interchanger_windows_activate_v1(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string key,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string machineName);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int interchanger_windows_validate_v1();

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int interchanger_windows_deactivate_v1();

    [DllImport(LibraryName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    private static extern int interchanger_windows_broker_start_v1(
        StringBuilder output, int capacity);

    [DllImport(
        LibraryName,
        CharSet = CharSet.Ansi,
        CallingConvention = CallingConvention.Cdecl)]
    private static extern int interchanger_windows_job_context_v1(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string draftRequest,
        StringBuilder output,
        int capacity);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void interchanger_windows_broker_clear_v1();

    [DllImport(LibraryName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    private static extern int interchanger_windows_support_token_v1(
        StringBuilder output, int capacity);

    /// <summary>
    /// Runs synchronously on the calling thread. Any code other than Trial or Paid yields
    /// Unavailable without a message, and a load failure yields Unavailable with one.
    /// </summary>
    internal static NativeLicenseResult CurrentState()
    {
        try
        {
            return MapState(interchanger_windows_license_state_v1());
        }
        catch (Exception error) when (IsLoadFailure(error))
        {
            return new NativeLicenseResult(
                NativeLicenseState.Unavailable, false, "The license component is unavailable.");
        }
    }

    internal static Task<NativeLicenseResult> ValidateAsync()
    {
        return InvokeAsync(interchanger_windows_validate_v1);
    }

    internal static Task<NativeLicenseResult> ActivateAsync(string key)
    {
        // The 512-character limit is checked before trimming, so surrounding spaces count. For
        // example, " ABC " passes with length 5 and the native side receives "ABC". A rejected key
        // returns Trial without calling the library.
        if (string.IsNullOrWhiteSpace(key) || key.Length > 512)
        {
            return Task.FromResult(new NativeLicenseResult(
                NativeLicenseState.Trial, false, "Enter a valid license key."));
        }

        // Environment.MachineName is sent alongside the trimmed key.
        return InvokeAsync(() => interchanger_windows_activate_v1(
            key.Trim(), Environment.MachineName));
    }

    internal static Task<NativeLicenseResult> DeactivateAsync()
    {
        return InvokeAsync(interchanger_windows_deactivate_v1);
    }

    internal static NativeBrokerBootstrap StartLocalBroker()
    {
        try
        {
            // At most 8192 characters of bootstrap JSON are read, and a nonzero return means
            // failure. Deserialization uses default case-sensitive options. A JSON null literal
            // becomes InvalidDataException, and malformed JSON surfaces as JsonException.
            var output = new StringBuilder(8192);
            if (interchanger_windows_broker_start_v1(output, output.Capacity) != 0)
            {
                throw new InvalidOperationException(
                    "The internal local broker session was rejected.");
            }

            return JsonSerializer.Deserialize<NativeBrokerBootstrap>(output.ToString())
                ?? throw new InvalidDataException(
                    "The native broker returned invalid bootstrap data.");
        }
        catch (Exception error) when (IsLoadFailure(error))
        {
            // Only load failures are rewrapped here, with the original kept as the inner
            // exception. The rejection and data exceptions above pass through unchanged.
            throw new InvalidOperationException(
                "The license component is unavailable.", error);
        }
    }

    internal static string SignJobContext(string draftRequest)
    {
        // Requests up to 1,048,576 characters are accepted. Output is capped at 4096 characters,
        // and a return of 0 means success.
        if (string.IsNullOrWhiteSpace(draftRequest) || draftRequest.Length > 1_048_576)
        {
            throw new InvalidDataException("The internal conversion request is invalid.");
        }

        var output = new StringBuilder(4096);
        if (interchanger_windows_job_context_v1(draftRequest, output, output.Capacity) != 0)
        {
            throw new InvalidOperationException("The internal job context was rejected.");
        }

        return output.ToString();
    }

    internal static void ClearBroker()
    {
        // Runs synchronously and its native call returns no status to check.
        interchanger_windows_broker_clear_v1();
    }

    internal static async Task<Interchanger.Windows.Support.SupportToken?> SupportTokenAsync()
    {
        try
        {
            var output = new StringBuilder(4096);
            // The native call runs on the thread pool, and the captured StringBuilder is read only
            // after the await completes.
            var result = await Task.Run(() => interchanger_windows_support_token_v1(
                output, output.Capacity));
            // Success requires code 1 and text between 1 and 4095 characters. Text that fills the
            // whole 4096-character buffer is discarded.
            if (result != 1 || output.Length <= 0 || output.Length >= 4096)
            {
                return null;
            }

            var token = JsonSerializer.Deserialize<Interchanger.Windows.Support.SupportToken>(
                output.ToString(), SupportJson);
            // A token is returned only when Token, Scope and IdentityId are non-empty and
            // ExpiresAt is later than the current UTC time. A null deserialization result fails
            // the pattern and also yields null.
            return token is { Token.Length: > 0, Scope.Length: > 0, IdentityId.Length: > 0 } &&
                token.ExpiresAt > DateTimeOffset.UtcNow
                    ? token
                    : null;
        }
        catch (Exception error) when (IsLoadFailure(error))
        {
            return null;
        }
    }

    private static async Task<NativeLicenseResult> InvokeAsync(Func<int> operation)
    {
        try
        {
            // The native call and its mapping, including any ReadMaskedKey or CurrentState call,
            // both run inside the task, so their load failures reach the catch below through
            // await. Other exceptions propagate to the caller. ConfigureAwait(false) lets the
            // continuation resume off the caller's context.
            return await Task.Run(() => MapOperation(operation())).ConfigureAwait(false);
        }
        catch (Exception error) when (IsLoadFailure(error))
        {
            return new NativeLicenseResult(
                NativeLicenseState.Unavailable, false, "The license component is unavailable.");
        }
    }

    private static NativeLicenseResult MapState(int value)
    {
        return value switch
        {
            Trial => new NativeLicenseResult(NativeLicenseState.Trial, false),
            Paid => new NativeLicenseResult(NativeLicenseState.Paid, false, MaskedKey: ReadMaskedKey()),
            _ => new NativeLicenseResult(NativeLicenseState.Unavailable, false),
        };
    }

    /// <summary>
    /// Rejected and InvalidInput report Trial. TimedOut and Unavailable query the state again
    /// through CurrentState and are the only cases that pass true as the second argument. For
    /// example, code 5 while the stored state is Paid yields Paid with the timeout message and no
    /// masked key.
    /// </summary>
    private static NativeLicenseResult MapOperation(int value)
    {
        return value switch
        {
            Paid => new NativeLicenseResult(NativeLicenseState.Paid, false, MaskedKey: ReadMaskedKey()),
            Trial => new NativeLicenseResult(NativeLicenseState.Trial, false),
            Rejected => new NativeLicenseResult(
                NativeLicenseState.Trial, false, "The license was not accepted."),
            InvalidInput => new NativeLicenseResult(
                NativeLicenseState.Trial, false, "The license request was invalid."),
            TimedOut => new NativeLicenseResult(
                CurrentState().State, true, "The license service did not respond in time."),
            Unavailable => new NativeLicenseResult(
                CurrentState().State, true, "The license service is unavailable."),
            _ => new NativeLicenseResult(
                NativeLicenseState.Unavailable, false,
                "The license component returned an invalid result."),
        };
    }

    private static bool IsLoadFailure(Exception error)
    {
        // Only these three exception types count as load failures, and every other exception
        // passes through the callers' filters.
        return error is DllNotFoundException or EntryPointNotFoundException
            or BadImageFormatException;
    }

    private static string? ReadMaskedKey()
    {
        var output = new StringBuilder(64);
        // Reads at most 64 characters. Returns null unless the native side returns 1 and writes
        // non-empty text.
        return interchanger_windows_masked_license_key_v1(output, output.Capacity) == 1 &&
            output.Length > 0
            ? output.ToString()
            : null;
    }

    private static nint ResolveLibrary(
        string libraryName,
        Assembly assembly,
        DllImportSearchPath? searchPath)
    {
        // Returning zero hands resolution back to the runtime's default probing, both for other
        // library names and when the Runtime file is absent.
        if (libraryName != LibraryName)
        {
            return nint.Zero;
        }

        // The path is resolved against the application base directory, not the current working
        // directory.
        var explicitPath = Path.Combine(
            AppContext.BaseDirectory, "Runtime", "Interchanger.WindowsHost.dll");
        return File.Exists(explicitPath) ? NativeLibrary.Load(explicitPath) : nint.Zero;
    }
}
