// STAND-IN, not the real forms API: a small HTTPS server on 127.0.0.1 for one forms API server (prod or
// dev). It issues bearer tokens for a jwt-bearer grant whose HS256 JWT it verifies with the server's
// client key and secret, serves records from its data folder (records/<id>.json) to holders of a token
// it issued, and serves the files under the shared images folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace StandIns
{
    public class FormsApiStandIn
    {
        readonly string baseUrl;
        readonly string clientKey;
        readonly string clientSecret;
        readonly string recordsFolder;
        readonly string imagesFolder;
        readonly X509Certificate2 certificate;
        readonly Dictionary<string, DateTime> tokens = new Dictionary<string, DateTime>();

        public FormsApiStandIn(string baseUrl, string clientKey, string clientSecret, string recordsFolder, string imagesFolder, X509Certificate2 certificate)
        {
            this.baseUrl = baseUrl;
            this.clientKey = clientKey;
            this.clientSecret = clientSecret;
            this.recordsFolder = recordsFolder;
            this.imagesFolder = imagesFolder;
            this.certificate = certificate;
        }

        public void Serve(TcpClient client)
        {
            try
            {
                using (SslStream stream = new SslStream(client.GetStream()))
                {
                    stream.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    string head = "";
                    while (!head.EndsWith("\r\n\r\n"))
                    {
                        int b = stream.ReadByte();
                        if (b < 0)
                        {
                            return;
                        }
                        head += (char)b;
                    }
                    string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    Dictionary<string, string> headers = lines.Skip(1).Where(l => l.Contains(":"))
                        .ToDictionary(l => l.Substring(0, l.IndexOf(':')).Trim().ToLowerInvariant(), l => l.Substring(l.IndexOf(':') + 1).Trim());
                    string value;
                    if (headers.TryGetValue("expect", out value) && value.ToLowerInvariant() == "100-continue")
                    {
                        byte[] proceed = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                        stream.Write(proceed, 0, proceed.Length);
                    }
                    // Only a Content-Length body is read: a chunked request body comes through
                    // empty here and its bytes stay unread, where an HTTP/1.1 server decodes
                    // chunked bodies.
                    byte[] body = new byte[headers.TryGetValue("content-length", out value) ? int.Parse(value) : 0];
                    for (int read = 0, n; read < body.Length; read += n)
                    {
                        n = stream.Read(body, read, body.Length - read);
                        if (n == 0)
                        {
                            return;
                        }
                    }
                    string[] request = lines[0].Split(' ');
                    string authorization;
                    headers.TryGetValue("authorization", out authorization);
                    Respond(stream, Handle(request[0], Uri.UnescapeDataString(request[1].Split('?')[0]), authorization, Encoding.UTF8.GetString(body)));
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("forms API stand-in: " + ex.Message);
            }
            finally
            {
                client.Close();
            }
        }

        Tuple<int, string, byte[]> Handle(string method, string path, string authorization, string body)
        {
            if (method == "POST" && path == "/exzact/api/oauth/token")
            {
                Dictionary<string, string> form = body.Split('&').Where(p => p.Contains("="))
                    .ToDictionary(p => Uri.UnescapeDataString(p.Substring(0, p.IndexOf('=')).Replace('+', ' ')), p => Uri.UnescapeDataString(p.Substring(p.IndexOf('=') + 1).Replace('+', ' ')));
                string assertion;
                if (form.ContainsKey("grant_type") && form["grant_type"] == "urn:ietf:params:oauth:grant-type:jwt-bearer"
                    && form.TryGetValue("assertion", out assertion) && IsValid(assertion))
                {
                    string token = Guid.NewGuid().ToString("N");
                    lock (tokens)
                    {
                        tokens[token] = DateTime.UtcNow.AddHours(1);
                    }
                    return Json(200, "{\"access_token\":\"" + token + "\",\"token_type\":\"bearer\"}");
                }
                return Json(401, "{\"error\":\"invalid_grant\"}");
            }

            Match record = Regex.Match(path, "^/exzact/api/v60/profiles/[0-9]+/pages/[0-9]+/records/([0-9]+)$");
            if (method == "GET" && record.Success)
            {
                DateTime expiry;
                bool known;
                lock (tokens)
                {
                    known = authorization != null && authorization.StartsWith("Bearer ")
                        && tokens.TryGetValue(authorization.Substring(7).Trim(), out expiry) && expiry > DateTime.UtcNow;
                }
                if (!known)
                {
                    return Json(401, "{\"error\":\"invalid_token\"}");
                }
                string file = Path.Combine(recordsFolder, record.Groups[1].Value + ".json");
                return File.Exists(file) ? Json(200, File.ReadAllText(file)) : Json(404, "{\"error\":\"record not found\"}");
            }

            string image = Path.Combine(imagesFolder, Path.GetFileName(path));
            if (method == "GET" && path.StartsWith("/images/") && File.Exists(image))
            {
                return Tuple.Create(200, "image/jpeg", File.ReadAllBytes(image));
            }
            return Json(404, "{\"error\":\"not found\"}");
        }

        /// <summary>
        /// Checks an HS256 JWT: signature over the text as sent, with this server's secret; iss is the
        /// client key; aud is this server's token URL; exp has not passed. Segments are base64url with
        /// no '=' padding (RFC 7515).
        /// </summary>
        bool IsValid(string jwt)
        {
            string[] parts = jwt.Split('.');
            if (parts.Length != 3 || jwt.Contains("="))
            {
                return false;
            }
            try
            {
                JavaScriptSerializer json = new JavaScriptSerializer();
                Dictionary<string, object> header = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(FromBase64URL(parts[0])));
                Dictionary<string, object> claims = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(FromBase64URL(parts[1])));
                byte[] signature = new HMACSHA256(Encoding.UTF8.GetBytes(clientSecret)).ComputeHash(Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]));
                long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
                return signature.SequenceEqual(FromBase64URL(parts[2]))
                    && Convert.ToString(header["alg"]) == "HS256"
                    && Convert.ToString(claims["iss"]) == clientKey
                    && Convert.ToString(claims["aud"]) == "https://" + baseUrl + "/exzact/api/oauth/token"
                    && Convert.ToInt64(claims["exp"]) > now;
            }
            catch (Exception)
            {
                return false;
            }
        }

        static byte[] FromBase64URL(string text)
        {
            text = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
        }

        static Tuple<int, string, byte[]> Json(int status, string body)
        {
            return Tuple.Create(status, "application/json", Encoding.UTF8.GetBytes(body));
        }

        static void Respond(Stream stream, Tuple<int, string, byte[]> response)
        {
            string reason = response.Item1 == 200 ? "OK" : response.Item1 == 401 ? "Unauthorized" : "Not Found";
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + response.Item1 + " " + reason + "\r\nContent-Type: " + response.Item2
                + "\r\nContent-Length: " + response.Item3.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(response.Item3, 0, response.Item3.Length);
            stream.Flush();
        }
    }
}
