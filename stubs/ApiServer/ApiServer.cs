// Stand-in for the invoicing service's SOAP API, which is outside and can't be had here. It answers
// server_time from its clock and stores each file of send_finvoice and send_file in a folder named
// after the company. Usage: ApiServer.exe [port] [folder]
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace ApiServer
{
    public class ApiServer
    {
        public static void Main(string[] args)
        {
            string url = "http://127.0.0.1:" + (args.Length > 0 ? args[0] : "8080") + "/api/";
            Start(url, args.Length > 1 ? args[1] : "received");
            Console.WriteLine("Listening on " + url);
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string url, string folder)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Answer(context, folder));
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Answer(HttpListenerContext context, string folder)
        {
            var request = new XmlDocument();
            request.Load(context.Request.InputStream);
            XmlElement call = (XmlElement)request.SelectSingleNode("/*[local-name()='Envelope']/*[local-name()='Body']/*");
            string result;
            if (call.LocalName == "server_time")
            {
                result = DateTime.Now.ToString("yyyyMMddHHmmss");
            }
            else
            {
                string company = Text(call, "company_uuid");
                XmlNodeList names = call.SelectNodes(".//*[local-name()='filename'] | .//*[local-name()='filenames']/*");
                XmlNodeList files = call.SelectNodes(".//*[local-name()='file'][text()] | .//*[local-name()='files']/*[text()]");
                string error = Text(call, "user_api_key") == "" ? "user_api_key is missing"
                    : company == "" ? "company_uuid is missing"
                    : names.Count == 0 || names.Count != files.Count ? "file content is missing"
                    : null;
                if (error == null)
                {
                    string dir = Directory.CreateDirectory(Path.Combine(folder, Path.GetFileName(company))).FullName;
                    for (int i = 0; i < names.Count; i++)
                    {
                        File.WriteAllBytes(Path.Combine(dir, Path.GetFileName(names[i].InnerText)), Convert.FromBase64String(files[i].InnerText));
                        Console.WriteLine("Received " + company + "/" + names[i].InnerText);
                    }
                }
                result = "<success>" + (error == null ? "true" : "false") + "</success><message>" + (error ?? "stored") + "</message>";
            }
            string answer = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                + String.Format("<{0}Response xmlns=\"{1}\"><{0}Result>{2}</{0}Result></{0}Response>", call.LocalName, call.NamespaceURI, result)
                + "</soap:Body></soap:Envelope>";
            byte[] body = Encoding.UTF8.GetBytes(answer);
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private static string Text(XmlElement call, string name)
        {
            XmlNode node = call.SelectSingleNode(".//*[local-name()='" + name + "']");
            return node == null ? "" : node.InnerText;
        }
    }
}
