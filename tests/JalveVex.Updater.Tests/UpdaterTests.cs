/*
 * Tests the updater end to end by copying its build output into a fresh temporary client folder
 * and starting it with dotnet. Meanwhile an HttpListener on a free loopback port answers each
 * request from the served dictionary. Publish fills that dictionary with file bodies and a JSON
 * manifest of sizes and SHA-256 hashes, so a test sets up the server side before calling Run. A
 * test can also edit served afterwards so a body no longer matches its published hash. Assertions
 * check exit codes, the combined console text, the files left in the client folder and whether
 * launcher.log appeared.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

// The tests start POSIX commands: the launcher stand-in (sh) and sleep.
[assembly: SupportedOSPlatform("linux")]

namespace TorveTro.Tests;

// Each test runs the built updater as its own process from a fresh client folder,
// against a download server on 127.0.0.1 that serves what the test publishes.
public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty folder, which
    /// Dispose deletes.
    /// </summary>
    private readonly string client = Directory.CreateTempSubdirectory("jalvevex-client-").FullName;
    /// <summary>
    /// Keys are URL paths without the leading slash; Publish only adds or overwrites entries, so
    /// earlier files stay served.
    /// </summary>
    private readonly Dictionary<string, byte[]> served = new();
    private readonly HttpListener listener = new();
    private readonly string manifestUrl;

    public UpdaterTests()
    {
        // Copies every build output file whose name starts with JalveVex-Updater, so the dll can
        // run from the client folder.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "JalveVex-Updater*"))
            File.Copy(file, Path.Combine(client, Path.GetFileName(file)));
        // Binding port 0 lets the OS pick a free port, which is read and released so the
        // HttpListener can claim it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string baseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        manifestUrl = baseUrl + "manifest.json";
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                // Strips the leading slash, so a request for /data/new.txt looks up
                // "data/new.txt"; unknown paths get 404.
                if (served.TryGetValue(context.Request.Url!.AbsolutePath[1..], out var body))
                    context.Response.OutputStream.Write(body);
                else
                    context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
    }

    public void Dispose()
    {
        listener.Close();
        Directory.Delete(client, recursive: true);
    }

    [Fact]
    public void UpdatesMissingAndChangedFilesThenStartsTheLauncher()
    {
        Publish(1, ("data/new.txt", "new"), ("changed.txt", "v2"), ("same.txt", "same"));
        Write("changed.txt", "v1");
        Write("same.txt", "same");
        // Dating same.txt a day back means an unchanged timestamp after the run proves the updater
        // did not rewrite it.
        var unchangedTime = DateTime.UtcNow.AddDays(-1);
        File.SetLastWriteTimeUtc(Client("same.txt"), unchangedTime);
        InstallLauncher();

        var (code, output) = Run("--no-launch", "--manifest=" + manifestUrl);
        Assert.Equal(0, code);
        // Of three published files, data/new.txt is absent and changed.txt differs, giving 1
        // missing and 1 changed.
        Assert.Contains("Files to update: 1 missing + 1 changed", output);
        Assert.Equal("new", File.ReadAllText(Client("data/new.txt")));
        Assert.Equal("v2", File.ReadAllText(Client("changed.txt")));
        Assert.Equal(unchangedTime, File.GetLastWriteTimeUtc(Client("same.txt")));
        Assert.False(LauncherStarted());

        (code, output) = Run("--manifest=" + manifestUrl);
        // Without --no-launch the second run finds nothing to fetch and then starts the launcher.
        Assert.Equal(0, code);
        Assert.Contains("Your client is up to date.", output);
        Assert.True(LauncherStarted());
    }

    [Fact]
    public void CheckReportsPendingFilesWithoutWritingThem()
    {
        Publish(1, ("data/new.txt", "new"), ("changed.txt", "v2"));
        Write("changed.txt", "v1");

        // Check mode exits 1 while files are pending and creates nothing, not even the data
        // folder.
        Assert.Equal(1, Run("--check", "--manifest=" + manifestUrl).Code);
        Assert.False(Directory.Exists(Client("data")));
        Assert.Equal("v1", File.ReadAllText(Client("changed.txt")));

        Write("data/new.txt", "new");
        Write("changed.txt", "v2");
        Assert.Equal(0, Run("--check", "--manifest=" + manifestUrl).Code);
    }

    [Fact]
    public void HelpPrintsUsageAndUnknownArgumentsAreRefused()
    {
        var (code, output) = Run("--help");
        Assert.Equal(0, code);
        Assert.Contains("JalveVex-Updater [--check] [--no-launch] [--manifest=<url>]", output);

        (code, output) = Run("--manifest", manifestUrl);
        Assert.Equal(4, code);
        Assert.Contains("Unknown argument: --manifest", output);
    }

    [Fact]
    public void FailuresStopTheUpdateWithTheirExitCodes()
    {
        // Nothing is published yet, so the manifest request gets 404 and the run exits 2.
        Assert.Equal(2, Run("--manifest=" + manifestUrl).Code);

        // A manifest with patcherVersion 2 makes the run exit 4.
        Publish(2, ("new.txt", "new"));
        Assert.Equal(4, Run("--manifest=" + manifestUrl).Code);

        Publish(1, ("../outside.txt", "new"));
        var (code, output) = Run("--manifest=" + manifestUrl);
        Assert.Equal(3, code);
        Assert.Contains("Refusing unsafe path in manifest: ../outside.txt", output);

        Publish(1, ("new.txt", "new"));
        // The manifest still carries the hash of "new", so the served body no longer matches it.
        served["new.txt"] = "tampered"u8.ToArray();
        (code, output) = Run("--manifest=" + manifestUrl);
        Assert.Equal(3, code);
        Assert.Contains("FAILED (hash mismatch)", output);
        Assert.False(File.Exists(Client("new.txt")));
    }

    [Fact]
    public void ReplaceModeWaitsForTheLauncherThenReplacesAndRestartsIt()
    {
        InstallLauncher();
        Write("JalveVex.dat", "old");
        Write("download/JalveVex.dat", "new");
        // A short sleep process plays the running launcher; its id tells the updater which process
        // to wait for.
        using var launcher = Process.Start("sleep", "1");
        string[] replace =
        [
            $"--replace-pid={launcher.Id}", $"--replace-target={Client("JalveVex.dat")}",
            $"--replace-temp={Client("download/JalveVex.dat")}", $"--replace-launch={Client("JalveVex.exe")}"
        ];

        Assert.Equal(0, Run(replace).Code);
        Assert.True(launcher.HasExited);
        Assert.Equal("new", File.ReadAllText(Client("JalveVex.dat")));
        Assert.True(LauncherStarted());

        // Leaving out --replace-launch, or giving it a relative path, is refused with exit 4.
        Assert.Equal(4, Run(replace[..3]).Code);
        Assert.Equal(4, Run([.. replace[..3], "--replace-launch=JalveVex.exe"]).Code);
        // The launcher has exited and the temp file is gone now.
        Assert.Equal(3, Run(replace).Code);
    }

    private void Publish(int patcherVersion, params (string Path, string Text)[] files)
    {
        foreach (var (rel, text) in files)
            served[rel] = Encoding.UTF8.GetBytes(text);
        // Hashes are lower-case hex SHA-256 of the bytes served at publish time, and size is their
        // byte length.
        served["manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version = "1.0.1",
            fileCount = files.Length,
            patcherVersion,
            files = files.ToDictionary(f => f.Path, f => new
            {
                size = served[f.Path].Length,
                sha256 = Convert.ToHexStringLower(SHA256.HashData(served[f.Path]))
            })
        });
    }

    private string Client(string rel) => Path.Combine(client, rel);

    private void Write(string rel, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Client(rel))!);
        File.WriteAllText(Client(rel), text);
    }

    private void InstallLauncher()
    {
        var repo = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output directory until it finds the launcher copy under stubs.
        while (!File.Exists(Path.Combine(repo.FullName, "stubs", "JalveVex.exe")))
            repo = repo.Parent!;
        File.Copy(Path.Combine(repo.FullName, "stubs", "JalveVex.exe"), Client("JalveVex.exe"));
        // Owner read, write and execute bits let the updater start the copied file as a program.
        File.SetUnixFileMode(Client("JalveVex.exe"),
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    // The launcher starts as the updater exits, so give it a moment to appear.
    private bool LauncherStarted()
    {
        // Polls up to 30 times at 100 ms, so the launcher has about three seconds to write its
        // log.
        for (int i = 0; i < 30 && !File.Exists(Client("launcher.log")); i++)
            Thread.Sleep(100);
        return File.Exists(Client("launcher.log"));
    }

    private (int Code, string Output) Run(params string[] args)
    {
        // Both output streams are captured so assertions can match text from either one.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Client("JalveVex-Updater.dll"));
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Stdout is read to its end before stderr, and the two are joined into one string.
        string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }
}
