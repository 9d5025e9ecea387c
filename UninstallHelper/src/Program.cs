/*
 * Ends every running process named adb whose executable path contains the folder this program runs
 * from, and silently ignores any error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace UninstallHelper
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                string cd = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                foreach (Process p in Process.GetProcesses())
                {
                    // Reading MainModule can throw for processes this one may not inspect, and
                    // because the try wraps the whole loop, one such throw stops the check of all
                    // later processes.
                    if (p.ProcessName.Equals("adb") && p.MainModule.FileName.Contains(cd))
                    {
                        p.Kill();
                    }
                }
            }
            catch(Exception)
            {

            }
        }
    }
}
