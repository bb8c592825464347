/*
 * Uploads every document produced by a run to Salesforce and links each one to a single entity id.
 * Run loads the connector settings for the business unit, sorts the action inputs by their
 * registered GUIDs into the entity id, visibility and share type, and passes any "Field" inputs to
 * the shared AddFieldValue parser. It then hands each document to a SalesforceHelper built from
 * those settings. Debug messages go through the object action's AddInfoMessage.
 */
namespace SalesforceConnector
{
    using Intelledox.Action;
    using Intelledox.QAWizard;
    using Salesforce.Force;
    using System;
    using System.Net.Http;

    internal class CreateSalesforceDocument : ActionProvider
    {
        System.Guid _actionTypeId = new System.Guid("302dbf58-c8a1-4ec9-88bd-9ddeaa4bc320");
        string _actionTypeName = "Create Salesforce Document Action";
        System.Guid _input_SfRelatedObjectID = new System.Guid("6cd96ca1-9a98-470c-a3b2-faa653ffba85");
        System.Guid _input_Field = new System.Guid("8473ee49-0cae-4f03-806b-45838a8764a6");
        System.Guid _input_FieldVisibility = new System.Guid("dcfbbbbc-b26a-47df-acde-9fc4d5a73714");
        System.Guid _input_FieldShareType = new System.Guid("00544ae9-c9d7-4e51-91ec-b092f626a858");
        
        public CreateSalesforceDocument()
        {
            // The four attribute GUIDs registered here are the ones Run compares against each
            // input's ElementTypeId, so they must stay in step with the fields above.
            RegisterActionType(_actionTypeId, _actionTypeName, false);
            RegisterActionAttribute(_actionTypeId, _input_SfRelatedObjectID, "Entity Id to Link to", 1, true);
            RegisterActionAttribute(_actionTypeId, _input_Field, "Field", 0, false);
            RegisterActionAttribute(_actionTypeId, _input_FieldVisibility, "Document Visibility", 1, false);
            RegisterActionAttribute(_actionTypeId, _input_FieldShareType, "Document Share Type", 1, false); 
        }
        
        public override System.Guid ActionTypeID()
        {
            return _actionTypeId;
        }
        
        public override bool SupportsRun()
        {
            return true;
        }
        public override bool SupportsUI()
        {
            return false;
        }

        public override ActionResult Run(ActionProperties properties)
        {
            // The result starts as Error, so only the path that reaches the end of the upload loop
            // reports Success.
            ActionResult result = new ActionResult { Result = ActionResultType.Error };

            try
            {
                // The constructor loads credentials and parses DebugMode for this business unit. A
                // failure there, such as a DebugMode value that is not "true" or "false", surfaces
                // in the catch below.
                SalesforceConnectorSettings connectorActionSettings = new SalesforceConnectorSettings(properties.BusinessUnitGuid);
                string entityId = string.Empty, visibility = string.Empty, shareType = string.Empty;
                // When the same input appears more than once, the last value wins for entity id,
                // visibility and share type. Field inputs with a repeated name keep their first
                // value.
                foreach (ActionInput input in properties.ActionInputs)
                {
                    if (input.ElementTypeId == _input_SfRelatedObjectID)
                        entityId = input.OutputValue;
                    else if (input.ElementTypeId == _input_FieldVisibility)
                        visibility = input.OutputValue;
                    else if (input.ElementTypeId == _input_FieldShareType)
                        shareType = input.OutputValue;
                    else if (input.ElementTypeId == _input_Field)
                        CreateSalesforceObjectAction.AddFieldValue(connectorActionSettings, input, properties);
                }

                if (connectorActionSettings.DebugMode)
                {
                    CreateSalesforceObjectAction.AddInfoMessage("Begin Create Document Action for Entity Id " + entityId, properties);
                }

                // The blank check runs only after every input has been read, so the entity id may
                // come from any position in the input list.
                if (string.IsNullOrEmpty(entityId))
                {
                    properties.AddMessage("Create Salesforce Document Action error: Entity Id to Link to cannot be blank. Check Design Settings on the Action: " + properties.Action.ActionModel.Name);
                    result.Result = ActionResultType.Error;
                }
                else
                {
                    SalesforceHelper sfHelper = new SalesforceHelper(connectorActionSettings);

                    // Each document is created and linked on its own. If one throws, the documents
                    // before it stay in Salesforce but the action reports Error. With no documents
                    // the loop is skipped and the result is still Success.
                    foreach (ActionDocument document in properties.Documents)
                    {
                        // Visibility and share type are passed as empty strings when their inputs
                        // are absent.
                        string documentId = sfHelper.CreateDocument(document.Name, SqlHelper.ReadToEnd(document.Content), entityId, shareType, visibility);

                        if (connectorActionSettings.DebugMode)
                        {
                            CreateSalesforceObjectAction.AddInfoMessage("Linked Document " + document.Name + " Id " + documentId + " to " + entityId, properties);
                        }
                    }

                    result.Result = ActionResultType.Success;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are not rethrown. The message is added to the run and the Error
                // result is returned.
                properties.AddMessage("Create Salesforce Document Action error: " + ex.Message);
                result.Result = ActionResultType.Error;
            }

            return result;
        }

    }
}
