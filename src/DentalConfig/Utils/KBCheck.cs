using System;
using System.Management;

namespace DentalConfig.Utils
{
    public class KBCheck
    {
        /// <summary>
        /// Returns true only when a Win32_QuickFixEngineering entry has a HotFixID exactly equal to
        /// id, compared case-sensitively; a null id returns false without running the query.
        /// </summary>
        public static bool IsKBInstalled(String id)
        {
            if (id is null)
                return false;
            
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from Win32_QuickFixEngineering");

            foreach (ManagementObject obj in searcher.Get())
            {
                if (id.Equals(obj["HotFixID"]))
                    return true;
            }
            return false;
        }
    }
}
