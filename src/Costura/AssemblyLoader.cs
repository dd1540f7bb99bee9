/*
 * Resolves assembly load requests for the current AppDomain from libraries embedded as manifest
 * resources in the executing assembly. Attach hooks ResolveAssembly to AssemblyResolve. Each
 * request first reuses a matching assembly already loaded in the domain. Otherwise it looks up a
 * resource by a key built from the lowercased simple name, inflates the resource when its name
 * ends in .zip, and loads the bytes, together with symbols when a symbols resource exists for the
 * same key. Requests that find no resource are remembered in a shared cache, so a repeat of the
 * same name string returns null at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace Costura
{
    [ExcludeFromCodeCoverage]
    internal static class AssemblyLoader
    {
        /// <summary>
        /// Keyed by the full name string exactly as passed to ResolveAssembly; only the presence of
        /// a key matters, and the stored value is always true. A concurrent dictionary lets resolve
        /// events raised on different threads read and add entries.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> nullCache = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// Maps a lookup key (the lowercased simple name, prefixed with the culture name for
        /// satellite assemblies) to the manifest resource holding that assembly. It is filled only
        /// in the static constructor and only read afterwards.
        /// </summary>
        private static readonly Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        /// <summary>
        /// Uses the same keys as assemblyNames for symbol resources; a key missing here only means
        /// that assembly loads without symbols, as for the last entry added below.
        /// </summary>
        private static readonly Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        /// <summary>
        /// The static constructor runs before the class is first used, so both tables are filled
        /// before Attach can hook the resolve event.
        /// </summary>
        static AssemblyLoader()
        {
            assemblyNames.Add("hardcodet.wpf.taskbarnotification", "costura.hardcodet.wpf.taskbarnotification.dll.zip");
            symbolNames.Add("hardcodet.wpf.taskbarnotification", "costura.hardcodet.wpf.taskbarnotification.pdb.zip");
            assemblyNames.Add("mixpanel.net", "costura.mixpanel.net.dll.zip");
            symbolNames.Add("mixpanel.net", "costura.mixpanel.net.pdb.zip");
            assemblyNames.Add("restsharp", "costura.restsharp.dll.zip");
        }

        /// <summary>
        /// Turning a null culture into an empty string makes "no culture" compare equal to the
        /// invariant culture, whose Name is also empty.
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
        /// Matches on simple name and culture only, ignoring version and public key token, so any
        /// loaded version satisfies the request; the first match in GetAssemblies order wins.
        /// </summary>
        private static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var assemblies = currentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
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
        /// The loop ends only when Read returns 0, meaning end of stream, and writes just the bytes
        /// actually read on each pass.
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
        /// A ".zip" resource holds raw deflate data; it is inflated completely into memory and
        /// rewound so the caller can read from the start and use Length. Disposing the manifest and
        /// deflate streams here leaves the returned memory stream open for the caller. Other names
        /// return the manifest stream directly.
        /// </summary>
        private static Stream LoadStream(string fullname)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            if (fullname.EndsWith(".zip"))
            {
                using (var stream = executingAssembly.GetManifestResourceStream(fullname))
                using (var compressStream = new DeflateStream(stream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(compressStream, memStream);
                    memStream.Position = 0;

                    return memStream;
                }
            }

            return executingAssembly.GetManifestResourceStream(fullname);
        }

        /// <summary>
        /// Returns null when the key has no entry, which callers treat as "no such resource".
        /// </summary>
        private static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }
            return null;
        }

        /// <summary>
        /// The buffer is sized from Length, so the stream must report its length, as the memory and
        /// manifest streams from LoadStream do.
        /// </summary>
        private static byte[] ReadStream(Stream stream)
        {
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        private static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // Worked example: a request for "Foo, Culture=de" gives the key "de.foo", while a
            // neutral "Foo" gives "foo".
            var name = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                name = string.Format("{0}.{1}", requestedAssemblyName.CultureInfo.Name, name);
            }

            byte[] assemblyBytes;
            using (var assemblyStream = LoadStream(assemblyNames, name))
            {
                // A null stream means no embedded assembly for this key; returning null lets
                // ResolveAssembly record the miss.
                if (assemblyStream == null)
                {
                    return null;
                }
                assemblyBytes = ReadStream(assemblyStream);
            }

            // Symbols are optional: when present they are passed with the image so debugging
            // information is available for the embedded assembly.
            using (var symbolsStream = LoadStream(symbolNames, name))
            {
                if (symbolsStream != null)
                {
                    var symbolsBytes = ReadStream(symbolsStream);
                    return Assembly.Load(assemblyBytes, symbolsBytes);
                }
            }

            return Assembly.Load(assemblyBytes);
        }

        /// <summary>
        /// Order of attempts: cached miss, already-loaded assembly, embedded resource, then a
        /// runtime load for retargetable names.
        /// </summary>
        public static Assembly ResolveAssembly(string assemblyName)
        {
            // The cache key is the whole requested string, so two requests differing only in
            // version text are cached separately.
            if (nullCache.ContainsKey(assemblyName))
            {
                return null;
            }

            var requestedAssemblyName = new AssemblyName(assemblyName);

            var assembly = ReadExistingAssembly(requestedAssemblyName);
            if (assembly != null)
            {
                return assembly;
            }

            assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);
            if (assembly == null)
            {
                // The miss is recorded before the fallback below, so a later request with the same
                // string returns null at the cache check whatever the fallback returned.
                nullCache.TryAdd(assemblyName, true);

                // The comparison requires the flags to equal Retargetable exactly; any other
                // combination skips the fallback and returns null.
                if (requestedAssemblyName.Flags == AssemblyNameFlags.Retargetable)
                {
                    assembly = Assembly.Load(requestedAssemblyName);       
                }
            }

            return assembly;
        }

        public static void Attach()
        {
            // Each call adds another handler; nothing here removes it.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) => ResolveAssembly(e.Name);
        }
    }
}
