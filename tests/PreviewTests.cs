/*
 * Runs Main in bounds mode for each wizard page and checks that no control extends past the right
 * edge of the window's client area.
 */
using System.Text.RegularExpressions;

namespace OcaDimSetup.Tests;

public class PreviewTests
{
    [Fact]
    public void EveryPreviewedPageStaysInsideTheWindow()
    {
        int width = new WizardForm().ClientSize.Width;
        foreach (string page in new[] { "welcome", "game", "folder", "launcher" })
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            // With --bounds, Main prints the dump and returns before Application.Run, so no window
            // opens. The console is put back even if it throws.
            try { Program.Main(new[] { "--preview", page, "--bounds" }); }
            finally { Console.SetOut(console); }

            string[] lines = output.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.True(lines.Length > 2, page);
            foreach (string line in lines)
            {
                var bounds = Regex.Match(line, @" L=(-?\d+) T=-?\d+ W=(\d+) ");
                Assert.True(bounds.Success, line);
                // For example, L=10 W=300 passes only if the client width is at least 310.
                Assert.True(int.Parse(bounds.Groups[1].Value) + int.Parse(bounds.Groups[2].Value) <= width, page + ": " + line);
            }
        }
    }
}
