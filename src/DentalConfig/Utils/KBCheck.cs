/*
 * Reports whether a Windows update is installed by querying WMI Win32_QuickFixEngineering and
 * comparing each HotFixID with the given ID as an exact, case-sensitive string; a null ID returns
 * false.
 */
using System;
using System.Management;

namespace DentalConfig.Utils
{
    public class KBCheck
    {
        public static bool IsKBInstalled(String id)
        {
            if (id is null)
                return false;
            
            using ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from Win32_QuickFixEngineering");
            using ManagementObjectCollection results = searcher.Get();

            foreach (ManagementObject obj in results)
            {
                if (id.Equals(obj["HotFixID"]))
                    return true;
            }
            return false;
        }
    }
}
