// Stands in for the licence activation service that 014_LicenseAgreement calls, which is not in
// the repo. It listens on this machine at the address LicenseAgreement.exe.config names and
// answers each SOAP Activate request with an ActivateResult that holds no Key and a Message
// saying the key was refused. It never hands out a key. Start it with `mono LicenseService.exe`
// (or LicenseService.exe on Windows); Ctrl+C stops it.
using System;
using System.Net;
using System.Text;
using System.Xml;

namespace LicenseService
{
    public static class Program
    {
        private const string Prefix = "http://localhost:8731/LicenseActivation/";
        private const string ServiceNamespace = "http://vendor.example/webservices";
        private const string Refusal = "The licence key was refused by the licence service.";

        public static void Main()
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(Prefix);
            listener.Start();
            Console.WriteLine("Licence service stand-in listening on " + Prefix + "Activation.asmx");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                XmlDocument request = new XmlDocument();
                request.Load(context.Request.InputStream);
                XmlNode key = request.GetElementsByTagName("SecureKey", ServiceNamespace)[0];
                XmlNode machine = request.GetElementsByTagName("MachineID", ServiceNamespace)[0];
                Console.WriteLine("Activate refused: key '" + (key == null ? "" : key.InnerText) + "', machine '" + (machine == null ? "" : machine.InnerText) + "'");

                string response =
                    "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                    "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" +
                    "<ActivateResponse xmlns=\"" + ServiceNamespace + "\"><ActivateResult>" +
                    "<Message>" + Refusal + "</Message>" +
                    "</ActivateResult></ActivateResponse>" +
                    "</s:Body></s:Envelope>";
                byte[] body = Encoding.UTF8.GetBytes(response);
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
