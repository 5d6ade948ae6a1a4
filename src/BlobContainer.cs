/*
 * Lists the blob container names of a storage account by sending a signed GET request with
 * comp=list to the Blob service REST API and collecting the Name elements of the XML reply.
 * getBlobContainerList builds the string to sign, has makeSignature produce an HMAC-SHA256 of it
 * keyed with the base64-decoded account key, sends the result in a SharedKey Authorization header,
 * and passes the response body to outputContainerList. Failures come back as null rather than as
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Net;
using System.IO;
using System.Xml.XPath;
using System.Xml;


namespace AzureBDL {
    class BlobContainer {

        //-------------------------
        //  コンストラクタ
        //-------------------------
        public BlobContainer() {
        }


        //********************************************************
        //  メソッド名　：getBlobContainerList
        //  メソッド説明：Blobコンテナリストの取得
        //  引数　　　　：accountName アカウント名
        //  　　　　　　　accountKey　アカウントキー
        //  戻り値　　　：Blobコンテナのリスト
        //********************************************************
        public String[] getBlobContainerList(String accountName, String accountKey) {
            try {
                // azureのrest apiで実行する情報
                String httpMethod = "GET";
                // The leading newline lets one value serve twice: with it, the canonicalized
                // resource becomes "/acct/\ncomp:list"; with it removed and ":" turned into "=",
                // the query string becomes "?comp=list".
                String uriComp = "\ncomp:list";
                String ApiVersion = "2013-08-15";
                // The same RFC 1123 timestamp goes into the signed string and into the x-ms-date
                // header, so both must come from this one value.
                String requestDateTime = DateTime.UtcNow.ToString("R");

                String canonicalizedHeaders = String.Format("x-ms-date:{0}\nx-ms-version:{1}", requestDateTime, ApiVersion);
                String canonicalizedResource = String.Format("/{0}/{1}", accountName, uriComp);
                // The twelve newlines after the method leave eleven empty standard header fields,
                // since this GET sends no body or conditional headers.
                String StringToSign = String.Format("{0}\n\n\n\n\n\n\n\n\n\n\n\n{1}\n{2}",
                                                                httpMethod, canonicalizedHeaders, canonicalizedResource);

                // An account key that is not valid base64 throws here, and the outer catch turns
                // that into a null result.
                byte[] secretKey = makeSecretKey(accountKey);
                String signature = makeSignature(secretKey, StringToSign);

                String urlValueString = "?" + uriComp.Substring(1).Replace("\n", "&").Replace(":", "=");
                // When the environment variable is set, the query string is appended to its value
                // as is, while the signed resource still names accountName.
                String url_str = (Environment.GetEnvironmentVariable("AZUREBDL_BLOB_ENDPOINT") ?? string.Format("https://{0}.blob.core.windows.net/", accountName)) + urlValueString;

                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url_str);
                httpWebRequest.Method = httpMethod;
                httpWebRequest.Headers.Add(String.Format("x-ms-date: {0}", requestDateTime));
                httpWebRequest.Headers.Add(String.Format("x-ms-version: {0}", ApiVersion));
                // If makeSignature failed, this header carries an empty signature after the colon.
                httpWebRequest.Headers.Add(String.Format("Authorization: SharedKey {0}:{1}", accountName, signature));

                // A non-success status makes GetResponse throw a WebException, which is caught
                // below and returns null.
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse()) {
                    using (Stream stream = httpWebResponse.GetResponseStream()) {
                        if (stream == null) {
                            throw new Exception();
                        }

                        
                        StreamReader objSr = new StreamReader(stream, System.Text.Encoding.GetEncoding("Shift_JIS"));
                        return outputContainerList(objSr.ReadToEnd());
                    }
                }
            } catch (WebException) {
                return null;
            } catch (Exception) {
                return null;
            }
        }


        //********************************************************
        //  メソッド名　：makeSecretKey
        //  メソッド説明：アカウントキーをbyte[]に変換
        //  引数　　　　：accountKey　アカウントキー
        //  戻り値　　　：Secret値
        //********************************************************
        private byte[] makeSecretKey(String accountKey) {
            return Convert.FromBase64String(accountKey);
        }


        //********************************************************
        //  メソッド名　：makeSignature
        //  メソッド説明：SharedKeyの作成
        //  引数　　　　：secretKey    Secret値
        //  　　　　　　　targetString 署名用文字列
        //  戻り値　　　：SharedKey
        //********************************************************
        private String makeSignature(byte[] secretKey, String targetString) {
            try {
                UTF8Encoding utf8Encode = new UTF8Encoding();
                byte[] targetByte = utf8Encode.GetBytes(targetString);

                // The key is the decoded account key, and the 32-byte hash is returned as base64
                // for the Authorization header.
                HMACSHA256 hmac = new HMACSHA256(secretKey);
                byte[] hashBytes = hmac.ComputeHash(targetByte);
                return Convert.ToBase64String(hashBytes);
            } catch (Exception) {
                // Any failure yields an empty string instead of an exception.
                return String.Empty;
            }
        }


        //********************************************************
        //  メソッド名　：outputContainerList
        //  メソッド説明：コンテナリストの作成
        //  引数　　　　：xml コンテナリスト入りxml
        //  戻り値　　　：コンテナリスト
        //********************************************************
        private String[] outputContainerList(String xml) {
            List<String> container = new List<String>();

            // Every element named Name at any depth is collected in document order, so an account
            // with no containers gives an empty array.
            using (XmlReader xreader = XmlReader.Create(new StringReader(xml))) {
                while (xreader.Read()) {
                    if (xreader.NodeType == XmlNodeType.Element) {
                        switch (xreader.LocalName) {
                            case "Name":
                                container.Add(xreader.ReadString());
                                break;
                        }
                    }
                }
            }

            return container.ToArray();
        }
    }
}
