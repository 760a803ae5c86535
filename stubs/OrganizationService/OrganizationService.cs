// Stand-in, not part of the product: a plain replacement of the CRM server's Organization service,
// a WCF ServiceHost over BasicHttpBinding serving the Model's contract. It keeps everything in memory
// and computes each reply from the request and what it holds.
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using SilverlightCRMHelper;
using SilverlightCRMHelper.Model;

namespace OrganizationServiceStandIn
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class OrganizationService : IOrganizationService
    {
        private readonly System.Collections.Generic.List<Entity> records = new System.Collections.Generic.List<Entity>();
        private readonly System.Collections.Generic.Dictionary<string, XElement> solutions = new System.Collections.Generic.Dictionary<string, XElement>();
        private readonly System.Collections.Generic.Dictionary<string, Guid> metadataIds = new System.Collections.Generic.Dictionary<string, Guid>();

        /// <summary>
        /// The settings XML published with PublishXml, oldest first.
        /// </summary>
        public System.Collections.Generic.List<string> PublishedXml { get; } = new System.Collections.Generic.List<string>();

        /// <summary>
        /// Serves the Organization service on the URL given as the first argument until stopped.
        /// </summary>
        public static void Main(string[] args)
        {
            new OrganizationService().Open(args[0]);
            Console.WriteLine("Organization service stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public ServiceHost Open(string url)
        {
            var host = new ServiceHost(this, new Uri(url));
            host.AddServiceEndpoint(typeof(IOrganizationService), new BasicHttpBinding(), "");
            host.Open();
            return host;
        }

        public Guid Create(Entity entity)
        {
            // This stub always gives the record a new id, even when the caller set one, whereas
            // the real service keeps an id the caller supplies.
            entity.Id = Guid.NewGuid();
            Store(entity);
            return entity.Id;
        }

        private void Store(Entity entity)
        {
            entity.Attributes = entity.Attributes ?? new AttributeCollection();
            records.Add(entity);
            if (!metadataIds.ContainsKey(entity.LogicalName))
                metadataIds[entity.LogicalName] = Guid.NewGuid();
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            ParameterCollection parameters = request.Parameters;
            var results = new ParameterCollection();
            void Result(string name, object value) => results.Add(new KeyValuePair<string, object>(name, value));
            switch (request.RequestName)
            {
                case "RetrieveMultiple":
                    var query = (QueryExpression)parameters.GetItem("Query");
                    var found = records.Where(r => r.LogicalName == query.EntityName);
                    Result("EntityCollection", new EntityCollection { Entities = new ObservableCollection<Entity>(found) });
                    break;
                case "SetState":
                    var moniker = (EntityReference)parameters.GetItem("EntityMoniker");
                    Entity record = records.Single(r => r.Id == moniker.Id && r.LogicalName == moniker.LogicalName);
                    SetAttribute(record, "statecode", (OptionSetValue)parameters.GetItem("State"));
                    SetAttribute(record, "statuscode", (OptionSetValue)parameters.GetItem("Status"));
                    break;
                case "PublishXml":
                    var parameterXml = (string)parameters.GetItem("ParameterXml");
                    XElement.Parse(parameterXml);
                    PublishedXml.Add(parameterXml);
                    break;
                case "AddSolutionComponent":
                    var solutionName = (string)parameters.GetItem("SolutionUniqueName");
                    if (!solutions.ContainsKey(solutionName))
                        solutions[solutionName] = new XElement("ImportExportXml", new XElement("SolutionManifest", new XElement("UniqueName", solutionName), new XElement("Managed", false), new XElement("RootComponents")));
                    solutions[solutionName].Descendants("RootComponents").Single().Add(new XElement("RootComponent", new XAttribute("type", (int)parameters.GetItem("ComponentType")), new XAttribute("id", (Guid)parameters.GetItem("ComponentId"))));
                    break;
                case "ExportSolution":
                    var exported = new XElement(solutions[(string)parameters.GetItem("SolutionName")]);
                    exported.Descendants("Managed").Single().SetValue(parameters.GetItem("Managed"));
                    // The stub returns the solution as plain UTF-8 XML bytes, whereas the real
                    // service returns a zip file.
                    Result("ExportSolutionFile", Encoding.UTF8.GetBytes(exported.ToString()));
                    break;
                case "ImportSolution":
                    XElement imported = XElement.Parse(Encoding.UTF8.GetString((byte[])parameters.GetItem("CustomizationFile")));
                    string importedName = imported.Descendants("UniqueName").Single().Value;
                    solutions[importedName] = imported;
                    Store(new Entity { LogicalName = "importjob", Id = (Guid)parameters.GetItem("ImportJobId"), Attributes = new AttributeCollection { new KeyValuePair<string, object>("solutionname", importedName) } });
                    break;
                case "RetrieveEntityRibbon":
                    var ribbon = new XElement("RibbonDefinitions", new XAttribute("entity", parameters.GetItem("EntityName")), new XAttribute("location", parameters.GetItem("RibbonLocationFilter")));
                    Result("CompressedEntityXml", Compress(ribbon.ToString()));
                    break;
                case "RetrieveAllEntities":
                    // The stub lists only the logical names of records it has stored, whereas the
                    // real service lists every entity in the organization.
                    Result("EntityMetadata", new ObservableCollection<EntityMetadata>(metadataIds.Select(m => new EntityMetadata { LogicalName = m.Key, MetadataId = m.Value })));
                    break;
                case "RetrieveEntity":
                    var logicalName = (string)parameters.GetItem("LogicalName");
                    var metadataId = (Guid)parameters.GetItem("MetadataId");
                    var entity = metadataIds.Single(m => string.IsNullOrEmpty(logicalName) ? m.Value == metadataId : m.Key == logicalName);
                    Result("EntityMetadata", new EntityMetadata { LogicalName = entity.Key, MetadataId = entity.Value });
                    break;
                default:
                    // The stub faults on any request name not handled above, whereas the real
                    // service handles many more messages.
                    throw new FaultException("The request " + request.RequestName + " is not supported.");
            }
            return new OrganizationResponse { ResponseName = request.RequestName, Results = results };
        }

        private static void SetAttribute(Entity record, string name, object value)
        {
            record.Attributes.RemoveAll(a => a.Key == name);
            record.Attributes.Add(new KeyValuePair<string, object>(name, value));
        }

        private static byte[] Compress(string xml)
        {
            var compressed = new MemoryStream();
            using (var zip = new GZipStream(compressed, CompressionMode.Compress))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(xml);
                zip.Write(bytes, 0, bytes.Length);
            }
            return compressed.ToArray();
        }
    }
}
