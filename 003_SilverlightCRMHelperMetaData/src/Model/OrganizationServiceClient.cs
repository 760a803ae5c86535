using System;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;

namespace SilverlightCRMHelper.Model
{
    /// <summary>
    /// The CRM 2011 Organization service contract (XRMServices/2011/Organization.svc/web), with the
    /// operations this helper sends.
    /// </summary>
    [ServiceContract(Name = "IOrganizationService", Namespace = Namespaces.Services)]
    public interface IOrganizationService
    {
        [OperationContract]
        OrganizationResponse Execute(OrganizationRequest request);

        [OperationContract]
        Guid Create(Entity entity);
    }

    /// <summary>
    /// Client of the Organization service that sends each request in the background and raises a
    /// completed event with the reply and the caller's user state.
    /// </summary>
    public class OrganizationServiceClient : ClientBase<IOrganizationService>
    {
        /// <summary>
        /// Completed events are raised one at a time, as on the UI thread the helpers were written
        /// for, so that no two handlers of this client run at once.
        /// </summary>
        private readonly object completedLock = new object();

        /// <summary>
        /// Requests go out one at a time, each still in the background: Mono's channel is not safe
        /// for calls made at once, as it opens itself on the first call and fills its serializer
        /// cache without a lock.
        /// </summary>
        private readonly object sendLock = new object();

        public OrganizationServiceClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public event EventHandler<ExecuteCompletedEventArgs> ExecuteCompleted;

        public event EventHandler<CreateCompletedEventArgs> CreateCompleted;

        public void ExecuteAsync(OrganizationRequest request, object userState)
        {
            IOrganizationService channel = Channel;
            Send(() => channel.Execute(request), (result, error) => ExecuteCompleted?.Invoke(this, new ExecuteCompletedEventArgs(result, error, userState)));
        }

        public void CreateAsync(Entity entity, object userState)
        {
            IOrganizationService channel = Channel;
            Send(() => channel.Create(entity), (result, error) => CreateCompleted?.Invoke(this, new CreateCompletedEventArgs(result, error, userState)));
        }

        private void Send<T>(Func<T> call, Action<T, Exception> raiseCompleted)
        {
            Task.Run(() =>
            {
                lock (sendLock)
                {
                    return call();
                }
            }).ContinueWith(sent =>
            {
                lock (completedLock)
                {
                    raiseCompleted(sent.IsFaulted ? default(T) : sent.Result, sent.Exception?.InnerException);
                }
            });
        }
    }

    /// <summary>
    /// The outcome of one request: its result, or the error that reading Result throws.
    /// </summary>
    public class ServiceCompletedEventArgs<T> : AsyncCompletedEventArgs
    {
        private readonly T result;

        public ServiceCompletedEventArgs(T result, Exception error, object userState)
            : base(error, false, userState)
        {
            this.result = result;
        }

        public T Result
        {
            get
            {
                RaiseExceptionIfNecessary();
                return result;
            }
        }
    }

    /// <summary>
    /// The reply to ExecuteAsync: the OrganizationResponse.
    /// </summary>
    public class ExecuteCompletedEventArgs : ServiceCompletedEventArgs<OrganizationResponse>
    {
        public ExecuteCompletedEventArgs(OrganizationResponse result, Exception error, object userState)
            : base(result, error, userState)
        {
        }
    }

    /// <summary>
    /// The reply to CreateAsync: the new record's id.
    /// </summary>
    public class CreateCompletedEventArgs : ServiceCompletedEventArgs<Guid>
    {
        public CreateCompletedEventArgs(Guid result, Exception error, object userState)
            : base(result, error, userState)
        {
        }
    }
}
