/*
 * Drives the installer end to end against a LoopbackServer on 127.0.0.1. Each test loads a
 * manifest and a package or loose files into the server's Files map, builds a config with Config,
 * then runs the silent runner, the engine directly, or a copy of the built setup executable as a
 * child process. The static constructor sets HOME, the working folder and PATH once for the whole
 * process, so shortcuts and install folders land under the temporary Root. That shared process
 * state is why the assembly attribute turns off parallel test runs.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Installer.Setup.Models;
using Installer.Setup.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Installer.Setup.Tests;

public sealed class InstallerTests : IDisposable
{
    /// <summary>
    /// A new Guid per test process keeps separate runs apart; every test writes below this folder.
    /// </summary>
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "bridanor-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts with its own server and an
    /// empty Files map and Requests list.
    /// </summary>
    private readonly LoopbackServer _server = new();

    static InstallerTests()
    {
        // A home with a desktop, the start menu under the working folder, and stubs/ (powershell.exe) on PATH, as the README's start command has them.
        var home = Path.Combine(Root, "home"); Directory.CreateDirectory(Path.Combine(home, "Desktop"));
        // .NET resolves the desktop folder from HOME on non-Windows systems, so the desktop
        // shortcut check lands under Root.
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.CurrentDirectory = Root;
        // Only the whole tree is removed, once, at process exit; per-test install folders stay
        // until then.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, true);
        // Walks up from the test binaries, one parent at a time, until it reaches a folder that
        // holds stubs.
        var repo = AppContext.BaseDirectory; while (!Directory.Exists(Path.Combine(repo, "stubs"))) repo = Path.GetDirectoryName(repo)!;
        // Prepended, not appended, so the tools in stubs are found before any of the same name
        // later on PATH.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(repo, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>
    /// Closing the listener makes the server's pending GetContextAsync throw, which ends its loop.
    /// </summary>
    public void Dispose() => _server.Dispose();

    private InstallerConfig Config(Action<InstallerConfig>? change = null)
    {
        // Plain http is allowed because the server only speaks http. Shortcuts are off so that
        // only the tests that opt in create them.
        var cfg = new InstallerConfig { ManifestUrl = _server.Url + "manifest.json", AllowInsecureHttp = true, CreateDesktopShortcut = false, CreateStartMenuShortcut = false };
        // change runs after the defaults, so it can override any of them.
        change?.Invoke(cfg); return cfg;
    }
    /// <summary>
    /// Each call gives a folder that does not exist yet, so every install starts with no earlier
    /// state.
    /// </summary>
    private static string NewPath() => Path.Combine(Root, Guid.NewGuid().ToString("N"), "BridaNor Launcher");
    /// <summary>
    /// Extra switches such as /repair or /update go after /verysilent and /path. The tests expect 0
    /// on success and 1 on a failed update.
    /// </summary>
    private static Task<int> Run(InstallerConfig cfg, string path, params string[] args) => SilentInstallerRunner.RunAsync(cfg, ["/verysilent", "/path=" + path, .. args], verySilent: true);
    /// <summary>
    /// Calls the engine directly with no-op callbacks, expects InvalidOperationException and
    /// returns its message so the caller can match the cause.
    /// </summary>
    private static async Task<string> Refused(InstallerConfig cfg) => (await Assert.ThrowsAsync<InvalidOperationException>(() =>
        new InstallerEngine(cfg).InstallAsync(NewPath(), false, false, InstallerOperation.Install, _ => { }, new Progress<double>(), new Progress<InstallProgressInfo>(), CancellationToken.None))).Message;
    private static byte[] Json(object value) => JsonSerializer.SerializeToUtf8Bytes(value);
    /// <summary>
    /// Convert.ToHexString gives uppercase hex, which is the form these manifests carry.
    /// </summary>
    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data));
    private static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var memory = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed; the archive
        // finishes writing on dispose, so ToArray has to wait until this block ends.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            foreach (var (name, text) in entries) using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(text);
        return memory.ToArray();
    }
    /// <summary>
    /// Pass sha to announce a hash other than the package's own; by default the manifest carries
    /// the real hash and length.
    /// </summary>
    private void ServePackage(byte[] zip, string? sha = null)
    {
        _server.Files["/package.zip"] = zip;
        _server.Files["/manifest.json"] = Json(new { version = "1.0.0", packageUrl = _server.Url + "package.zip", sha256 = sha ?? Sha(zip), packageSizeBytes = zip.Length });
    }

    /// <summary>
    /// Runs once with fast installation and once without.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task OnlinePackage_FromMirrors_IsCheckedInstalledAndRegistered(bool fastInstallation)
    {
        var zip = Zip(("BridaNor-Launcher.exe", "launcher"), ("cstrike/config.cfg", "cfg"));
        _server.Files["/mirror/package.zip"] = zip;
        // Nothing is served at packageUrl, so the download has to move on to the mirror base URL,
        // where package.zip is served.
        _server.Files["/m/manifest.json"] = Json(new { version = "2.0.0", packageUrl = _server.Url + "gone/package.zip", mirrors = new[] { _server.Url + "mirror/" }, sha256 = Sha(zip), packageSizeBytes = zip.Length });
        // The main manifest URL gets a 404, so the manifest has to come from the mirror list. This
        // is the only test that asks for both shortcuts.
        var cfg = Config(c => { c.FastInstallation = fastInstallation; c.ManifestUrl = _server.Url + "gone.json"; c.ManifestMirrorUrls = [_server.Url + "m/manifest.json"]; c.CreateDesktopShortcut = c.CreateStartMenuShortcut = true; });
        var path = NewPath();

        Assert.Equal(0, await Run(cfg, path));

        Assert.Equal("cfg", File.ReadAllText(Path.Combine(path, "cstrike", "config.cfg")));
        // The installed state records the version taken from the mirror manifest.
        Assert.Equal("2.0.0", new InstallerEngine(cfg).ReadInstalledState(path)!.Version);
        Assert.True(File.Exists(Path.Combine(path, "BridaNor-Uninstall.exe")));
        // uninstall.ini is read as UTF-16. It must list the subkey of the default registry entry,
        // as checked in the registry test.
        Assert.Contains(@"Reg0SubKey=SOFTWARE\Valve\Steam", File.ReadAllText(Path.Combine(path, "uninstall.ini"), Encoding.Unicode));
        Assert.Equal(path, InstallRegistrationService.GetRegisteredInstallLocation(cfg));
        Assert.True(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Jogar Counter-Strike 1.6.lnk")));
        // The start menu folder resolves under the working folder, which is Root.
        Assert.True(File.Exists(Path.Combine(Root, "BridaNor", "Jogar Counter-Strike 1.6.lnk")));
    }

    [Fact]
    public async Task FileManifest_InstallsEachFile_ThenRepairFetchesOnlyTheDamagedOne()
    {
        var files = new Dictionary<string, string> { ["BridaNor-Launcher.exe"] = "launcher", ["cstrike/maps/de_dust2.bsp"] = "dust2", ["cstrike/config.cfg"] = "cfg" };
        foreach (var (name, text) in files) _server.Files["/files/" + name] = Encoding.UTF8.GetBytes(text);
        // Each file is fetched from baseUrl plus its path and checked against its own hash and
        // size.
        _server.Files["/manifest.json"] = Json(new { version = "3.0.0", baseUrl = _server.Url + "files/", files = files.Select(f => new { path = f.Key, sha256 = Sha(Encoding.UTF8.GetBytes(f.Value)), size = f.Value.Length }) });
        var cfg = Config(); var path = NewPath();
        Assert.Equal(0, await Run(cfg, path));
        // Damages one of the three files after a good install.
        File.WriteAllText(Path.Combine(path, "cstrike", "config.cfg"), "bad");

        // Repair preflight compares the files on disk with the manifest: 1 of 3 needs a download,
        // and it reads back the earlier install and its version.
        var plan = await new InstallerEngine(cfg).PreflightAsync(path, InstallerOperation.Repair, CancellationToken.None);
        Assert.Equal((1, 3, true, "3.0.0"), (plan.FilesToDownload, plan.TotalFiles, plan.ExistingInstallDetected, plan.InstalledVersion));
        // Cleared so the log below covers only the repair run.
        _server.Requests.Clear();
        Assert.Equal(0, await Run(cfg, path, "/repair"));

        // The manifest and the damaged file only, in that order. The two intact files are not
        // fetched again, and no entry carries a Range header.
        Assert.Equal(["/manifest.json", "/files/cstrike/config.cfg"], _server.Requests);
        Assert.Equal("cfg", File.ReadAllText(Path.Combine(path, "cstrike", "config.cfg")));
    }

    [Fact]
    public async Task EmbeddedPackage_AttachedToTheSetupExecutable_IsInstalled()
    {
        var setup = Path.Combine(Root, "setup-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(setup);
        // Copies the built setup files, but not the test assembly, into a fresh folder, so
        // appending the payload leaves the shared build output untouched.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "Installer.Setup*").Select(Path.GetFileName).Where(f => !f!.Contains("Tests"))) File.Copy(Path.Combine(AppContext.BaseDirectory, file!), Path.Combine(setup, file!));
        var zip = Zip(("BridaNor-Launcher.exe", "launcher"));
        // The config beside the executable switches to embedded mode and gives the payload's hash
        // and size.
        File.WriteAllBytes(Path.Combine(setup, "installer-config.json"), Json(new { PackageMode = "Embedded", EmbeddedPackageSha256 = Sha(zip), EmbeddedPackageSizeBytes = zip.Length, CreateDesktopShortcut = false, CreateStartMenuShortcut = false }));
        // Appends the zip, then its length as 16 zero-padded digits and a marker. A zip of 130
        // bytes gets the trailer "0000000000000130" followed by the marker.
        using (var exe = new FileStream(Path.Combine(setup, "Installer.Setup"), FileMode.Append)) { exe.Write(zip); exe.Write(Encoding.ASCII.GetBytes(zip.Length.ToString("D16") + "BRIDANOR-PAYLOAD")); }
        var path = NewPath();

        // A real child process is needed because the payload sits in the executable's own file; it
        // inherits the HOME and PATH set above.
        using var process = Process.Start(new ProcessStartInfo(Path.Combine(setup, "Installer.Setup"), ["/verysilent", "/path=" + path]))!;
        await process.WaitForExitAsync();

        Assert.Equal(0, process.ExitCode);
        Assert.Equal("launcher", File.ReadAllText(Path.Combine(path, "BridaNor-Launcher.exe")));
        // An embedded install records "embedded" in place of a manifest URL.
        Assert.Equal("embedded", new InstallerEngine(new()).ReadInstalledState(path)!.ManifestUrl);
    }

    [Fact]
    public async Task Refusals_NameTheirCause()
    {
        var launcher = ("BridaNor-Launcher.exe", "launcher");
        // Each ServePackage call replaces the one before, so each check sees only its own package.
        ServePackage(Zip(launcher), sha: new string('0', 64));
        Assert.Contains("SHA-256 do pacote não confere", await Refused(Config()));
        // An entry whose name climbs out of the install folder.
        ServePackage(Zip(launcher, ("../escaped.txt", "x")));
        Assert.Contains("caminho inválido", await Refused(Config()));
        // A package that lacks the main launcher executable.
        ServePackage(Zip(("readme.txt", "x")));
        Assert.Contains("executável principal", await Refused(Config()));
        ServePackage(Zip(launcher));
        Assert.Contains("AllowInsecureHttp", await Refused(Config(c => c.AllowInsecureHttp = false)));
        // The protected list names the test host's own process, which is always running during the
        // test.
        Assert.Contains("Feche o jogo", await Refused(Config(c => c.ProtectedProcesses = [Process.GetCurrentProcess().ProcessName + ".exe"])));
        // The disk space check fails first here. Without the huge size, the next line reaches the
        // check for the missing payload, which the test host's executable does not carry.
        Assert.Contains("Espaço em disco insuficiente", await Refused(Config(c => { c.PackageMode = "Embedded"; c.EmbeddedPackageSizeBytes = long.MaxValue / 4; })));
        Assert.Contains("não contém um pacote incorporado", await Refused(Config(c => c.PackageMode = "Embedded")));
        // The file climbing out of files/ is served, so only the path check can refuse the entry.
        _server.Files["/escaped.txt"] = [(byte)'x'];
        _server.Files["/manifest.json"] = Json(new { baseUrl = _server.Url + "files/", files = new[] { new { path = "../escaped.txt", sha256 = Sha([(byte)'x']), size = 1 } } });
        Assert.Contains("Caminho inválido no manifest", await Refused(Config()));
        // A hash with separators still names a file inside the cache: the file beside the cache is left alone.
        var hash = "../" + new string('a', 61); var beside = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BridaNor", "Cache", hash[3..]);
        File.WriteAllText(beside + ".zip", "keep"); File.WriteAllText(beside + ".bin", "keep");
        ServePackage(Zip(launcher), sha: hash);
        // The same bad hash given for a whole package is reported as a mismatch.
        Assert.Contains("SHA-256 do pacote não confere", await Refused(Config()));
        _server.Files["/manifest.json"] = Json(new { baseUrl = _server.Url, files = new[] { new { path = "escaped.txt", sha256 = hash, size = 1 } } });
        // Given for a single file, it is reported as an invalid hash.
        Assert.Contains("SHA-256 inválido no arquivo", await Refused(Config()));
        Assert.Equal(["keep", "keep"], new[] { beside + ".zip", beside + ".bin" }.Select(File.ReadAllText));
        // These files live outside Root, so the exit cleanup would not remove them.
        File.Delete(beside + ".zip"); File.Delete(beside + ".bin");
    }

    [Fact]
    public async Task SafeMode_Failure_RollsBackWhatItReplacedAndCreated()
    {
        var path = NewPath();
        ServePackage(Zip(("BridaNor-Launcher.exe", "old")));
        Assert.Equal(0, await Run(Config(), path));
        // A folder sits where the update wants to write the file sub/blocked.txt, so the update
        // fails partway through.
        Directory.CreateDirectory(Path.Combine(path, "sub", "blocked.txt"));
        ServePackage(Zip(("BridaNor-Launcher.exe", "new"), ("added.txt", "x"), ("sub/blocked.txt", "x")));

        // Safe mode, with FastInstallation off; /update exits with 1.
        Assert.Equal(1, await Run(Config(c => c.FastInstallation = false), path, "/update"));

        // The replaced launcher is back to its old content, and the file the update created is
        // gone.
        Assert.Equal("old", File.ReadAllText(Path.Combine(path, "BridaNor-Launcher.exe")));
        Assert.False(File.Exists(Path.Combine(path, "added.txt")));
    }

    [Fact]
    public async Task Download_FallsBackToTheNextUrl_ResumesWithRange_AndStartsOverOn200()
    {
        var body = Encoding.ASCII.GetBytes("0123456789abcdefghij");
        _server.Files["/file.bin"] = body;
        var target = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        using var downloader = new DownloadService(allowInsecureHttp: true, hasExplicitDownloadSources: false);

        // 8 of the 20 bytes are already on disk.
        File.WriteAllBytes(target, body[..8]);
        // The first URL returns 404. The second is asked for "bytes=8-" and answers 206 with the
        // other 12 bytes.
        await downloader.DownloadFileResumableAsync([_server.Url + "gone.bin", _server.Url + "file.bin"], target, body.Length, null, CancellationToken.None);
        Assert.Equal(body, File.ReadAllBytes(target));
        Assert.Contains("/file.bin bytes=8-", _server.Requests);

        // With Range ignored, the server sends all 20 bytes with a 200. The downloader must start
        // over; appending would leave 28 bytes.
        File.WriteAllBytes(target, body[..8]); _server.IgnoreRange = true;
        await downloader.DownloadFileResumableAsync([_server.Url + "file.bin"], target, body.Length, null, CancellationToken.None);
        Assert.Equal(body, File.ReadAllBytes(target));
    }

    [Fact]
    public async Task Manifest_WithoutPackage_IsUsableOnlyWithExplicitSources_ElseEachFailureIsNamed()
    {
        // A manifest holding only a version: no package and no file list.
        _server.Files["/bare.json"] = Json(new { version = "1.0.0" });
        string[] urls = [_server.Url + "gone.json", _server.Url + "bare.json"];
        using (var downloader = new DownloadService(true, hasExplicitDownloadSources: false))
        {
            // Without explicit sources, the 404 and the bare manifest both fail, and the message
            // names each URL.
            var message = (await Assert.ThrowsAsync<InvalidOperationException>(() => downloader.GetManifestAsync(urls, CancellationToken.None))).Message;
            Assert.All(urls, url => Assert.Contains(url, message));
        }
        using (var downloader = new DownloadService(true, hasExplicitDownloadSources: true))
            Assert.Equal(urls[1], (await downloader.GetManifestAsync(urls, CancellationToken.None)).SourceUrl);
    }

    [Fact]
    public void RegistryEntries_FollowTheConfig_AndSubKeysAreStoredWithoutHive()
    {
        Assert.Empty(BridaNorRegistryService.GetEntries(new InstallerConfig { WriteBridaNorRegistry = false }));
        // The default config yields exactly one entry.
        var single = Assert.Single(BridaNorRegistryService.GetEntries(new InstallerConfig()));
        Assert.Equal(("HKCU", @"SOFTWARE\Valve\Steam", "Cstrike", "String"), (single.Hive, single.SubKey, single.ValueName, single.ValueKind));
        var listed = new RegistryEntry { Hive = "HKLM", SubKey = "SOFTWARE/BridaNor", ValueName = "Path" };
        // A configured list is returned as given, forward slashes and all.
        Assert.Equal([listed], BridaNorRegistryService.GetEntries(new InstallerConfig { RegistryEntries = [listed] }));
        // The hive prefix is dropped, / becomes \, and the trailing separator is trimmed.
        Assert.Equal(@"SOFTWARE\Valve\Steam", BridaNorRegistryService.NormalizeSubKeyForConfig(@"HKEY_CURRENT_USER/SOFTWARE/Valve/Steam\"));
    }
}
