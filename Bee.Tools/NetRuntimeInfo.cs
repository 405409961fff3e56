/*
 * Detects once, in the static constructor, whether the process runs on Mono, and records its
 * display version, parsed version number and TLS provider name; on other runtimes those stay null
 * and ShortName is ".NET".
 */
using System;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Bee.Tools
{
    public static class NetRuntimeInfo
    {
        public static readonly bool IsMono;
        public static readonly string MonoTlsProviderName;
        public static readonly string MonoVersionString;
        public static readonly Version MonoVersionNumber;
        public static readonly string ShortName;

        static NetRuntimeInfo()
        {
            // Mono.Runtime is looked up by name, so if the type or method is absent the chain
            // yields null and the runtime counts as not Mono.
            MonoVersionString = (string) Type.GetType("Mono.Runtime")
                ?.GetMethod("GetDisplayName", BindingFlags.NonPublic | BindingFlags.Static)
                ?.Invoke(null, null);
            IsMono = MonoVersionString != null;
            ShortName = IsMono ? "Mono" : ".NET";
            if (!IsMono)
                return;
            
            // Takes the first run of digits and dots, e.g. "6.12.0 (tarball)" gives 6.12.0; if
            // parsing fails the number stays null.
            Version.TryParse(Regex.Match(MonoVersionString, @"[0-9.]+").Value, out MonoVersionNumber);

            // Any failure to load or query Mono.Security is swallowed, leaving the provider name
            // null.
            try
            {
                var monoSecurityAssembly = Assembly.Load("Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
                var factoryType = monoSecurityAssembly?.GetType("Mono.Security.Interface.MonoTlsProviderFactory");
                var provider = factoryType?.GetMethod("GetProvider", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null)?.Invoke(null, null);
                MonoTlsProviderName = (string)(provider?.GetType().GetProperty("Name")?.GetMethod?.Invoke(provider,null));
            }
            catch (Exception)
            {
            }
        }
    }
}
