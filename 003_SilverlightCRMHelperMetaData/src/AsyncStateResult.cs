using System;
using SilverlightCRMHelper.Model;

namespace SilverlightCRMHelper
{
    /// <summary>
    /// The user state every helper request carries: the client it was sent on, the result its
    /// handler fills in, and the caller's callback.
    /// </summary>
    public class AsyncStateResult<T>
    {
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
    }
}
