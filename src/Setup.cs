using System.Diagnostics;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace OcaDimSetup;

/// <summary>What the check of a game copy found.</summary>
internal sealed record Verification(bool Ok, string Text);

/// <summary>How the game's builder ended; the tail is its last lines of output.</summary>
internal sealed record BuildResult(bool Ok, int Code, string? Error, string Tail);

/// <summary>The person's choices (the game copy, the folder, the build options) and what is
/// installed in that folder.</summary>
internal sealed class Setup
{
    public const string Version = "0.0.1";
    // The only game this setup builds, as the welcome page names it.
    public const string ProgramId = "0400486024DEC000";
    public const string BuildId = "e0f3ccfa";

    public string InstallDir { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OcaDim");
    public bool Fsr { get; set; }
    public bool HotCode { get; set; } = true;

    // Either a .nup, or the two folders romfs and exefs.
    string? nup, romfs, exefs;

    public bool HasGame => nup is not null || romfs is not null;

    public string GameLabel => nup is not null
        ? "Votre copie : " + nup
        : $"Vos dossiers : {romfs} et {exefs}";

    public void Choose(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Ce fichier n'existe pas : " + path, path);
        nup = path;
        romfs = exefs = null;
    }

    public void ChooseFolders(string romfs, string exefs)
    {
        foreach (string folder in new[] { romfs, exefs })
            if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("Ce dossier n'existe pas : " + folder);
        this.romfs = romfs;
        this.exefs = exefs;
        nup = null;
    }

    /// <summary>Puts the chosen copy into InstallDir/source (romfs/, exefs/), from empty.</summary>
    public string EnsureSource(Action<string> line)
    {
        string source = Path.Combine(InstallDir, "source");
        Remove(source);
        Directory.CreateDirectory(source);
        if (nup is not null) ZipFile.ExtractToDirectory(nup, source);
        else
        {
            ToolInstaller.CopyTree(romfs!, Path.Combine(source, "romfs"));
            ToolInstaller.CopyTree(exefs!, Path.Combine(source, "exefs"));
        }
        line("Copie du jeu placée dans " + source);
        return source;
    }

    /// <summary>Reads the program id from exefs/main.npdm and the build id from exefs/main, and
    /// accepts only the game this setup builds.</summary>
    public static Verification Verify(string source)
    {
        byte[]? npdm = ReadExefs(source, "main.npdm"), main = ReadExefs(source, "main");
        if (npdm is null) return new(false, "Fichier introuvable dans la copie : exefs/main.npdm.");
        if (main is null) return new(false, "Fichier introuvable dans la copie : exefs/main.");

        // META header; the u32 at 0x70 is where the ACI0 block starts, whose program id is at +0x10.
        int aci = npdm.Length >= 0x74 && Magic(npdm, 0, "META") ? (int)BitConverter.ToUInt32(npdm, 0x70) : -1;
        if (aci < 0 || aci > npdm.Length - 0x18 || !Magic(npdm, aci, "ACI0"))
            return new(false, "exefs/main.npdm est illisible : ce n'est pas un fichier META.");
        string program = BitConverter.ToUInt64(npdm, aci + 0x10).ToString("X16");

        // NSO header; the module id starts at 0x40.
        if (main.Length < 0x44 || !Magic(main, 0, "NSO0"))
            return new(false, "exefs/main est illisible : ce n'est pas un fichier NSO.");
        string build = BitConverter.ToString(main, 0x40, 4).Replace("-", "").ToLowerInvariant();

        if (program == ProgramId && build == BuildId)
            return new(true, $"Copie reconnue : programme {program}, build {build}.");
        return new(false, $"Cette copie est le programme {program}, build {build} ; OcaDim attend le programme {ProgramId}, build {BuildId}.");
    }

    static byte[]? ReadExefs(string source, string name)
    {
        string path = Path.Combine(source, "exefs", name);
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    static bool Magic(byte[] data, int at, string magic) =>
        System.Text.Encoding.ASCII.GetString(data, at, magic.Length) == magic;

    public static void Remove(string source)
    {
        if (Directory.Exists(source)) Directory.Delete(source, recursive: true);
    }

    string ManifestPath => Path.Combine(InstallDir, "ocadim.manifest");

    public bool Installed => File.Exists(ManifestPath);

    public void WriteManifest() => File.WriteAllText(ManifestPath, Version);

    public string? InstalledVersion() => Installed ? File.ReadAllText(ManifestPath).Trim() : null;

    public string? InstalledExe()
    {
        string exe = Path.Combine(InstallDir, "OcaDim.exe");
        return File.Exists(exe) ? exe : null;
    }

    public bool GameIsRunning() => Process.GetProcessesByName("OcaDim").Length > 0;

    /// <summary>The embedded icon, written into the install folder for the shortcuts.</summary>
    public string? IconPath()
    {
        using Stream? icon = typeof(Setup).Assembly.GetManifestResourceStream("OcaDimSetup.ocadim.ico");
        if (icon is null) return null;
        string path = Path.Combine(InstallDir, "ocadim.ico");
        using (var file = File.Create(path)) icon.CopyTo(file);
        return path;
    }

    public string Shortcut(Environment.SpecialFolder folder) =>
        Path.Combine(Environment.GetFolderPath(folder), "OcaDim.lnk");

    /// <summary>Installs the build tools (the first tenth of the progress), then runs the game's
    /// builder on the source and reports its output.</summary>
    public static async Task<BuildResult> Build(string installDir, string source, Action<double, string> progress,
        Action<string> line, bool fsr, bool hotCode, CancellationToken cancel)
    {
        string here = AppDomain.CurrentDomain.BaseDirectory;
        string tools = Path.Combine(installDir, "tools");
        var installer = new ToolInstaller(tools, ToolsLock.Read(Path.Combine(here, "tools.lock")), line);
        installer.Seed(Path.Combine(here, "LongshotBuilder", "tools"));
        await installer.InstallAsync((fraction, text) => progress(0.1 * fraction, text), cancel);

        string builder = Path.Combine(here, "LongshotBuilder", "LongshotBuilder.exe");
        if (!File.Exists(builder))
            return new BuildResult(false, -1, "Le compilateur du jeu (LongshotBuilder.exe) est introuvable à côté de l'installateur.", "");

        var start = new ProcessStartInfo(builder,
            $"--source \"{source}\" --out \"{installDir}\" --tools \"{tools}\"" + (fsr ? " --fsr" : "") + (hotCode ? " --hot" : ""))
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        var tail = new Queue<string>();
        using var process = new Process { StartInfo = start };
        DataReceivedEventHandler output = (_, e) =>
        {
            if (e.Data is null) return;
            line(e.Data);
            lock (tail)
            {
                tail.Enqueue(e.Data);
                if (tail.Count > 20) tail.Dequeue();
            }
            var step = Regex.Match(e.Data, @"^\[(\d+)/(\d+)\]\s*(.*)$");
            if (step.Success && int.Parse(step.Groups[2].Value) is int total and > 0)
                progress(0.1 + 0.9 * int.Parse(step.Groups[1].Value) / total, step.Groups[3].Value);
        };
        process.OutputDataReceived += output;
        process.ErrorDataReceived += output;
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using (cancel.Register(() => { try { process.Kill(); } catch (InvalidOperationException) { } }))
            process.WaitForExit();
        cancel.ThrowIfCancellationRequested();
        lock (tail)
            return new BuildResult(process.ExitCode == 0, process.ExitCode, null, string.Join("\n", tail));
    }
}

/// <summary>The .building file that keeps two builds out of the same folder.</summary>
internal sealed class BuildLock : IDisposable
{
    readonly string path;

    BuildLock(string path) { this.path = path; }

    /// <summary>Null when another build holds the folder.</summary>
    public static BuildLock? TryTake(string installDir)
    {
        Directory.CreateDirectory(installDir);
        string path = Path.Combine(installDir, ".building");
        try { new FileStream(path, FileMode.CreateNew, FileAccess.Write).Dispose(); }
        catch (IOException) when (File.Exists(path)) { return null; }
        return new BuildLock(path);
    }

    public void Dispose() => File.Delete(path);
}
