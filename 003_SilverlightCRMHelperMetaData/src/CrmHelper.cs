/*
 * Extension methods on the organization service client that each build one request, send it
 * asynchronously and pair it with a private completion handler subscribed to the client's shared
 * completion event. A request method stores the caller's callback, a starting Data value and the
 * client in an AsyncStateResult passed as user state, then returns that starting value at once,
 * before any reply. When a reply arrives, every subscribed handler asks AsyncStateResult.ReplyTo
 * whether it belongs to it; a null answer means the handler returns and stays subscribed. A
 * matching handler unsubscribes, writes the outcome into Data and calls CallCompleted. The only
 * state shared between calls, besides the client's events, is the static counter used for adding
 * solution components.
 */
using System;
using SilverlightCRMHelper.Model;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.Windows;

namespace SilverlightCRMHelper.MetaData
{
    /// <summary>
    /// Extension methods: each one takes the client as its first argument, so calls read as
    /// client.Method(...), and pending requests on one client share its event handlers.
    /// </summary>
    public static class CrmHelper
    {
        /// <summary>
        /// To publish entity SettingsXml as part of Entity Editor
        /// </summary>
        /// <param name="_publishService"></param>
        /// <param name="ParameterXml"> Settings XMl</param>
        /// <param name="AsyncCallBack"> Async callback</param>
        /// <returns>Returns response publish Successful Status </returns>
        public static bool PublishRequest(this OrganizationServiceClient _publishService, string ParameterXml, Action<bool> AsyncCallBack = null)
        {
            // Starting value for the state's Data. The method returns it before the reply exists,
            // so the return is always false; the handler records success on the state instead.
            bool _status = false;

            // The settings XML is sent as the single "ParameterXml" parameter of a "PublishXml"
            // request.
            OrganizationRequest _request = new OrganizationRequest
            {
                RequestName = "PublishXml",
                Parameters = new ParameterCollection() { new KeyValuePair<string, object>("ParameterXml", ParameterXml) }
            };
            // Subscribed on every call. The handler removes one copy once its reply matches, so
            // every call that is sent and answered gets its own subscription and its own removal.
            _publishService.ExecuteCompleted += new EventHandler<Model.ExecuteCompletedEventArgs>(_publishService_ExecuteCompleted);
            // The state object carries the callback and the client, so the static handler can
            // unsubscribe from the right client and finish the right call.
            _publishService.ExecuteAsync(_request, new AsyncStateResult<bool>
            {
                AsyncCallBack = AsyncCallBack,
                Data = _status,
                Service = _publishService
            });
            // Returns the starting false. The handler sets the real outcome on the state object,
            // not on this local.
            return _status;
        }
        #region Create
        /// <summary>
        /// To Create Entity for Settings of each entity
        /// </summary>
        /// <param name="_serviceclient"> Service Client object</param>
        /// <param name="entityName">Entity Name to save Settings</param>
        /// <param name="settingsxml">Settings XML for entity</param>
        /// <param name="AsyncCallBack"> Call  back function to callback after updating entity</param>
        /// <returns></returns>
        public static bool CreateSettingsRecord(this Model.OrganizationServiceClient _serviceclient, string entityName, string settingsxml, Action<bool> AsyncCallBack = null)
        {
            // Placeholder result, always returned as false; the create handler decides success
            // from the returned id.
            bool _status = false;
            Model.Entity entity = new Model.Entity();
            // The settings record stores the entity name in lantebex_name and the XML in
            // lantebex_settingsxml.
            entity.LogicalName = "lantebex_producteditorsettings";
            // A new collection is needed before Add; the two attributes below make up the whole
            // record sent to CreateAsync.
            entity.Attributes = new AttributeCollection();
            //Setting entityname with logical name 
            entity.Attributes.Add(new Model.KeyValuePair<string, object>("lantebex_settingsxml", settingsxml));
            entity.Attributes.Add(new Model.KeyValuePair<string, object>("lantebex_name", entityName));
            // Create replies come through CreateCompleted rather than ExecuteCompleted, so this
            // handler never sees the Execute-based requests in this class.
            _serviceclient.CreateCompleted += new EventHandler<Model.CreateCompletedEventArgs>(_serviceclient_CreateCompleted);
            _serviceclient.CreateAsync(entity, new AsyncStateResult<bool> { AsyncCallBack = AsyncCallBack, Data = _status, Service = _serviceclient });
            // Returns the starting false; success is only known once the create handler runs.
            return _status;
        }
        #endregion

