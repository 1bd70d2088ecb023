/*
 * Adds an inbound allow rule for one program to the Windows firewall by running netsh with no
 * window, waiting for it to exit, and returning true only when it exits with code 0.
 */
using System;
using System.Diagnostics;

namespace CertAgent
{
    /// <summary>
    /// Windows 방화벽 예외 프로그램 등록 (netsh advfirewall)
    /// </summary>
    public static class Firewall
    {
        public static bool AddAuthorizeProgram(string strName, string strPath)
        {
            ProcessStartInfo info = new ProcessStartInfo("netsh",
                string.Format("advfirewall firewall add rule name=\"{0}\" dir=in action=allow program=\"{1}\" enable=yes", strName, strPath));
            info.UseShellExecute = false;
            info.CreateNoWindow = true;

            try
            {
                using (Process proc = Process.Start(info))
                {
                    proc.WaitForExit();
                    return proc.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                // A failure to start netsh, for example when it is not on PATH, prints the message
                // and returns false instead of throwing.
                Console.WriteLine(ex.Message);
                return false;
            }
        }
    }
}
