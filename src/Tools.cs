using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace OcaDimSetup;

// One build tool, taken from tools.lock.
internal sealed record BuildTool(string Name, string Version, string Sha256, long Size, string Dest, string Prefix, string[] Urls);

internal static class ToolsLock
{
    public const string System = "windows-x64";

    // every tool for THIS system, in tools.lock order; any line that is neither a comment nor a tool is
    // an error
    public static List<BuildTool> Read(string path)
    {
        var tools = new List<BuildTool>();
        var named = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (!line.StartsWith("tool ", StringComparison.Ordinal))
                throw new FormatException($"tools.lock: a line that is neither a comment nor a tool: {line}");
            // Runs of spaces between fields are allowed. Nine fields means at least one URL.
            var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 9) throw new FormatException($"tools.lock: a tool line is short of a field: {line}");
            // Lines for other systems are skipped before the remaining checks, so the same name
            // may appear once per system.
            if (f[3] != System) continue; // another system's tool: never taken for this machine
            if (f[4].Length != 64 || f[4] != f[4].ToLowerInvariant())
                throw new FormatException($"tools.lock: {f[1]}'s SHA-256 is not 64 lowercase hex digits");
            // NumberStyles.None refuses signs, spaces and separators. This class's System constant
            // hides the namespace, hence global::.
            if (!long.TryParse(f[5], global::System.Globalization.NumberStyles.None,
                               global::System.Globalization.CultureInfo.InvariantCulture, out long size) || size <= 0)
                throw new FormatException($"tools.lock: {f[1]}'s size is not a positive number");
            // Names are unique per system, ignoring case.
            if (!named.Add(f[1])) throw new FormatException($"tools.lock: {f[1]} is named twice");
            if (!f[6].StartsWith("LongshotBuilder/tools/", StringComparison.Ordinal))
                throw new FormatException($"tools.lock: {f[1]}'s dest is not under LongshotBuilder/tools/: {f[6]}");
            var urls = f.Skip(8).ToArray();
            if (urls.Length == 0 || urls.Any(u => !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                throw new FormatException($"tools.lock: {f[1]} has no https URL");
            tools.Add(new BuildTool(f[1], f[2], f[4], size, f[6], f[7], urls));
        }
        return tools;
    }
}

// Puts the build tools down where the build looks for them, and only there.
internal sealed class ToolInstaller
{
    private readonly string root;
    private readonly List<BuildTool> tools;
    private readonly Action<string> line;

    public ToolInstaller(string root, List<BuildTool> tools, Action<string> line)
    { this.root = root; this.tools = tools; this.line = line; }

    public bool AllPresent => tools.All(Present);

    public string FolderOf(BuildTool tool) =>
        Path.Combine(root, tool.Dest.TrimEnd('/').Split('/').Last()); // LongshotBuilder/tools/LLVM -> LLVM

    private string StampPath(BuildTool tool) => Path.Combine(FolderOf(tool), ".ocadim-tool");
    /// <summary>
    /// The digest in the name keeps an old version's archive from being mistaken for the new one.
    /// Read guarantees 64 characters, so the slice is in range.
    /// </summary>
    private string ArchivePath(BuildTool tool) =>
        Path.Combine(root, ".downloads", $"{tool.Name}-{tool.Sha256[..12]}.zip");

    // present means: this version's stamp sits in the right folder; a folder with neither is absent.
    // A stamp that cannot be read is not a lock state: the folder is not there for us, and Install just fetches again.
    private bool Present(BuildTool tool)
    {
        // WriteStamp ends the digest with a newline, so the text is trimmed before comparing.
        try { return File.Exists(StampPath(tool)) && File.ReadAllText(StampPath(tool)).Trim() == tool.Sha256; }
        catch (IOException) { return false; }
    }

    // The tools already unpacked in `seedRoot`, exactly as Install puts them: preferred over the network.
    // A folder stamped for another digest holds another version and is left for Install to fetch; the others
    // are copied and restamped, so the stamp names the sha256 the lock names. Only the folders the requested
    // version's stamp does not already put there are taken.
    public void Seed(string seedRoot)
    {
        foreach (var tool in tools)
        {
            if (Present(tool)) continue;
            string there = Path.Combine(seedRoot, Path.GetFileName(FolderOf(tool)));
            if (!Directory.Exists(there)) continue;
            string stamp = Path.Combine(there, Path.GetFileName(StampPath(tool)));
            if (File.Exists(stamp) && File.ReadAllText(stamp).Trim() != tool.Sha256) continue;
            line($"{tool.Name}: taken from {there}");
            CopyTree(there, FolderOf(tool));
            // Restamping makes Present true for this lock's digest on the next run.
            WriteStamp(tool);
        }
    }

    // Download, check, unpack. `progress` gets one shared fraction over every archive that is fetched.
    public async Task InstallAsync(Action<double, string> progress, CancellationToken cancel)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(60) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("OcaDimSetup/0.0.1");

        var todo = tools.Where(t => !Present(t)).ToList();
        if (todo.Count == 0)
        {
            line("The build tools are all here: nothing to download.");
            progress(1, "Outils déjà installés");
            return;
        }
        long totalBytes = todo.Sum(t => t.Size), doneBytes = 0;

