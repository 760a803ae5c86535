using System;
using SilverlightCRMHelper.Model;
using System.Collections.ObjectModel;

namespace SilverlightCRMHelper.MetaData
{
    /// <summary>
    /// Extension methods on the service client that start a metadata request and hand back a result
    /// object before the server answers.
    /// </summary>
    public static class MetadataHelper
    {
        public static ObservableCollection<EntityMetadata> GetAllEntities(this OrganizationServiceClient Service, EntityFilters Filter, Action<ObservableCollection<EntityMetadata>> AsyncCallBack = null)
        {
            OrganizationRequest _request = new OrganizationRequest()
            {
                RequestName = "RetrieveAllEntities",
            };
            _request.Parameters = new ParameterCollection();
            _request.Parameters.Add(new KeyValuePair<string, object>("EntityFilters", Filter));
            _request.Parameters.Add(new KeyValuePair<string, object>("RetrieveAsIfPublished", true));
            ObservableCollection<EntityMetadata> _Result = new ObservableCollection<EntityMetadata>();
            // The handler is attached per call and detached on completion, so each request adds
            // exactly one subscriber to the shared ExecuteCompleted event.
            Service.ExecuteCompleted += new EventHandler<ExecuteCompletedEventArgs>(_serviceclient_ExecuteCompleted);
            Service.ExecuteAsync(_request, new AsyncStateResult<ObservableCollection<EntityMetadata>>() { AsyncCallBack = AsyncCallBack, Data = _Result, Service = Service });
            // The collection is empty at this point; items are added to this same instance when
            // the response arrives, so anything bound to it sees them appear.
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

            EntityMetadata _Return = new EntityMetadata();
            Service.ExecuteCompleted += new EventHandler<ExecuteCompletedEventArgs>(Service_ExecuteCompleted);
            Service.ExecuteAsync(_request, new AsyncStateResult<EntityMetadata>() { AsyncCallBack = AsyncCallBack, Data = _Return, Service = Service });

            return _Return;

        }


        static void Service_ExecuteCompleted(object sender, ExecuteCompletedEventArgs e)
        {
            // Every subscriber of ExecuteCompleted sees every response on this client, so only
            // "RetrieveEntity" answers are handled here.
            if (e.Result.ResponseName == "RetrieveEntity")
            {
                AsyncStateResult<EntityMetadata> _state = e.UserState as AsyncStateResult<EntityMetadata>;
                // Detaching here keeps handlers from piling up across repeated calls.
                _state.Service.ExecuteCompleted -= new EventHandler<ExecuteCompletedEventArgs>(Service_ExecuteCompleted);
                OrganizationResponse _Response = e.Result;
                _state.Data = (EntityMetadata)e.Result.Results.GetItem<string, object>("EntityMetadata");
                _state.CallCompleted();
            }
        }

        static void _serviceclient_ExecuteCompleted(object sender, ExecuteCompletedEventArgs e)
        {
            // Responses to other requests on the same client are ignored by name.
            if (e.Result.ResponseName == "RetrieveAllEntities")
            {
                AsyncStateResult<ObservableCollection<EntityMetadata>> _state = e.UserState as AsyncStateResult<ObservableCollection<EntityMetadata>>;
                _state.Service.ExecuteCompleted -= new EventHandler<ExecuteCompletedEventArgs>(_serviceclient_ExecuteCompleted);
                OrganizationResponse _Response = e.Result;
                // Items are copied into the existing collection rather than replacing it, so the
                // instance already returned to the caller is the one that gets filled.
                foreach (var _Metadata in (ObservableCollection<EntityMetadata>)e.Result.Results.GetItem<string, object>("EntityMetadata"))
                {
                    _state.Data.Add(_Metadata);
                }
                _state.CallCompleted();
            }
        }

    }
}
