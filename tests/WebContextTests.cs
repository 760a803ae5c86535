/*
 * Checks that WebContext.Current returns the most recently created context, and that it throws
 * InvalidCastException when that context is some other WebContextBase type.
 */
using System;
using System.ServiceModel.DomainServices.Client.ApplicationServices;
using ProductEditorSettings;
using Xunit;

namespace BackEnd.Tests
{
    public class WebContextTests
    {
        private class OtherContext : WebContextBase
        {
        }

        [Fact]
        public void Current_IsTheCreatedWebContext()
        {
            var context = new WebContext();

            Assert.Same(context, WebContext.Current);
        }

        [Fact]
        public void Current_ThrowsWhenTheCurrentContextIsNotAWebContext()
        {
            // Creating the context is enough to make it current.
            new OtherContext();

            Assert.Throws<InvalidCastException>(() => WebContext.Current);
        }
    }
}
