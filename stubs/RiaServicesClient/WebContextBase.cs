// Stand-in, not part of the product: the one piece of the WCF RIA Services client that
// ProductEditorSettings' WebContext uses, written from that use.
namespace System.ServiceModel.DomainServices.Client.ApplicationServices
{
    /// <summary>
    /// Base of an application's web context. The context created last is the current one.
    /// </summary>
    public abstract class WebContextBase
    {
        private static WebContextBase current;

        protected WebContextBase()
        {
            current = this;
        }

        /// <summary>
        /// The current context of the application.
        /// </summary>
        public static WebContextBase Current
        {
            get
            {
                return current;
            }
        }
    }
}
