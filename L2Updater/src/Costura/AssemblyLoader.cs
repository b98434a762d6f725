/*
 * Resolves assemblies the runtime cannot find by loading them from manifest resources of the
 * executing assembly, inflating deflate-compressed ones first. Attach hooks ResolveAssembly to the
 * domain's AssemblyResolve event at most once. Each request is checked in a fixed order: a cache
 * of names that failed before, then assemblies already loaded in the domain, then the resource map
 * filled in the static constructor, with symbols added when symbolNames has a matching key. A name
 * that fails is cached so later requests return null at once; only a retargetable reference is
 * then handed to Assembly.Load.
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
    static class AssemblyLoader
    {
        /// <summary>
        /// Maps a null culture to the empty string, so a null culture and the neutral culture
        /// compare as equal in the lookups below.
        /// </summary>
        private static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }
            return culture.Name;
        }

        /// <summary>
        /// Matches on simple name and culture only, ignoring case. Version and public key token are
        /// not compared, so any loaded version satisfies the request. Returns null when nothing
        /// matches.
        /// </summary>
        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var loadedAssemblies = currentDomain.GetAssemblies();

            foreach (var assembly in loadedAssemblies)
            {
                var assemblyName = assembly.GetName();

                if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) &&
                    string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the lowercase key used in assemblyNames and symbolNames. For example,
        /// "Newtonsoft.Json" with the neutral culture gives "newtonsoft.json", and the same name
        /// with culture "de" gives "de.newtonsoft.json".
        /// </summary>
        private static string GetAssemblyResourceName(AssemblyName requestedAssemblyName)
        {
            var resourceName = requestedAssemblyName.Name.ToLowerInvariant();

            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                resourceName = (CultureToString(requestedAssemblyName.CultureInfo) + "." + resourceName).ToLowerInvariant();
            }

            return resourceName;
        }

        /// <summary>
        /// Guards nullCache, which stores full requested names that could not be resolved, so
        /// concurrent resolve events do not touch the dictionary at the same time.
        /// </summary>
        static object nullCacheLock = new object();
        static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();
        /// <summary>
        /// Both maps take keys from GetAssemblyResourceName to manifest resource names. A key
        /// missing from symbolNames means the assembly loads without symbols.
        /// </summary>
        static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        static AssemblyLoader()
        {
            assemblyNames.Add("costura", "costura.costura.dll.compressed");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.compressed");
        }

        /// <summary>
        /// Holds 0 until Attach first runs and 1 afterwards. Interlocked.Exchange lets only the
        /// first caller through.
        /// </summary>
        static int isAttached;

        /// <summary>
        /// Plain copy loop using the same 81920-byte buffer size that Stream.CopyTo uses by
        /// default.
        /// </summary>
        private static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int read;

            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// Names ending in ".compressed" are inflated into a MemoryStream rewound to position 0, so
        /// the caller gets a seekable stream with a known Length. Other names return the raw
        /// resource stream, or null when it is absent.
        /// </summary>
        private static Stream LoadStream(string fullName)
        {
            var currentAssembly = Assembly.GetExecutingAssembly();

            if (fullName.EndsWith(".compressed"))
            {
                using (var arrStream = currentAssembly.GetManifestResourceStream(fullName))
                using (var deflateStream = new DeflateStream(arrStream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(deflateStream, memStream);
                    memStream.Position = 0;

                    return memStream;
                }
            }

            return currentAssembly.GetManifestResourceStream(fullName);
        }

        /// <summary>
        /// Returns null for an unknown key, which ReadFromEmbeddedResources treats as "not
        /// embedded".
        /// </summary>
        private static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            if (resourceNames.TryGetValue(name, out var resourceName))
            {
                return LoadStream(resourceName);
            }

            return null;
        }

        /// <summary>
        /// Sizes the buffer from stream.Length and reads with one Read call, so it depends on
        /// LoadStream returning a stream whose length is known.
        /// </summary>
        private static byte[] ReadStream(Stream stream)
        {
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);

            return buffer;
        }

        /// <summary>
        /// Reads the assembly bytes first and returns null if the key is unknown. When a symbols
        /// resource has the same key, both byte arrays go to Assembly.Load; otherwise only the
        /// image is loaded.
        /// </summary>
        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            var assemblyResourceName = GetAssemblyResourceName(requestedAssemblyName);
            byte[] assemblyData;
            using (var assemblyStream = LoadStream(assemblyNames, assemblyResourceName))
            {
                if (assemblyStream == null)
                {
                    return null;
                }

                assemblyData = ReadStream(assemblyStream);
            }

            using (var pdbStream = LoadStream(symbolNames, assemblyResourceName))
            {
                if (pdbStream != null)
                {
                    var symbolData = ReadStream(pdbStream);

                    return Assembly.Load(assemblyData, symbolData);
                }
            }

            return Assembly.Load(assemblyData);
        }

        /// <summary>
        /// The lock is released after the cache check, so two threads can search for the same name
        /// at once. Returning null lets the runtime report the load failure.
        /// </summary>
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            var unresolvedAssemblyName = e.Name;
            var requestedAssemblyName = new AssemblyName(unresolvedAssemblyName);

            lock (nullCacheLock)
            {
                if (nullCache.ContainsKey(unresolvedAssemblyName))
                {
                    return null;
                }
            }

            var assembly = ReadExistingAssembly(requestedAssemblyName);

            if (assembly != null)
            {
                return assembly;
            }

            // Read assembly from embedded resource...
            assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);
            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    // The name is cached before the retargetable fallback, so a later request for
                    // it returns null without calling Assembly.Load again.
                    nullCache[unresolvedAssemblyName] = true;
                }

                // Not found in embedded resources...
                if ((requestedAssemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    // Retargetable reference, look elsewhere
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }
            return assembly;
        }

        /// <summary>
        /// Calling with subscribe false still marks the loader as attached, so a later Attach(true)
        /// does not subscribe.
        /// </summary>
        public static void Attach(bool subscribe)
        {
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            if (subscribe)
            {
                var currentDomain = AppDomain.CurrentDomain;

                currentDomain.AssemblyResolve += ResolveAssembly;
            }
        }
    }
}
