/*
 * Wraps a REST signing service: a sign request is created by uploading a PDF file, signers are
 * then added to it, and finally it is sent. AddSignRequest returns the key that AddSigner and
 * SendSignRequest put into their request paths. Every call goes through Request or Upload into
 * ExecuteRequest, which sends a POST with basic authentication and turns the JSON reply into
 * nested dictionaries. Settings come from app settings on each access, and some can be overridden
 * per administration and user in the current user's registry.
 */
namespace Stiply
{
    using PdfImage.Helpers;
    using RestSharp;
    using RestSharp.Authenticators;
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Linq;
    using System.Web.Script.Serialization;

    public class Stiply
    {
        /// <summary>
        /// Holds the term given to the constructor or setter; while it is null or empty,
        /// SignRequestTerm falls back to settings.
        /// </summary>
        string _signRequestTerm = string.Empty;
        /// <summary>
        /// The administration number and user name choose the registry key read by
        /// GetRegistryValue.
        /// </summary>
        public Stiply(bool debug, int koconAdministration, string koconUsername, string term)
        {
            Debug = debug;
            KoconAdministration = koconAdministration;
            KoconUsername = koconUsername;
            SignRequestTerm = term;
        }

        public int KoconAdministration { get; private set; }
        public string KoconUsername { get; private set; }

        public string EndPoint { get { return ConfigurationManager.AppSettings["EndPoint"]; } }

        public string User { get { return ConfigurationManager.AppSettings["UserName"]; } }

        /// <summary>
        /// True only when the OrganisationOrder setting is exactly "first", compared
        /// case-sensitively; a missing setting or any other value gives false.
        /// </summary>
        public bool SendOrganisationFirst
        {
            get
            {
                if (ConfigurationManager.AppSettings["OrganisationOrder"] == null)
                    return false;

                return ConfigurationManager.AppSettings["OrganisationOrder"].Equals("first");
            }
        }

        public bool SendOrganisationLast { get { return !SendOrganisationFirst; } }

        /// <summary>
        /// Falls back to the UserName setting when OrganisationMail is missing or empty.
        /// </summary>
        public string OrganisationMail
        {
            get
            {
                string value = ConfigurationManager.AppSettings["OrganisationMail"];
                if (string.IsNullOrEmpty(value))
                    value = User;

                return value;
            }
        }

        string Password { get { return ConfigurationManager.AppSettings["Password"]; } }

        /// <summary>
        /// The registry value wins over the app setting; each "|" becomes an HTML line break, so
        /// "Hi|Bye" becomes "Hi&lt;br&gt;Bye".
        /// </summary>
        public string SignRequestMessage
        {
            get
            {
                string value = GetRegistryValue<string>("SignRequestMessage", ConfigurationManager.AppSettings["SignRequestMessage"]);
                if (value == null)
                    return string.Empty;

                return value.Replace("|", "<br>");
            }
        }

        /// <summary>
        /// Lookup order when no explicit term is set: registry value, then the SignRequestTerm app
        /// setting, then the literal "2w". The registry is read again on every get.
        /// </summary>
        public string SignRequestTerm
        {
            get
            {
                if (string.IsNullOrEmpty(_signRequestTerm))
                {
                    string value = ConfigurationManager.AppSettings["SignRequestTerm"];
                    if (string.IsNullOrEmpty(value))
                        value = "2w";
                    return GetRegistryValue<string>("SignRequestTerm", value);
                }
                return _signRequestTerm;
            }
            set
            {
                _signRequestTerm = value;
            }
        }

        public bool Debug { get; set; }
        void Log(string message)
        {
            if (Debug)
                Console.WriteLine(message);
        }

        /// <summary>
        /// The stored registry value is cast straight to T, so its type must match T.
        /// </summary>
        public T GetRegistryValue<T>(string value, T defaultValue = default(T))
        {
            // The administration number is padded to three digits, so 7 becomes "007". The user
            // name is cut to at most 20 characters and then trimmed, and it must not be null.
            string registry = $@"HKEY_CURRENT_USER\Software\PELSATO\Kinder Opvang Control\{KoconAdministration:D3}\{KoconUsername.Substring(0, Math.Min(KoconUsername.Length, 20)).Trim()}\Opties\Stiply\";

            Log(registry);

            // Registry.GetValue returns defaultValue when the value name is absent, but null when
            // the key itself does not exist, so null falls back to defaultValue too.
            return (T)(Microsoft.Win32.Registry.GetValue(registry, value, defaultValue) ?? defaultValue);
        }

        /// <summary>
        /// Returns the deserialized reply: a JSON object becomes a dictionary indexed by key. It
        /// throws on transport errors and on a status_code other than 200.
        /// </summary>
        object ExecuteRequest(RestRequest request)
        {
            RestClient client = new RestClient(EndPoint);
            client.Authenticator = new HttpBasicAuthenticator(User, Password);
            // This sets the protocol for the whole process, not just this client, before every
            // call.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            IRestResponse response = client.Execute(request);
            Log("Status: " + response.ResponseStatus.ToString());
            if (response.ErrorException != null)
                Log("Exception: " + response.ErrorException.Message);
            Log(response.Content);

            // A request that got no response (no connection, timeout) is a failure.
            if (response.ErrorException != null)
                throw response.ErrorException;

            JavaScriptSerializer js = new JavaScriptSerializer();

            // Members of dynamic result are resolved at run time, so a reply that is not a JSON
            // object makes the indexing below throw, and that exception is caught.
            dynamic result = js.Deserialize<object>(response.Content);

