namespace SalesforceConnector
{
    using Newtonsoft.Json.Linq;
    using Salesforce.Common;
    using Salesforce.Common.Models;
    using Salesforce.Force;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Linq;

    /// <summary>
    /// Talks to a SalesForce deployment on behalf of the actions and the data source
    /// </summary>
    internal class SalesforceHelper
    {
        #region Private Variables
        /// <summary>
        /// Every REST call of the client goes through this API version, so describe results and
        /// field names follow it.
        /// </summary>
        private const string _apiVersion = "v45.0";
        private SalesforceConnectorSettings _settings;
        private ForceClient _client;
        #endregion

        /// <summary>
        /// Creates a helper for an action, with the action's settings
        /// </summary>
        /// <param name="settings">The connector and action settings</param>
        public SalesforceHelper(SalesforceConnectorSettings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// Creates a helper for the data source
        /// </summary>
        /// <param name="connectionString">Carries the keys Url, ConsumerKey, ConsumerSecret and Token</param>
        /// <param name="username">SalesForce account username</param>
        /// <param name="password">SalesForce account password</param>
        /// <param name="connect">Sign in at once, rather than on the first call</param>
        public SalesforceHelper(string connectionString, string username, string password, bool connect)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            // Keys match without regard to case. A key that is absent gives an empty string,
            // because the builder's indexer throws for a missing key.
            Func<string, string> value = key => builder.ContainsKey(key) ? builder[key].ToString() : string.Empty;

            _settings = new SalesforceConnectorSettings(username, password, value("Token"), value("ConsumerKey"), value("ConsumerSecret"), value("Url"), false);
            if (connect)
            {
                Connect();
            }
        }

        /// <summary>
        /// Signs in on first use, so a helper made with connect false reaches the server only when
        /// a call needs the client.
        /// </summary>
        private ForceClient Client
        {
            get
            {
                if (_client == null)
                {
                    Connect();
                }
                return _client;
            }
        }

        /// <summary>
        /// Signs in by the username-password flow; the password is followed by the user token
        /// </summary>
        private void Connect()
        {
            AuthenticationClient auth = new AuthenticationClient();
            // The username-password flow expects the user's security token appended directly to
            // the password. RunSync blocks until sign-in ends and lets its failure surface as an
            // exception.
            AsyncHelper.RunSync(() => auth.UsernamePasswordAsync(_settings.ConsumerKey, _settings.ConsumerSecret, _settings.Username, _settings.Password + _settings.Token, _settings.Url));
            // Set only after sign-in succeeds, so a failed sign-in leaves _client null and the
            // next access tries again.
            _client = new ForceClient(auth.InstanceUrl, auth.AccessToken, _apiVersion);
        }

        /// <summary>
        /// Creates a record of SfObjectType with the FieldValues
        /// </summary>
        /// <returns>The id of the new record</returns>
        public string CreateObject()
        {
            return CreateObject(_settings.SfObjectType, _settings.FieldValues);
        }

        private string CreateObject(string objectType, object record)
        {
            return AsyncHelper.RunSync(() => Client.CreateAsync(objectType, record)).id;
        }

        /// <summary>
        /// Updates record SfObjectId of SfObjectType with the FieldValues
        /// </summary>
        public void UpdateObject()
        {
            AsyncHelper.RunSync(() => Client.UpdateAsync(_settings.SfObjectType, _settings.SfObjectId, _settings.FieldValues));
        }

        /// <summary>
        /// Finds a record of SfObjectType by the value of one of its fields
        /// </summary>
        /// <param name="fieldName">The field to look in</param>
        /// <param name="escapedValue">The value, escaped for SOQL</param>
        /// <returns>The id of the first record found, or null</returns>
        public string FindObjectId(string fieldName, string escapedValue)
        {
            // Only the value is quoted. fieldName and the object type go into the query text as
            // given, so they must be valid SOQL names. Of several matches, only the first is used.
            JToken record = ReadObject("SELECT Id FROM " + _settings.SfObjectType + " WHERE " + fieldName + " = '" + escapedValue + "'").FirstOrDefault();
            return record == null ? null : (string)record["Id"];
        }

        /// <summary>
        /// Uploads a document as a ContentVersion and links its ContentDocument to an entity
        /// </summary>
        /// <returns>The id of the ContentDocument</returns>
        public string CreateDocument(string name, byte[] content, string entityId, string shareType, string visibility)
        {
            Dictionary<string, string> version = new Dictionary<string, string> { { "Title", name }, { "PathOnClient", name }, { "VersionData", Convert.ToBase64String(content) } };
            // Applied after the defaults, so a field value with the key Title, PathOnClient or
            // VersionData replaces the default.
            foreach (var field in _settings.FieldValues)
            {
                version[field.Key] = field.Value;
            }

            string versionId = CreateObject("ContentVersion", version);
            // The server creates the ContentDocument when the version is inserted, so its id has
            // to be read back. First() throws if no row comes back.
            string documentId = (string)ReadObject("SELECT ContentDocumentId FROM ContentVersion WHERE Id = '" + versionId + "'").First()["ContentDocumentId"];

            Dictionary<string, string> link = new Dictionary<string, string> { { "ContentDocumentId", documentId }, { "LinkedEntityId", entityId } };
            // Blank options are left out of the record rather than sent empty, so the server's
            // defaults apply.
            if (!string.IsNullOrEmpty(shareType))
                link.Add("ShareType", shareType);
            if (!string.IsNullOrEmpty(visibility))
                link.Add("Visibility", visibility);
            // The version already exists at this point, so a failure here leaves the document in
            // place but unlinked.
            CreateObject("ContentDocumentLink", link);

            return documentId;
        }

