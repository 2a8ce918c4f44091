/*
 * Installs, repairs, updates or reinstalls a product from one of three payload sources: a package
 * appended to the setup itself, a single zip named by a downloaded manifest, or a manifest that
 * lists individual files with SHA-256 hashes. InstallAsync drives the work. It reruns
 * PreflightAsync (running-process check, manifest, required-file plan, disk estimate), fills a
 * target folder through one of three prepare paths, applies a staged copy with backup when
 * rollback is chosen, then writes the state file, uninstaller, shortcuts and registration. Every
 * method reads the one config object and writes to the shared log. The state file written at the
 * end is what ReadInstalledState and ExistingInstallDetected read on later runs.
 */
using System.IO;
using System.Text.Json;
using System.Net.Http;
using Installer.Setup.Models;

namespace Installer.Setup.Services;

/// <summary>
/// Installation engine.
/// Supports embedded packages, single-package HTTP manifests and per-file manifests.
/// </summary>
public sealed class InstallerEngine
{
    private readonly InstallerConfig _cfg;
    private readonly InstallLogService _log;

    /// <summary>
    /// When no log service is supplied a new one is created, so _log is never null and LogPath
    /// always has a value.
    /// </summary>
    public InstallerEngine(InstallerConfig cfg, InstallLogService? log = null) { _cfg = cfg; _log = log ?? new(); }
    public string LogPath => _log.LogPath;
    /// <summary>
    /// Both "Embedded" and "Offline" mean the payload comes from inside the setup, compared
    /// ignoring case; any other value, null included, takes the downloaded-manifest path.
    /// </summary>
    public bool UsesEmbeddedPackage => string.Equals(_cfg.PackageMode, "Embedded", StringComparison.OrdinalIgnoreCase) || string.Equals(_cfg.PackageMode, "Offline", StringComparison.OrdinalIgnoreCase);

