/*
 * Runs the agent as a separate mono process and as in-process forms, with the stubs folder first
 * on PATH so that netsh records its rules in netsh.log in the working directory. The tests then
 * check firewall authorization, the first update and the exit from the tray. Changes to this
 * process's PATH, current directory and the Manager key are undone in finally blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace CertAgent.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartWithRvpnPicksTheManagerTitleAuthorizesBothProgramsAndStaysInTheTray()
        {
            string strFolder = TestEnv.NewFolder();
            string strExecPath = AppDomain.CurrentDomain.BaseDirectory;
            string strLog = Path.Combine(strExecPath, "CertAgent.log");
            string strCertFolder = Path.Combine(strExecPath, "Cert");
            // The log and the Cert folder are removed first, so finding them afterwards shows that
            // this run created them.
            File.Delete(strLog);
            if (Directory.Exists(strCertFolder)) Directory.Delete(strCertFolder, true);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(TestEnv.ManagerKey))
            {
                key.SetValue("AppTitle", "TestVPN_Manager");
            }

            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(strExecPath, "CertAgent.exe") + "\" RVPN");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.WorkingDirectory = strFolder;
            // Only the child process gets the stubs folder on its PATH, and ':' is the Unix
            // separator.
            info.EnvironmentVariables["PATH"] = TestEnv.Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            // MONO_IOMAP=all makes Mono map Windows-style paths, with backslashes or differing
            // case, onto the file system.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            StringBuilder output = new StringBuilder();
            try
            {
                using (Process agent = Process.Start(info))
                {
                    // Output lines arrive on another thread, which is why the builder is locked.
                    agent.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                    agent.BeginOutputReadLine();
                    // Polls up to 300 times at 100 ms, about 30 seconds, until the log holds the
                    // first-update line.
                    for (int i = 0; i < 300 && !(File.Exists(strLog) && File.ReadAllText(strLog).Contains("실행후 처음 인증서 업데이트 처리")); i++)
                    {
                        Thread.Sleep(100);
                    }
                    // If the agent is still running at this point, it stayed in the tray rather
                    // than exiting.
                    Assert.False(agent.HasExited);
                    agent.Kill();
                }
            }
            finally
            {
                TestEnv.RemoveTestState();
            }
            // The Manager title read from the registry must appear as a whole line of standard
            // output.
            Assert.Contains(Environment.NewLine + "TestVPN_Manager" + Environment.NewLine, output.ToString());
            Assert.Contains("실행후 처음 인증서 업데이트 처리", File.ReadAllText(strLog));
            Assert.True(Directory.Exists(strCertFolder));
            string[] rules = File.ReadAllLines(Path.Combine(strFolder, "netsh.log"));
            // There must be two rules, in this order: the Manager's program, then the agent
            // itself.
            Assert.Equal(2, rules.Length);
            Assert.Contains("name=SmartVPN_Manager", rules[0]);
            Assert.Contains("DorbezaVPN_Manager.exe", rules[0]);
            Assert.Contains("name=CertAgent", rules[1]);
            Assert.Contains("CertAgent.exe", rules[1]);
        }

        [Fact]
        public void FirewallIsAuthorizedOnlyWhileTheFirewallValueIsZero()
        {
            string strFolder = TestEnv.NewFolder();
            string strPath = Environment.GetEnvironmentVariable("PATH");
            string strCurrent = Environment.CurrentDirectory;
            Environment.SetEnvironmentVariable("PATH", TestEnv.Stubs + ":" + strPath);
            Environment.CurrentDirectory = strFolder;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(TestEnv.ManagerKey))
                {
                    // With the value at zero, the first form adds the CertAgent rule and sets the
                    // value to 1. The second form then adds no rule, so netsh.log holds one line.
                    key.SetValue("Firewall", 0);
                }
                new FrmCertAgent().Dispose();
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(TestEnv.ManagerKey))
                {
                    Assert.Equal(1, key.GetValue("Firewall"));
                }
                new FrmCertAgent().Dispose();
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", strPath);
                Environment.CurrentDirectory = strCurrent;
                TestEnv.RemoveTestState();
            }
            string rule = Assert.Single(File.ReadAllLines(Path.Combine(strFolder, "netsh.log")));
            Assert.Contains("name=CertAgent", rule);
            Assert.Contains("CertAgent.exe", rule);
        }

        [Fact]
        public void AddAuthorizeProgramFailsWhenNetshCannotRun()
        {
            string strPath = Environment.GetEnvironmentVariable("PATH");
            // With a fresh empty folder as PATH, netsh cannot be found, so Process.Start throws
            // and the method returns false.
            Environment.SetEnvironmentVariable("PATH", TestEnv.NewFolder());
            try
            {
                Assert.False(Firewall.AddAuthorizeProgram("CertAgent", "CertAgent.exe"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", strPath);
            }
        }

        [Fact]
        public void TrayDoubleClickEndsTheProgramAndLogsTheEnd()
        {
            FrmCertAgent form = new FrmCertAgent();
            form.Show();
            Application.DoEvents();

            // The private handler is invoked by reflection with a null sender and null arguments,
            // so it must not depend on them.
            typeof(FrmCertAgent).GetMethod("Tray_MouseDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { null, null });

            Assert.True(form.IsDisposed);
            // The last log line must hold only the timestamp and the end message.
            Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\] 프로그램 종료$", TestEnv.LastLogLine());
        }
    }
}