        /// <summary>
        /// Runs a SOQL query
        /// </summary>
        /// <returns>The records that the query returns</returns>
        public List<JToken> ReadObject(string soql)
        {
            // Only the records of this one response are returned. Further batches that the result
            // names in nextRecordsUrl are not fetched.
            return AsyncHelper.RunSync(() => Client.QueryAsync<JToken>(soql)).records;
        }

        /// <summary>
        /// Gets a table with a column per field of the object
        /// </summary>
        public DataTable GetObjectSchema(Guid objectType, string objectName)
        {
            DataTable table = new DataTable(objectName);
            foreach (JToken field in Describe(objectName)["fields"])
            {
                table.Columns.Add((string)field["name"], GetColumnType((string)field["type"]));
            }
            return table;
        }

        /// <summary>
        /// Describe types not listed, such as id, reference or picklist, become string columns.
        /// Currency and percent become decimal, like double.
        /// </summary>
        private static Type GetColumnType(string fieldType)
        {
            switch (fieldType)
            {
                case "boolean":
                    return typeof(bool);
                case "int":
                    return typeof(int);
                case "double":
                case "currency":
                case "percent":
                    return typeof(decimal);
                case "date":
                case "datetime":
                    return typeof(DateTime);
                default:
                    return typeof(string);
            }
        }

        /// <summary>
        /// Gets the objects of the deployment
        /// </summary>
        public List<ObjectDescription> GetObjectTypes()
        {
            return AsyncHelper.RunSync(() => Client.GetObjectsAsync()).sobjects;
        }

        /// <summary>
        /// Fills the picklist table with the entries of a picklist field; an entry of a dependent picklist
        /// gets a row for each controlling value that it is valid for
        /// </summary>
        /// <param name="query">The picklist as "Object.Field"</param>
        /// <param name="schema">The picklist table to fill</param>
        public DataTable GetPicklistValues(Guid objectType, string query, DataTable schema)
        {
            // Splits at the first dot only, so "Case.Reason.X" looks for the field "Reason.X". A
            // query with no dot throws at parts[1].
            string[] parts = query.Split(new char[] { '.' }, 2);
            JToken[] fields = Describe(parts[0].Trim())["fields"].ToArray();
            JToken field = fields.FirstOrDefault(f => string.Equals((string)f["name"], parts[1].Trim(), StringComparison.OrdinalIgnoreCase));
            if (field == null)
                throw new ArgumentException("No such field: " + query);

            JToken[] controllerValues = null;
            // Read as a nullable bool, so a missing flag counts as not dependent.
            if ((bool?)field["dependentPicklist"] == true)
            {
                // The controller's entries keep their describe order, because bit i of each
                // validFor refers to the i-th of them.
                controllerValues = fields.First(f => (string)f["name"] == (string)field["controllerName"])["picklistValues"].ToArray();
            }

            foreach (JToken entry in field["picklistValues"])
            {
                if (controllerValues == null)
                {
                    // Row values follow the schema's column order: active, default, label, value,
                    // controller value, controller label.
                    schema.Rows.Add((bool)entry["active"], (bool)entry["defaultValue"], (string)entry["label"], (string)entry["value"], null, null);
                    continue;
                }

                // validFor is a base64 bitmap, read high bit first. For example, i = 10 reads byte
                // 1 with mask 0x80 >> 2 = 0x20. A missing validFor gives no bytes and so no rows.
                byte[] validFor = Convert.FromBase64String((string)entry["validFor"] ?? string.Empty);
                // Stops at whichever ends first, the controller values or the bits.
                for (int i = 0; i < controllerValues.Length && (i >> 3) < validFor.Length; i++)
                {
                    if ((validFor[i >> 3] & (0x80 >> (i & 7))) != 0)
                    {
                        schema.Rows.Add((bool)entry["active"], (bool)entry["defaultValue"], (string)entry["label"], (string)entry["value"], (string)controllerValues[i]["value"], (string)controllerValues[i]["label"]);
                    }
                }
            }
            return schema;
        }

        private JObject Describe(string objectName)
        {
            return AsyncHelper.RunSync(() => Client.DescribeAsync<JObject>(objectName));
        }
    }
}
