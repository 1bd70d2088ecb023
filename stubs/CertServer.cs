// Stand-in for the cert update server (www.certserver.example), which this machine cannot reach.
// mono CertServer.exe <port> <folder> listens on http://+:<port>/ (reached through http_proxy) and
// answers getCertList with the certificate files (*.crt, *.cer) in <folder>, and each file's address
// with its bytes; everything it answers is computed from those files.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace CertAgent.Stubs
{
    public class CertServer
    {
        static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int nPort, string strFolder)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://+:{0}/", nPort));
            listener.Start();

            Thread thread = new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        Answer(listener.GetContext(), strFolder);
                    }
                    catch (Exception)
                    {
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return listener;
        }

        static string Base64(string str)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(str));
        }

        static void Answer(HttpListenerContext context, string strFolder)
        {
            string strPath = context.Request.Url.AbsolutePath;
            string[] certFiles = Directory.GetFiles(strFolder)
                .Where(f => f.EndsWith(".crt") || f.EndsWith(".cer")).OrderBy(f => f).ToArray();
            byte[] body = null;

            if (strPath.EndsWith("/CertApi/getCertList"))
            {
                StringBuilder xml = new StringBuilder("<data><resultvalue>0</resultvalue>");
                xml.AppendFormat("<resultmsg>{0}</resultmsg>", Base64(certFiles.Length + " certificates"));
                foreach (string strFile in certFiles)
                {
                    X509Certificate2 cert = new X509Certificate2(strFile);
                    string strName = cert.GetNameInfo(X509NameType.SimpleName, false);
                    xml.AppendFormat("<certupdateinfo><serverip>{0}</serverip><cert_name>{0}</cert_name>"
                        + "<cert_makedate>{1}</cert_makedate><cert_downpath>{2}</cert_downpath></certupdateinfo>",
                        Base64(strName),
                        Base64(cert.NotBefore.ToString("yyyy-MM-dd HH:mm:ss")),
                        Base64("http://www.certserver.example/vpn/cert/" + Path.GetFileName(strFile)));
                }
                xml.Append("</data>");
                body = Encoding.UTF8.GetBytes(xml.ToString());
            }
            else
            {
                string strFound = certFiles.FirstOrDefault(f => Path.GetFileName(f) == Path.GetFileName(strPath));
                if (strFound != null) body = File.ReadAllBytes(strFound);
            }

            if (body == null)
            {
                context.Response.StatusCode = 404;
            }
            else
            {
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            context.Response.Close();
        }
    }
}
