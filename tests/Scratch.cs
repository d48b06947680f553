using System.IO.Compression;

namespace OcaDimSetup.Tests;

/// <summary>A throw-away folder, and game copies made in it as the console lays their files out.</summary>
sealed class Scratch : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "ocadim-test-" + Guid.NewGuid().ToString("N"));

    public Scratch() => Directory.CreateDirectory(Root);

    public string this[string relative] => Path.Combine(Root, relative);

    /// <summary>romfs/ with one file, exefs/main.npdm holding the program id, exefs/main the build id.</summary>
    public string Copy(string name, ulong program = 0x0400486024DEC000, uint build = 0xfaccf3e0)
    {
        string copy = this[name];
        Directory.CreateDirectory(Path.Combine(copy, "romfs", "scene"));
        File.WriteAllText(Path.Combine(copy, "romfs", "scene", "field.bin"), "field");
        Directory.CreateDirectory(Path.Combine(copy, "exefs"));
        var npdm = new byte[0xC0];
        System.Text.Encoding.ASCII.GetBytes("META").CopyTo(npdm, 0);
        BitConverter.GetBytes(0x80u).CopyTo(npdm, 0x70);
        System.Text.Encoding.ASCII.GetBytes("ACI0").CopyTo(npdm, 0x80);
        BitConverter.GetBytes(program).CopyTo(npdm, 0x90);
        File.WriteAllBytes(Path.Combine(copy, "exefs", "main.npdm"), npdm);
        var main = new byte[0x60];
        System.Text.Encoding.ASCII.GetBytes("NSO0").CopyTo(main, 0);
        BitConverter.GetBytes(build).CopyTo(main, 0x40);
        File.WriteAllBytes(Path.Combine(copy, "exefs", "main"), main);
        return copy;
    }

    /// <summary>The same copy as a .nup: a zip with romfs/ and exefs/ at its root.</summary>
    public string Nup()
    {
        string nup = this["game.nup"];
        ZipFile.CreateFromDirectory(Copy("nup-contents"), nup);
        return nup;
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
