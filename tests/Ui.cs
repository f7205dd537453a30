using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The window tests share the stand-in devices, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlvaBex.Tests
{
    /// <summary>Drives MainForm as a user would: controls by Name, the message loop pumped while waiting.</summary>
    static class Ui
    {
        public static T Find<T>(Form f, string name) where T : Control
        {
            return (T)f.Controls.Find(name, true)[0];
        }

        public static bool WaitFor(Func<bool> done, int ms)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                if (done()) return true;
                Thread.Sleep(20);
            }
            return done();
        }

        public static MainForm Open()
        {
            var f = new MainForm();
            f.Show();
            Application.DoEvents();
            return f;
        }

        public static string Stub(string file)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "stubs", file);
        }
    }

    /// <summary>The radio stand-in on a pseudo-terminal linked at Path, killed on Dispose.</summary>
    sealed class Radio : IDisposable
    {
        public readonly string Path;
        readonly Process proc;

        public Radio(string path, string kind, string id, int baud)
        {
            Path = path;
            proc = Process.Start(new ProcessStartInfo(Ui.Stub("radio"), path + " " + kind + " " + id + " " + baud + " 14074000") { UseShellExecute = false, RedirectStandardOutput = true });
            proc.StandardOutput.ReadLine(); // the link is made once it prints
        }

        public void Dispose()
        {
            if (!proc.HasExited) proc.Kill();
            proc.WaitForExit();
            File.Delete(Path);
        }
    }
}