        #region AddExisitingComponentToSolution
        /// <summary>
        /// AddSolutionComponent request to add exisitng Component to Solution.
        /// </summary>
        /// <param name="serviceClient"></param>
        /// <param name="SolutionUniqueName"></param>
        /// <param name="ComponentIds"></param>
        /// <param name="AsyncCallBack"></param>
        public static void AddExisitingComponentToSolution(this OrganizationServiceClient serviceClient, string SolutionUniqueName, System.Collections.Generic.List<Guid> ComponentIds, Action<bool> AsyncCallBack = null)
        {
            // Starting Data for every per-component state. Each reply overwrites its own state's
            // Data.
            bool _status = false;
            // Shared static counter of outstanding replies, reset on each call. Example: three ids
            // set it to 3, and the third matching reply brings it to 0 and completes. With an
            // empty list it is set to 0, no request is sent and the callback is never reached. Two
            // overlapping calls overwrite each other's count because the field is shared.
            _AddExisitingComponentToSolutionCount = ComponentIds.Count;
            // One AddSolutionComponent request is sent per id, each with its own state object that
            // holds the same callback.
            foreach (var item in ComponentIds)
            {
                // AddRequiredComponents is fixed to false and ComponentType to 1 for every id;
                // only ComponentId changes per request.
                OrganizationRequest _request = new OrganizationRequest
                {
                    RequestName = "AddSolutionComponent",
                    Parameters = new ParameterCollection() 
                    {   new KeyValuePair<string,object>("AddRequiredComponents",false) , //Default value
                        new KeyValuePair<string, object>("SolutionUniqueName", SolutionUniqueName),
                        new KeyValuePair<string,object>("ComponentId", item),
                        new KeyValuePair<string,object>("ComponentType", 1)
                    }
                };
                // Removing the handler before adding it keeps one copy subscribed for all the
                // replies; the last reply removes it.
                serviceClient.ExecuteCompleted -= new EventHandler<Model.ExecuteCompletedEventArgs>(AddExisitingComponentToSolution_ExecuteCompleted);
                // With the remove just above, only one copy stays subscribed after the loop,
                // however many ids there are.
                serviceClient.ExecuteCompleted += new EventHandler<Model.ExecuteCompletedEventArgs>(AddExisitingComponentToSolution_ExecuteCompleted);

                // Every request carries a separate state object, but only the state of the reply
                // that brings the counter to 0 is completed.
                serviceClient.ExecuteAsync(_request, new AsyncStateResult<bool>
                {
                    AsyncCallBack = AsyncCallBack,
                    Data = _status,
                    Service = serviceClient
                });
            }
        }
        #endregion

        #region SetState
        /// <summary>
        /// SetStateRequest Request.
        /// </summary>
        /// <param name="setStateClient"></param>
        /// <param name="EntityMoniker"> Entity reference 
        ///     Example: new EntityReference() 
        ///             {      Id = Id,
        ///                    LogicalName = EntityName,             
        ///            };
        /// </param>
        /// <param name="State">active = new OptionSetValue() { Value = 0 },
        ///                                      inactive = new OptionSetValue() { Value = 1 }
        /// </param>
        /// <param name="Status"> Possibel Values are draft = new OptionSetValue() { Value = 1 },
        ///                                          approved = new OptionSetValue() { Value = 2 }
        /// </param>
        /// <param name="AsyncCallBack"></param>
        public static void setStateRequest(this OrganizationServiceClient setStateClient, EntityReference EntityMoniker, OptionSetValue State, OptionSetValue Status, Action<bool> AsyncCallBack = null)
        {
            // Starting Data for the state; this method returns nothing, so the outcome reaches the
            // caller only through the state's completion.
            bool _status = false;
            // EntityMoniker, State and Status are passed through unchanged as the three SetState
            // parameters.
            OrganizationRequest _request = new OrganizationRequest { RequestName = "SetState" };
            _request.Parameters = new ParameterCollection() 
                    {   new KeyValuePair<string,object>("EntityMoniker",EntityMoniker),
                        new KeyValuePair<string,object>("State", State),
                        new KeyValuePair<string,object>("Status", Status)
                    };

            // The handler compares replies against the "SetState" request name and removes this
            // subscription on the first match.
            setStateClient.ExecuteCompleted += new EventHandler<Model.ExecuteCompletedEventArgs>(setStateClient_ExecuteCompleted);
            setStateClient.ExecuteAsync(_request, new AsyncStateResult<bool>
            {
                AsyncCallBack = AsyncCallBack,
                Data = _status,
                Service = setStateClient
            });

        }
        #endregion

