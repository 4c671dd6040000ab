// Заглушка: стоит вместо конфигуратора платформы (1cv8.exe DESIGNER), которого здесь нет.
// Понимает только два вызова MainForm: /DumpConfigToFiles и /LoadConfigFromFiles с -Extension и /Out.
// Расширения баз хранятся папками рядом с exe: infobases/<строка базы>/<имя расширения>.
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

/// <summary>
/// Imitates designer dump and load by copying folders under infobases beside the exe, keyed by the
/// escaped second argument and extension; the outcome goes to /Out in code page 1251.
/// </summary>
static class Designer
{
    static string Arg(List<string> a, string name)
    {
        int i = a.IndexOf(name);
        return i >= 0 && i + 1 < a.Count ? a[i + 1] : null;
    }

    static void CopyDir(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (var fp in Directory.GetFiles(src, "*", SearchOption.AllDirectories)) {
            string to = Path.Combine(dst, fp.Substring(src.Length).TrimStart(Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(fp, to, true);
        }
    }

    static int Main(string[] args)
    {
        var a = new List<string>(args);
        string ext = Arg(a, "-Extension") ?? "", log = Arg(a, "/Out");
        string dump = Arg(a, "/DumpConfigToFiles"), load = Arg(a, "/LoadConfigFromFiles");
        string stored = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "infobases",
            Uri.EscapeDataString(a.Count > 1 ? a[1] : ""), Uri.EscapeDataString(ext));
        string err = null;
        if (dump != null) {
            if (Directory.Exists(stored)) CopyDir(stored, dump);
            else err = "В информационной базе нет расширения \"" + ext + "\"";
        } else if (load != null) {
            if (!Directory.Exists(load) || Directory.GetFileSystemEntries(load).Length == 0)
                err = "Каталог файлов расширения не найден или пуст: " + load;
            else {
                if (Directory.Exists(stored)) Directory.Delete(stored, true);
                CopyDir(load, stored);
            }
        } else err = "Неизвестная команда конфигуратора";
        if (log != null) File.WriteAllText(log, err ?? "Выполнено успешно", Encoding.GetEncoding(1251));
        return err == null ? 0 : 1;
    }
}
