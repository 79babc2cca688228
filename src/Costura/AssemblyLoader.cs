/*
 * Serves assemblies that are packed as embedded resources whenever the runtime's normal probing
 * fails to find them. Attach hooks ResolveAssembly onto the current domain's AssemblyResolve event
 * once. Each resolve first checks a negative cache, then returns an already loaded assembly with
 * the same simple name and culture. Otherwise it maps the lower-cased name to a resource, inflates
 * the resource if its name ends in .compressed, and loads the bytes, with symbols when a symbol
 * entry exists. Requested names that found no resource are remembered, so later requests for them
 * return null at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;

namespace Costura
{
    internal static class AssemblyLoader
    {
        /// <summary>
        /// Guards nullCache, because AssemblyResolve can fire on several threads at once; the two
        /// name tables are filled only in the static constructor and are only read afterwards.
        /// </summary>
        private static object nullCacheLock = new object();
        /// <summary>
        /// Keyed by the full requested name exactly as given in ResolveEventArgs.Name; only the
        /// presence of a key is checked, never its value.
        /// </summary>
        private static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();
        private static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        private static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        /// <summary>
        /// Keys are lower-case simple names, optionally prefixed by a culture name, matching the
        /// key built in ReadFromEmbeddedResources. Only humanlights.system has a symbol entry, so
        /// it is the one assembly loaded together with a pdb.
        /// </summary>
        static AssemblyLoader()
        {
            assemblyNames.Add("costura", "costura.costura.dll.compressed");
            assemblyNames.Add("humanlights.checksum", "costura.humanlights.checksum.dll.compressed");
            assemblyNames.Add("humanlights.config", "costura.humanlights.config.dll.compressed");
            assemblyNames.Add("humanlights.consolehelper", "costura.humanlights.consolehelper.dll.compressed");
            assemblyNames.Add("humanlights.feedback", "costura.humanlights.feedback.dll.compressed");
            assemblyNames.Add("humanlights.google", "costura.humanlights.google.dll.compressed");
            assemblyNames.Add("humanlights.humanbytes.data", "costura.humanlights.humanbytes.data.dll.compressed");
            assemblyNames.Add("humanlights.patcher", "costura.humanlights.patcher.dll.compressed");
            assemblyNames.Add("humanlights.system", "costura.humanlights.system.dll.compressed");
            symbolNames.Add("humanlights.system", "costura.humanlights.system.pdb.compressed");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.compressed");
            assemblyNames.Add("sharpcompress", "costura.sharpcompress.dll.compressed");
        }

        /// <summary>
        /// A null culture maps to the empty string, so it compares equal to the neutral culture,
        /// whose Name is empty.
        /// </summary>
        static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }
            return culture.Name;
        }

        /// <summary>
        /// Matches on simple name and culture only, ignoring version and public key token, so any
        /// loaded version satisfies a request; returns null when nothing matches.
        /// </summary>
        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var loadedAssemblies = currentDomain.GetAssemblies();

            foreach (var loadedAssembly in loadedAssemblies)
            {
                var loadedAssemblyName = loadedAssembly.GetName();
                if (String.Equals(loadedAssemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) &&
                    String.Equals(CultureToString(loadedAssemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return loadedAssembly;
                }
            }

            return null;
        }

        /// <summary>
        /// Copies in 80 KB chunks until Read returns 0, which marks the end of the source.
        /// </summary>
        static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];

            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// For names ending in .compressed, the whole resource is inflated into a MemoryStream that
        /// is rewound to 0, so callers read it from the start after the resource and deflate
        /// streams are disposed. Other names return the raw resource stream. The caller owns the
        /// returned stream.
        /// </summary>
        static Stream LoadStream(string fullName)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();

            if (fullName.EndsWith(".compressed"))
            {
                using (var compressedStream = executingAssembly.GetManifestResourceStream(fullName))
                using (var deflateStream = new DeflateStream(compressedStream, CompressionMode.Decompress))
                {
                    var memoryStream = new MemoryStream();
                    CopyTo(deflateStream, memoryStream);
                    memoryStream.Position = 0;
                    return memoryStream;
                }
            }

            return executingAssembly.GetManifestResourceStream(fullName);
        }

        /// <summary>
        /// Returns null when the key has no table entry, which callers treat as not embedded.
        /// </summary>
        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            if (resourceNames.TryGetValue(name, out var resourceName))
            {
                return LoadStream(resourceName);
            }
            return null;
        }

        /// <summary>
        /// Sizes the buffer from stream.Length, so the stream must report its length, as the
        /// MemoryStream from LoadStream does.
        /// </summary>
        static byte[] ReadStream(Stream stream)
        {
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        /// <summary>
        /// Builds the lookup key from the lower-cased simple name, prefixed by any non-empty
        /// culture name. A neutral request for Newtonsoft.Json gives newtonsoft.json and reads
        /// costura.newtonsoft.json.dll.compressed. The same request with culture fr gives
        /// fr.newtonsoft.json, which has no entry, so null is returned.
        /// </summary>
        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            var assemblyName = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                assemblyName = requestedAssemblyName.CultureInfo.Name + "." + assemblyName;
            }
            byte[] assemblyData;
            using (var stream = LoadStream(assemblyNames, assemblyName))
            {
                if (stream == null)
                {
                    return null;
                }
                assemblyData = ReadStream(stream);
            }
            // Symbols are optional: with a matching pdb entry the assembly loads with its debug
            // symbols, otherwise it loads from the image bytes alone.
            using (var stream = LoadStream(symbolNames, assemblyName))
            {
                if (stream != null)
                {
                    var symbolData = ReadStream(stream);
                    return Assembly.Load(assemblyData, symbolData);
                }
            }
            return Assembly.Load(assemblyData);
        }

        /// <summary>
        /// Returning null from this handler leaves the runtime to report the load as failed.
        /// </summary>
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            lock (nullCacheLock)
            {
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }

            var requestedAssemblyName = new AssemblyName(e.Name);

            var existingAssembly = ReadExistingAssembly(requestedAssemblyName);
            if (existingAssembly != null)
            {
                return existingAssembly;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);
            if (assembly == null)
            {
                // The name is cached before the retargetable fallback runs, so later requests for
                // it return null from the cache whatever that fallback yields.
                lock (nullCacheLock)
                {
                    nullCache[e.Name] = true;
                }

                if ((requestedAssemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    // This is needed to load retargetable assemblies
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }

            return assembly;
        }


        /// <summary>
        /// Stays 0 until the first Attach sets it to 1. Interlocked.Exchange makes the test and the
        /// set a single atomic step, so the handler is added only once even if Attach is called
        /// again or concurrently.
        /// </summary>
        static int isAttached;

        /// <summary>
        /// The module initializer runs Attach when the module loads, before any other code in it.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        public static void Attach()
        {
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }
    }
}