            int statusCode;

            // status_code may come back as a number or a string such as "404", which parses to
            // 404. A missing key or an unparsable string is treated as 200.
            try
            {
                dynamic code = result["status_code"];
                if (code is string)
                    statusCode = int.Parse(code);
                else
                    statusCode = code;
            }
            catch (Exception)
            {
                statusCode = 200;
            }



            // This line is always written to the console, unlike Log, which writes only in Debug
            // mode.
            if (statusCode != 200)
            {
                Console.WriteLine("Error occured: " + statusCode);

                throw new StiplyException(result["message"]);
            }

            return result;
        }

        /// <summary>
        /// The data is sent as a raw JSON body and is left out when empty.
        /// </summary>
        object Request(string method, string uri, string data)
        {
            RestRequest request = new RestRequest(uri, Method.POST);

            if (!string.IsNullOrEmpty(data))
                request.AddParameter("application/json", data, ParameterType.RequestBody);

            return ExecuteRequest(request);
        }

        /// <summary>
        /// Each dictionary entry becomes a form parameter next to the file part named "file".
        /// </summary>
        object Upload(string method, string uri, string fileName, Dictionary<string, string> data)
        {
            RestRequest request = new RestRequest(uri, Method.POST);

            foreach (KeyValuePair<string, string> d in data)
                request.AddParameter(d.Key, d.Value);

            // fileName is a path to a file on disk; its contents are uploaded as a PDF.
            request.AddFile("file", fileName, "application/pdf");

            return ExecuteRequest(request);
        }

        public string Ping(string message)
        {
            JavaScriptSerializer js = new JavaScriptSerializer();

            string requestJson = js.Serialize(new
            {
                message = message
            });

            dynamic result = Request("POST", "/actions/ping", requestJson);
            return result["ping_value"];
        }

        /// <summary>
        /// document is a local file path. Term and message are taken from the current settings. The
        /// returned key identifies the sign request for later calls.
        /// </summary>
        public string AddSignRequest(string document, string documentName, string comment)
        {
            dynamic result = Upload("POST", "/sign_requests", document, new Dictionary<string, string>
            {
                { "term", SignRequestTerm },
                { "message", SignRequestMessage },
                { "comment", comment },
                { "doc_name", documentName }
            });

            return result["data"]["sign_request"]["key"];
        }

        /// <summary>
        /// Replaces only the first match, so ("a-b-c", "-", "+") gives "a+b-c". An empty search
        /// matches at 0, which prepends replace.
        /// </summary>
        public string ReplaceFirst(string text, string search, string replace)
        {
            int pos = text.IndexOf(search);
            if (pos < 0)
            {
                return text;
            }
            return text.Substring(0, pos) + replace + text.Substring(pos + search.Length);
        }

        /// <summary>
        /// Returns an empty string and sends nothing when email is empty; otherwise it returns the
        /// created_at value from the reply.
        /// </summary>
        public string AddSigner(string key, string email, string name, TextExtractor textExtractor = null, char index = '1', string debtorCode = null)
        {
            if (string.IsNullOrEmpty(email))
                return "";

            List<Field> fields = new List<Field>();

            if (textExtractor != null)
            {
                // Checks text field slots 1 to 15 for this signer index and adds a Field named by
                // TextExtractor for each one that exists.
                for (int i = 1; i <= 15; i++)
                {
                    if (textExtractor.HasTextfield(index, i))
                    {
                        fields.Add(new Field
                        {
                            name = TextExtractor.FieldNameTextField(index, i)
                        });
                    }
                }
            }

            string requestJson;

            // Four payload shapes: fields is included only when at least one was found, and the
            // emandate signer_id only when a debtor code is given. The anonymous type's member
            // names become the JSON keys.
            if (fields.Count == 0)
            {
                if (!string.IsNullOrEmpty(debtorCode))
                {
                    requestJson = new JavaScriptSerializer().Serialize(new
                    {
                        email,
                        roles = new[] {
                            new
                            {
                                name
                            }
                        },
                        signer_id_type = "emandate",
                        signer_id = new
                        {
                            type = "core",
                            pattern = "rcur",
                            code = debtorCode
                        }
                    });
                }
                else
                {
                    requestJson = new JavaScriptSerializer().Serialize(new
                    {
                        email,
                        roles = new[] {
                            new
                            {
                                name
                            }
                        }
                    });
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(debtorCode))
                {
                    requestJson = new JavaScriptSerializer().Serialize(new
                    {
                        email,
                        roles = new[] {
                            new
                            {
                                name
                            }
                        },
                        fields,
                        signer_id_type = "emandate",
                        signer_id = new
                        {
                            type = "core",
                            pattern = "rcur",
                            code = debtorCode
                        }
                    });
                }
                else
                {
                    requestJson = new JavaScriptSerializer().Serialize(new
                    {
                        email,
                        roles = new[] {
                            new
                            {
                                name
                            }
                        },
                        fields
                    });
                }
            }

            // key must be the one returned by AddSignRequest.
            dynamic result = Request("POST", $"/sign_requests/{key}/signers", requestJson);

            return result["data"]["created_at"];
        }

        /// <summary>
        /// Sends with an empty body, so only the key in the path identifies the request; the key is
        /// read back from the reply.
        /// </summary>
        public string SendSignRequest(string key)
        {
            dynamic result = Request("POST", $"/sign_requests/{key}/actions/send", string.Empty);

            return result["data"]["sign_request"]["key"];
        }
    }
}
