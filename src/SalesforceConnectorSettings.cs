namespace SalesforceConnector
{
    using Provider.InfinitiProviderBase;
    using Intelledox.Controller;
    using Intelledox.Model;
    using System;
    using System.Collections.Generic;
    using System.Security.Cryptography;

    /// <summary>
    /// A container class for all the required connection settings to talk to a given SalesForce deployment
    /// </summary>
    /// <remarks>Retrieves all its settings from a given Design Service</remarks>
    internal class SalesforceConnectorSettings
    {
        #region Private Variables
        private static string _licenseModuleKey = "";

        /// <summary>
        /// These ids key the stored connector settings. RegisterConnectorSettings and
        /// GetConnectorSettings must use the same ids, or stored values can no longer be found.
        /// </summary>
        private static System.Guid _SettingsType = new System.Guid("ef957fe0-bcb3-4da3-a943-6a002fb0d9ac");
        private static string _SettingsTypeName = "Salesforce Connector";
        private static System.Guid _Setting_Username = new System.Guid("8e1364cb-fde4-4db7-bc73-ab700f5e3cb0");

        private static System.Guid _Setting_Password = new System.Guid("e941a616-38d5-4ed6-800d-b24e38376579");

        private static System.Guid _Setting_Token = new System.Guid("681e3130-a970-47a3-b270-3e93ebda12b6");

        private static System.Guid _Setting_ConsumerKey = new System.Guid("e4b1c083-d921-4723-b3af-aceb4a5ebfb0");

        private static System.Guid _Setting_ConsumerSecret = new System.Guid("3140ecaa-890a-4519-950d-52508f2f8b8b");

        private static System.Guid _Setting_Url = new System.Guid("0e400a2d-7392-4df3-bbcf-3ccbd6b5ce42");

        private static System.Guid _Setting_DebugMode = new System.Guid("50a7a563-569f-4fb1-b02f-d47c83d6202b");
        #endregion


        /// <summary>
        /// Returns the licensing module key
        /// </summary>
        /// <returns></returns>
        public static string GetLicenseModuleKey()
        {
            return _licenseModuleKey;
        }

        /// <summary>
        /// Registers the Salesforce connector settings from the calling provider.
        /// </summary>
        /// <param name="caller">The caller provider.</param>
        public static void RegisterConnectorSettings(InfinitiProviderBase caller)
        {
            // Must be called by a provider before any settings can be stored or read for this
            // type.
            caller.RegisterConnectorSettingsType(_SettingsType, _SettingsTypeName);
            caller.RegisterConnectorSettingsElementType(_Setting_Username, _SettingsType, "Username", false, 0, "");
            caller.RegisterConnectorSettingsElementType(_Setting_Password, _SettingsType, "Password", true, 1, "");
            caller.RegisterConnectorSettingsElementType(_Setting_Token, _SettingsType, "User Token", false, 2, "");
            caller.RegisterConnectorSettingsElementType(_Setting_ConsumerKey, _SettingsType, "Consumer Key", false, 3, "");
            caller.RegisterConnectorSettingsElementType(_Setting_ConsumerSecret, _SettingsType, "Consumer Secret", false, 3, "");
            caller.RegisterConnectorSettingsElementType(_Setting_Url, _SettingsType, "Authentication URL", false, 3, "https://login.salesforce.com/services/oauth2/token");
            // The default "False" has to stay parseable by Boolean.Parse in GetConnectorSettings.
            caller.RegisterConnectorSettingsElementType(_Setting_DebugMode, _SettingsType, "Debug Mode [true|false]", false, 5, "False");
        }

        #region Public & Internal Variables
        /// <summary>
        /// Field initialisers run before every constructor body. Username through ConsumerSecret
        /// start as null. Url and SfObjectType have defaults that the Guid constructor replaces for
        /// Url.
        /// </summary>
        internal string Username, Password, Token, ConsumerKey, ConsumerSecret, Url = "https://login.salesforce.com/services/oauth2/token", SfObjectType = string.Empty;
        internal bool DebugMode;
        /// <summary>
        /// Starts empty, so AddFieldValue can add to it without first creating it.
        /// </summary>
        internal Dictionary<string, string> FieldValues = new Dictionary<string, string>();
        internal string SfObjectId = string.Empty,
                        SfExternalId = string.Empty,
                        SfExternalIdName = string.Empty;
        #endregion

        /// <summary>
        /// Setup a new <see cref="SalesforceConnectorSettings" /> by querying the SalesForce config for a given Business Unit ID
        /// </summary>
        /// <param name="businessUnitGuid">The id for a given SalesForce deployment</param>
        public SalesforceConnectorSettings(Guid businessUnitGuid)
        {
            GetConnectorSettings(businessUnitGuid);
        }

        /// <summary>
        /// Creates a new <see cref="SalesforceConnectorSettings"/> with the given settings
        /// </summary>
        /// <param name="username">SalesForce account username</param>
        /// <param name="password">SalesForce account password</param>
        /// <param name="token">SalesForce account token</param>
        /// <param name="consumerKey">SalesForce application key</param>
        /// <param name="consumerSecret">SalesForce application secret token</param>
        /// <param name="url">SalesForce API URL</param>
        /// <param name="debugMode">Run the connector in debug mode</param>
        public SalesforceConnectorSettings(string username, string password, string token, string consumerKey, string consumerSecret, string url, bool debugMode)
        {
            Username = username;
            Password = password;
            Token = token;
            ConsumerKey = consumerKey;
            ConsumerSecret = consumerSecret;
            Url = url;
            DebugMode = debugMode;
        }

        /// <summary>
        /// Creates a new, empty <see cref="SalesforceConnectorSettings"/> .
        /// </summary>
        public SalesforceConnectorSettings()
        {

        }

        /// <summary>
        /// Gets the connector settings from the design site.
        /// </summary>
        /// <param name="businessUnitGuid">The business unit unique identifier.</param>
        private void GetConnectorSettings(Guid businessUnitGuid)
        {
            ConnectorSettingsElementTypeCollection settings = ConnectorSettingsElementTypeController.GetConnectorSettingsElementTypes(businessUnitGuid, _SettingsType);

            Username = settings[_Setting_Username].ElementValue;
            Password = settings[_Setting_Password].ElementValue;
            Token = settings[_Setting_Token].ElementValue;

            ConsumerKey = settings[_Setting_ConsumerKey].ElementValue;
            ConsumerSecret = settings[_Setting_ConsumerSecret].ElementValue;

            Url = settings[_Setting_Url].ElementValue;
            
            // Boolean.Parse throws FormatException for any other text, such as "yes" or "1".
            DebugMode = Boolean.Parse(settings[_Setting_DebugMode].ElementValue);
        }
    }
}
