/*
 * Runs as a hidden tray-only agent that keeps certificates current for one supported manager,
 * chosen by the single command-line argument. The constructor matches that argument to a window
 * title and manager type, creates the certificate folder and, while a registry flag is 0,
 * registers programs with the firewall. On Shown, and again whenever the manager posts a request
 * message, it fetches the list of updates into CertUpdateInfoList and runs CertUpdateCheck on a
 * background thread while the UI thread keeps pumping messages. For each entry that needs renewal,
 * the worker downloads the file over https and replaces the installed certificate, then posts a
 * finish message back to the manager's window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using Microsoft.Win32;

using System.IO;
using System.Net;

namespace CertAgent
{
    public partial class FrmCertAgent : System.Windows.Forms.Form
    {
        /// <summary>
        /// Private window messages shared with the manager process, so the numbers must match on
        /// both sides: request 18125, finish 18126, manager change 18127, title change 18128.
        /// </summary>
        private const int CM_MSG_BASE = 11024;
        private const int CM_MSG_CERTUPDATE = CM_MSG_BASE + 7101;                   //인증서 업데이트 요청 메세지
        private const int CM_MSG_CERTUPDATE_FINISH = CM_MSG_BASE + 7102;            //인증서 업데이트 후 응답 메세지
        private const int CM_MSG_CERTUPDATE_APPCHANGE = CM_MSG_BASE + 7103;         //현재 실행중인 Manager 변경
        private const int CM_MSG_CERTUPDATE_TITLECHANGE = CM_MSG_BASE + 7104;         //현재 실행중인 Manager 윈도우 타이틀 변경

        /// <summary>
        /// Selects the registry key through GetRegName; starts as ManagerType_NONE and is set from
        /// the command-line argument or an app-change message.
        /// </summary>
        VpnManagerType ManagerType;

        private delegate void CertUpdateRefresh_Delegate();
        private delegate void CertUpdateAppChange_Delegate(int iAppIdx);
        private delegate void CertUpdateAppTitleChange_Delegate(int iAppIdx);

        /// <summary>
        /// Worker running CertUpdateCheck; 인증서업데이트_Event checks it so a request arriving mid-update
        /// does not start a second worker.
        /// </summary>
        private Thread CertUpdateThread;                 //원격작동 처리 Thread
        
        /// <summary>
        /// Returns the handle as int, 0 when no top-level window has exactly that title;
        /// CertUpdateFinishMsg_Sender casts it to IntPtr.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)] //윈도우 메세지 보내기
        public static extern int FindWindow(string className, string windowName);

        /// <summary>
        /// Queues the message and returns without waiting for the target window to process it.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern bool PostMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Parallel arrays: the argument at index i selects the title at index i and the manager
        /// type (VpnManagerType)i, so entries must be added to both together.
        /// </summary>
        string[] strArgcName = { "RVPN"};                 //지원하는 VPN Manager Argc 속성명 지정
        string[] strAppTitle = { "DorbezaVPN_Manager" };  //지원하는 VPN Manager Title 지정

        /// <summary>
        /// Stays null when the argument matches no entry, which turns CertUpdateFinishMsg_Sender
        /// into a no-op.
        /// </summary>
        string strFindWindowTitle = null;               //윈도우 찾기위한 대상 윈도우 타이틀

        LogMaker LogData = new LogMaker(Application.StartupPath);

        protected CertManager CertObj = new CertManager();
        /// <summary>
        /// Shared by the UI thread, which clears and refills it, and the worker thread, which reads
        /// it; refilling happens only while no worker is alive.
        /// </summary>
        public List<CertUpdateInfo> CertUpdateInfoList = new List<CertUpdateInfo>();
        Interface_VpnCert InterfaceVpnCert = new Interface_VpnCert();


        string strCertFolder = "Cert";
        /// <summary>
        /// Replaced in the constructor by the absolute path of strCertFolder beside the executable.
        /// </summary>
        string strCertSavePath = "Cert";

        /// <summary>
        /// CertAgent 시작
        /// </summary>
        public FrmCertAgent()
        {
            InitializeComponent();

            ManagerType = VpnManagerType.ManagerType_NONE;

            //윈폼 시작후 처리
            string[] aCommands = Environment.GetCommandLineArgs();
            // Runs before the argument is matched so a title stored in the registry replaces
            // strAppTitle[0] before it is copied into strFindWindowTitle.
            VpnAppManagerTitleChange_Event(0);

            //CMD 인자로 구분해서 메세지 처리 윈도우 타이틀 결정
            if (aCommands.Length > 1)
            {
                string arg = aCommands[1];
                for (int index = 0; index < strArgcName.Length; index++)
                {
                    // Exact, case-sensitive comparison against each supported argument name; the
                    // first match wins.
                    if (strArgcName[index].CompareTo(arg) == 0)
                    {
                        strFindWindowTitle = strAppTitle[index];
                        // The cast relies on the enum members following the order of strArgcName.
                        ManagerType = (VpnManagerType)index;
                        break;
                    }
                }
                Console.Out.WriteLine(strFindWindowTitle);
            }
            else
            {
                // With no argument the process ends here; Application.Exit would have no effect
                // because no message loop is running yet.
                Environment.Exit(0);        //메세지 루프 전이라 Application.Exit 는 효과 없음
            }

            string strExecPath = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
            strCertSavePath = strExecPath + @"\" + strCertFolder;
            Console.Out.WriteLine(strCertSavePath);

            //인증서 저장 폴더 생성
            if (!Directory.Exists(strCertSavePath))
            {
                //폴더 생성
                Directory.CreateDirectory(strCertSavePath);
            }

            // === Firewall 예외처리에 등록===
            if (GetFirewalVal() == 0)
            {
                // Reached whenever the stored flag is 0, which includes a missing registry key or
                // value.
                string strSmartVpn = strExecPath + @"\DorbezaVPN_Manager.exe";
                string strMartVpn = strExecPath + @"\VpnMart_Manager.exe";
                string strCertAgent = strExecPath + @"\CertAgent.exe";

                // The manager program is registered only for the RVPN type, while the agent itself
                // is registered for any type.
                if (ManagerType == VpnManagerType.ManagerType_RVPN)
                {
                    if (Firewall.AddAuthorizeProgram("SmartVPN_Manager", strSmartVpn) == true)
                    {
                        Console.Out.WriteLine("SmartVPN_Manager 등록 성공");
                    }
                    else
                    {
                        Console.Out.WriteLine("SmartVPN_Manager 등록 실패");
                    }
                }                

                if (Firewall.AddAuthorizeProgram("CertAgent", strCertAgent) == true)
                {
                    Console.Out.WriteLine("CertAgent 등록 성공");
                }
                else
                {
                    Console.Out.WriteLine("CertAgent 등록 실패");
                }

                // Set whether or not either registration succeeded, so failures are not retried;
                // if the registry key is missing, SetFirewalVal writes nothing and registration
                // repeats on every start.
                SetFirewalVal(1);
            }
        }

        /// <summary>
        /// 폼이 가장 처음 실행될때 ==>최소화 상태로 변경해야함(TrayIcon)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FrmCertAgent_Shown(object sender, EventArgs e)
        {

            //폼에서 나오지 않게 하기
             Tray.Visible = true;
             // The borderless form stays hidden and out of the taskbar, leaving the tray icon as
             // the only visible part.
             this.Visible = false;
             this.Hide();

            //실행후 인증서 업데이트 가능한것 검사
            LogData.WriteLine("실행후 처음 인증서 업데이트 처리");
            Console.Out.WriteLine(">>>>>>>>>>인증서 업데이트정보 얻기<<<<<<<<<<<<<<");
            // The list is still empty at first start, so it needs no clearing before this fetch.
            인증서업데이트처리();

            Console.Out.WriteLine(">>>>>>>>>>인증서 업데이트 체크<<<<<<<<<<<<<<");
            // Blocks this handler until the worker ends, while UpdateCert keeps pumping messages.
            UpdateCert();            
        }

        private void FrmCertAgent_FormClosed(object sender, FormClosedEventArgs e)
        {
            Tray.Visible = false;
            LogData.WriteLine("프로그램 종료");
        }

        //프로그램 종료
        private void Tray_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            Tray.Visible = false;
            // Close raises FormClosed, which hides the icon and logs the exit, before
            // Application.Exit stops the message loop.
            Close();                    //종료 로그 기록(FormClosed)
            Application.Exit();
        }

        private void CertUpdateFinishMsg_Sender()
        {
            // Without a matched manager there is no window to notify.
            if (strFindWindowTitle == null) return;
            Message Msg = new Message();
            Msg.HWnd = (System.IntPtr)FindWindow(null, strFindWindowTitle);
            Msg.WParam = IntPtr.Zero;
            Msg.LParam = IntPtr.Zero;

            // A zero handle means no window with that title was found, so only the failure is
            // logged.
            if (Msg.HWnd.ToString() != "0")
            {
                // Called from the worker thread; posting a message needs no UI-thread access.
                PostMessage(Msg.HWnd, CM_MSG_CERTUPDATE_FINISH, Msg.WParam, Msg.LParam);
                LogData.WriteLine(strFindWindowTitle + " 로 인증서 업데이트 완료통지");
            }
            else
            {
                LogData.WriteLine(strFindWindowTitle + " 로 인증서 업데이트 완료통지 실패- 윈도우 못찾음");
            }
        }

        /// <summary>
        /// 외부 프로세서에서 인증서 업데이트 요청 왔을때(외부PGM -->이쪽으로 보냄)
        /// </summary>
        private void 인증서업데이트_Event()
        {
            LogData.WriteLine(strFindWindowTitle + " 에서 인증서 업데이트 요청 통지");
            // UpdateCert pumps messages while the worker runs, so this handler can be re-entered
            // mid-update; returning early lets the running update's finish message answer this
            // request.
            if (CertUpdateThread != null && CertUpdateThread.IsAlive) return;   //업데이트 중이면 그 완료통지로 응답

            // Emptied before refilling so entries from an earlier request are not processed again.
            CertUpdateInfoList.Clear();
            //인증서 업데이트가 필요한 VPN 리스트 얻기
            인증서업데이트처리();

            //인증서 업데이트 실제 처리
            UpdateCert();
        }
        
        /// <summary>
        /// 현재 실행중인 VPN Manager 변경
        /// </summary>
        private void VpnAppManagerChange_Event(int iAppIdx)
        {
            // Only index 0 is handled; any other index keeps the current title and type but still
            // logs.
            switch (iAppIdx)
            {
                case 0:
                    // Picks up a title loaded earlier by a title-change message, since that
                    // handler changes only strAppTitle.
                    strFindWindowTitle = strAppTitle[0];
                    ManagerType = VpnManagerType.ManagerType_RVPN;
                    break;
                default:
                    break;
            }
            LogData.WriteLine("VPN Manager 변경 통지:" + strFindWindowTitle);
        }

        private void VpnAppManagerTitleChange_Event(int iAppIdx)
        {
            RegistryKey OurKey = Registry.CurrentUser;
            // Stays empty for every index except 0.
            string strObjName = "";
            switch (iAppIdx)
            {
                case 0:
                    strObjName = @"Software\DorbezaVPN_Manager";
                    break;
                default:
                    break;
            }
            try
            {
                OurKey = OurKey.OpenSubKey(strObjName, true);
                if (OurKey != null)
                {
                    // A missing value converts to an empty string, which leaves the current title
                    // unchanged.
                    String strRegAppTitle = Convert.ToString(OurKey.GetValue("AppTitle"));
                    Console.Out.WriteLine("Title :{0}\n", strRegAppTitle);
                    if (strRegAppTitle != "")
                    {
                        strAppTitle[iAppIdx] = strRegAppTitle;
                        Console.Out.WriteLine("타이틀변경: {0} \n", strRegAppTitle);
                    }
                    OurKey.Close();
                }
            }
            catch 
            {
                // Any registry error is only logged; the previous title stays in use.
                LogData.WriteLine("윈도우 레지스트리 오픈실패:" + strFindWindowTitle);
            }
        }

        /// <summary>
        /// 이벤트 처리
        /// </summary>
        /// <param name="m"></param>
        protected override void WndProc(ref Message m)
        {
            // Default processing runs first for every message; the custom IDs are then handled
            // synchronously on the UI thread.
            base.WndProc(ref m);
            

            if (m.Msg == CM_MSG_CERTUPDATE)
            {
                CertUpdateRefresh_Delegate refresh_Func = new CertUpdateRefresh_Delegate(인증서업데이트_Event);
                refresh_Func();
            }
            else if (m.Msg == CM_MSG_CERTUPDATE_APPCHANGE)
            {                
                CertUpdateAppChange_Delegate refresh_Func = new CertUpdateAppChange_Delegate(VpnAppManagerChange_Event);
                // LParam carries the manager index, e.g. 0 selects the first entry of strAppTitle.
                refresh_Func((int)m.LParam);
            }
            else if (m.Msg == CM_MSG_CERTUPDATE_TITLECHANGE)
            {
                CertUpdateAppTitleChange_Delegate refresh_Func = new CertUpdateAppTitleChange_Delegate(VpnAppManagerTitleChange_Event);
                refresh_Func((int)m.LParam);
            }
        }
        


        /// <summary>
        /// Every type, including ManagerType_NONE, maps to the same registry path.
        /// </summary>
        string GetRegName(VpnManagerType VpnType)
        {
            string strRegToken = @"Software\DorbezaVPN_Manager";
            switch (VpnType)
            {
                case VpnManagerType.ManagerType_RVPN:
                    strRegToken = @"Software\DorbezaVPN_Manager";
                    break;
                default:
                    break;
            }

            return strRegToken;
        }

        /// <summary>
        /// 윈도우 방화벽 성저 등록여부
        /// </summary>
        /// <returns> true-설정됨</returns>
        private int GetFirewalVal()
        {
            RegistryKey OurKey = Registry.CurrentUser;
            int val = 0;
            OurKey = OurKey.OpenSubKey(GetRegName(ManagerType), true);
            if (OurKey != null)
            {
                // A missing value converts from null to 0, so an absent key or value both read as
                // not yet registered.
                val = Convert.ToInt32(OurKey.GetValue("Firewall"));
                Console.Out.WriteLine("Fireeall 값:{0}", val);
                OurKey.Close();
            }
            return val;
        }

        private void SetFirewalVal(int iFirewallVal)
        {
            RegistryKey OurKey = Registry.CurrentUser;            
            // Writes only into an existing key; nothing is created when it is absent.
            OurKey = OurKey.OpenSubKey(GetRegName(ManagerType), true);
            if (OurKey != null)
            {
                OurKey.SetValue("Firewall", iFirewallVal);
                Console.Out.WriteLine("Fireeall 값:{0}", iFirewallVal);
                OurKey.Close();
            }
        }

        private void 인증서업데이트처리()
        {

            string strErrorMsg = "";

            // Fills CertUpdateInfoList through the ref parameter; on failure only the error text
            // is printed and UpdateCert still runs over whatever the list holds.
            if (InterfaceVpnCert.GetCertUpdateListInfo(ref CertUpdateInfoList, ref strErrorMsg))
            {
                int iCertUpdateCount = CertUpdateInfoList.Count;
                if (iCertUpdateCount == 0)
                {
                    Console.Out.WriteLine("인증서 업데이트 정보가 없습니다.");
                }
                else
                {
                    for (int i = 0; i < iCertUpdateCount; i++)
                    {
                        Console.Out.WriteLine("================================================================");
                        Console.Out.WriteLine("인증서 업데이트 서버IP: {0}", CertUpdateInfoList[i].strServerIP);
                        Console.Out.WriteLine("SSTP인증서 속성이름: {0}", CertUpdateInfoList[i].strCert_SstpName);
                        Console.Out.WriteLine("SSTP인증서 생성일: {0}", CertUpdateInfoList[i].strCert_SstpMakeDate);

                        Console.Out.WriteLine("SSTP인증서 다운로드 경로: {0}", CertUpdateInfoList[i].strCert_DownPath);
                        // Only the last path segment is used as the local file name.
                        string strFileName = Path.GetFileName(CertUpdateInfoList[i].strCert_DownPath);
                        Console.Out.WriteLine("SSTP인증서 파일명: {0}", strFileName);
                        Console.Out.WriteLine("================================================================");
                    }
                }
            }
            else
            {
                Console.Out.WriteLine(strErrorMsg);
            }           
        }

        /// <summary>
        /// 인증서 업데이트 확인 쓰레드 개시
        /// </summary>
        private void UpdateCert()
        {
            // Any failure to start or wait on the thread is swallowed, so that attempt sends no
            // finish message.
            try
            {
                CertUpdateThread = new Thread(CertUpdateCheck);
                // Background so exiting the process is not held up by an unfinished download.
                CertUpdateThread.IsBackground = true;
                CertUpdateThread.Start();           //스레드 시작

                // DoEvents keeps WndProc and the tray icon responsive during the wait, which is
                // why 인증서업데이트_Event must guard against re-entry.
                while (CertUpdateThread.IsAlive)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                // The thread has already ended here, so Join returns at once.
                CertUpdateThread.Join();

            }
            catch (System.Exception)
            {

            }
        }

        /// <summary>
        /// 인증서 업데이트 확인
        /// </summary>
        private void CertUpdateCheck()
        {
            try
            {
                // The count is read once, so the list must not change while the worker runs.
                int iCertUpdateCount = CertUpdateInfoList.Count;
                if (iCertUpdateCount == 0)
                {
                    Console.Out.WriteLine("인증서 업데이트 정보가 없습니다.");
                }
                else
                {
                    string strCertFileName;
                    for (int i = 0; i  < iCertUpdateCount; i++)
                    {
                        Console.Out.WriteLine("인증서 업데이트 서버IP: {0}", CertUpdateInfoList[i].strServerIP);
                        Console.Out.WriteLine("SSTP인증서 속성이름: {0}", CertUpdateInfoList[i].strCert_SstpName);

                        // If parsing fails the date stays DateTime.MinValue and the entry is still
                        // checked with that value.
                        DateTime dt_CertDay = new DateTime();
                        try
                        {
                            // The text must match the pattern exactly: four-digit year, two-digit
                            // month and day, and 24-hour time with seconds.
                            dt_CertDay = DateTime.ParseExact(CertUpdateInfoList[i].strCert_SstpMakeDate, "yyyy-MM-dd HH:mm:ss", null);
                        }
                        catch (System.Exception e)
                        {
                            string strLog = string.Format("SSTP인증서 속성이름: {0} Error:{1}", CertUpdateInfoList[i].strCert_SstpName, e.Message);
                            Console.Out.WriteLine(strLog);
                            LogData.WriteLine(strLog);
                        }

                        //현재설치된 인증서와 검사 dd_CertDay이후이면 계속 갱신
                        if (!CertObj.GetCertUpdateCheck(CertUpdateInfoList[i].strCert_SstpName, dt_CertDay))
                        {
                            // A false result from GetCertUpdateCheck skips the entry without
                            // downloading anything.
                            strCertFileName = Path.GetFileName(CertUpdateInfoList[i].strCert_DownPath);
                            Console.WriteLine("인증서 동일함: {0}-{1}", strCertFileName, CertUpdateInfoList[i].strCert_SstpName);
                            continue;
                        }

                        Console.Out.WriteLine("SSTP인증서 다운로드 경로: {0}", CertUpdateInfoList[i].strCert_DownPath);
                        strCertFileName = Path.GetFileName(CertUpdateInfoList[i].strCert_DownPath);
                        // A later entry with the same file name overwrites this file, since
                        // DownloadFile replaces an existing file.
                        string strFullCertFilePath = strCertSavePath + @"\" + strCertFileName;

                        // The download forces the https scheme and Port -1 selects its default, so
                        // a path given as http on port 8080 is fetched over https on port 443.
                        WebClient wcClient = new WebClient();
                        try
                        {
                            //https 로만 받기
                            wcClient.DownloadFile(new UriBuilder(CertUpdateInfoList[i].strCert_DownPath) { Scheme = Uri.UriSchemeHttps, Port = -1 }.Uri, strFullCertFilePath);
                        }
                        catch (System.Exception e)
                        {
                            string strLog = string.Format("[SSTP파일 {0} 다운로드 오류] Error:{1}", CertUpdateInfoList[i].strCert_DownPath, e.Message);
                            Console.Out.WriteLine(strLog);
                            LogData.WriteLine(strLog);
                            // A failed download skips only this entry; later entries are still
                            // processed.
                            continue;
                        }
                       
                        string strError = "";                        
                        // Both branches add the new file, so failing to delete the old
                        // certificate, for example when none is installed, does not stop the
                        // install.
                        if (CertObj.DeletCrt(CertUpdateInfoList[i].strCert_SstpName, ref strError))
                        {
                            if (CertObj.AddCrt_LocalFile(strFullCertFilePath, ref strError))
                            {
                                
                                Console.WriteLine("인증서 등록성공: {0}", strFullCertFilePath);
                                // The downloaded file is removed only after a successful add; a
                                // failed add leaves it in the certificate folder.
                                File.Delete(strFullCertFilePath);
                                
                            }
                            else
                            {
                                Console.WriteLine("인증서 등록실패: {0}", strError);
                            }
                        }
                        else
                        {
                            if (CertObj.AddCrt_LocalFile(strFullCertFilePath, ref strError))
                            {
                                Console.WriteLine("인증서 등록성공: {0}", strFullCertFilePath);
                                File.Delete(strFullCertFilePath);
                            }
                            else
                            {
                                Console.WriteLine("인증서 등록실패: {0}", strError);
                            }
                        }
                    }

                    Console.Out.WriteLine("**********************************************");
                    Console.Out.WriteLine(">>>>>>>>>>인증서 업데이트 완료<<<<<<<<<<<<<<");
                    Console.Out.WriteLine("**********************************************");
                    // Reached only when the list was non-empty and the loop completed; an empty
                    // list or an exception reaching the outer catch sends no finish message.
                    CertUpdateFinishMsg_Sender();

                }
                
            }
            catch (System.Exception e)
            {
                // An unexpected error here ends the pass, leaving any remaining entries
                // unprocessed.
                Console.WriteLine(e.Message);
                Console.WriteLine("인증서 등록실패: {0}", e.Message);
            }
        }
    }
}
