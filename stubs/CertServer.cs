// Stand-in for the cert update server (https://www.certserver.example), which this machine cannot reach.
// mono CertServer.exe <port> <folder> listens on 127.0.0.1:<port> as the proxy that http_proxy names:
// each CONNECT is answered over TLS with certserver.pfx (beside the exe), whose certificate it adds to
// the machine's roots that Mono's TLS trusts, as a public CA's would be; plain http is refused. It
// answers getCertList with the certificate files (*.crt, *.cer) in <folder>, and each file's address
// with its bytes; everything it answers is computed from those files.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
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

        public static TcpListener Start(int nPort, string strFolder)
        {
            X509Certificate2 serverCert = new X509Certificate2(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certserver.pfx"), "");
            Mono.Security.X509.X509StoreManager.NewLocalMachine.TrustedRoot.Import(
                new Mono.Security.X509.X509Certificate(serverCert.RawData));

            TcpListener listener = new TcpListener(IPAddress.Loopback, nPort);
            listener.Start();

            Thread thread = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        ThreadPool.QueueUserWorkItem(_ => Serve(client, serverCert, strFolder));
                    }
                }
                catch (Exception)
                {
                    // stopped
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return listener;
        }

        static void Serve(TcpClient client, X509Certificate2 serverCert, string strFolder)
        {
            try
            {
                using (client)
                {
                    Stream stream = client.GetStream();
                    if (ReadRequest(stream)[0] != "CONNECT")
                    {
                        Respond(stream, "405 Method Not Allowed", new byte[0]);
                        return;
                    }
                    Respond(stream, "200 Connection established", null);

                    using (SslStream ssl = new SslStream(stream))
                    {
                        ssl.AuthenticateAsServer(serverCert);
                        byte[] body = Answer(ReadRequest(ssl)[1], strFolder);
                        if (body == null)
                            Respond(ssl, "404 Not Found", new byte[0]);
                        else
                            Respond(ssl, "200 OK", body);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // the request line's words; the headers are read and dropped
        static string[] ReadRequest(Stream stream)
        {
            StringBuilder head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0) throw new EndOfStreamException();
                head.Append((char)b);
            }
            return head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None)[0].Split(' ');
        }

        static void Respond(Stream stream, string strStatus, byte[] body)
        {
            string strHead = "HTTP/1.1 " + strStatus + "\r\n";
            if (body != null) strHead += "Content-Length: " + body.Length + "\r\nConnection: close\r\n";
            byte[] head = Encoding.ASCII.GetBytes(strHead + "\r\n");
            stream.Write(head, 0, head.Length);
            if (body != null) stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        static string Base64(string str)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(str));
        }

        static byte[] Answer(string strPath, string strFolder)
        {
            string[] certFiles = Directory.GetFiles(strFolder)
                .Where(f => f.EndsWith(".crt") || f.EndsWith(".cer")).OrderBy(f => f).ToArray();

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
                return Encoding.UTF8.GetBytes(xml.ToString());
            }

            string strFound = certFiles.FirstOrDefault(f => Path.GetFileName(f) == Path.GetFileName(strPath));
            return strFound == null ? null : File.ReadAllBytes(strFound);
        }
    }
}