    public string DefaultInstallPath
    {
        get
        {
            // Precedence: the configured path, trimmed and with environment variables expanded;
            // otherwise Program Files for all-user installs or LocalApplicationData per user, each
            // joined with InstallFolderName. Either result goes through NormalizeInstallPath.
            var configured = !string.IsNullOrWhiteSpace(_cfg.DefaultInstallPath)
                ? Environment.ExpandEnvironmentVariables(_cfg.DefaultInstallPath.Trim())
                : _cfg.InstallForAllUsers
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), _cfg.InstallFolderName)
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), _cfg.InstallFolderName);
            return NormalizeInstallPath(configured);
        }
    }

    public string NormalizeInstallPath(string? path)
    {
        // Whitespace and surrounding double quotes are stripped before expansion, so a pasted
        // quoted path works; null is treated as empty.
        var normalized = Environment.ExpandEnvironmentVariables((path ?? "").Trim().Trim('"'));
        // Blank input maps to the scope default, because GetFullPath would throw on an empty
        // string.
        if (string.IsNullOrWhiteSpace(normalized)) return DefaultInstallPathFallback();
        // If GetFullPath rejects the path, the expanded text is returned as is, skipping separator
        // trimming and the fixed-parent adjustment below.
        try { normalized = Path.GetFullPath(normalized); }
        catch { return normalized; }
        // Trailing separators are removed so the suffix test below sees exactly what follows the
        // parent folder name.
        normalized = Path.TrimEndingDirectorySeparator(normalized);

        // The adjustment applies only when the subtitle contains this title text, compared
        // ignoring case.
        if ((_cfg.ProductSubtitle ?? "").Contains("Counter-Strike 1.6", StringComparison.OrdinalIgnoreCase))
        {
            const string legacyParent = @"C:\BridaNor\Counter-Strike 1.6";
            // A path that is the fixed parent followed directly by digits collapses to the parent:
            // parent + "2" becomes parent, while parent + "\data" or parent + "x" is kept because
            // the suffix is not all digits, and the bare parent is kept because its suffix is
            // empty.
            if (normalized.StartsWith(legacyParent, StringComparison.OrdinalIgnoreCase))
            {
                var suffix = normalized[legacyParent.Length..];
                if (suffix.Length > 0 && suffix.All(char.IsDigit)) normalized = legacyParent;
            }
        }
        return normalized;
    }

    /// <summary>
    /// Mirrors the unconfigured branch of DefaultInstallPath and ignores the configured
    /// DefaultInstallPath, so blank input never resolves to the configured folder.
    /// </summary>
    private string DefaultInstallPathFallback()
    {
        if (!_cfg.InstallForAllUsers)
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), _cfg.InstallFolderName);

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), _cfg.InstallFolderName);
    }

    public InstallState? ReadInstalledState(string installPath)
    {
        try
        {
            var statePath = Path.Combine(installPath, "installer-state.json");
            if (!File.Exists(statePath)) return null;
            // Property names match ignoring case. A missing folder, unreadable file or malformed
            // JSON all end in null, so callers treat a broken state file like no state at all.
            return JsonSerializer.Deserialize<InstallState>(File.ReadAllText(statePath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch { return null; }
    }

    /// <summary>
    /// True when a primary package URL or at least one nonblank mirror is configured; it is passed
    /// to every DownloadService, and it makes both URL resolvers ignore the URLs listed in the
    /// manifest.
    /// </summary>
    private bool HasExplicitDownloadSources => !string.IsNullOrWhiteSpace(_cfg.PackageDownloadUrl) || _cfg.PackageMirrorUrls.Any(x => !string.IsNullOrWhiteSpace(x));

    /// <summary>
    /// Either signal is enough: the main executable alone, or a readable state file alone, counts
    /// as an existing install.
    /// </summary>
    public bool ExistingInstallDetected(string installPath)
        => File.Exists(Path.Combine(installPath, _cfg.MainExecutable)) || ReadInstalledState(installPath) is not null;

    /// <summary>
    /// Rollback (staging plus backup) is used whenever fast installation is off. In fast mode only
    /// non-Install operations with BackupBeforeMaintenance set use it: fast + Update + backup gives
    /// true, fast + Install gives false.
    /// </summary>
    private bool ShouldUseRollback(InstallerOperation operation)
    {
        if (!_cfg.FastInstallation) return true;
        return operation != InstallerOperation.Install && _cfg.BackupBeforeMaintenance;
    }

    public async Task<PreflightResult> PreflightAsync(string installPath, InstallerOperation operation, CancellationToken ct)
    {
        _log.Write($"Preflight: operação={operation}, destino={installPath}");

        // Stops before any network or disk work while a protected process is running; the message
        // lists those processes and asks the user to retry.
        var running = ProcessGuardService.GetRunning(_cfg.ProtectedProcesses);
        if (running.Count > 0)
            throw new InvalidOperationException("Feche o jogo antes de continuar: " + string.Join(", ", running) + ". Depois clique em Tentar novamente.");

        RemoteManifest manifest;
        if (UsesEmbeddedPackage)
        {
            // A synthetic manifest built from config lets later code treat every mode through one
            // RemoteManifest; the placeholder URL is never fetched because InstallAsync checks
            // UsesEmbeddedPackage before the manifest branches.
            manifest = new RemoteManifest
            {
                Version = _cfg.Version,
                PackageUrl = "embedded://offline-package.zip",
                Sha256 = _cfg.EmbeddedPackageSha256,
                PackageSizeBytes = _cfg.EmbeddedPackageSizeBytes,
                ReleaseNotes = "Pacote incorporado ao Setup"
            };
        }
        else
        {
            // Candidates are the configured manifest URL followed by the manifest mirrors; the
            // downloader is disposed when this block ends.
            using var downloader = new DownloadService(_cfg.AllowInsecureHttp, HasExplicitDownloadSources);
            manifest = await downloader.GetManifestAsync(GetManifestUrls(), ct);
        }

        var existing = ExistingInstallDetected(installPath);
        var installed = ReadInstalledState(installPath);
        // Verifies files during preflight so the UI can show the real plan.
        var required = manifest.IsFileManifest
            ? await DetermineRequiredFilesAsync(manifest, installPath, operation, ct)
            : new List<ManifestFile>();

        // A zip package always counts as a plan of one file.
        var filesToDownload = manifest.IsFileManifest ? required.Count : 1;
        var totalFiles = manifest.IsFileManifest ? manifest.Files.Count : 1;
        // Sizes are clamped at zero so a negative declared size cannot shrink the total.
        var neededBytes = manifest.IsFileManifest
            ? required.Sum(f => Math.Max(0L, f.Size))
            : (UsesEmbeddedPackage ? _cfg.EmbeddedPackageSizeBytes : Math.Max(0L, manifest.PackageSizeBytes));

        var rollback = ShouldUseRollback(operation);
        // Fresh embedded installs get a larger margin because the same payload is stored once
        // in the setup and again while extracting. Rollback also keeps a staging+backup copy.
        long requiredSpace;
        // Worked numbers for 1 GB needed: embedded with unknown uncompressed size gives 2 + 1 + 2
        // GB + 256 MB with rollback, or 3 GB + 128 MB without; file manifest gives 2.25 GB + 256
        // MB or 1 GB + 128 MB; single zip gives 3.2 GB + 256 MB or 2.2 GB + 128 MB.
        if (UsesEmbeddedPackage)
        {
            // When the uncompressed size is not configured (zero or below), it is estimated as
            // twice the compressed size.
            var extractedBytes = _cfg.EmbeddedUncompressedSizeBytes > 0
                ? _cfg.EmbeddedUncompressedSizeBytes
                : neededBytes * 2;
            requiredSpace = rollback
                ? extractedBytes + neededBytes + Math.Max(extractedBytes, neededBytes) + 256L * 1024 * 1024
                : extractedBytes + neededBytes + 128L * 1024 * 1024;
        }
        else if (manifest.IsFileManifest)
        {
            requiredSpace = rollback
                ? (long)(neededBytes * 2.25) + 256L * 1024 * 1024
                : neededBytes + 128L * 1024 * 1024;
        }
        else
        {
            requiredSpace = rollback
                ? (long)(neededBytes * 3.2) + 256L * 1024 * 1024
                : (long)(neededBytes * 2.2) + 128L * 1024 * 1024;
        }
        var available = DiskSpaceService.GetAvailableBytes(installPath);
        // The 256 MB floor covers small plans, such as a fast-mode file manifest with nothing to
        // download, which would otherwise need only 128 MB.
        var result = new PreflightResult
        {
            Manifest = manifest,
            RequiredBytes = Math.Max(requiredSpace, 256L * 1024 * 1024),
            AvailableBytes = available,
            FilesToDownload = filesToDownload,
            TotalFiles = totalFiles,
            ExistingInstallDetected = existing,
            InstalledVersion = installed?.Version ?? ""
        };
        _log.Write($"Preflight: versão remota={manifest.Version}, arquivos={filesToDownload}/{totalFiles}, necessário={result.RequiredBytes}, disponível={available}");
        return result;
    }

    public async Task<RemoteManifest> InstallAsync(string installPath, bool desktopShortcut, bool startMenuShortcut, InstallerOperation operation, Action<string> status, IProgress<double> overallProgress, IProgress<InstallProgressInfo> detailedProgress, CancellationToken ct)
    {
        // The parent of the install folder must exist because the temporary root is created beside
        // the install folder.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(installPath)) ?? installPath);

        // Preflight runs again here, so the process check, manifest fetch and file hashing are
        // repeated even if the UI already ran them.
        var preflight = await PreflightAsync(installPath, operation, ct);
        if (!preflight.HasEnoughSpace)
            throw new InvalidOperationException($"Espaço em disco insuficiente. Necessário: {FormatBytes(preflight.RequiredBytes)}. Disponível: {FormatBytes(preflight.AvailableBytes)}.");

        // A fresh GUID gives each run its own temporary root; the finally block deletes it
        // whatever the outcome.
        var tempRoot = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(installPath)) ?? Path.GetTempPath(), ".BridaNorInstaller-" + Guid.NewGuid().ToString("N"));
        var staging = Path.Combine(tempRoot, "staging");
        var backup = Path.Combine(tempRoot, "backup");
        var zipPath = Path.Combine(tempRoot, "package.zip");
        var useRollback = ShouldUseRollback(operation);
        // With rollback, files go to staging and are applied afterwards; in fast mode they are
        // written straight into installPath, so an error midway leaves whatever was already
        // written.
        var targetRoot = useRollback ? staging : installPath;
        Directory.CreateDirectory(targetRoot);
        _log.Write("Início da instalação/maintenance. Temp=" + tempRoot + "; modo=" + (useRollback ? "seguro/rollback" : "rápido/direto"));

        // The transaction stays null until ApplyDirectoryAsync returns one, so RollbackAsync runs
        // only for errors raised after that point.
        InstallTransaction? transaction = null;
        try
        {
            var manifest = preflight.Manifest;

            if (UsesEmbeddedPackage)
            {
                status("Preparando arquivos incluídos no instalador...");
                // Progress bands: payload extraction 3–40%, unzip 45–80%; the other branches fill
                // roughly 5–80%, applying ends at 90%, finishing reaches 100%.
                overallProgress.Report(0.03);
                var progress = new Progress<(long Bytes, long Total, double BytesPerSecond)>(p =>
                {
                    detailedProgress.Report(new InstallProgressInfo { Phase = "Preparando", CurrentFile = "Pacote interno", FileIndex = 1, FileCount = 1, ReceivedBytes = p.Bytes, TotalBytes = p.Total, BytesPerSecond = p.BytesPerSecond });
                    // The product is a double, so no integer division occurs: halfway through the
                    // payload reports 0.03 + 0.37 × 0.5 = 0.215.
                    if (p.Total > 0) overallProgress.Report(0.03 + (0.37 * p.Bytes / p.Total));
                });
                await EmbeddedPackageService.ExtractAttachedPayloadToFileAsync(zipPath, progress, ct);
                await VerifyLegacyPackageAsync(manifest, zipPath, status, ct);

                status(useRollback ? "Descompactando arquivos para área segura..." : "Descompactando diretamente para o jogo...");
                await ZipService.ExtractSafeAsync(zipPath, targetRoot, new Progress<double>(p => overallProgress.Report(0.45 + (0.35 * p))), ct);
            }
            else if (manifest.IsFileManifest)
            {
                await PrepareSmartManifestStagingAsync(manifest, installPath, targetRoot, operation, status, overallProgress, detailedProgress, ct);
            }
            else
            {
                await PrepareLegacyOnlineStagingAsync(manifest, targetRoot, zipPath, status, overallProgress, detailedProgress, ct);
            }

            var stagedMainExecutable = Path.Combine(targetRoot, _cfg.MainExecutable);
            var installedMainExecutable = Path.Combine(installPath, _cfg.MainExecutable);
            // The executable may be staged or already installed, because a file manifest stages
            // only changed files; with neither present nothing is applied.
            if (!File.Exists(stagedMainExecutable) && !File.Exists(installedMainExecutable))
                throw new InvalidOperationException("O executável principal '" + _cfg.MainExecutable + "' não foi encontrado no pacote nem na instalação existente.");

            if (useRollback)
            {
                status("Aplicando arquivos com proteção de rollback...");
                _log.Write("Aplicando staging com rollback.");
                transaction = await TransactionalInstallService.ApplyDirectoryAsync(staging, installPath, backup, _log.Write, ct);
            }
            else
            {
                status("Arquivos instalados diretamente (modo rápido)...");
                _log.Write("Modo rápido: staging/backup completo ignorados.");
            }

            overallProgress.Report(0.90);
            // Checked again after applying, since in rollback mode the staged copy is what was
            // verified above.
            var mainExe = Path.Combine(installPath, _cfg.MainExecutable);
            if (!File.Exists(mainExe))
                throw new InvalidOperationException("A validação final falhou: executável principal ausente após a instalação.");

            // Registry entries are computed first because the uninstaller setup receives them.
            var registryEntries = BridaNorRegistryService.GetEntries(_cfg);
            status("Preparando desinstalador leve...");
            var uninstaller = await NativeUninstallerService.InstallAsync(_cfg, installPath, registryEntries, ct);

            var state = new InstallState
            {
                ProductName = _cfg.ProductName,
                Version = manifest.Version,
                ManifestUrl = UsesEmbeddedPackage ? "embedded" : _cfg.ManifestUrl,
                MainExecutable = _cfg.MainExecutable,
                InstallPath = installPath,
                InstalledAtUtc = DateTime.UtcNow
            };
            // Written only after files and the executable check succeed; later runs read it for
            // detection and the installed version.
            await File.WriteAllTextAsync(Path.Combine(installPath, "installer-state.json"), JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }), ct);

            // A blank configured name falls back to a fixed shortcut name.
            var shortcutName = string.IsNullOrWhiteSpace(_cfg.ShortcutName) ? "Jogar Counter-Strike 1.6" : _cfg.ShortcutName.Trim();
            // When no icon is installed (null result), the main executable supplies the shortcut
            // icon.
            var shortcutIcon = await ShortcutIconService.InstallIfIncludedAsync(_cfg.ShortcutIconIncluded, installPath, ct) ?? mainExe;
            if (desktopShortcut)
            {
                status("Criando atalho na Área de Trabalho...");
                // All-user installs use the common desktop; per-user installs use the user's
                // desktop.
                var desktop = Environment.GetFolderPath(_cfg.InstallForAllUsers ? Environment.SpecialFolder.CommonDesktopDirectory : Environment.SpecialFolder.DesktopDirectory);
                await ShortcutService.CreateAsync(Path.Combine(desktop, shortcutName + ".lnk"), mainExe, installPath, shortcutName, shortcutIcon);
            }
            if (startMenuShortcut)
            {
                status("Criando atalho no Menu Iniciar...");
                var start = Environment.GetFolderPath(_cfg.InstallForAllUsers ? Environment.SpecialFolder.CommonPrograms : Environment.SpecialFolder.Programs);
                // The Start menu shortcut goes in a subfolder named after CompanyName, under
                // common or per-user programs by scope.
                await ShortcutService.CreateAsync(Path.Combine(start, _cfg.CompanyName, shortcutName + ".lnk"), mainExe, installPath, shortcutName, shortcutIcon);
            }

            if (_cfg.WriteBridaNorRegistry)
            {
                status("Configurando BridaNor no Registro do Windows...");
                BridaNorRegistryService.Apply(_cfg);
            }

            InstallRegistrationService.Register(_cfg, installPath, uninstaller, manifest.Version);
            overallProgress.Report(1.0);
            // Any operation other than Repair, Update or Reinstall reports the install message.
            status(operation == InstallerOperation.Repair ? "Reparo concluído." : operation == InstallerOperation.Update ? "Atualização concluída." : operation == InstallerOperation.Reinstall ? "Reinstalação concluída." : "Instalação concluída.");
            _log.Write("Operação concluída com sucesso. Versão=" + manifest.Version);
            return manifest;
        }
        catch (Exception ex)
        {
            _log.Write("ERRO: " + ex);
            // A failure inside rollback is only logged; the original exception is still rethrown.
            if (transaction is not null)
            {
                try { await TransactionalInstallService.RollbackAsync(transaction, _log.Write); }
                catch (Exception rollback) { _log.Write("ERRO NO ROLLBACK: " + rollback); }
            }
            // A bare throw keeps the original stack trace for the caller.
            throw;
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the result or the original
            // exception.
            try { if (Directory.Exists(tempRoot)) Directory.Delete(tempRoot, true); } catch { }
        }
    }

    private async Task PrepareSmartManifestStagingAsync(RemoteManifest manifest, string installPath, string staging, InstallerOperation operation, Action<string> status, IProgress<double> overallProgress, IProgress<InstallProgressInfo> detailedProgress, CancellationToken ct)
    {
        // The plan is recomputed with the same per-file checks used during preflight.
        var needed = await DetermineRequiredFilesAsync(manifest, installPath, operation, ct);
        // With nothing to download the target gets no files; the executable check in InstallAsync
        // then depends on the existing install.
        if (needed.Count == 0)
        {
            status("Todos os arquivos já estão íntegros. Nenhum download é necessário.");
            overallProgress.Report(0.72);
            return;
        }

        var totalBytes = needed.Sum(x => Math.Max(0L, x.Size));
        long completedBytes = 0;
        // The cache sits under the machine-wide common application data folder and is shared by
        // every run.
        var cacheRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BridaNor", "Cache", "files");
        Directory.CreateDirectory(cacheRoot);
        using var downloader = new DownloadService(_cfg.AllowInsecureHttp, HasExplicitDownloadSources);

        for (var n = 0; n < needed.Count; n++)
        {
            ct.ThrowIfCancellationRequested();
            var file = needed[n];
            status($"Baixando arquivo {n + 1} de {needed.Count}: {file.Path}");
            // The cache name is the lowercase hash plus ".bin"; GetFileName drops any directory
            // part, so the hash text cannot place the file outside cacheRoot.
            var cache = Path.Combine(cacheRoot, Path.GetFileName(file.Sha256.ToLowerInvariant()) + ".bin");
            var urls = ResolveFileUrls(manifest, file);
            // The callback reads completedBytes, so progress is cumulative across files: 40 of 100
            // MB done and 10 MB into the current file reports 0.05 + 0.62 × 0.5 = 0.36.
            var progress = new Progress<(long Bytes, long Total, double BytesPerSecond)>(p =>
            {
                detailedProgress.Report(new InstallProgressInfo
                {
                    Phase = "Download",
                    CurrentFile = file.Path,
                    FileIndex = n + 1,
                    FileCount = needed.Count,
                    ReceivedBytes = completedBytes + p.Bytes,
                    TotalBytes = totalBytes,
                    BytesPerSecond = p.BytesPerSecond
                });
                if (totalBytes > 0) overallProgress.Report(0.05 + (0.62 * (completedBytes + p.Bytes) / totalBytes));
            });

            await downloader.DownloadFileResumableAsync(urls, cache, file.Size, progress, ct);
            var hash = await HashService.Sha256Async(cache, ct);
            // On a mismatch the cached file is deleted so no later attempt reuses it, and the
            // whole operation fails.
            if (!hash.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(cache); } catch { }
                throw new InvalidOperationException("SHA-256 inválido no arquivo: " + file.Path);
            }
            // Manifest paths are sanitized before combining so they cannot escape the target
            // folder.
            var target = Path.Combine(staging, SanitizeRelativePath(file.Path));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(cache, target, true);
            // The declared size is added, not the bytes actually received, which keeps progress
            // aligned with totalBytes.
            completedBytes += file.Size;
            try { File.Delete(cache); } catch { }
        }
        overallProgress.Report(0.72);
    }

    private async Task PrepareLegacyOnlineStagingAsync(RemoteManifest manifest, string staging, string zipPath, Action<string> status, IProgress<double> overallProgress, IProgress<InstallProgressInfo> detailedProgress, CancellationToken ct)
    {
        var cacheRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BridaNor", "Cache", "packages");
        Directory.CreateDirectory(cacheRoot);
        // The cache is named after the package hash when it has 64 characters (the hex length of
        // SHA-256); otherwise every such package shares the name "package.zip".
        var cache = Path.Combine(cacheRoot, (manifest.Sha256.Length == 64 ? Path.GetFileName(manifest.Sha256) : "package") + ".zip");
        using var downloader = new DownloadService(_cfg.AllowInsecureHttp, HasExplicitDownloadSources);
        status("Baixando " + manifest.Version + " com retomada automática...");
        var downloadCandidates = ResolveLegacyPackageUrls(manifest).ToList();
        var progress = new Progress<(long Bytes, long Total, double BytesPerSecond)>(p =>
        {
            detailedProgress.Report(new InstallProgressInfo { Phase = "Download", CurrentFile = Path.GetFileName(manifest.PackageUrl), FileIndex = 1, FileCount = 1, ReceivedBytes = p.Bytes, TotalBytes = p.Total, BytesPerSecond = p.BytesPerSecond });
            if (p.Total > 0) overallProgress.Report(0.05 + (0.55 * p.Bytes / p.Total));
        });
        await downloader.DownloadFileResumableAsync(downloadCandidates, cache, manifest.PackageSizeBytes, progress, ct);
        // The hash is checked before extraction so a mismatched package is never unpacked.
        await VerifyLegacyPackageAsync(manifest, cache, status, ct);
        status("Descompactando arquivos...");
        await ZipService.ExtractSafeAsync(cache, staging, new Progress<double>(p => overallProgress.Report(0.62 + (0.18 * p))), ct);
        // The cache is removed only on success; an exception above leaves it in place.
        try { File.Delete(cache); } catch { }
    }

    private static async Task VerifyLegacyPackageAsync(RemoteManifest manifest, string zipPath, Action<string> status, CancellationToken ct)
    {
        status("Verificando integridade SHA-256...");
        var actual = await HashService.Sha256Async(zipPath, ct);
        // A blank manifest hash skips the comparison, although the file is still hashed; the
        // expected value is trimmed and compared ignoring case.
        if (!string.IsNullOrWhiteSpace(manifest.Sha256) && !actual.Equals(manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("O SHA-256 do pacote não confere. A instalação foi cancelada para sua segurança.");
    }

    private IEnumerable<string> ResolveLegacyPackageUrls(RemoteManifest manifest)
    {
        string fileName = "package.zip";
        if (Uri.TryCreate(manifest.PackageUrl, UriKind.Absolute, out var packageUri))
            fileName = Path.GetFileName(packageUri.LocalPath);
        else if (!string.IsNullOrWhiteSpace(manifest.PackageUrl))
            fileName = Path.GetFileName(manifest.PackageUrl);

        var configured = new List<string>();
        if (!string.IsNullOrWhiteSpace(_cfg.PackageDownloadUrl)) configured.Add(_cfg.PackageDownloadUrl);
        configured.AddRange(_cfg.PackageMirrorUrls.Where(x => !string.IsNullOrWhiteSpace(x)));

        // Configured sources are used exclusively: duplicates are dropped ignoring case and
        // relative entries skipped, a URL with an extension is used as is, and anything else is
        // treated as a folder with the file name appended.
        if (configured.Count > 0)
        {
            foreach (var configuredUrl in configured.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!Uri.TryCreate(configuredUrl, UriKind.Absolute, out var uri)) continue;
                if (Path.HasExtension(uri.AbsolutePath)) yield return uri.ToString();
                else yield return CombineUrl(uri.ToString(), fileName);
            }
            yield break;
        }

        // Without configured sources the order is the package URL, the sibling and parent of the
        // manifest location, the manifest mirrors, then the configured manifest mirrors.
        if (Uri.TryCreate(manifest.PackageUrl, UriKind.Absolute, out packageUri)) yield return packageUri.ToString();
        else if (!string.IsNullOrWhiteSpace(manifest.PackageUrl)) yield return manifest.PackageUrl;

        if (!string.IsNullOrWhiteSpace(manifest.SourceUrl) && Uri.TryCreate(manifest.SourceUrl, UriKind.Absolute, out var manifestSourceUri))
        {
            var sibling = new Uri(manifestSourceUri, Uri.EscapeDataString(fileName)).ToString();
            if (!sibling.Equals(manifest.PackageUrl, StringComparison.OrdinalIgnoreCase)) yield return sibling;
            var parent = new Uri(new Uri(new Uri(manifestSourceUri, "./"), "../"), Uri.EscapeDataString(fileName)).ToString();
            if (!parent.Equals(manifest.PackageUrl, StringComparison.OrdinalIgnoreCase) && !parent.Equals(sibling, StringComparison.OrdinalIgnoreCase)) yield return parent;
        }

        foreach (var mirror in manifest.Mirrors)
        {
            if (Uri.TryCreate(mirror, UriKind.Absolute, out var uri) && Path.HasExtension(uri.AbsolutePath)) yield return uri.ToString();
            else yield return CombineUrl(mirror, fileName);
        }
        foreach (var m in _cfg.ManifestMirrorUrls)
            if (Uri.TryCreate(m, UriKind.Absolute, out var muri)) yield return new Uri(muri, Uri.EscapeDataString(fileName)).ToString();
    }

    private async Task<List<ManifestFile>> DetermineRequiredFilesAsync(RemoteManifest manifest, string installPath, InstallerOperation operation, CancellationToken ct)
    {
        if (!manifest.IsFileManifest) return new List<ManifestFile>();
        // A fresh Install or Reinstall with nothing present needs every file, and a Reinstall
        // always does; other cases compare each file.
        if ((operation == InstallerOperation.Install || operation == InstallerOperation.Reinstall) && !ExistingInstallDetected(installPath))
            return manifest.Files.ToList();
        if (operation == InstallerOperation.Reinstall) return manifest.Files.ToList();

        var required = new List<ManifestFile>();
        foreach (var file in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            var path = Path.Combine(installPath, SanitizeRelativePath(file.Path));
            // Checks run from cheapest to costliest: a missing file, then a size mismatch, then
            // hashing, so clearly changed files are never hashed.
            if (!File.Exists(path)) { required.Add(file); continue; }
            var info = new FileInfo(path);
            if (info.Length != file.Size) { required.Add(file); continue; }
            var sha = await HashService.Sha256Async(path, ct);
            if (!sha.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)) required.Add(file);
        }
        return required;
    }

    private IEnumerable<string> GetManifestUrls()
    {
        // The primary URL comes first; mirrors follow unfiltered and in configured order.
        yield return _cfg.ManifestUrl;
        foreach (var mirror in _cfg.ManifestMirrorUrls) yield return mirror;
    }

    private IEnumerable<string> ResolveFileUrls(RemoteManifest manifest, ManifestFile file)
    {
        var configured = new List<string>();
        if (!string.IsNullOrWhiteSpace(_cfg.PackageDownloadUrl)) configured.Add(_cfg.PackageDownloadUrl);
        configured.AddRange(_cfg.PackageMirrorUrls.Where(x => !string.IsNullOrWhiteSpace(x)));

        if (configured.Count > 0)
        {
            foreach (var configuredUrl in configured.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!Uri.TryCreate(configuredUrl, UriKind.Absolute, out var uri)) continue;
                var folderBase = Path.HasExtension(uri.AbsolutePath) ? new Uri(uri, "./").ToString() : uri.ToString();
                yield return CombineUrl(folderBase, file.Path);
            }
            yield break;
        }

        // Otherwise an absolute per-file URL is used, else BaseUrl joined with the relative Url
        // or, when that is blank, with the Path.
        if (Uri.TryCreate(file.Url, UriKind.Absolute, out _)) yield return file.Url;
        else if (!string.IsNullOrWhiteSpace(manifest.BaseUrl)) yield return CombineUrl(manifest.BaseUrl, string.IsNullOrWhiteSpace(file.Url) ? file.Path : file.Url);
        foreach (var m in file.Mirrors)
        {
            if (Uri.TryCreate(m, UriKind.Absolute, out var uri) && !string.IsNullOrWhiteSpace(uri.AbsolutePath) && !uri.AbsolutePath.EndsWith('/')) yield return m;
            else yield return CombineUrl(m, file.Path);
        }
        // Manifest-level mirrors are always treated as folders holding the relative path.
        foreach (var m in manifest.Mirrors) yield return CombineUrl(m, file.Path);
    }

    private static string CombineUrl(string baseUrl, string relative)
    {
        // A blank base returns the relative text unchanged and unescaped.
        if (string.IsNullOrWhiteSpace(baseUrl)) return relative;
        // The trailing slash makes the relative part resolve under the base instead of replacing
        // its last segment.
        var baseWithSlash = baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/";
        // Backslashes become slashes, empty segments are dropped and each segment is escaped: "a
        // b\\c.txt" becomes "a%20b/c.txt".
        var parts = relative.Replace('\\', '/').Split('/', StringSplitOptions.None).Where(x => x.Length > 0).Select(Uri.EscapeDataString);
        return new Uri(new Uri(baseWithSlash), string.Join("/", parts)).ToString();
    }

    private static string SanitizeRelativePath(string relative)
    {
        // Leading separators are trimmed, so "/data/x" becomes relative; a rooted result such as a
        // drive-letter path, or any ".." segment, throws.
        var normalized = relative.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
        if (Path.IsPathRooted(normalized) || normalized.Split(Path.DirectorySeparatorChar).Any(x => x == "..")) throw new InvalidOperationException("Caminho inválido no manifest: " + relative);
        return normalized;
    }

    public void Launch(string installPath)
    {
        var exe = Path.Combine(installPath, _cfg.MainExecutable);
        // Runs only if the executable exists, with the install folder as the working directory.
        if (File.Exists(exe)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { WorkingDirectory = installPath, UseShellExecute = true });
    }

    public void OpenInstallFolder(string installPath)
    {
        // Shell execution opens the folder in the default file browser; a missing folder does
        // nothing.
        if (Directory.Exists(installPath)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installPath) { UseShellExecute = true });
    }

    public void OpenWebsite()
    {
        // A blank Website does nothing; otherwise the shell opens it with its default handler.
        if (!string.IsNullOrWhiteSpace(_cfg.Website)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_cfg.Website) { UseShellExecute = true });
    }

    private static string FormatBytes(long value)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        // Divides by 1024 until below 1024 or at TB, and negative input shows as 0: 1536 gives
        // "1.5 KB", 5368709120 gives "5 GB".
        double number = Math.Max(0, value); int i = 0;
        while (number >= 1024 && i < units.Length - 1) { number /= 1024; i++; }
        return $"{number:0.##} {units[i]}";
    }
}
