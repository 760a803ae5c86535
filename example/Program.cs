using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.Threading;
using CrmPluginHost;
using Microsoft.Xrm.Sdk;
using ProductEditorSettings;
using SilverlightCRMHelper;
using SilverlightCRMHelper.MetaData;
using Model = SilverlightCRMHelper.Model;

namespace Example
{
    /// <summary>
    /// Runs one short job of each part: 002's WebContext, 001's plug-in in the plug-in host stand-in,
    /// and 003's helpers against the Organization service at the URL given as the first argument.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // 002: what the app's host does at start.
            var context = new WebContext();
            Console.WriteLine("002 WebContext.Current: " + WebContext.Current + ", the one created: " + ReferenceEquals(WebContext.Current, context));

            // 001: a case and two activities regarding it, the plug-in run on each Create.
            var host = new PluginHost();
            Guid caseId = host.Service.Create(new Entity("incident"));
            var plugin = new CaseRelated_ActivitiesDuration.Task();
            foreach (var activity in new[] { new Entity("task") { ["actualdurationminutes"] = 30 }, new Entity("phonecall") { ["actualdurationminutes"] = 15 } })
            {
                activity["regardingobjectid"] = new EntityReference("incident", caseId);
                host.Execute(plugin, "Create", activity.LogicalName, host.Service.Create(activity));
            }
            Console.WriteLine("001 talvotix_summaryduration: " + host.Service.Records[caseId]["talvotix_summaryduration"]);

            // 003: the helpers against the Organization service.
            if (args.Length == 0)
            {
                Console.WriteLine("003 skipped: give the Organization service URL as the first argument");
                return;
            }
            var client = new Model.OrganizationServiceClient(new BasicHttpBinding(), new EndpointAddress(args[0]));
            Console.WriteLine("003 CreateSettingsRecord: " + Wait<bool>(done => client.CreateSettingsRecord("account", "<settings />", done)));
            var query = new Model.QueryExpression { EntityName = "lantebex_producteditorsettings", ColumnSet = new Model.ColumnSet { AllColumns = true } };
            foreach (var record in Wait<ObservableCollection<Model.Entity>>(done => client.RetrieveMultiple(query, done)))
                Console.WriteLine("003 RetrieveMultiple: " + record.LogicalName + " " + record.Id + " lantebex_name=" + record.Attributes.GetItem("lantebex_name"));
            foreach (var entity in Wait<ObservableCollection<Model.EntityMetadata>>(done => client.GetAllEntities(Model.EntityFilters.Entity, done)))
                Console.WriteLine("003 GetAllEntities: " + entity.LogicalName + " " + entity.MetadataId);
        }

        /// <summary>
        /// Sends a request and waits for the reply that its callback is handed.
        /// </summary>
        private static T Wait<T>(Action<Action<T>> send)
        {
            T result = default(T);
            var replied = new ManualResetEvent(false);
            send(reply =>
            {
                result = reply;
                replied.Set();
            });
            if (!replied.WaitOne(TimeSpan.FromSeconds(30)))
                throw new TimeoutException("No reply from the Organization service.");
            return result;
        }
    }
}
