/*
 * Gives the window tests shared plumbing: a fresh tmp folder per test, a visible MainForm and
 * lookup of controls by their text. It also provides a log poller that pumps the message loop, an
 * auto-answer for dialogs, a free loopback port and a small HTTP file server. Tests run one at a
 * time, because they all delete and write the same files next to the assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Основа тестов окна: каждый тест начинает без servers.json и secrets.dat рядом со сборкой тестов.
public abstract class UiTest : IDisposable
{
    protected MainForm form;
    /// <summary>
    /// Unique per test instance; Dispose deletes it with everything inside.
    /// </summary>
    protected string tmp = Path.Combine(Path.GetTempPath(), "extdeploy-test-" + Guid.NewGuid().ToString("N"));
    protected static string Dir { get { return AppDomain.CurrentDomain.BaseDirectory; } }

    protected UiTest()
    {
        // File.Delete does not throw when the file is absent, so a clean start needs no check.
        File.Delete(Path.Combine(Dir, "servers.json"));
        File.Delete(Path.Combine(Dir, "secrets.dat"));
        Directory.CreateDirectory(tmp);
    }

    public void Dispose()
    {
        // The form is closed before tmp is removed.
        if (form != null) form.Close();
        Directory.Delete(tmp, true);
    }

    protected static MainForm Open()
    {
        var f = new MainForm();
        // DoEvents lets the form process its startup messages before the test reads its fields.
        f.Show(); Application.DoEvents();
        return f;
    }

    static IEnumerable<Control> All(Control root)
    {
        // Depth-first, each parent before its children, so First returns the earliest match in
        // that order.
        foreach (Control c in root.Controls) { yield return c; foreach (var d in All(c)) yield return d; }
    }

    // Поле формы по тексту его подписи: поле идёт следом за подписью.
    protected static TextBox Field(Form f, string label)
    {
        var l = All(f).First(c => c is Label && c.Text == label);
        // The cast throws if the control after the label is not a TextBox.
        return (TextBox)l.Parent.Controls[l.Parent.Controls.IndexOf(l) + 1];
    }
    protected static T Get<T>(Form f, string text) where T : Control { return (T)All(f).First(c => c is T && c.Text == text); }
    protected static void Click(Form f, string text) { Get<Button>(f, text).PerformClick(); }
    protected static ComboBox Combo(Form f) { return All(f).OfType<ComboBox>().First(); }
    /// <summary>
    /// The log is the first read-only TextBox found.
    /// </summary>
    protected static string Log(Form f) { return All(f).OfType<TextBox>().First(t => t.ReadOnly).Text; }

    // Ждёт, пока строка появится в логе times раз; фоновые потоки пишут в лог через BeginInvoke.
    protected static bool WaitLog(Form f, string part, int times = 1, int sec = 30)
    {
        var end = DateTime.Now.AddSeconds(sec);
        // Counts occurrences by how much the log shrinks when part is removed: for log "OK x OK"
        // and part "OK", (7 − 3) / 2 = 2.
        while ((Log(f).Length - Log(f).Replace(part, "").Length) / part.Length < times) {
            if (DateTime.Now > end) return false;
            // DoEvents lets BeginInvoke calls from background threads run on this thread between
            // checks.
            Application.DoEvents(); Thread.Sleep(20);
        }
        return true;
    }

    // Отвечает на ближайший MessageBox; возвращает, был ли он.
    protected static Func<bool> Answer(DialogResult r)
    {
        bool seen = false;
        // A WinForms timer ticks on the UI thread even inside a modal loop; it takes the first
        // open form other than MainForm, stops, and sets that form's DialogResult.
        var t = new System.Windows.Forms.Timer { Interval = 200 };
        t.Tick += (a, b) => {
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(o => !(o is MainForm));
            if (box != null) { t.Stop(); seen = true; box.DialogResult = r; }
        };
        t.Start();
        return () => seen;
    }

    protected static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS pick a free port, which is read back and released for the caller to
        // bind.
        l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        return port;
    }
}

// Сервер раздачи на 127.0.0.1: отдаёт Files по пути запроса, прочее — 404.
public class Http : IDisposable
{
    public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
    public readonly string Url;
    readonly HttpListener l = new HttpListener();

    public Http(int port)
    {
        Url = "http://127.0.0.1:" + port;
        // HttpListener prefixes must end with a slash.
        l.Prefixes.Add(Url + "/"); l.Start(); l.BeginGetContext(Serve, null);
    }

    void Serve(IAsyncResult ar)
    {
        HttpListenerContext c;
        // Listening for the next request starts before this one is answered; once Dispose closes
        // the listener, EndGetContext throws and the callback just returns.
        try { c = l.EndGetContext(ar); l.BeginGetContext(Serve, null); } catch { return; }
        byte[] body;
        // Same lock the tests take when they swap Files.
        lock (Files) Files.TryGetValue(c.Request.Url.AbsolutePath, out body);
        if (body == null) c.Response.StatusCode = 404;
        else c.Response.OutputStream.Write(body, 0, body.Length);
        c.Response.Close();
    }

    public void Dispose() { l.Close(); }
}
