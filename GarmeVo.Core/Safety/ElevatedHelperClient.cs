using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;

namespace GarmeVo.Core.Safety;

/// <summary>
/// Client-side APIs to locate, verify, spawn, and communicate with the isolated Elevated Helper process.
/// </summary>
public static class ElevatedHelperClient
{
    /// <summary>
    /// Caps only the outgoing request. Responses use a separate 512 KB cap passed to
    /// ReadFramedAsync.
    /// </summary>
    private const int MaxPayloadBytes = 64 * 1024;
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Discovers the isolated Elevated Helper executable in the application's base directory.
    /// </summary>
    public static string? ResolveHelperExecutablePath()
    {
        var baseDir = AppContext.BaseDirectory;
        // Checked in this order, and the first file that exists wins, so
        // "Telsavo.ElevatedHelper.exe" takes precedence when both are present.
        var candidates = new[]
        {
            "Telsavo.ElevatedHelper.exe",
            "GarmeVo.ElevatedHelper.exe"
        };

        foreach (var c in candidates)
        {
            var path = Path.Combine(baseDir, c);
            if (File.Exists(path)) return path;
        }

        // A null result makes InvokeAsync return a not-found response instead of throwing.
        return null;
    }

    /// <summary>
    /// Builds a strict Windows named pipe security descriptor:
    /// allows access only to the current logged-in user and BUILTIN\Administrators.
    /// </summary>
    public static PipeSecurity BuildRestrictedPipeSecurity()
    {
        var security = new PipeSecurity();

        // 1. Current logged-in user
        var user = WindowsIdentity.GetCurrent().User;
        // If the token has no user SID, only Administrators are granted access. No other rule is
        // added, so other accounts get nothing.
        if (user != null)
        {
            security.AddAccessRule(new PipeAccessRule(
                user,
                PipeAccessRights.ReadData | PipeAccessRights.WriteData |
                PipeAccessRights.CreateNewInstance | PipeAccessRights.ReadExtendedAttributes |
                PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadAttributes |
                PipeAccessRights.WriteAttributes | PipeAccessRights.ReadPermissions,
                AccessControlType.Allow));
        }

        // 2. BUILTIN\Administrators
        var adminSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        // Administrators get plain ReadWrite, without the attribute and permission rights the user
        // rule carries.
        security.AddAccessRule(new PipeAccessRule(
            adminSid,
            PipeAccessRights.ReadWrite,
            AccessControlType.Allow));

        return security;
    }

