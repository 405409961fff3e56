/*
 * Bundles one MSBuild publish's settings: output directory, configuration, optional rid, target
 * framework, extra properties and output-spec provider.
 */
using System.Collections.Generic;
using Bee.Core;
using NiceIO;
using Bee.DotNet;
using Bee.Tools;

namespace Bee.CSharpSupport.Experimental;

public record MSBuildPublishArgs(NPath OutputDir, string Configuration, string? SpecificRid = null, string? TargetFramework = null, IDictionary<string, string>? CustomMSBuildProperties = null, MSbuildPublishOutputSpecProviderBase? OutputSpecProvider = null);
