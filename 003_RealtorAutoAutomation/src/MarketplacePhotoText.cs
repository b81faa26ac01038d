using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace RealtorAuto.Automation;

/// <summary>Runs the Windows text-layer reader once per complete photo batch and input file version.</summary>
internal static class MarketplacePhotoText
{
    private static readonly ConcurrentDictionary<(string, long, long), string> Cache = new();
    public static async Task<string> ReadAsync(string[] paths, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows() || paths.Length == 0) return "";
        ct.ThrowIfCancellationRequested();
        var keys = paths.Where(File.Exists).Distinct().Select(path => new FileInfo(path))
            .Select(f => (f.FullName, f.Length, f.LastWriteTimeUtc.Ticks)).ToArray();
        var pending = keys.Where(k => !Cache.ContainsKey(k)).ToArray();
        if (pending.Length == 0) return Assemble(keys);
        var executable = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
        if (!File.Exists(executable)) return "";
        await using var resource = typeof(MarketplacePhotoText).Assembly
            .GetManifestResourceStream(typeof(MarketplacePhotoText), "MarketplacePhotoText.ps1")!;
        using var reader = new StreamReader(resource);
        var payload = Convert.ToBase64String(Encoding.Unicode.GetBytes(await reader.ReadToEndAsync(ct)));
        var start = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var value in new[] { "-NoProfile", "-NonInteractive", "-EncodedCommand", payload })
            start.ArgumentList.Add(value);
        using var process = Process.Start(start)!;
        try
        {
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(TimeSpan.FromSeconds(15 + 5 * paths.Length));
            try
            {
                var errors = process.StandardError.ReadToEndAsync(limit.Token);
                var output = process.StandardOutput.ReadToEndAsync(limit.Token);
                await process.StandardInput.WriteLineAsync(Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(pending.Select(k => k.FullName))));
                process.StandardInput.Close();   // End the whole batch without starting a second reader process.
                await process.WaitForExitAsync(limit.Token);
                await errors;
                var lines = (await output).Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
                if (process.ExitCode == 0 && lines.Length == pending.Length)
                {
                    if (Cache.Count > 4096) Cache.Clear();
                    for (var i = 0; i < lines.Length; i++)
                        if (lines[i].StartsWith('+')) Cache[pending[i]] = Encoding.UTF8.GetString(Convert.FromBase64String(lines[i][1..]));
                }
                return Assemble(keys);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return "";
            }
            catch (IOException)
            {
                ct.ThrowIfCancellationRequested();
                return "";
            }
        }
        finally { if (!process.HasExited) process.Kill(entireProcessTree: true); }
    }
    private static string Assemble((string, long, long)[] keys) => string.Join("\n\n", keys.Select(k => Cache.GetValueOrDefault(k, "")));
}