        #region RetrieveMultiple
        /// <summary>
        /// RetrieveMultiple request to get entities which statisfy Query Expression
        /// </summary>
        /// <param name="ServiceClient"></param>
        /// <param name="query"></param>
        /// <param name="AsyncCallBack"> Async method </param>
        /// <returns> Returns ObservableCollection<Entity></returns>
        public static ObservableCollection<Entity> RetrieveMultiple(this OrganizationServiceClient ServiceClient, QueryExpression query, Action<ObservableCollection<Entity>> AsyncCallBack = null)
        {
            // The caller's query is sent unchanged as the "Query" parameter.
            OrganizationRequest _request = new OrganizationRequest { RequestName = "RetrieveMultiple" };
            _request.Parameters = new ParameterCollection() { new KeyValuePair<string, object>("Query", query) };
            // Returned at once and also stored as Data. The handler adds to Data rather than
            // replacing it, so the entities land in this collection after the reply.
            var _entities = new ObservableCollection<Entity>();
            // The sitemap lookup sends the same request name, so both handlers can be subscribed
            // at once. Each one tells its own reply apart through ReplyTo.
            ServiceClient.ExecuteCompleted += new EventHandler<Model.ExecuteCompletedEventArgs>(RetrieveMultiple_ExecuteCompleted);
            ServiceClient.ExecuteAsync(_request, new AsyncStateResult<ObservableCollection<Entity>>
            {
                AsyncCallBack = AsyncCallBack,
                Data = _entities,
                Service = ServiceClient
            });
            // Empty when returned; it fills only after a matching reply with one or more entities.
            return _entities;
        }
        #endregion

        #region GetSiteMap
        /// <summary>
        /// To Get SiteMap Entity.
        /// </summary>
        /// <param name="Service"></param>
        /// <param name="AsyncCallBack"></param>
        /// <returns>Returns the sitemap Entity</returns>
        public static Entity GetSiteMap(this OrganizationServiceClient Service, Action<Entity> AsyncCallBack = null)
        {
            //Request for SiteMap
            QueryExpression query = new QueryExpression()
            {
                EntityName = "sitemap",
                ColumnSet = new ColumnSet()
                {
                    AllColumns = true
                }
            };
            // Sent as a plain RetrieveMultiple with a query for all sitemap columns; no filter or
            // count limit is set.
            OrganizationRequest _request = new OrganizationRequest { RequestName = "RetrieveMultiple" };

            _request.Parameters = new ParameterCollection() { new KeyValuePair<string, object>("Query", query) };

            // Placeholder entity stored as Data. The handler replaces Data with the first
            // retrieved entity, so this returned object itself stays empty.
            Entity _SitemapEntity = new Entity();
            // The handler matches "RetrieveMultiple" replies whose state holds an Entity, and
            // takes only the first entity in the collection.
            Service.ExecuteCompleted += new EventHandler<Model.ExecuteCompletedEventArgs>(GetSiteMap_ExecuteCompleted);
            Service.ExecuteAsync(_request, new AsyncStateResult<Entity>
            {
                AsyncCallBack = AsyncCallBack,
                Data = _SitemapEntity,
                Service = Service
            });
            return _SitemapEntity;
        }
        #endregion

        #region export solution

        /// <summary>
        /// Sends ExportSolution for the named solution. Managed is passed through unchanged; the
        /// exported file is put into the state's Data when the reply arrives.
        /// </summary>
        public static byte[] ExportSolution(this OrganizationServiceClient Service, string SolutionName, bool Managed, Action<byte[]> AsyncCallBack = null)
        {
            // The request carries exactly two parameters, SolutionName and Managed.
            OrganizationRequest _request = new OrganizationRequest
                                                {
                                                    RequestName = "ExportSolution",
                                                    Parameters = new ParameterCollection()
                                                                     {
                                                                         new KeyValuePair<string, object>("SolutionName", SolutionName),
                                                                         new KeyValuePair<string, object>("Managed", Managed)
                                                                     }
                                                };
            //Make Blank Byte ...
            byte[] blankByte = new byte[4096];
            // The handler accepts a reply only when ReplyTo matches "ExportSolution".
            Service.ExecuteCompleted += new EventHandler<Model.ExecuteCompletedEventArgs>(ExportSolution_ExecuteCompleted);
            Service.ExecuteAsync(_request, new AsyncStateResult<byte[]>
            {
                AsyncCallBack = AsyncCallBack,
                Data = blankByte,
                Service = Service
            });
            // Returns the 4096-byte placeholder. On success the handler replaces Data with the
            // file from the reply and leaves this array as it was.
            return blankByte;
        }

