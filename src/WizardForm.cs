/*
 * A Windows Forms installer that walks the user from a welcome page through choosing a game copy
 * and an install folder to a compile step, and opens on a launcher page instead when an install
 * already exists. Each page method clears the scrolling body panel through Begin, stacks its
 * controls with Add, and sets the footer through SetFooter; NextClicked and BackClicked then act
 * on the recorded current page. The build runs in RunAsync, which holds a folder lock, prepares
 * and verifies the game source, then compiles on worker threads. Progress and log text come back
 * to the interface thread through Stage, Line and Ui. The fields building, closing, cancel and
 * running tie together the Annuler button, closing the window and the task's own error and
 * cancellation paths.
 */
namespace OcaDimSetup;

/// <summary>The setup window: a simple left-to-right walk (welcome → your game →
/// the folder → compiling), in the project's own colours.</summary>
sealed class WizardForm : Form
{
    /// <summary>
    /// Palette shared by every page: Ink is the window and body background, Card the footer and
    /// text-box fill, Gold the primary buttons and highlights, Alarm the error text.
    /// </summary>
    static readonly Color Ink = Color.FromArgb(23, 19, 16);      // the desk-lamp black
    static readonly Color Card = Color.FromArgb(34, 28, 23);
    static readonly Color Paper = Color.FromArgb(244, 239, 231);
    static readonly Color Muted = Color.FromArgb(169, 158, 144);
    static readonly Color Gold = Color.FromArgb(217, 179, 76);   // brassware
    static readonly Color Alarm = Color.FromArgb(232, 123, 102);

    /// <summary>
    /// The one Setup instance holds the chosen game, the install folder and the build options;
    /// pages write to it, and RunAsync reads those values when the build starts.
    /// </summary>
    readonly Setup setup = new Setup();

    /// <summary>The content width, so nothing is ever laid out past the right edge.</summary>
    int ContentWidth => Math.Max(560, ClientSize.Width - 96);
    readonly Panel body;
    readonly Label status;
    readonly Label step;
    readonly Button back;
    readonly Button next;
    /// <summary>
    /// Ticks every 500 ms, but only between ShowBuild and the end of the build, to refresh the
    /// elapsed-time label measured from started.
    /// </summary>
    readonly System.Windows.Forms.Timer clock;
    DateTime started;

    /// <summary>
    /// A new token source is made for each RunAsync; running is the task that OnFormClosing waits
    /// on when the window is closed mid-build.
    /// </summary>
    CancellationTokenSource? cancel;
    Task? running;
    Page current;
    /// <summary>
    /// True from ShowBuild until ShowDone, Fail or Cancelled: it blocks Back, lets AskCancel act,
    /// and makes closing the window ask for confirmation.
    /// </summary>
    bool building;
    /// <summary>
    /// Set once the user agrees to quit during a build, so Cancelled skips its dialog and page
    /// change and the second Close goes straight through.
    /// </summary>
    bool closing;
    /// <summary>
    /// Both default to true and follow the Folder page checkboxes; RunAsync reads them only after a
    /// successful build.
    /// </summary>
    bool desktop = true;
    bool startMenu = true;
    /// <summary>
    /// Text of the last Setup.Verify result, shown on the Game page; choosing a new game clears it,
    /// since the old check no longer applies.
    /// </summary>
    string? verification;
    /// <summary>
    /// The last progress fraction passed to Stage, clamped to 0..1.
    /// </summary>
    double shown;

    enum Page { Welcome, Game, Folder, Build, Done, Launcher }

    public WizardForm()
    {
        Text = "OcaDim Setup 0.0.1";

        // Room for the whole setup, even on a small screen: nothing below may run
        // past the visible area.
        Rectangle screen = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 800);
        // The client area is capped at 900×660 but keeps a 40 px margin: a 1024×600 work area
        // gives 900×560.
        int width = Math.Min(900, screen.Width - 40);
        int height = Math.Min(660, screen.Height - 40);
        // Setting ClientSize raises OnResize before the footer buttons exist, which is why
        // OnResize checks them for null.
        ClientSize = new Size(width, height);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.Manual;
        // Centres the window by hand, adding 16 and 39 px to the client size to allow for the
        // border and title bar; Math.Max keeps it from starting left of or above the work area.
        Location = new Point(screen.Left + Math.Max(0, (screen.Width - (width + 16)) / 2),
                             screen.Top + Math.Max(0, (screen.Height - (height + 39)) / 2));
        BackColor = Ink;
        ForeColor = Paper;
        Font = new Font("Segoe UI", 9.75f);
        // If the icon cannot be read, the exception is swallowed and the default form icon stays.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application; } catch (Exception) { }

