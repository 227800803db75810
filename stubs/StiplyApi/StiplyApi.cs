// Stand-in for the e-signature REST API that src/Stiply/Stiply.cs talks to, which can't be reached
// from this machine. It keeps sign requests in memory and serves the four calls the program makes:
// the ping, a new sign request with its PDF, a signer for it, and the send.
namespace StiplyApi
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Threading;
    using System.Web.Script.Serialization;

    public class SignRequest
    {
        public string DocName;
        public string Term;
        public string Message;
        public string Comment;
        public int FileSize;
        public List<Dictionary<string, object>> Signers = new List<Dictionary<string, object>>();
        public bool Sent;
    }

    public class StiplyApiServer
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _basePath;
        private readonly string _authorization;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        public readonly Dictionary<string, SignRequest> SignRequests = new Dictionary<string, SignRequest>();

        public StiplyApiServer(string endPoint, string user, string password)
        {
            if (!endPoint.EndsWith("/"))
                endPoint += "/";
            _listener.Prefixes.Add(endPoint);
            _basePath = new Uri(endPoint).AbsolutePath;
            _authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                Dictionary<string, object> answer;
                try
                {
                    answer = Handle(context.Request);
                }
                catch (Exception e)
                {
                    answer = Refuse(400, e.Message);
                }

                byte[] body = Encoding.UTF8.GetBytes(_json.Serialize(answer));
                context.Response.StatusCode = (int)answer["status_code"];
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private Dictionary<string, object> Handle(HttpListenerRequest request)
        {
            if (request.Headers["Authorization"] != _authorization)
                return Refuse(401, "Gebruikersnaam of wachtwoord onjuist");

            byte[] body;
            using (var memory = new MemoryStream())
            {
                request.InputStream.CopyTo(memory);
                body = memory.ToArray();
            }

            string[] path = request.Url.AbsolutePath.Substring(_basePath.Length).Trim('/').Split('/');
            if (path.SequenceEqual(new[] { "actions", "ping" }))
            {
                var ping = _json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body));
                Console.WriteLine("ping: " + ping["message"]);
                return Answer(new Dictionary<string, object> { { "ping_value", ping["message"] } });
            }
            if (path.SequenceEqual(new[] { "sign_requests" }))
                return AddSignRequest(request.ContentType, body);

            SignRequest signRequest;
            if (path.Length < 3 || path[0] != "sign_requests")
                return Refuse(404, "Onbekende aanroep: " + request.Url.AbsolutePath);
            if (!SignRequests.TryGetValue(path[1], out signRequest))
                return Refuse(404, "Onbekend ondertekenverzoek: " + path[1]);
            if (path.Length == 3 && path[2] == "signers")
                return AddSigner(path[1], signRequest, Encoding.UTF8.GetString(body));
            if (path.Length == 4 && path[2] == "actions" && path[3] == "send")
            {
                if (signRequest.Signers.Count == 0)
                    return Refuse(422, "Ondertekenverzoek " + path[1] + " heeft geen ondertekenaars");
                signRequest.Sent = true;
                Console.WriteLine("verzonden: " + path[1]);
                return Answer(new Dictionary<string, object> { { "data", SignRequestData(path[1]) } });
            }
            return Refuse(404, "Onbekende aanroep: " + request.Url.AbsolutePath);
        }

        private Dictionary<string, object> AddSignRequest(string contentType, byte[] body)
        {
            // The form's parts, read byte for byte as Latin-1 so that the file keeps its size.
            var fields = new Dictionary<string, string>();
            string boundary = contentType.Split(new[] { "boundary=" }, StringSplitOptions.None).Last().Trim('"');
            foreach (string part in Latin1.GetString(body).Split(new[] { "--" + boundary }, StringSplitOptions.None))
            {
                int headerEnd = part.IndexOf("\r\n\r\n");
                int nameStart = part.IndexOf("name=\"");
                if (headerEnd < 0 || nameStart < 0 || nameStart > headerEnd)
                    continue;
                nameStart += "name=\"".Length;
                string name = part.Substring(nameStart, part.IndexOf('"', nameStart) - nameStart);
                string value = part.Substring(headerEnd + 4);
                if (value.EndsWith("\r\n"))
                    value = value.Substring(0, value.Length - 2);
                fields[name] = name == "file" ? value : Encoding.UTF8.GetString(Latin1.GetBytes(value));
            }

            Func<string, string> field = name => fields.ContainsKey(name) ? fields[name] : null;
            if (field("file") == null || string.IsNullOrEmpty(field("doc_name")))
                return Refuse(422, "Een ondertekenverzoek heeft een bestand en een doc_name nodig");

            var signRequest = new SignRequest
            {
                DocName = fields["doc_name"],
                Term = field("term"),
                Message = field("message"),
                Comment = field("comment"),
                FileSize = fields["file"].Length
            };
            string key = Guid.NewGuid().ToString("N");
            SignRequests.Add(key, signRequest);
            Console.WriteLine("ondertekenverzoek " + key + ": doc_name=" + signRequest.DocName + ", term=" + signRequest.Term
                + ", message=" + signRequest.Message + ", comment=" + signRequest.Comment + ", bestand=" + signRequest.FileSize + " bytes");
            return Answer(new Dictionary<string, object> { { "data", SignRequestData(key) } });
        }

        private Dictionary<string, object> AddSigner(string key, SignRequest signRequest, string body)
        {
            var signer = _json.Deserialize<Dictionary<string, object>>(body);
            if (!signer.ContainsKey("email") || string.IsNullOrEmpty(signer["email"] as string))
                return Refuse(422, "Een ondertekenaar heeft een e-mailadres nodig");
            signRequest.Signers.Add(signer);

            string line = "ondertekenaar voor " + key + ": " + signer["email"] + ", rol " + string.Join(", ", Names(signer, "roles"));
            if (signer.ContainsKey("fields"))
                line += ", velden " + string.Join(", ", Names(signer, "fields"));
            if (signer.ContainsKey("signer_id"))
                line += ", debiteurcode " + ((Dictionary<string, object>)signer["signer_id"])["code"];
            Console.WriteLine(line);
            return Answer(new Dictionary<string, object>
            {
                { "data", new Dictionary<string, object> { { "created_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") } } }
            });
        }

        /// <summary>
        /// The names in a signer's "roles" or "fields"; none where the signer has no such list.
        /// </summary>
        public static IEnumerable<object> Names(Dictionary<string, object> signer, string list)
        {
            if (!signer.ContainsKey(list))
                return new object[0];
            return ((System.Collections.ArrayList)signer[list]).Cast<Dictionary<string, object>>().Select(item => item["name"]);
        }

        private static Dictionary<string, object> SignRequestData(string key)
        {
            return new Dictionary<string, object> { { "sign_request", new Dictionary<string, object> { { "key", key } } } };
        }

        private static Dictionary<string, object> Answer(Dictionary<string, object> answer)
        {
            answer["status_code"] = 200;
            return answer;
        }

        private static Dictionary<string, object> Refuse(int statusCode, string message)
        {
            Console.WriteLine("geweigerd (" + statusCode + "): " + message);
            return new Dictionary<string, object> { { "status_code", statusCode }, { "message", message } };
        }

        /// <summary>
        /// StiplyApi.exe endpoint username password: serves until the process is ended.
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("Gebruik: StiplyApi.exe <endpoint> <gebruikersnaam> <wachtwoord>");
                return;
            }
            new StiplyApiServer(args[0], args[1], args[2]).Start();
            Console.WriteLine("Luistert op " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
