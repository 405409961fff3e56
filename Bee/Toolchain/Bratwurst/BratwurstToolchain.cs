/*
 * Xcode-based toolchain for a BratwurstSdk that always packages apps with
 * BratwurstAppPackageFormat; the minimum OS defaults to "12.0" and the standard library to libc++.
 */
using Bee.NativeProgramSupport;
using Bee.Toolchain.Xcode;
using Bee.Core;
using NiceIO;

namespace Bee.Toolchain.Bratwurst
{
    public class BratwurstToolchain : XcodeToolchain
    {
        public override AppPackageFormat AppPackageFormat { get; }

        public BratwurstToolchain(BratwurstSdk xcode, string minOSVersion = "12.0", StdLib stdlib = StdLib.Libcxx) : base(xcode, minOSVersion, stdlib)
        {
            AppPackageFormat = new BratwurstAppPackageFormat();
        }
    }
}