        Panel header = new() { Dock = DockStyle.Top, Height = 104, BackColor = Ink };
        PictureBox emblem = new()
        {
            Left = 32, Top = 14, Width = 72, Height = 72,
            SizeMode = PictureBoxSizeMode.Zoom,
            Image = Emblem()
        };
        Label title = new() { Text = "OcaDim", Left = 124, Top = 18, AutoSize = true, ForeColor = Gold,
                              Font = new Font("Segoe UI Semibold", 26f, FontStyle.Bold) };
        Label tagline = new() { Text = "le port natif · 0.0.1", Left = 128, Top = 66,
                                AutoSize = true, ForeColor = Muted, Font = new Font("Segoe UI", 10f) };
        header.Controls.AddRange(new Control[] { emblem, title, tagline });

        // The Left values given to the footer buttons here are provisional: PlaceFooter, called at
        // the end of the constructor, moves them against the right edge.
        Panel footer = new() { Dock = DockStyle.Bottom, Height = 68, BackColor = Card };
        status = new Label { Left = 32, Top = 26, AutoSize = true, ForeColor = Muted,
                             MaximumSize = new Size(470, 0) };
        step = new Label { Left = 32, Top = 8, AutoSize = true, ForeColor = Gold,
                           Font = new Font("Segoe UI Semibold", 9f) };
        next = GoldButton("Continuer");
        next.Left = 740; next.Top = 16; next.Width = 128;
        next.Click += (_, _) => NextClicked();
        back = QuietButton("Retour");
        back.Left = 620; back.Top = 16; back.Width = 104;
        back.Click += (_, _) => BackClicked();
        footer.Controls.AddRange(new Control[] { step, status, back, next });

        // AutoScroll lets a page taller than the window scroll rather than be cut off.
        body = new Panel { Dock = DockStyle.Fill, BackColor = Ink, AutoScroll = true };

        // The fill panel is added before the docked header and footer so that WinForms docking
        // gives them their edges first and body takes only the space left.
        Controls.Add(body);
        Controls.Add(header);
        Controls.Add(footer);

        clock = new System.Windows.Forms.Timer { Interval = 500 };
        clock.Tick += (_, _) => Tick();
        // Reset again in ShowBuild, so the elapsed time counts from the start of the build, not
        // from opening the window.
        started = DateTime.Now;

