using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using System.Xml.Linq;
using OrganizationServiceStandIn;
using SilverlightCRMHelper;
using SilverlightCRMHelper.MetaData;
using SilverlightCRMHelper.Model;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The SilverlightCRMHelper requests, sent by the Model's client to the Organization service
    /// stand-in opened on a free loopback port for each test.
    /// </summary>
    public class CrmHelperTests : IDisposable
    {
        private readonly OrganizationService service = new OrganizationService();
        private readonly ServiceHost host;
        private readonly OrganizationServiceClient client;

        public CrmHelperTests()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string url = "http://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/Organization.svc";
            listener.Stop();
            host = service.Open(url);
            client = new OrganizationServiceClient(new BasicHttpBinding(), new EndpointAddress(url));
        }

        public void Dispose()
        {
            client.Abort();
            host.Close();
        }

        private static T Wait<T>(Action<Action<T>> send)
        {
            T result = default(T);
            var replied = new ManualResetEvent(false);
            send(reply =>
            {
                result = reply;
                replied.Set();
            });
            Assert.True(replied.WaitOne(TimeSpan.FromSeconds(30)), "the callback did not run");
            return result;
        }

        private ObservableCollection<Entity> Records(string entityName)
        {
            var query = new QueryExpression { EntityName = entityName, ColumnSet = new ColumnSet { AllColumns = true } };
            return Wait<ObservableCollection<Entity>>(done => client.RetrieveMultiple(query, done));
        }

        private Guid Store(string logicalName)
        {
            return service.Create(new Entity { LogicalName = logicalName });
        }

        [Fact]
        public void PublishRequest_PublishesTheSettingsXml()
        {
            Assert.True(Wait<bool>(done => client.PublishRequest("<importexportxml />", done)));

            Assert.Equal(new[] { "<importexportxml />" }, service.PublishedXml);
        }

        [Fact]
        public void CreateSettingsRecord_StoresARecordThatRetrieveMultipleReturns()
        {
            Assert.True(Wait<bool>(done => client.CreateSettingsRecord("account", "<settings />", done)));

            Entity record = Records("lantebex_producteditorsettings").Single();
            Assert.NotEqual(Guid.Empty, record.Id);
            Assert.Equal("account", record.Attributes.GetItem("lantebex_name"));
            Assert.Equal("<settings />", record.Attributes.GetItem("lantebex_settingsxml"));
        }

        [Fact]
        public void SetStateRequest_SetsTheRecordsStateAndStatus()
        {
            Guid id = Store("lantebex_producteditorsettings");
            var moniker = new EntityReference { Id = id, LogicalName = "lantebex_producteditorsettings" };

            Assert.True(Wait<bool>(done => client.setStateRequest(moniker, new OptionSetValue { Value = 1 }, new OptionSetValue { Value = 2 }, done)));

            Entity record = Records("lantebex_producteditorsettings").Single();
            Assert.Equal(1, ((OptionSetValue)record.Attributes.GetItem("statecode")).Value);
            Assert.Equal(2, ((OptionSetValue)record.Attributes.GetItem("statuscode")).Value);
        }

        [Fact]
        public void SolutionComponents_AreExportedAndImportBack()
        {
            var ids = new List<Guid> { Store("account"), Store("contact"), Store("incident") };
            int callbacks = 0;
            Assert.True(Wait<bool>(done => client.AddExisitingComponentToSolution("settings", ids, added =>
            {
                Interlocked.Increment(ref callbacks);
                done(added);
            })));

            byte[] file = Wait<byte[]>(done => client.ExportSolution("settings", true, done));
            XElement exported = XElement.Parse(System.Text.Encoding.UTF8.GetString(file));
            Assert.Equal(ids.OrderBy(id => id), exported.Descendants("RootComponent").Select(c => (Guid)c.Attribute("id")).OrderBy(id => id));
            Assert.True((bool)exported.Descendants("Managed").Single());
            Assert.Equal(1, callbacks);

            Guid importJobId = Guid.NewGuid();
            Assert.True(Wait<bool>(done => client.ImportSolution(file, importJobId, false, true, done)));
            Entity importJob = Records("importjob").Single();
            Assert.Equal(importJobId, importJob.Id);
            Assert.Equal("settings", importJob.Attributes.GetItem("solutionname"));
            Assert.Equal(file, Wait<byte[]>(done => client.ExportSolution("settings", true, done)));
        }

        [Fact]
        public void GetSiteMap_GivesTheSiteMapRecord()
        {
            Guid id = Store("sitemap");

            Entity siteMap = Wait<Entity>(done => client.GetSiteMap(done));

            Assert.Equal(id, siteMap.Id);
            Assert.Equal("sitemap", siteMap.LogicalName);
        }

        [Fact]
        public void RetrieveEntityRibbonXML_GivesCompressedRibbonXmlOfTheEntity()
        {
            byte[] compressed = Wait<byte[]>(done => client.RetrieveEntityRibbonXML("account", RibbonLocationFilters.Form | RibbonLocationFilters.SubGrid, done));

            XElement ribbon = XElement.Load(new GZipStream(new MemoryStream(compressed), CompressionMode.Decompress));
            Assert.Equal("account", (string)ribbon.Attribute("entity"));
            Assert.Equal("Form, SubGrid", (string)ribbon.Attribute("location"));
        }

        [Fact]
        public void GetAllEntitiesAndGetEntity_GiveTheStoredEntitiesMetadata()
        {
            Store("account");
            Store("contact");

            var all = Wait<ObservableCollection<EntityMetadata>>(done => client.GetAllEntities(EntityFilters.Entity, done));
            Assert.Equal(new[] { "account", "contact" }, all.Select(m => m.LogicalName).OrderBy(n => n));

            EntityMetadata contact = Wait<EntityMetadata>(done => client.GetEntity("contact", EntityFilters.All, Guid.Empty, true, done));
            Assert.Equal(all.Single(m => m.LogicalName == "contact").MetadataId, contact.MetadataId);
        }

        [Fact]
        public void NothingFound_GivesAnEmptyCollectionAndABlankSiteMap()
        {
            Assert.Empty(Records("lantebex_producteditorsettings"));

            Entity siteMap = Wait<Entity>(done => client.GetSiteMap(done));
            Assert.Equal(Guid.Empty, siteMap.Id);
            Assert.Null(siteMap.LogicalName);
        }
    }
}
