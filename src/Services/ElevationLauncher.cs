/*
 * Runs the app's own executable elevated with an apply-protection flag and a fresh temp file path,
 * waits for it to exit, then parses key=value lines from that file into the result. The temp file
 * is the only channel back from the elevated process, and it is deleted after launch on every
 * return path. A declined UAC prompt (Win32 error 1223) gets its own message, separate from other
 * launch failures.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace Tormetec.App.Services;

/// <summary>
/// Spawns an elevated copy of the app to apply protection, since that requires
/// Administrator. One UAC prompt per activation.
/// </summary>
internal static class ElevationLauncher
{
    /// <summary>
    /// Reports each part (network, hosts file, browser DoH) and whether all of
    /// them succeeded.
    /// </summary>
    public static ElevationResult RunApplyProtection()
    {
        // The GUID's N format is 32 hex digits with no hyphens, so each call gets its own file
        // name.
        var result = Path.Combine(Path.GetTempPath(), $"tormetec-apply-{Guid.NewGuid():N}.txt");
        var exe = Environment.ProcessPath
            ?? throw new InvalidOperationException("Cannot resolve own exe path");
        // The runas verb requests elevation and needs UseShellExecute set to true; the path is
        // quoted because the temp directory may contain spaces.
        var psi = new ProcessStartInfo
        {
            FileName = exe,
            Arguments = $"--apply-protection \"{result}\"",
            UseShellExecute = true,
            Verb = "runas",
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };

        try
        {
            using var process = Process.Start(psi);
            if (process == null)
                return new ElevationResult(false, false, false, false, "Não foi possível aplicar a proteção. Tente novamente.");
            // Blocks until the elevated process exits, so the result file is complete before it is
            // read.
            process.WaitForExit();
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // User declined the UAC prompt — not an error.
            TryDelete(result);
            return new ElevationResult(false, false, false, false, "Você precisa aceitar o aviso de Controle de Conta de Usuário (UAC) para ativar a proteção.");
        }
        catch (Exception ex)
        {
            TryDelete(result);
            return new ElevationResult(false, false, false, false, $"Não foi possível aplicar a proteção. Tente novamente. ({ex.Message})");
        }

        // All flags start false, so a missing or unreadable file, or an absent key, counts as
        // failure.
        var networkOk = false;
        var hostsOk = false;
        var browserDohOk = false;
        string? error = null;
        try
        {
            if (File.Exists(result))
            {
                foreach (var raw in File.ReadAllLines(result))
                {
                    // A repeated key overwrites the earlier value; "network=ok" yields true, while
                    // "network=failed" yields false.
                    if (raw.StartsWith("network=", StringComparison.Ordinal))
                        networkOk = raw.EndsWith("=ok");
                    else if (raw.StartsWith("hosts=", StringComparison.Ordinal))
                        hostsOk = raw.EndsWith("=ok");
                    else if (raw.StartsWith("browserdoh=", StringComparison.Ordinal))
                        browserDohOk = raw.EndsWith("=ok");
                    else if (raw.StartsWith("error=", StringComparison.Ordinal))
                        error = raw["error=".Length..];
                }
            }
        }
        catch
        {
            // Fall through to not-ok.
        }
        finally
        {
            TryDelete(result);
        }

        // Overall success needs all three parts; with network=ok and hosts=ok but no browserdoh
        // line, success and browserDohOk are both false.
        return new ElevationResult(networkOk && hostsOk && browserDohOk, networkOk, hostsOk, browserDohOk, error);
    }

    private static void TryDelete(string path)
    {
        // Exceptions are swallowed so that cleanup cannot change the result being returned.
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* best effort */ }
    }
}
