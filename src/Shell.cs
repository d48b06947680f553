using System.Diagnostics;
using System.Text;

namespace OcaDimSetup;

/// <summary>The Windows shell side: the runner, the shortcuts, play, open, uninstall.</summary>
internal static class Shell
{
    static string Runner(Setup setup) => Path.Combine(setup.InstallDir, "run.bat");

    /// <summary>run.bat starts the game from its own folder; the shortcuts point at it.</summary>
    public static void WriteRunner(Setup setup) =>
        File.WriteAllText(Runner(setup), "@echo off\r\ncd /d \"%~dp0\"\r\nstart \"\" \"OcaDim.exe\"\r\n");

    /// <summary>A shell link (.lnk, MS-SHLLINK) written by hand, so that no COM is needed:
    /// the header, a LinkInfo with the target as local path, the working folder and the icon.</summary>
    public static void MakeShortcut(string link, string target, string workingDir, string icon)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(link))!);
        using var w = new BinaryWriter(File.Create(link), Encoding.Unicode);

        // ShellLinkHeader: size, CLSID, HasLinkInfo | HasWorkingDir | HasIconLocation | IsUnicode,
        // then attributes, three times, size and icon index all zero, show command 1 (normal).
        w.Write(0x4C);
        w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
        w.Write(0x02 | 0x10 | 0x40 | 0x80);
        w.Write(new byte[4 + 24 + 4 + 4]);
        w.Write(1);
        w.Write(new byte[2 + 2 + 4 + 4]);

        // LinkInfo: a 0x1C header, a VolumeID for a fixed drive with an empty label, the target as
        // LocalBasePath and an empty CommonPathSuffix, both in the system's ANSI code page.
        byte[] path = Encoding.Default.GetBytes(target + "\0");
        const int header = 0x1C, volume = 0x11;
        w.Write(header + volume + path.Length + 1);
        w.Write(header);
        w.Write(1);                               // VolumeIDAndLocalBasePath
        w.Write(header);                          // VolumeID
        w.Write(header + volume);                 // LocalBasePath
        w.Write(0);                               // no CommonNetworkRelativeLink
        w.Write(header + volume + path.Length);   // CommonPathSuffix
        w.Write(volume);
        w.Write(3);                               // DRIVE_FIXED
        w.Write(0);                               // serial number
        w.Write(0x10);                            // label offset
        w.Write((byte)0);
        w.Write(path);
        w.Write((byte)0);

        // StringData: counted UTF-16 strings, the working folder, then the icon.
        foreach (string text in new[] { workingDir, icon })
        {
            w.Write((ushort)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }
        w.Write(0);                               // TerminalBlock
    }

    public static void WriteStartMenu(Setup setup) =>
        MakeShortcut(setup.Shortcut(Environment.SpecialFolder.Programs), Runner(setup), setup.InstallDir,
            setup.IconPath() ?? Path.Combine(setup.InstallDir, "OcaDim.exe"));

    public static void Play(Setup setup) =>
        Process.Start(new ProcessStartInfo(Runner(setup)) { UseShellExecute = true, WorkingDirectory = setup.InstallDir });

    public static void OpenFolder(string dir) =>
        Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });

    /// <summary>Removes both shortcuts and the whole install folder, never while the game runs.</summary>
    public static void Uninstall(Setup setup)
    {
        if (setup.GameIsRunning()) throw new InvalidOperationException("Fermez OcaDim avant de le désinstaller.");
        foreach (var folder in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs })
        {
            string link = setup.Shortcut(folder);
            if (File.Exists(link)) File.Delete(link);
        }
        if (Directory.Exists(setup.InstallDir)) Directory.Delete(setup.InstallDir, recursive: true);
    }
}
