/*
 * Runs the connector end to end against a local OrgServer. Each test starts that server on a free
 * loopback port, loaded from org.json, and drives the actions and the data source against it over
 * HTTP. The constructor builds a provider so the connector settings element types get registered,
 * then stores their values for a business unit that only this test instance uses. Run feeds named
 * inputs to an action under that unit, and Read signs in through the connection string to check
 * what the server holds afterwards. The last test reaches the protected where-clause builders
 * through a nested subclass.
 */
namespace SalesforceConnector.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using Intelledox.Action;
    using Intelledox.Controller;
    using Intelledox.Model;
    using Newtonsoft.Json.Linq;
    using SalesforceServer;
    using Xunit;

    /// <summary>
    /// Runs the connector's jobs against the Salesforce server stand-in, started on loopback for each test
    /// </summary>
    public class ConnectorTests : IDisposable
    {
        /// <summary>
        /// This is the account pair that Read and the data source tests pass beside
        /// ConnectionString; the settings loop below stores the same pair for the actions.
        /// </summary>
        private const string User = "forms@example.com", Password = "Forms-Pass-1";
        /// <summary>
        /// These are passed as the objectType argument of the data source calls: SalesforceObject
        /// for record queries and schemas, Picklist for picklist rows such as Account.Country__c.
        /// </summary>
        private static readonly Guid SalesforceObject = new Guid("96a6d865-2160-491d-8b69-de595ed06ae2"), Picklist = new Guid("c0f05b11-d421-47fc-a036-510007559f06");
        private readonly OrgServer _server;
        private readonly string _tokenUrl;
        /// <summary>
        /// A new Guid is made for each test instance, so the values this instance puts in the
        /// static settings dictionary are kept apart from those of other tests, even though the
        /// dictionary outlives them.
        /// </summary>
        private readonly Guid _businessUnit = Guid.NewGuid();
        private readonly SalesforceDatasource _datasource = new SalesforceDatasource();

        public ConnectorTests()
        {
            // Binding to port 0 lets the OS pick a free loopback port; the listener is stopped at
            // once so the OrgServer can bind that port itself.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            _server = new OrgServer(Path.Combine(AppContext.BaseDirectory, "org.json"), port);
            _server.Start();
            // AuthenticationClient posts the sign-in form to this URL, so it must point at the
            // port the server has just taken.
            _tokenUrl = "http://127.0.0.1:" + port + "/services/oauth2/token";

            // The host loads the providers, which register the connector settings; then its admin sets them
            new CreateSalesforceObjectAction();
            var settings = new Dictionary<string, string> { { "Username", User }, { "Password", Password }, { "User Token", "TOKEN8x2Q" }, { "Consumer Key", "3MVG9.infiniti.connector" }, { "Consumer Secret", "8842517331" }, { "Authentication URL", _tokenUrl } };
            foreach (var setting in settings)
            {
                // Each key names a settings element type that was registered when the provider
                // above was built. Single throws if no type, or more than one, carries that name,
                // so a renamed setting fails every test here in the constructor. The values go
                // under _businessUnit, which Run later puts on each ActionProperties.
                ConnectorSettingsElementTypeController.SetElementValue(_businessUnit, ConnectorSettingsElementTypeController.ElementTypes.Values.Single(t => t.Name == setting.Key).Id, setting.Value);
            }
        }

        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so each test runs
        /// against its own server started from org.json.
        /// </summary>
        public void Dispose()
        {
            _server.Stop();
        }

        /// <summary>
        /// SalesforceHelper parses this with DbConnectionStringBuilder. Its values repeat the ones
        /// stored in the constructor, so the data source and the actions sign in to the same
        /// account.
        /// </summary>
        private string ConnectionString => "Url=" + _tokenUrl + ";ConsumerKey=3MVG9.infiniti.connector;ConsumerSecret=8842517331;Token=TOKEN8x2Q";

        private List<JToken> Read(string soql)
        {
            // With connect set to false, the helper signs in lazily on the ReadObject call; each
            // Read builds a new helper and so signs in again.
            return new SalesforceHelper(ConnectionString, User, Password, false).ReadObject(soql);
        }

        /// <summary>Runs an action as the host does, its inputs given by the names it registered</summary>
        private ActionResult Run(ActionProvider action, ActionProperties properties, params string[] inputs)
        {
            properties.BusinessUnitGuid = _businessUnit;
            properties.Action.ActionModel.Name = "Test Action";
            foreach (string input in inputs)
            {
                // Only the first ": " splits the input, so any later ": " stays inside the value.
                // The name before it, such as "Object Type*", must match exactly one registered
                // attribute name, or Single throws.
                string[] parts = input.Split(new[] { ": " }, 2, StringSplitOptions.None);
                properties.ActionInputs.Add(new ActionInput { ElementTypeId = action.ActionAttributes.Single(a => a.Name == parts[0]).Id, OutputValue = parts[1] });
            }
            return action.Run(properties);
        }

        private static string Errors(ActionProperties properties)
        {
            // Only Error-level messages are joined, one per line; ActionProperties.AddMessage
            // always posts at that level.
            return string.Join("\n", properties.Wizard.Messages.Where(m => m.Level == MessageLevel.Error).Select(m => m.Text));
        }

        [Fact]
        public void UpdateAction_UpdatesTheRecord_AndRefusesABlankObjectId()
        {
            var properties = new ActionProperties();
            // A field input has the form Name=value. The quoted Acme Group is expected back
            // without its quotes, and 150 comes back as text because the record is a JToken cast
            // to string.
            ActionResult result = Run(new UpdateSalesforceObjectAction(), properties, "Object Type*: Account", "Object Id*: 001000000000001AAA", "Field: Name=\"Acme Group\"", "Field: NumberOfEmployees=150");

            Assert.Equal(ActionResultType.Success, result.Result);
            Assert.Equal("001000000000001AAA", result.Outputs.Single().Value);
            JToken record = Read("SELECT Name, NumberOfEmployees FROM Account WHERE Id = '001000000000001AAA'").Single();
            Assert.Equal("Acme Group", (string)record["Name"]);
            Assert.Equal("150", (string)record["NumberOfEmployees"]);

            properties = new ActionProperties();
            // Leaving out Object Id must give an Error result and the blank-field message rather
            // than an exception.
            result = Run(new UpdateSalesforceObjectAction(), properties, "Object Type*: Account", "Field: Name=Nobody");
            Assert.Equal(ActionResultType.Error, result.Result);
            Assert.Contains("Object Type and Object Id cannot be blank", Errors(properties));
        }

        [Fact]
        public void CreateAction_CreatesARecord()
        {
            ActionResult result = Run(new CreateSalesforceObjectAction(), new ActionProperties(), "Object Type*: Contact", "Field: LastName=Okafor", "Field: Email=n.okafor@example.com", "Field: AccountId=001000000000002AAA");

            Assert.Equal(ActionResultType.Success, result.Result);
            string id = result.Outputs.Single(o => o.Name == "ObjectID").Value;
            // Salesforce Contact ids begin with 003 and Account ids with 001, so the prefix shows
            // the record was made as a Contact.
            Assert.StartsWith("003", id);
            JToken record = Read("SELECT LastName, Email, AccountId FROM Contact WHERE Id = '" + id + "'").Single();
            Assert.Equal("Okafor", (string)record["LastName"]);
            Assert.Equal("001000000000002AAA", (string)record["AccountId"]);
        }

        [Fact]
        public void CreateAction_UpsertCheckUpdatesTheRecordFound()
        {
            // The apostrophe in the check value makes the upsert lookup's SOQL need escaping. The
            // name matches an existing account, so that account is updated instead of a new one
            // being created.
            ActionResult result = Run(new CreateSalesforceObjectAction(), new ActionProperties(), "Object Type*: Account", "Upsert Check Field Name: Name", "Upsert Check Field Value: O'Neill Software", "Field: Industry=Banking");

            Assert.Equal(ActionResultType.Success, result.Result);
            Assert.Equal("001000000000003AAA", result.Outputs.Single().Value);
            // The fixture holds three accounts, so a count still at three shows that no account
            // was added.
            Assert.Equal(3, Read("SELECT Id FROM Account").Count);
            Assert.Equal("Banking", (string)Read("SELECT Industry FROM Account WHERE Id = '001000000000003AAA'").Single()["Industry"]);
        }

        [Fact]
        public void CreateAction_RefusesABlankObjectType()
        {
            var properties = new ActionProperties();
            ActionResult result = Run(new CreateSalesforceObjectAction(), properties, "Field: LastName=Nobody");

            Assert.Equal(ActionResultType.Error, result.Result);
            Assert.Contains("Object Type cannot be blank", Errors(properties));
        }

        [Fact]
        public void DocumentAction_UploadsTheDocumentAndLinksItToTheEntity()
        {
            byte[] content = Encoding.UTF8.GetBytes("Signed application form\n");
            var properties = new ActionProperties();
            properties.Documents.Add(new ActionDocument { Name = "application.txt", Content = new MemoryStream(content) });
            // Description reaches the ContentVersion through the field inputs. CreateDocument
            // copies every field value over the version's Title, PathOnClient and VersionData
            // keys, so a Title field would replace the document name.
            ActionResult result = Run(new CreateSalesforceDocument(), properties, "Entity Id to Link to: 001000000000002AAA", "Document Share Type: C", "Document Visibility: AllUsers", "Field: Description=From the form");

            Assert.Equal(ActionResultType.Success, result.Result);
            // The link is looked up by entity id alone, and Single shows that exactly one
            // ContentDocumentLink was made for that entity.
            JToken link = Read("SELECT ContentDocumentId, ShareType, Visibility FROM ContentDocumentLink WHERE LinkedEntityId = '001000000000002AAA'").Single();
            Assert.Equal("C", (string)link["ShareType"]);
            JToken version = Read("SELECT Title, Description, VersionData FROM ContentVersion WHERE ContentDocumentId = '" + (string)link["ContentDocumentId"] + "'").Single();
            Assert.Equal("application.txt", (string)version["Title"]);
            Assert.Equal("From the form", (string)version["Description"]);
            // VersionData is sent as Base64 of the stream's bytes, so decoding it must give back
            // the original content byte for byte.
            Assert.Equal(content, Convert.FromBase64String((string)version["VersionData"]));

            properties = new ActionProperties();
            result = Run(new CreateSalesforceDocument(), properties, "Field: Description=None");
            Assert.Equal(ActionResultType.Error, result.Result);
            Assert.Contains("Entity Id to Link to cannot be blank", Errors(properties));
        }

        [Fact]
        public void TestConnection_FailsOnAWrongPassword()
        {
            Assert.True(_datasource.TestConnection(ConnectionString, User, Password, false));
            // The helper appends the token to the password, so any wrong password fails the OAuth
            // sign-in. The message is the server's error and error_description joined by ": ".
            Exception error = Assert.ThrowsAny<Exception>(() => _datasource.TestConnection(ConnectionString, User, "wrong", false));
            Assert.Contains("authentication failure", error.Message);
        }

        [Fact]
        public void ObjectList_NarrowsByPrefix()
        {
            // The prefix Cont%ent is expected to treat % as any run of characters: the three
            // Content objects match, in this order, and Contact does not.
            Assert.Equal(new[] { "ContentDocument", "ContentDocumentLink", "ContentVersion" }, _datasource.ObjectList(ConnectionString, SalesforceObject, User, Password, false, "Cont%ent"));
        }

        [Fact]
        public void GetSchema_TypesAColumnPerField()
        {
            DataTable schema = _datasource.GetSchema(ConnectionString, "Account", SalesforceObject, null, User, Password, false);

            // The columns follow the order of the fields in the describe response.
            Assert.Equal(new[] { "Id", "Name", "Industry", "Region__c", "Country__c", "Active__c", "NumberOfEmployees", "AnnualRevenue", "CreatedDate" }, schema.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // GetColumnType maps boolean to bool, int to int, double, currency and percent to
            // decimal, date and datetime to DateTime, and everything else to string. Each expected
            // type therefore pins the describe type of that fixture field.
            Assert.Equal(new[] { typeof(string), typeof(bool), typeof(int), typeof(decimal), typeof(DateTime) }, new[] { "Name", "Active__c", "NumberOfEmployees", "AnnualRevenue", "CreatedDate" }.Select(c => schema.Columns[c].DataType));
        }

        [Fact]
        public void GetData_SelectsColumnsAndFilters()
        {
            // The bracketed, pipe-separated list after the object name picks the columns. Only
            // accounts with more than 100 employees remain, and the order of the two names is
            // asserted.
            DataTable data = _datasource.GetData(ConnectionString, "Account [Name|NumberOfEmployees]", SalesforceObject, Filter(ClauseType.Compound, Compare("NumberOfEmployees", ComparisonType.GreaterThan, "100")), User, Password, false);
            Assert.Equal(new[] { "Name", "NumberOfEmployees" }, data.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { "Acme Ltd", "Blue Harbour Bank" }, data.Rows.Cast<DataRow>().Select(r => (string)r["Name"]));

            // Every column, typed, with a filter on a boolean and a date
            data = _datasource.GetData(ConnectionString, "Account", SalesforceObject, Filter(ClauseType.Compound, Compare("Active__c", ComparisonType.Equal, "true"), Compare("CreatedDate", ComparisonType.GreaterThan, "2024-01-01")), User, Password, false);
            // Single shows that the boolean filter and the date filter combine with AND down to
            // one account.
            DataRow row = data.Rows.Cast<DataRow>().Single();
            Assert.Equal("Acme Ltd", row["Name"]);
            // These compare typed values, so the row must hold a decimal and a bool, not the
            // strings that FillRowInfo passes in.
            Assert.Equal(2500000.50m, row["AnnualRevenue"]);
            Assert.Equal(true, row["Active__c"]);
        }

        [Fact]
        public void GetData_OnAPicklist_GivesARowForEachControllingValue()
        {
            // An empty compound filter keeps every row. Each dependent entry gets one row per
            // controlling value whose bit is set in its validFor bytes, most significant bit
            // first. For example, with EU at index 0 and APAC at index 1, an entry valid for both
            // has byte 0 equal to 0xC0 and yields two rows, in controller order.
            DataTable data = _datasource.GetData(ConnectionString, "Account.Country__c", Picklist, Filter(ClauseType.Compound), User, Password, false);
            Assert.Equal(new[] { "FR EU Europe", "JP APAC Asia Pacific", "XX EU Europe", "XX APAC Asia Pacific" }, data.Rows.Cast<DataRow>().Select(r => r["value"] + " " + r["controllerValue"] + " " + r["controllerLabel"]));

            // The filter runs on the picklist table's own columns, here defaultValue, so exactly
            // one Industry entry is the default.
            data = _datasource.GetData(ConnectionString, "Account.Industry", Picklist, Filter(ClauseType.Compound, Compare("defaultValue", ComparisonType.Equal, "true")), User, Password, false);
            Assert.Equal("Retail", data.Rows.Cast<DataRow>().Single()["label"]);
        }

        [Fact]
        public void WhereClause_FollowsTheColumnTypesAndComparisons()
        {
            var schema = new DataTable();
            schema.Columns.Add("Name", typeof(string));
            schema.Columns.Add("Employees", typeof(int));
            schema.Columns.Add("Active", typeof(bool));
            schema.Columns.Add("Created", typeof(DateTime));
            var clause = new WhereClause();

            // Traced through the expected string: Begins appends % and doubles both the quote and
            // the backslash, giving O''Ne\\il% in the SOQL. The int and bool values stay unquoted.
            // The Missing column and the null value are dropped, leaving no empty AND. An equal
            // date becomes a between over that whole day. AnyCompound becomes a parenthesised OR,
            // and InString puts the value on the left of like, with the column wrapped in %.
            Assert.Equal("(Name like 'O''Ne\\\\il%' AND Employees > 10 AND Active = true AND (Created between '2024-03-01 00:00:00' and '2024-03-01 23:59:59' OR 'Acme Ltd' like  '%'+Name+'%'))",
                clause.Apply(Filter(ClauseType.Compound,
                    Compare("Name", ComparisonType.Begins, "O'Ne\\il"), Compare("Employees", ComparisonType.GreaterThan, "10"), Compare("Active", ComparisonType.Equal, "true"),
                    Compare("Missing", ComparisonType.Equal, "x"), Compare("Name", ComparisonType.Equal, null),
                    Filter(ClauseType.AnyCompound, Compare("Created", ComparisonType.Equal, "2024-03-01"), Compare("Name", ComparisonType.InString, "Acme Ltd"))), schema));
            // A contains test is quoted and wrapped in %, even on an int column.
            Assert.Equal("Employees not like '%x%'", clause.Apply(Compare("Employees", ComparisonType.DoesNotContain, "x"), schema));
            Assert.Equal("Name like 'A%c'", clause.Apply(Compare("Name", ComparisonType.NotEquals, "A%c"), schema));
            // A compound whose sub filters are all dropped gives an empty string, not ().
            Assert.Equal("", clause.Apply(Filter(ClauseType.Compound, Compare("Missing", ComparisonType.Equal, "x")), schema));

            // Sign works without a schema. A date after 2024-03-01 becomes >= the start of
            // 2024-03-02, so the whole named day is left out.
            Assert.Equal(" >= '2024-03-02 00:00:00'", clause.Sign(Compare("Created", ComparisonType.GreaterThan, "2024-03-01"), false));
            // On or before the day becomes < the next midnight, so the whole named day is kept.
            Assert.Equal(" < '2024-03-02 00:00:00'", clause.Sign(Compare("Created", ComparisonType.LessThanSame, "2024-03-01"), false));
            // With isQuoted true the value is put in quotes; with false, as in the next check, it
            // stays bare.
            Assert.Equal(" <= '5'", clause.Sign(Compare("Employees", ComparisonType.LessThanSame, "5"), true));
            Assert.Equal(" <> 5", clause.Sign(Compare("Employees", ComparisonType.NotEquals, "5"), false));
        }

        private static DataFilter Filter(ClauseType type, params DataFilter[] subFilters)
        {
            return new DataFilter { DataFilterType = type, SubFilters = subFilters.ToList() };
        }

        private static DataFilter Compare(string field, ComparisonType comparison, string value)
        {
            return new DataFilter { DataFilterType = ClauseType.SimpleComparison, FieldName = field, CompareType = comparison, FieldValue = value };
        }

        /// <summary>
        /// The subclass gives the tests access to the protected where-clause builders; the out
        /// value of GetComparisonTypeSignVal is discarded.
        /// </summary>
        private class WhereClause : SalesforceDatasource
        {
            public string Apply(DataFilter criteria, DataTable schema) => ApplyWhereClauseRecursive(criteria, schema);

            public string Sign(DataFilter criteria, bool isQuoted) => GetComparisonTypeSignVal(criteria, out _, isQuoted);
        }
    }
}
