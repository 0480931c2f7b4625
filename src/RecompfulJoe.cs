/*
 * Reads command-line options, then either renders a MainForm offscreen to a PNG and exits, or
 * shows it as an interactive window. Snapshot mode forces the given state, "needs" by default, at
 * a default size of 900x540. Any exception from building or running the form is written to a
 * temp-folder log, shown in a message box and turns into exit code 1.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace RecompfulJoe
{
    internal enum Kind { Chip, Toggle, Button, Big }

    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            string dataPath = null;
            string snapshotPath = null;
            string state = "needs";
            int snapW = 900, snapH = 540;
            // A value option given last, with no argument after it, is ignored, as is any unknown
            // argument.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data" && i + 1 < args.Length) dataPath = args[++i];
                else if (args[i] == "--snapshot" && i + 1 < args.Length) snapshotPath = args[++i];
                else if (args[i] == "--state" && i + 1 < args.Length) state = args[++i];
                else if (args[i] == "--size" && i + 1 < args.Length)
                {
                    // "1280x720" gives width 1280 and height 720; this runs before the try, so a
                    // malformed size bypasses the handler.
                    string[] d = args[++i].Split('x'); snapW = int.Parse(d[0]); snapH = int.Parse(d[1]);
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                MainForm form = new MainForm(dataPath, snapshotPath != null);
                if (snapshotPath != null)
                {
                    form.ForceState(state);
                    using (Bitmap bmp = form.Snapshot(snapW, snapH)) { bmp.Save(snapshotPath, ImageFormat.Png); }
                    return 0;
                }
                // CheckReady runs only in interactive mode, before the message loop starts.
                form.CheckReady();
                Application.Run(form);
                return 0;
            }
            catch (Exception ex)
            {
                // The empty catch keeps a failed log write from blocking the message box.
                try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "RecompfulJoe-launcher-error.log"), ex.ToString()); }
                catch { }
                MessageBox.Show("The launcher hit an error:\n\n" + ex.Message, "Recompful Joe Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}
