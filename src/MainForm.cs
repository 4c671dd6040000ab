/*
 * A Windows Forms console that keeps a list of server profiles and per-profile passwords, saves
 * them through Store, and deploys an extension from the folder ExtSrc by running the executable at
 * V8Bin in DESIGNER mode. The constructor loads both stores and builds the controls, and picking a
 * profile in the combo box calls Fill to show it. Saving, testing, starting the agent and
 * deploying by hand all copy the text boxes back into the selected Srv through Collect first. A
 * background agent polls each profile's DlUrl for ver.txt, and when the text changes it downloads
 * ext-src.zip, replaces the ExtSrc contents and calls Deploy.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using System.Collections.Generic;

public class MainForm : Form {
    /// <summary>
    /// servers is indexed in step with the combo box items. secrets is keyed by profile name, and
    /// each inner dictionary holds the keys "ib", "ftp" and "rdp".
    /// </summary>
    List<Srv> servers; Dictionary<string, Dictionary<string,string>> secrets;
    /// <summary>
    /// Maps each key from column 0 of FIELDS to its text box, so Fill and Collect can reach the
    /// boxes by key.
    /// </summary>
    ComboBox cmb; Dictionary<string, TextBox> f = new Dictionary<string, TextBox>();
    TextBox tIb, tFtp, tRdp; CheckBox chkDyn; CheckBox chkShow; TextBox log;
    /// <summary>
    /// agentThread marks the one polling loop allowed to keep running, and agentRun is the stop
    /// flag that loop checks.
    /// </summary>
    volatile Thread agentThread; volatile bool agentRun = false;

    /// <summary>
    /// Column 0 is the key used in f, and column 1 is the label text. Row order sets the order of
    /// the boxes from top to bottom.
    /// </summary>
    string[,] FIELDS = {
        {"Name","Имя (ключ)"}, {"RdpHost","RDP / хост"}, {"RdpUser","RDP пользователь"},
        {"V8Bin","Путь 1cv8.exe"}, {"IbConn","Строка базы"}, {"IbUser","Пользователь ИБ"},
        {"ExtName","Имя расширения"}, {"ExtSrc","ExtSrc (папка на сервере)"},
        {"BackupDir","Каталог бэкапов"}, {"LogDir","Каталог логов"},
        {"DlUrl","URL раздачи (HTTPS)"}, {"KeepBackups","Хранить бэкапов"}, {"PollSec","Опрос, c"}, };

    public MainForm() {
        // Turns on TLS 1.1 and 1.2 for the WebClient HTTPS calls. Any failure is swallowed, so the
        // form still opens.
        try { System.Net.ServicePointManager.SecurityProtocol =
              System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12; } catch {}
        servers = Store.LoadServers();
        secrets = Store.LoadSecrets();
        Text = "1С-деплой · пульт"; Width = 740; Height = 700; StartPosition = FormStartPosition.CenterScreen;

        var lServer = new Label { Text = "Сервер:", Left = 12, Top = 15, AutoSize = true };
        Controls.Add(lServer);
        cmb = new ComboBox { Left = 70, Top = 12, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
        cmb.SelectedIndexChanged += (a,b) => Fill();
        Controls.Add(cmb);
        var bNew = new Button { Text = "Новый", Left = 280, Top = 11, Width = 80 };
        bNew.Click += (a,b) => NewSrv(); Controls.Add(bNew);
        var bDel = new Button { Text = "Удалить", Left = 366, Top = 11, Width = 80 };
        bDel.Click += (a,b) => DelSrv(); Controls.Add(bDel);

        var pan = new Panel { Left = 12, Top = 45, Width = 700, Height = 380, AutoScroll = true, BorderStyle = BorderStyle.FixedSingle };
        Controls.Add(pan);
        // Each row adds 30 px. With 13 rows the checkbox lands at 8 + 390 = 398, which is below
        // the 380 px panel, so AutoScroll adds a scrollbar.
        int y = 8;
        for (int i = 0; i < FIELDS.GetLength(0); i++) {
            var l = new Label { Text = FIELDS[i,1], Left = 8, Top = y + 3, Width = 180 };
            var t = new TextBox { Left = 195, Top = y, Width = 475 };
            pan.Controls.Add(l); pan.Controls.Add(t);
            f[FIELDS[i,0]] = t; y += 30;
        }
        chkDyn = new CheckBox { Text = "Динамическое обновление (-Dynamic+)", Left = 195, Top = y, Width = 400 };
        pan.Controls.Add(chkDyn); y += 30;

        var lSec = new Label { Text = "— Секреты (шифруются локально, DPAPI) —", Left = 8, Top = y, Width = 400, Font = new Font(Font, FontStyle.Bold) };
        pan.Controls.Add(lSec); y += 28;
        tIb = AddSecret(pan, "Пароль ИБ (Программист)", ref y);
        tFtp = AddSecret(pan, "Пароль FTP", ref y);
        tRdp = AddSecret(pan, "Пароль RDP", ref y);
        chkShow = new CheckBox { Text = "Показать пароли", Left = 195, Top = y, Width = 200 };
        // A PasswordChar of '\0' shows the text in plain form.
        chkShow.CheckedChanged += (a,b) => { char pc = chkShow.Checked ? '\0' : '●'; tIb.PasswordChar=tFtp.PasswordChar=tRdp.PasswordChar=pc; };
        pan.Controls.Add(chkShow);

        int by = 435;
        AddBtn("Сохранить", 12, by, 110, (a,b)=>DoSave(true));
        AddBtn("Тест связи", 128, by, 100, (a,b)=>TestLink());
        // The name lets ToggleAgent find this button again through Controls.Find.
        var bAgent = AddBtn("Старт агента", 234, by, 120, (a,b)=>ToggleAgent()); bAgent.Name = "agent";
        AddBtn("Накат сейчас", 360, by, 120, (a,b)=>DeployNow());
        AddBtn("Открыть логи", 486, by, 120, (a,b)=>OpenLogs());

        log = new TextBox { Left = 12, Top = by + 40, Width = 700, Height = 180, Multiline = true,
            ScrollBars = ScrollBars.Vertical, ReadOnly = true, Font = new Font("Consolas", 9) };
        Controls.Add(log);

        foreach (var s in servers) cmb.Items.Add(s.Name);
        // Setting the index fires SelectedIndexChanged, which fills the boxes with the first
        // profile.
        if (cmb.Items.Count > 0) cmb.SelectedIndex = 0;
        // Clearing the flag makes the agent loop leave at its next check.
        FormClosing += (a,b) => { agentRun = false; };
    }

    TextBox AddSecret(Panel pan, string label, ref int y) {
        var l = new Label { Text = label, Left = 8, Top = y + 3, Width = 180 };
        var t = new TextBox { Left = 195, Top = y, Width = 320, PasswordChar = '●' };
        pan.Controls.Add(l); pan.Controls.Add(t); y += 30;
        return t;
    }
    Button AddBtn(string text, int x, int y, int w, EventHandler h) {
        var b = new Button { Text = text, Left = x, Top = y, Width = w, Height = 30 };
        b.Click += h; Controls.Add(b); return b;
    }

    /// <summary>
    /// Works only because every rebuild of cmb adds names in the same order as servers.
    /// </summary>
    Srv Current() { return cmb.SelectedIndex < 0 ? null : servers[cmb.SelectedIndex]; }
    /// <summary>
    /// Creates an empty entry on first use, so callers never get null. The lock guards against the
    /// agent and deploy threads.
    /// </summary>
    Dictionary<string,string> Sec(string name) { lock (secrets) {
        if (!secrets.ContainsKey(name)) secrets[name] = new Dictionary<string,string>();
        return secrets[name]; } }

    void Fill() {
        var s = Current(); if (s == null) return;
        f["Name"].Text = s.Name; f["RdpHost"].Text = s.RdpHost; f["RdpUser"].Text = s.RdpUser;
        f["V8Bin"].Text = s.V8Bin; f["IbConn"].Text = s.IbConn; f["IbUser"].Text = s.IbUser;
        f["ExtName"].Text = s.ExtName; f["ExtSrc"].Text = s.ExtSrc; f["BackupDir"].Text = s.BackupDir;
        f["LogDir"].Text = s.LogDir; f["DlUrl"].Text = s.DlUrl;
        f["KeepBackups"].Text = s.KeepBackups.ToString(); f["PollSec"].Text = s.PollSec.ToString();
        chkDyn.Checked = s.Dynamic;
        var sec = Sec(s.Name);
        tIb.Text = sec.ContainsKey("ib") ? sec["ib"] : "";
        tFtp.Text = sec.ContainsKey("ftp") ? sec["ftp"] : "";
        tRdp.Text = sec.ContainsKey("rdp") ? sec["rdp"] : "";
    }
    void Collect(Srv s) {
        s.Name=f["Name"].Text.Trim(); s.RdpHost=f["RdpHost"].Text.Trim(); s.RdpUser=f["RdpUser"].Text.Trim();
        s.V8Bin=f["V8Bin"].Text.Trim(); s.IbConn=f["IbConn"].Text.Trim(); s.IbUser=f["IbUser"].Text.Trim();
        s.ExtName=f["ExtName"].Text.Trim(); s.ExtSrc=f["ExtSrc"].Text.Trim();
        s.BackupDir=f["BackupDir"].Text.Trim(); s.LogDir=f["LogDir"].Text.Trim(); s.DlUrl=f["DlUrl"].Text.Trim();
        // Non-numeric, zero or negative input falls back to a default. For example, "abc" parses
        // to 0 and becomes 30, and PollSec becomes 8 in the same case.
        int k; int.TryParse(f["KeepBackups"].Text, out k); s.KeepBackups = k>0?k:30;
        int pl; int.TryParse(f["PollSec"].Text, out pl); s.PollSec = pl>0?pl:8;
        s.Dynamic = chkDyn.Checked;
    }

    /// <summary>
    /// Returns false when nothing is selected or the name is empty. msg only controls the log line.
    /// </summary>
    bool DoSave(bool msg) {
        var s = Current(); if (s == null) return false;
        string oldName = s.Name;
        Collect(s);
        if (s.Name == "") { MessageBox.Show("Задай имя сервера"); return false; }
        lock (secrets) {
        // On a rename, the passwords move from the old key to the new one. This has to happen
        // before Sec(s.Name), which would otherwise create an empty entry under the new name.
        if (oldName != s.Name && secrets.ContainsKey(oldName)) { secrets[s.Name] = secrets[oldName]; secrets.Remove(oldName); }
        var sec = Sec(s.Name);
        sec["ib"]=tIb.Text; sec["ftp"]=tFtp.Text; sec["rdp"]=tRdp.Text;
        Store.SaveServers(servers); Store.SaveSecrets(secrets); }
        int idx = cmb.SelectedIndex;
        // The combo box is rebuilt so a changed name appears. Re-selecting idx fires Fill with the
        // values just saved.
        cmb.Items.Clear(); foreach (var x in servers) cmb.Items.Add(x.Name);
        cmb.SelectedIndex = idx >= 0 ? idx : 0;
        if (msg) Log("Сохранено: servers.json + secrets.dat (пароли зашифрованы).");
        return true;
    }
    /// <summary>
    /// Next(100,999) gives 100 to 998. The profile is only added to the list here and is written to
    /// disk on the next DoSave.
    /// </summary>
    void NewSrv() { var s = new Srv { Name = "server" + new Random().Next(100,999) };
        servers.Add(s); cmb.Items.Add(s.Name); cmb.SelectedItem = s.Name; }
    void DelSrv() { var s = Current(); if (s == null) return;
        if (MessageBox.Show("Удалить '" + s.Name + "'?", "", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        // Removes the profile and its passwords together, then writes both files.
        lock (secrets) { secrets.Remove(s.Name); servers.Remove(s); Store.SaveServers(servers); Store.SaveSecrets(secrets); }
        cmb.Items.Clear(); foreach (var x in servers) cmb.Items.Add(x.Name); if (cmb.Items.Count>0) cmb.SelectedIndex=0; }

    void Log(string m) {
        // Log is called from worker threads. BeginInvoke queues the append on the UI thread
        // without waiting for it.
        if (log.InvokeRequired) log.BeginInvoke((Action)(() => log.AppendText(DateTime.Now.ToString("HH:mm:ss ") + m + "\r\n")));
        else log.AppendText(DateTime.Now.ToString("HH:mm:ss ") + m + "\r\n");
    }

    void TestLink() {
        var s = Current(); if (s == null) return;
        Collect(s);
        var url = s.DlUrl.TrimEnd('/') + "/ver.txt";
        Log("Проверка " + url + " ...");
        try {
            using (var c = new System.Net.WebClient()) {
                c.Encoding = System.Text.Encoding.UTF8;
                // The ticks query string makes each URL unique, so a cache cannot return an old
                // ver.txt.
                var v = c.DownloadString(url + "?_=" + DateTime.Now.Ticks);
                Log("Опубликованная версия: " + v.Trim());
                Log("OK: связь с раздачей есть");
            }
        } catch (System.Net.WebException ex) {
            var resp = ex.Response as System.Net.HttpWebResponse;
            // A 404 still proves the server answered.
            if (resp != null && resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                Log("Связь есть (404 — правка ещё не опубликована, это норма).");
            else Log("Ошибка связи: " + ex.Message);
        } catch (Exception ex) { Log("Ошибка связи: " + ex.Message); }
    }

    void ToggleAgent() {
        var btn = (Button)Controls.Find("agent", true)[0];
        if (agentRun) { agentRun = false; btn.Text = "Старт агента"; Log("Агент остановлен."); return; }
        // Starting saves the selected profile first, and the agent is not started if that save
        // fails.
        if (!DoSave(false)) return;
        agentRun = true; btn.Text = "Стоп агента";
        int n = servers.FindAll(x => x.DlUrl.Trim() != "").Count;
        Log("Агент запущен: слежу за " + n + " баз(ами) по HTTPS.");
        var prev = agentThread;
        // The new thread joins the previous loop first. That loop exits once agentThread no longer
        // equals it, so the old and new loops do not overlap.
        agentThread = new Thread(() => { if (prev != null) prev.Join(); AgentLoopAll(); }) { IsBackground = true };
        agentThread.Start();
    }

    /// <summary>
    /// last holds the version already deployed for each profile name, and only in memory. due holds
    /// the next poll time for each name.
    /// </summary>
    void AgentLoopAll() {
        var last = new Dictionary<string, string>();
        var due = new Dictionary<string, DateTime>();
        while (agentRun && agentThread == Thread.CurrentThread) {
            List<Srv> snapshot;
            // Works on a copy of the list. If copying throws, the pass is retried after 500 ms.
            try { snapshot = new List<Srv>(servers); } catch { Thread.Sleep(500); continue; }
            foreach (var sv in snapshot) {
                if (!agentRun || agentThread != Thread.CurrentThread) break;
                if (sv.DlUrl.Trim() == "") continue;
                DateTime next;
                // With PollSec 8, a profile is fetched at most every 8 s even though the loop
                // wakes every 500 ms.
                if (due.TryGetValue(sv.Name, out next) && DateTime.Now < next) continue;
                due[sv.Name] = DateTime.Now.AddSeconds(sv.PollSec);
                try {
                var url = sv.DlUrl.TrimEnd('/');
                string ver;
                using (var c = new System.Net.WebClient()) { c.Encoding = System.Text.Encoding.UTF8;
                    ver = c.DownloadString(url + "/ver.txt?_=" + DateTime.Now.Ticks).Trim(); }
                string prev;
                last.TryGetValue(sv.Name, out prev);
                // An empty version is ignored. last is set only when Deploy succeeds, so a failed
                // deploy is retried on the next poll with the same version.
                if (ver != "" && ver != prev) {
                    Log("[" + sv.Name + "] новая версия " + ver + " -> тяну ext-src.zip");
                    // The temp zip and folder are named per profile, and any leftovers from an
                    // earlier run are removed before the download.
                    var tmp = Path.Combine(Path.GetTempPath(), "ext-" + sv.Name);
                    var zip = tmp + ".zip";
                    if (File.Exists(zip)) File.Delete(zip);
                    if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
                    using (var c = new System.Net.WebClient()) c.DownloadFile(url + "/ext-src.zip?_=" + DateTime.Now.Ticks, zip);
                    System.IO.Compression.ZipFile.ExtractToDirectory(zip, tmp);
                    Directory.CreateDirectory(sv.ExtSrc);   // сохраняет NTFS-разрешения
                    // Only the contents of ExtSrc are removed, not the folder itself.
                    foreach (var x in Directory.GetFileSystemEntries(sv.ExtSrc))
                        if (File.Exists(x)) File.Delete(x); else Directory.Delete(x, true);
                    CopyDir(tmp, sv.ExtSrc);
                    if (Deploy(sv)) last[sv.Name] = ver;
                }
                } catch (System.Net.WebException wex) {
                    var wr = wex.Response as System.Net.HttpWebResponse;
                    // A 404 means nothing is published yet, so it is not logged.
                    if (wr == null || wr.StatusCode != System.Net.HttpStatusCode.NotFound)
                        Log("[" + sv.Name + "] " + wex.Message);
                } catch (Exception e) { Log("[" + sv.Name + "] " + e.Message); }
            }
            if (agentRun) Thread.Sleep(500);
        }
    }

    /// <summary>
    /// Copies subfolders recursively and then files, overwriting files that already exist at the
    /// destination.
    /// </summary>
    static void CopyDir(string src, string dst) {
        Directory.CreateDirectory(dst);
        foreach (var d in Directory.GetDirectories(src))
            CopyDir(d, Path.Combine(dst, Path.GetFileName(d)));
        foreach (var fp in Directory.GetFiles(src))
            File.Copy(fp, Path.Combine(dst, Path.GetFileName(fp)), true);
    }

    /// <summary>
    /// Doubles each quote so the value can sit inside a quoted argument. For example, a"b becomes
    /// a""b.
    /// </summary>
    static string Q(string v) { return (v ?? "").Replace("\"", "\"\""); }

    void DeployNow() {
        var s = Current(); if (s == null) return;
        if (!DoSave(false)) return;
        // Runs on a background thread so the form stays responsive. Deploy logs its own result.
        new Thread(() => Deploy(s)) { IsBackground = true }.Start();
    }
    /// <summary>
    /// Dumps the current extension into a timestamped backup folder, prunes old backups, then loads
    /// ExtSrc with /UpdateDBCfg. Both DESIGNER runs write to the same /Out log file. Returns true
    /// only if the load exits with 0.
    /// </summary>
    bool Deploy(Srv s) {
        try {
            var sec = Sec(s.Name);
            string ibpass; lock (secrets) ibpass = sec.ContainsKey("ib") ? sec["ib"] : "";
            // This format sorts as text in time order, and the backup pruning below relies on
            // that.
            string stamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
            Directory.CreateDirectory(s.LogDir); Directory.CreateDirectory(s.BackupDir);
            string logFile = Path.Combine(s.LogDir, stamp + ".log");
            // The /P argument is left out when no password is stored.
            string lp = "/N\"" + Q(s.IbUser) + "\"" + (ibpass != "" ? " /P\"" + Q(ibpass) + "\"" : "");
            string dyn = s.Dynamic ? "-Dynamic+" : "-Dynamic-";
            string bdir = Path.Combine(s.BackupDir, stamp);
            Directory.CreateDirectory(bdir);
            Log("Бэкап текущей версии '" + s.ExtName + "' из базы -> " + bdir);
            int c1 = Run(s.V8Bin, "DESIGNER " + s.IbConn + " " + lp + " /DumpConfigToFiles \"" + Q(bdir) + "\" -Extension \"" + Q(s.ExtName) + "\" /Out \"" + Q(logFile) + "\"");
            // A failed dump does not stop the load.
            if (c1 != 0) Log("dump код " + c1 + " (возможно, первая установка) — продолжаю");
            var dirs = new List<string>(Directory.GetDirectories(s.BackupDir));
            dirs.Sort();
            // For example, with 32 folders and KeepBackups 30, the first two in sorted order (the
            // oldest) are deleted. The folder just created counts toward the 30.
            for (int i = 0; i < dirs.Count - s.KeepBackups; i++) { try { Directory.Delete(dirs[i], true); } catch {} }
            Log("Накат ext-src (" + s.ExtSrc + ") " + dyn);
            int c2 = Run(s.V8Bin, "DESIGNER " + s.IbConn + " " + lp + " /LoadConfigFromFiles \"" + Q(s.ExtSrc) + "\" -Extension \"" + Q(s.ExtName) + "\" /UpdateDBCfg " + dyn + " /Out \"" + Q(logFile) + "\"");
            if (c2 != 0) {
                Log("ОШИБКА наката (код " + c2 + "). Вероятна монополия (реструктуризация) — активные сеансы. Бэкап: " + bdir);
                Log(ReadLog(logFile));
                return false;
            }
            Log("OK. Расширение обновлено. Прежняя версия: " + bdir);
            return true;
        } catch (Exception e) { Log("Deploy: " + e.Message); return false; }
    }
    /// <summary>
    /// Returns -1 without starting anything if the file is missing. Otherwise it blocks the calling
    /// thread until the process exits and returns its exit code.
    /// </summary>
    int Run(string exe, string args) {
        if (!File.Exists(exe)) { Log("НЕ найден 1cv8.exe: " + exe); return -1; }
        using (var p = new Process()) {
        p.StartInfo.FileName = exe; p.StartInfo.Arguments = args;
        p.StartInfo.UseShellExecute = false; p.StartInfo.CreateNoWindow = true;
        p.Start(); p.WaitForExit();
        return p.ExitCode; }
    }
    string ReadLog(string path) {
        // Reads the log with code page 1251. Any read error yields an empty string.
        try { if (File.Exists(path)) return "лог: " + File.ReadAllText(path, Encoding.GetEncoding(1251)); }
        catch {}
        return "";
    }
    void OpenLogs() { var s = Current();
        // Passing a folder path to Process.Start opens it in the shell.
        if (s != null && Directory.Exists(s.LogDir)) Process.Start(s.LogDir); else Log("Логов пока нет."); }

    /// <summary>
    /// Windows Forms needs the main thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main() { Application.EnableVisualStyles(); Application.Run(new MainForm()); }
}
