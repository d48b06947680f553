/*
 * Covers Setup's choice of game copy, the source folder, the check of the game copy, the manifest,
 * and the .building lock, all on scratch folders.
 */
namespace OcaDimSetup.Tests;

public class SetupTests
{
    [Fact]
    public void ChoosingTheGame()
    {
        using var scratch = new Scratch();
        var setup = new Setup();
        // A fresh Setup has neither a .nup nor folders chosen.
        Assert.False(setup.HasGame);

        string nup = scratch.Nup();
        setup.Choose(nup);
        Assert.True(setup.HasGame);
        Assert.Contains(nup, setup.GameLabel);

        string copy = scratch.Copy("copy");
        setup.ChooseFolders(Path.Combine(copy, "romfs"), Path.Combine(copy, "exefs"));
        Assert.Contains(Path.Combine(copy, "exefs"), setup.GameLabel);
        // Choosing folders clears the earlier .nup, so the label switches to the folder form.
        Assert.DoesNotContain(nup, setup.GameLabel);

        // Both choose methods check the paths before assigning anything, so a failed call leaves
        // the earlier choice in place.
        Assert.Throws<FileNotFoundException>(() => setup.Choose(scratch["missing.nup"]));
        Assert.Throws<DirectoryNotFoundException>(() => setup.ChooseFolders(Path.Combine(copy, "romfs"), scratch["missing"]));
    }

    [Fact]
    public void EnsureSourceCopiesTheTwoFoldersIntoAnEmptiedSource()
    {
        using var scratch = new Scratch();
        var setup = new Setup { InstallDir = scratch["install"] };
        string copy = scratch.Copy("copy");
        setup.ChooseFolders(Path.Combine(copy, "romfs"), Path.Combine(copy, "exefs"));
        // A stale file left in source shows that EnsureSource deletes the folder before copying,
        // not merely overwrites it.
        Directory.CreateDirectory(scratch["install/source/romfs"]);
        File.WriteAllText(scratch["install/source/romfs/stale.bin"], "from another copy");

        var log = new List<string>();
        string source = setup.EnsureSource(log.Add);

        Assert.True(File.Exists(Path.Combine(source, "romfs", "scene", "field.bin")));
        Assert.True(File.Exists(Path.Combine(source, "exefs", "main")));
        Assert.False(File.Exists(Path.Combine(source, "romfs", "stale.bin")));
        // EnsureSource reports exactly one line, whichever kind of copy is chosen.
        Assert.Single(log);
    }

    [Fact]
    public void VerifyAcceptsOnlyTheExpectedGame()
    {
        using var scratch = new Scratch();
        var good = Setup.Verify(scratch.Copy("good"));
        Assert.True(good.Ok);
        Assert.Contains("0400486024DEC000", good.Text);

        var program = Setup.Verify(scratch.Copy("program", program: 0x0100000000010000));
        Assert.False(program.Ok);
        Assert.Contains("0100000000010000", program.Text);

        // BitConverter writes the uint little-endian, so the bytes at 0x40 are 11 22 33 44, and
        // Verify prints them in that order.
        var build = Setup.Verify(scratch.Copy("build", build: 0x44332211));
        Assert.False(build.Ok);
        Assert.Contains("11223344", build.Text);

        string missing = scratch.Copy("missing");
        File.Delete(Path.Combine(missing, "exefs", "main.npdm"));
        var none = Setup.Verify(missing);
        Assert.False(none.Ok);
        Assert.Contains("main.npdm", none.Text);

        string broken = scratch.Copy("broken");
        // Zeroed bytes are long enough for the header, but without the META magic aci becomes -1,
        // so the file is refused as unreadable.
        File.WriteAllBytes(Path.Combine(broken, "exefs", "main.npdm"), new byte[0x74]);
        Assert.False(Setup.Verify(broken).Ok);
    }

    [Fact]
    public void TheManifestMarksTheFolderInstalled()
    {
        using var scratch = new Scratch();
        var setup = new Setup { InstallDir = scratch.Root };
        Assert.False(setup.Installed);
        Assert.Null(setup.InstalledVersion());

        // The manifest holds just the version string, which InstalledVersion reads back trimmed.
        setup.WriteManifest();
        Assert.True(setup.Installed);
        Assert.Equal(Setup.Version, setup.InstalledVersion());
    }

    [Fact]
    public void OneBuildLockAFolder()
    {
        using var scratch = new Scratch();
        // The folder does not exist yet; TryTake creates it before making .building.
        string folder = scratch["new"];
        var first = BuildLock.TryTake(folder);
        Assert.NotNull(first);
        // CreateNew fails while .building exists, so the second take returns null.
        Assert.Null(BuildLock.TryTake(folder));
        first!.Dispose();
        // Dispose deleted .building, so the folder can be taken again.
        using var again = BuildLock.TryTake(folder);
        Assert.NotNull(again);
    }
}
