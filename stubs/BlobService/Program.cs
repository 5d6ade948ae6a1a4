// A small stand-in for Azure Blob Storage, for trying and testing AzureBDL on this machine.
// It serves List Containers (GET /?comp=list) for one account, checks the SharedKey
// signature as the service does, and lists the subfolders of a root folder as containers.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;


namespace AzureBDL {
    class BlobService {

        static readonly String[] standardHeaders = { "Content-Encoding", "Content-Language", "Content-Length",
            "Content-MD5", "Content-Type", "Date", "If-Modified-Since", "If-Match", "If-None-Match",
            "If-Unmodified-Since", "Range" };

        //********************************************************
        //  メソッド名　：Main
        //  メソッド説明：List Containers 要求への応答
        //  引数　　　　：args ポート、アカウント名、アカウントキー、ルートフォルダ
        //********************************************************
        static void Main(String[] args) {
            String accountName = args[1];
            byte[] secretKey = Convert.FromBase64String(args[2]);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(String.Format("http://127.0.0.1:{0}/", args[0]));
            listener.Start();
            Console.WriteLine("BlobService listening on http://127.0.0.1:{0}/", args[0]);

            while (true) {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                // This stub checks the signature without looking at x-ms-date, so an old request
                // still passes. Azure Blob Storage rejects a request whose date is more than 15
                // minutes off.
                String expected = String.Format("SharedKey {0}:{1}", accountName,
                                                Convert.ToBase64String(HMACSHA256.HashData(secretKey, Encoding.UTF8.GetBytes(makeStringToSign(request, accountName)))));
                String body;
                if (request.Headers["Authorization"] != expected) {
                    context.Response.StatusCode = 403;
                    body = "<Error><Code>AuthenticationFailed</Code><Message>The signature or account is wrong.</Message></Error>";
                } else if (request.HttpMethod == "GET" && request.QueryString["comp"] == "list") {
                    // This stub ignores prefix, marker and maxresults and returns every folder in
                    // one response with an empty NextMarker. Azure Blob Storage filters and pages
                    // the list by those parameters.
                    body = new XElement("EnumerationResults",
                                        new XElement("Containers",
                                                     Directory.GetDirectories(args[3]).OrderBy(path => path, StringComparer.Ordinal).Select(path =>
                                                         new XElement("Container",
                                                                      new XElement("Name", Path.GetFileName(path)),
                                                                      new XElement("Properties",
                                                                                   new XElement("Last-Modified", Directory.GetLastWriteTimeUtc(path).ToString("R")))))),
                                        new XElement("NextMarker")).ToString(SaveOptions.DisableFormatting);
                } else {
                    context.Response.StatusCode = 400;
                    body = "<Error><Code>UnsupportedQueryParameter</Code></Error>";
                }
                byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentType = "application/xml";
                context.Response.OutputStream.Write(bodyBytes, 0, bodyBytes.Length);
                context.Response.Close();
            }
        }


        //********************************************************
        //  メソッド名　：makeStringToSign
        //  メソッド説明：受け取った要求から署名用文字列を再構成
        //  引数　　　　：request     要求
        //  　　　　　　　accountName アカウント名
        //  戻り値　　　：署名用文字列
        //********************************************************
        static String makeStringToSign(HttpListenerRequest request, String accountName) {
            StringBuilder stringToSign = new StringBuilder(request.HttpMethod + "\n");
            foreach (String header in standardHeaders) {
                stringToSign.Append(request.Headers[header] + "\n");
            }
            foreach (String header in request.Headers.AllKeys.Select(name => name.ToLowerInvariant())
                                                     .Where(name => name.StartsWith("x-ms-")).OrderBy(name => name, StringComparer.Ordinal)) {
                stringToSign.Append(header + ":" + request.Headers[header] + "\n");
            }
            stringToSign.Append("/" + accountName + request.Url.AbsolutePath);
            foreach (String name in request.QueryString.AllKeys.OrderBy(name => name, StringComparer.Ordinal)) {
                stringToSign.Append("\n" + name + ":" + request.QueryString[name]);
            }
            return stringToSign.ToString();
        }
    }
}
