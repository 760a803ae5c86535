using System;
using SilverlightCRMHelper.Model;
using System.Collections.ObjectModel;

namespace SilverlightCRMHelper.MetaData
{
    /// <summary>
    /// Extension methods on the service client that send metadata requests asynchronously; each
    /// returns an object at once, and a static completion handler fills it in when the reply
    /// arrives.
    /// </summary>
    public static class MetadataHelper
    {
        /// <summary>
        /// Returns an empty collection right away; entities are added to that same collection once
        /// the RetrieveAllEntities reply comes back, and AsyncCallBack may be null.
        /// </summary>
        public static ObservableCollection<EntityMetadata> GetAllEntities(this OrganizationServiceClient Service, EntityFilters Filter, Action<ObservableCollection<EntityMetadata>> AsyncCallBack = null)
        {
            OrganizationRequest _request = new OrganizationRequest()
            {
                RequestName = "RetrieveAllEntities",
            };
            _request.Parameters = new ParameterCollection();
            _request.Parameters.Add(new KeyValuePair<string, object>("EntityFilters", Filter));
            // RetrieveAsIfPublished is fixed to true here, while GetEntity lets the caller choose
            // it.
            _request.Parameters.Add(new KeyValuePair<string, object>("RetrieveAsIfPublished", true));
            ObservableCollection<EntityMetadata> _Result = new ObservableCollection<EntityMetadata>();
            // The handler is attached before the request is sent, so the completion event already
            // has a subscriber when it is raised.
            Service.ExecuteCompleted += new EventHandler<ExecuteCompletedEventArgs>(GetAllEntities_ExecuteCompleted);
            // The state object carries the callback, the object returned to the caller and the
            // client, so the static handler can reach all three.
            Service.ExecuteAsync(_request, new AsyncStateResult<ObservableCollection<EntityMetadata>>() { AsyncCallBack = AsyncCallBack, Data = _Result, Service = Service });
            // Callers bound to this ObservableCollection see items appear as the handler adds
            // them.
            return _Result;
        }

        public static EntityMetadata GetEntity(this OrganizationServiceClient Service, string LogicalName, EntityFilters Filter, Guid MetadataID, bool RetrieveIfpublished, Action<EntityMetadata> AsyncCallBack)
        {
            OrganizationRequest _request = new OrganizationRequest()
            {
                RequestName = "RetrieveEntity"
            };
            _request.Parameters = new ParameterCollection();
            _request.Parameters.Add(new KeyValuePair<string, object>("LogicalName", LogicalName));
            _request.Parameters.Add(new KeyValuePair<string, object>("MetadataId", MetadataID));
            _request.Parameters.Add(new KeyValuePair<string, object>("EntityFilters", Filter));
            _request.Parameters.Add(new KeyValuePair<string, object>("RetrieveAsIfPublished", RetrieveIfpublished));

            // This empty instance is returned now and only changed later by
            // GetEntity_ExecuteCompleted.
            EntityMetadata _Return = new EntityMetadata();
            Service.ExecuteCompleted += new EventHandler<ExecuteCompletedEventArgs>(GetEntity_ExecuteCompleted);
            Service.ExecuteAsync(_request, new AsyncStateResult<EntityMetadata>() { AsyncCallBack = AsyncCallBack, Data = _Return, Service = Service });

            return _Return;

        }


        static void GetEntity_ExecuteCompleted(object sender, ExecuteCompletedEventArgs e)
        {
            // Every subscriber of ExecuteCompleted sees every response on this client, so only
            // a "RetrieveEntity" answer, or the failure, of one GetEntity request is handled here.
            AsyncStateResult<EntityMetadata> _state = AsyncStateResult<EntityMetadata>.ReplyTo(e, "RetrieveEntity");
            if (_state != null)
            {
                // A new delegate for the same static method compares equal, so this removes the
                // handler that GetEntity added.
                _state.Service.ExecuteCompleted -= new EventHandler<ExecuteCompletedEventArgs>(GetEntity_ExecuteCompleted);
                // Result is read only when Error is null; on failure Data stays unchanged, but
                // CallCompleted still runs.
                OrganizationResponse _Response = e.Error == null ? e.Result : null;
                if (_Response != null)
                {
                    // The reply is copied into the instance already returned to the caller.
                    EntityMetadata _Metadata = (EntityMetadata)_Response.Results.GetItem<string, object>("EntityMetadata");
                    // Only LogicalName and MetadataId are copied; other properties of the reply
                    // are not carried over.
                    _state.Data.LogicalName = _Metadata.LogicalName;
                    _state.Data.MetadataId = _Metadata.MetadataId;
                }
                _state.CallCompleted();
            }
        }

        /// <summary>
        /// Matches only RetrieveAllEntities replies, then detaches itself and fills the collection
        /// returned by GetAllEntities.
        /// </summary>
        static void GetAllEntities_ExecuteCompleted(object sender, ExecuteCompletedEventArgs e)
        {
            AsyncStateResult<ObservableCollection<EntityMetadata>> _state = AsyncStateResult<ObservableCollection<EntityMetadata>>.ReplyTo(e, "RetrieveAllEntities");
            if (_state != null)
            {
                _state.Service.ExecuteCompleted -= new EventHandler<ExecuteCompletedEventArgs>(GetAllEntities_ExecuteCompleted);
                OrganizationResponse _Response = e.Error == null ? e.Result : null;
                if (_Response != null)
                    foreach (var _Metadata in (ObservableCollection<EntityMetadata>)_Response.Results.GetItem<string, object>("EntityMetadata"))
                    {
                        // Items are appended one at a time, so each addition raises its own
                        // collection-changed notification.
                        _state.Data.Add(_Metadata);
                    }
                // Reached after success and failure alike, once the handler has been detached.
                _state.CallCompleted();
            }
        }

    }
}
