using System;
using System.IO;
using System.Reflection;

namespace Torritix.Client.Framework.AutoUpdate.Common
{
    public enum ProxyResourceReturnCodes
    {
        ResourceFound,
        ResourceNotFound,
        Exception
    }

    /// <summary>
    /// Reads a string resource embedded in an assembly file. It is made in a second AppDomain, so
    /// the assembly is loaded there, for reflection only, and leaves with that domain.
    /// </summary>
    public class EmbeddedStringResourceProxy : MarshalByRefObject
    {
        public Tuple<ProxyResourceReturnCodes, string> GetEmbeddedStringResourceFromAssembly(string assemblyPath, string resourceName)
        {
            try
            {
                using (var stream = Assembly.ReflectionOnlyLoadFrom(assemblyPath).GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                        return Tuple.Create(ProxyResourceReturnCodes.ResourceNotFound, $"Resource {resourceName} was not found in {assemblyPath}.");
                    using (var reader = new StreamReader(stream))
                    {
                        return Tuple.Create(ProxyResourceReturnCodes.ResourceFound, reader.ReadToEnd());
                    }
                }
            }
            catch (Exception ex)
            {
                return Tuple.Create(ProxyResourceReturnCodes.Exception, ex.ToString());
            }
        }
    }
}
