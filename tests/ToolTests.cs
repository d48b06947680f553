/*
 * Tests tools.lock parsing and ToolInstaller against a loopback HTTP server that serves an
 * in-memory zip. The tests cover mirror fallback, the digest check, extraction that stays inside
 * the tools folder, and seeding from an existing folder.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;

namespace OcaDimSetup.Tests;

public class ToolsLockTests
{
    const string Digest = "5ef7a15e7eb6d0ba9ac2b3226ebb0ff161dcca794857eb4856176d83a5e0a21e";
    /// <summary>
    /// A line that parses: the keyword tool, then name, version, platform, lowercase SHA-256, size,
    /// path, a dash, and an https URL.
    /// </summary>
    const string Good = "tool LLVM 1 windows-x64 " + Digest + " 242 LongshotBuilder/tools/LLVM - https://a.invalid/x.zip";

    static List<BuildTool> Read(params string[] lines)
    {
        using var scratch = new Scratch();
        File.WriteAllLines(scratch["tools.lock"], lines);
        return ToolsLock.Read(scratch["tools.lock"]);
    }

    /// <summary>
    /// Each case differs from Good in one way: missing fields, no URL, an uppercase digest, a
    /// signed size, a path outside LongshotBuilder/tools, plain http, or a second line for the same
    /// tool name in another case.
    /// </summary>
    [Theory]
    [InlineData("LLVM 1 windows-x64")]
    [InlineData("tool LLVM 1 windows-x64 " + Digest + " 242 LongshotBuilder/tools/LLVM -")]
    [InlineData("tool LLVM 1 windows-x64 5EF7A15E7EB6D0BA9AC2B3226EBB0FF161DCCA794857EB4856176D83A5E0A21E 242 LongshotBuilder/tools/LLVM - https://a.invalid/x.zip")]
    [InlineData("tool LLVM 1 windows-x64 " + Digest + " +242 LongshotBuilder/tools/LLVM - https://a.invalid/x.zip")]
    [InlineData("tool LLVM 1 windows-x64 " + Digest + " 242 tools/LLVM - https://a.invalid/x.zip")]
    [InlineData("tool LLVM 1 windows-x64 " + Digest + " 242 LongshotBuilder/tools/LLVM - http://a.invalid/x.zip")]
    [InlineData(Good, "tool llvm 2 windows-x64 " + Digest + " 242 LongshotBuilder/tools/LLVM2 - https://a.invalid/y.zip")]
    public void ABadLineThrows(params string[] lines) =>
        Assert.Throws<FormatException>(() => Read(lines));

    [Fact]
    public void AnotherSystemsLineIsSkipped()
    {
        // The linux-x64 line is wrong in almost every field yet does not throw, so lines for other
        // platforms are skipped before they are checked. Comments and blank lines are skipped too.
        var tools = Read("# comment", "", "tool LLVM 1 linux-x64 nothing-checked 0 elsewhere - ftp://x", Good);
        Assert.Equal("1", Assert.Single(tools).Version);
    }
}

public class ToolInstallerTests
{
    /// <summary>Serves fixed files on 127.0.0.1; any other path answers 404.</summary>
    sealed class Server : IDisposable
    {
        readonly HttpListener listener = new();
        public readonly string Url;

        public Server(Dictionary<string, byte[]> files)
        {
            // Binding port 0 makes the system pick a free port, which is read and released for the
            // HttpListener prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    // Files are keyed by absolute path such as /llvm.zip, and anything else is
                    // answered with 404.
                    if (files.TryGetValue(context.Request.Url.AbsolutePath, out byte[]? body))
                        await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                    else context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => listener.Close();
    }

    static byte[] Zip(string entry)
    {
        var memory = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed, and that disposal
        // is what writes the zip's central directory.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
        using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
            writer.Write("clang");
        return memory.ToArray();
    }

    static string Sha256(byte[] data)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    static async Task<ToolInstaller> Install(Scratch scratch, byte[] served, string sha256)
    {
        using var server = new Server(new Dictionary<string, byte[]> { ["/llvm.zip"] = served });
        // The first mirror, gone.zip, answers 404, so a successful install proves the installer
        // moved on to the second. The size is the exact length served.
        var tool = new BuildTool("LLVM", "1", sha256, served.Length, "LongshotBuilder/tools/LLVM", "-",
            new[] { server.Url + "gone.zip", server.Url + "llvm.zip" });
        var installer = new ToolInstaller(scratch["tools"], new List<BuildTool> { tool }, _ => { });
        await installer.InstallAsync((_, _) => { }, CancellationToken.None);
        return installer;
    }

    [Fact]
    public async Task TheSecondMirrorServesTheTool()
    {
        using var scratch = new Scratch();
        byte[] archive = Zip("bin/clang.exe");
        var installer = await Install(scratch, archive, Sha256(archive));
        Assert.True(installer.AllPresent);
        Assert.Equal("clang", File.ReadAllText(scratch["tools/LLVM/bin/clang.exe"]));
        // After extraction the tool folder gets a .ocadim-tool stamp holding the archive's digest.
        Assert.Equal(Sha256(archive), File.ReadAllText(scratch["tools/LLVM/.ocadim-tool"]).Trim());
    }

    [Fact]
    public async Task AnArchiveOfAnotherDigestFails()
    {
        using var scratch = new Scratch();
        byte[] archive = Zip("bin/clang.exe");
        // The archive downloads fine but its hash differs from the expected digest, so the
        // installer rejects it with a download failure.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Install(scratch, archive, new string('0', 64)));
        Assert.StartsWith("Le téléchargement de LLVM a échoué.", error.Message);
    }

    [Fact]
    public async Task AnArchiveReachingOutsideIsRefused()
    {
        using var scratch = new Scratch();
        // An entry named ../x would land beside the tool folder if extracted as is.
        byte[] archive = Zip("../x");
        await Assert.ThrowsAsync<InvalidDataException>(() => Install(scratch, archive, Sha256(archive)));
        Assert.False(File.Exists(scratch["tools/x"]));
    }

    [Fact]
    public void SeedLeavesAFolderStampedForAnotherDigest()
    {
        using var scratch = new Scratch();
        Directory.CreateDirectory(scratch["seed/LLVM"]);
        // The seed folder is stamped with a different digest than the tool expects ('b' versus 'a'
        // repeated), so Seed must not copy it in.
        File.WriteAllText(scratch["seed/LLVM/.ocadim-tool"], new string('b', 64));
        var tool = new BuildTool("LLVM", "1", new string('a', 64), 1, "LongshotBuilder/tools/LLVM", "-", new[] { "https://a.invalid/x.zip" });
        var installer = new ToolInstaller(scratch["tools"], new List<BuildTool> { tool }, _ => { });

        installer.Seed(scratch["seed"]);
        Assert.False(installer.AllPresent);
        Assert.False(Directory.Exists(scratch["tools/LLVM"]));
    }
}
