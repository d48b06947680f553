/*
 * Runs the whole install job from a .nup to a manifest, and checks how Build reports a failing or
 * cancelled builder. Build starts LongshotBuilder.exe from beside the test binaries, so these
 * tests run the real process rather than a fake. They also install tools into the scratch install
 * folder.
 */
namespace OcaDimSetup.Tests;

public class BuildTests
{
    /// <summary>
    /// Progress is thrown away here. Log writes are locked because Build's output handler runs on
    /// the process reader threads, not on the test thread.
    /// </summary>
    static Task<BuildResult> Build(string installDir, string source, List<string> log, CancellationToken cancel = default) =>
        Setup.Build(installDir, source, (_, _) => { }, line => { lock (log) log.Add(line); }, fsr: false, hotCode: true, cancel);

    [Fact]
    public async Task TheInstallJobInRunAsyncsOrder()
    {
        using var scratch = new Scratch();
        var setup = new Setup { InstallDir = scratch["install"] };
        setup.Choose(scratch.Nup());
        var log = new List<string>();
        var steps = new List<double>();

        // The chosen copy is a .nup, so EnsureSource extracts the zip into install/source.
        string source = setup.EnsureSource(log.Add);
        Assert.True(Setup.Verify(source).Ok);
        var built = await Setup.Build(setup.InstallDir, source, (fraction, _) => { lock (steps) steps.Add(fraction); },
            line => { lock (log) log.Add(line); }, setup.Fsr, setup.HotCode, CancellationToken.None);
        Assert.True(built.Ok, built.Tail);
        Setup.Remove(source);
        setup.WriteManifest();

        // The scratch copy holds three files (romfs/scene/field.bin, exefs/main.npdm, exefs/main),
        // so the builder prints [1/3] to [3/3].
        Assert.Contains(log, line => line.StartsWith("[1/3] "));
        // The last step line [3/3] maps to 0.1 + 0.9 * 3 / 3 = 1.0.
        Assert.Equal(1.0, steps.Max(), 6);
        Assert.True(File.Exists(scratch["install/tools/LLVM/.ocadim-tool"]));
        Assert.NotNull(setup.InstalledExe());
        Assert.True(File.Exists(scratch["install/romfs/scene/field.bin"]));
        Assert.False(Directory.Exists(source));
        Assert.True(setup.Installed);
    }

    [Fact]
    public async Task AFailingBuilderGivesItsCodeAndTail()
    {
        using var scratch = new Scratch();
        string source = scratch.Copy("copy");
        // Without exefs/main the builder prints its error line and exits with 3.
        File.Delete(Path.Combine(source, "exefs", "main"));

        var built = await Build(scratch["install"], source, new List<string>());

        Assert.False(built.Ok);
        Assert.Equal(3, built.Code);
        // Error is only set when LongshotBuilder.exe itself is missing; here the builder started,
        // so it stays null.
        Assert.Null(built.Error);
        Assert.EndsWith("error: no exefs/main in " + source, built.Tail);
    }

    [Fact]
    public async Task ACancelledBuildThrows()
    {
        using var scratch = new Scratch();
        // The token is already cancelled, so Build must throw rather than return a result.
        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            Build(scratch["install"], scratch.Copy("copy"), new List<string>(), new CancellationToken(canceled: true)));
    }
}
