namespace OcaDimSetup;

static class Program
{
    /// <summary>Starts the wizard. `--preview PAGE` opens it on that page (welcome, game, folder,
    /// launcher); with `--bounds` as well, the page's controls are printed one line each and the
    /// window is never shown.</summary>
    [STAThread]
    internal static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        var form = new WizardForm();
        int preview = Array.IndexOf(args, "--preview");
        if (preview >= 0 && preview + 1 < args.Length)
        {
            form.ShowPreview(args[preview + 1]);
            if (args.Contains("--bounds"))
            {
                foreach (string line in form.BoundsDump()) Console.WriteLine(line);
                return;
            }
        }
        Application.Run(form);
    }
}
