/*
 * Drives the form's deploy-now button and its polling agent end to end, then judges each run by
 * the lines that appear in the form's log. Each test opens the form and calls Setup, so deploys go
 * through the 1cv8.exe built beside the tests into folders inside the per-test tmp. Agent tests
 * publish ver.txt and ext-src.zip through the local Http server. While the agent polls every
 * second, they swap those files under the same lock the server takes.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// "Накат сейчас" и агент через заглушку 1cv8.exe из stubs/1cv8, собранную рядом с тестами.
public class DeployTests : UiTest
{
    /// <summary>
    /// Extension source folder (ExtSrc) and backup folder, both inside the per-test tmp; Setup sets
    /// them, and every test calls it right after Open.
    /// </summary>
    string src, bk;

    void Setup(Form f)
    {
        src = Path.Combine(tmp, "src"); bk = Path.Combine(tmp, "bk");
        Directory.CreateDirectory(src);
        // Points at the 1cv8.exe copied beside the test assembly; one test later swaps this for a
        // tmp path where no such file exists.
        Field(f, "Путь 1cv8.exe").Text = Path.Combine(Dir, "1cv8.exe");
        Field(f, "Строка базы").Text = "/F\"" + Path.Combine(tmp, "ib") + "\"";
        Field(f, "Имя расширения").Text = "Доработки";
        Field(f, "ExtSrc (папка на сервере)").Text = src;
        Field(f, "Каталог бэкапов").Text = bk;
        Field(f, "Каталог логов").Text = Path.Combine(tmp, "log");
    }

    byte[] Zip(string module)
    {
        // Each call gets its own Guid-named folder, so earlier archives are never overwritten or
        // mixed in.
        string dir = Path.Combine(tmp, "zip-" + System.Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // A null module gives an archive with no entries, which the retry test uses to get a
        // failed load.
        if (module != null) File.WriteAllText(Path.Combine(dir, "Module.bsl"), module);
        // The .zip is written beside the folder, not inside it, so it is not packed into itself.
        ZipFile.CreateFromDirectory(dir, dir + ".zip");
        return File.ReadAllBytes(dir + ".zip");
    }

    [Fact]
    public void DeployNow_NewInfobase_ThenSecondRunBacksUpFirstVersion_KeepingOneBackup()
    {
        form = Open(); Setup(form);
        // With one backup kept, the second run must leave exactly one backup folder, holding what
        // was installed before it.
        Field(form, "Хранить бэкапов").Text = "1";
        File.WriteAllText(Path.Combine(src, "Module.bsl"), "версия 1");
        Click(form, "Накат сейчас");
        Assert.True(WaitLog(form, "OK. Расширение обновлено."));
        // The first dump finds no stored extension in the stub, so there is nothing to back up
        // yet.
        Assert.Contains("возможно, первая установка", Log(form));

        // Waits over a second so the second run starts in a later clock second than the first.
        Thread.Sleep(1100);
        File.WriteAllText(Path.Combine(src, "Module.bsl"), "версия 2");
        Click(form, "Накат сейчас");
        // times = 2 because the log still holds the first run's success line.
        Assert.True(WaitLog(form, "OK. Расширение обновлено.", 2));
        var backups = Directory.GetDirectories(bk);
        Assert.Single(backups);
        Assert.Equal("версия 1", File.ReadAllText(Path.Combine(backups[0], "Module.bsl")));
    }

    [Fact]
    public void DeployNow_EmptyExtSrcOrMissing1cv8_IsLogged()
    {
        form = Open(); Setup(form);
        // ExtSrc was created empty, so the stub's load step refuses it, and its /Out text reaches
        // the form's log after "лог: ".
        Click(form, "Накат сейчас");
        Assert.True(WaitLog(form, "ОШИБКА наката"));
        Assert.True(WaitLog(form, "лог: Каталог файлов расширения не найден или пуст"));

        // A 1cv8.exe path inside tmp, where no such file exists, must be caught by the form before
        // anything runs.
        Field(form, "Путь 1cv8.exe").Text = Path.Combine(tmp, "1cv8.exe");
        Click(form, "Накат сейчас");
        Assert.True(WaitLog(form, "НЕ найден 1cv8.exe"));
    }

    [Fact]
    public void Agent_DeploysEachPublishedVersionEveryPollSec_AndStops()
    {
        using (var http = new Http(FreePort())) {
            http.Files["/client_test/ver.txt"] = Encoding.UTF8.GetBytes("1");
            http.Files["/client_test/ext-src.zip"] = Zip("версия 1");
            form = Open(); Setup(form);
            Field(form, "URL раздачи (HTTPS)").Text = http.Url + "/client_test";
            Field(form, "Опрос, c").Text = "1";
            // A leftover file in ExtSrc must be gone after the deploy, so the archive replaces the
            // folder's contents rather than merging with them.
            File.WriteAllText(Path.Combine(src, "old.txt"), "старое");
            Click(form, "Старт агента");
            Assert.True(WaitLog(form, "OK. Расширение обновлено."));
            Assert.False(File.Exists(Path.Combine(src, "old.txt")));
            Assert.Equal("версия 1", File.ReadAllText(Path.Combine(src, "Module.bsl")));

            // Both entries change under the lock Http.Serve takes, so no request sees the new
            // version number with the old archive, or the reverse.
            lock (http.Files) {
                http.Files["/client_test/ext-src.zip"] = Zip("версия 2");
                http.Files["/client_test/ver.txt"] = Encoding.UTF8.GetBytes("2");
            }
            // A second success line within 6 s shows the new version was picked up within a few
            // polls.
            Assert.True(WaitLog(form, "OK. Расширение обновлено.", 2, 6));
            Assert.Equal("версия 2", File.ReadAllText(Path.Combine(src, "Module.bsl")));
            Click(form, "Стоп агента");
            Assert.Contains("Агент остановлен.", Log(form));
        }
    }

    [Fact]
    public void Agent_RetriesVersionThatFailedToLoad_AndRestartKeepsOneLoop()
    {
        using (var http = new Http(FreePort())) {
            http.Files["/client_test/ver.txt"] = Encoding.UTF8.GetBytes("1");
            // An archive with no files leaves ExtSrc empty, so the load step fails for version 1.
            http.Files["/client_test/ext-src.zip"] = Zip(null);
            form = Open(); Setup(form);
            Field(form, "URL раздачи (HTTPS)").Text = http.Url + "/client_test";
            Field(form, "Опрос, c").Text = "1";
            Click(form, "Старт агента");
            Assert.True(WaitLog(form, "ОШИБКА наката"));
            // Only the archive changes and ver.txt still says 1, so the success that follows shows
            // the failed version was not recorded as installed.
            lock (http.Files) http.Files["/client_test/ext-src.zip"] = Zip("версия 1");
            Assert.True(WaitLog(form, "OK. Расширение обновлено.", 1, 6));

            // After the restart the agent installs version 1 again, which gives the second success
            // line.
            Click(form, "Стоп агента"); Click(form, "Старт агента");
            Assert.True(WaitLog(form, "OK. Расширение обновлено.", 2));
            lock (http.Files) {
                http.Files["/client_test/ext-src.zip"] = Zip("версия 2");
                http.Files["/client_test/ver.txt"] = Encoding.UTF8.GetBytes("2");
            }
            Assert.True(WaitLog(form, "OK. Расширение обновлено.", 3));
            // Waits the full 3 s: a second "новая версия 2" line would mean the restart left two
            // polling loops running.
            Assert.False(WaitLog(form, "новая версия 2", 2, 3));
            Click(form, "Стоп агента");
        }
    }
}
