/*
 * Looks up a WMI class named at construction and returns the first instance's name property, cut
 * at the first '|'. No instance, or any error, gives an empty string.
 */
using System;
using System.Management;

namespace Pelrivel
{
    public class ConfigurationInformation
    {
        private string _configSetting;

        public ConfigurationInformation(string configurationSetting)
        {
            _configSetting = configurationSetting;
        } 

        public string GetValue()
        { 
            var query = new ManagementObjectSearcher(new WqlObjectQuery("select * from " + _configSetting));
            try
            {
                foreach (var mo in query.Get())
                {
                    return mo["name"].ToString().Split('|')[0];
                }
            }
            catch (Exception)
            {}
            return "";
        }
    }
}
