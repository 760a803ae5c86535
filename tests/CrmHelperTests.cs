/*
 * Drives the SilverlightCRMHelper client calls end to end against an in-process Organization
 * service, hosted over basic HTTP on a loopback port picked for each test. Each request takes a
 * completion callback. Start turns that callback into a Task, and Wait blocks on it for up to
 * thirty seconds, so most tests read the result synchronously. Records are seeded by calling the
 * service object directly and read back through the client, so each assertion checks that data
 * survived the round trip. xUnit builds a new instance for each test, so the service, host and
 * client are never shared between tests.
 */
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
using System.Threading.Tasks;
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
        /// <summary>
        /// This one object is both hosted and used directly by tests to seed records and inspect
        /// published XML, so its state is exactly what the client sees.
        /// </summary>
        private readonly OrganizationService service = new OrganizationService();
        private readonly ServiceHost host;
        private readonly OrganizationServiceClient client;

        public CrmHelperTests()
        {
            // Binding to port 0 lets the operating system choose a free port, and the listener is
            // stopped right away so that port can go into the service URL.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string url = "http://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/Organization.svc";
            listener.Stop();
            host = service.Open(url);
            // The client uses a plain BasicHttpBinding on the same URL the service was opened on,
            // so both ends speak basic HTTP.
            client = new OrganizationServiceClient(new BasicHttpBinding(), new EndpointAddress(url));
        }

        public void Dispose()
        {
            // Abort is used rather than Close because after a failed call the channel may be
            // faulted, and Close on a faulted WCF channel throws.
            client.Abort();
            host.Close();
        }

        /// <summary>
        /// send receives the completion action to hand to the client method. TrySetResult means a
        /// repeated callback is ignored instead of throwing, since the Task can complete only once.
        /// </summary>
        private static Task<T> Start<T>(Action<Action<T>> send)
        {
            var reply = new TaskCompletionSource<T>();
            send(result => reply.TrySetResult(result));
            return reply.Task;
        }

        private static T Wait<T>(Action<Action<T>> send)
        {
            Task<T> reply = Start(send);
            // Bounding the wait turns a callback that never runs into a failed assertion rather
            // than a hung test run.
            Assert.True(reply.Wait(TimeSpan.FromSeconds(30)), "the callback did not run");
            return reply.Result;
        }

        private ObservableCollection<Entity> Records(string entityName)
        {
            var query = new QueryExpression { EntityName = entityName, ColumnSet = new ColumnSet { AllColumns = true } };
            return Wait<ObservableCollection<Entity>>(done => client.RetrieveMultiple(query, done));
        }

        private Guid Store(string logicalName)
        {
            // Writes straight to the service without the client, so only the request under test
            // crosses the wire.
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

            // Single also proves that exactly one record was created.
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
            // The callback is wrapped in a counter, which is checked after the export to show the
            // callback ran once for the whole list of three ids.
            Assert.True(Wait<bool>(done => client.AddExisitingComponentToSolution("settings", ids, added =>
            {
                Interlocked.Increment(ref callbacks);
                done(added);
            })));

            byte[] file = Wait<byte[]>(done => client.ExportSolution("settings", true, done));
            XElement exported = XElement.Parse(System.Text.Encoding.UTF8.GetString(file));
            // Both sides are sorted because the order of the RootComponent elements is not part of
            // what is checked.
            Assert.Equal(ids.OrderBy(id => id), exported.Descendants("RootComponent").Select(c => (Guid)c.Attribute("id")).OrderBy(id => id));
            // The Managed element must read true, matching the true passed to ExportSolution.
            Assert.True((bool)exported.Descendants("Managed").Single());
            Assert.Equal(1, callbacks);

            Guid importJobId = Guid.NewGuid();
            Assert.True(Wait<bool>(done => client.ImportSolution(file, importJobId, false, true, done)));
            Entity importJob = Records("importjob").Single();
            Assert.Equal(importJobId, importJob.Id);
            Assert.Equal("settings", importJob.Attributes.GetItem("solutionname"));
            // Exporting again after the import must give byte for byte the same file.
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
            // Form | SubGrid is a combined flags value, and its ToString gives "Form, SubGrid",
            // which the location attribute is expected to carry.
            byte[] compressed = Wait<byte[]>(done => client.RetrieveEntityRibbonXML("account", RibbonLocationFilters.Form | RibbonLocationFilters.SubGrid, done));

            // The reply is GZip data, so it is decompressed before the XML is parsed.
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
            // Only the logical names of stored records appear, sorted here because the reply order
            // is not checked.
            Assert.Equal(new[] { "account", "contact" }, all.Select(m => m.LogicalName).OrderBy(n => n));

            EntityMetadata contact = Wait<EntityMetadata>(done => client.GetEntity("contact", EntityFilters.All, Guid.Empty, true, done));
            Assert.Equal(all.Single(m => m.LogicalName == "contact").MetadataId, contact.MetadataId);
        }

        [Fact]
        public async Task RequestsPendingTogetherOnOneClient_EachGetTheirOwnReply()
        {
            Guid siteMapId = Store("sitemap");
            Guid accountId = Store("account");
            var accounts = new QueryExpression { EntityName = "account", ColumnSet = new ColumnSet { AllColumns = true } };
            var siteMaps = new QueryExpression { EntityName = "sitemap", ColumnSet = new ColumnSet { AllColumns = true } };
            EntityMetadata returned = null;

            // All nine requests are started before any reply is awaited, so they are pending
            // together on one client. Each Task must get the reply to its own request; for
            // example, accountRecords must hold the account and siteMapRecords the sitemap.
            var accountRecords = Start<ObservableCollection<Entity>>(done => client.RetrieveMultiple(accounts, done));
            var siteMapRecords = Start<ObservableCollection<Entity>>(done => client.RetrieveMultiple(siteMaps, done));
            var siteMap = Start<Entity>(done => client.GetSiteMap(done));
            var published = Start<bool>(done => client.PublishRequest("<importexportxml />", done));
            var added = Start<bool>(done => client.AddExisitingComponentToSolution("settings", new List<Guid> { accountId }, done));
            // returned captures what GetEntity gives back at once, and the test later asserts it
            // is the same object the callback delivers.
            var account = Start<EntityMetadata>(done => returned = client.GetEntity("account", EntityFilters.Entity, Guid.Empty, true, done));
            var siteMapMetadata = Start<EntityMetadata>(done => client.GetEntity("sitemap", EntityFilters.Entity, Guid.Empty, true, done));
            var all = Start<ObservableCollection<EntityMetadata>>(done => client.GetAllEntities(EntityFilters.Entity, done));
            var allAgain = Start<ObservableCollection<EntityMetadata>>(done => client.GetAllEntities(EntityFilters.Entity, done));

            Task replies = Task.WhenAll(accountRecords, siteMapRecords, siteMap, published, added, account, siteMapMetadata, all, allAgain);
            // WhenAny with a delay caps the wait at thirty seconds. If replies is not the task
            // that finished first, some callback never ran.
            Assert.True(replies == await Task.WhenAny(replies, Task.Delay(TimeSpan.FromSeconds(30))), "a callback did not run");
            Assert.Equal(accountId, (await accountRecords).Single().Id);
            Assert.Equal(siteMapId, (await siteMapRecords).Single().Id);
            Assert.Equal(siteMapId, (await siteMap).Id);
            Assert.True(await published && await added);
            Assert.Same(returned, await account);
            Assert.Equal("account", returned.LogicalName);
            Assert.Equal("sitemap", (await siteMapMetadata).LogicalName);
            // Two entities, account and sitemap, were stored, so each GetAllEntities reply lists
            // two.
            Assert.Equal(2, (await all).Count);
            Assert.Equal(2, (await allAgain).Count);
        }

        [Fact]
        public void FailedRequests_StillCallBackWithNothing()
        {
            // Closing the host makes every following request fail. The checks show the client
            // still calls back, with false, an empty collection, or an EntityMetadata whose
            // LogicalName is null rather than a null object.
            host.Close();

            Assert.False(Wait<bool>(done => client.PublishRequest("<importexportxml />", done)));
            Assert.False(Wait<bool>(done => client.CreateSettingsRecord("account", "<settings />", done)));
            Assert.Empty(Records("account"));
            Assert.Empty(Wait<ObservableCollection<EntityMetadata>>(done => client.GetAllEntities(EntityFilters.Entity, done)));
            Assert.Null(Wait<EntityMetadata>(done => client.GetEntity("account", EntityFilters.Entity, Guid.Empty, true, done)).LogicalName);
        }

        [Fact]
        public void NothingFound_GivesAnEmptyCollectionAndABlankSiteMap()
        {
            Assert.Empty(Records("lantebex_producteditorsettings"));

            Entity siteMap = Wait<Entity>(done => client.GetSiteMap(done));
            // With no sitemap stored, the callback gets a blank Entity with Guid.Empty and a null
            // logical name, not null.
            Assert.Equal(Guid.Empty, siteMap.Id);
            Assert.Null(siteMap.LogicalName);
        }
    }
}
