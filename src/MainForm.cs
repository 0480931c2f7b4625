/*
 * A borderless WinForms launcher that stores a handful of settings in an INI file, lets the user
 * pick a disc image, runs the game executable beside it in a prepare mode, and then starts it.
 * Every clickable item is a Widget rectangle in a fixed 900×480 logical canvas. DoLayout computes
 * one scale and origin, and both painting (Render) and mouse hit-testing (ToLogical) use them, so
 * the two always agree. The state field moves from Checking to NeedsSetup or Ready, and to Busy
 * while a prepare child runs; it decides which widgets are enabled and what the big buttons say.
 * Child output arrives on pool threads and is posted back with BeginInvoke before it touches UI
 * fields. A 33 ms timer repaints for animation, except in snapshot mode, where time is frozen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace RecompfulJoe
{
    /// <summary>
    /// The form holds all launcher state. Apart from the child-process callbacks, which marshal to
    /// the UI thread, every member runs on the UI thread.
    /// </summary>
    internal class MainForm : Form
    {
        /// <summary>
        /// Logical canvas size. Widget rectangles, labels and artwork are all given in this space
        /// and scaled by sc at paint time.
        /// </summary>
        const int LW = 900, LH = 480;
        const string Version = "1.0.0";
        /// <summary>
        /// Checking lasts until CheckReady's probe answers. Busy covers the time a prepare child is
        /// running. NeedsSetup and Ready come from the probe or from the prepare exit code.
        /// </summary>
        enum St { Checking, NeedsSetup, Ready, Busy }

        // ---- paths / settings ----
        string inst;
        /// <summary>
        /// Resolved in the constructor from the argument, then the environment variable, then
        /// inst\data.
        /// </summary>
        string dataDir;
        string exe;
        /// <summary>
        /// Holds every key read from the INI, known or not. LoadSettings always seeds the six keys
        /// the UI indexes, so lookups such as cfg[w.Group] never miss.
        /// </summary>
        Dictionary<string, string> cfg = new Dictionary<string, string>();
        /// <summary>
        /// An empty string means no disc has been chosen. The value is persisted separately in
        /// launcher.cfg.
        /// </summary>
        string disc = "";
        St state = St.Checking;
        string status = "";
        bool statusBad;
        /// <summary>
        /// Prepare progress as a fraction from 0 to 1, clamped when parsed. It is drawn only while
        /// Busy.
        /// </summary>
        float progress;
        /// <summary>
        /// Non-null from a successful Compile start until the exit handler clears it on the UI
        /// thread. OnFormClosing kills its process tree.
        /// </summary>
        System.Diagnostics.Process prep;
        /// <summary>
        /// Set first thing in OnFormClosing, so child callbacks stop posting work to a form that is
        /// going away.
        /// </summary>
        bool closing;

        // ---- widgets ----
        List<Widget> widgets = new List<Widget>();
        /// <summary>
        /// A widget is activated only when the same one is under the pointer on both left-button
        /// press and release.
        /// </summary>
        Widget hover, down;
        /// <summary>
        /// Caption button indices (0 minimize, 1 maximize/restore, 2 close), or -1 for none.
        /// </summary>
        int capHover = -1, capDown = -1;

        // ---- scaling ----
        float ds = 1f;      // DPI base scale
        /// <summary>
        /// Equals 30 * ds. The same height is used for the top bar and the bottom bar.
        /// </summary>
        float bar;          // title bar height in real pixels
        /// <summary>
        /// Example: with ds = 1 and a 900×540 client, sc = min(900/900, (540-60)/480) = 1, ox = 0
        /// and oy = 30.
        /// </summary>
        float sc, ox, oy;   // real px per logical px and origin (after DoLayout)
        /// <summary>
        /// Hit-test codes returned from the WM_NCHITTEST handling in WndProc.
        /// </summary>
        const int HTCLIENT = 1, HTCAPTION = 2, HTLEFT = 10, HTRIGHT = 11, HTTOP = 12,
            HTTOPLEFT = 13, HTTOPRIGHT = 14, HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;

        // ---- animation / rendering ----
        System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Drives continuous repainting. Hover feedback and animation depend on it, because the
        /// mouse handlers do not invalidate.
        /// </summary>
        System.Windows.Forms.Timer anim = new System.Windows.Forms.Timer();
        /// <summary>
        /// The title artwork rendered once at titleScale. It is rebuilt only when sc drifts far
        /// enough away from that scale.
        /// </summary>
        Bitmap titleBmp;
        float titleScale;
        /// <summary>
        /// Created lazily on the first background paint and reused afterwards. Only its transform
        /// changes per frame.
        /// </summary>
        TextureBrush dots;
        /// <summary>
        /// When set, Render uses a fixed time of 1.5 s, so the animated parts come out the same on
        /// every render.
        /// </summary>
        bool snapshot;
        /// <summary>
        /// Key is the name, the size and the numeric style concatenated. Each distinct combination
        /// creates one Font, which is kept in the cache.
        /// </summary>
        Dictionary<string, Font> fonts = new Dictionary<string, Font>();

        static readonly Color Yellow = Color.FromArgb(255, 212, 0);
        static readonly Color Red = Color.FromArgb(232, 17, 45);

        /// <summary>
        /// dataDir must be resolved before LoadSettings, because IniPath and DiscCfg are derived
        /// from it. ds must be measured before the window is sized. Widgets and layout come last.
        /// </summary>
        public MainForm(string dataArg, bool snap)
        {
            snapshot = snap;
            // The trailing backslash is trimmed so that Path.Combine and the quoted child
            // arguments get a clean folder path.
            inst = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            exe = Path.Combine(inst, "Recompful Joe.exe");
            // An explicit argument wins over the environment variable. Either being empty falls
            // back to a data folder under the install directory.
            dataDir = dataArg ?? Environment.GetEnvironmentVariable("RECOMPLAUNCHER_DATA");
            if (string.IsNullOrEmpty(dataDir)) dataDir = Path.Combine(inst, "data");
            Directory.CreateDirectory(dataDir);
            LoadSettings();

            // The form paints everything itself through Render. Double buffering prevents the
            // animated repaint from flickering.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Without a border, the window would lose resizing. CreateParams and WndProc put it
            // back.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.Black;
            Text = "Recompful Joe Launcher";
            // A failure to extract the icon is ignored, and the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // DPI relative to 96. For example, 144 DPI gives ds = 1.5.
            using (Graphics g = CreateGraphics())
                ds = g.DpiX / 96f;
            // The extra 60 logical px are the two 30-px bars. At ds = 1 this is 900×540; at ds =
            // 1.5 it is 1350×810.
            ClientSize = new Size((int)(LW * ds), (int)((LH + 60) * ds));
            MinimumSize = new Size((int)(720 * ds), (int)(480 * ds));

            // Roughly 30 frames per second.
            anim.Interval = 33;
            // Repainting is skipped while minimized, because nothing would be visible.
            anim.Tick += (s, e) => { if (WindowState != FormWindowState.Minimized) Invalidate(); };
            // In snapshot mode the timer never starts, so the only paints are explicit ones.
            if (!snap) anim.Start();

            BuildWidgets();
            DoLayout();
        }

        // ------------------------------------------------------ settings ---

        string IniPath { get { return Path.Combine(dataDir, "recompful.ini"); } }
        string DiscCfg { get { return Path.Combine(dataDir, "launcher.cfg"); } }

        /// <summary>
        /// Writes the defaults first, then lets the INI override them, then forces face and
        /// button_icons back to a known value when the file held something else. launcher.cfg
        /// supplies the disc path.
        /// </summary>
        void LoadSettings()
        {
            cfg["scale"] = "auto";
            cfg["aspect"] = "16:9";
            cfg["input"] = "auto";
            cfg["face"] = "label";
            cfg["button_icons"] = "auto";
            cfg["fullscreen"] = "1";
            // Any read error is swallowed. The defaults stay, together with whatever was parsed
            // before the error.
            try
            {
                if (File.Exists(IniPath))
                {
                    foreach (string line in File.ReadAllLines(IniPath))
                    {
                        // Lines without '=', or with '=' as the first character (an empty key),
                        // are skipped.
                        int eq = line.IndexOf('=');
                        if (eq < 1) continue;
                        string t = line.TrimStart();
                        // A comment line is tested only after it has passed the '=' check; lines
                        // starting with '#' or ';' never reach cfg.
                        if (t.StartsWith("#") || t.StartsWith(";")) continue;
                        // Key and value are trimmed. When a key appears twice, the later line
                        // overwrites the earlier one.
                        cfg[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
                // Only lines starting with "disc=" count. If several are present, the last one
                // wins.
                if (File.Exists(DiscCfg))
                    foreach (string line in File.ReadAllLines(DiscCfg))
                        if (line.StartsWith("disc=")) disc = line.Substring(5).Trim();
            }
            catch { }
            // Any other face value, including an empty one, becomes "label".
            if (cfg["face"] != "label" && cfg["face"] != "position") cfg["face"] = "label";
            if (Array.IndexOf(new[] { "auto", "xbox", "playstation", "switch", "original" }, cfg["button_icons"]) < 0)
                cfg["button_icons"] = "auto";
        }

        /// <summary>
        /// Rewrites the INI while keeping foreign lines and their order. Owned keys are replaced in
        /// place with current values, audio and card lines are dropped, and owned keys that were
        /// absent are appended. Example: "# c", "volume = 3", "scale = 2" with scale set to auto
        /// becomes "# c", "volume = 3", "scale = auto", then aspect through fullscreen are
        /// appended.
        /// </summary>
        void SaveSettings()
        {
            // Write failures are swallowed; the in-memory settings stay as they are.
            try
            {
                Directory.CreateDirectory(dataDir);
                string[] owned = { "scale", "aspect", "input", "face", "button_icons", "fullscreen" };
                List<string> lines = new List<string>();
                var done = new HashSet<string>();
                if (File.Exists(IniPath))
                    foreach (string line in File.ReadAllLines(IniPath))
                    {
                        int eq = line.IndexOf('=');
                        // k is null for lines without '=' or starting with '='. Those lines,
                        // including blanks and comments, are copied unchanged.
                        string k = eq > 0 ? line.Substring(0, eq).Trim() : null;
                        // A duplicated owned key is rewritten each time it appears. done only
                        // stops the key from being appended again at the end.
                        if (k != null && Array.IndexOf(owned, k) >= 0) { lines.Add(k + " = " + cfg[k]); done.Add(k); }
                        else if (k == "audio" || k == "card") { /* dropped */ }
                        else lines.Add(line);
                    }
                foreach (string k in owned) if (!done.Contains(k)) lines.Add(k + " = " + cfg[k]);
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllLines(IniPath, lines.ToArray(), new UTF8Encoding(false));
                // Unlike the INI, launcher.cfg is rewritten whole, with just the disc line.
                File.WriteAllText(DiscCfg, "disc=" + disc + "\r\n", new UTF8Encoding(false));
            }
            catch { }
        }

        // ------------------------------------------------------- widgets ---

        void Add(string id, string text, string group, string value, Kind kind, float x, float y, float w, float h)
        {
            // R is in logical canvas coordinates. Hit-testing compares it against pointers
            // converted by ToLogical.
            widgets.Add(new Widget { Id = id, Text = text, Group = group, Value = value, Kind = kind,
                                     R = new RectangleF(x, y, w, h) });
        }

        /// <summary>
        /// Spreads items evenly across the 366-px settings column starting at x 488, with 8-px gaps
        /// and a height of 30. Example: 5 items give widths of (366-32)/5 = 66.8 at x 488, 562.8,
        /// 637.6 and so on; 3 items give 116.67 each.
        /// </summary>
        void Row(string id, string group, Kind kind, string[][] items, float y)
        {
            float x0 = 488, total = 366, gap = 8;
            float w = (total - gap * (items.Length - 1)) / items.Length;
            float x = x0;
            foreach (string[] it in items)
            {
                // it[0] is the caption and it[1] is the stored value. All items in a row share one
                // id, so Activate dispatches on Id and reads Group and Value.
                Add(id, it[0], group, it[1], kind, x, y, w, 30);
                x += w + gap;
            }
        }

        /// <summary>
        /// Add order is also draw order. HitWidget searches in reverse, so a later widget would win
        /// where rectangles overlap.
        /// </summary>
        void BuildWidgets()
        {
            // The text is left empty because DrawWidget builds the disc label from the current
            // path on every paint.
            Add("disc", "", null, null, Kind.Button, 488, 44, 366, 34);
            Row("chip", "scale", Kind.Chip,
                new[] { new[] { "AUTO", "auto" }, new[] { "1X", "1" }, new[] { "2X", "2" },
                        new[] { "3X", "3" }, new[] { "4X", "4" } }, 98);
            Row("chip", "aspect", Kind.Chip,
                new[] { new[] { "16:9 WIDESCREEN", "16:9" }, new[] { "4:3 ORIGINAL", "4:3" } }, 152);
            Row("chip", "input", Kind.Chip,
                new[] { new[] { "AUTO", "auto" }, new[] { "GAMEPAD", "pad" }, new[] { "KEYBOARD", "keyboard" } }, 206);
            Row("chip", "face", Kind.Chip,
                new[] { new[] { "LABEL: CROSS = JUMP", "label" }, new[] { "POSITION", "position" } }, 260);
            Row("chip", "button_icons", Kind.Chip,
                new[] { new[] { "AUTO", "auto" }, new[] { "XBOX", "xbox" }, new[] { "PS", "playstation" },
                        new[] { "SWITCH", "switch" }, new[] { "GC", "original" } }, 314);
            // For the toggle, Value is the cfg key it flips. Group is not used for it.
            Row("toggle", "toggle", Kind.Toggle,
                new[] { new[] { "FULLSCREEN", "fullscreen" } }, 368);
            Row("folder", "folder", Kind.Button,
                new[] { new[] { "SAVES", "saves" }, new[] { "GAME FILES", "game" }, new[] { "LOG", "log" } }, 422);
            // Both big buttons sit in the left column, below the status line at y 295 and the
            // progress bar at y 320.
            Add("compile", "COMPILE GAME", null, null, Kind.Big, 44, 338, 396, 50);
            Add("play", "PLAY", null, null, Kind.Big, 44, 398, 396, 64);
        }

        /// <summary>
        /// Toggles read "1" from cfg[Value]. Chips match cfg[Group] against their Value. Buttons
        /// and big buttons are never "on".
        /// </summary>
        bool IsOn(Widget w)
        {
            if (w.Kind == Kind.Toggle) return cfg[w.Value] == "1";
            return w.Kind == Kind.Chip && cfg[w.Group] == w.Value;
        }

        bool DiscUsable() { return disc.Length > 0 && File.Exists(disc); }
        /// <summary>
        /// Treats an existing boot.bin under dataDir\orig\sys as proof that the disc contents were
        /// already extracted.
        /// </summary>
        bool Extracted() { return File.Exists(Path.Combine(dataDir, "orig", "sys", "boot.bin")); }

        /// <summary>
        /// Play needs Ready. Compile needs a settled, non-busy state plus either a disc file or
        /// extracted data. Folder buttons always work. Everything else is disabled only while Busy,
        /// so chips can be changed during Checking.
        /// </summary>
        bool IsEnabled(Widget w)
        {
            if (w.Id == "play") return state == St.Ready;
            if (w.Id == "compile") return state != St.Busy && state != St.Checking && (DiscUsable() || Extracted());
            return state != St.Busy || w.Id == "folder";
        }

        /// <summary>
        /// Re-checks enablement, so the Enter-key path cannot trigger a disabled widget. Setting
        /// changes are saved to disk immediately.
        /// </summary>
        void Activate(Widget w)
        {
            if (!IsEnabled(w)) return;
            switch (w.Id)
            {
                case "chip":
                    cfg[w.Group] = w.Value;
                    SaveSettings();
                    break;
                case "toggle":
                    // "1" flips to "0". Any other value, including "0", becomes "1".
                    cfg[w.Value] = cfg[w.Value] == "1" ? "0" : "1";
                    SaveSettings();
                    break;
                case "folder":
                    OpenFolder(w.Value);
                    break;
                case "disc":
                    ChooseDisc();
                    break;
                case "compile":
                    Compile();
                    break;
                case "play":
                    Play();
                    break;
            }
            // Repaints after every handled activation; disabled widgets return before this.
            Invalidate();
        }

        /// <summary>
        /// Maps saves to dataDir\saves, game to dataDir\orig, and anything else to dataDir. For
        /// log, run.log opens in Notepad when it exists; otherwise the data folder opens instead.
        /// </summary>
        void OpenFolder(string what)
        {
            try
            {
                string p = what == "saves" ? Path.Combine(dataDir, "saves")
                         : what == "game" ? Path.Combine(dataDir, "orig") : dataDir;
                if (what == "log")
                {
                    string log = Path.Combine(dataDir, "run.log");
                    if (File.Exists(log)) { System.Diagnostics.Process.Start("notepad.exe", "\"" + log + "\""); return; }
                }
                // The folder is created first, so Explorer is given a folder that exists.
                Directory.CreateDirectory(p);
                System.Diagnostics.Process.Start("explorer.exe", "\"" + p + "\"");
            }
            catch { }
        }

        /// <summary>
        /// The dialog starts in the current disc's folder when that file exists. On OK the path is
        /// saved at once. State is not changed, because compile availability is derived from
        /// DiscUsable each time.
        /// </summary>
        void ChooseDisc()
        {
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Title = "Choose your Viewtiful Joe (US) GameCube disc image";
                d.Filter = "GameCube disc images|*.iso;*.rvz;*.gcm;*.wia;*.ciso;*.gcz|All files|*.*";
                if (disc.Length > 0 && File.Exists(disc)) d.InitialDirectory = Path.GetDirectoryName(disc);
                if (d.ShowDialog(this) == DialogResult.OK)
                {
                    disc = d.FileName;
                    SaveSettings();
                    // RECOMPILE is the label DrawBig gives the compile button while Ready.
                    SetStatus(state == St.Ready
                            ? "Disc changed. Press RECOMPILE to rebuild from it."
                            : "Disc chosen. Press COMPILE GAME.", false);
                }
            }
        }

        /// <summary>
        /// Every status change also repaints, so a message shows even when the animation timer is
        /// stopped.
        /// </summary>
        void SetStatus(string s, bool bad)
        {
            status = s;
            statusBad = bad;
            Invalidate();
        }

        // ------------------------------------------------------ helpers ---

        System.Diagnostics.Process Start(string args, System.Diagnostics.DataReceivedEventHandler onOut,
                System.Diagnostics.DataReceivedEventHandler onErr)
        {
            // Runs the executable beside the launcher with a hidden window, working in the install
            // folder, with both streams redirected as UTF-8.
            var psi = new System.Diagnostics.ProcessStartInfo(exe, args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WorkingDirectory = inst;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;
            var pr = new System.Diagnostics.Process { StartInfo = psi };
            if (onOut != null) pr.OutputDataReceived += onOut;
            if (onErr != null) pr.ErrorDataReceived += onErr;
            // Start throws when the executable is missing. Every caller wraps it in a try.
            pr.Start();
            // Both streams are read asynchronously even without handlers, so the child does not
            // stall on a full pipe. The handlers fire on pool threads.
            pr.BeginOutputReadLine();
            pr.BeginErrorReadLine();
            return pr;
        }

        /// <summary>
        /// Wraps the value in double quotes as it is, with no escaping.
        /// </summary>
        static string Q(string s) { return "\"" + s + "\""; }

        /// <summary>
        /// A missing executable is reported at once as NeedsSetup. Otherwise a pool thread runs the
        /// check mode for up to 20 s and posts the verdict back. Exit code 0 means Ready; a
        /// timeout, a start failure or any other code means NeedsSetup.
        /// </summary>
        public void CheckReady()
        {
            if (!File.Exists(exe))
            {
                state = St.NeedsSetup;
                SetStatus("Recompful Joe.exe is missing next to the launcher.", true);
                return;
            }
            ThreadPool.QueueUserWorkItem(delegate
            {
                int rc = 1;
                try
                {
                    var pr = Start("--check --data " + Q(dataDir), null, null);
                    pr.WaitForExit(20000);
                    // If the child is still running after 20 s, rc stays 1 and the child is left
                    // running.
                    rc = pr.HasExited ? pr.ExitCode : 1;
                }
                catch { }
                try
                {
                    // BeginInvoke throws if the window handle is gone, for example after the form
                    // closed. That case is swallowed.
                    BeginInvoke((Action)(() =>
                    {
                        // An immediate Compile press may already have switched us to busy.
                        if (state == St.Busy) return;
                        state = rc == 0 ? St.Ready : St.NeedsSetup;
                        SetStatus(state == St.Ready ? "Game compiled. Press PLAY."
                                                    : "Step 1: choose your disc. Step 2: COMPILE GAME.", false);
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Runs the prepare mode of the executable and stays Busy until it exits. Starting from
        /// Ready means a forced rebuild, which asks for confirmation first. Without a disc or
        /// extracted data, only a message box is shown.
        /// </summary>
        void Compile()
        {
            if (state == St.Busy) return;
            bool force = state == St.Ready;
            if (!DiscUsable() && !Extracted())
            {
                MessageBox.Show(this, "Choose your game disc first (the .iso, .rvz, ... file).",
                        "Recompful Joe");
                return;
            }
            if (force && MessageBox.Show(this, "Rebuild the game from your disc? This takes about a minute.",
                    "Recompful Joe", MessageBoxButtons.OKCancel) != DialogResult.OK) return;

            // Settings are saved before the child starts, so it reads the current INI.
            SaveSettings();
            state = St.Busy;
            progress = 0;
            SetStatus("Starting...", false);
            string why = null;
            string err = "";

            // Example: data C:\L\data, disc D:\g.iso, started from Ready gives: --prepare --data
            // "C:\L\data" --game="D:\g.iso" --force. An empty disc is sent as "none".
            string args = "--prepare --data " + Q(dataDir)
                    + " --game=" + Q(disc.Length > 0 ? disc : "none") + (force ? " --force" : "");
            try
            {
                // Stdout lines arrive on a pool thread. Each one is parsed inside a UI-thread
                // post, so progress, status and why are changed only there.
                prep = Start(args, delegate(object s, System.Diagnostics.DataReceivedEventArgs e)
                {
                    if (e.Data == null || closing) return;
                    string ln = e.Data;
                    BeginInvoke((Action)(() =>
                    {
                        // Example: "progress 0.5 Extracting files" splits into three parts, sets
                        // progress to 0.5 and shows "Extracting files". "progress 1.7" clamps to
                        // 1. An unparsable number keeps the previous progress but still updates
                        // the status.
                        if (ln.StartsWith("progress "))
                        {
                            string[] f = ln.Split(new[] { ' ' }, 3);
                            float v;
                            if (f.Length >= 2 && float.TryParse(f[1],
                                    NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                                progress = Math.Max(0, Math.Min(1, v));
                            if (f.Length == 3) SetStatus(f[2], false);
                        }
                        else if (ln.StartsWith("wrong-input "))
                        {
                            // Only the last reason is kept. The exit handler prefers it over
                            // stderr when the child fails.
                            string[] f = ln.Split(new[] { ' ' }, 3);
                            why = f.Length == 3 ? f[2] : "that is not the right disc";
                        }
                    }));
                }, delegate(object s, System.Diagnostics.DataReceivedEventArgs e)
                {
                    // Stderr is collected on the reader thread and read only by the exit handler.
                    if (e.Data != null) err += e.Data + "\n";
                });

                // Exited fires on a pool thread. WaitForExit() with no timeout waits until the
                // redirected output has been delivered, so every line's post is queued before this
                // one and why is already set when the exit post runs.
                prep.Exited += delegate
                {
                    int rc = -1;
                    try { prep.WaitForExit(); rc = prep.ExitCode; } catch { }
                    if (closing) return;
                    BeginInvoke((Action)(() =>
                    {
                        // Cleared so a later close does not try to kill a process that has already
                        // finished.
                        prep = null;
                        if (rc == 0)
                        {
                            state = St.Ready;
                            progress = 1;
                            SetStatus("Game compiled. Press PLAY.", false);
                        }
                        else
                        {
                            state = St.NeedsSetup;
                            progress = 0;
                            // The dialog text prefers the wrong-disc reason, then the trimmed
                            // stderr, then a generic pointer to the log.
                            string detail = why ?? (err.Trim().Length > 0 ? err.Trim()
                                    : "Setup failed. See setup.log in the data folder.");
                            SetStatus(why != null ? "Wrong disc: " + why : "Setup failed.", true);
                            MessageBox.Show(this, detail, "Recompful Joe", MessageBoxButtons.OK,
                                    MessageBoxIcon.Warning);
                        }
                    }));
                };
                // Raising is turned on after the handler is attached, so a child that has
                // already exited still raises it.
                prep.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                // A failed start leaves the launcher in NeedsSetup rather than Busy, so Compile
                // can be pressed again.
                state = St.NeedsSetup;
                SetStatus("Could not start the setup: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Saves settings, starts the game, then polls every 150 ms on a UI timer. A non-zero exit
        /// reports the code and the run.log tail. A visible main window, a clean exit or 8 seconds
        /// closes the launcher.
        /// </summary>
        void Play()
        {
            if (state != St.Ready) return;
            SaveSettings();
            SetStatus("Starting...", false);
            try
            {
                var pr = Start("--data " + Q(dataDir), null, null);
                DateTime t0 = DateTime.UtcNow;
                var t = new System.Windows.Forms.Timer { Interval = 150 };
                t.Tick += delegate
                {
                    bool windowUp = false;
                    // Refresh is needed for MainWindowHandle to reflect the current process state.
                    // Any failure just means no window yet.
                    try { pr.Refresh(); windowUp = pr.MainWindowHandle != IntPtr.Zero; } catch { }
                    if (pr.HasExited && pr.ExitCode != 0)
                    {
                        t.Stop();
                        string tail = "";
                        try
                        {
                            string[] lines = File.ReadAllLines(Path.Combine(dataDir, "run.log"));
                            // Shows the last up to 8 lines. Example: 20 lines start at index 12
                            // with count 8; 3 lines start at 0 with count 3.
                            tail = string.Join("\n", lines, Math.Max(0, lines.Length - 8),
                                    Math.Min(8, lines.Length));
                        }
                        catch { }
                        SetStatus("The game closed with an error.", true);
                        // The code is shown in hex; for example, 255 prints as 0xFF.
                        MessageBox.Show(this, "The game exited with code 0x" + pr.ExitCode.ToString("X") +
                                ".\n\n" + tail + "\n\nLog: " + Path.Combine(dataDir, "run.log"),
                                "Recompful Joe", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else if (windowUp || pr.HasExited || (DateTime.UtcNow - t0).TotalSeconds > 8)
                    {
                        t.Stop();
                        // In Ready state prep is already null, so OnFormClosing has nothing to
                        // kill here.
                        Close(); // the launcher gets out of the way while the game runs
                    }
                };
                t.Start();
            }
            catch (Exception ex)
            {
                SetStatus("Could not start the game: " + ex.Message, true);
            }
        }

        /// <summary>
        /// closing is set before anything else, so late child callbacks return early. A running
        /// prepare child is killed together with its children, waiting at most 3 s for the kill
        /// command.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            closing = true;
            if (prep != null)
            {
                try
                {
                    var k = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                            "taskkill.exe", "/T /F /PID " + prep.Id) { CreateNoWindow = true, UseShellExecute = false });
                    k.WaitForExit(3000);
                }
                catch { }
            }
            base.OnFormClosing(e);
        }

        // ------------------------------------------------- frameless window ---

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.Style |= 0x00070000; // WS_THICKFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX: keeps aero snap / resize animation
                return cp;
            }
        }

        // The whole window is client area, so no native frame is painted.
        protected override void WndProc(ref Message m)
        {
            // Answering 0 when wParam is set makes the client area cover the whole window
            // rectangle.
            if (m.Msg == 0x0083 /* WM_NCCALCSIZE */ && m.WParam != IntPtr.Zero)
            {
                m.Result = IntPtr.Zero;
                return;
            }
            if (m.Msg == 0x0084) // WM_NCHITTEST
            {
                // The low and high words hold screen coordinates. The short casts keep them
                // signed, since monitors left of or above the primary one have negative positions.
                long lp = m.LParam.ToInt64();
                Point p = PointToClient(new Point((short)(lp & 0xFFFF), (short)((lp >> 16) & 0xFFFF)));
                // Resize grips are 6 logical px wide. They are offered only in the Normal state,
                // and corners are tested before edges.
                int edge = (int)(6 * ds);
                Size cs = ClientSize;
                int W = cs.Width, H = cs.Height;
                if (WindowState == FormWindowState.Normal)
                {
                    bool l = p.X < edge, r = p.X >= W - edge, t = p.Y < edge, b = p.Y >= H - edge;
                    if (t && l) { m.Result = (IntPtr)HTTOPLEFT; return; }
                    if (t && r) { m.Result = (IntPtr)HTTOPRIGHT; return; }
                    if (b && l) { m.Result = (IntPtr)HTBOTTOMLEFT; return; }
                    if (b && r) { m.Result = (IntPtr)HTBOTTOMRIGHT; return; }
                    if (l) { m.Result = (IntPtr)HTLEFT; return; }
                    if (r) { m.Result = (IntPtr)HTRIGHT; return; }
                    if (t) { m.Result = (IntPtr)HTTOP; return; }
                    if (b) { m.Result = (IntPtr)HTBOTTOM; return; }
                }
                // The top bar drags the window except over the caption buttons. Those stay client
                // area so the OnMouse handlers receive their clicks.
                if (p.Y < bar && CaptionButtonAt(p) < 0) { m.Result = (IntPtr)HTCAPTION; return; }
                m.Result = (IntPtr)HTCLIENT;
                return;
            }
            // A double-click on the caption area toggles maximize, matching the caption button.
            if (m.Msg == 0x00A3) // WM_NCLBUTTONDBLCLK
            { ToggleMaximize(); return; }
            if (m.Msg == 0x0024 /* WM_GETMINMAXINFO */)
            {
                // A borderless window maximizes to the whole screen (covering the taskbar)
                // unless it is explicitly sized to the work area.
                try
                {
                    // MaximizedBounds is relative to the monitor's origin. Example: bounds
                    // (1920,0,1920,1080) with a work area (1920,0,1920,1040) give (0,0,1920,1040).
                    // The message then still goes to base.WndProc.
                    var wa = Screen.FromHandle(Handle).WorkingArea;
                    var b = Screen.FromHandle(Handle).Bounds;
                    MaximizedBounds = new Rectangle(wa.X - b.X, wa.Y - b.Y, wa.Width, wa.Height);
                }
                catch { }
            }
            base.WndProc(ref m);
        }

        void ToggleMaximize()
        {
            WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        }

        /// <summary>
        /// Three 46*ds-wide buttons sit flush right in the top bar. Example at ds = 1, width 900: X
        /// 880 is 20 from the right, giving 2 (close); X 800 is 100 from the right, giving 0
        /// (minimize). Exactly 138 from the right yields -1.
        /// </summary>
        int CaptionButtonAt(Point p)
        {
            float bw = 46 * ds;
            if (p.Y < 0 || p.Y >= bar) return -1;
            float fromRight = ClientSize.Width - p.X;
            if (fromRight < 0 || fromRight > bw * 3) return -1;
            return 2 - (int)(fromRight / bw); // 0 min, 1 max, 2 close
        }

        /// <summary>
        /// Fits the 900×480 canvas between the bars, keeping its aspect and centring it, with sc
        /// never below 0.2. Example: a 1200×600 client at ds = 1 gives sc = min(1.333, 540/480) =
        /// 1.125, ox = 93.75 and oy = 30.
        /// </summary>
        void DoLayout()
        {
            bar = 30 * ds;
            float W = ClientSize.Width, H = ClientSize.Height;
            sc = Math.Min(W / LW, (H - 2 * bar) / LH);
            if (sc < 0.2f) sc = 0.2f;
            ox = (W - LW * sc) / 2;
            oy = bar + (H - 2 * bar - LH * sc) / 2;
        }

        /// <summary>
        /// Layout is recomputed before base.OnResize, so handlers and the following paint see the
        /// new scale.
        /// </summary>
        protected override void OnResize(EventArgs e) { DoLayout(); base.OnResize(e); Invalidate(); }

        /// <summary>
        /// The inverse of Render's translate-then-scale transform.
        /// </summary>
        PointF ToLogical(Point p) { return new PointF((p.X - ox) / sc, (p.Y - oy) / sc); }

        /// <summary>
        /// Searches from the last widget added, so the topmost drawn widget wins.
        /// </summary>
        Widget HitWidget(Point p)
        {
            PointF lp = ToLogical(p);
            for (int i = widgets.Count - 1; i >= 0; i--)
                if (widgets[i].R.Contains(lp)) return widgets[i];
            return null;
        }

        /// <summary>
        /// Caption buttons take precedence over widgets. &amp;&amp; binds tighter than ||, so the
        /// hand cursor shows over any caption button or any enabled widget.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            capHover = CaptionButtonAt(e.Location);
            Widget h = capHover >= 0 ? null : HitWidget(e.Location);
            hover = h;
            Cursor = h != null && IsEnabled(h) || capHover >= 0 ? Cursors.Hand : Cursors.Default;
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e) { hover = null; capHover = -1; base.OnMouseLeave(e); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // The pressed target is remembered here. OnMouseUp compares against it to require
                // press and release on the same target.
                capDown = CaptionButtonAt(e.Location);
                down = capDown >= 0 ? null : HitWidget(e.Location);
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Releasing over a different caption button, or pressing on a widget and releasing
                // on the caption area, does nothing. Both press records are reset below either
                // way.
                int cap = CaptionButtonAt(e.Location);
                if (cap >= 0 && cap == capDown)
                {
                    if (cap == 0) WindowState = FormWindowState.Minimized;
                    else if (cap == 1) ToggleMaximize();
                    else Close();
                }
                else if (cap < 0)
                {
                    Widget h = HitWidget(e.Location);
                    if (h != null && h == down) Activate(h);
                }
            }
            down = null;
            capDown = -1;
            base.OnMouseUp(e);
        }

        /// <summary>
        /// Enter plays when Ready and otherwise tries compile. The key is always consumed, and
        /// Activate still refuses disabled widgets.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys k)
        {
            if (k == Keys.Return)
            {
                string id = state == St.Ready ? "play" : "compile";
                Widget w = widgets.Find(x => x.Id == id);
                if (w != null) Activate(w);
                return true;
            }
            return base.ProcessCmdKey(ref msg, k);
        }

        // ------------------------------------------------------ drawing ---

        Font F(string name, float px, FontStyle st)
        {
            // Fonts use pixel units, so inside Render's scaled content they grow with sc.
            // DrawStrips multiplies sizes by ds itself.
            string key = name + px.ToString(CultureInfo.InvariantCulture) + (int)st;
            Font f;
            if (!fonts.TryGetValue(key, out f)) { f = new Font(name, px, st, GraphicsUnit.Pixel); fonts[key] = f; }
            return f;
        }

        // Parallelogram: left and right edges both lean up to the right (constant shear).
        static PointF[] Para(RectangleF r, float k)
        {
            // k is the horizontal lean. Example: r (0,0,100,30) with k 8 gives (8,0), (100,0),
            // (92,30), (0,30).
            return new[]
            {
                new PointF(r.X + k, r.Y), new PointF(r.Right, r.Y),
                new PointF(r.Right - k, r.Bottom), new PointF(r.X, r.Bottom)
            };
        }

        /// <summary>
        /// Centred, single-line, with an ellipsis on overflow. Each call returns a new format that
        /// the caller disposes.
        /// </summary>
        static StringFormat Center()
        {
            StringFormat f = new StringFormat(StringFormat.GenericTypographic);
            f.Alignment = f.LineAlignment = StringAlignment.Center;
            f.Trimming = StringTrimming.EllipsisCharacter;
            f.FormatFlags |= StringFormatFlags.NoWrap;
            return f;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Render(e.Graphics, ClientSize.Width, ClientSize.Height);
        }

        /// <summary>
        /// Resizes the client, relays out and renders to a new bitmap that the caller owns. It is
        /// meant to be used with snapshot mode's fixed time.
        /// </summary>
        public Bitmap Snapshot(int w, int h)
        {
            ClientSize = new Size(w, h);
            DoLayout();
            Bitmap bmp = new Bitmap(w, h);
            using (Graphics g = Graphics.FromImage(bmp)) Render(g, w, h);
            return bmp;
        }

        /// <summary>
        /// Sets the state directly without running any child. busy uses a fixed 0.42 progress so
        /// the bar shows.
        /// </summary>
        public void ForceState(string s)
        {
            if (s == "ready") { state = St.Ready; SetStatus("Game compiled. Press PLAY.", false); }
            else if (s == "busy") { state = St.Busy; progress = 0.42f; SetStatus("Compiling the game for your PC (about a minute)", false); }
            else { state = St.NeedsSetup; SetStatus("Step 1: choose your disc. Step 2: COMPILE GAME.", false); }
        }

        /// <summary>
        /// The background first, then the scaled content, then the bars, which cover any content
        /// that spills into them.
        /// </summary>
        void Render(Graphics g, int W, int H)
        {
            float t = snapshot ? 1.5f : (float)clock.Elapsed.TotalSeconds;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

            DrawBackground(g, W, H, t);
            // Artwork is drawn in logical coordinates; the bars are drawn at the window edge
            // in real pixels.
            var st = g.Save();
            g.TranslateTransform(ox, oy);
            g.ScaleTransform(sc, sc);
            DrawContent(g, t);
            g.Restore(st);
            DrawStrips(g, W, H, t);
        }

        /// <summary>
        /// Runs outside the world transform, so the logical centre (250,230) is converted to device
        /// pixels by hand. reach is the window diagonal, so the wedges always pass the corners.
        /// </summary>
        void DrawBackground(Graphics g, int W, int H, float t)
        {
            g.Clear(Color.FromArgb(20, 0, 6));

            // Hypnotic red spokes spinning behind a glowing red orb on the left.
            float cx = ox + 250 * sc, cy = oy + 230 * sc;
            float reach = (float)Math.Sqrt((double)W * W + (double)H * H);
            int spokes = 36;
            float a0 = t * 0.07f;
            g.SmoothingMode = SmoothingMode.HighSpeed;
            using (Brush dark = new SolidBrush(Color.FromArgb(62, 0, 16)),
                         darker = new SolidBrush(Color.FromArgb(34, 0, 9)))
            {
                for (int i = 0; i < spokes; i++)
                {
                    // Each wedge spans half of the 10° step; the clear colour shows in the other
                    // half. The wheel turns at 0.07 rad/s.
                    double a1 = a0 + i * 2 * Math.PI / spokes;
                    double a2 = a0 + (i + 0.5) * 2 * Math.PI / spokes;
                    PointF[] side =
                    {
                        new PointF(cx, cy),
                        new PointF((float)(cx + reach * Math.Cos(a1)), (float)(cy + reach * Math.Sin(a1))),
                        new PointF((float)(cx + reach * Math.Cos(a2)), (float)(cy + reach * Math.Sin(a2)))
                    };
                    g.FillPolygon(i % 2 == 0 ? dark : darker, side);
                }
            }
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Scales the glow between 0.7 and 1.0 of its 660×460 logical size.
            float pulse = 0.85f + 0.15f * (float)Math.Sin(t * 1.6);
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddEllipse(cx - 330 * sc * pulse, cy - 230 * sc * pulse,
                                660 * sc * pulse, 460 * sc * pulse);
                using (PathGradientBrush pg = new PathGradientBrush(path))
                {
                    pg.CenterColor = Color.FromArgb(150, 255, 60, 40);
                    pg.SurroundColors = new[] { Color.FromArgb(0, 255, 60, 40) };
                    g.FillPath(pg, path);
                }
            }

            // A field of small red dots drifting slowly, clipped to an ellipse around the
            // lower right corner.
            if (dots == null)
            {
                // A 24-px tile with two dots on the diagonal, repeated by the texture brush.
                Bitmap tile = new Bitmap(24, 24);
                using (Graphics tg = Graphics.FromImage(tile))
                {
                    tg.SmoothingMode = SmoothingMode.AntiAlias;
                    using (Brush b = new SolidBrush(Color.FromArgb(120, 200, 20, 40)))
                    {
                        tg.FillEllipse(b, 3, 3, 6, 6);
                        tg.FillEllipse(b, 15, 15, 6, 6);
                    }
                }
                dots = new TextureBrush(tile, WrapMode.Tile);  // drawn in screen space, unscaled
            }
            var st = g.Save();
            using (GraphicsPath cone = new GraphicsPath())
            {
                // The ellipse is 3r wide and 2r tall, centred on the bottom-right corner, with r =
                // 0.62 of the client height.
                float r = 0.62f * H;
                cone.AddEllipse(W - r * 1.5f, H - r, r * 3, r * 2);
                g.SetClip(cone);
                dots.ResetTransform();
                // The offsets wrap every 24 px, the tile size. Example at t = 5: (50 % 24, 30 %
                // 24) = (2, 6).
                dots.TranslateTransform(t * 10 % 24, t * 6 % 24);
                g.FillRectangle(dots, 0, 0, W, H);
            }
            g.Restore(st);
        }

        void EnsureTitle()
        {
            // Re-render when the window size changes enough to matter; the title is small
            // (~450×290 logical px).
            if (titleBmp != null && Math.Abs(titleScale - sc) < 0.004f) return;
            titleScale = sc;
            // Two pixels of slack around the scaled artwork, and at least 8×8 even at very small
            // scales.
            int tw = (int)(450 * sc) + 2, th = (int)(290 * sc) + 2;
            if (titleBmp != null) titleBmp.Dispose();
            titleBmp = new Bitmap(Math.Max(8, tw), Math.Max(8, th));
            using (Graphics g = Graphics.FromImage(titleBmp))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                g.ScaleTransform(sc, sc);
                var st = g.Save();
                // The title block is moved down and right, then rotated 5° anticlockwise.
                g.TranslateTransform(36, 56);
                g.RotateTransform(-5);
                DrawTitle(g, "RECOMPFUL", 355, 92, new PointF(0, 0), Color.FromArgb(255, 226, 0), Color.FromArgb(255, 140, 0));
                DrawTitle(g, "JOE", 0, 128, new PointF(70, 62), Color.White, Color.FromArgb(255, 70, 80));
                g.Restore(st);
            }
        }

        /// <summary>
        /// A positive fitWidth shrinks the size so the text fits. Measured at 100, a 500-wide text
        /// with fitWidth 355 allows 71, so the size becomes min(92, 71) = 71. A fitWidth of 0 keeps
        /// the given size.
        /// </summary>
        static void DrawTitle(Graphics g, string s, float fitWidth, float size, PointF p, Color top, Color bot)
        {
            using (FontFamily ff = new FontFamily("Impact"))
            {
                if (fitWidth > 0)
                {
                    using (GraphicsPath meas = new GraphicsPath())
                    {
                        meas.AddString(s, ff, (int)FontStyle.Regular, 100, new PointF(0, 0), StringFormat.GenericDefault);
                        RectangleF mb = meas.GetBounds();
                        size = Math.Min(size, 100f * fitWidth / Math.Max(1f, mb.Width));
                    }
                }
                using (GraphicsPath path = new GraphicsPath())
                {
                    path.AddString(s, ff, (int)FontStyle.Regular, size, p, StringFormat.GenericDefault);
                    RectangleF b0 = path.GetBounds();
                    using (Matrix m = new Matrix())
                    {
                        // The shear maps x to x - 0.18y. The translation adds back 0.18 * bottom,
                        // so the baseline stays in place and the top leans right.
                        m.Shear(-0.18f, 0);   // italic lean, right edge toward the top
                        m.Translate(b0.Bottom * 0.18f, 0);
                        path.Transform(m);
                    }
                    // Bounds after shearing, used as the gradient rectangle.
                    RectangleF b = path.GetBounds();
                    using (Matrix m = new Matrix())
                    {
                        // Layering order: a red copy offset by 7 px, a 12-px black stroke, then
                        // the gradient fill over the inner half of that stroke, then a faint thin
                        // line.
                        m.Translate(7, 7);
                        using (GraphicsPath sh = (GraphicsPath)path.Clone())
                        {
                            sh.Transform(m);
                            using (Brush b2 = new SolidBrush(Red)) g.FillPath(b2, sh);  // offset red shadow copy
                        }
                    }
                    using (Pen pen = new Pen(Color.Black, 12))
                    {
                        pen.LineJoin = LineJoin.Round;
                        g.DrawPath(pen, path);                                           // black outline
                    }
                    // Math.Max keeps the gradient rectangle from having zero height.
                    using (Brush b2 = new LinearGradientBrush(
                            new RectangleF(b.X, b.Y, b.Width, Math.Max(1, b.Height)), top, bot, 90f))
                        g.FillPath(b2, path);                                            // gradient fill
                    using (Pen pen = new Pen(Color.FromArgb(120, 0, 0, 0), 1.5f)) g.DrawPath(pen, path);
                }
            }
        }

        /// <summary>
        /// Drawn in logical coordinates under Render's transform.
        /// </summary>
        void DrawContent(Graphics g, float t)
        {
            EnsureTitle();
            // The title bitmap is rendered at the current scale; draw it at 1/sc so the
            // world transform does not scale it twice.
            g.DrawImage(titleBmp, new RectangleF(0, -6, titleBmp.Width / sc, titleBmp.Height / sc));

            // Dark panel with a yellow outline behind the settings.
            PointF[] trap = { new PointF(470, 12), new PointF(874, 6), new PointF(866, 470), new PointF(462, 476) };
            using (Brush b = new SolidBrush(Color.FromArgb(232, 10, 10, 14))) g.FillPolygon(b, trap);
            using (Pen pen = new Pen(Yellow, 3)) { pen.LineJoin = LineJoin.Round; g.DrawPolygon(pen, trap); }

            // Each label sits 22 px above its row (for example, 98 - 76). The disc button at 44
            // sits under the label at 22.
            string[] labels = {
                "GAME DISC", "RESOLUTION", "ASPECT RATIO", "INPUT", "FACE BUTTONS", "BUTTON ICONS", "OPTIONS", "OPEN FOLDERS"
            };
            float[] lys = { 22, 76, 130, 184, 238, 292, 346, 400 };
            using (Brush lb = new SolidBrush(Yellow))
                for (int i = 0; i < labels.Length; i++)
                    g.DrawString(labels[i], F("Impact", 16, FontStyle.Regular), lb, 488, lys[i]);

            foreach (Widget w in widgets) DrawWidget(g, w, t);

            // Status line and progress above COMPILE GAME.
            using (StringFormat f = new StringFormat(StringFormat.GenericTypographic))
            {
                f.Trimming = StringTrimming.EllipsisCharacter;
                f.FormatFlags |= StringFormatFlags.NoWrap;
                Color c = statusBad ? Color.FromArgb(255, 130, 130) : Color.White;
                // Black offset copy as a shadow.
                g.DrawString(status, F("Segoe UI", 15, FontStyle.Bold), Brushes.Black,
                        new RectangleF(45, 296, 396, 22), f);
                using (Brush b = new SolidBrush(c))
                    g.DrawString(status, F("Segoe UI", 15, FontStyle.Bold), b,
                        new RectangleF(44, 295, 396, 22), f);
                // The bar's inner width is 392. Example: progress 0.42 fills 164.64 px. Fills of 1
                // px or less are skipped.
                if (state == St.Busy)
                {
                    RectangleF rr = new RectangleF(44, 320, 396, 14);
                    g.FillRectangle(Brushes.Black, rr);
                    float fill = (rr.Width - 4) * progress;
                    if (fill > 1)
                        using (Brush b = new LinearGradientBrush(rr, Yellow, Color.FromArgb(255, 140, 0), 0f))
                            g.FillRectangle(b, rr.X + 2, rr.Y + 2, fill, rr.Height - 4);
                    using (Pen pen = new Pen(Color.White, 2)) g.DrawRectangle(pen, rr.X, rr.Y, rr.Width, rr.Height);
                }
            }
        }

        void DrawWidget(Graphics g, Widget w, float t)
        {
            // Hover applies only to enabled widgets. The pressed look also needs hover, so
            // dragging off a widget lifts it back up.
            bool en = IsEnabled(w);
            bool hv = hover == w && en;
            bool pr = down == w && hv;
            RectangleF r = w.R;
            if (pr) r.Offset(0, 2);

            if (w.Kind == Kind.Big) { DrawBig(g, w, r, en, hv, t); return; }

            string mid = w.Text;
            bool selected = IsOn(w);
            // The disc button always uses the selected colours. It shows the file name (prefixed
            // "(missing) " when the file is gone), or a hint that depends on whether extracted
            // data exists.
            if (w.Id == "disc")
            {
                selected = true;
                mid = disc.Length > 0 ? (File.Exists(disc) ? "" : "(missing) ") + Path.GetFileName(disc)
                                      : (Extracted() ? "DISC READY (CLICK TO CHANGE)"
                                                     : "CLICK TO CHOOSE YOUR DISC (.ISO / .RVZ)");
            }

            Color fill, outl, txt;
            if (!en) { fill = Color.FromArgb(30, 30, 34); outl = Color.FromArgb(80, 80, 86); txt = Color.FromArgb(120, 120, 126); }
            else if (selected) { fill = hv ? Color.FromArgb(255, 235, 90) : Yellow; outl = Color.Black; txt = Color.Black; }
            else { fill = hv ? Color.FromArgb(78, 78, 90) : Color.FromArgb(44, 44, 52); outl = hv ? Color.White : Color.FromArgb(170, 170, 182); txt = Color.White; }

            PointF[] path = Para(r, 8);
            using (Brush b = new SolidBrush(fill)) g.FillPolygon(b, path);
            using (Pen pen = new Pen(outl, 2)) { pen.LineJoin = LineJoin.Round; g.DrawPolygon(pen, path); }

            if (w.Kind == Kind.Toggle)
            {
                // A 12-px box, vertically centred, with a two-stroke check mark when on.
                RectangleF box = new RectangleF(r.X + 14, r.Y + r.Height / 2 - 6, 12, 12);
                using (Pen pen = new Pen(txt, 2)) g.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height);
                if (selected)
                    using (Pen pen = new Pen(txt, 3))
                    {
                        g.DrawLine(pen, box.X + 2, box.Y + 6, box.X + 5, box.Y + 9);
                        g.DrawLine(pen, box.X + 5, box.Y + 9, box.X + 10, box.Y + 2);
                    }
            }
            // Text is inset 32 px on toggles to clear the box.
            float left = w.Kind == Kind.Toggle ? 32 : 6;
            RectangleF tr = new RectangleF(r.X + left, r.Y, r.Width - left - 6, r.Height);
            using (StringFormat f = Center())
            using (Brush b = new SolidBrush(txt))
                g.DrawString(mid, F("Segoe UI", w.Id == "disc" ? 14.5f : (w.Kind == Kind.Toggle ? 12.5f : 13.5f), FontStyle.Bold), b, tr, f);
        }

        /// <summary>
        /// Play pulses while enabled. The compile button's label and colours follow the state:
        /// COMPILING... while Busy, RECOMPILE when Ready, and yellow when enabled in NeedsSetup.
        /// </summary>
        void DrawBig(Graphics g, Widget w, RectangleF r, bool en, bool hv, float t)
        {
            bool isPlay = w.Id == "play";
            string label = w.Text;
            Color fill, text;
            if (isPlay && en)
            {
                // The pulse moves between 0 and 1, so the text colour moves from (255,190,40) to
                // (255,255,220).
                float pulse = 0.5f + 0.5f * (float)Math.Sin(t * 4);
                fill = hv ? Color.FromArgb(255, 60, 80) : Red;
                text = Color.FromArgb(255, 190 + (int)(65 * pulse), (int)(180 * pulse) + 40, 0);
            }
            else if (isPlay) { fill = Color.FromArgb(46, 46, 52); text = Color.FromArgb(96, 96, 104); }
            else if (state == St.Busy) { label = "COMPILING..."; fill = Color.FromArgb(46, 46, 52); text = Color.FromArgb(96, 96, 104); }
            else if (state == St.Ready) { label = "RECOMPILE"; fill = hv ? Color.FromArgb(70, 70, 80) : Color.FromArgb(40, 40, 48); text = Color.FromArgb(170, 170, 182); }
            else if (en) { fill = hv ? Color.FromArgb(255, 235, 90) : Yellow; text = Color.Black; }
            else { fill = Color.FromArgb(46, 46, 52); text = Color.FromArgb(96, 96, 104); }

            PointF[] path = Para(r, isPlay ? 20 : 16);
            using (Brush b = new SolidBrush(fill)) g.FillPolygon(b, path);
            using (Pen pen = new Pen(text, 4)) { pen.LineJoin = LineJoin.Round; g.DrawPolygon(pen, path); }

            float size = isPlay ? 44 : 28;
            // The black-on-yellow compile button in NeedsSetup is drawn without an outline; every
            // other case gets a black stroke under the text.
            Color textc = !isPlay && state == St.NeedsSetup && en ? Color.Black :
                          en || (!isPlay && state == St.Ready) ? Color.White : Color.FromArgb(135, 135, 143);
            using (StringFormat f = Center())
            using (GraphicsPath gp = new GraphicsPath())
            using (FontFamily ff = new FontFamily("Impact"))
            {
                // Locked PLAY text moves right by 30 px to make room for the padlock drawn 78 px
                // left of centre.
                float dx = (isPlay && !en) ? 30 : 0;
                RectangleF tr = new RectangleF(r.X + dx, r.Y, r.Width - dx, r.Height);
                gp.AddString(label, ff, (int)FontStyle.Regular, size, tr, f);
                if (!(!isPlay && state == St.NeedsSetup && en))
                    using (Pen pen = new Pen(Color.Black, isPlay ? 6 : 4)) { pen.LineJoin = LineJoin.Round; g.DrawPath(pen, gp); }
                using (Brush b = new SolidBrush(textc)) g.FillPath(b, gp);
            }

            // Padlock for a locked PLAY.
            if (isPlay && !en)
            {
                float lx = r.X + r.Width / 2 - 78, ly = r.Y + r.Height / 2;
                Color lc = Color.FromArgb(150, 150, 158);
                using (Pen pen = new Pen(lc, 4)) g.DrawArc(pen, lx - 8, ly - 20, 16, 20, 180, 180);
                using (Brush b = new SolidBrush(lc)) g.FillRectangle(b, lx - 13, ly - 8, 26, 20);
                using (Brush b = new SolidBrush(Color.FromArgb(46, 46, 52))) g.FillEllipse(b, lx - 3, ly - 1, 6, 6);
            }
        }

        // ----- top and bottom bars with crawling white blocks, caption buttons and a thin
        //       yellow border, drawn at physical size and scaled with DPI -----
        void DrawStrips(Graphics g, int W, int H, float t)
        {
            // Everything here is in device pixels with ds scaling, outside the content transform.
            g.SmoothingMode = SmoothingMode.HighSpeed;
            float st = 26 * ds, sw = 14 * ds;                     // period and block size, scaled
            // x starts at -off, so as t grows the blocks shift left by 70*ds per second and wrap
            // every 26*ds.
            float off = (t * 70 * ds) % st;                       // blocks crawl left
            g.FillRectangle(Brushes.Black, 0, 0, W, bar);
            g.FillRectangle(Brushes.Black, 0, H - bar, W, bar);
            using (Brush w = new SolidBrush(Color.FromArgb(235, 235, 235)))
                for (float x = -off; x < W; x += st)
                {
                    g.FillRectangle(w, x, 8 * ds, sw, sw);               // top strip: white blocks
                    g.FillRectangle(w, x, H - bar + 8 * ds, sw, sw);     // bottom strip
                }
            using (Pen div = new Pen(Color.FromArgb(70, 70, 78), 1))
            {
                g.DrawLine(div, 0, bar - 1, W, bar - 1);
                g.DrawLine(div, 0, H - bar, W, H - bar);
            }
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Title on the top bar, version on the bottom bar.
            using (StringFormat f = new StringFormat(StringFormat.GenericTypographic))
            {
                f.LineAlignment = StringAlignment.Center;
                Font tf = F("Impact", 14 * ds, FontStyle.Regular);
                string t1 = "RECOMPFUL JOE LAUNCHER";
                SizeF s1 = g.MeasureString(t1, tf, 600, f);
                // A black box behind the title keeps the crawling blocks from showing through the
                // text.
                g.FillRectangle(Brushes.Black, 8 * ds, 3 * ds, s1.Width + 14 * ds, bar - 6 * ds);
                using (Brush b = new SolidBrush(Yellow)) g.DrawString(t1, tf, b, new RectangleF(14 * ds, 0, 600, bar), f);
                Font vf = F("Segoe UI", 12 * ds, FontStyle.Bold);
                string t2 = "v" + Version;
                SizeF s2 = g.MeasureString(t2, vf, 200, f);
                // The version is placed against the right edge using its measured width.
                g.FillRectangle(Brushes.Black, W - s2.Width - 20 * ds, H - bar + 3 * ds, s2.Width + 14 * ds, bar - 6 * ds);
                g.DrawString(t2, vf, Brushes.Gray, new RectangleF(W - s2.Width - 13 * ds, H - bar, 200, bar), f);
            }

            // Caption buttons: minimize, maximize/restore, close.
            float bw = 46 * ds;
            for (int i = 0; i < 3; i++)
            {
                // The same geometry as CaptionButtonAt, so the drawn buttons match the hit areas.
                RectangleF cr = new RectangleF(W - bw * (3 - i), 0, bw, bar);
                Color f = Color.Black;
                // Hovered buttons lighten, and close turns red.
                if (capHover == i) f = i == 2 ? Red : Color.FromArgb(64, 64, 72);
                using (Brush fb = new SolidBrush(f)) g.FillRectangle(fb, cr);
                Color gl = capHover == i ? Color.White : Yellow;
                using (Pen pen = new Pen(gl, 2 * ds))
                {
                    float mx = cr.X + bw / 2, my = bar / 2, k = 6 * ds;
                    if (i == 0) g.DrawLine(pen, mx - k, my + k * 0.6f, mx + k, my + k * 0.6f);
                    else if (i == 1)
                    {
                        // When maximized, the middle button shows the two-window restore glyph
                        // instead of a single square.
                        if (WindowState == FormWindowState.Maximized)
                        {
                            g.DrawRectangle(pen, mx - k, my - k * 0.4f, k * 1.4f, k * 1.4f);
                            g.DrawLine(pen, mx - k * 0.4f, my - k * 0.4f, mx - k * 0.4f, my - k);
                            g.DrawLine(pen, mx - k * 0.4f, my - k, mx + k, my - k);
                            g.DrawLine(pen, mx + k, my - k, mx + k, my + k * 0.4f);
                            g.DrawLine(pen, mx + k, my + k * 0.4f, mx + k * 0.6f, my + k * 0.4f);
                        }
                        else
                        {
                            g.DrawRectangle(pen, mx - k, my - k, k * 2, k * 2);
                        }
                    }
                    else
                    {
                        g.DrawLine(pen, mx - k, my - k, mx + k, my + k);
                        g.DrawLine(pen, mx + k, my - k, mx - k, my + k);
                    }
                }
            }
            // A thin semi-transparent yellow frame around the whole window.
            using (Pen pen = new Pen(Color.FromArgb(150, Yellow), 1))
                g.DrawRectangle(pen, 0, 0, W - 1, H - 1);
        }
    }
}
