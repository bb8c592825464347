// Stand-in for the Salesforce server, which is not to be had here: serves the OAuth username-password
// sign-in and the REST calls that the connector makes (SOQL query, describe global, describe, create,
// update) on 127.0.0.1, from an in-memory org loaded from org.json beside it.
// Usage: SalesforceServer <port>
namespace SalesforceServer
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Web;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            new OrgServer(Path.Combine(AppContext.BaseDirectory, "org.json"), port).Start();
            // Unlike Salesforce, which is reached over HTTPS, this serves plain HTTP on the
            // loopback address only, and changes are kept in memory: created and updated records
            // are never written back to org.json.
            Console.WriteLine("Salesforce server stand-in listening on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }

    /// <summary>An error answered as Salesforce answers it.</summary>
    public class SalesforceError : Exception
    {
        public SalesforceError(int status, string errorCode, string message) : base(message)
        {
            Status = status;
            ErrorCode = errorCode;
        }

        public int Status { get; }
        public string ErrorCode { get; }
    }

    public class OrgServer
    {
        private readonly JObject _org;
        private readonly string _url;
        private readonly HttpListener _listener = new HttpListener();
        private readonly HashSet<string> _accessTokens = new HashSet<string>();
        private int _nextId = 1000;

        public OrgServer(string dataFile, int port)
        {
            _org = Parse(File.ReadAllText(dataFile));
            foreach (JProperty sobject in ((JObject)_org["objects"]).Properties())
            {
                ((JArray)sobject.Value["fields"]).Insert(0, new JObject { ["name"] = "Id", ["type"] = "id" });
            }
            _url = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(_url + "/");
        }

        /// <summary>Reads JSON keeping date strings as they are written.</summary>
        private static JObject Parse(string json)
        {
            return JObject.Load(new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None });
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
            // Requests are handled one at a time on a single thread, in the order they arrive.
            while (true)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }

                int status = 200;
                JToken body;
                try
                {
                    body = Handle(context.Request, ref status);
                }
                catch (SalesforceError e)
                {
                    status = e.Status;
                    body = new JArray(new JObject { ["message"] = e.Message, ["errorCode"] = e.ErrorCode });
                }
                catch (Exception e)
                {
                    status = 500;
                    body = new JArray(new JObject { ["message"] = e.Message, ["errorCode"] = "UNKNOWN_EXCEPTION" });
                }

                context.Response.StatusCode = status;
                if (body != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
                    context.Response.ContentType = "application/json;charset=UTF-8";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                context.Response.Close();
            }
        }

        private JToken Handle(HttpListenerRequest request, ref int status)
        {
            string path = request.Url.AbsolutePath;
            string content = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            if (path == "/services/oauth2/token" && request.HttpMethod == "POST")
            {
                return SignIn(HttpUtility.ParseQueryString(content), ref status);
            }

            // Any API version in the path is accepted and answered alike.
            Match rest = Regex.Match(path, @"^/services/data/v[\d.]+/(.+)$");
            if (!rest.Success)
                throw new SalesforceError(404, "NOT_FOUND", "The requested resource does not exist");

            string authorization = request.Headers["Authorization"] ?? string.Empty;
            if (!authorization.StartsWith("Bearer ") || !_accessTokens.Contains(authorization.Substring(7)))
                throw new SalesforceError(401, "INVALID_SESSION_ID", "Session expired or invalid");

            string[] parts = rest.Groups[1].Value.Split('/').Select(Uri.UnescapeDataString).ToArray();
            switch (request.HttpMethod + " " + parts[0] + "/" + parts.Length)
            {
                case "GET query/1":
                    return Query(request.QueryString["q"] ?? string.Empty);
                case "GET sobjects/1":
                    // Describe global here lists only each object's name, without the other
                    // per-object attributes Salesforce returns.
                    return new JObject { ["sobjects"] = new JArray(((JObject)_org["objects"]).Properties().Select(p => new JObject { ["name"] = p.Name })) };
                case "GET sobjects/3" when parts[2] == "describe":
                    return Describe(parts[1]);
                case "POST sobjects/2":
                    status = 201;
                    return new JObject { ["id"] = Create(parts[1], Parse(content)), ["success"] = true, ["errors"] = new JArray() };
                case "PATCH sobjects/3":
                    JObject record = (JObject)Records(parts[1]).FirstOrDefault(r => (string)r["Id"] == parts[2]);
                    if (record == null)
                        throw new SalesforceError(404, "NOT_FOUND", "The requested resource does not exist");
                    SetFields(parts[1], record, Parse(content));
                    status = 204;
                    return null;
                default:
                    throw new SalesforceError(404, "NOT_FOUND", "The requested resource does not exist");
            }
        }

        /// <summary>The OAuth username-password flow: the password is followed by the user's security token.</summary>
        private JToken SignIn(System.Collections.Specialized.NameValueCollection form, ref int status)
        {
            status = 400;
            if (form["grant_type"] != "password")
                return OAuthError("unsupported_grant_type", "grant type not supported");
            if (!_org["connectedApps"].Any(a => (string)a["consumerKey"] == form["client_id"] && (string)a["consumerSecret"] == form["client_secret"]))
                return OAuthError("invalid_client", "invalid client credentials");
            if (!_org["users"].Any(u => (string)u["username"] == form["username"] && (string)u["password"] + (string)u["securityToken"] == form["password"]))
                return OAuthError("invalid_grant", "authentication failure");

            status = 200;
            string accessToken = "00D" + Guid.NewGuid().ToString("N");
            // Access tokens here never expire and are never revoked, so one sign-in stays valid
            // until the process exits, unlike Salesforce sessions, which time out.
            _accessTokens.Add(accessToken);
            // The answer carries only access_token and instance_url, whereas Salesforce also
            // returns id, token_type, issued_at and signature.
            return new JObject { ["access_token"] = accessToken, ["instance_url"] = _url };
        }

        private static JObject OAuthError(string error, string description)
        {
            return new JObject { ["error"] = error, ["error_description"] = description };
        }

        private JProperty SObject(string name, string errorCode = "NOT_FOUND")
        {
            JProperty sobject = ((JObject)_org["objects"]).Properties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (sobject == null)
                throw new SalesforceError(errorCode == "NOT_FOUND" ? 404 : 400, errorCode, "sObject type '" + name + "' is not supported.");
            return sobject;
        }

        private JArray Records(string objectName)
        {
            return (JArray)SObject(objectName).Value["records"];
        }

        private JObject Field(string objectName, string fieldName)
        {
            JToken field = SObject(objectName).Value["fields"].FirstOrDefault(f => string.Equals((string)f["name"], fieldName, StringComparison.OrdinalIgnoreCase));
            if (field == null)
                throw new SalesforceError(400, "INVALID_FIELD", "No such column '" + fieldName + "' on entity '" + objectName + "'.");
            return (JObject)field;
        }

        private JObject Describe(string objectName)
        {
            JProperty sobject = SObject(objectName);
            var fields = new JArray();
            foreach (JToken field in sobject.Value["fields"])
            {
                var controlling = field["controllerName"] == null ? null : Field(objectName, (string)field["controllerName"])["picklistValues"].Select(v => (string)v["value"]).ToList();
                var picklistValues = new JArray();
                foreach (JToken entry in field["picklistValues"] ?? new JArray())
                {
                    var value = new JObject { ["active"] = true, ["defaultValue"] = entry["default"] ?? false, ["label"] = entry["label"] ?? entry["value"], ["value"] = entry["value"] };
                    if (controlling != null)
                    {
                        // validFor: bit i, from the high bit of each byte, is set when the entry is valid for controlling value i
                        byte[] bits = new byte[(controlling.Count + 7) / 8];
                        foreach (string valid in entry["validFor"])
                        {
                            int i = controlling.IndexOf(valid);
                            bits[i >> 3] |= (byte)(0x80 >> (i & 7));
                        }
                        value["validFor"] = Convert.ToBase64String(bits);
                    }
                    picklistValues.Add(value);
                }
                fields.Add(new JObject
                {
                    ["name"] = field["name"], ["type"] = field["type"], ["picklistValues"] = picklistValues,
                    ["dependentPicklist"] = controlling != null, ["controllerName"] = field["controllerName"]
                });
            }
            // Only name, type, picklist values and the dependency fields are described, far less
            // than a Salesforce describe gives.
            return new JObject { ["name"] = sobject.Name, ["fields"] = fields };
        }

        private string Create(string objectName, JObject values)
        {
            JProperty sobject = SObject(objectName);
            // Ids are the object's keyPrefix, a 12-digit counter starting at 1000, then "AAA",
            // rather than ids generated as Salesforce does.
            string id = (string)sobject.Value["keyPrefix"] + (_nextId++).ToString("D12") + "AAA";
            var record = new JObject();
            foreach (JToken field in sobject.Value["fields"])
            {
                JToken fallback = field["picklistValues"]?.FirstOrDefault(v => (bool?)v["default"] == true)?["value"];
                record[(string)field["name"]] = fallback ?? JValue.CreateNull();
            }
            record["Id"] = id;
            SetFields(objectName, record, values);

            // A new ContentVersion is the first version of a new ContentDocument
            if (sobject.Name == "ContentVersion" && record["ContentDocumentId"].Type == JTokenType.Null)
            {
                record["ContentDocumentId"] = Create("ContentDocument", new JObject { ["Title"] = record["Title"] });
            }
            ((JArray)sobject.Value["records"]).Add(record);
            return id;
        }

        /// <summary>Sets the given fields of a record, each converted to its field's type.</summary>
        private void SetFields(string objectName, JObject record, JObject values)
        {
            foreach (JProperty value in values.Properties())
            {
                JObject field = Field(objectName, value.Name);
                string text = (string)value.Value;
                if ((string)field["type"] == "id")
                    throw new SalesforceError(400, "INVALID_FIELD_FOR_INSERT_UPDATE", "Unable to create/update fields: " + value.Name + ".");

                JToken converted = string.IsNullOrEmpty(text) ? JValue.CreateNull() : ConvertValue((string)field["type"], text);
                if (converted == null)
                    throw new SalesforceError(400, "JSON_PARSER_ERROR", "Cannot deserialize instance of " + field["type"] + " from VALUE_STRING value " + text + " for field " + value.Name);
                record[(string)field["name"]] = converted;
            }
        }

        private static JToken ConvertValue(string type, string text)
        {
            switch (type)
            {
                case "boolean":
                    return bool.TryParse(text, out bool flag) ? new JValue(flag) : null;
                case "int":
                    return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long whole) ? new JValue(whole) : null;
                case "double":
                case "currency":
                case "percent":
                    return decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal number) ? new JValue(number) : null;
                case "date":
                case "datetime":
                    return Soql.TryDate(text, out _) ? new JValue(text) : null;
                default:
                    return new JValue(text);
            }
        }

        /// <summary>SELECT fields FROM object [WHERE condition], over the stored records.</summary>
        private JObject Query(string soql)
        {
            // Only SELECT, FROM and an optional WHERE are understood; ORDER BY, LIMIT,
            // relationship fields and aggregates, which SOQL allows, are rejected here.
            Match match = Regex.Match(soql, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!match.Success)
                throw new SalesforceError(400, "MALFORMED_QUERY", "unexpected token in: " + soql);

            string objectName = SObject(match.Groups[2].Value, "INVALID_TYPE").Name;
            List<string> fields = match.Groups[1].Value.Split(',').Select(f => (string)Field(objectName, f.Trim())["name"]).ToList();
            var condition = new Soql(match.Groups[3].Value, name => (string)Field(objectName, name)["name"]);
            condition.Matches(new JObject());

            var records = new JArray();
            foreach (JObject record in Records(objectName).Where(r => condition.Matches((JObject)r)))
            {
                // The record url always names v45.0, whatever version the request used.
                var result = new JObject { ["attributes"] = new JObject { ["type"] = objectName, ["url"] = "/services/data/v45.0/sobjects/" + objectName + "/" + record["Id"] } };
                foreach (string field in fields)
                    result[field] = record[field];
                records.Add(result);
            }
            // All matches come back in one page: done is always true and there is no
            // nextRecordsUrl, unlike Salesforce, which pages large results.
            return new JObject { ["totalSize"] = records.Count, ["done"] = true, ["records"] = records };
        }
    }

    /// <summary>
    /// A WHERE condition as the connector writes it: AND, OR, parentheses, = &lt;&gt; &lt; &lt;= &gt; &gt;=, [NOT] LIKE,
    /// [NOT] BETWEEN x AND y, over quoted strings, numbers, true, false, field names and their + concatenation.
    /// </summary>
    public class Soql
    {
        private static readonly Regex _token = new Regex(@"\G\s*(?:'(?<s>(?:\\.|''|[^'\\])*)'|(?<n>-?\d+(?:\.\d+)?)(?![\w-])|(?<o><>|<=|>=|[=<>+()])|(?<w>[A-Za-z_][\w.]*))\s*");
        private readonly List<KeyValuePair<char, string>> _tokens = new List<KeyValuePair<char, string>>();
        private readonly Func<string, string> _fieldName;
        private JObject _record;
        private int _position;

        /// <param name="condition">The text of the condition</param>
        /// <param name="fieldName">Gives the stored name of a field, or throws when there is none</param>
        public Soql(string condition, Func<string, string> fieldName)
        {
            _fieldName = fieldName;
            for (int position = 0; position < condition.Length; )
            {
                Match match = _token.Match(condition, position);
                if (!match.Success)
                    throw new SalesforceError(400, "MALFORMED_QUERY", "unexpected token in: " + condition.Substring(position));
                char kind = "sonw".First(k => match.Groups[k.ToString()].Success);
                _tokens.Add(new KeyValuePair<char, string>(kind, match.Groups[kind.ToString()].Value));
                position += match.Length;
            }
        }

        public bool Matches(JObject record)
        {
            _record = record;
            _position = 0;
            if (_tokens.Count == 0)
                return true;
            bool result = Or();
            if (_position < _tokens.Count)
                throw Malformed();
            return result;
        }

        public static bool TryDate(string text, out DateTime date)
        {
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date);
        }

        private SalesforceError Malformed()
        {
            return new SalesforceError(400, "MALFORMED_QUERY", "unexpected token: " + (_position < _tokens.Count ? _tokens[_position].Value : "end of query"));
        }

        private bool Accept(string word)
        {
            if (_position < _tokens.Count && _tokens[_position].Key != 's' && string.Equals(_tokens[_position].Value, word, StringComparison.OrdinalIgnoreCase))
            {
                _position++;
                return true;
            }
            return false;
        }

        private void Expect(string word)
        {
            if (!Accept(word))
                throw Malformed();
        }

        private bool Or()
        {
            bool result = And();
            while (Accept("OR"))
                result = And() | result;
            return result;
        }

        private bool And()
        {
            bool result = Group();
            while (Accept("AND"))
                result = Group() & result;
            return result;
        }

        private bool Group()
        {
            if (Accept("("))
            {
                bool result = Or();
                Expect(")");
                return result;
            }
            return Comparison();
        }

        private bool Comparison()
        {
            JToken left = Value();
            bool negated = Accept("NOT");
            if (Accept("LIKE"))
            {
                string pattern = "^" + Regex.Escape((string)Value() ?? string.Empty).Replace("%", ".*").Replace("_", ".") + "$";
                return negated ^ (left.Type != JTokenType.Null && Regex.IsMatch((string)left, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline));
            }
            if (Accept("BETWEEN"))
            {
                JToken low = Value();
                Expect("AND");
                JToken high = Value();
                return negated ^ (Compare(left, low) >= 0 && Compare(left, high) <= 0);
            }
            if (negated || _position == _tokens.Count)
                throw Malformed();

            string op = _tokens[_position++].Value;
            JToken right = Value();
            int? order = Compare(left, right);
            bool equal = order == 0 || left.Type == JTokenType.Null && right.Type == JTokenType.Null;
            switch (op)
            {
                case "=": return equal;
                case "<>": return !equal;
                case "<": return order < 0;
                case "<=": return order <= 0;
                case ">": return order > 0;
                case ">=": return order >= 0;
                default: throw Malformed();
            }
        }

        /// <summary>A term, or terms joined by +.</summary>
        private JToken Value()
        {
            JToken value = Term();
            while (Accept("+"))
                value = new JValue((string)value + (string)Term());
            return value;
        }

        private JToken Term()
        {
            if (_position == _tokens.Count)
                throw Malformed();
            KeyValuePair<char, string> token = _tokens[_position++];
            switch (token.Key)
            {
                case 's':
                    return new JValue(Regex.Replace(token.Value, @"\\(.)|''", m => m.Groups[1].Success ? m.Groups[1].Value : "'"));
                case 'n':
                    return new JValue(decimal.Parse(token.Value, CultureInfo.InvariantCulture));
                case 'w':
                    switch (token.Value.ToLowerInvariant())
                    {
                        case "true": return new JValue(true);
                        case "false": return new JValue(false);
                        default: return _record[_fieldName(token.Value)] ?? JValue.CreateNull();
                    }
                default:
                    _position--;
                    throw Malformed();
            }
        }

        /// <summary>Compares as numbers, else as dates, else as text ignoring case; null when either side is null.</summary>
        private static int? Compare(JToken left, JToken right)
        {
            if (left.Type == JTokenType.Null || right.Type == JTokenType.Null)
                return null;
            string x = (string)left, y = (string)right;
            if (decimal.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal a) && decimal.TryParse(y, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal b))
                return a.CompareTo(b);
            if (TryDate(x, out DateTime c) && TryDate(y, out DateTime d))
                return c.CompareTo(d);
            return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
        }
    }
}
