/*
 * Holds process-wide names, file locations and invoice format lists as static fields. The static
 * initializers run top to bottom, so APP_PATH and VERBOSE_NAME are set before the fields built
 * from them.
 */
using System;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Reflection;

namespace Pelrivel
{
  public static class Constants
  {
    public static string VERBOSE_NAME = "Pelrivel Connector";
    public static string EVENTLOG_SOURCE = "PelrivelConnectorService";
    public static string EVENTLOG_LOG = "Pelrivel";
    public static string SERVICE_NAME = "PelrivelService";
    /// <summary>
    /// Directory of the running assembly; default config files and the executable that supplies
    /// VERSION are looked up here.
    /// </summary>
    public static string APP_PATH = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    /// <summary>
    /// Per-machine data folder under CommonApplicationData. It holds config.xml, stats.xml and the
    /// monthly log files.
    /// </summary>
    public static string APP_DATA_DIR = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), VERBOSE_NAME);
    public static string API_VERSION = "v1.0";
    /// <summary>
    /// Reads the file version from SelvaTec.exe beside this assembly; if that file is missing,
    /// loading this class throws.
    /// </summary>
    public static string VERSION = FileVersionInfo.GetVersionInfo(Path.Combine(APP_PATH, "SelvaTec.exe")).FileVersion;
    public static string CLIENT_NAME = "pelrivel_connector";
    public static string SUPPORT_EMAIL = "support@pelrivel.example";

    public static string[] INVOICE_FORMATS_DEFINE_FILE_ATTACHMENTS = { "teapps", "teapps30", "oio", "liinos", "finvoicevdc", "finvoicevdctiff", "siubl", "siubl12", "siubl20", "peppolbis20", "peppolbis30", "vismaubl", "vismaubl30" };
    public static string[] NON_FINVOICE_FORMATS = {
      "teapps", "teapps30", "oio", "ubl", "liinos", "vismaxml", "vismaxml60", "woodx", "ehf", "e2b", "svefaktura", "sedi", "siubl", "siubl12", "siubl20", "peppolbis20", "peppolbis30", "vismaubl", "vismaubl30"
    };
    public static string[] FINVOICE_RECEIVE_FORMATS = { "finvoice", "finvoice2", "finvoice30", "finvoicesoap", "finvoicevdc", "finvoicevdctiff" };
    /// <summary>
    /// Receive formats come first, then the non-Finvoice ones. Service_SendInvoice accepts a
    /// lowercased format from the general branch only if it appears in this array.
    /// </summary>
    public static string[] SUPPORTED_INVOICE_FORMATS = FINVOICE_RECEIVE_FORMATS.Concat(NON_FINVOICE_FORMATS).ToArray();
    public static string[] FINVOICE_SEND_FORMATS = { "finvoice", "finvoicemultiple" };
    /// <summary>
    /// Send-side counterpart: the two Finvoice send names plus every non-Finvoice format.
    /// </summary>
    public static string[] SUPPORTED_SEND_FORMATS = FINVOICE_SEND_FORMATS.Concat(NON_FINVOICE_FORMATS).ToArray();

    public static string CONNECTOR_VERSION_URL = "https://documentation.pelrivel.example/latest_connector_version";
    public static string CONNECTOR_DOWNLOAD_PAGE = "https://documentation.pelrivel.example/connector";
  }
}
