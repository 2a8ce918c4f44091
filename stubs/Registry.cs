// Stand-in for the Windows registry (Microsoft.Win32.Registry), compiled into the net10.0 build only, which runs without Windows.
// One folder per key under ~/.local/share/registry/HKEY_CURRENT_USER (or HKEY_LOCAL_MACHINE)/<subkey, \ as />,
// one file per value, named after the value and holding its data as text.
using System.Globalization;

namespace Microsoft.Win32
{
    internal static class Registry
    {
        public static readonly RegistryKey CurrentUser = new("HKEY_CURRENT_USER");
        public static readonly RegistryKey LocalMachine = new("HKEY_LOCAL_MACHINE");
    }

    internal sealed class RegistryKey(string name) : IDisposable
    {
        private string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "registry", name);
        private RegistryKey Sub(string subKey) => new(Path.Combine(name, subKey.Replace('\\', '/').Trim('/')));
        public RegistryKey CreateSubKey(string subKey, bool writable) { var key = Sub(subKey); Directory.CreateDirectory(key.Folder); return key; }
        public RegistryKey? OpenSubKey(string subKey, bool writable) { var key = Sub(subKey); return Directory.Exists(key.Folder) ? key : null; }
        public object? GetValue(string valueName) => File.Exists(Path.Combine(Folder, valueName)) ? File.ReadAllText(Path.Combine(Folder, valueName)) : null;
        public void SetValue(string valueName, object value, RegistryValueKind kind = RegistryValueKind.String) => File.WriteAllText(Path.Combine(Folder, valueName), Convert.ToString(value, CultureInfo.InvariantCulture));
        public void DeleteSubKeyTree(string subKey, bool throwOnMissingSubKey)
        {
            var key = Sub(subKey);
            if (Directory.Exists(key.Folder)) Directory.Delete(key.Folder, true);
            else if (throwOnMissingSubKey) throw new ArgumentException("Subkey not found: " + subKey);
        }
        public void Dispose() { }
    }
}
