using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Installer.Setup.Models
{
    /// <summary>
    /// Setup settings with a default for every property; each property has a public setter and an
    /// initializer, so any value not assigned afterwards keeps the default shown here.
    /// </summary>
    public sealed class InstallerConfig
    {
        public string ProductName { get; set; } = "BridaNor Launcher";
        public string ProductSubtitle { get; set; } = "v2.7 — Setup completo por fases";
        public string CompanyName { get; set; } = "BridaNor";
        public string Version { get; set; } = "3.0.0";
        public string ManifestUrl { get; set; } = "";
        public List<string> ManifestMirrorUrls { get; set; } = [];
        public string PackageDownloadUrl { get; set; } = "";
        public List<string> PackageMirrorUrls { get; set; } = [];
        public string MainExecutable { get; set; } = "BridaNor-Launcher.exe";
        public string InstallFolderName { get; set; } = "BridaNor Launcher";
        public string DefaultInstallPath { get; set; } = @"C:\Program Files\BridaNor Launcher";
        public string Website { get; set; } = "";
        public bool CreateDesktopShortcut { get; set; } = true;
        public bool CreateStartMenuShortcut { get; set; } = true;
        public bool LaunchAfterInstall { get; set; } = true;
        /// <summary>
        /// When blank, NativeUninstallerService.InstallAsync falls back to a fixed shortcut name;
        /// otherwise this value is trimmed and ".lnk" is appended.
        /// </summary>
        public string ShortcutName { get; set; } = "";
        /// <summary>
        /// When true, ShortcutIconService copies the embedded icon into the install folder; when
        /// false it returns null and writes no icon file.
        /// </summary>
        public bool ShortcutIconIncluded { get; set; } = false;
        public bool FastInstallation { get; set; } = true;
        public bool BackupBeforeMaintenance { get; set; } = true;
        public bool AllowInsecureHttp { get; set; } = false;
        /// <summary>
        /// Chooses between machine-wide and per-user locations: the registry hive for the uninstall
        /// entry and the common or personal Desktop and Start Menu folders.
        /// </summary>
        public bool InstallForAllUsers { get; set; } = false;
        public string AccentColor { get; set; } = "#f59e0b";
        public string PackageMode { get; set; } = "online";
        public string EmbeddedPackageSha256 { get; set; } = "";
        public long EmbeddedPackageSizeBytes { get; set; }
        public long EmbeddedUncompressedSizeBytes { get; set; }
        public bool WriteBridaNorRegistry { get; set; } = true;
        /// <summary>
        /// These three properties describe a single registry value, separate from the
        /// RegistryEntries list below.
        /// </summary>
        public string RegistrySubKey { get; set; } = @"SOFTWARE\Valve\Steam";
        public string RegistryValueName { get; set; } = "Cstrike";
        public string RegistryValueData { get; set; } = @"C:\Program Files\Counter-Strike\";
        public List<RegistryEntry> RegistryEntries { get; set; } = [];
        /// <summary>
        /// ProcessGuardService.GetRunning trims each name and drops its extension before the
        /// lookup, so "app.exe" and "app" match the same process; blank entries are skipped.
        /// </summary>
        public List<string> ProtectedProcesses { get; set; } = ["BridaNorLauncher.exe", "cs.exe", "Steam.exe"];
        public bool ShowOpenFolderAction { get; set; } = true;
        public bool ShowWebsiteAction { get; set; } = true;
        public string WelcomeHeadline { get; set; } = "Instale em poucos passos";
        public string WelcomeDescription { get; set; } = "Assistente rápido, visual unificado e instalação pronta para jogar.";
        public string PathTitle { get; set; } = "Escolha a pasta";
        public string PathDescription { get; set; } = "Você pode manter a instalação silenciosa ou revisar o destino patchado.";
        public string OptionsTitle { get; set; } = "Atalhos e ações";
        public string OptionsDescription { get; set; } = "Selecione o que deve acontecer após a instalação.";
        public string ReviewTitle { get; set; } = "Resumo da instalação";
        public string ReviewDescription { get; set; } = "Confira as opções antes de iniciar a instalação patchada.";
        public string InstallingTitle { get; set; } = "Instalando arquivos";
        public string CompleteTitle { get; set; } = "Instalação concluída";
        public string CompleteFooter { get; set; } = "Clique em Concluir para fechar o Setup.";
        public string FooterSlogan { get; set; } = "Instalador profissional — tudo em uma tela.";
        public string SecurityTitle { get; set; } = "Integridade verificada";
        public string SecurityText { get; set; } = "Pacote, manifesto e registro do desinstalador validados durante a operação.";
    }

    public sealed class RemoteManifest
    {
        public int FormatVersion { get; set; } = 1;
        public string Version { get; set; } = "1.0.0";
        public string PackageUrl { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public long PackageSizeBytes { get; set; }
        public string BaseUrl { get; set; } = "";
        public List<string> Mirrors { get; set; } = [];
        public List<ManifestFile> Files { get; set; } = [];
        public string ReleaseNotes { get; set; } = "";
        /// <summary>
        /// JsonIgnore keeps this out of JSON in both directions, so it is never filled from the
        /// manifest text and has to be assigned in code.
        /// </summary>
        [JsonIgnore] public string SourceUrl { get; set; } = "";
        /// <summary>
        /// True as soon as Files holds at least one entry: a single listed file gives true, an
        /// empty list gives false.
        /// </summary>
        public bool IsFileManifest => Files.Count > 0;
    }
    public sealed class ManifestFile
    {
        public string Path { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public long Size { get; set; }
        public string Url { get; set; } = "";
        public List<string> Mirrors { get; set; } = [];
    }
    /// <summary>
    /// Record of one completed installation: product, version, manifest source, main executable,
    /// install folder and the UTC install time.
    /// </summary>
    public sealed class InstallState
    {
        public string ProductName { get; set; } = "";
        public string Version { get; set; } = "";
        public string ManifestUrl { get; set; } = "";
        public string MainExecutable { get; set; } = "";
        public DateTime InstalledAtUtc { get; set; }
        public string InstallPath { get; set; } = "";
    }
    /// <summary>
    /// SilentInstallerRunner picks Repair, Update or Reinstall from the /repair, /update and
    /// /reinstall switches, checked in that order, and falls back to Install.
    /// </summary>
    public enum InstallerOperation { Install, Update, Repair, Reinstall }

    /// <summary>
    /// Progress snapshot for a running operation; the silent runner passes a Progress sink that
    /// ignores these values.
    /// </summary>
    public sealed class InstallProgressInfo
    {
        public string Phase { get; set; } = "";
        public string CurrentFile { get; set; } = "";
        public int FileIndex { get; set; }
        public int FileCount { get; set; }
        public long ReceivedBytes { get; set; }
        public long TotalBytes { get; set; }
        public double BytesPerSecond { get; set; }
    }

    public sealed class PreflightResult
    {
        public long RequiredBytes { get; set; }
        public long AvailableBytes { get; set; }
        public int FilesToDownload { get; set; }
        public int TotalFiles { get; set; }
        public bool ExistingInstallDetected { get; set; }
        /// <summary>
        /// Equal values count as enough: 500 bytes required with exactly 500 available gives true,
        /// while 501 required gives false.
        /// </summary>
        public bool HasEnoughSpace => AvailableBytes >= RequiredBytes;
        public RemoteManifest Manifest { get; set; } = new();
        public string InstalledVersion { get; set; } = "";
    }

    /// <summary>
    /// Each entry becomes a numbered group of RegN lines in uninstall.ini, with SubKey passed
    /// through BridaNorRegistryService.NormalizeSubKeyForConfig first.
    /// </summary>
    public sealed class RegistryEntry
    {
        /// <summary>
        /// Defaults to the current-user hive and a string value kind when the entry does not set
        /// them.
        /// </summary>
        public string Hive { get; set; } = "HKCU";
        public string SubKey { get; set; } = "";
        public string ValueName { get; set; } = "";
        public string ValueData { get; set; } = "";
        public string ValueKind { get; set; } = "String";
    }
}