        #endregion

        #region import Solution
        /// <summary>
        /// Method for import solution to the crm.
        /// </summary>
        /// <param name="Service">Service client.</param>
        /// <param name="CustomizationFile">customiization file.</param>
        /// <param name="ImportJobId">import solution id.</param>
        /// <param name="PublishWorkflows">publish workflow?.</param>
        /// <param name="OverwriteUnmanagedCustomizations">overwerite Unmanaged customization?</param>
        /// <param name="AsyncCallBack">Action to do after finish.</param>
        /// <returns>Returns true if the import successful.</returns>
        public static bool ImportSolution(this OrganizationServiceClient Service, byte[] CustomizationFile, Guid ImportJobId, bool PublishWorkflows, bool OverwriteUnmanagedCustomizations, Action<bool> AsyncCallBack = null)
        {
            // All four arguments pass through unchanged as request parameters; the byte array is
            // sent as the customization file.
            OrganizationRequest _request = new OrganizationRequest
            {
                RequestName = "ImportSolution",
                Parameters = new ParameterCollection()
                {
                    new KeyValuePair<string, object>("CustomizationFile", CustomizationFile),
                    new KeyValuePair<string, object>("ImportJobId", ImportJobId),
                    new KeyValuePair<string, object>("PublishWorkflows", PublishWorkflows),
                    new KeyValuePair<string, object>("OverwriteUnmanagedCustomizations", OverwriteUnmanagedCustomizations)
                }
            };
            // Starting Data and the return value; the handler later sets Data to whether the
            // import reply came back without error.
            bool blankBool = false;
            // The handler matches "ImportSolution" replies.
            Service.ExecuteCompleted += new EventHandler<Model.ExecuteCompletedEventArgs>(_serviceclient_ImportExecuteCompleted);
            Service.ExecuteAsync(_request, new AsyncStateResult<bool>
            {
                AsyncCallBack = AsyncCallBack,
                Data = blankBool,
                Service = Service
            });
            return blankBool;
        }
        #endregion

        #region Retrieve Entity Ribbon

        /// <summary>
        /// Asks for the ribbon of the entity named in strEntity, limited to locationFilter. The
        /// compressed ribbon bytes are put into the state's Data when the reply arrives.
        /// </summary>
        public static byte[] RetrieveEntityRibbonXML(this OrganizationServiceClient retrieveRibbonService, string strEntity, RibbonLocationFilters locationFilter, Action<byte[]> AsyncCallBack = null)
        {
            //Request for Entity Ribbon...

            OrganizationRequest _request = new OrganizationRequest { RequestName = "RetrieveEntityRibbon" };

            // Two parameters: the location filter and the entity's logical name.
            _request.Parameters = new ParameterCollection() { new KeyValuePair<string, object>("RibbonLocationFilter", locationFilter), new KeyValuePair<string, object>("EntityName", strEntity) };

            // Placeholder kept as Data when the reply has an error or no byte array under
            // "CompressedEntityXml".
            byte[] blankByte = new byte[4096];
            retrieveRibbonService.ExecuteCompleted += new EventHandler<Model.ExecuteCompletedEventArgs>(retrieveRibbonService_ExecuteCompleted);

            retrieveRibbonService.ExecuteAsync(_request, new AsyncStateResult<byte[]>
            {
                AsyncCallBack = AsyncCallBack,
                Data = blankByte,
                Service = retrieveRibbonService
            });

            // Returns the placeholder at once; the ribbon bytes are only placed on the state.
            return blankByte;
        }

        #endregion

        #region CallBack methods

