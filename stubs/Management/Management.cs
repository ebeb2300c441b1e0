// Stand-in for WMI (System.Management), a Windows service that this machine lacks: it answers
// Win32_OperatingSystem from the running system and any other class with no objects.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class WqlObjectQuery
    {
        public string QueryString;

        public WqlObjectQuery(string query)
        {
            QueryString = query;
        }
    }

    public class ManagementObjectSearcher
    {
        private WqlObjectQuery query;

        public ManagementObjectSearcher(WqlObjectQuery query)
        {
            this.query = query;
        }

        public IEnumerable<Dictionary<string, object>> Get()
        {
            if (query.QueryString.Trim().EndsWith(" Win32_OperatingSystem", StringComparison.OrdinalIgnoreCase))
            {
                // WMI's "name" of the system is "caption|Windows folder|boot device".
                yield return new Dictionary<string, object> {
                    { "name", Environment.OSVersion.VersionString + "|" + Environment.SystemDirectory + "|" + Path.GetPathRoot(Environment.CurrentDirectory) }
                };
            }
        }
    }
}