    /// <summary>
    /// Launches the isolated Elevated Helper as an Administrator process (showing a standard UAC dialog),
    /// communicates the request, and retrieves the helper's verified response safely over a named pipe.
    /// </summary>
    public static async Task<ElevatedHelperResponse> InvokeAsync(
        ElevatedHelperRequest request,
        TimeSpan? timeout = null,
        CancellationToken ct = default)
    {
        // The allow-list check runs before the file lookup and the UAC prompt, so a blocked action
        // never launches the helper.
        if (!ElevatedActions.IsAllowed(request.Action))
        {
            return new ElevatedHelperResponse { Success = false, Message = $"Blocked unapproved elevated action '{request.Action}'." };
        }

        // Auto-inject active data directory if not supplied
        if (!request.Parameters.ContainsKey(ActionLogService.ElevatedDataDirParameter))
        {
            // Any failure while resolving the data directory is swallowed, and the request goes
            // out without telsavoDataDir. A value the caller supplied is never overwritten.
            try
            {
                var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var activeData = DataMigrationService.ResolveActiveDataDirectory(localApp);
                if (!string.IsNullOrWhiteSpace(activeData) && Directory.Exists(activeData))
                {
                    request.Parameters[ActionLogService.ElevatedDataDirParameter] = activeData;
                }
            }
            catch { }
        }

        var helperPath = ResolveHelperExecutablePath();
        if (string.IsNullOrWhiteSpace(helperPath))
        {
            return new ElevatedHelperResponse
            {
                Success = false,
                Message = "Telsavo's isolated Elevated Helper binary was not found alongside the application. Please repair or reinstall Telsavo."
            };
        }

        // Verify the helper's signature matches the main application (if the main host is signed)
        var mainHost = Environment.ProcessPath;
        // The thumbprint comparison happens whenever the host is signed, whether or not its
        // signature verifies. Only an unsigned host launches the helper without it.
        if (!string.IsNullOrWhiteSpace(mainHost) && File.Exists(mainHost))
        {
            var mainSig = GarmeVo.Core.Helpers.SignatureVerifier.VerifyAuthenticode(mainHost, allowOnlineRevocation: false);
            if (mainSig.State != GarmeVo.Core.Helpers.SignatureTrustState.Unsigned)
            {
                var helperSig = GarmeVo.Core.Helpers.SignatureVerifier.VerifyAuthenticode(helperPath, allowOnlineRevocation: false);
                // Both files must be signed by the same certificate, and the helper must verify as
                // Trusted, or as Unverifiable when the host's revocation status is unknown too.
                // Thumbprints are compared case-insensitively because hex casing can differ.
                if ((helperSig.State != GarmeVo.Core.Helpers.SignatureTrustState.Trusted &&
                     !(helperSig.State == GarmeVo.Core.Helpers.SignatureTrustState.Unverifiable && mainSig.State == helperSig.State)) ||
                    !string.Equals(mainSig.Thumbprint, helperSig.Thumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    return new ElevatedHelperResponse
                    {
                        Success = false,
                        Message = "Security check blocked Elevated Helper because its digital signature does not match Telsavo's trusted publisher."
                    };
                }
            }
        }

        // 1. Generate unique pipe name
        var pipeName = "Telsavo_Elev_" + Guid.NewGuid().ToString("N");

        // 2. Create named pipe server with strict ACLs
        using var pipe = NamedPipeServerStreamAcl.Create(
            pipeName,
            PipeDirection.InOut,
            1, // maxNumberOfServerInstances
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            16384,
            16384,
            BuildRestrictedPipeSecurity(),
            HandleInheritability.None);

        // 3. Launch helper process with runas verb (triggers UAC elevation prompt)
        Process? helperProc = null;
        try
        {
            // The runas verb only works through shell execution, so the pipe name reaches the
            // helper as a command-line argument.
            var startInfo = new ProcessStartInfo
            {
                FileName = helperPath,
                Arguments = $"--pipe {pipeName}",
                UseShellExecute = true,
                Verb = "runas", // Requests Administrator elevation (UAC prompt)
                WindowStyle = ProcessWindowStyle.Hidden
            };

            helperProc = Process.Start(startInfo);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) // 1223 == ERROR_CANCELLED
        {
            // Reported separately so callers can tell a declined prompt apart from a launch
            // failure.
            return new ElevatedHelperResponse
            {
                Success = false,
                UserCancelledUac = true,
                Message = "Administrator permission prompt (UAC) was cancelled. No system changes were made."
            };
        }
        catch (Exception ex)
        {
            return new ElevatedHelperResponse
            {
                Success = false,
                Message = $"Could not launch isolated Elevated Helper: {ex.Message}"
            };
        }

        try
        {
            // 4. Wait for helper connection (up to 30 seconds to account for UAC prompt rendering)
            using var connCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 30-second window has to cover the user answering UAC, and the request write
            // below shares this token. Caller cancellation also ends it.
            connCts.CancelAfter(TimeSpan.FromSeconds(30));

            await pipe.WaitForConnectionAsync(connCts.Token);

            // 5. Serialize request and send via length-framed pipe bytes
            var reqJson = JsonSerializer.Serialize(request, JsonOpts);
            var reqBytes = System.Text.Encoding.UTF8.GetBytes(reqJson);

            // This check runs after the helper has connected. Returning here disposes the pipe,
            // and the helper sees it close.
            if (reqBytes.Length > MaxPayloadBytes)
            {
                return new ElevatedHelperResponse { Success = false, Message = "Elevated helper request exceeded maximum size." };
            }

            await WriteFramedAsync(pipe, reqBytes, connCts.Token);

            // 6. Read framed response back from helper
            using var execCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The response timer starts only after the request is written. It defaults to 4
            // minutes and is independent of the 30-second connect window.
            var opTimeout = timeout ?? TimeSpan.FromMinutes(4);
            execCts.CancelAfter(opTimeout);

            var respBytes = await ReadFramedAsync(pipe, 512 * 1024, execCts.Token); // Up to 512 KB
            var respJson = System.Text.Encoding.UTF8.GetString(respBytes);

            var response = JsonSerializer.Deserialize<ElevatedHelperResponse>(respJson, JsonOpts);
            // A JSON body of literal null deserializes to null and is reported as a failure.
            if (response == null)
            {
                response = new ElevatedHelperResponse { Success = false, Message = "Elevated Helper returned an empty response." };
            }

            return response;
        }
        catch (OperationCanceledException)
        {
            // Timeouts and caller cancellation both land here and cannot be told apart in the
            // message.
            return new ElevatedHelperResponse
            {
                Success = false,
                Message = "Elevated Helper operation timed out or was cancelled."
            };
        }
        catch (Exception ex)
        {
            return new ElevatedHelperResponse
            {
                Success = false,
                Message = $"Elevated Helper communication error: {ex.Message}"
            };
        }
        finally
        {
            // This only releases the Process handle. The helper is neither awaited nor terminated.
            try { helperProc?.Dispose(); } catch { /* Ignore */ }
        }
    }

    /// <summary>
    /// A frame is a 4-byte length in machine byte order (BitConverter) followed by the payload. For
    /// example, a 300-byte payload is sent as 2C 01 00 00 plus the 300 bytes. The helper must read
    /// the same layout.
    /// </summary>
    public static async Task WriteFramedAsync(Stream stream, byte[] payload, CancellationToken ct)
    {
        var lenBytes = BitConverter.GetBytes(payload.Length);
        await stream.WriteAsync(lenBytes, ct);
        await stream.WriteAsync(payload, ct);
        // Flushing makes sure the whole frame is pushed to the pipe before this method returns.
        await stream.FlushAsync(ct);
    }

    public static async Task<byte[]> ReadFramedAsync(Stream stream, int maxBytes, CancellationToken ct)
    {
        var lenBuf = new byte[4];
        await ReadExactAsync(stream, lenBuf, ct);
        var len = BitConverter.ToInt32(lenBuf, 0);
        // Zero, negative and over-cap lengths are all rejected before the buffer is allocated.
        if (len <= 0 || len > maxBytes)
        {
            throw new InvalidOperationException($"Invalid framed payload length ({len}).");
        }

        var buf = new byte[len];
        await ReadExactAsync(stream, buf, ct);
        return buf;
    }

    private static async Task ReadExactAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            // ReadAsync may return fewer bytes than requested, so the loop runs until the buffer
            // is full.
            var read = await stream.ReadAsync(buffer.AsMemory(offset, buffer.Length - offset), ct);
            // A zero-byte read means the peer closed the pipe before the frame was complete.
            if (read == 0) throw new EndOfStreamException("Named pipe closed unexpectedly.");
            offset += read;
        }
    }
}
