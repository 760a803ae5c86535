using System;
using System.ComponentModel;
using SilverlightCRMHelper.Model;

namespace SilverlightCRMHelper
{
    /// <summary>
    /// The user state every helper request carries: the client it was sent on, the result its
    /// handler fills in, and the caller's callback.
    /// </summary>
    public class AsyncStateResult<T>
    {
        private bool replied;

        public Action<T> AsyncCallBack { get; set; }

        public T Data { get; set; }

        public OrganizationServiceClient Service { get; set; }

        /// <summary>
        /// Hands Data to the callback, when one was given.
        /// </summary>
        public void CallCompleted()
        {
            if (AsyncCallBack != null)
                AsyncCallBack(Data);
        }

        /// <summary>
        /// The state of the request that a completed event answers, for the handler of requests
        /// with this type of state and the named response (none for Create). It is null when the
        /// reply is another request's, or another copy of the handler took it already: each pending
        /// request subscribes a copy of its handler, and every copy sees every reply on the client.
        /// A failed reply has no response name, so the first handler for its type of state takes it.
        /// </summary>
        public static AsyncStateResult<T> ReplyTo(AsyncCompletedEventArgs e, string responseName = null)
        {
            var state = e.UserState as AsyncStateResult<T>;
            if (state == null || state.replied || (e.Error == null && responseName != null && ((ExecuteCompletedEventArgs)e).Result.ResponseName != responseName))
                return null;
            state.replied = true;
            return state;
        }
    }
}