        foreach (var tool in todo)
        {
            cancel.ThrowIfCancellationRequested();
            string archive = ArchivePath(tool);
            Directory.CreateDirectory(Path.GetDirectoryName(archive)!);

            if (!await ArchiveIsGoodAsync(archive, tool, cancel))
                if (!await FetchAsync(http, tool, archive,
                    fraction => progress(totalBytes == 0 ? 0 :
                        (doneBytes + (long)(fraction * tool.Size)) / (double)totalBytes,
                        $"{tool.Name} {tool.Version} · {fraction * 100:0}%"), cancel))
                    throw new InvalidOperationException(
                        $"Le téléchargement de {tool.Name} a échoué. Vérifiez la connexion, ou réessayez : le dossier garde ce qui est déjà là.");

            progress(totalBytes == 0 ? 0 : Math.Min(1, (doneBytes + tool.Size) / (double)totalBytes),
                     $"Décompression de {tool.Name}");
            Unpack(archive, tool);
            // The stamp is written only after every entry is out. An interrupted unpack therefore
            // leaves the tool absent, and the next run unpacks it again over what is there.
            WriteStamp(tool);
            // A reused archive still counts its size, so the shared fraction keeps moving.
            doneBytes += tool.Size;
            line($"{tool.Name} {tool.Version}: {FolderOf(tool)}");
        }
        progress(1, "Outils installés");
    }

    // a previous download still there and still right costs no second download
    private static async Task<bool> ArchiveIsGoodAsync(string archive, BuildTool tool, CancellationToken cancel)
    {
        if (!File.Exists(archive) || new FileInfo(archive).Length != tool.Size) return false;
        return await HashAsync(archive, cancel) == tool.Sha256;
    }

    private async Task<bool> FetchAsync(HttpClient http, BuildTool tool, string archive,
        Action<double> progress, CancellationToken cancel)
    {
        foreach (string url in tool.Urls)
        {
            cancel.ThrowIfCancellationRequested();
            string part = archive + ".part"; // the archive is only ever moved whole, by the SHA-256 this builder pins
            try
            {
                // Only the headers are awaited here, so the body streams to disk rather than into
                // memory.
                using var answer = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel);
                if (!answer.IsSuccessStatusCode) { line($"  {tool.Name}: {url} → HTTP {(int)answer.StatusCode}"); continue; }
                // This is used for progress only. Acceptance rests on the lock's size and digest
                // below.
                long expected = answer.Content.Headers.ContentLength ?? tool.Size;
                using (var source = await answer.Content.ReadAsStreamAsync(cancel))
                using (var target = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
                {
                    var buffer = new byte[64 * 1024];
                    long read = 0; int n;
                    while ((n = await source.ReadAsync(buffer, cancel)) > 0)
                    {
                        cancel.ThrowIfCancellationRequested();
                        await target.WriteAsync(buffer.AsMemory(0, n), cancel);
                        read += n;
                        progress(expected <= 0 ? 0 : Math.Min(1, read / (double)expected));
                    }
                }
                // The cheap size check runs before the file is hashed.
                if (new FileInfo(part).Length != tool.Size || await HashAsync(part, cancel) != tool.Sha256)
                {
                    line($"  {tool.Name}: the file at {url} is not the one tools.lock names (size or SHA-256)");
                    File.Delete(part);
                    continue;
                }
                // This replaces any stale archive that failed ArchiveIsGoodAsync.
                File.Move(part, archive, overwrite: true);
                return true;
            }
            catch (Exception error) when (error is HttpRequestException or IOException)
            {
                // Only HTTP and IO failures move on to the next mirror. Any other exception,
                // cancellation included, leaves InstallAsync.
                line($"  {tool.Name}: {url} → {error.Message}");
                // A leftover part is harmless because the next attempt opens it with
                // FileMode.Create.
                try { File.Delete(part); } catch (IOException) { }
            }
        }
        // Every mirror failed, and InstallAsync turns this into its error.
        return false;
    }

    // the destination folder taken WHOLE: the archive's entries under `prefix` land under `dest`'s own name, nothing is flattened
    private void Unpack(string archive, BuildTool tool)
    {
        string folder = FolderOf(tool);
        Directory.CreateDirectory(folder);
        // A prefix of "-" means none. With prefix "top", the entry "top/bin/x.exe" lands as
        // bin/x.exe.
        string prefix = tool.Prefix == "-" ? "" : tool.Prefix.Trim('/').Replace('\\', '/') + "/";
        using var zip = ZipFile.OpenRead(archive);
        foreach (var entry in zip.Entries)
        {
            string rel = entry.FullName.Replace('\\', '/');
            if (prefix.Length > 0 && !rel.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue; // LLVM: the tarball's top folder, not the toolchain's
            rel = rel[prefix.Length..];
            // Directory entries are skipped. Folders come only from file paths, so empty ones are
            // not recreated.
            if (rel.Length == 0 || rel.EndsWith('/')) continue;
            // Dot segments and rooted names are refused before the path is combined. The full-path
            // check below catches anything that still resolves outside the folder.
            if (rel.Split('/').Any(part => part == ".." || part == ".") || Path.IsPathRooted(rel))
                throw new InvalidDataException($"{tool.Name}'s archive holds a path outside it: {entry.FullName}");
            string target = Path.GetFullPath(Path.Combine(folder, rel.Replace('/', Path.DirectorySeparatorChar)));
            string root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
            // The separator appended to root keeps a sibling such as LLVM-old from passing as
            // inside LLVM.
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"{tool.Name}'s archive holds a path outside it: {entry.FullName}");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, overwrite: true);
        }
    }

    private void WriteStamp(BuildTool tool)
    {
        Directory.CreateDirectory(FolderOf(tool));
        File.WriteAllText(StampPath(tool), tool.Sha256 + "\n");
    }

    internal static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }

    public static async Task<string> HashAsync(string path, CancellationToken cancel)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, useAsync: true);
        // Lowercase, to equal the digests Read insists on.
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancel)).ToLowerInvariant();
    }

    public static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
