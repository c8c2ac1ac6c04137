// Stand-in for the Windows registry where the build does not run on Windows: a key is a folder under
// Registry/HKEY_CURRENT_USER in the user's application data, and a value a file named after it holding
// its text, the default value "" as "@".
namespace Microsoft.Win32;

internal static class Registry
{
    public static readonly RegistryKey CurrentUser = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Registry", "HKEY_CURRENT_USER"));
}

internal sealed class RegistryKey(string folder) : IDisposable
{
    // Without access rights on folders here, the writable flag changes nothing.
    public RegistryKey CreateSubKey(string subkey, bool writable = true) => new(Directory.CreateDirectory(SubKeyFolder(subkey)).FullName);

    public void SetValue(string name, object value) => File.WriteAllText(Path.Combine(folder, name == "" ? "@" : name), value.ToString());

    public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
    {
        var path = SubKeyFolder(subkey);
        if (Directory.Exists(path)) Directory.Delete(path, true);
        else if (throwOnMissingSubKey) throw new ArgumentException("The registry key does not exist: " + subkey);
    }

    public void Dispose() { }

    // Each backslash of a registry path opens one folder deeper.
    private string SubKeyFolder(string subkey) => Path.Combine([folder, .. subkey.Split('\\')]);
}
