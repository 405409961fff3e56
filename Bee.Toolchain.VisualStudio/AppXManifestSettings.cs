/*
 * Defines the base AppX manifest settings record. The constructor fills defaults from the
 * application name and cuts that name to the maximum length. Derived records call
 * ValidateApplicationIdentity to reject names that break the length or character rules.
 */
using System;
using System.Text.RegularExpressions;
using Bee.Core;
using Bee.NativeProgramSupport;
using NiceIO;

namespace Bee.Toolchain.VisualStudio
{
    public abstract record AppXManifestSettings : AppManifestSettings
    {
        /// <summary>
        /// Needs at least two characters: the first is alphanumeric or a period, the last is
        /// alphanumeric, and dashes or periods may sit between; e.g. "My-App.1" matches, while
        /// "-App" and "App." do not.
        /// </summary>
        readonly static Regex PackageIdentityNameValidator = new("^[a-zA-Z0-9\\.][a-zA-Z0-9\\-\\.]*[a-zA-Z0-9]$");

        public const int MinApplicationName = 3;
        public const int MaxApplicationName = 50;

        public Version Version { get; init; }

        public Architecture ProcessorArchitecture { get; init; }

        public string EntryPoint { get; init; }

        public string ExecutableName { get; init; }

        public string DisplayName { get; init; }

        public string Description { get; init; }

        public NPath Logo { get; init; }

        public AppXManifestSettings(string applicationName) : base(applicationName)
        {
            Version = new Version("1.0.0.0");
            ProcessorArchitecture = Architecture.x64;

            // A 60-character name keeps only its first 50 characters here, but DisplayName below
            // still gets the full 60-character argument.
            ApplicationName = applicationName.Length <= MaxApplicationName ? applicationName : applicationName.Substring(0, MaxApplicationName);

            DisplayName = applicationName;
            EntryPoint  = $"{ApplicationName}.app";
            Publisher   = "CN=Example.Bee";
            Description = ApplicationName;
        }

        /// <summary>
        /// Throws a plain Exception naming the identity and the broken rule, and the length check
        /// runs before the pattern check.
        /// </summary>
        protected void ValidateApplicationIdentity()
        {
            var msg = $"UWP application identity \"{ApplicationName}\" is invalid:";

            var len = ApplicationName.Length;
            if (len < MinApplicationName || len > MaxApplicationName)
                throw new Exception($"{msg} It must be between {MinApplicationName} and {MaxApplicationName} characters.");

            if (!PackageIdentityNameValidator.Match(ApplicationName).Success)
                throw new Exception(msg + " May only contain alpha-numeric characters. Dashes are permitted, except at the beginning and end. Periods are permitted, except at the end.");
        }
    }
}
