/*
 * Keeps a case's total activity time current: when an activity record is created or updated, the
 * plug-in reads the stored record's regarding reference and, if it points to an incident, sums
 * actualdurationminutes over all activitypointer rows regarding that incident. The total is
 * written straight to the incident. Any exception is rethrown as InvalidPluginExecutionException,
 * carrying only the original message.
 */
using System;
using System.Linq;
using System.Web;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
namespace CaseRelated_ActivitiesDuration
{
    /// <summary>
    /// Plug-in that totals actualdurationminutes of all activities regarding a case and writes the
    /// sum to the case's talvotix_summaryduration field.
    /// </summary>
    public class Task : IPlugin
    {
        /// <summary>
        /// The context, the organization service and tracing all come from the service provider on
        /// each call, and no state is kept between calls.
        /// </summary>
        public void Execute(IServiceProvider serviceprodider) {
            try {
                IPluginExecutionContext context = (IPluginExecutionContext)serviceprodider.GetService(typeof(IPluginExecutionContext));

                IOrganizationServiceFactory Factory = (IOrganizationServiceFactory)serviceprodider.GetService(typeof(IOrganizationServiceFactory));
                // The service runs as the calling user, so the retrieve, the fetch and the case
                // update all use that user's privileges.
                IOrganizationService service = Factory.CreateOrganizationService(context.UserId);

                ITracingService tracingservice = (ITracingService)serviceprodider.GetService(typeof(ITracingService));
                Entity CurrRecord = null;
                int Sum = 0;

                EntityReference erRef = null;
                string EntityName = string.Empty;

                // A depth above one means another pipeline operation caused this call, so only
                // direct create and update calls go on to recalculate.
                if (context.Depth > 1)
                    return;
                if (context.MessageName.ToLower() == "create" || context.MessageName.ToLower() == "update") {
                    // ColumnSet(true) loads every stored column, so regardingobjectid is available
                    // even when the update did not change it. For any other message CurrRecord
                    // stays null and nothing runs.
                    CurrRecord = service.Retrieve(context.PrimaryEntityName, context.PrimaryEntityId, new ColumnSet(true));
                }

                if (CurrRecord != null)
                {
                    tracingservice.Trace("Message : "+ context.MessageName.ToLower());


                    if (context.MessageName.ToLower() == "update")
                    {
                        Entity PostImageRecord = context.PostEntityImages.Contains("PostImage") ? context.PostEntityImages["PostImage"] : null;
                        tracingservice.Trace("PostImage : "+ PostImageRecord);

                        if (PostImageRecord != null)
                        {
                            tracingservice.Trace("PostImage is not null");
                            erRef = PostImageRecord.Attributes.Contains("regardingobjectid") ? (EntityReference)PostImageRecord.Attributes["regardingobjectid"] : null;
                            EntityName = PostImageRecord.Attributes.Contains("regardingobjectid") ? ((EntityReference)PostImageRecord.Attributes["regardingobjectid"]).LogicalName: null;
                        }
                    }

                    erRef = CurrRecord.Attributes.Contains("regardingobjectid") ? CurrRecord.GetAttributeValue<EntityReference>("regardingobjectid") : null;

                    if (erRef != null)
                    {
                        tracingservice.Trace("RegardingCase Id:" + erRef.Id);

                        EntityName = ((EntityReference)CurrRecord.Attributes["regardingobjectid"]).LogicalName;

                        if (EntityName == "incident") {
                            // With aggregate='true' the query returns a single row whose aliased
                            // value holds the sum for every activity regarding this case id.
                            var fetchxml = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' aggregate='true'><entity name='activitypointer'><attribute name='actualdurationminutes' alias='actualdurationminutes_sum' aggregate='sum' /><filter type='and'><condition attribute='regardingobjectid' operator='eq' value='" + erRef.Id + "' /></filter></entity></fetch>";

                            EntityCollection ecResponse = service.RetrieveMultiple(new FetchExpression(fetchxml));
                            tracingservice.Trace(ecResponse.Entities.Count().ToString());
                            foreach (Entity result in ecResponse.Entities) {
                                // For example, activities of 30, 45 and 15 minutes give one row
                                // holding 90. If the alias is missing, Sum is set to 0.
                                Sum = result.Attributes.Contains("actualdurationminutes_sum") ? (int)((AliasedValue)result["actualdurationminutes_sum"]).Value : 0;
                            }
                            tracingservice.Trace("Sum : "+Sum);
                            // An entity holding only the Id and one attribute means the update
                            // writes only talvotix_summaryduration on the case.
                            Entity entity = new Entity("incident");
                            entity.Id=erRef.Id;
                            entity["talvotix_summaryduration"] = Sum;
                            service.Update(entity);
                           
                        }
                    }

                }




            }
            catch (Exception ex) {
                // Only the message is kept, and the platform reports it as a plug-in error.
                throw new InvalidPluginExecutionException(ex.Message);
            }
        }
    }
}
