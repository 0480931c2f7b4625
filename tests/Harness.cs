using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// One window at a time: Windows Forms under Mono shares one display connection.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RecompfulJoe.Tests
{
    // MainForm as the program runs it, pressed through its own mouse and key handlers.
    class TestForm : MainForm
    {
        public TestForm(string data) : base(data, false) { }

        // At 96 DPI the 900x480 logical area is laid out at scale 1 below the 30 px top bar.
        public void Press(float x, float y)
        {
            var e = new MouseEventArgs(MouseButtons.Left, 1, (int)x, (int)y + 30, 0);
            OnMouseDown(e);
            OnMouseUp(e);
        }

        public void PressEnter()
        {
            Message m = new Message();
            ProcessCmdKey(ref m, Keys.Return);
        }

        public string Status
        {
            get { return (string)typeof(MainForm).GetField("status", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this); }
        }
    }

    static class H
    {
        public const string Ready = "Game compiled. Press PLAY.";
        public const string Needs = "Step 1: choose your disc. Step 2: COMPILE GAME.";

        public static string Dir()
        {
            string d = Path.Combine(Path.GetTempPath(), "rjl-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        // Starts the window as Program.Main does and waits for the game program's check.
        public static TestForm Start(string data)
        {
            var f = new TestForm(data);
            f.CheckReady();
            f.Show();
            Wait(() => f.Status != "");
            return f;
        }

        // Pumps messages until cond holds and returns how many boxes it closed on the way;
        // a box runs its own loop, so the timer closes it from inside that loop.
        public static int Wait(Func<bool> cond)
        {
            int boxes = 0;
            using (var t = new System.Windows.Forms.Timer { Interval = 200 })
            {
                t.Tick += delegate
                {
                    foreach (Form b in Application.OpenForms.Cast<Form>().Where(x => !(x is MainForm)).ToList())
                    {
                        boxes++;
                        b.Close();
                    }
                };
                t.Start();
                var sw = Stopwatch.StartNew();
                while (!cond() && sw.ElapsedMilliseconds < 20000)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
            }
            Assert.True(cond(), "timed out");
            return boxes;
        }

        // A disc image's header: the game ID at 0 and the GameCube magic word at 0x1C.
        public static string Disc(string dir, string id)
        {
            byte[] h = new byte[0x440];
            System.Text.Encoding.ASCII.GetBytes(id, 0, 6, h, 0);
            new byte[] { 0xC2, 0x33, 0x9F, 0x3D }.CopyTo(h, 0x1C);
            string p = Path.Combine(dir, id + ".iso");
            File.WriteAllBytes(p, h);
            File.WriteAllText(Path.Combine(dir, "launcher.cfg"), "disc=" + p + "\r\n");
            return p;
        }
    }
}
