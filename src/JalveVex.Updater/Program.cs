/*
 * Brings the client folder (the folder this executable runs from) in line with a JSON manifest
 * fetched over HTTP, or, when started with --replace-pid=, swaps a downloaded launcher file into
 * place once a given process has exited. In the update path, Main parses flags, downloads and
 * checks the manifest, hashes each listed local file with Sha256, and downloads missing or
 * differing files from the manifest URL's folder. Each download is staged under .msupdater-tmp and
 * verified before it replaces the real file. Exit codes: 0 done or up to date, 1 updates pending
 * in --check mode, 2 manifest unavailable, 3 path, download, hash or replace failure, 4 bad
 * arguments or a newer patcher required.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

// JalveVex-Updater — companion patcher for the JalveVex Launcher.
//
// Fetches the manifest (version + file list with SHA256), syncs missing/changed files
// into the client folder (its own folder), then starts JalveVex.exe and exits.

namespace TorveTro;

static class Program
{
    private const string DefaultManifestUrl
        = "https://download.example/msclient/manifest.json";
    private const string LauncherName = "JalveVex.exe";

    static int Main(string[] args)
    {
        // Replacement mode is chosen only by an argument of the form --replace-pid=value; a bare
        // --replace-pid falls through to the loop below and is rejected as unknown.
        if (HasArgument(args, "--replace-pid"))
            return ReplaceAndRestart(args);

        bool checkOnly = false, noLaunch = false;
        string manifestUrl = DefaultManifestUrl;
        foreach (var arg in args)
        {
            switch (arg)
            {
                case "--check": checkOnly = true; break;
                case "--no-launch": noLaunch = true; break;
                case "--help" or "-h":
                    Console.WriteLine("JalveVex-Updater [--check] [--no-launch] [--manifest=<url>]");
                    return 0;
                default:
                    // Any other argument ends the run with code 4 before any network access. When
                    // several --manifest= values are given, the last one wins.
                    if (arg.StartsWith("--manifest=", StringComparison.Ordinal))
                        manifestUrl = arg["--manifest=".Length..];
                    else { Console.WriteLine($"Unknown argument: {arg}"); return 4; }
                    break;
            }
        }

        string root = AppContext.BaseDirectory;
        // Keeps everything up to and including the last slash, so a manifest at
        // .../client/manifest.json gives .../client/, and each manifest key is appended to that.
        string baseUrl = manifestUrl[..(manifestUrl.LastIndexOf('/') + 1)];

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("JalveVex-Updater/1.0");

        Manifest manifest;
        try
        {
            Console.WriteLine("Checking for updates...");
            var bytes = http.GetByteArrayAsync(manifestUrl).GetAwaiter().GetResult();
            manifest = JsonSerializer.Deserialize<Manifest>(bytes,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new InvalidOperationException("empty manifest");
            Console.WriteLine($"Server version: {manifest.Version} ({manifest.FileCount} files)");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Could not fetch manifest ({manifestUrl}): {ex.Message}");
            Console.Error.WriteLine("Check your internet connection and try again.");
            return 2;
        }

        // PatcherVersion defaults to 1 when the manifest omits it, so only a manifest that
        // explicitly requires a newer updater stops here.
        if (manifest.PatcherVersion > 1)
        {
            Console.WriteLine("This updater is outdated. Please re-download the client from download.example.");
            return 4;
        }

        // Determine what needs updating: missing files and any whose hash changed.
        var missing = new List<KeyValuePair<string, FileEntry>>();
        var changed = new List<KeyValuePair<string, FileEntry>>();

        foreach (var (rel, entry) in manifest.Files)
        {
            // The check is a plain substring test, so any key containing "..", such as "a..b.dat",
            // is refused too. A single refused key stops the whole run before anything is
            // downloaded.
            if (rel.Contains("..") || Path.IsPathRooted(rel))
            {
                Console.Error.WriteLine($"Refusing unsafe path in manifest: {rel}");
                return 3;
            }
            var full = Path.Combine(root, rel);
            if (!File.Exists(full)) { missing.Add(new(rel, entry)); continue; }

            try
            {
                // Sha256 returns lowercase hex and the comparison is ordinal, so manifest hashes
                // must also be lowercase hex to count as matching. A file that cannot be read is
                // treated as changed and downloaded again.
                if (Sha256(full) != entry.Sha256) changed.Add(new(rel, entry));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"  ! could not read {rel}: {ex.Message}");
                changed.Add(new(rel, entry));
            }
        }

        // Sizes come from the manifest, not from the server responses, so this total is only as
        // accurate as the manifest entries.
        long totalDownload = missing.Concat(changed).Sum(kv => kv.Value.Size);
        Console.WriteLine($"Files to update: {missing.Count} missing + {changed.Count} changed ({FormatBytes(totalDownload)})");

        if (checkOnly)
            return (missing.Count + changed.Count) == 0 ? 0 : 1;

        if (missing.Count + changed.Count > 0)
        {
            int done = 0;
            long downloaded = 0;

            // Missing files are fetched before changed ones. The first failure returns 3 at once,
            // and files already replaced in this run stay replaced.
            foreach (var (rel, entry) in missing.Concat(changed))
            {
                done++;
                string full = Path.Combine(root, rel);
                // The staging copy mirrors the file's relative path, so entries with the same file
                // name in different folders do not collide.
                string tmp = Path.Combine(root, ".msupdater-tmp", rel);

                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                    Directory.CreateDirectory(Path.GetDirectoryName(tmp)!);

                    Console.Write($"  [{done}/{missing.Count + changed.Count}] {rel} ... ");

                    using (var stream = http.GetStreamAsync(baseUrl + rel).GetAwaiter().GetResult())
                    using (var file = File.Create(tmp))
                        stream.CopyTo(file);

                    // The file is checked after it is fully written and before it is moved, so a
                    // bad download never overwrites the existing file. The rejected copy stays
                    // under .msupdater-tmp.
                    if (Sha256(tmp) != entry.Sha256)
                    {
                        Console.WriteLine("FAILED (hash mismatch)");
                        return 3;
                    }
                    File.Move(tmp, full, overwrite: true);
                    downloaded += entry.Size;
                    Console.WriteLine("ok");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"FAILED: {ex.Message}");
                    return 3;
                }
            }
            Console.WriteLine($"Updated {missing.Count + changed.Count} files ({FormatBytes(downloaded)}).");
        }
        else
        {
            Console.WriteLine("Your client is up to date.");
        }

        // Cleanup is reached only when every file succeeded or nothing needed updating. Failures
        // are ignored, including the case where the folder was never created.
        try { Directory.Delete(Path.Combine(root, ".msupdater-tmp"), recursive: true); } catch { /* best effort */ }

        if (!noLaunch && !checkOnly)
        {
            string launcher = Path.Combine(root, LauncherName);
            // A missing launcher is skipped silently, and the run still exits with 0.
            if (File.Exists(launcher))
            {
                Console.WriteLine("Starting launcher...");
                Process.Start(new ProcessStartInfo(launcher) { WorkingDirectory = root });
            }
        }
        return 0;
    }

    private static bool HasArgument(string[] args, string name) =>
        args.Any(arg => arg.StartsWith(name + "=", StringComparison.Ordinal));

    private static int ReplaceAndRestart(string[] args)
    {
        // All four values must be present and non-blank; the process id must parse as an int and
        // every path must be fully qualified, or the method returns 4 without touching any file.
        if (!TryGetArgument(args, "--replace-pid", out string processId) ||
            !TryGetArgument(args, "--replace-target", out string target) ||
            !TryGetArgument(args, "--replace-temp", out string temp) ||
            !TryGetArgument(args, "--replace-launch", out string launch))
        {
            Console.Error.WriteLine("Replacement arguments are incomplete.");
            return 4;
        }

        if (!int.TryParse(processId, out int pid) ||
            !Path.IsPathFullyQualified(target) ||
            !Path.IsPathFullyQualified(temp) ||
            !Path.IsPathFullyQualified(launch))
        {
            Console.Error.WriteLine("Replacement arguments are invalid.");
            return 4;
        }

        try
        {
            using (var parent = Process.GetProcessById(pid))
            {
                // Waits at most 30 seconds for the process to exit. If it is still running,
                // nothing is moved and 3 is returned.
                if (!parent.WaitForExit(30_000))
                {
                    Console.Error.WriteLine("The launcher did not close in time; update cancelled.");
                    return 3;
                }
            }

            if (!File.Exists(temp))
            {
                Console.Error.WriteLine("The downloaded launcher is missing.");
                return 3;
            }

            File.Move(temp, target, overwrite: true);
            Process.Start(new ProcessStartInfo(launch)
            {
                WorkingDirectory = Path.GetDirectoryName(launch),
                UseShellExecute = true
            });
            return 0;
        }
        catch (ArgumentException)
        {
            try
            {
                if (!File.Exists(temp))
                    return 3;
                File.Move(temp, target, overwrite: true);
                Process.Start(new ProcessStartInfo(launch)
                {
                    WorkingDirectory = Path.GetDirectoryName(launch),
                    UseShellExecute = true
                });
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 3;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 3;
        }
    }

    private static bool TryGetArgument(string[] args, string name, out string value)
    {
        string prefix = name + "=";
        string? found = args.FirstOrDefault(arg => arg.StartsWith(prefix, StringComparison.Ordinal));
        // The first argument with the matching prefix is used. A value that is empty or only
        // whitespace counts as not found.
        value = found is null ? "" : found[prefix.Length..];
        return !string.IsNullOrWhiteSpace(value);
    }

    private static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        // Produces 64 lowercase hex characters, the form the manifest comparison expects.
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }

    private static string FormatBytes(long bytes)
    {
        // Thresholds are binary multiples: 1,572,864 bytes gives "1.5 MB" and 2,048 gives "2 KB".
        // KB values are rounded to whole numbers, while MB and GB keep one decimal.
        if (bytes >= 1 << 30) return $"{bytes / (double)(1 << 30):F1} GB";
        if (bytes >= 1 << 20) return $"{bytes / (double)(1 << 20):F1} MB";
        if (bytes >= 1 << 10) return $"{bytes / (double)(1 << 10):F0} KB";
        return $"{bytes} B";
    }

    /// <summary>
    /// Property matching is case-insensitive during deserialization. FileCount is only displayed,
    /// while the Files dictionary, keyed by path relative to the client folder, drives the sync.
    /// </summary>
    private sealed class Manifest
    {
        public string Version { get; set; } = "";
        public int FileCount { get; set; }
        public int PatcherVersion { get; set; } = 1;
        public Dictionary<string, FileEntry> Files { get; set; } = new();
    }

    private sealed class FileEntry
    {
        /// <summary>
        /// Size is used only for the progress totals and is never checked against the downloaded
        /// length. Sha256 is the value every local and downloaded file is compared against.
        /// </summary>
        public long Size { get; set; }
        public string Sha256 { get; set; } = "";
    }
}
