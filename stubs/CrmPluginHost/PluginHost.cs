// Stand-in, not part of the product: a plain replacement of the CRM server's plug-in pipeline,
// built on the real Microsoft.Xrm.Sdk types. It keeps records in memory and runs one IPlugin for a
// Create or Update message on a stored record, as a step with a "PostImage" post image would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace CrmPluginHost
{
    /// <summary>
    /// Hands a plug-in its execution context, an organization service factory and a tracing service.
    /// </summary>
    public class PluginHost : IServiceProvider, IOrganizationServiceFactory, ITracingService
    {
        private RemoteExecutionContext context;

        /// <summary>
        /// The records the host holds, answered to the plug-in through IOrganizationService.
        /// </summary>
        public InMemoryOrganizationService Service { get; } = new InMemoryOrganizationService();

        /// <summary>
        /// Runs the plug-in for a Create or Update message on the stored record with the given id.
        /// </summary>
        public void Execute(IPlugin plugin, string messageName, string entityName, Guid id, int depth = 1)
        {
            context = new RemoteExecutionContext
            {
                MessageName = messageName,
                PrimaryEntityName = entityName,
                PrimaryEntityId = id,
                Depth = depth,
                UserId = Guid.NewGuid()
            };
            if (messageName == "Update")
                context.PostEntityImages["PostImage"] = Service.Records[id];
            plugin.Execute(this);
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IPluginExecutionContext))
                return context;
            if (serviceType == typeof(IOrganizationServiceFactory) || serviceType == typeof(ITracingService))
                return this;
            return null;
        }

        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            return Service;
        }

        public void Trace(string format, params object[] args)
        {
            Console.WriteLine(args.Length == 0 ? format : string.Format(format, args));
        }
    }

    /// <summary>
    /// Answers the calls the plug-in makes from the stored records; the others are not supported.
    /// </summary>
    public class InMemoryOrganizationService : IOrganizationService
    {
        public Dictionary<Guid, Entity> Records { get; } = new Dictionary<Guid, Entity>();

        public Guid Create(Entity entity)
        {
            if (entity.Id == Guid.Empty)
                entity.Id = Guid.NewGuid();
            Records[entity.Id] = entity;
            return entity.Id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            Entity record;
            if (!Records.TryGetValue(id, out record) || record.LogicalName != entityName)
                throw new InvalidOperationException(entityName + " With Id = " + id + " Does Not Exist");
            return record;
        }

        public void Update(Entity entity)
        {
            Entity record = Retrieve(entity.LogicalName, entity.Id, null);
            foreach (var attribute in entity.Attributes)
                record[attribute.Key] = attribute.Value;
        }

        /// <summary>
        /// Runs an aggregate FetchXML query: the sum of an attribute over the records whose reference
        /// in the condition's attribute points at the condition's value.
        /// </summary>
        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            XElement fetch = XElement.Parse(((FetchExpression)query).Query);
            XElement entity = fetch.Element("entity");
            XElement sum = entity.Elements("attribute").Single(a => (string)a.Attribute("aggregate") == "sum");
            XElement condition = entity.Descendants("condition").Single();
            string summed = (string)sum.Attribute("name");
            string regarding = (string)condition.Attribute("attribute");
            Guid regardingId = Guid.Parse((string)condition.Attribute("value"));

            var durations = Records.Values
                .Where(r => r.GetAttributeValue<EntityReference>(regarding)?.Id == regardingId && r.Contains(summed))
                .Select(r => r.GetAttributeValue<int>(summed))
                .ToList();
            var row = new Entity((string)entity.Attribute("name"));
            if (durations.Count > 0)
                row[(string)sum.Attribute("alias")] = new AliasedValue(row.LogicalName, summed, durations.Sum());
            return new EntityCollection(new List<Entity> { row });
        }

        public void Delete(string entityName, Guid id)
        {
            throw new NotSupportedException();
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            throw new NotSupportedException();
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException();
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException();
        }
    }
}
