/*
 * Gives the application a sealed WebContextBase subclass whose static Current returns the shared
 * base context already cast to this type.
 */
using System.ServiceModel.DomainServices.Client.ApplicationServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace ProductEditorSettings
{
    public sealed class WebContext : WebContextBase
    {
        public WebContext()
        {
        }

        public static new WebContext Current
        {
            get
            {
                // The cast yields null when no context is set and throws InvalidCastException if
                // the current context is another WebContextBase subclass.
                return (WebContext)WebContextBase.Current;
            }
        }
    }
}