        /// <summary>
        /// Completes a PublishXml call. It ignores replies that ReplyTo does not match, such as
        /// those for other requests on the same client.
        /// </summary>
        private static void _publishService_ExecuteCompleted(object sender, Model.ExecuteCompletedEventArgs e)
        {
            // A null state means the reply is not a PublishXml reply for this handler, so it
            // returns without unsubscribing.
            var AsyncState = AsyncStateResult<bool>.ReplyTo(e, "PublishXml");
            if (AsyncState == null) return;
            AsyncState.Service.ExecuteCompleted -= new EventHandler<Model.ExecuteCompletedEventArgs>(_publishService_ExecuteCompleted);
            // Success needs both no error and a non-null result. A failed call with an error
            // yields false.
            AsyncState.Data = e.Error == null && e.Result != null;
            AsyncState.CallCompleted();



        }
        /// <summary>
        /// Outstanding AddSolutionComponent replies for the latest call. It is static, so it is
        /// shared across all clients and calls, and only the add handler decrements it.
        /// </summary>
        private static int _AddExisitingComponentToSolutionCount = 0;
        /// <summary>
        /// Completes a SetState call, using the same pattern as the publish handler: match,
        /// unsubscribe, record success, complete.
        /// </summary>
        private static void setStateClient_ExecuteCompleted(object sender, Model.ExecuteCompletedEventArgs e)
        {
            var AsyncState = AsyncStateResult<bool>.ReplyTo(e, "SetState");
            if (AsyncState == null) return;
            // Removes one copy, so another pending SetState on the same client keeps its own
            // subscription.
            AsyncState.Service.ExecuteCompleted -= new EventHandler<Model.ExecuteCompletedEventArgs>(setStateClient_ExecuteCompleted);
            AsyncState.Data = e.Error == null && e.Result != null;
            AsyncState.CallCompleted();
        }

        /// <summary>
        /// Completes a RetrieveEntityRibbon call by copying the compressed ribbon bytes into the
        /// state.
        /// </summary>
        private static void retrieveRibbonService_ExecuteCompleted(object sender, Model.ExecuteCompletedEventArgs e)
        {
            //If "RetrieveEntityRibbon" => we got what we wanted
            var blankByte = AsyncStateResult<byte[]>.ReplyTo(e, "RetrieveEntityRibbon");
            if (blankByte == null) return;
            blankByte.Service.ExecuteCompleted -= new EventHandler<Model.ExecuteCompletedEventArgs>(retrieveRibbonService_ExecuteCompleted);
            // The error check comes first, so e.Result is read only when there was no error. The
            // is check leaves the placeholder in place when the item is missing or is not a byte
            // array.
            if (e.Error == null && e.Result.Results.GetItem("CompressedEntityXml") is byte[])
            {
                blankByte.Data = e.Result.Results.GetItem("CompressedEntityXml") as byte[];
            }
            blankByte.CallCompleted();
        }

        /// <summary>
        /// Counts down AddSolutionComponent replies and completes the call once, when the last
        /// expected reply arrives.
        /// </summary>
        private static void AddExisitingComponentToSolution_ExecuteCompleted(object sender, Model.ExecuteCompletedEventArgs e)
        {

            var AsyncState = AsyncStateResult<bool>.ReplyTo(e, "AddSolutionComponent");
            if (AsyncState == null) return;
            // Decrements only for replies that ReplyTo matched; unmatched replies return above and
            // are not counted.
            _AddExisitingComponentToSolutionCount--;
            // Written per reply to that reply's own state. Only the state completed at zero is
            // reported, so the outcome shown is the last reply's.
            AsyncState.Data = e.Error == null && e.Result != null;
            // Example: with two ids, the first reply leaves 1 and does nothing more. The second
            // leaves 0, removes the single subscription and completes.
            if (_AddExisitingComponentToSolutionCount == 0)
            {
                AsyncState.Service.ExecuteCompleted -= new EventHandler<Model.ExecuteCompletedEventArgs>(AddExisitingComponentToSolution_ExecuteCompleted);
                AsyncState.CallCompleted();
            }



        }

        /// <summary>
        /// Completes a sitemap lookup. It takes the first entity of the returned collection, and
        /// only when there is at least one.
        /// </summary>
        private static void GetSiteMap_ExecuteCompleted(object sender, Model.ExecuteCompletedEventArgs e)
        {
            //If "RetrieveMultiple" => we got what we wanted
            var blankEntity = AsyncStateResult<Entity>.ReplyTo(e, "RetrieveMultiple");
            if (blankEntity == null) return;
            blankEntity.Service.ExecuteCompleted -= new EventHandler<Model.ExecuteCompletedEventArgs>(GetSiteMap_ExecuteCompleted);
            // The checks run in order: no error, then a collection under "EntityCollection", then
            // a count above 0. This keeps the index [0] in range; otherwise Data keeps the blank
            // entity.
            if (e.Error == null && e.Result.Results.GetItem("EntityCollection") != null && (e.Result.Results.GetItem("EntityCollection") as EntityCollection).Entities.Count > 0)
                blankEntity.Data = (e.Result.Results.GetItem("EntityCollection") as EntityCollection).Entities[0];

            blankEntity.CallCompleted();
        }

