// Stand-in for the Intelledox Infiniti host, which is not to be had here: only the members that the
// connector calls, plus what a host reads of what the providers register and the connector settings
// values of each business unit, which the host sets. It is not the host, and it shows no pages.
namespace Provider.InfinitiProviderBase
{
    using System;
    using Intelledox.Controller;
    using Intelledox.Model;

    public abstract class InfinitiProviderBase
    {
        public void RegisterConnectorSettingsType(Guid settingsTypeId, string name)
        {
            // The host lists settings types on its admin pages only; nothing here shows them.
        }

        public void RegisterConnectorSettingsElementType(Guid id, Guid settingsTypeId, string name, bool encrypted, int sortOrder, string defaultValue)
        {
            ConnectorSettingsElementTypeController.ElementTypes[id] = new ConnectorSettingsElementType { Id = id, SettingsTypeId = settingsTypeId, Name = name, DefaultValue = defaultValue };
        }
    }
}

namespace Intelledox.Controller
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using Intelledox.Model;

    public static class ConnectorSettingsElementTypeController
    {
        /// <summary>The element types that the providers registered, by id.</summary>
        public static readonly ConcurrentDictionary<Guid, ConnectorSettingsElementType> ElementTypes = new ConcurrentDictionary<Guid, ConnectorSettingsElementType>();

        private static readonly ConcurrentDictionary<(Guid, Guid), string> _values = new ConcurrentDictionary<(Guid, Guid), string>();

        /// <summary>Sets the value of a connector setting for a business unit, as the host's admin pages do.</summary>
        public static void SetElementValue(Guid businessUnitGuid, Guid elementTypeId, string value)
        {
            _values[(businessUnitGuid, elementTypeId)] = value;
        }

        public static ConnectorSettingsElementTypeCollection GetConnectorSettingsElementTypes(Guid businessUnitGuid, Guid settingsTypeId)
        {
            var result = new ConnectorSettingsElementTypeCollection();
            foreach (var type in ElementTypes.Values.Where(t => t.SettingsTypeId == settingsTypeId))
            {
                string value;
                result.Add(new ConnectorSettingsElementType { Id = type.Id, SettingsTypeId = settingsTypeId, Name = type.Name, DefaultValue = type.DefaultValue, ElementValue = _values.TryGetValue((businessUnitGuid, type.Id), out value) ? value : type.DefaultValue });
            }
            return result;
        }
    }
}

namespace Intelledox.Model
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    public class ConnectorSettingsElementType
    {
        public Guid Id { get; set; }
        public Guid SettingsTypeId { get; set; }
        public string Name { get; set; }
        public string DefaultValue { get; set; }
        public string ElementValue { get; set; }
    }

    public class ConnectorSettingsElementTypeCollection : KeyedCollection<Guid, ConnectorSettingsElementType>
    {
        protected override Guid GetKeyForItem(ConnectorSettingsElementType item)
        {
            return item.Id;
        }
    }

    public enum MessageLevel { Info, Warning, Error }

    public class Message
    {
        public Message(string text, MessageLevel level)
        {
            Text = text;
            Level = level;
        }

        public string Text { get; }
        public MessageLevel Level { get; }
    }

    public enum ClauseType { SimpleComparison, Compound, AnyCompound }

    public enum ComparisonType { Equal, NotEquals, GreaterThan, GreaterThanSame, LessThan, LessThanSame, Begins, Ends, Contains, DoesNotContain, InString, NotInString }

    public class DataFilter
    {
        public ClauseType DataFilterType { get; set; }
        public List<DataFilter> SubFilters { get; set; } = new List<DataFilter>();
        public string FieldName { get; set; }
        public ComparisonType CompareType { get; set; }
        public string FieldValue { get; set; }
    }

    public class ObjectType
    {
        public ObjectType(Guid id, string name, bool listsObjects, bool filterable)
        {
            Id = id;
            Name = name;
        }

        public Guid Id { get; }
        public string Name { get; }
    }
}

