/*
 * Reads installer-config.json from beside the executable, ignoring property-name case, uses
 * defaults when it is absent or null, then returns the silent runner's result.
 */
using System.IO;
using System.Text.Json;
using Installer.Setup.Models;
using Installer.Setup.Services;

var configPath = Path.Combine(AppContext.BaseDirectory, "installer-config.json");
var cfg = File.Exists(configPath) ? JsonSerializer.Deserialize<InstallerConfig>(File.ReadAllText(configPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new() : new InstallerConfig();
return await SilentInstallerRunner.RunAsync(cfg, args, verySilent: args.Any(a => a.Equals("/verysilent", StringComparison.OrdinalIgnoreCase)));
