/*
 * Unsigned Apple-device bundle packaging whose default manifest targets both iPad and iPhone.
 */
using NiceIO;
using Bee.NativeProgramSupport;
using Bee.Toolchain.Xcode;

namespace Bee.Toolchain.Bratwurst
{
    public class BratwurstAppPackageFormat : AppleDeviceUnsignedBundleAppPackageFormat
    {
        /// <summary>
        /// Keeps every base default and replaces only DeviceFamilies, using a record
        /// with-expression.
        /// </summary>
        protected override AppManifestSettings DefaultManifestSettingsFor(SpecificAppPackage package, Sdk sdk, Bee.Core.Architecture[] supportedArchitectures)
            => base.DefaultManifestSettingsFor(package, sdk, supportedArchitectures) with { DeviceFamilies = new[] { AppleDeviceFamily.iPad, AppleDeviceFamily.iPhone } };
    }
}
