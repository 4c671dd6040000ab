/*
 * Stores the server list as UTF-8 JSON and the secrets as a DPAPI-protected JSON blob, both in the
 * application's base directory. Loading falls back quietly: a read, decrypt or parse failure gives
 * a built-in single-server list or an empty dictionary. Saving lets exceptions propagate to the
 * caller.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

// Файловое хранилище: servers.json (список серверов) и secrets.dat (пароли, DPAPI)
public class Store
{
    /// <summary>
    /// One serializer instance is shared by both files.
    /// </summary>
    static JavaScriptSerializer J = new JavaScriptSerializer();

    static string Dir { get { return AppDomain.CurrentDomain.BaseDirectory; } }
    static string ServersFile { get { return Path.Combine(Dir, "servers.json"); } }
    static string SecretsFile { get { return Path.Combine(Dir, "secrets.dat"); } }

    public static List<Srv> LoadServers()
    {
        // A corrupt servers.json also lands in the catch, so it yields the default list, and the
        // next SaveServers overwrites the file.
        try {
            if (File.Exists(ServersFile))
                return J.Deserialize<List<Srv>>(File.ReadAllText(ServersFile, Encoding.UTF8));
        } catch { }
        // Серверы по умолчанию: первый экземпляр
        return new List<Srv>() { new Srv() {
            Name = "client_test", RdpHost = "203.0.113.8", RdpUser = "Administrator",
            V8Bin = @"C:\Program Files\1cv8\8.3.27.1989\bin\1cv8.exe",
            IbConn = "/S\"localhost\\client_test\"", IbUser = "Программист",
            ExtName = "Доработки", ExtSrc = @"C:\1C\ext-src\client_test",
            BackupDir = @"C:\1C\ext-backups\client_test", LogDir = @"C:\1C\ext-deploy-logs\client_test",
            DlUrl = "https://dl.deploy-host.example/client_test" } };
    }

    public static void SaveServers(List<Srv> l)
    {
        // UTF8Encoding(false) writes the file without a byte-order mark.
        File.WriteAllText(ServersFile, J.Serialize(l), new UTF8Encoding(false));
    }

    public static Dictionary<string, Dictionary<string, string>> LoadSecrets()
    {
        try {
            if (File.Exists(SecretsFile)) {
                byte[] enc = File.ReadAllBytes(SecretsFile);
                // Scope is the current Windows user with no extra entropy, so a file protected
                // under another account fails here and comes back as an empty dictionary.
                byte[] raw = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
                return J.Deserialize<Dictionary<string, Dictionary<string, string>>>(Encoding.UTF8.GetString(raw));
            }
        } catch { }
        return new Dictionary<string, Dictionary<string, string>>();
    }

    public static void SaveSecrets(Dictionary<string, Dictionary<string, string>> d)
    {
        byte[] raw = Encoding.UTF8.GetBytes(J.Serialize(d));
        byte[] enc = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser);
        // The whole file is replaced on each save; nothing is merged with existing contents.
        File.WriteAllBytes(SecretsFile, enc);
    }
}