namespace Intelledox.QAWizard
{
    using System.Collections.Generic;
    using Intelledox.Model;

    /// <summary>The form a user fills in; actions report to it.</summary>
    public class Wizard
    {
        public List<Message> Messages { get; } = new List<Message>();

        public void AddMessage(Message message)
        {
            Messages.Add(message);
        }
    }
}

namespace Intelledox.Action
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Intelledox.Model;
    using Intelledox.QAWizard;
    using Provider.InfinitiProviderBase;

    public abstract class ActionProvider : InfinitiProviderBase
    {
        /// <summary>The action types registered, id to name.</summary>
        public Dictionary<Guid, string> ActionTypes { get; } = new Dictionary<Guid, string>();
        public List<ActionAttribute> ActionAttributes { get; } = new List<ActionAttribute>();
        public List<ActionOutput> ActionOutputs { get; } = new List<ActionOutput>();

        protected void RegisterActionType(Guid actionTypeId, string name, bool hidden)
        {
            ActionTypes[actionTypeId] = name;
        }

        protected void RegisterActionAttribute(Guid actionTypeId, Guid id, string name, int maxCount, bool required)
        {
            ActionAttributes.Add(new ActionAttribute { ActionTypeId = actionTypeId, Id = id, Name = name });
        }

        protected void RegisterActionOutput(Guid actionTypeId, Guid id, string name)
        {
            ActionOutputs.Add(new ActionOutput { ID = id, Name = name });
        }

        public abstract Guid ActionTypeID();
        public abstract bool SupportsRun();
        public abstract bool SupportsUI();
        public abstract ActionResult Run(ActionProperties properties);
    }

    public class ActionAttribute
    {
        public Guid ActionTypeId { get; set; }
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class ActionModel
    {
        public string Name { get; set; }
    }

    public class ActionInstance
    {
        public ActionModel ActionModel { get; set; } = new ActionModel();
    }

    /// <summary>A document that the form produced, handed to the action.</summary>
    public class ActionDocument
    {
        public string Name { get; set; }
        public Stream Content { get; set; }
    }

    public class ActionProperties
    {
        public Wizard Wizard { get; set; } = new Wizard();
        public ActionInstance Action { get; set; } = new ActionInstance();
        public Guid BusinessUnitGuid { get; set; }
        public List<ActionInput> ActionInputs { get; set; } = new List<ActionInput>();
        public List<ActionDocument> Documents { get; set; } = new List<ActionDocument>();

        public void AddMessage(string message)
        {
            Wizard.AddMessage(new Message(message, MessageLevel.Error));
        }
    }

    public class ActionInput
    {
        public Guid ElementTypeId { get; set; }
        public string OutputValue { get; set; }
    }

    public enum ActionResultType { Success, Error }

    public class ActionOutput
    {
        public Guid ID { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class ActionResult
    {
        public ActionResultType Result { get; set; }
        public List<ActionOutput> Outputs { get; } = new List<ActionOutput>();
    }
}

namespace Intelledox.Datasource
{
    using System;
    using System.Data;
    using System.Diagnostics;
    using Intelledox.Model;

    public abstract class DatasourceProvider
    {
        public abstract DataTable GetAvailableKeyFields(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication);
        public abstract DataTable GetData(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication);
        public abstract IDataReader GetDataReader(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication);
        public abstract DataTable GetSchema(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication);
        public abstract string[] ObjectList(string connectionString, Guid objectType, string username, string password, bool windowsAuthentication, string prefixText);
        public abstract ObjectType[] ObjectTypes();
        public abstract bool TestConnection(string connectionString, string userName, string password, bool windowsAuthentication);

        protected void LogEvent(string message, EventLogEntryType type)
        {
            Console.Error.WriteLine(type + ": " + message);
        }
    }

    public class IntelledoxDatasourceException : Exception
    {
        public IntelledoxDatasourceException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
