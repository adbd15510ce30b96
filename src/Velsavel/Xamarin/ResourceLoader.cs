using System;
using System.IO;
using System.Reflection;

namespace Xamarin.Velsavel
{
    /// <summary>
    /// Reads resources embedded in an assembly, such as the images under Xamarin.Velsavel.Images.
    /// </summary>
    public static class ResourceLoader
    {
        public static Stream GetEmbeddedResourceStream(Assembly assembly, string resourceFileName)
        {
            var stream = assembly.GetManifestResourceStream(resourceFileName);
            if (stream == null)
                throw new FileNotFoundException(string.Format("No resource {0} in {1}", resourceFileName, assembly.GetName().Name), resourceFileName);
            return stream;
        }
    }
}
