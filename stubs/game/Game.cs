// A stand-in for the game program ("Recompful Joe.exe") that the launcher drives. The real
// program extracts the disc and compiles the game from it; this one reads the disc image's
// header, writes orig/sys/boot.bin and a mark of a finished compile, and "plays" by showing
// the settings it read in a plain window.
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace RecompfulJoe
{
    static class Game
    {
        static string data = "data";

        static int Main(string[] args)
        {
            bool check = false, prepare = false, force = false;
            string game = "none";
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
                else if (args[i] == "--check") check = true;
                else if (args[i] == "--prepare") prepare = true;
                else if (args[i] == "--force") force = true;
                else if (args[i].StartsWith("--game=")) game = args[i].Substring(7);
            }
            // Written last by a compile, so its presence means the compile finished.
            string done = Path.Combine(data, "compiled");
            if (check) return File.Exists(done) ? 0 : 1;
            if (prepare) return Prepare(game, done, force);
            return Play(done);
        }

        static void Log(string s)
        {
            File.AppendAllText(Path.Combine(data, "setup.log"), DateTime.Now.ToString("s") + " " + s + "\n");
        }

        // Each step pauses so the launcher's bar can be seen moving.
        static void Step(double f, string msg)
        {
            Log(msg);
            Console.WriteLine("progress " + f.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + msg);
            Thread.Sleep(600);
        }

        static int Fail(string why)
        {
            Log("failed: " + why);
            Console.Error.WriteLine(why);
            return 2;
        }

        static int Prepare(string game, string done, bool force)
        {
            Directory.CreateDirectory(data);
            try
            {
                Log("prepare --game=" + game + (force ? " --force" : ""));
                if (File.Exists(done) && !force) { Step(1, "Already compiled"); return 0; }
                File.Delete(done);
                string boot = Path.Combine(data, "orig", "sys", "boot.bin");
                if (game != "none")
                {
                    string ext = Path.GetExtension(game).ToLowerInvariant();
                    if (Array.IndexOf(new[] { ".rvz", ".wia", ".ciso", ".gcz" }, ext) >= 0)
                        return Fail("Compressed " + ext + " images are not read here; convert the disc to .iso first.");
                    byte[] h = new byte[0x440];
                    int n;
                    using (FileStream f = File.OpenRead(game)) n = f.Read(h, 0, h.Length);
                    // The ID is one token on the wrong-input line, so spaces and control bytes go.
                    var id = new StringBuilder();
                    for (int i = 0; i < 6; i++) id.Append(h[i] > 32 && h[i] < 127 ? (char)h[i] : '?');
                    uint magic = (uint)(h[0x1C] << 24 | h[0x1D] << 16 | h[0x1E] << 8 | h[0x1F]);
                    string why = n < h.Length || magic != 0xC2339F3D ? "not a GameCube disc image"
                               : id.ToString() != "GVJE08" ? id + " is not the US disc (GVJE08)" : null;
                    if (why != null)
                    {
                        Log("wrong input: " + why);
                        Console.WriteLine("wrong-input " + id + " " + why);
                        return 3;
                    }
                    Step(0.1, "Extracting files");
                    Directory.CreateDirectory(Path.GetDirectoryName(boot));
                    File.WriteAllBytes(boot, h);
                }
                else if (!File.Exists(boot)) return Fail("No disc was given and " + boot + " is missing.");
                Step(0.35, "Reading the game code");
                Step(0.65, "Compiling the game for your PC");
                Step(0.9, "Linking");
                File.WriteAllText(done, "");
                Step(1, "Done");
                return 0;
            }
            catch (Exception ex)
            {
                return Fail(ex.Message);
            }
        }

        static int Play(string done)
        {
            string log = Path.Combine(data, "run.log");
            if (!File.Exists(done))
            {
                File.WriteAllText(log, "The game is not compiled. Press COMPILE GAME in the launcher.\n");
                return 1;
            }
            string ini = Path.Combine(data, "recompful.ini");
            string s = "Settings from " + ini + ":\n" + (File.Exists(ini) ? File.ReadAllText(ini) : "(none)\n");
            File.WriteAllText(log, s);
            var form = new Form { Text = "Recompful Joe (stand-in)", Width = 480, Height = 320 };
            form.Controls.Add(new Label { Text = s, Dock = DockStyle.Fill });
            Application.Run(form);
            return 0;
        }
    }
}
