using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MilaNex.Core
{
    internal static class Com
    {
        /// <summary>The COM class registered under <paramref name="progId"/>, or null.</summary>
        internal static Type TypeFromProgID(string progId)
        {
            try { return Type.GetTypeFromProgID(progId); }
            // Mono cannot activate COM classes; a class of the program carrying the same ProgId
            // takes their place.
            catch (NotImplementedException)
            {
                return AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.GlobalAssemblyCache)
                    .SelectMany(a => a.GetTypes())
                    .FirstOrDefault(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == progId);
            }
        }
    }
}
