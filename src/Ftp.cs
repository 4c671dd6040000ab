/*
 * Wraps FtpWebRequest to list, download, upload and delete files on the FTP host described by a
 * Srv, with the password passed separately. Every operation builds its request through Req, so all
 * share passive binary transfers, no connection reuse and the same timeout. URIs are plain string
 * concatenation of host and path.
 */
using System;
using System.IO;
using System.Net;

// FTP работа с триггером/результатами (FtpWebRequest)
public static class Ftp
{
    static FtpWebRequest Req(string uri, string user, string pwd, string method)
    {
        FtpWebRequest r = (FtpWebRequest)WebRequest.Create(uri);
        r.Credentials = new NetworkCredential(user, pwd);
        r.Method = method;
        r.UsePassive = true;
        r.UseBinary = true;
        r.KeepAlive = false;
        // Timeout is in milliseconds, so 20000 gives 20 seconds.
        r.Timeout = 20000;
        return r;
    }

    public static string List(Srv s, string pwd)
    {
        // The trailing slash makes FtpBase a directory; the listing comes back as raw text for the
        // caller to split.
        FtpWebRequest r = Req("ftp://" + s.FtpHost + "/" + s.FtpBase + "/", s.FtpUser, pwd, WebRequestMethods.Ftp.ListDirectory);
        using (WebResponse resp = r.GetResponse())
        using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
            return sr.ReadToEnd();
    }

    public static void Download(Srv s, string pwd, string remote, string local)
    {
        // The remote path is joined straight after the host, so it does not include FtpBase unless
        // the caller adds it.
        FtpWebRequest r = Req("ftp://" + s.FtpHost + "/" + remote, s.FtpUser, pwd, WebRequestMethods.Ftp.DownloadFile);
        using (WebResponse resp = r.GetResponse())
        using (Stream rs = resp.GetResponseStream())
        using (FileStream fs = File.Create(local))
            rs.CopyTo(fs);
    }

    public static void Upload(Srv s, string pwd, string local, string remote)
    {
        FtpWebRequest r = Req("ftp://" + s.FtpHost + "/" + remote, s.FtpUser, pwd, WebRequestMethods.Ftp.UploadFile);
        byte[] data = File.ReadAllBytes(local);
        using (Stream rs = r.GetRequestStream()) rs.Write(data, 0, data.Length);
        // The upload is only confirmed once the response is fetched, so the response is requested
        // and closed after the data stream is written.
        r.GetResponse().Close();
    }

    public static void Delete(Srv s, string pwd, string remote)
    {
        // Any failure is swallowed, so deleting a file that is missing or locked does nothing.
        try {
            FtpWebRequest r = Req("ftp://" + s.FtpHost + "/" + remote, s.FtpUser, pwd, WebRequestMethods.Ftp.DeleteFile);
            r.GetResponse().Close();
        } catch { }
    }
}
