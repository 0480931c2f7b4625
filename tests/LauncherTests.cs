/*
 * Exercises the launcher window end to end, each test in a fresh temp data folder from H.Dir.
 * Settings tests press spots of the 900x480 layout through TestForm and read recompful.ini back,
 * and window tests run the launcher executable or press SAVES. Game tests start the form with
 * H.Start, which waits for the game program's check, then press Enter and wait on the status text.
 * H.Disc writes a disc header and points launcher.cfg at it. The count of boxes that H.Wait closed
 * tells success (0) from a shown error (1).
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Xunit;

namespace RecompfulJoe.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ChipAndToggleAreSavedAtOnceAndReadBack()
        {
            string d = H.Dir(), ini = Path.Combine(d, "recompful.ini");
            using (var f = new TestForm(d))
            {
                f.Press(660, 110);  // RESOLUTION 2X
                // The file is read right after the press with no wait, so the chip must write it
                // at once.
                Assert.Contains("scale = 2", File.ReadAllLines(ini));
                f.Press(600, 380);  // FULLSCREEN
            }
            // A second form on the same folder must read scale = 2 back, or its save would lose
            // it; the expected list also fixes the order in which keys are written to a file that
            // began empty.
            using (var f = new TestForm(d)) f.Press(760, 165);  // ASPECT RATIO 4:3
            Assert.Equal(new[] { "scale = 2", "aspect = 4:3", "input = auto", "face = label", "button_icons = auto",
                    "fullscreen = 0" }, File.ReadAllLines(ini));
        }

        [Fact]
        public void SaveRewritesOwnedKeysInPlaceKeepsOthersDropsAudioAndCard()
        {
            string d = H.Dir(), ini = Path.Combine(d, "recompful.ini");
            // The seed mixes a commented key, two aspect lines with and without spaces, a line
            // with no key, unknown keys, and face and button_icons values that the save replaces.
            File.WriteAllLines(ini, new[] { "# mine", "; input = keyboard", "input = pad", "audio = 50", "extra=keep",
                    "=orphan", "aspect = 4:3", "card = 2", "aspect=5:4", "face = sideways", "button_icons = neon" });
            // Both aspect lines take the winning 5:4 in place, and scale and fullscreen, absent
            // from the seed, are appended at the end.
            using (var f = new TestForm(d)) f.Press(600, 380);  // FULLSCREEN
            // Comments are not read, a later key wins, and only face and button_icons are forced back.
            Assert.Equal(new[] { "# mine", "; input = keyboard", "input = pad", "extra=keep", "=orphan", "aspect = 5:4",
                    "aspect = 5:4", "face = label", "button_icons = auto", "scale = auto", "fullscreen = 0" },
                    File.ReadAllLines(ini));
            // Saving also writes launcher.cfg, with an empty disc entry since no disc was chosen.
            Assert.Equal("disc=", File.ReadAllText(Path.Combine(d, "launcher.cfg")).Trim());
        }
    }

    public class WindowTests
    {
        [Fact]
        public void SnapshotWritesPngOfAskedSize()
        {
            string d = H.Dir(), png = Path.Combine(d, "s.png");
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Recompful Joe Launcher.exe");
            // Runs the built launcher with --snapshot, which must draw the busy state into the PNG
            // at 320x200 and exit with 0 within a minute.
            var p = Process.Start(new ProcessStartInfo(exe, "--data \"" + d + "\" --snapshot \"" + png
                    + "\" --state busy --size 320x200") { UseShellExecute = false });
            Assert.True(p.WaitForExit(60000));
            Assert.Equal(0, p.ExitCode);
            using (var b = new Bitmap(png)) Assert.Equal(new Size(320, 200), b.Size);
        }

        [Fact]
        public void SavesCreatesTheSavesFolder()
        {
            string d = H.Dir();
            // Nothing is waited for, so the press alone must create the folder.
            using (var f = new TestForm(d)) f.Press(540, 435);  // SAVES
            Assert.True(Directory.Exists(Path.Combine(d, "saves")));
        }
    }

    public class GameTests
    {
        [Fact]
        public void CheckGivesReadyOnlyForACompiledDir()
        {
            string d = H.Dir();
            // With no compiled mark in the folder the check must leave the two-step prompt; the
            // empty mark file then makes a new form show ready.
            using (var f = H.Start(d)) Assert.Equal(H.Needs, f.Status);
            File.WriteAllText(Path.Combine(d, "compiled"), "");
            using (var f = H.Start(d)) Assert.Equal(H.Ready, f.Status);
        }

        [Fact]
        public void EnterCompilesTheDiscToReady()
        {
            string d = H.Dir();
            // GVJE08 is the ID that the compile accepts, so this run should reach ready with no
            // error box.
            H.Disc(d, "GVJE08");
            using (var f = H.Start(d))
            {
                f.PressEnter();
                Assert.Equal(0, H.Wait(() => f.Status == H.Ready));
            }
            // boot.bin must hold the whole 0x440-byte header written by the compile.
            Assert.Equal(0x440, new FileInfo(Path.Combine(d, "orig", "sys", "boot.bin")).Length);
        }

        [Fact]
        public void WrongDiscIsRefusedWithItsReason()
        {
            string d = H.Dir();
            // GALE01 carries the GameCube magic word but another ID, so the refusal comes from the
            // ID check.
            H.Disc(d, "GALE01");
            using (var f = H.Start(d))
            {
                f.PressEnter();
                // Exactly one box is expected, and the status must name the disc's ID.
                Assert.Equal(1, H.Wait(() => f.Status.StartsWith("Wrong disc: ")));
                Assert.Contains("GALE01", f.Status);
            }
            // The refusal comes before extraction, so no boot.bin may be left.
            Assert.False(File.Exists(Path.Combine(d, "orig", "sys", "boot.bin")));
        }

        [Fact]
        public void PlayShowsAnErrorWhenTheGameFails()
        {
            string d = H.Dir(), done = Path.Combine(d, "compiled");
            File.WriteAllText(done, "");
            using (var f = H.Start(d))
            {
                File.Delete(done);  // the game now fails as if it had never been compiled
                f.PressEnter();
                Assert.Equal(1, H.Wait(() => f.Status == "The game closed with an error."));
            }
        }

        [Fact]
        public void ClosingDuringACompileEndsIt()
        {
            string d = H.Dir(), path = Environment.GetEnvironmentVariable("PATH");
            // Four levels above the test output folder is taken as the stubs folder, put first on
            // PATH so that it is searched before any other.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
            try
            {
                H.Disc(d, "GVJE08");
                using (var f = H.Start(d))
                {
                    f.PressEnter();
                    // Closing once the first step shows means the game program is mid-compile when
                    // the form closes.
                    H.Wait(() => f.Status == "Extracting files");
                    f.Close();
                }
                // The compile would have finished well within this time.
                System.Threading.Thread.Sleep(4000);
                // No compiled mark means closing the form ended the compile before it wrote the
                // mark.
                Assert.False(File.Exists(Path.Combine(d, "compiled")));
            }
            finally
            {
                // PATH is restored even when an assertion fails, since later tests run in this
                // same process.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
