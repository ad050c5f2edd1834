// Stand-in for the Melmeto cloud signature service, its geo-locate service and Azure AD's OpenID configuration
// documents: one small HTTP server on 127.0.0.1 that answers from data.json.
//   GET  /openid/{domain}/.well-known/openid-configuration  the tenant's issuer and region; 400 with "error" for other domains
//   GET  /geolocate/{domain}, /geolocate-de/{domain}      {"Endpoint": this server}; 404 for other domains
//   POST /api/v1/signatures/get                           the sender's signatures, rendered from the tenant's templates
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Melmeto.StandIns
{
    internal static class SignatureService
    {
        public static void Run(int port, JObject data)
        {
            string address = $"http://127.0.0.1:{port}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(address);
            listener.Start();
            Console.WriteLine("Signature service stand-in listening on " + address);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context, data, address);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    Send(context.Response, HttpStatusCode.InternalServerError, new JObject { ["error"] = e.Message });
                }
            }
        }

        private static void Answer(HttpListenerContext context, JObject data, string address)
        {
            HttpListenerRequest request = context.Request;
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
            Console.WriteLine($"{request.HttpMethod} {request.Url.AbsolutePath}");
            JObject tenant = path.Length > 1 ? Program.FindTenant(data, Uri.UnescapeDataString(path[1])) : null;

            if (path.Length == 4 && path[0] == "openid" && path[2] == ".well-known" && path[3] == "openid-configuration")
            {
                // This document holds only issuer and tenant_region_scope, unlike Azure AD's
                // OpenID configuration, which also lists endpoints such as authorization_endpoint,
                // token_endpoint and jwks_uri.
                Send(context.Response, tenant == null ? HttpStatusCode.BadRequest : HttpStatusCode.OK, tenant == null
                    ? new JObject { ["error"] = "invalid_tenant", ["error_description"] = $"Tenant '{path[1]}' not found." }
                    : new JObject { ["issuer"] = $"https://sts.windows.net/{tenant["Id"]}/", ["tenant_region_scope"] = tenant["Region"] });
            }
            else if (path.Length == 2 && (path[0] == "geolocate" || path[0] == "geolocate-de"))
            {
                Send(context.Response, tenant == null ? HttpStatusCode.NotFound : HttpStatusCode.OK, tenant == null
                    ? null
                    : new JObject { ["Endpoint"] = address });
            }
            else if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/api/v1/signatures/get")
            {
                JObject signatureRequest;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    signatureRequest = JObject.Parse(reader.ReadToEnd());
                }

                string sender = (string)signatureRequest["Sender"];
                tenant = Program.FindTenant(data, sender);
                JObject user = tenant?["Users"].Cast<JObject>()
                    .FirstOrDefault(u => string.Equals((string)u["Email"], sender, StringComparison.OrdinalIgnoreCase));
                Send(context.Response, user == null ? HttpStatusCode.NotFound : HttpStatusCode.OK, user == null
                    ? null
                    : new JObject
                    {
                        ["Settings"] = tenant["Settings"],
                        ["Signatures"] = new JArray(tenant["Templates"].Select(t => Render((JObject)t, user, (string)tenant["Logo"]))),
                    });
            }
            else
            {
                Send(context.Response, HttpStatusCode.NotFound, null);
            }
        }

        /// <summary>A template with the user's own fields put in place of {FieldName}.</summary>
        private static JObject Render(JObject template, JObject user, string logo)
        {
            string html = (string)template["Html"];
            string text = (string)template["Text"];
            foreach (JProperty field in user.Properties())
            {
                html = html.Replace("{" + field.Name + "}", WebUtility.HtmlEncode((string)field.Value));
                text = text.Replace("{" + field.Name + "}", (string)field.Value);
            }

            return new JObject
            {
                ["Id"] = template["Id"],
                ["Name"] = template["Name"],
                ["ReadOnly"] = false,
                ["Bodies"] = new JArray(
                    new JObject { ["Content"] = html, ["ContentType"] = "text/html", ["Position"] = "Above" },
                    new JObject { ["Content"] = text, ["ContentType"] = "text/plain", ["Position"] = "Above" }),
                ["Attachments"] = html.Contains("cid:logo")
                    ? new JArray(new JObject
                    {
                        ["Content"] = logo, ["ContentType"] = "image/png", ["ContentId"] = "logo", ["Name"] = "logo.png", ["Inline"] = true,
                    })
                    : new JArray(),
            };
        }

        private static void Send(HttpListenerResponse response, HttpStatusCode status, JObject body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body?.ToString() ?? string.Empty);
            response.StatusCode = (int)status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
