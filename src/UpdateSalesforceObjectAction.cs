/*
 * Registers an action that updates one existing Salesforce record and runs it. Construction
 * registers the action type with three inputs (object type, object id, a repeatable "key=value"
 * field) and one output. Run first collects the inputs into a SalesforceConnectorSettings, checks
 * that the type and id are present, then hands the settings to SalesforceHelper.UpdateObject. On
 * success it returns the same id as output; any failure becomes a message on the properties and an
 * Error result.
 */
namespace SalesforceConnector
{
    using System;
    using System.Collections.Generic;
    using Intelledox.Action;
    using Intelledox.Model;
    using Intelledox.QAWizard;

    /// <summary>
    /// The GUIDs below are the keys that Run matches against each ActionInput.ElementTypeId, so
    /// they must stay the same as the registered ones.
    /// </summary>
    internal class UpdateSalesforceObjectAction : ActionProvider
    {
        private Guid _actionTypeId = new Guid("53e3173e-31d9-4030-bf73-d71a4e37aea2");
        private string _actionTypeName = "Update Salesforce Object Action";

        private Guid _input_SfObjectType = new Guid("af903ba1-eeaa-4874-bc5f-e60f9fb1539c");
        private Guid _input_SfObjectId = new Guid("52452d9e-5da7-48e2-ad50-5dabdc96ac24");
        private Guid _input_Field = new Guid("b82d0ebb-1214-47ba-b2e2-ce32a27e0c6e");

        private Guid _output_ID = new Guid("989152cc-3cfc-4984-9b45-7a1d8fcf09c9");
        private string _output_ID_Name = "ObjectID";

        public UpdateSalesforceObjectAction()
        {
            RegisterActionType(_actionTypeId, _actionTypeName, false);
            RegisterActionAttribute(_actionTypeId, _input_SfObjectType, "Object Type*", 1, true);
            RegisterActionAttribute(_actionTypeId, _input_SfObjectId, "Object Id*", 1, true);
            // Field is registered with different arguments from the two required inputs;
            // GetActionSettings accepts any number of Field inputs and merges them into one
            // dictionary.
            RegisterActionAttribute(_actionTypeId, _input_Field, "Field", 0, false);

            RegisterActionOutput(_actionTypeId, this._output_ID, this._output_ID_Name);
        }

        public override Guid ActionTypeID()
        {
            return _actionTypeId;
        }

        public override ActionResult Run(ActionProperties properties)
        {
            // Starts as Error so that every path not reaching the explicit Success assignment
            // returns a failure.
            ActionResult result = new ActionResult { Result = ActionResultType.Error };

            try
            {
                SalesforceConnectorSettings connectorActionSettings = this.GetActionSettings(properties);
                if (connectorActionSettings.DebugMode)
                {
                    CreateSalesforceObjectAction.AddInfoMessage("Begin Update Object Action", properties);
                }

                // Both values are required; when either is blank the helper is never created and
                // nothing is sent to Salesforce.
                if (string.IsNullOrEmpty(connectorActionSettings.SfObjectId) || string.IsNullOrEmpty(connectorActionSettings.SfObjectType))
                {
                    properties.AddMessage("Update Salesforce Object Action error: Object Type and Object Id cannot be blank. Check Design Settings on the Action: " + properties.Action.ActionModel.Name);
                    result.Result = ActionResultType.Error;
                }
                else
                {
                    SalesforceHelper sfHelper = new SalesforceHelper(connectorActionSettings);

                    sfHelper.UpdateObject();

                    if (!string.IsNullOrEmpty(connectorActionSettings.SfObjectId))
                    {
                        // The output echoes the id that was supplied as input; it is not read back
                        // from Salesforce.
                        var output = new ActionOutput { ID = _output_ID, Name = _output_ID_Name, Value = connectorActionSettings.SfObjectId };
                        result.Outputs.Add(output);
                    }

                    if (connectorActionSettings.DebugMode)
                    {
                        CreateSalesforceObjectAction.AddInfoMessage("Updated Object " + connectorActionSettings.SfObjectType + " Id " + connectorActionSettings.SfObjectId, properties);
                    }

                    // Reached only if UpdateObject returned without throwing.
                    result.Result = ActionResultType.Success;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from reading settings or from the update are not rethrown; only the
                // message text reaches the user.
                properties.AddMessage("Update Salesforce Object Action error: " + ex.Message);
                result.Result = ActionResultType.Error;
            }

            return result;
        }

        public override bool SupportsRun()
        {
            return true;
        }

        public override bool SupportsUI()
        {
            return false;
        }

        private SalesforceConnectorSettings GetActionSettings(ActionProperties properties)
        {
            // Settings are built from the business unit first, so DebugMode is already known while
            // the inputs are read below.
            SalesforceConnectorSettings connectorActionSettings = new SalesforceConnectorSettings(properties.BusinessUnitGuid);

            foreach (ActionInput input in properties.ActionInputs)
            {
                if (input.ElementTypeId == this._input_SfObjectType)
                {
                    // If the same input appears more than once, the last value wins.
                    connectorActionSettings.SfObjectType = input.OutputValue;
                    if (connectorActionSettings.DebugMode)
                    {
                        CreateSalesforceObjectAction.AddInfoMessage("ObjectType::" + input.OutputValue, properties);
                    }
                }
                else if (input.ElementTypeId == this._input_SfObjectId)
                {
                    connectorActionSettings.SfObjectId = input.OutputValue;
                    if (connectorActionSettings.DebugMode)
                    {
                        CreateSalesforceObjectAction.AddInfoMessage("ObjectId::" + input.OutputValue, properties);
                    }
                }
                else if (input.ElementTypeId == this._input_Field)
                {
                    // The dictionary is created only when at least one Field input is present.
                    if (connectorActionSettings.FieldValues == null)
                        connectorActionSettings.FieldValues = new Dictionary<string, string>();

                    // Field inputs without '=' are ignored without any message.
                    if (input.OutputValue.Contains("="))
                    {
                        // The limit of 2 keeps later '=' signs in the value, e.g. Name = "a=b|c"
                        // gives key "Name" and raw value "a=b|c" with its quotes.
                        var keyVal = input.OutputValue.Split(new char[] { '=' }, 2);

                        string key = keyVal[0].Trim();
                        // All leading and trailing quotes are stripped before \" is turned into a
                        // quote, and every '|' becomes ';', so the example above ends as a=b;c.
                        string value = keyVal[1].Trim().TrimStart(new char[] { '"' }).TrimEnd(new char[] { '"' }).Replace("\\\"", "\"").Replace("|", ";");

                        // For a repeated key the first value is kept and later ones are dropped
                        // without a debug message.
                        if (!connectorActionSettings.FieldValues.ContainsKey(key))
                        {
                            connectorActionSettings.FieldValues.Add(key, value);

                            if (connectorActionSettings.DebugMode)
                            {
                                // Logs the raw input text, not the cleaned value.
                                CreateSalesforceObjectAction.AddInfoMessage("Input::" + input.OutputValue, properties);
                            }
                        }
                    }
                }
            }

            return connectorActionSettings;
        }


    }
}