        // Runs before the first page so the buttons match the actual client width, which may be
        // less than 900.
        PlaceFooter();
        // An existing install opens on the launcher page.
        ShowLauncherOrWelcome();
    }

    /// <summary>The footer buttons against the window's right edge, recomputed
    /// whenever the window changes size.</summary>
    void PlaceFooter()
    {
        // With a 900 px client width: next.Left = 900 − 32 − 128 = 740, back.Left = 740 − 12 − 104
        // = 624, and status wraps at 576 px.
        next.Left = ClientSize.Width - 32 - next.Width;
        back.Left = next.Left - 12 - back.Width;
        status.MaximumSize = new Size(Math.Max(200, back.Left - 48), 0);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // OnResize also fires while the constructor is still setting ClientSize, before these
        // fields are assigned.
        if (next is not null && back is not null && status is not null) PlaceFooter();
    }

    /// <summary>The emblem: the embedded icon, else the executable's own icon.</summary>
    static Image? Emblem()
    {
        // The embedded icon is tried first at 64×64; any failure, including a missing resource,
        // falls through to the executable's associated icon, and null if that fails too.
        try
        {
            using Stream stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("OcaDimSetup.ocadim.ico")!;
            if (stream is not null) return new Icon(stream, 64, 64).ToBitmap();
        }
        catch (Exception) { }
        try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath)?.ToBitmap(); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Returns null when the artwork resource is missing or unreadable; ShowWelcome then reserves a
    /// 200 px placeholder height.
    /// </summary>
    static Image? Artwork()
    {
        try
        {
            // Left open: the image reads from its stream for as long as it lives.
            Stream? stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("OcaDimSetup.artwork.png");
            return stream is null ? null : Image.FromStream(stream);
        }
        catch (Exception) { return null; }
    }

    /// <summary>Every control's bounds, to check the layout: a hand-positioned
    /// list cannot be trusted to stop at the window's edge by inspection alone.</summary>
    internal IEnumerable<string> BoundsDump() =>
        body.Controls.Cast<Control>()
            .Select(c => $"{c.GetType().Name} L={c.Left} T={c.Top} W={c.Width} H={c.Height} B={c.Bottom} : {c.Text.Replace('\n', ' ')}");

    /// <summary>Local verification only: build each page once, with no side effects
    /// (nothing is written until "Installer" is pressed).</summary>
    public void ShowPreview(string page)
    {
        // Any unknown name shows the welcome page; the build and done pages cannot be reached from
        // here.
        switch (page)
        {
            case "game": ShowGame(); break;
            case "folder": ShowFolder(); break;
            case "launcher": ShowLauncher(); break;
            default: ShowWelcome(); break;
        }
    }

    void ShowLauncherOrWelcome()
    {
        // Used at startup and by Back on the Done page, so both land on whichever page matches the
        // current install state.
        if (setup.Installed) ShowLauncher(); else ShowWelcome();
    }

    void ShowWelcome()
    {
        Begin(Page.Welcome, "Bienvenue");
        var artwork = Artwork();
        // The picture is at most 460 px wide, and its height keeps the artwork's aspect ratio with
        // integer division: 1200×600 artwork at 460 px gives 230 px.
        int pictureWidth = Math.Min(ContentWidth, 460);
        Add(new PictureBox
        {
            Image = artwork,
            SizeMode = PictureBoxSizeMode.Zoom,
            Width = pictureWidth,
            Height = artwork is null ? 200 : pictureWidth * artwork.Height / artwork.Width
        });
        Add(Heading("OcaDim 0.0.1"));
        Add(Paragraph("Ocarina of Time, porté nativement en Vulkan. Ce programme ne contient aucun fichier du jeu : il prend votre propre copie, récupère les outils de compilation, et compile le jeu sur votre machine."));
        Add(Bullet("Votre copie du jeu en .nup — programme 0400486024DEC000, build e0f3ccfa."));
        Add(Bullet("Environ 60 Go libres sur le disque, et Windows 10 ou 11 en 64 bits."));
        Add(Bullet("Environ 40 minutes la première fois (la compilation et la préparation des shaders)."));
        // The first page hides Back and leaves the status line empty.
        SetFooter("", "Continuer", showNext: true, showBack: false);
    }

    void ShowGame()
    {
        Begin(Page.Game, "Le jeu");
        Add(Heading("Le jeu"));
        Add(Paragraph("Choisissez votre fichier .nup, ou les deux dossiers romfs et exefs. OcaDim lit le programme et le build avant de compiler, et refuse tout autre jeu sans rien créer."));
        var pick = GoldButton("Choisir un .nup…"); pick.Width = 190; pick.Height = 38;
        pick.Click += (_, _) => ChooseNup();
        var pickFolders = QuietButton("Choisir romfs + exefs…"); pickFolders.Width = 210; pickFolders.Height = 38;
        pickFolders.Click += (_, _) => ChooseFolders();
        Add(Row(pick, pickFolders));
        // The three labels are kept in fields so Fail can write into them after it rebuilds this
        // page.
        chosenLabel = Paragraph(setup.HasGame ? setup.GameLabel : "Aucun jeu choisi.");
        chosenLabel.ForeColor = Gold;
        Add(chosenLabel);
        verifyLabel = Paragraph(verification ?? "");
        verifyLabel.ForeColor = Muted;
        Add(verifyLabel);
        errorLabel = Paragraph("");
        errorLabel.ForeColor = Alarm;
        Add(errorLabel);
        // Continuer only appears once a game is chosen; NextClicked checks HasGame again before
        // moving on.
        SetFooter("Étape 1 sur 3 — le jeu", "Continuer", showNext: setup.HasGame, showBack: true);
    }

    void ShowFolder()
    {
        Begin(Page.Folder, "Le dossier");
        Add(Heading("Le dossier"));
        Add(Paragraph("Le jeu compilé et ses outils vont dans ce dossier. Les outils y restent d'une mise à jour à l'autre."));

        Label label = Paragraph("Dossier d'installation");
        label.ForeColor = Muted;
        Add(label);
        var box = new TextBox
        {
            Text = setup.InstallDir,
            Width = ContentWidth - 160,
            BackColor = Card,
            ForeColor = Paper,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Consolas", 9.5f)
        };
        // Every keystroke updates InstallDir, trimmed; the tools path shown below is computed once
        // when the page is built and does not follow later edits.
        box.TextChanged += (_, _) => setup.InstallDir = box.Text.Trim();
        var browse = QuietButton("Parcourir…");
        browse.Width = 132;
        browse.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog { Description = "Dossier où installer OcaDim", SelectedPath = setup.InstallDir };
            // Setting box.Text raises TextChanged, which is what carries the chosen folder into
            // setup.
            if (dialog.ShowDialog(this) == DialogResult.OK) box.Text = dialog.SelectedPath;
        };
        Add(Row(box, browse));
        var tools = Paragraph("Outils : " + Path.Combine(setup.InstallDir, "tools") + "   (~250 Mo, téléchargés une fois)");
        tools.ForeColor = Muted;
        Add(tools);

        var desktopBox = Check("Raccourci sur le Bureau", desktop);
        desktopBox.CheckedChanged += (_, _) => desktop = desktopBox.Checked;
        Add(desktopBox);
        var menuBox = Check("Entrée dans le menu Démarrer", startMenu);
        menuBox.CheckedChanged += (_, _) => startMenu = menuBox.Checked;
        Add(menuBox);
        // These two options live on setup and are passed to Setup.Build.
        var fsrBox = Check("Compiler avec AMD FSR 4 (cartes RDNA 4 ; sinon, la mise à l'échelle du pilote)", setup.Fsr);
        fsrBox.CheckedChanged += (_, _) => setup.Fsr = fsrBox.Checked;
        Add(fsrBox);
        var hotBox = Check("Optimisations CPU maximales — recommandé (chunk chaud à -O2, profil de jeu)", setup.HotCode);
        hotBox.CheckedChanged += (_, _) => setup.HotCode = hotBox.Checked;
        Add(hotBox);
        var notes = Paragraph("Fonctions les plus chaudes compilées à -O2 et le renderer avec son profil de jeu : c'est le CPU qui limite ce jeu. Plus long à compiler, aucune contrepartie en jeu.  Ajouté par ZenlaTro.");
        notes.ForeColor = Muted;
        Add(notes);
        Add(Paragraph("Le dossier du jeu fait une soixantaine de gigaoctets une fois compilé. Rien n'est écrit dans le jeu avant que votre copie soit reconnue."));
        // The button reads Mettre à jour or Installer from the same Installed flag that
        // NextClicked uses to choose an update or a fresh build.
        SetFooter("Étape 2 sur 3 — le dossier", setup.Installed ? "Mettre à jour" : "Installer", showNext: true, showBack: true);
    }

    void ShowBuild(bool update)
    {
        Begin(Page.Build, update ? "Mise à jour" : "Installation");
        Add(Heading(update ? "Mise à jour du jeu" : "Compilation du jeu"));
        // The build page's labels and bar go into fields so Stage, Line and Tick can reach them
        // from progress callbacks.
        stageLabel = Heading("Préparation…");
        stageLabel.Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold);
        stageLabel.ForeColor = Gold;
        Add(stageLabel);
        // A 0..1000 range gives the bar tenths of a percent; Stage multiplies the fraction by
        // 1000.
        bar = new ProgressBar { Minimum = 0, Maximum = 1000, Value = 0, Width = ContentWidth, Height = 22 };
        Add(bar);
        percentLabel = Paragraph("0 %");
        Add(percentLabel);
        elapsedLabel = Paragraph("Temps écoulé : 0 s · la première compilation prend environ 40 minutes");
        elapsedLabel.ForeColor = Muted;
        Add(elapsedLabel);
        logBox = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Width = ContentWidth, Height = 262,
            BackColor = Color.FromArgb(16, 13, 11), ForeColor = Color.FromArgb(201, 192, 178),
            BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 8.25f),
            WordWrap = false
        };
        Add(logBox);

        // The Next button becomes Annuler: on the Build page NextClicked routes it to AskCancel.
        SetFooter("Étape 3 sur 3 — la compilation ; le dossier reste reprenable", "Annuler",
                  showNext: true, showBack: false);
        // The flag and timer are set before RunAsync starts, because RunAsync can call Fail before
        // its first await, for example when the folder lock is taken, and Fail must find them set
        // in order to reset them.
        building = true;
        shown = 0;
        started = DateTime.Now;
        clock.Start();
        // RunAsync runs on this thread up to its first await, and its continuations return here
        // through the form's synchronization context.
        running = RunAsync(update);
    }

    void ShowDone()
    {
        // Clears the build state whether or not RunAsync already did.
        building = false;
        clock.Stop();
        Begin(Page.Done, "Terminé");
        Add(Heading("C'est prêt."));
        Add(Paragraph("OcaDim " + setup.InstalledVersion() + " est installé dans " + setup.InstallDir + "."));
        Add(Paragraph("Le jeu se lance par le raccourci, ou par le bouton ci-dessous. Vos réglages (longshot_options.ini) et vos sauvegardes vivent dans le dossier du jeu."));
        var play = GoldButton("Jouer"); play.Width = 150; play.Height = 40;
        play.Click += (_, _) => Shell.Play(setup);
        var open = QuietButton("Ouvrir le dossier"); open.Width = 180; open.Height = 40;
        open.Click += (_, _) => Shell.OpenFolder(setup.InstallDir);
        var close = QuietButton("Fermer"); close.Width = 110; close.Height = 40;
        close.Click += (_, _) => Close();
        Add(Row(play, open, close));
        // The footer's Next is hidden; the page's own Jouer button launches the game.
        SetFooter("", "Jouer", showNext: false, showBack: false);
    }

    void ShowLauncher()
    {
        Begin(Page.Launcher, "Déjà installé");
        Add(Heading("OcaDim " + setup.InstalledVersion()));
        Add(Paragraph("Le jeu est installé dans " + setup.InstallDir + "."));
        Add(Paragraph("Mettre à jour recompile le jeu dans le même dossier, à partir des fichiers qu'il garde : vos réglages et vos sauvegardes ne sont pas touchés."));
        var play = GoldButton("Jouer"); play.Width = 150; play.Height = 40;
        play.Click += (_, _) => Shell.Play(setup);
        var update = QuietButton("Mettre à jour"); update.Width = 170; update.Height = 40;
        update.Click += (_, _) =>
        {
            // An update is refused while the game is running, the same check NextClicked makes on
            // the Folder page.
            if (setup.GameIsRunning()) { MessageBox.Show(this, "Fermez OcaDim avant de le mettre à jour.", "OcaDim", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // Without a chosen game, an update first goes through the Game page.
            if (setup.HasGame) ShowBuild(update: true); else ShowGame();
        };
        var open = QuietButton("Ouvrir le dossier"); open.Width = 170; open.Height = 40;
        open.Click += (_, _) => Shell.OpenFolder(setup.InstallDir);
        Add(Row(play, update, open));
        var uninstall = QuietButton("Désinstaller OcaDim");
        uninstall.ForeColor = Alarm;
        uninstall.Width = 210;
        uninstall.Click += (_, _) => Uninstall();
        Add(uninstall);
        Add(Paragraph("Désinstaller retire le jeu, ses outils et les raccourcis. Vos sauvegardes sont dans le dossier du jeu : copiez-les avant si vous y tenez."));
        // An empty button text hides Next, so the launcher page has no footer buttons.
        SetFooter("", "", showNext: false, showBack: false);
    }

    async Task RunAsync(bool update)
    {
        // Stays null until the lock is taken, so the finally block releases only a lock this run
        // actually holds, on every exit path including the early returns.
        BuildLock? taken = null;
        cancel = new CancellationTokenSource();
        var token = cancel.Token;
        try
        {
            taken = BuildLock.TryTake(setup.InstallDir);
            if (taken is null)
            {
                // Another process is already building in this folder (two clicks of the same
                // shortcut, for instance): say so instead of compiling twice into the same files.
                Fail("Une compilation est déjà en cours dans ce dossier.",
                    "Attendez qu'elle se termine avant d'en lancer une autre.\nSi vous en êtes sûr qu'aucune n'est en cours, supprimez le fichier .building du dossier d'installation.");
                return;
            }

            Line("Source du jeu : ce dossier contient déjà votre copie, pas de téléchargement");
            // Source preparation runs on a pool thread, with its log lines marshalled through
            // Line; the token only keeps the work from starting if cancellation came first.
            string source = await Task.Run(() => setup.EnsureSource(Line), token);
            // Verification runs back on the interface thread; its text is stored so the Game page
            // shows it even after a failure.
            var check = Setup.Verify(source);
            verification = check.Text;
            if (!check.Ok)
            {
                Fail(check.Text, "Ce n'est pas la copie que OcaDim sait construire. Aucun fichier du jeu n'a été créé.");
                return;
            }

            // Build progress fills the bar's last 82 %, above the 18 % given to preparation: half
            // of the build reads 0.18 + 0.41 = 59 %. An empty stage text shows as Compilation, and
            // reports after cancellation are dropped so the bar stops moving.
            BuildResult built = await Task.Run(() => Setup.Build(setup.InstallDir, source,
                delegate (double fraction, string text)
                {
                    if (token.IsCancellationRequested) return;
                    Stage(text.Length > 0 ? text : "Compilation", 0.18 + 0.82 * fraction);
                }, Line, setup.Fsr, setup.HotCode, token), token);
            if (!built.Ok)
            {
                // The build's own error message is preferred over its exit code; Tail is passed as
                // the detail, of which Fail keeps the last five lines.
                Fail(built.Error ?? $"Le build s'est arrêté (code {built.Code}).", built.Tail);
                return;
            }

            Setup.Remove(source);  // the one copy of the game that is allowed away
            try
            {
                // The manifest, runner and shortcuts come only after a successful build; a failure
                // of the listed kinds here is reported as a finished install with a missing
                // shortcut.
                setup.WriteManifest();
                string exe = setup.InstalledExe()!;
                Shell.WriteRunner(setup);
                if (desktop)
                {
                    string icon = setup.IconPath();
                    // The shortcut targets run.bat, which WriteRunner has just written, and uses
                    // IconPath's icon or else the installed executable.
                    Shell.MakeShortcut(setup.Shortcut(Environment.SpecialFolder.DesktopDirectory),
                        Path.Combine(setup.InstallDir, "run.bat"), setup.InstallDir,
                        icon is null ? exe : icon);
                }
                if (startMenu) Shell.WriteStartMenu(setup);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidOperationException)
            {
                Fail("L'installation s'est terminée, mais un raccourci n'a pas pu être créé.",
                    e.Message + "\nOcaDim est tout de même installé dans " + setup.InstallDir + ".");
                return;
            }

            // The clock is stopped here as well as in ShowDone.
            clock.Stop();
            ShowDone();
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches here as OperationCanceledException from an awaited Task.Run or
            // from Build itself.
            Cancelled();
        }
        catch (Exception e)
        {
            // Any other exception is queued onto the interface thread through BeginInvoke instead
            // of calling Fail directly.
            BeginInvoke(new Action(() => Fail(e.Message, "")));
        }
        finally
        {
            taken?.Dispose();
        }
    }

    /// <summary>
    /// Resets the build state, logs the reason, shows a dialog, and returns the user to the Game
    /// page.
    /// </summary>
    void Fail(string why, string detail)
    {
        building = false;
        clock.Stop();
        Line("error " + why);
        // The message shows only the last five lines of the detail.
        string text = why;
        // Empty lines are dropped before the last five are taken: a detail with eight non-empty
        // lines shows lines four to eight under the reason.
        if (detail.Length > 0)
        {
            string[] lines = detail.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length > 0) text += "\n\n" + string.Join("\n", lines.TakeLast(5));
        }
        MessageBox.Show(this, text, "OcaDim — le build s'est arrêté", MessageBoxButtons.OK, MessageBoxIcon.Error);
        // ShowGame rebuilds the page, so the label writes below land on the new controls rather
        // than on the discarded build page.
        ShowGame();
        if (errorLabel is not null) errorLabel.Text = why;
        if (verifyLabel is not null) verifyLabel.Text = verification ?? "";
        // Continuer stays usable only if a game is still chosen.
        if (next is not null) next.Enabled = setup.HasGame;
    }

    void Cancelled()
    {
        building = false;
        clock.Stop();
        // Logged before any page change, while the build page's log box is still on screen.
        Line("(annulé : ce qui est déjà compilé est gardé, le build reprend)");
        // While the window is closing, no dialog or page change is made, so the close that
        // OnFormClosing scheduled can proceed.
        if (closing) return;
        MessageBox.Show(this, "Le build est annulé. Ce qui a déjà été lu et compilé est gardé dans le dossier : le relancer reprend là où il s'est arrêté.",
            "OcaDim", MessageBoxButtons.OK, MessageBoxIcon.Information);
        if (setup.Installed) ShowLauncher(); else ShowGame();
    }

    void NextClicked()
    {
        switch (current)
        {
            case Page.Welcome: ShowGame(); break;
            // The Game page moves on only once a game has been chosen.
            case Page.Game: if (setup.HasGame) ShowFolder(); break;
            // The Folder page starts an update when an install exists, after checking the game is
            // not running, and a fresh build otherwise.
            case Page.Folder:
                if (setup.Installed)
                {
                    if (setup.GameIsRunning()) { MessageBox.Show(this, "Fermez OcaDim avant de le mettre à jour.", "OcaDim", MessageBoxButtons.OK, MessageBoxIcon.Information); break; }
                    ShowBuild(update: true);
                }
                else ShowBuild(update: false);
                break;
            case Page.Build: AskCancel(); break;
            // The Done and Launcher pages both launch the game here, though their footer Next is
            // hidden.
            case Page.Done: Shell.Play(setup); break;
            case Page.Launcher: Shell.Play(setup); break;
        }
    }

    void BackClicked()
    {
        // Back does nothing during a build; the Build and Launcher pages have no previous step
        // either.
        if (building) return;
        switch (current)
        {
            case Page.Game: ShowWelcome(); break;
            case Page.Folder: ShowGame(); break;
            case Page.Done: ShowLauncherOrWelcome(); break;
            case Page.Build:
            case Page.Launcher: break;
            // The default branch covers the Welcome page.
            default: ShowWelcome(); break;
        }
    }

    void AskCancel()
    {
        // Only a running build can be cancelled; a Yes disables Annuler so it cannot ask twice,
        // and RunAsync ends through Cancelled.
        if (!building) return;
        if (MessageBox.Show(this, "Arrêter la compilation ? Ce qui est déjà fait est gardé (le build reprendra), mais la préparation des shaders en cours sera perdue.",
                "OcaDim", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        status.Text = "Arrêt en cours…";
        next.Enabled = false;
        cancel?.Cancel();
    }

    void Uninstall()
    {
        // The window closes only after a successful uninstall; errors of the three listed kinds
        // are shown and leave the launcher open, and other exceptions propagate.
        if (MessageBox.Show(this, "Désinstaller OcaDim et supprimer " + setup.InstallDir + " (jeu, outils, réglages et sauvegardes) ?",
                "OcaDim", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        try
        {
            Shell.Uninstall(setup);
            MessageBox.Show(this, "OcaDim a été désinstallé.", "OcaDim", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidOperationException)
        {
            MessageBox.Show(this, e.Message, "OcaDim", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    void ChooseNup()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Votre copie du jeu (.nup)",
            Filter = "Votre copie du jeu (*.nup)|*.nup|Tous les fichiers (*.*)|*.*",
            CheckFileExists = true
        };
        // Cancelling the dialog leaves the current choice untouched.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // After a successful choice, the old verification text is cleared and the Game page is
        // rebuilt to show the new game; IO and argument errors are shown as warnings through
        // Complain.
        try { setup.Choose(dialog.FileName); verification = null; ShowGame(); }
        catch (Exception e) when (e is IOException || e is ArgumentException) { Complain(e); }
    }

    void ChooseFolders()
    {
        using var romfs = new FolderBrowserDialog { Description = "Le dossier romfs de votre copie" };
        if (romfs.ShowDialog(this) != DialogResult.OK) return;
        using var exefs = new FolderBrowserDialog { Description = "Le dossier exefs de votre copie" };
        if (exefs.ShowDialog(this) != DialogResult.OK) return;
        // Both folder dialogs must be confirmed; cancelling either one leaves setup unchanged.
        try { setup.ChooseFolders(romfs.SelectedPath, exefs.SelectedPath); verification = null; ShowGame(); }
        catch (Exception e) when (e is IOException || e is ArgumentException) { Complain(e); }
    }

    void Complain(Exception e) =>
        MessageBox.Show(this, e.Message, "OcaDim", MessageBoxButtons.OK, MessageBoxIcon.Warning);

    // ------------------------------------------------------------------ page building

    void Begin(Page page, string stepText)
    {
        // The recorded page is what NextClicked and BackClicked act on.
        current = page;
        // The canvas is reused between pages: each one starts scrolled to the top.
        body.SuspendLayout();
        body.Controls.Clear();
        body.AutoScrollPosition = new Point(0, 0);
        body.ResumeLayout();
        // The footer returns to its defaults (both buttons visible, Next enabled) before each
        // page's SetFooter adjusts it; Fail relies on this order when it re-enables Next after
        // ShowGame.
        step.Text = stepText;
        status.Text = "";
        next.Visible = true;
        back.Visible = true;
        next.Enabled = true;
    }

    /// <summary>Stack a control below the previous one.</summary>
    void Add(Control control)
    {
        // A label that wraps should wrap inside the canvas, not run past its right edge.
        if (control is Label wrapper && wrapper.AutoSize)
            wrapper.MaximumSize = new Size(ContentWidth, 0);
        // Controls that do not size themselves are narrowed to the content width.
        if (!control.AutoSize) control.Width = Math.Min(control.Width, ContentWidth);
        // The first control sits 6 px from the top and each later one 8 px below the lowest bottom
        // so far: after a heading ending at 40, the next control starts at 48.
        int top = body.Controls.Count == 0 ? 6 : body.Controls.Cast<Control>().Max(c => c.Bottom) + 8;
        body.Controls.Add(control);
        // A fixed 36 px left margin; with ContentWidth at the client width minus 96, 60 px remain
        // on the right.
        control.Left = 36;
        control.Top = top;
    }

    Panel Row(params Control[] items)
    {
        // Controls side by side, 12 px apart.
        Panel panel = new() { Height = items.Max(c => c.Height) + 2, BackColor = Color.Transparent };
        int x = 0;
        foreach (Control control in items)
        {
            control.Left = x;
            control.Top = 0;
            panel.Controls.Add(control);
            x += control.Width + 12;
        }
        // The trailing 12 px gap is taken off: items 190 and 210 wide give x = 424 and a panel
        // width of 412.
        panel.Width = Math.Max(0, x - 12);
        return panel;
    }

    /// <summary>
    /// No MaximumSize is set here: Add limits AutoSize labels to the content width when they are
    /// placed.
    /// </summary>
    Label Heading(string text) => new()
    {
        Text = text, AutoSize = true, ForeColor = Paper,
        Font = new Font("Segoe UI Semibold", 16f, FontStyle.Bold)
    };

    Label Paragraph(string text) => new()
    {
        Text = text, AutoSize = true, ForeColor = Paper,
        MaximumSize = new Size(ContentWidth, 0),
        Font = new Font("Segoe UI", 10f)
    };

    Label Bullet(string text) => new()
    {
        Text = "•   " + text, AutoSize = true, ForeColor = Paper,
        MaximumSize = new Size(ContentWidth, 0),
        Font = new Font("Segoe UI", 10f)
    };

    /// <summary>
    /// The MaximumSize keeps long option texts inside the canvas.
    /// </summary>
    CheckBox Check(string text, bool value) => new()
    {
        Text = text, AutoSize = true, Checked = value, ForeColor = Paper,
        MaximumSize = new Size(ContentWidth, 0)
    };

    /// <summary>
    /// Primary actions: gold fill, borderless, bold.
    /// </summary>
    Button GoldButton(string text)
    {
        var button = new Button
        {
            Text = text, Width = 128, Height = 36,
            FlatStyle = FlatStyle.Flat, BackColor = Gold, ForeColor = Ink,
            Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderSize = 0;
        return button;
    }

    /// <summary>
    /// Secondary actions: card fill with a thin brown border.
    /// </summary>
    Button QuietButton(string text)
    {
        var button = new Button
        {
            Text = text, Width = 150, Height = 36,
            FlatStyle = FlatStyle.Flat, BackColor = Card, ForeColor = Paper,
            Font = new Font("Segoe UI", 10f), Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderColor = Color.FromArgb(69, 59, 50);
        return button;
    }

    void SetFooter(string said, string button, bool showNext, bool showBack)
    {
        status.Text = said;
        next.Text = button;
        // An empty button text hides Next even when showNext is true.
        next.Visible = showNext && button.Length > 0;
        back.Visible = showBack;
    }

    // ------------------------------------------------------------------ live build state

    TextBox? logBox;          // assigned in ShowBuild
    /// <summary>
    /// These stay null until their page is first built; after another page is shown they still
    /// refer to the removed controls, and the null checks cover only the time before first
    /// assignment.
    /// </summary>
    ProgressBar? bar;         // assigned in ShowBuild
    Label? stageLabel, percentLabel, elapsedLabel, errorLabel, chosenLabel, verifyLabel;

    /// <summary>Move the stage text and the overall progress (0..1).</summary>
    void Stage(string text, double fraction)
    {
        // The value is clamped on the caller's thread before the update is marshalled: 1.2 becomes
        // 1.0.
        shown = Math.Clamp(fraction, 0.0, 1.0);
        Ui(() =>
        {
            if (stageLabel is not null) stageLabel.Text = text;
            // The fraction is truncated to thousandths for the bar, while the label rounds: 0.5936
            // gives bar value 593 and 59 %, with the invariant culture fixing the number format.
            if (bar is not null) bar.Value = (int)(shown * 1000);
            if (percentLabel is not null) percentLabel.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0} %", shown * 100);
        });
    }

    /// <summary>One line into the build log, trimmed to its last 40,000 characters
    /// once it passes 60,000.</summary>
    void Line(string text) => Ui(() =>
    {
        if (logBox is null) return;
        logBox.AppendText(text + Environment.NewLine);
        // Trimming to the last 40,000 characters only once past 60,000 keeps the log from being
        // rewritten on every line.
        if (logBox.TextLength > 60000) logBox.Text = logBox.Text[^40000..];
    });

    /// <summary>Build events may arrive on a worker thread: route them to the
    /// interface thread.</summary>
    void Ui(Action action)
    {
        // Actions are dropped before the window handle exists or after disposal, so log calls from
        // those moments do nothing.
        if (!IsHandleCreated || IsDisposed) return;
        if (InvokeRequired)
        {
            // BeginInvoke queues the action without waiting, so a worker thread never blocks on
            // the interface.
            try { BeginInvoke(action); } catch (InvalidOperationException) { /* the window is closing */ }
        }
        else
        {
            action();
        }
    }

    void Tick()
    {
        // Nothing to update until the build page has created the label.
        if (elapsedLabel is null) return;
        TimeSpan spent = DateTime.Now - started;
        // Under an hour the time reads like 12 min 05 s; from an hour on it reads like 1 h 07 min
        // for 1:07:30, with the seconds dropped.
        elapsedLabel.Text = "Temps écoulé : " + (spent.TotalHours >= 1
            ? string.Format("{0:0} h {1:00} min", (int)spent.TotalHours, spent.Minutes)
            : string.Format("{0:0} min {1:00} s", (int)spent.TotalMinutes, spent.Seconds))
            + " · la première compilation prend environ 40 minutes";
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a running build needs confirmation; once closing is set, the second Close from the
        // continuation below skips this block.
        if (building && !closing)
        {
            if (MessageBox.Show(this, "Une compilation est en cours. Quitter l'arrête (le dossier restera reprenable). Quitter ?",
                    "OcaDim", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            // Set before cancelling so that Cancelled, running on this thread, skips its dialog
            // and leaves the page as it is.
            closing = true;
            cancel?.Cancel();
            // The build task ends on this thread, so the window waits for it without blocking, at
            // most 20 seconds, then closes; a fault from it is ignored.
            if (running is { IsCompleted: false })
            {
                e.Cancel = true;
                Task.WhenAny(running, Task.Delay(TimeSpan.FromSeconds(20)))
                    .ContinueWith(_ => Close(), TaskScheduler.FromCurrentSynchronizationContext());
                return;
            }
        }
        // Reached when no build is running, or once the build task has already ended.
        base.OnFormClosing(e);
    }
}
