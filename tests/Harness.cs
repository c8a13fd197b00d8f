using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the updater's own code against the stand-ins that stubs/setup starts. In-process, its forms
/// run on a UI thread of their own, where each message box is answered with the next queued answer
/// (OK when none is left) and its text recorded; as a program, it runs under Mono.
/// </summary>
static class Ui
{
    public const string State = "/var/tmp/ezparts5/";
    public const string Www = State + "www/updater/";
    public const string InstallDir = "/opt/EzParts5";
    public static readonly string Updater = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EzParts5Updater.exe");

    // Mono's forms all run on one UI thread, kept for the whole run.
    static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

    static Thread thread;

    public static List<string> Run(Action body, params DialogResult[] answers)
    {
        List<string> messages = new List<string>();
        Queue<DialogResult> queue = new Queue<DialogResult>(answers);
        Exception error = null;
        ManualResetEvent done = new ManualResetEvent(false);
        if (thread == null)
        {
            thread = new Thread(() =>
            {
                foreach (Action action in work.GetConsumingEnumerable()) action();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }
        work.Add(() =>
        {
            try
            {
                using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    timer.Tick += (s, e) =>
                    {
                        foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                        {
                            if (f.GetType().Name == "MessageBoxForm" && f.Visible)
                            {
                                messages.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                                f.DialogResult = queue.Count > 0 ? queue.Dequeue() : DialogResult.OK;
                            }
                        }
                    };
                    timer.Start();
                    body();
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            done.Set();
        });
        Assert.True(done.WaitOne(TimeSpan.FromMinutes(2)), "UI thread hung");
        if (error != null) throw new TargetInvocationException(error);
        return messages;
    }

    public static object Call(object target, string method, params object[] args)
    {
        try
        {
            return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(target, args);
        }
        catch (TargetInvocationException ex)
        {
            throw ex.InnerException;
        }
    }

    public static T Get<T>(object target, string field)
    {
        return (T)target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(target);
    }

    public static void Set(object target, string field, object value)
    {
        target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
    }

    /// <summary>The main window, settings read and, from the Next on Intro, manufacturers listed.</summary>
    public static EzParts5Updater.Main Listed()
    {
        EzParts5Updater.Main main = new EzParts5Updater.Main();
        Assert.True((bool)Call(main, "ReadSettings"));
        Call(main, "btNext_Click", null, EventArgs.Empty);
        return main;
    }

    public static ListView List(EzParts5Updater.Main main)
    {
        return Get<ListView>(main, "lvMFG");
    }

    public static string Md5(string path)
    {
        using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
        {
            return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLower();
        }
    }

    public static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "ezparts5-test-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Writes the manufacturers list the program's folder holds: name, database, resources path.</summary>
    public static void Manufacturers(params string[] rows)
    {
        string xml = "<Manufacturers>";
        for (int i = 0; i < rows.Length; i += 3)
        {
            xml += "<Manufacturer><Name>" + rows[i] + "</Name><FullConnectionString>Provider=MySqlConnector;Data Source=127.0.0.1;Initial Catalog="
                + rows[i + 1] + ";User ID=ezparts;Password=ezparts-sample</FullConnectionString><ResourcesPath>" + rows[i + 2] + "</ResourcesPath></Manufacturer>";
        }
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Norririx.EzParts.Security.ManufacturerHelper.FileName), xml + "</Manufacturers>");
    }

    /// <summary>Serves other content under a served name until disposed (null: not served).</summary>
    public static IDisposable Serve(string name, string content)
    {
        string path = Www + name, saved = File.ReadAllText(path);
        if (content == null) File.Delete(path); else File.WriteAllText(path, content);
        return new Restore(() => File.WriteAllText(path, saved));
    }

    class Restore : IDisposable
    {
        readonly Action action;
        public Restore(Action action) { this.action = action; }
        public void Dispose() { action(); }
    }

    /// <summary>Runs a program to its end, as root, and returns its output.</summary>
    public static string Exec(string file, string args)
    {
        using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }

    /// <summary>Starts a .NET program under Mono; registry is its own HKLM folder (MONO_REGISTRY_PATH); what it prints goes to output.</summary>
    public static Process Mono(string exe, string args, string registry, StringBuilder output = null)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        if (registry != null) psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
        Process p = Process.Start(psi);
        DataReceivedEventHandler record = (s, e) => { if (output != null) lock (output) output.AppendLine(e.Data); };
        p.OutputDataReceived += record;
        p.ErrorDataReceived += record;
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    /// <summary>The program, having started the copy and stopped in Main_Load, ends quietly: exit code 0 and
    /// no exception printed (read to its end once the copy, which shares its output, is gone).</summary>
    public static void Stopped(Process p, StringBuilder output, string copy)
    {
        Assert.True(p.WaitForExit(60000), "still running");
        Kill(copy);
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        lock (output) Assert.DoesNotContain("Exception", output.ToString());
    }

    /// <summary>An EzParts5 installation as stubs/setup makes one: the stand-in (current) and the product libraries.</summary>
    public static void Install(string dir, string registry)
    {
        Mono(State + "ezparts5-new/EzParts5.exe", "\"" + dir + "\"", registry).WaitForExit();
        foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
        {
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        }
    }

    public static bool WaitFor(Func<bool> condition, int seconds)
    {
        for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
        {
            try
            {
                if (condition()) return true;
            }
            catch (IOException) { }
        }
        return false;
    }

    /// <summary>Ids of the processes whose command line names the file.</summary>
    public static List<int> Running(string exe)
    {
        List<int> ids = new List<int>();
        foreach (string dir in Directory.GetDirectories("/proc"))
        {
            int id;
            try
            {
                if (int.TryParse(Path.GetFileName(dir), out id) && File.ReadAllText(dir + "/cmdline").Contains(exe)) ids.Add(id);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return ids;
    }

    public static void Kill(string exe)
    {
        foreach (int id in Running(exe)) Exec("kill", "-9 " + id);
    }

    /// <summary>Clicks the button with this text in the other program's windows.</summary>
    public static bool Click(string button)
    {
        string w = Exec("xdotool", "search --onlyvisible --name \"^" + button + "$\"").Trim().Split('\n').Last();
        if (w == "") return false;
        Exec("xdotool", "mousemove --window " + w + " 5 5 click 1");
        return true;
    }
}
