/*
 * Creates or updates one Salesforce object per run and returns its id as the "ObjectID" output.
 * GetActionSettings builds the settings from the business unit and the action inputs, and
 * AddFieldValue parses the "Field" inputs into name/value pairs. Run then either looks up an
 * existing id through an upsert field or goes straight to creation. SalesforceHelper receives the
 * settings object, and Run writes the found or created id back onto it before update or output.
 */
namespace SalesforceConnector
{
    using Intelledox.Action;
    using Intelledox.Model;
    using Intelledox.QAWizard;
    using Newtonsoft.Json;
    using Salesforce.Common.Models;
    using Salesforce.Force;
    using System;
    using System.Net.Http;

    /// <summary>
    /// Action provider representing the various Salesforce Object actions
    /// </summary>
    public class CreateSalesforceObjectAction : ActionProvider
    {
        System.Guid _actionTypeId = new System.Guid("cdccf2b4-d6fa-4170-9bae-18206a803d76");
        string _actionTypeName = "Create Salesforce Object Action";

        System.Guid _input_SfObjectType = new System.Guid("6c19f24c-5a28-4176-96f5-967c7dcdfd18");
        System.Guid _input_Field = new System.Guid("06e440da-4485-493a-bfcf-2717dcd5c8a8");
        System.Guid _input_ExternalIdFieldName = new System.Guid("f933511c-2442-48e6-ac93-bfe59a0a6447");
        System.Guid _input_ExternalIdFieldValue = new System.Guid("863aceed-7a71-4ca3-be53-638892e66d18");

        System.Guid _output_ID = new System.Guid("98bf123d-abda-46bd-bc6f-923bc71d4a9b");
        string _output_ID_Name = "ObjectID";

        


        /// <summary>
        /// Create a new SalesForce Connector Action Provider
        /// </summary>
        public CreateSalesforceObjectAction()
        {
            // Registers the connector settings element types through this provider, alongside the
            // action type registered below.
            SalesforceConnectorSettings.RegisterConnectorSettings(this);

            RegisterActionType(_actionTypeId, _actionTypeName, false);
            RegisterActionAttribute(_actionTypeId, _input_SfObjectType, "Object Type*", 1, true);
            RegisterActionAttribute(_actionTypeId, _input_Field, "Field", 0, false);
            RegisterActionAttribute(_actionTypeId, _input_ExternalIdFieldName, "Upsert Check Field Name", 1, false);
            RegisterActionAttribute(_actionTypeId, _input_ExternalIdFieldValue, "Upsert Check Field Value", 1, false);

            RegisterActionOutput(_actionTypeId, _output_ID, _output_ID_Name);
        }

        /// <summary>
        /// Backslash-escapes single quotes and turns slashes into spaces before the value is used
        /// in a lookup. For example, "O'Brien/AU" becomes "O\'Brien AU". A null value throws, and
        /// the catch in Run turns that into an error message.
        /// </summary>
        protected string EscapeText(string value)
        {
            return value.Replace("'", "\\'").Replace("/", " ");
        }

        public override System.Guid ActionTypeID()
        { return _actionTypeId; }
        
        public override bool SupportsUI()
        { return false; }

        public override bool SupportsRun()
        { return true; }


        public override ActionResult Run(ActionProperties properties)
        {
            ActionResult result = new ActionResult { Result = ActionResultType.Error };

            try
            {
                SalesforceConnectorSettings actionSettings = GetActionSettings(properties);
                if (actionSettings.DebugMode) { AddInfoMessage("Begin Create Object Action", properties); }

                if (string.IsNullOrEmpty(actionSettings.SfObjectType))
                {
                    properties.AddMessage("Create Salesforce Object Action error: Object Type cannot be blank. Check Design Settings on the Action: " + properties.Action.ActionModel.Name);
                    result.Result = ActionResultType.Error;
                }
                else
                {
                    SalesforceHelper sfHelper = new SalesforceHelper(actionSettings);

                    // The lookup runs only when both the upsert field name and its value are
                    // non-empty. Otherwise SfObjectId keeps its initial empty string and a new
                    // object is always created.
                    if (!string.IsNullOrEmpty(actionSettings.SfExternalIdName) && !string.IsNullOrEmpty(actionSettings.SfExternalId))
                    {
                        actionSettings.SfObjectId = sfHelper.FindObjectId(actionSettings.SfExternalIdName, EscapeText(actionSettings.SfExternalId));
                    }

                    // An empty result from FindObjectId falls through to creation, so a lookup
                    // that finds nothing still produces an object.
                    if (string.IsNullOrEmpty(actionSettings.SfObjectId))
                    {
                        actionSettings.SfObjectId = sfHelper.CreateObject();
                        if (actionSettings.DebugMode) { AddInfoMessage("Created Object " + actionSettings.SfObjectType + " Id " + actionSettings.SfObjectId, properties); }
                    }
                    else
                    {
                        // UpdateObject takes no id argument. The id it needs was stored above on
                        // the settings object this helper was built with.
                        sfHelper.UpdateObject();
                        if (actionSettings.DebugMode) { AddInfoMessage("Updated Object " + actionSettings.SfObjectType + " Id " + actionSettings.SfObjectId, properties); }
                    }

                    // The output carries whichever id was used, created or found, so later actions
                    // can reference the object.
                    result.Outputs.Add(new ActionOutput { ID = _output_ID, Name = _output_ID_Name, Value = actionSettings.SfObjectId });
                    result.Result = ActionResultType.Success;
                }
            }
            catch (Exception ex)
            {
                properties.AddMessage("Create Salesforce Object Action error: " + ex.Message);
                result.Result = ActionResultType.Error;
            }

            return result;
        }

