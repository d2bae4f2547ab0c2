using System;
using System.IO;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Catalyst.SharePoint.Tests
{
    /// <summary>
    /// Makes the test process look like an ASP.NET application rooted at its output folder, so that
    /// System.Web's configuration reads web.config there, as the site does.
    /// </summary>
    internal static class TestHost
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
            AppDomain.CurrentDomain.SetData(".appPath", root);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".:!MonoAspNetHostedApp!:.", "yes");
            AppDomain.CurrentDomain.SetData(".hostingVirtualPath", "/");
            AppDomain.CurrentDomain.SetData(".hostingInstallDir", Path.GetDirectoryName(typeof(object).Assembly.Location));
            // Under MONO_IOMAP C:\X.xml is the file X.xml of a folder "C:" in the working folder.
            Directory.CreateDirectory("C:");
        }
    }
}
