// Stand-in for the game's builder (LongshotBuilder.exe), another program that this repository does not
// hold. It takes the same arguments as the real one and does a small real job, so that the setup's build
// runs here: it checks the tools and the source, walks every file of romfs/ and exefs/ with a [i/n] line
// each, copies romfs/ into --out and writes --out/OcaDim.exe from exefs/main.

var options = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i++)
    if (args[i] is "--source" or "--out" or "--tools") options[args[i]] = args[++i];
string source = options["--source"], output = options["--out"], tools = options["--tools"];

if (!Directory.Exists(Path.Combine(tools, "LLVM")))
{
    Console.WriteLine($"error: no LLVM in {tools}");
    return 2;
}
if (!File.Exists(Path.Combine(source, "exefs", "main")))
{
    Console.WriteLine($"error: no exefs/main in {source}");
    return 3;
}

var files = new[] { "romfs", "exefs" }
    .Where(part => Directory.Exists(Path.Combine(source, part)))
    .SelectMany(part => Directory.EnumerateFiles(Path.Combine(source, part), "*", SearchOption.AllDirectories))
    .ToList();
for (int i = 0; i < files.Count; i++)
{
    string relative = files[i].Substring(source.Length).TrimStart(Path.DirectorySeparatorChar).Replace('\\', '/');
    Console.WriteLine($"[{i + 1}/{files.Count}] {relative}");
    if (relative.StartsWith("romfs/"))
    {
        string target = Path.Combine(output, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(files[i], target, overwrite: true);
    }
}
File.Copy(Path.Combine(source, "exefs", "main"), Path.Combine(output, "OcaDim.exe"), overwrite: true);
Console.WriteLine("FSR: " + (args.Contains("--fsr") ? "on" : "off"));
Console.WriteLine("hot-code profile: " + (args.Contains("--hot") ? "on" : "off"));
return 0;
