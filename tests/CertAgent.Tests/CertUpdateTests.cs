/*
 * Tests the update path against CertServer, reached through a proxy. One test fetches and parses
 * the server's list, and one parses result and list XML directly. The others drive the form's
 * window messages so that it downloads and installs the certificate and notifies a Manager window.
 * CertServerFixture sets the default proxy, and on disposal it removes the installed certificate
 * and the registry key, so each test starts from the same state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace CertAgent.Tests
{
    public class CertUpdateTests
    {
        [Fact]
        public void GetCertUpdateListInfoReadsTheServersList()
        {
            List<CertUpdateInfo> list = new List<CertUpdateInfo>();
            string strMsg = "";
            using (new CertServerFixture())
            {
                // This succeeds only while the fixture's listener runs. The server answers with
                // one entry per certificate file, and here there is one.
                Assert.True(new Interface_VpnCert().GetCertUpdateListInfo(ref list, ref strMsg));
            }
            CertUpdateInfo info = Assert.Single(list);
            // The server fills both the server IP and the certificate name from the certificate's
            // simple name.
            Assert.Equal(TestEnv.CertName, info.strServerIP);
            Assert.Equal(TestEnv.CertName, info.strCert_SstpName);
            Assert.Equal(TestEnv.CertMadeDate.ToString("yyyy-MM-dd HH:mm:ss"), info.strCert_SstpMakeDate);
            Assert.Equal("http://www.certserver.example/vpn/cert/certagent-test.crt", info.strCert_DownPath);

            // the server is gone now
            list.Clear();
            // The listener is stopped, but the default proxy still names its port, so the call
            // must fail, set a message and add nothing.
            Assert.False(new Interface_VpnCert().GetCertUpdateListInfo(ref list, ref strMsg));
            Assert.NotEqual("", strMsg);
            Assert.Empty(list);
        }

        [Fact]
        public void XmlManagerReadsTheResultAndRejectsWhatDoesNotParse()
        {
            XmlManager xml = new XmlManager();
            string strMsg = "";
            List<CertUpdateInfo> list = new List<CertUpdateInfo>();

            Assert.Equal(0, xml.Parser_Result("<data><resultvalue>0</resultvalue><resultmsg>7ISx6rO1</resultmsg></data>", ref strMsg));
            Assert.Equal("성공", strMsg);
            Assert.Equal(2, xml.Parser_Result("<data><resultvalue>2</resultvalue><resultmsg>no list!</resultmsg></data>", ref strMsg));
            Assert.Equal("no list!", strMsg);
            // Text that lacks its closing tag gives -1 and the parse-error message.
            Assert.Equal(-1, xml.Parser_Result("<data><resultvalue>0</resultvalue>", ref strMsg));
            Assert.Equal("XML 파싱 오류", strMsg);
            // A serverip of % is enough for the list parser to return false with its own message.
            Assert.False(xml.Parser_CertUpdateInfo("<data><certupdateinfo><serverip>%</serverip></certupdateinfo></data>", ref strMsg, ref list));
            Assert.Equal("Parser_CertUpdateInfo 파싱 오류", strMsg);
        }

        [Fact]
        public void CertUpdateMessageInstallsTheListedCertOnceAndDeletesTheDownload()
        {
            // The download is expected in a Cert folder beside the executable and must be gone
            // once the certificate is installed.
            string strDownload = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Cert", "certagent-test.crt");
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            using (new CertServerFixture())
            using (TestForm form = new TestForm())
            {
                // Console output is captured because the install results are checked in what the
                // form prints.
                Console.SetOut(output);
                try
                {
                    form.Send(TestForm.CM_MSG_CERTUPDATE, 0);
                    DateTime dtLocal = DateTime.MinValue;
                    Assert.True(new CertManager().FindCrt(TestEnv.CertName, ref dtLocal));
                    Assert.Equal(TestEnv.CertMadeDate, dtLocal);
                    Assert.Contains("인증서 등록성공", output.ToString());
                    Assert.False(File.Exists(strDownload));

                    // A second update finds the same certificate already installed and prints it
                    // as identical, with the file name before the certificate name, instead of
                    // installing it again.
                    form.Send(TestForm.CM_MSG_CERTUPDATE, 0);
                    Assert.Contains("인증서 동일함: certagent-test.crt-" + TestEnv.CertName, output.ToString());
                }
                finally
                {
                    // Console.Out is restored in finally so that later tests do not write into
                    // this test's StringWriter.
                    Console.SetOut(console);
                }
            }
        }

        [Fact]
        public void ManagerMessagesPickTheWindowThatIsToldOfTheUpdate()
        {
            string strWindows = TestEnv.NewFolder();
            string strWindow = Path.Combine(strWindows, "TestVPN_Manager");
            File.WriteAllText(strWindow, "");
            // The folder holds an empty file named for the window title, and the assertions read
            // what each update wrote into it.
            Environment.SetEnvironmentVariable("USER32_WINDOWS", strWindows);
            using (new CertServerFixture())
            using (TestForm form = new TestForm())
            {
                // the test host names no Manager: nobody is told
                form.Send(TestForm.CM_MSG_CERTUPDATE, 0);
                Assert.Equal("", File.ReadAllText(strWindow));

                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(TestEnv.ManagerKey))
                {
                    key.SetValue("AppTitle", "TestVPN_Manager");
                }
                // After writing AppTitle, the test sends the title-change and app-change messages,
                // and only then expects the update to reach the window.
                form.Send(TestForm.CM_MSG_CERTUPDATE_TITLECHANGE, 0);
                form.Send(TestForm.CM_MSG_CERTUPDATE_APPCHANGE, 0);
                form.Send(TestForm.CM_MSG_CERTUPDATE, 0);
                Assert.Equal("18126 0 0\n", File.ReadAllText(strWindow));
                Assert.EndsWith("] TestVPN_Manager 로 인증서 업데이트 완료통지", TestEnv.LastLogLine());

                // With the file gone, the window is not found, and the form logs a failed
                // notification.
                File.Delete(strWindow);
                form.Send(TestForm.CM_MSG_CERTUPDATE, 0);
                Assert.EndsWith("] TestVPN_Manager 로 인증서 업데이트 완료통지 실패- 윈도우 못찾음", TestEnv.LastLogLine());
            }
        }
    }
}