        /// <summary>
        /// Prefixes the action's model name and adds the text as an Info message to the wizard. It
        /// is static so the document action can reuse it.
        /// </summary>
        public static void AddInfoMessage(string message, ActionProperties properties)
        {
            properties.Wizard.AddMessage(new Message(properties.Action.ActionModel.Name + ": " + message, MessageLevel.Info));
        }


        /// <summary>
        /// DebugMode is already loaded from the business unit before the loop, so the per-input
        /// debug messages depend on that setting and not on the inputs. For repeated scalar inputs,
        /// the last value wins.
        /// </summary>
        SalesforceConnectorSettings GetActionSettings(ActionProperties properties)
        {
            SalesforceConnectorSettings actionSettings = new SalesforceConnectorSettings(properties.BusinessUnitGuid);
            foreach (ActionInput ai in properties.ActionInputs)
            {
                if (ai.ElementTypeId == _input_SfObjectType)
                {
                    actionSettings.SfObjectType = ai.OutputValue;
                    if (actionSettings.DebugMode) { AddInfoMessage("ObjectId::" + ai.OutputValue, properties); }
                }
                else if (ai.ElementTypeId == _input_ExternalIdFieldName)
                {
                    actionSettings.SfExternalIdName = ai.OutputValue;
                    if (actionSettings.DebugMode) { AddInfoMessage("ExternalIdName::" + ai.OutputValue, properties); }
                }
                else if (ai.ElementTypeId == _input_ExternalIdFieldValue)
                {
                    actionSettings.SfExternalId = ai.OutputValue;
                    if (actionSettings.DebugMode) { AddInfoMessage("ExternalIdValue::" + ai.OutputValue, properties); }
                }
                else if (ai.ElementTypeId == _input_Field)
                {
                    AddFieldValue(actionSettings, ai, properties);
                }
            }

            return actionSettings;
        }

        /// <summary>
        /// Adds a "Field" input, Name=Value, to the field values of the settings
        /// </summary>
        internal static void AddFieldValue(SalesforceConnectorSettings actionSettings, ActionInput ai, ActionProperties properties)
        {
            // This keeps the Add below working even if FieldValues has been set to null after
            // construction.
            if (actionSettings.FieldValues == null)
                actionSettings.FieldValues = new System.Collections.Generic.Dictionary<string, string>();

            // Split the input whack into field name and field value
            if (ai.OutputValue.Contains("="))
            {
                string[] parts = ai.OutputValue.Split(new char[] { '=' }, 2);
                string fieldName = parts[0].Trim();
                // Trace for the input Notes = "Say \"hi\" | bye": the name is "Notes". Trimming
                // removes the surrounding quotes, leaving Say \"hi\" | bye. Each \" becomes ", and
                // | becomes ;, giving Say "hi" ; bye. All leading and trailing quote characters
                // are stripped, not just one pair.
                string fieldValue = parts[1].Trim().TrimStart(new char[] { '\"' }).TrimEnd(new char[] { '\"' }).Replace("\\\"", "\"").Replace("|", ";");
                // When a field name is repeated, the first value is kept and later ones are
                // dropped without a message.
                if (!actionSettings.FieldValues.ContainsKey(fieldName))
                {
                    actionSettings.FieldValues.Add(fieldName, fieldValue);
                    if (actionSettings.DebugMode) { AddInfoMessage("Input::" + ai.OutputValue, properties); }
                }
            }
        }

    }
}
