// The host's part, and no more: loads the connector's providers as the Intelledox Infiniti host does,
// stores the connector settings of one business unit from connector.settings beside it, and runs one
// job a command, with the user's input from the command line. See the README for the commands.
namespace Example
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.IO;
    using System.Linq;
    using Intelledox.Action;
    using Intelledox.Controller;
    using Intelledox.Datasource;
    using Intelledox.Model;

    public static class Program
    {
        /// <summary>
        /// Every connector setting below is stored under this one business unit, and RunAction
        /// hands the same value to each action, so an action run here reads the settings loaded
        /// from connector.settings.
        /// </summary>
        private static readonly Guid BusinessUnit = new Guid("5b0c0f43-8a51-4c37-9d0e-3f1d6d2f9a10");

        public static int Main(string[] args)
        {
            var positional = new List<string>();
            var options = new Dictionary<string, string>();
            // args[0] is the command, so scanning starts at 1; "--name value" becomes an option,
            // and a "--" word with nothing after it stays positional. For "create Account
            // Name=Acme --upsert Name=Acme", positional is [Account, Name=Acme] and options holds
            // upsert = Name=Acme.
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i].StartsWith("--") && i + 1 < args.Length)
                    options[args[i].Substring(2)] = args[++i];
                else
                    positional.Add(args[i]);
            }

            try
            {
                // Load the providers as the host does: they are internal, so by reflection
                Type[] types = typeof(SalesforceConnector.CreateSalesforceObjectAction).Assembly.GetTypes();
                // The true argument lets Activator use the non-public constructors of these
                // internal types; every ActionProvider type in the connector assembly is created,
                // while Single below throws unless exactly one DatasourceProvider type exists.
                List<ActionProvider> actions = types.Where(t => typeof(ActionProvider).IsAssignableFrom(t)).Select(t => (ActionProvider)Activator.CreateInstance(t, true)).ToList();
                var datasource = (DatasourceProvider)Activator.CreateInstance(types.Single(t => typeof(DatasourceProvider).IsAssignableFrom(t)), true);

                // Lines without '=' or starting with '#' are skipped; each line splits at its
                // first '=', so a value such as a secret may itself contain '='; a key given twice
                // makes ToDictionary throw, which ends in the catch below with exit code 1.
                Dictionary<string, string> settings = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "connector.settings"))
                    .Where(line => line.Contains('=') && !line.StartsWith("#")).Select(line => line.Split('=', 2)).ToDictionary(p => p[0].Trim(), p => p[1].Trim());
                foreach (var setting in settings)
                {
                    // Each key must equal the name of exactly one connector element type, or
                    // Single throws and no command runs.
                    ConnectorSettingsElementTypeController.SetElementValue(BusinessUnit, ConnectorSettingsElementTypeController.ElementTypes.Values.Single(t => t.Name == setting.Key).Id, setting.Value);
                }
                // A missing setting among these four, or Username and Password below, throws
                // KeyNotFoundException before any command runs, even for commands that would not
                // use it.
                string connectionString = new DbConnectionStringBuilder { { "Url", settings["Authentication URL"] }, { "ConsumerKey", settings["Consumer Key"] }, { "ConsumerSecret", settings["Consumer Secret"] }, { "Token", settings["User Token"] } }.ConnectionString;
                string username = settings["Username"], password = settings["Password"];

                // create takes only the object type before its fields, the other action commands
                // take two arguments first; each remaining argument becomes a "Field=" input, so
                // "update Account 001x Name=Acme" gives [Field=Name=Acme].
                List<string> fields = positional.Skip(args.FirstOrDefault() == "create" ? 1 : 2).Select(f => "Field=" + f).ToList();
                switch (args.FirstOrDefault())
                {
                    case "create":
                        // "--upsert Name=Acme" yields field Name and value Acme; without the
                        // option both parts are empty, and RunAction then drops the two upsert
                        // inputs.
                        string[] upsert = options.TryGetValue("upsert", out string check) ? check.Split('=', 2) : new[] { "", "" };
                        return RunAction(actions, "Create Salesforce Object Action", null, fields.Prepend("Object Type*=" + positional[0]).Append("Upsert Check Field Name=" + upsert[0]).Append("Upsert Check Field Value=" + upsert[1]));
                    case "update":
                        // Prepending Object Id and then Object Type leaves Object Type first, then
                        // Object Id, then the fields.
                        return RunAction(actions, "Update Salesforce Object Action", null, fields.Prepend("Object Id*=" + positional[1]).Prepend("Object Type*=" + positional[0]));
                    case "document":
                        var document = new ActionDocument { Name = Path.GetFileName(positional[1]), Content = File.OpenRead(positional[1]) };
                        return RunAction(actions, "Create Salesforce Document Action", document, fields.Prepend("Entity Id to Link to=" + positional[0])
                            .Append("Document Visibility=" + options.GetValueOrDefault("visibility", "")).Append("Document Share Type=" + options.GetValueOrDefault("sharetype", "")));
                    case "test":
                        Console.WriteLine("Connection succeeded: " + datasource.TestConnection(connectionString, username, password, false));
                        return 0;
                    case "objects":
                        Guid objectType = datasource.ObjectTypes().Single(t => t.Name == "Salesforce Object").Id;
                        // With no filter argument, FirstOrDefault passes null to ObjectList.
                        Console.WriteLine(string.Join(Environment.NewLine, datasource.ObjectList(connectionString, objectType, username, password, false, positional.FirstOrDefault())));
                        return 0;
                    case "schema":
                        objectType = datasource.ObjectTypes().Single(t => t.Name == "Salesforce Object").Id;
                        foreach (DataColumn column in datasource.GetSchema(connectionString, positional[0], objectType, null, username, password, false).Columns)
                            Console.WriteLine(column.ColumnName + "\t" + column.DataType.Name);
                        return 0;
                    case "data":
                    case "picklist":
                        // data reads rows of the Salesforce Object type and picklist reads rows of
                        // the Picklist type; args[0] is present here because the switch matched
                        // it.
                        objectType = datasource.ObjectTypes().Single(t => t.Name == (args[0] == "data" ? "Salesforce Object" : "Picklist")).Id;
                        var criteria = new DataFilter { DataFilterType = ClauseType.Compound };
                        // Each filter is "Field:Op:Value", split at most twice so the value may
                        // contain ':'; Op is parsed by ComparisonType name ignoring case, and a
                        // filter with fewer than three parts throws. All filters become children
                        // of the one compound filter.
                        foreach (string[] filter in positional.Skip(1).Select(f => f.Split(':', 3)))
                            criteria.SubFilters.Add(new DataFilter { DataFilterType = ClauseType.SimpleComparison, FieldName = filter[0], CompareType = Enum.Parse<ComparisonType>(filter[1], true), FieldValue = filter[2] });
                        DataTable data = datasource.GetData(connectionString, positional[0], objectType, criteria, username, password, false);
                        Console.WriteLine(string.Join("\t", data.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
                        foreach (DataRow row in data.Rows)
                            Console.WriteLine(string.Join("\t", row.ItemArray));
                        return 0;
                    default:
                        Console.Error.WriteLine("Commands: create, update, document, test, objects, schema, data, picklist (see the README)");
                        return 2;
                }
            }
            catch (Exception ex)
            {
                // Any failure, from reading settings to the connector's own calls, prints its
                // message and gives exit code 1; an unknown command gives 2 instead.
                Console.Error.WriteLine("Error: " + ex.Message);
                return 1;
            }
        }

        /// <summary>Runs an action as the host does, its inputs matched to the names that it registered</summary>
        private static int RunAction(List<ActionProvider> actions, string actionName, ActionDocument document, IEnumerable<string> inputs)
        {
            // The provider is the one whose ActionTypes values contain this display name; Single
            // throws when none or more than one does.
            ActionProvider action = actions.Single(a => a.ActionTypes.ContainsValue(actionName));
            var properties = new ActionProperties { BusinessUnitGuid = BusinessUnit };
            properties.Action.ActionModel.Name = actionName;
            if (document != null)
                properties.Documents.Add(document);
            // Each input splits at its first '=', so "Field=Name=Acme" becomes name Field and
            // value Name=Acme; inputs whose value is empty are skipped, so unset options add
            // nothing.
            foreach (string[] input in inputs.Select(i => i.Split('=', 2)).Where(i => i[1].Length > 0))
            {
                // Repeated names such as Field each add their own input with the same element type
                // id; a name the action did not register makes Single throw.
                properties.ActionInputs.Add(new ActionInput { ElementTypeId = action.ActionAttributes.Single(a => a.Name == input[0]).Id, OutputValue = input[1] });
            }

            ActionResult result = action.Run(properties);
            Console.WriteLine("Result: " + result.Result);
            foreach (ActionOutput output in result.Outputs)
                Console.WriteLine(output.Name + ": " + output.Value);
            foreach (Message message in properties.Wizard.Messages)
                Console.WriteLine(message.Level + ": " + message.Text);
            // Exit code 0 only for Success; any other result gives 1.
            return result.Result == ActionResultType.Success ? 0 : 1;
        }
    }
}
