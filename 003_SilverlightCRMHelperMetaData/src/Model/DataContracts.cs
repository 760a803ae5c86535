/*
 * Defines the data contracts for the Organization service's SOAP messages, with names and
 * namespaces chosen so that DataContractSerializer writes and reads the service's own XML. A
 * request carries its name and a ParameterCollection, and a response carries its name and a
 * Results collection. Both collections, like a record's AttributeCollection, are lists of
 * KeyValuePair<string, object>. Because each value is typed as object, the KnownType list on
 * KeyValuePair names every concrete type the serializer may meet inside a pair. Callers find a
 * value with GetItem, which returns the first pair whose key matches.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace SilverlightCRMHelper.Model
{
    /// <summary>
    /// The XML namespaces the Organization service names its contracts in.
    /// </summary>
    internal static class Namespaces
    {
        public const string Contracts = "http://schemas.microsoft.com/xrm/2011/Contracts";
        /// <summary>
        /// This resolves to the Contracts namespace followed by "/Services", which is the namespace
        /// the service contract uses.
        /// </summary>
        public const string Services = Contracts + "/Services";
        public const string Metadata = "http://schemas.microsoft.com/xrm/2011/Metadata";
        public const string CrmContracts = "http://schemas.microsoft.com/crm/2011/Contracts";
    }

    /// <summary>
    /// One named value of a request, a response or a record. Its known types are every value the
    /// helpers send or read.
    /// </summary>
    [DataContract(Name = "KeyValuePairOf{0}{1}", Namespace = "http://schemas.datacontract.org/2004/07/System.Collections.Generic")]
    [KnownType(typeof(Entity))]
    [KnownType(typeof(EntityCollection))]
    [KnownType(typeof(EntityReference))]
    [KnownType(typeof(OptionSetValue))]
    [KnownType(typeof(QueryExpression))]
    [KnownType(typeof(EntityMetadata))]
    [KnownType(typeof(ObservableCollection<EntityMetadata>))]
    [KnownType(typeof(EntityFilters))]
    [KnownType(typeof(RibbonLocationFilters))]
    public class KeyValuePair<TKey, TValue>
    {
        /// <summary>
        /// The serializer does not run this constructor when it reads a pair; it sets Key and Value
        /// through their DataMember properties.
        /// </summary>
        public KeyValuePair(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }

        /// <summary>
        /// The contract name fills {0} and {1} with the data contract names of TKey and TValue, so
        /// a string-to-object pair is written as KeyValuePairOfstringanyType.
        /// </summary>
        [DataMember]
        public TKey Key { get; set; }

        [DataMember]
        public TValue Value { get; set; }
    }

    /// <summary>
    /// As a List, this collection allows two pairs with the same key, and GetItem then returns only
    /// the first of them.
    /// </summary>
    [CollectionDataContract(Name = "ParameterCollection", Namespace = Namespaces.Contracts)]
    public class ParameterCollection : List<KeyValuePair<string, object>>
    {
    }

    /// <summary>
    /// Each attribute of a record is one pair here, keyed by the attribute's logical name.
    /// </summary>
    [CollectionDataContract(Name = "AttributeCollection", Namespace = Namespaces.Contracts)]
    public class AttributeCollection : List<KeyValuePair<string, object>>
    {
    }

    [DataContract(Namespace = Namespaces.Contracts)]
    public class OrganizationRequest
    {
        [DataMember]
        public ParameterCollection Parameters { get; set; }

        [DataMember]
        public string RequestName { get; set; }
    }

    [DataContract(Namespace = Namespaces.Contracts)]
    public class OrganizationResponse
    {
        [DataMember]
        public string ResponseName { get; set; }

        [DataMember]
        public ParameterCollection Results { get; set; }
    }

    [DataContract(Namespace = Namespaces.Contracts)]
    public class Entity
    {
        [DataMember]
        public AttributeCollection Attributes { get; set; }

        /// <summary>
        /// An Id that is never set stays Guid.Empty.
        /// </summary>
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string LogicalName { get; set; }
    }

    [DataContract(Namespace = Namespaces.Contracts)]
    public class EntityCollection
    {
        [DataMember]
        public ObservableCollection<Entity> Entities { get; set; }
    }

    [DataContract(Namespace = Namespaces.Contracts)]
    public class EntityReference
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string LogicalName { get; set; }
    }

    [DataContract(Namespace = Namespaces.Contracts)]
    public class OptionSetValue
    {
        [DataMember]
        public int Value { get; set; }
    }

    [DataContract(Namespace = Namespaces.Contracts)]
    public class QueryExpression
    {
        [DataMember]
        public ColumnSet ColumnSet { get; set; }

        [DataMember]
        public string EntityName { get; set; }
    }

    [DataContract(Namespace = Namespaces.Contracts)]
    public class ColumnSet
    {
        /// <summary>
        /// When this is true the query asks for every attribute, and no list of column names is
        /// sent.
        /// </summary>
        [DataMember]
        public bool AllColumns { get; set; }
    }

    [DataContract(Namespace = Namespaces.Metadata)]
    public class EntityMetadata
    {
        [DataMember]
        public string LogicalName { get; set; }

        [DataMember]
        public Guid MetadataId { get; set; }
    }

    /// <summary>
    /// Flags lets values be combined, for example Entity | Attributes = 3.
    /// </summary>
    [Flags]
    [DataContract(Namespace = Namespaces.Metadata)]
    public enum EntityFilters
    {
        [EnumMember]
        Entity = 1,
        /// <summary>
        /// Default has the same value as Entity (1), so it is an alias and not a separate filter.
        /// </summary>
        [EnumMember]
        Default = 1,
        [EnumMember]
        Attributes = 2,
        [EnumMember]
        Privileges = 4,
        [EnumMember]
        Relationships = 8,
        /// <summary>
        /// All is 15, which is 1 | 2 | 4 | 8, the union of the four distinct filters.
        /// </summary>
        [EnumMember]
        All = 15
    }

    [Flags]
    [DataContract(Namespace = Namespaces.CrmContracts)]
    public enum RibbonLocationFilters
    {
        [EnumMember]
        Form = 1,
        [EnumMember]
        HomepageGrid = 2,
        [EnumMember]
        SubGrid = 4,
        /// <summary>
        /// All is 7, which is Form | HomepageGrid | SubGrid (1 | 2 | 4).
        /// </summary>
        [EnumMember]
        All = 7
    }
}
