// Состояние сервера кабинета
public class Srv
{
    /// <summary>
    /// String fields start empty rather than null, and fields absent from servers.json keep these
    /// defaults after deserialization.
    /// </summary>
    public string Name = "";
    public string RdpHost = "";
    public string RdpUser = "Administrator";
    public string V8Bin = "";
    public string IbConn = "";
    public string IbUser = "";
    public string ExtName = "";
    public string ExtSrc = "";
    public string BackupDir = "";
    public string LogDir = "";
    public string DlUrl = "";
    public string FtpHost = "";
    public string FtpUser = "";
    public string FtpBase = "";
    /// <summary>
    /// FtpTrigger, KeepBackups and PollSec default to deploy.trigger, 30 and 8.
    /// </summary>
    public string FtpTrigger = "deploy.trigger";
    public bool Dynamic = true;
    public int KeepBackups = 30;
    public int PollSec = 8;
}
