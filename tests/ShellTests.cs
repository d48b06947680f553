/*
 * Checks the bytes of a hand-written .lnk, the contents of run.bat, and that Uninstall removes
 * both shortcuts and the install folder.
 */
using System.Text;

namespace OcaDimSetup.Tests;

public class ShellTests
{
    [Fact]
    public void MakeShortcutWritesAShellLink()
    {
        using var scratch = new Scratch();
        string link = scratch["menu/OcaDim.lnk"], folder = @"C:\Jeux\OcaDim", icon = folder + @"\ocadim.ico";
        // The paths are never opened, only written into the link, so they need not exist.
        Shell.MakeShortcut(link, folder + @"\run.bat", folder, icon);

        byte[] data = File.ReadAllBytes(link);
        // 0x4C is the header size, and it is also the offset where LinkInfo starts.
        Assert.Equal(0x4C, BitConverter.ToInt32(data, 0));
        Assert.Equal(new Guid("00021401-0000-0000-C000-000000000046"), new Guid(data.Skip(4).Take(16).ToArray()));
        // LinkInfo follows the 76-byte header; its LocalBasePath offset points at the target.
        int info = 0x4C, localBasePath = info + BitConverter.ToInt32(data, info + 16);
        // The target "C:\Jeux\OcaDim\run.bat" is 22 ANSI bytes plus its terminating zero, hence
        // 23.
        Assert.Equal(folder + @"\run.bat" + "\0", Encoding.Default.GetString(data, localBasePath, 23));
        // The StringData starts at LinkInfo plus LinkInfoSize and runs up to the 4-byte
        // TerminalBlock. Reading it as UTF-16 turns each ushort count into one char.
        string rest = Encoding.Unicode.GetString(data, info + BitConverter.ToInt32(data, info), data.Length - info - BitConverter.ToInt32(data, info) - 4);
        // The folder count is 14 and the icon count is 25, each followed by its text, with no
        // terminators.
        Assert.Equal((char)folder.Length + folder + (char)icon.Length + icon, rest);
        Assert.Equal(0, BitConverter.ToInt32(data, data.Length - 4));
    }

    [Fact]
    public void TheRunnerStartsTheGameFromItsFolder()
    {
        using var scratch = new Scratch();
        var setup = new Setup { InstallDir = scratch.Root };
        Shell.WriteRunner(setup);
        string runner = File.ReadAllText(scratch["run.bat"]);
        Assert.Contains("cd /d \"%~dp0\"", runner);
        Assert.Contains("OcaDim.exe", runner);
    }

    [Fact]
    public void UninstallRemovesTheShortcutsAndTheFolder()
    {
        using var scratch = new Scratch();
        // Mono takes the desktop from XDG_DESKTOP_DIR: the test's own, not the user's.
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", scratch["desktop"]);
        var setup = new Setup { InstallDir = scratch["install"] };
        Directory.CreateDirectory(setup.InstallDir);
        File.WriteAllText(scratch["install/OcaDim.exe"], "game");
        setup.WriteManifest();
        Shell.WriteRunner(setup);
        string desktop = setup.Shortcut(Environment.SpecialFolder.DesktopDirectory);
        // InstalledExe is not null because OcaDim.exe was written above.
        Shell.MakeShortcut(desktop, scratch["install/run.bat"], setup.InstallDir, setup.InstalledExe()!);
        // WriteStartMenu uses the embedded icon when the resource exists, and otherwise the exe
        // path.
        Shell.WriteStartMenu(setup);
        string menu = setup.Shortcut(Environment.SpecialFolder.Programs);
        Assert.True(File.Exists(desktop) && File.Exists(menu));

        // Uninstall throws if any process named OcaDim is running, so this test assumes none is.
        Shell.Uninstall(setup);

        Assert.False(File.Exists(desktop));
        Assert.False(File.Exists(menu));
        Assert.False(Directory.Exists(setup.InstallDir));
    }
}
