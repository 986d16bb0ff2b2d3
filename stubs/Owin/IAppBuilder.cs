// Stand-in for the Owin package (not served by any registry here): the OWIN start-up interface IAppBuilder as the
// public API's Startup classes call it. Microsoft.Owin.Hosting's WebApp builds the pipeline it describes.
using System;
using System.Collections.Generic;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }

        IAppBuilder Use(object middleware, params object[] args);

        object Build(Type returnType);

        IAppBuilder New();
    }
}