        /// <summary>
        /// Completes an ExportSolution call with the returned file bytes.
        /// </summary>
        private static void ExportSolution_ExecuteCompleted(object sender, Model.ExecuteCompletedEventArgs e)
        {
            //If "ExportSolution" => we got what we wanted
            var blankByte = AsyncStateResult<byte[]>.ReplyTo(e, "ExportSolution");
            if (blankByte == null) return;
            blankByte.Service.ExecuteCompleted -= new EventHandler<Model.ExecuteCompletedEventArgs>(ExportSolution_ExecuteCompleted);
            // Data is replaced only when there is no error and "ExportSolutionFile" holds a byte
            // array; otherwise it keeps the 4096-byte placeholder.
            if (e.Error == null && e.Result.Results.GetItem("ExportSolutionFile") is byte[])
            {
                blankByte.Data = e.Result.Results.GetItem("ExportSolutionFile") as byte[];
            }
            blankByte.CallCompleted();
        }

        /// <summary>
        /// Completes an ImportSolution call. It reports only whether a result came back without
        /// error and reads none of the result's contents.
        /// </summary>
        private static void _serviceclient_ImportExecuteCompleted(object sender, Model.ExecuteCompletedEventArgs e)
        {
            //If "ImportSolution" => we got what we wanted
            var blankBool = AsyncStateResult<bool>.ReplyTo(e, "ImportSolution");
            if (blankBool == null) return;
            blankBool.Service.ExecuteCompleted -= new EventHandler<Model.ExecuteCompletedEventArgs>(_serviceclient_ImportExecuteCompleted);
            // A reply that has no error but a null result still counts as failure.
            blankBool.Data = e.Error == null && e.Result != null;
            blankBool.CallCompleted();
        }


        /// <summary>
        /// Completes a create call from the Create event, which carries the new record's id as its
        /// result.
        /// </summary>
        private static void _serviceclient_CreateCompleted(object sender, Model.CreateCompletedEventArgs e)
        {
            // Create replies go through the single-argument ReplyTo, with no request name to
            // compare, because they arrive on their own event.
            var AsyncState = AsyncStateResult<bool>.ReplyTo(e);
            if (AsyncState == null) return;
            AsyncState.Service.CreateCompleted -= new EventHandler<Model.CreateCompletedEventArgs>(_serviceclient_CreateCompleted);
            // An empty Guid counts as failure even when no error is reported.
            AsyncState.Data = e.Error == null && e.Result != Guid.Empty;
            AsyncState.CallCompleted();
        }

        /// <summary>
        /// Completes a general RetrieveMultiple call by adding every returned entity to the
        /// caller's collection.
        /// </summary>
        private static void RetrieveMultiple_ExecuteCompleted(object sender, Model.ExecuteCompletedEventArgs e)
        {
            //If "RetrieveMultiple" => we got what we wanted
            var _data = AsyncStateResult<ObservableCollection<Entity>>.ReplyTo(e, "RetrieveMultiple");
            // A sitemap request also answers "RetrieveMultiple" but carries an
            // AsyncStateResult<Entity>. ReplyTo gives null for that state, so this handler stays
            // subscribed and leaves that reply alone.
            if (_data != null)
            {
                // Unsubscribed only after a match, so a sitemap reply on the same client leaves
                // this handler waiting for its own reply.
                _data.Service.ExecuteCompleted -= new EventHandler<Model.ExecuteCompletedEventArgs>(RetrieveMultiple_ExecuteCompleted);
                // The same guarded order as the sitemap handler. The difference is that all
                // entities are appended, in reply order, to the collection already returned to the
                // caller; an empty or failed reply adds nothing but still completes.
                if (e.Error == null && e.Result.Results.GetItem("EntityCollection") != null && (e.Result.Results.GetItem("EntityCollection") as EntityCollection).Entities.Count > 0)
                    foreach (var item in (e.Result.Results.GetItem("EntityCollection") as EntityCollection).Entities)
                        _data.Data.Add(item);
                _data.CallCompleted();
            }

        }
        #endregion
    }
}
