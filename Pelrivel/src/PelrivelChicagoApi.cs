using System.Web.Services;
using System.Web.Services.Protocols;

namespace Pelrivel.PelrivelChicagoApi
{
    /// <summary>
    /// Client proxy of the connector's SOAP web service; Url is set from Core.InitializeApiEndpoint.
    /// </summary>
    [WebServiceBinding(Name = "PelrivelBinding", Namespace = PelrivelService.NS)]
    public class PelrivelService : SoapHttpClientProtocol
    {
        public const string NS = "urn:pelrivel";

        /// <summary>
        /// The server's clock as yyyyMMddHHmmss.
        /// </summary>
        [SoapDocumentMethod(NS + "#server_time", RequestNamespace = NS, ResponseNamespace = NS)]
        public string server_time()
        {
            return (string)this.Invoke("server_time", new object[0])[0];
        }

        [SoapDocumentMethod(NS + "#send_finvoice", RequestNamespace = NS, ResponseNamespace = NS)]
        public ApiResponse send_finvoice(ApiKeys keys, FinvoiceTrx trx)
        {
            return (ApiResponse)this.Invoke("send_finvoice", new object[] { keys, trx })[0];
        }

        [SoapDocumentMethod(NS + "#send_file", RequestNamespace = NS, ResponseNamespace = NS)]
        public ApiResponse send_file(ApiKeys keys, FileAttachment file)
        {
            return (ApiResponse)this.Invoke("send_file", new object[] { keys, file })[0];
        }
    }

    public class ApiKeys
    {
        public string company_uuid;
        public string user_api_key;
    }

    /// <summary>
    /// A Finvoice transaction: the invoice file and its attachments, filenames[i] naming files[i].
    /// </summary>
    public class FinvoiceTrx
    {
        public string[] filenames;
        public byte[][] files;
    }

    public class FileAttachment
    {
        public string filename;
        public byte[] file;
    }

    /// <summary>
    /// The answer to a send: success, or the reason in message.
    /// </summary>
    public class ApiResponse
    {
        public bool success;
        public string message;
    }
}
