/*
 * Wraps config.xml and stats.xml in the per-machine data folder, copying a default from the
 * application folder on first use. User and company values sit under a path keyed by Core's
 * session environment, then ID plus the API key with hyphens removed, then Companies and ID plus
 * the company id. Changes stay in memory until SaveSettings or SaveStats writes them back.
 */
using System;
using System.Linq;
using System.Resources;
using System.Xml.XPath;
using System.Net.Mail;
using System.Globalization;
using System.IO;

namespace Pelrivel
{
    public class Settings
    {
        public String CurrentCompany;
        public Core pelrivelCore = Core.Instance;
        public VAkos.Xmlconfig conf;
        public VAkos.Xmlconfig stats;

        /// <summary>
        /// Company-scoped instance. The parameterless constructor leaves CurrentCompany null, so
        /// only global and user-level lookups work on that one.
        /// </summary>
        public Settings(string coId)
        {
            CurrentCompany = coId;
            conf = new VAkos.Xmlconfig(GetConfigFilePath("config.xml"), true);
            stats = new VAkos.Xmlconfig(GetConfigFilePath("stats.xml"), true);
        }

        public Settings()
        {
            conf = new VAkos.Xmlconfig(GetConfigFilePath("config.xml"), true);
            stats = new VAkos.Xmlconfig(GetConfigFilePath("stats.xml"), true);
        }

        /// <summary>
        /// Tries an invariant-culture parse first, then the older dot-separated d.M.yyyy H.mm.ss
        /// form. Text matching neither, including empty text, returns null. NoCurrentDateDefault
        /// makes a time-only value take day 1 of year 1 instead of today's date.
        /// </summary>
        public DateTime? GetUserCompanyDateTime(string key)
        {
            DateTime result;
            string setting = GetUserCompanySetting(key).Value;

            var cultureInfo = CultureInfo.InvariantCulture;
            var dateTimeStyle = DateTimeStyles.NoCurrentDateDefault;

            if (!DateTime.TryParse(setting, cultureInfo, dateTimeStyle, out result))
            {
                // fallback for the old format "d.M.yyyy H.mm.ss"
                if (DateTime.TryParseExact(setting, "d.M.yyyy H.mm.ss", cultureInfo, dateTimeStyle, out result))
                {
                    return result;
                }
                return null;
            }

            return result;
        }

        /// <summary>
        /// The setter changes only the in-memory stats; SaveStats must be called to persist the
        /// value.
        /// </summary>
        public int CompanyInvoicesSent
        {
            get
            {
                try
                {
                    // Any parse failure or a missing value reads as 0.
                    return Convert.ToInt32(this.GetUserCompanyStat("InvoicesSent").Value);
                }
                catch (Exception)
                {
                    return 0;
                }
            }
            set
            {
                this.GetUserCompanyStat("InvoicesSent").Value = value.ToString();
            }
        }

        /// <summary>
        /// Always returns the data-folder path and creates that folder if needed. A missing file is
        /// copied from the application folder when a default exists there; otherwise the returned
        /// path names a file that does not exist yet.
        /// </summary>
        public string GetConfigFilePath(string fileName)
        {
            // return config file path for given configuration file
            string path = Path.Combine(Constants.APP_DATA_DIR, fileName);
            if (File.Exists(path))
            {
                return path;
            }
            if (!Directory.Exists(Constants.APP_DATA_DIR))
            {
                Directory.CreateDirectory(Constants.APP_DATA_DIR);
            }
            string defaultPath = Path.Combine(Constants.APP_PATH, fileName);
            if (File.Exists(defaultPath))
            {
                // Copy default configuration file to ProgramData
                File.Copy(defaultPath, path);
                return path;
            }
            return path;
        }

        public void SaveSettings()
        {
            conf.Save(this.GetConfigFilePath("config.xml"));
        }

        public void SaveStats()
        {
            stats.Save(this.GetConfigFilePath("stats.xml"));
        }

        public VAkos.ConfigSetting GetUserStat(string setting)
        {
            // Example: an API key of ab-12 selects the node IDab12 under the SessionEnv node.
            return stats.Settings[pelrivelCore.SessionEnv]["ID" + pelrivelCore.SessionApiKey.Replace("-", "")][setting];
        }

        public VAkos.ConfigSetting GetUserSetting(string setting)
        {
           return conf.Settings[pelrivelCore.SessionEnv]["ID" + pelrivelCore.SessionApiKey.Replace("-", "")][setting];
        }

        /// <summary>
        /// Throws NoCompanySelectedException before touching the config when no company id is set.
        /// Otherwise it goes two levels deeper, under Companies and then the company's ID node.
        /// </summary>
        public VAkos.ConfigSetting GetUserCompanySetting(string setting)
        {
            if (string.IsNullOrEmpty(this.CurrentCompany))
            {
                throw new NoCompanySelectedException();
            }
            return conf.Settings[pelrivelCore.SessionEnv]["ID" + pelrivelCore.SessionApiKey.Replace("-", "")]["Companies"]["ID" + this.CurrentCompany.Replace("-", "")][setting];
        }

        public VAkos.ConfigSetting GetUserCompanyStat(string setting)
        {
            if (string.IsNullOrEmpty(this.CurrentCompany))
            {
                throw new NoCompanySelectedException();
            }
            return stats.Settings[pelrivelCore.SessionEnv]["ID" + pelrivelCore.SessionApiKey.Replace("-", "")]["Companies"]["ID" + this.CurrentCompany.Replace("-", "")][setting];
        }

        /// <summary>
        /// Only the server name is checked; port, credentials and addresses are read without checks
        /// when sending.
        /// </summary>
        public Boolean hasEmailSettings()
        { 
            // Try to find server from smtp section
            string server = conf.Settings["SMTP"]["Server"].Value;
            if (string.IsNullOrEmpty(server))
            {
                return false;
            }
            return true;
        }
    }
}
