/*
 * Appends one timestamped line per call to CertAgent.log in the folder given at construction,
 * opening and closing the file each time. The lock belongs to the instance, so only callers
 * sharing one LogMaker are serialized.
 */
using System;
using System.IO;

namespace CertAgent
{
    /// <summary>
    /// 로그 파일 작성 (UI 스레드와 인증서 업데이트 스레드에서 호출)
    /// </summary>
    public class LogMaker
    {
        private readonly string strLogFile;
        private readonly object LogLock = new object();

        public LogMaker(string strLogFolder)
        {
            strLogFile = Path.Combine(strLogFolder, "CertAgent.log");
        }

        public void WriteLine(string strLog)
        {
            lock (LogLock)
            {
                File.AppendAllText(strLogFile, string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}{2}", DateTime.Now, strLog, Environment.NewLine));
            }
        }
    }
}
