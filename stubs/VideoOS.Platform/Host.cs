// Stand-in for the host's plug-in base classes: background plug-ins, rule actions, events, item
// managers and licence information. Only the members PelviTia and its library call.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using VideoOS.Platform.Data;

namespace VideoOS.Platform.Background
{
    public abstract class BackgroundPlugin
    {
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public abstract void Init();
        public abstract void Close();
        public abstract List<EnvironmentType> TargetEnvironments { get; }
    }
}

namespace VideoOS.Platform.RuleAction
{
    public class ActionElement
    {
        public Collection<Guid> ItemKinds { get; set; }
        public string DefaultText { get; set; }
    }

    public class ActionDefinition
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string SelectionText { get; set; }
        public string DescriptionText { get; set; }
        public ActionElement ActionItemKind { get; set; }
    }

    public abstract class ActionManager
    {
        public abstract Collection<ActionDefinition> GetActionDefinitions();
        public abstract void ExecuteAction(Guid actionId, Collection<FQID> actionItems, BaseEvent sourceEvent);
    }
}

namespace VideoOS.Platform.Data
{
    public class EventSource
    {
        public FQID FQID { get; set; }
    }

    public class EventHeader
    {
        public EventSource Source { get; set; }
    }

    public class BaseEvent
    {
        public EventHeader EventHeader { get; set; }
    }
}

namespace VideoOS.Platform.Admin
{
    public class ItemManager
    {
        public virtual Item CreateItem(Item parentItem, FQID suggestedFQID)
        {
            return new Item(suggestedFQID, "");
        }
    }
}

namespace VideoOS.Platform.License
{
    public class LicenseInformation
    {
        public enum CounterMethodEnum { Verifications, Items }

        public Guid PluginId { get; set; }
        public int Counter { get; set; }
        public CounterMethodEnum CounterMethod { get; set; }
        public string CustomData { get; set; }
        public string LicenseType { get; set; }
        public DateTime Expire { get; set; }
        public string Name { get; set; }
        public bool TrialMode { get; set; }
    }
}
