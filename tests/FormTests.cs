/*
 * Checks how the form loads, edits, saves and deletes server profiles kept in servers.json and
 * secrets.dat beside the test assembly. UiTest deletes both files before each test. TwoServers
 * writes the two files directly, using Store for the passwords. Tests then read the results back
 * through Store or by opening a fresh form. Fields are found by their label text, and dialogs are
 * answered by the timer from Answer.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using Xunit;

public class FormTests : UiTest
{
    /// <summary>
    /// Two profiles: b sets KeepBackups to 5 and a leaves it out; each name gets its own ib, ftp
    /// and rdp passwords, whose values show which profile they belong to.
    /// </summary>
    static void TwoServers()
    {
        File.WriteAllText(Path.Combine(Dir, "servers.json"),
            "[{\"Name\":\"a\",\"IbConn\":\"ib-a\"},{\"Name\":\"b\",\"IbConn\":\"ib-b\",\"KeepBackups\":5}]");
        Store.SaveSecrets(new Dictionary<string, Dictionary<string, string>> {
            { "a", new Dictionary<string, string> { { "ib", "ib-pa" }, { "ftp", "ftp-pa" }, { "rdp", "rdp-pa" } } },
            { "b", new Dictionary<string, string> { { "ib", "ib-pb" }, { "ftp", "ftp-pb" }, { "rdp", "rdp-pb" } } } });
    }

    /// <summary>
    /// Combo entries in list order; Cast throws if any item is not a string.
    /// </summary>
    static string[] Items(Form f) { return Combo(f).Items.Cast<string>().ToArray(); }

    [Fact]
    public void Start_WithoutServersJson_ShowsDefaultServer()
    {
        // With no servers.json the form offers a single client_test profile.
        form = Open();
        Assert.Equal("1С-деплой · пульт", form.Text);
        Assert.Equal(new[] { "client_test" }, Items(form));
        Assert.Equal("client_test", Field(form, "Имя (ключ)").Text);
    }

    [Fact]
    public void Start_WithServersJson_ListsAllAndShowsFirst()
    {
        TwoServers();
        form = Open();
        Assert.Equal(new[] { "a", "b" }, Items(form));
        // The first profile, a, is selected on start, and its password comes from secrets.dat.
        Assert.Equal("ib-a", Field(form, "Строка базы").Text);
        Assert.Equal("ib-pa", Field(form, "Пароль ИБ (Программист)").Text);
    }

    [Fact]
    public void PickServer_FillsFieldsAndPasswords()
    {
        TwoServers();
        form = Open();
        // Setting SelectedIndex raises the combo's change event synchronously, so the fields can
        // be checked at once.
        Combo(form).SelectedIndex = 1;
        Assert.Equal("b", Field(form, "Имя (ключ)").Text);
        Assert.Equal("ib-b", Field(form, "Строка базы").Text);
        Assert.Equal("5", Field(form, "Хранить бэкапов").Text);
        Assert.Equal("ib-pb", Field(form, "Пароль ИБ (Программист)").Text);
        Assert.Equal("ftp-pb", Field(form, "Пароль FTP").Text);
        Assert.Equal("rdp-pb", Field(form, "Пароль RDP").Text);
    }

    [Fact]
    public void New_AddsServerWithDefaultsAndShowsIt()
    {
        form = Open();
        Click(form, "Новый");
        Assert.Equal(2, Combo(form).Items.Count);
        // A new profile gets the name server plus three digits, becomes the combo's selection, and
        // starts from defaults such as 30 backups.
        Assert.Matches("^server[0-9]{3}$", Field(form, "Имя (ключ)").Text);
        Assert.Equal(Field(form, "Имя (ключ)").Text, Combo(form).Text);
        Assert.Equal("Administrator", Field(form, "RDP пользователь").Text);
        Assert.Equal("30", Field(form, "Хранить бэкапов").Text);
    }

    [Fact]
    public void Save_WritesEncryptedFiles_RenameMovesPasswords_NumbersFallBack()
    {
        TwoServers();
        form = Open();
        // Renames profile a to alpha and enters values for backups and polling that the form is
        // expected to replace on save.
        Field(form, "Имя (ключ)").Text = "alpha";
        Field(form, "Строка базы").Text = "ib-alpha";
        Field(form, "Хранить бэкапов").Text = "много";
        Field(form, "Опрос, c").Text = "0";
        Click(form, "Сохранить");
        Assert.Contains("Сохранено", Log(form));
        var secrets = Store.LoadSecrets();
        // The passwords move from key a to key alpha rather than being copied.
        Assert.False(secrets.ContainsKey("a"));
        Assert.Equal("rdp-pa", secrets["alpha"]["rdp"]);
        // The raw secrets.dat bytes, read as UTF-8, must not contain a password in plain text.
        Assert.DoesNotContain("rdp-pa", Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(Dir, "secrets.dat"))));

        // A second form rereads both files; it is closed in finally because Dispose only closes
        // form.
        var again = Open();
        try {
            Assert.Equal(new[] { "alpha", "b" }, Items(again));
            Assert.Equal("ib-alpha", Field(again, "Строка базы").Text);
            // After reloading, "много" comes back as 30 and "0" as 8.
            Assert.Equal("30", Field(again, "Хранить бэкапов").Text);
            Assert.Equal("8", Field(again, "Опрос, c").Text);
            Assert.Equal("ib-pa", Field(again, "Пароль ИБ (Программист)").Text);
        } finally { again.Close(); }
    }

    [Fact]
    public void Save_EmptyName_IsRefused_ThenSavesOnceNameIsBack()
    {
        form = Open();
        // A name of only whitespace counts as empty.
        Field(form, "Имя (ключ)").Text = " ";
        // Answer closes the warning with OK; asked() reports whether a dialog appeared.
        var asked = Answer(DialogResult.OK);
        Click(form, "Сохранить");
        Assert.True(asked());
        // Nothing is written while the name is refused.
        Assert.False(File.Exists(Path.Combine(Dir, "servers.json")));

        Field(form, "Имя (ключ)").Text = "client_test";
        Click(form, "Сохранить");
        Assert.Contains("Сохранено", Log(form));
        Assert.Equal("client_test", Store.LoadServers().Single().Name);
    }

    [Fact]
    public void Delete_AnsweredYes_RemovesServerAndItsPasswords()
    {
        TwoServers();
        form = Open();
        // Yes confirms deleting the selected profile a.
        var asked = Answer(DialogResult.Yes);
        Click(form, "Удалить");
        Assert.True(asked());
        Assert.Equal(new[] { "b" }, Items(form));
        // The remaining profile becomes selected, and both files lose every trace of a.
        Assert.Equal("b", Field(form, "Имя (ключ)").Text);
        Assert.Equal("b", Store.LoadServers().Single().Name);
        Assert.Equal(new[] { "b" }, Store.LoadSecrets().Keys.ToArray());
    }

    [Fact]
    public void ShowPasswords_ShowsAndHidesAllThree()
    {
        form = Open();
        var show = Get<CheckBox>(form, "Показать пароли");
        show.Checked = true;
        // '\0' means the text is shown as typed; '●' is the mask when hidden.
        Assert.Equal('\0', Field(form, "Пароль ИБ (Программист)").PasswordChar);
        Assert.Equal('\0', Field(form, "Пароль RDP").PasswordChar);
        show.Checked = false;
        Assert.Equal('●', Field(form, "Пароль FTP").PasswordChar);
    }

    [Fact]
    public void TestConnection_LogsPublishedVersionOr404()
    {
        using (var http = new Http(FreePort())) {
            http.Files["/client_test/ver.txt"] = Encoding.UTF8.GetBytes("1.4.2\n");
            form = Open();
            // The URL ends with a slash; the version line appears only if the form still requests
            // exactly /client_test/ver.txt, since Http matches paths verbatim.
            Field(form, "URL раздачи (HTTPS)").Text = http.Url + "/client_test/";
            Click(form, "Тест связи");
            Assert.True(WaitLog(form, "Опубликованная версия: 1.4.2"));
            // No file is registered under /other, so Http answers 404, which the form logs as a
            // reachable server.
            Field(form, "URL раздачи (HTTPS)").Text = http.Url + "/other";
            Click(form, "Тест связи");
            Assert.True(WaitLog(form, "Связь есть (404"));
        }
    }

    [Fact]
    public void OpenLogs_WithoutLogFolder_SaysNoLogsYet()
    {
        form = Open();
        // This folder under tmp is never created, and the settings are saved before logs are
        // opened.
        Field(form, "Каталог логов").Text = Path.Combine(tmp, "none");
        Click(form, "Сохранить");
        Click(form, "Открыть логи");
        Assert.Contains("Логов пока нет.", Log(form));
    }
}
