/*
 * Supplies the installer's package plumbing: SHA-256 hashing of files, a free-space lookup, HTTP
 * download of the remote manifest and of files with resume, extraction of a zip appended to the
 * running executable, and writing configured registry values. DownloadService keeps one HttpClient
 * for its lifetime and must be disposed. Both of its public fetches go through FromFirstAsync,
 * which checks each candidate URL with EnsureAllowed and falls through to the next one on failure.
 * Progress is reported as bytes done, total bytes, and average bytes per second. Registry writes
 * take their entries from GetEntries, which turns the single-value settings into one entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Installer.Setup.Models;
using Microsoft.Win32;

namespace Installer.Setup.Services
{
    public static class HashService
    {
        /// <summary>
        /// Reads with shared access and a 1 MiB async buffer, and returns the digest as 64
        /// lowercase hex characters.
        /// </summary>
        public static async Task<string> Sha256Async(string path,CancellationToken ct)
        {await using var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,1048576,true);return Convert.ToHexString(await SHA256.HashDataAsync(input,ct)).ToLowerInvariant();}
    }

    public static class DiskSpaceService
    {
        public static long GetAvailableBytes(string path)
        {
            // Walks up from a folder that may not exist yet to its nearest existing ancestor, so
            // DriveInfo can resolve the volume. For example, C:\Apps\New\Sub becomes C:\Apps when
            // only that folder exists.
            var dir=Path.GetFullPath(path);
            while(!Directory.Exists(dir)&&Path.GetDirectoryName(dir) is { } parent)dir=parent;
            return new DriveInfo(dir).AvailableFreeSpace;
        }
    }

    public sealed class DownloadService : IDisposable
    {
        private readonly HttpClient _http=new();
        /// <summary>
        /// _hasExplicitDownloadSources lets a manifest that names neither PackageUrl nor Files be
        /// accepted.
        /// </summary>
        private readonly bool _allowInsecureHttp, _hasExplicitDownloadSources;
        public DownloadService(bool allowInsecureHttp,bool hasExplicitDownloadSources){_allowInsecureHttp=allowInsecureHttp;_hasExplicitDownloadSources=hasExplicitDownloadSources;}

        public Task<RemoteManifest> GetManifestAsync(IEnumerable<string> urls,CancellationToken ct)=>FromFirstAsync(urls,async url=>
        {
            // A JSON null literal deserializes to null and is reported as an empty manifest. The
            // URL that succeeded is recorded in SourceUrl.
            var manifest=JsonSerializer.Deserialize<RemoteManifest>(await _http.GetStringAsync(url,ct),new JsonSerializerOptions{PropertyNameCaseInsensitive=true})??throw new InvalidOperationException("manifest vazio.");
            if(!manifest.IsFileManifest&&string.IsNullOrWhiteSpace(manifest.PackageUrl)&&!_hasExplicitDownloadSources)throw new InvalidOperationException("o manifest não informa PackageUrl nem Files.");
            manifest.SourceUrl=url; return manifest;
        },"Não foi possível obter o manifest de instalação.",ct);

        public Task DownloadFileResumableAsync(IEnumerable<string> urls,string targetPath,long expectedSize,IProgress<(long Bytes,long Total,double BytesPerSecond)>? progress,CancellationToken ct)=>
            FromFirstAsync(urls,async url=>{await DownloadAsync(url,targetPath,expectedSize,progress,ct);return true;},"Não foi possível baixar o arquivo de nenhuma fonte.",ct);

        /// <summary>Tries each allowed URL in order; when none succeeds, throws naming each URL's failure.</summary>
        private async Task<T> FromFirstAsync<T>(IEnumerable<string> urls,Func<string,Task<T>> fetch,string failure,CancellationToken ct)
        {
            var errors=new List<string>();
            foreach(var url in urls.Where(x=>!string.IsNullOrWhiteSpace(x)).Select(x=>x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // A rejected URL or a failed fetch moves on to the next source. Once the token is
                // cancelled, the exception filter lets the failure propagate instead.
                try{EnsureAllowed(url);return await fetch(url);}
                catch(Exception ex) when(!ct.IsCancellationRequested){errors.Add(url+": "+ex.Message);}
            }
            // With no usable URL, the message says none was configured. Otherwise each URL's
            // failure is listed on its own line.
            throw new InvalidOperationException(failure+(errors.Count==0?" Nenhuma URL configurada.":Environment.NewLine+string.Join(Environment.NewLine,errors)));
        }

        private async Task DownloadAsync(string url,string targetPath,long expectedSize,IProgress<(long Bytes,long Total,double BytesPerSecond)>? progress,CancellationToken ct)
        {
            // Resumes from an existing partial file, but a file already at or beyond the expected
            // size restarts. For example, expected 1000 with 400 on disk sends Range: bytes=400-.
            var existing=File.Exists(targetPath)?new FileInfo(targetPath).Length:0;
            if(expectedSize>0&&existing>=expectedSize)existing=0;
            using var request=new HttpRequestMessage(HttpMethod.Get,url);
            if(existing>0)request.Headers.Range=new RangeHeaderValue(existing,null);
            using var response=await _http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);
            // A 416 response deletes the partial file before EnsureSuccessStatusCode throws, so
            // the next source starts from an empty target.
            if(response.StatusCode==HttpStatusCode.RequestedRangeNotSatisfiable)File.Delete(targetPath);
            response.EnsureSuccessStatusCode();
            // A plain 200 means the server ignored the range, so the file is rewritten from the
            // start through FileMode.Create.
            if(response.StatusCode!=HttpStatusCode.PartialContent)existing=0;
            // The total is the resumed offset plus the body length, e.g. 400 + 600 = 1000. Without
            // a Content-Length, it falls back to expectedSize.
            var total=response.Content.Headers.ContentLength is long length?existing+length:expectedSize;
            await using var input=await response.Content.ReadAsStreamAsync(ct);
            await using var output=new FileStream(targetPath,existing>0?FileMode.Append:FileMode.Create,FileAccess.Write,FileShare.None,1048576,true);
            var buffer=new byte[262144]; var clock=Stopwatch.StartNew(); long received=existing; int read;
            while((read=await input.ReadAsync(buffer,ct))>0)
            {
                await output.WriteAsync(buffer.AsMemory(0,read),ct); received+=read;
                // The speed counts only bytes from this response, so resumed bytes do not inflate
                // it. The 1 ms floor avoids dividing by zero.
                progress?.Report((received,total,(received-existing)/Math.Max(clock.Elapsed.TotalSeconds,0.001)));
            }
        }

        private void EnsureAllowed(string url)
        {
            // Only absolute http or https URLs pass, and plain http also needs _allowInsecureHttp.
            if(!Uri.TryCreate(url,UriKind.Absolute,out var uri)||(uri.Scheme!=Uri.UriSchemeHttps&&uri.Scheme!=Uri.UriSchemeHttp))throw new InvalidOperationException("URL inválida.");
            if(uri.Scheme==Uri.UriSchemeHttp&&!_allowInsecureHttp)throw new InvalidOperationException("HTTP sem criptografia está bloqueado (AllowInsecureHttp=false).");
        }
        public void Dispose()=>_http.Dispose();
    }

    /// <summary>The package attached to the end of the Setup executable: the zip, its length as 16 ASCII digits, then the marker.</summary>
    public static class EmbeddedPackageService
    {
        private const string Marker = "BRIDANOR-PAYLOAD";
        public static async Task ExtractAttachedPayloadToFileAsync(string zipPath,IProgress<(long Bytes,long Total,double BytesPerSecond)>? progress,CancellationToken ct)
        {
            await using var input=new FileStream(Environment.ProcessPath??throw new InvalidOperationException("Não foi possível localizar o executável do Setup."),FileMode.Open,FileAccess.Read,FileShare.Read,1048576,true);
            // The trailer is 16 ASCII digits followed by the 16-character marker, 32 bytes in all.
            var trailer=new byte[16+Marker.Length];
            if(input.Length>trailer.Length){input.Seek(-trailer.Length,SeekOrigin.End);await input.ReadExactlyAsync(trailer,ct);}
            var text=Encoding.ASCII.GetString(trailer);
            // The length must parse, be positive, and fit before the trailer. Otherwise the
            // executable is treated as carrying no package.
            if(!text.EndsWith(Marker,StringComparison.Ordinal)||!long.TryParse(text[..16],out var total)||total<=0||total>input.Length-trailer.Length)
                throw new InvalidOperationException("Este Setup não contém um pacote incorporado. Gere o instalador novamente pelo Builder.");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zipPath))!);
            // Seeks back over the trailer and the payload. For example, a 1000-byte payload starts
            // 1032 bytes before the end.
            input.Seek(-trailer.Length-total,SeekOrigin.End);
            await using var output=new FileStream(zipPath,FileMode.Create,FileAccess.Write,FileShare.None,1048576,true);
            var buffer=new byte[1048576]; var clock=Stopwatch.StartNew(); long done=0;
            while(done<total)
            {
                // Reads no more than the remaining payload bytes, so the trailer is never copied.
                // A zero-byte read means the executable ended early.
                var read=await input.ReadAsync(buffer.AsMemory(0,(int)Math.Min(buffer.Length,total-done)),ct);
                if(read==0)throw new InvalidOperationException("O pacote incorporado está incompleto.");
                await output.WriteAsync(buffer.AsMemory(0,read),ct); done+=read;
                progress?.Report((done,total,done/Math.Max(clock.Elapsed.TotalSeconds,0.001)));
            }
        }
    }

    public static class BridaNorRegistryService
    {
        /// <summary>
        /// Nothing is written unless WriteBridaNorRegistry is set. A non-empty RegistryEntries list
        /// takes precedence over the single RegistrySubKey/ValueName/ValueData settings.
        /// </summary>
        public static List<RegistryEntry> GetEntries(InstallerConfig cfg)=>
            !cfg.WriteBridaNorRegistry?[]:cfg.RegistryEntries.Count>0?cfg.RegistryEntries:[new RegistryEntry{SubKey=cfg.RegistrySubKey,ValueName=cfg.RegistryValueName,ValueData=cfg.RegistryValueData}];
        public static void Apply(InstallerConfig cfg)
        {
            foreach(var entry in GetEntries(cfg))
            {
                // Any hive text other than HKLM or HKEY_LOCAL_MACHINE maps to the current user.
                var root=entry.Hive.Trim().ToUpperInvariant() is "HKLM" or "HKEY_LOCAL_MACHINE"?Registry.LocalMachine:Registry.CurrentUser;
                using var key=root.CreateSubKey(NormalizeSubKeyForConfig(entry.SubKey),true)??throw new InvalidOperationException("Não foi possível gravar no Registro: "+entry.SubKey);
                // ValueKind text that does not parse as a RegistryValueKind is written as a string
                // value.
                key.SetValue(entry.ValueName,entry.ValueData,Enum.TryParse<RegistryValueKind>(entry.ValueKind,true,out var kind)?kind:RegistryValueKind.String);
            }
        }
        public static string NormalizeSubKeyForConfig(string subKey)
        {
            // Accepts slashes or backslashes and strips one leading hive name, so
            // HKCU/Software/App becomes Software\App and is not nested under the root chosen from
            // Hive.
            var key=(subKey??"").Replace('/','\\').Trim().Trim('\\');
            foreach(var hive in new[]{"HKEY_CURRENT_USER","HKEY_LOCAL_MACHINE","HKCU","HKLM"})
                if(key.StartsWith(hive+"\\",StringComparison.OrdinalIgnoreCase))return key[(hive.Length+1)..].Trim('\\');
            return key;
        }
    }
}
