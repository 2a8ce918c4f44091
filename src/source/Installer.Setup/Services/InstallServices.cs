/*
 * Carries out the file and Windows work of an installation: logging, copying staged files,
 * extracting ZIP archives, creating shortcuts and registering the product for uninstallation.
 * ApplyDirectoryAsync records each created or overwritten path in an InstallTransaction, backing
 * up overwritten files, and RollbackAsync uses that same object to undo the copy. The uninstall
 * registration and the uninstall.ini both use the key name from
 * InstallRegistrationService.ProductKey and follow InstallForAllUsers. SilentInstallerRunner turns
 * command-line switches into one InstallerEngine run and an exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Installer.Setup.Models;
using Microsoft.Win32;

namespace Installer.Setup.Services
{
    public sealed class InstallLogService
    {
        public string LogPath { get; }
        private readonly object _sync = new();
        /// <summary>
        /// Each instance gets its own file name stamped to the second; the folder is created here,
        /// outside any try, so a failure to create it reaches the caller.
        /// </summary>
        public InstallLogService(){ var root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"BridaNor","Logs"); Directory.CreateDirectory(root); LogPath=Path.Combine(root,$"install-{DateTime.Now:yyyyMMdd-HHmmss}.log"); }
        /// <summary>
        /// The lock serializes appends from this instance, every exception is swallowed so logging
        /// cannot stop an operation, and UTF8Encoding(false) writes no byte order mark.
        /// </summary>
        public void Write(string message){ try{ lock(_sync) File.AppendAllText(LogPath,$"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}",new UTF8Encoding(false)); }catch{} }
    }

    public static class InstallRegistrationService
    {
        private const string BaseKey=@"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        public static string ProductKey(InstallerConfig cfg)=>Sanitize($"{cfg.CompanyName}.{cfg.ProductName}");
        /// <summary>
        /// Every character other than a letter, digit, '-', '.' or '_' becomes '_', so company
        /// "Acme" and product "My App" give the key name "Acme.My_App".
        /// </summary>
        private static string Sanitize(string s)=>new(s.Select(c=>char.IsLetterOrDigit(c)||c=='-'||c=='.'||c=='_'?c:'_').ToArray());
        public static void Register(InstallerConfig cfg,string installPath,string uninstallerPath,string displayVersion)
        {
            // Register, GetRegisteredInstallLocation and Unregister all pick the hive from
            // InstallForAllUsers, so they only find each other's key while that setting stays the
            // same.
            var root=cfg.InstallForAllUsers?Registry.LocalMachine:Registry.CurrentUser;
            using var key=root.CreateSubKey($@"{BaseKey}\{ProductKey(cfg)}", true)??throw new InvalidOperationException("Não foi possível registrar o desinstalador no Windows.");
            key.SetValue("DisplayName",cfg.ProductName); key.SetValue("Publisher",cfg.CompanyName); key.SetValue("DisplayVersion",displayVersion); key.SetValue("InstallLocation",installPath);
            key.SetValue("UninstallString",$"\"{uninstallerPath}\" --uninstall \"{installPath}\"");
            key.SetValue("QuietUninstallString",$"\"{uninstallerPath}\" --uninstall \"{installPath}\" --quiet");
            key.SetValue("NoModify",1,RegistryValueKind.DWord); key.SetValue("NoRepair",1,RegistryValueKind.DWord);
            if(!string.IsNullOrWhiteSpace(cfg.Website))key.SetValue("URLInfoAbout",cfg.Website);
        }
        public static string? GetRegisteredInstallLocation(InstallerConfig cfg)
        {
            // Returns null when the key or the InstallLocation value is missing, and also when
            // reading throws.
            try{var root=cfg.InstallForAllUsers?Registry.LocalMachine:Registry.CurrentUser;using var key=root.OpenSubKey($@"{BaseKey}\{ProductKey(cfg)}",false);return key?.GetValue("InstallLocation")?.ToString();}catch{return null;}
        }
        public static void Unregister(InstallerConfig cfg){var root=cfg.InstallForAllUsers?Registry.LocalMachine:Registry.CurrentUser;try{root.DeleteSubKeyTree($@"{BaseKey}\{ProductKey(cfg)}",false);}catch{}}
    }

    public static class NativeUninstallerService
    {
        private const string ResourceName = "Installer.Setup.BridaNor-Uninstall.exe";

        public static async Task<string> InstallAsync(InstallerConfig cfg, string installPath, IEnumerable<RegistryEntry> registryEntries, CancellationToken ct)
        {
            var exePath = Path.Combine(installPath, "BridaNor-Uninstall.exe");

            // FileMode.Create overwrites an existing uninstaller; a missing resource throws before
            // any file or ini is written.
            await using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName) ?? throw new InvalidOperationException("O desinstalador nativo não foi incorporado ao Setup. Gere o instalador novamente pelo Builder v2.7."))
            await using (var target = new FileStream(exePath, FileMode.Create, FileAccess.Write, FileShare.None, 131_072, true))
                await source.CopyToAsync(target, ct);

            // A blank ShortcutName falls back to a fixed name; any other value is trimmed before
            // ".lnk" is added.
            var shortcutName = string.IsNullOrWhiteSpace(cfg.ShortcutName) ? "Jogar Counter-Strike 1.6" : cfg.ShortcutName.Trim();
            var desktopShortcut = Path.Combine(Environment.GetFolderPath(cfg.InstallForAllUsers ? Environment.SpecialFolder.CommonDesktopDirectory : Environment.SpecialFolder.DesktopDirectory), shortcutName + ".lnk");
            var startShortcut = Path.Combine(Environment.GetFolderPath(cfg.InstallForAllUsers ? Environment.SpecialFolder.CommonPrograms : Environment.SpecialFolder.Programs), cfg.CompanyName, shortcutName + ".lnk");
            // Built from the same Uninstall path and ProductKey that InstallRegistrationService
            // uses, so the ini names the key Register creates; the two strings have to stay in
            // step.
            var uninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + InstallRegistrationService.ProductKey(cfg);

            var entries = registryEntries.ToList();
            var ini = new StringBuilder();
            ini.AppendLine("[BridaNor]");
            ini.AppendLine("InstallPath=" + installPath);
            ini.AppendLine("ProductName=" + cfg.ProductName);
            ini.AppendLine("InstallForAllUsers=" + (cfg.InstallForAllUsers ? "1" : "0"));
            ini.AppendLine("DesktopShortcut=" + desktopShortcut);
            ini.AppendLine("StartMenuShortcut=" + startShortcut);
            ini.AppendLine("UninstallKey=" + uninstallKey);
            // Entries follow the count as numbered groups; two entries give RegistryCount=2, then
            // Reg0Hive through Reg0Kind and Reg1Hive through Reg1Kind.
            ini.AppendLine("RegistryCount=" + entries.Count);
            for (var i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                ini.AppendLine($"Reg{i}Hive={entry.Hive}");
                ini.AppendLine($"Reg{i}SubKey={BridaNorRegistryService.NormalizeSubKeyForConfig(entry.SubKey)}");
                ini.AppendLine($"Reg{i}Name={entry.ValueName}");
                ini.AppendLine($"Reg{i}Data={entry.ValueData}");
                ini.AppendLine($"Reg{i}Kind={entry.ValueKind}");
            }

            await File.WriteAllTextAsync(Path.Combine(installPath, "uninstall.ini"), ini.ToString(), Encoding.Unicode, ct);
            return exePath;
        }
    }

    public static class ProcessGuardService
    {
        /// <summary>
        /// Trims, drops extensions, keeps names with a running process, appends ".exe" and removes
        /// case-insensitive duplicates; " app.exe " and "APP" both check one process and yield a
        /// single name.
        /// </summary>
        public static List<string> GetRunning(IEnumerable<string> processNames) =>
            [.. processNames
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => Path.GetFileNameWithoutExtension(x.Trim()))
                .Where(name =>
                {
                    try { return Process.GetProcessesByName(name).Any(); }
                    catch { return false; }
                })
                .Select(name => name + ".exe")
                .Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    public static class ShortcutIconService
    {
        private const string ResourceName = "Installer.Setup.shortcut-icon.ico";
        public static async Task<string?> InstallIfIncludedAsync(bool included, string installPath, CancellationToken ct)
        {
            // Returns null without writing anything when the icon is not included or not embedded;
            // otherwise it writes .bridanor\shortcut.ico and returns that path.
            if (!included) return null;
            await using var source = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
            if (source is null) return null;
            var dir = Path.Combine(installPath, ".bridanor"); Directory.CreateDirectory(dir);
            var target = Path.Combine(dir, "shortcut.ico");
            await using var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 131_072, true);
            await source.CopyToAsync(output, ct); await output.FlushAsync(ct);
            return target;
        }
    }

    public static class ShortcutService
    {
        public static async Task CreateAsync(string shortcutPath,string targetPath,string workingDirectory,string description,string? iconLocation=null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath)!);
            var icon=string.IsNullOrWhiteSpace(iconLocation)?targetPath:iconLocation;
            // Each value sits in a single-quoted PowerShell literal, where a quote must be
            // doubled, so O'Neil is written as O''Neil by EscapeSingleQuotes.
            var script="$w=New-Object -ComObject WScript.Shell;"+$"$s=$w.CreateShortcut('{EscapeSingleQuotes(shortcutPath)}');"+$"$s.TargetPath='{EscapeSingleQuotes(targetPath)}';"+$"$s.WorkingDirectory='{EscapeSingleQuotes(workingDirectory)}';"+$"$s.Description='{EscapeSingleQuotes(description)}';"+$"$s.IconLocation='{EscapeSingleQuotes(icon)},0';"+"$s.Save();";
            // -EncodedCommand takes Base64 of UTF-16LE text, which is why Encoding.Unicode is used
            // here.
            var encoded=Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            using var p=Process.Start(new ProcessStartInfo("powershell.exe","-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand "+encoded){UseShellExecute=false,CreateNoWindow=true,RedirectStandardError=true}) ?? throw new InvalidOperationException("Não foi possível iniciar o PowerShell para criar o atalho.");
            await p.WaitForExitAsync();
            if(p.ExitCode!=0){var err=await p.StandardError.ReadToEndAsync();throw new InvalidOperationException("Falha ao criar atalho: "+err);}
        }
        public static void DeleteIfExists(string path){try{if(File.Exists(path))File.Delete(path);}catch{}}
        internal static string EscapeSingleQuotes(string value)=>value.Replace("'","''");
    }

    public static class SilentInstallerRunner
    {
        public static async Task<int> RunAsync(InstallerConfig cfg,string[] args,bool verySilent)
        {
            var log=new InstallLogService(); var engine=new InstallerEngine(cfg,log);
            // Switches match exactly and case-insensitively, checked as /repair, then /update,
            // then /reinstall, so "/update /repair" runs Repair; none of them means Install.
            var operation=args.Any(a=>a.Equals("/repair",StringComparison.OrdinalIgnoreCase))?InstallerOperation.Repair:args.Any(a=>a.Equals("/update",StringComparison.OrdinalIgnoreCase))?InstallerOperation.Update:args.Any(a=>a.Equals("/reinstall",StringComparison.OrdinalIgnoreCase))?InstallerOperation.Reinstall:InstallerOperation.Install;
            // The six characters of "/path=" are cut off and quotes trimmed, so /path="D:\Games"
            // installs to D:\Games; without the switch the engine's default path is used.
            var customPath=args.FirstOrDefault(a=>a.StartsWith("/path=",StringComparison.OrdinalIgnoreCase)); var installPath=customPath==null?engine.DefaultInstallPath:customPath[6..].Trim('"');
            // Shortcut choices come straight from the config, progress reports are discarded, and
            // launching happens only outside very-silent mode.
            try{await engine.InstallAsync(installPath,cfg.CreateDesktopShortcut,cfg.CreateStartMenuShortcut,operation,s=>log.Write(s),new Progress<double>(_=>{}),new Progress<InstallProgressInfo>(_=>{}),CancellationToken.None);if(cfg.LaunchAfterInstall&&!verySilent)engine.Launch(installPath);return 0;}
            catch(Exception ex){log.Write("Silent mode error: "+ex);if(!verySilent)MessageBox.Show($"Não foi possível concluir a operação.\n\n{ex.Message}\n\nLog: {log.LogPath}","BridaNor",MessageBoxButton.OK,MessageBoxImage.Error);return 1;}
        }
    }

    /// <summary>
    /// Paths in both lists are relative to InstallRoot; each replaced file has its previous copy at
    /// the same relative path under BackupRoot.
    /// </summary>
    public sealed class InstallTransaction
    {
        public required string InstallRoot { get; init; }
        public required string BackupRoot { get; init; }
        public List<string> ReplacedFiles { get; } = [];
        public List<string> CreatedFiles { get; } = [];
    }
    public static class TransactionalInstallService
    {
        public static async Task<InstallTransaction> ApplyDirectoryAsync(string stagingRoot,string installRoot,string backupRoot,Action<string>? log,CancellationToken ct)
        {
            Directory.CreateDirectory(installRoot); Directory.CreateDirectory(backupRoot);
            var tx=new InstallTransaction{InstallRoot=installRoot,BackupRoot=backupRoot};
            try
            {
                foreach(var source in Directory.EnumerateFiles(stagingRoot,"*",SearchOption.AllDirectories))
                {
                    ct.ThrowIfCancellationRequested();
                    var rel=Path.GetRelativePath(stagingRoot,source); var target=Path.Combine(installRoot,rel); var backup=Path.Combine(backupRoot,rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // The file is recorded before its copy starts, so a copy that fails partway is
                    // still deleted or restored by the rollback.
                    if(File.Exists(target)){Directory.CreateDirectory(Path.GetDirectoryName(backup)!);File.Copy(target,backup,true);tx.ReplacedFiles.Add(rel);}else tx.CreatedFiles.Add(rel);
                    await CopyFileAsync(source,target,ct);
                }
                return tx;
            }
            catch{log?.Invoke("Falha durante a aplicação dos arquivos. Executando rollback...");await RollbackAsync(tx,log);throw;}
        }
        /// <summary>
        /// Deletes created files, then restores replaced ones from backup, both in reverse order;
        /// each step swallows its own error so one stuck file does not stop the rest.
        /// </summary>
        public static Task RollbackAsync(InstallTransaction tx,Action<string>? log)
        {
            log?.Invoke("Restaurando arquivos anteriores...");
            foreach(var rel in tx.CreatedFiles.AsEnumerable().Reverse()){try{File.Delete(Path.Combine(tx.InstallRoot,rel));}catch{}}
            foreach(var rel in tx.ReplacedFiles.AsEnumerable().Reverse()){try{var backup=Path.Combine(tx.BackupRoot,rel);var target=Path.Combine(tx.InstallRoot,rel);if(File.Exists(backup)){Directory.CreateDirectory(Path.GetDirectoryName(target)!);File.Copy(backup,target,true);}}catch{}}
            log?.Invoke("Rollback concluído.");return Task.CompletedTask;
        }
        private static async Task CopyFileAsync(string source,string target,CancellationToken ct)
        {await using var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read,1048576,true);await using var output=new FileStream(target,FileMode.Create,FileAccess.Write,FileShare.None,1048576,true);await input.CopyToAsync(output,1048576,ct);await output.FlushAsync(ct);}    }
    public static class ZipService
    {
        public static async Task ExtractSafeAsync(string zipFile,string destination,IProgress<double>? progress,CancellationToken ct)
        {
            Directory.CreateDirectory(destination);
            // The trailing separator keeps a sibling folder from passing the prefix test: with
            // destination C:\Out, a target of C:\Output\a.txt does not start with C:\Out\.
            var root=Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
            using var archive=ZipFile.OpenRead(zipFile);
            // Entries with an empty Name are folder entries; only file entries are counted, so
            // progress reaches 1 after the last file.
            var entries=archive.Entries.Where(e=>!string.IsNullOrEmpty(e.Name)).ToList();
            int done=0;
            foreach(var entry in archive.Entries)
            {
                ct.ThrowIfCancellationRequested();
                var target=Path.GetFullPath(Path.Combine(destination,entry.FullName));
                // An entry that resolves outside the destination stops extraction with an
                // exception; files extracted before it remain on disk.
                if(!target.StartsWith(root,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("O ZIP contém um caminho inválido e foi bloqueado: "+entry.FullName);
                if(string.IsNullOrEmpty(entry.Name))Directory.CreateDirectory(target);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    await using var input=entry.Open();await using var output=new FileStream(target,FileMode.Create,FileAccess.Write,FileShare.None,262144,true);
                    // Progress is the share of file entries done: with 4 files it reports 0.25,
                    // 0.5, 0.75 and 1.
                    await input.CopyToAsync(output,ct);done++;progress?.Report(entries.Count==0?1:(double)done/entries.Count);
                }
            }
        }
    }
}
