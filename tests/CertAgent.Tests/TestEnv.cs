/*
 * Shared helpers for the tests: fixed names and paths, the test certificate's notBefore in local
 * time, fresh temp folders, free ports and cleanup. TestForm feeds window messages straight to
 * WndProc. CertServerFixture starts CertServer on a free port with a copy of the test certificate
 * and points the default web proxy at it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using CertAgent.Stubs;
using Microsoft.Win32;
using Xunit;

// the tests share the registry, the Root store, the log and the web proxy
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CertAgent.Tests
{
    static class TestEnv
    {
        public const string ManagerKey = @"Software\DorbezaVPN_Manager";
        public const string CertName = "certagent-test.example";
        public static readonly string CertFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certagent-test.crt");
        /// <summary>
        /// Climbs five levels from the test output folder to reach the repository's stubs folder.
        /// </summary>
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
        // the test certificate's notBefore, 2026-12-13 18:23:09 UTC
        public static readonly DateTime CertMadeDate = new DateTime(2026, 12, 13, 18, 23, 9, DateTimeKind.Utc).ToLocalTime();

        public static string LastLogLine()
        {
            return File.ReadAllLines(Path.Combine(Application.StartupPath, "CertAgent.log")).Last();
        }

        public static string NewFolder()
        {
            string strFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(strFolder);
            return strFolder;
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 makes the OS choose a free port, which is read and then released so that the
            // caller can bind it.
            int nPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return nPort;
        }

        public static void RemoveTestState()
        {
            string strMsg = "";
            // The delete result is ignored, and DeleteSubKeyTree is told not to throw on a missing
            // key, so cleanup works whatever state a test left.
            new CertManager().DeletCrt(CertName, ref strMsg);
            Registry.CurrentUser.DeleteSubKeyTree(ManagerKey, false);
        }
    }

    /// <summary>
    /// The form as the VPN Manager's window messages reach it.
    /// </summary>
    class TestForm : FrmCertAgent
    {
        public const int CM_MSG_CERTUPDATE = 18125;
        public const int CM_MSG_CERTUPDATE_APPCHANGE = 18127;
        public const int CM_MSG_CERTUPDATE_TITLECHANGE = 18128;

        public void Send(int nMsg, int nLParam)
        {
            // Reading Handle creates the window if needed. WndProc is called directly, so the
            // message is handled synchronously on the caller's thread.
            Message m = Message.Create(Handle, nMsg, IntPtr.Zero, (IntPtr)nLParam);
            WndProc(ref m);
        }
    }

    /// <summary>
    /// The cert server stand-in serving the test certificate, reached through a proxy as under http_proxy.
    /// </summary>
    class CertServerFixture : IDisposable
    {
        readonly TcpListener listener;

        public CertServerFixture()
        {
            string strFolder = TestEnv.NewFolder();
            File.Copy(TestEnv.CertFile, Path.Combine(strFolder, "certagent-test.crt"));
            int nPort = TestEnv.FreePort();
            listener = CertServer.Start(nPort, strFolder);
            // Requests that set no proxy of their own now go to CertServer, and Dispose leaves
            // this setting in place.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + nPort);
        }

        public void Dispose()
        {
            listener.Stop();
            TestEnv.RemoveTestState();
        }
    }
}
