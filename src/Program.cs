/*
 * Installs or removes a per-user app whose files are embedded in this executable. Main reads the
 * flags: /UNINSTALL goes to Uninstall, and otherwise the installer stops running manager
 * processes, extracts both payloads under LocalApplicationData, copies itself as Uninstall.exe,
 * writes the uninstall entry and a URL protocol handler, adds a Start menu shortcut, then launches
 * the manager. /VERYSILENT suppresses every message box in both paths. Any exception from either
 * path is written to a temp file, and Main returns 1.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

internal static class Program
{
    private const string Version = "1.4.10";
    private const string AppResource = "BRAVIDOR.FabricModManager.Payload.exe";
    private const string SyncResource = "BRAVIDOR.FabricModSync.Payload.jar";
    private const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BRAVIDORFabricModManager";

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint owner, string text, string caption, uint type);

    [STAThread]
    private static int Main(string[] args)
    {
        // This is read before the try so the catch block can also honour it.
        var silent = args.Any(arg => arg.Equals("/VERYSILENT", StringComparison.OrdinalIgnoreCase));
        try
        {
            var installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "BRAVIDOR Fabric Mod Manager");
            // Uninstall returns before any folder is created or process stopped.
            if (args.Any(arg => arg.Equals("/UNINSTALL", StringComparison.OrdinalIgnoreCase))) return Uninstall(installDir, silent);

            Directory.CreateDirectory(installDir);
            // A running manager would hold its exe open, so the move over it in Extract would
            // fail.
            StopManager();
            Extract(AppResource, Path.Combine(installDir, "FabricModManager.exe"));
            var assetsDir = Path.Combine(installDir, "Assets");
            Directory.CreateDirectory(assetsDir);
            Extract(SyncResource, Path.Combine(assetsDir, "Fabric-Mod-Sync-Fabric-26.2-1.0.0.jar"));
            // The running installer doubles as the uninstaller; the registry strings start it
            // again with /UNINSTALL.
            File.Copy(Environment.ProcessPath!, Path.Combine(installDir, "Uninstall.exe"), true);
            Register(installDir);
            CreateShortcut(installDir);
            // 0x40 is MB_ICONINFORMATION; 0x10 below is MB_ICONERROR.
            if (!silent) MessageBoxW(0, "Fabric Mod Manager " + Version + " was installed successfully.", "Dalmezo Development Lab", 0x40);
            // The manager is launched even in silent mode.
            Process.Start(new ProcessStartInfo(Path.Combine(installDir, "FabricModManager.exe")) { UseShellExecute = true });
            return 0;
        }
        catch (Exception ex)
        {
            // A failure to write the log is swallowed so the original error still reaches the
            // message box and exit code.
            try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "FabricModManager-installer-error.txt"), ex.ToString()); } catch { }
            if (!silent) MessageBoxW(0, ex.Message, "Fabric Mod Manager installation failed", 0x10);
            return 1;
        }
    }

    private static void Extract(string resource, string destination)
    {
        // Copying into a .new file and then moving it means a failed copy never truncates an
        // existing destination.
        var temp = destination + ".new";
        var assembly = Assembly.GetExecutingAssembly();
        // Exact or suffix matching accepts a resource name carrying an extra prefix; the first
        // match wins.
        var name = assembly.GetManifestResourceNames().FirstOrDefault(found => found.Equals(resource, StringComparison.Ordinal) || found.EndsWith(resource, StringComparison.Ordinal));
        // A missing resource throws with the list of available names, which ends up in the error
        // log.
        using (var input = name is null ? null : assembly.GetManifestResourceStream(name))
        using (input ?? throw new InvalidDataException("Installer payload is missing: " + resource + ". Available resources: " + string.Join(", ", assembly.GetManifestResourceNames())))
        using (var output = File.Create(temp)) input.CopyTo(output);
        File.Move(temp, destination, true);
    }

    private static void StopManager()
    {
        // This matches every process with that name, wherever its exe lives.
        foreach (var process in Process.GetProcessesByName("FabricModManager"))
        {
            try
            {
                // The manager gets 3 seconds to close its window; after that Kill(true) ends it
                // and its child processes.
                process.CloseMainWindow();
                // An already-exited or inaccessible process raises one of the caught exceptions,
                // and the loop moves on.
                if (!process.WaitForExit(3000))
                {
                    process.Kill(true);
                    process.WaitForExit(10000);
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception) { }
        }
    }

    private static void Register(string installDir)
    {
        var exe = Path.Combine(installDir, "FabricModManager.exe");
        var uninstall = Path.Combine(installDir, "Uninstall.exe");
        // HKCU keys need no elevation and list the app only for the current user.
        using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath, true))
        {
            key!.SetValue("DisplayName", "Fabric Mod Manager");
            key.SetValue("DisplayVersion", Version);
            key.SetValue("Publisher", "Dalmezo Development Lab");
            key.SetValue("DisplayIcon", exe);
            key.SetValue("InstallLocation", installDir);
            // The quotes keep the path with spaces as one command token.
            key.SetValue("UninstallString", '"' + uninstall + "\" /UNINSTALL");
            key.SetValue("QuietUninstallString", '"' + uninstall + "\" /UNINSTALL /VERYSILENT");
        }
        // This registers the bravidor-fabric-mods URL scheme; opening such a link runs the manager
        // with the URL as %1.
        using var handler = Registry.CurrentUser.CreateSubKey(@"Software\Classes\bravidor-fabric-mods")!;
        handler.SetValue("", "URL:BRAVIDOR Fabric Mod Sync");
        // The empty "URL Protocol" value is what marks the key as a URL scheme handler.
        handler.SetValue("URL Protocol", "");
        using var command = handler.CreateSubKey(@"shell\open\command")!;
        command.SetValue("", '"' + exe + "\" \"%1\"");
    }

    private static void CreateShortcut(string installDir)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "BRAVIDOR");
        Directory.CreateDirectory(folder);
        var link = Path.Combine(folder, "Fabric Mod Manager.lnk");
        const string script = "$s=(New-Object -ComObject WScript.Shell).CreateShortcut($env:ShortcutLink);$s.TargetPath=$env:ShortcutTarget;$s.WorkingDirectory=$env:ShortcutFolder;$s.Save()";
        // Paths reach the script as environment variables rather than being spliced into its text, so
        // spaces or quotes cannot break it; arguments after -Command would be joined into that text.
        using var process = Process.Start(new ProcessStartInfo("powershell.exe") { UseShellExecute = false, CreateNoWindow = true, ArgumentList = { "-NoProfile", "-Command", script }, Environment = { ["ShortcutLink"] = link, ["ShortcutTarget"] = Path.Combine(installDir, "FabricModManager.exe"), ["ShortcutFolder"] = installDir } });
        // The wait is capped at 10 seconds and the result is not checked, so a shortcut failure
        // does not fail the install.
        process?.WaitForExit(10000);
    }

    private static int Uninstall(string installDir, bool silent)
    {
        // 0x24 is Yes/No with a question icon; any answer other than IDYES (6) exits with 0 and
        // changes nothing.
        if (!silent && MessageBoxW(0, "Remove Fabric Mod Manager? Minecraft mods and worlds will remain.", "Uninstall Fabric Mod Manager", 0x24) != 6) return 0;
        StopManager();
        var exe = Path.Combine(installDir, "FabricModManager.exe");
        if (File.Exists(exe)) File.Delete(exe);
        var jar = Path.Combine(installDir, "Assets", "Fabric-Mod-Sync-Fabric-26.2-1.0.0.jar");
        if (File.Exists(jar)) File.Delete(jar);
        var link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "BRAVIDOR", "Fabric Mod Manager.lnk");
        if (File.Exists(link)) File.Delete(link);
        // Passing false means a missing key is not an error, so a repeated uninstall still
        // succeeds.
        Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\bravidor-fabric-mods", false);
        var current = Environment.ProcessPath!;
        // The ping of two echoes delays about a second so this process can exit and release its
        // own file before del runs; rmdir then removes the whole install folder, including
        // anything else in it. The line goes to cmd.exe as it stands: an argument list would escape
        // its quotes as \", which cmd.exe does not read as an escape.
        Process.Start(new ProcessStartInfo("cmd.exe") { UseShellExecute = false, CreateNoWindow = true, Arguments = "/d /c ping 127.0.0.1 -n 2 > nul & del /f /q \"" + current + "\" & rmdir /s /q \"" + installDir + "\"" });
        // This returns at once so the process ends before the delayed del runs.
        return 0;
    }
}
