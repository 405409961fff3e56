/*
 * Writes debugger launch settings into a project PropertyGroup, either for starting an executable
 * or for opening a URL. Each type has two overloads, one per builder type, with identical output.
 * SdkStyleProjectFileContentBuilder reaches the internal one when it builds a configuration's
 * properties.
 */
using Bee.CSharpSupport.Arguments;
using Bee.Tools.Shell;
using NiceIO;
using System.Xml.Linq;

namespace  Bee.CSharpSupport;

/// <summary>
/// Launch settings for running an executable, with its arguments and working directory.
/// </summary>
public class ExecutableStartInfo : StartInfo
{
    public ExecuteArgs ExecuteArgs { get; }
    public bool EnableUnmanagedDebugging { get; }

    public ExecutableStartInfo(ExecuteArgs executeArgs, bool enableUnmanagedDebugging)
    {
        ExecuteArgs = executeArgs;
        EnableUnmanagedDebugging = enableUnmanagedDebugging;
    }

    public override void AddMSBuildPropertiesTo(ProjectFileContentBuilder builder, XElement propertyGroup)
    {
        propertyGroup.Add(builder.MakeElement("StartAction", "Program"));
        // The executable path is made absolute and written with the platform's native separators,
        // the same as the working directory below.
        propertyGroup.Add(builder.MakeElement("StartProgram", ExecuteArgs.Executable.MakeAbsolute().ToString(SlashMode.Native)));
        propertyGroup.Add(builder.MakeElement("StartArguments", ExecuteArgs.Arguments));
        propertyGroup.Add(builder.MakeElement("StartWorkingDirectory", ExecuteArgs.WorkingDirectory.MakeAbsolute().ToString(SlashMode.Native)));
        // Written as the boolean's text form.
        propertyGroup.Add(builder.MakeElement("EnableUnmanagedDebugging", EnableUnmanagedDebugging));
    }
    
    internal override void AddMSBuildPropertiesTo(SdkStyleProjectFileContentBuilder builder, XElement propertyGroup)
    {
        propertyGroup.Add(builder.MakeElement("StartAction", "Program"));
        propertyGroup.Add(builder.MakeElement("StartProgram", ExecuteArgs.Executable.MakeAbsolute().ToString(SlashMode.Native)));
        propertyGroup.Add(builder.MakeElement("StartArguments", ExecuteArgs.Arguments));
        propertyGroup.Add(builder.MakeElement("StartWorkingDirectory", ExecuteArgs.WorkingDirectory.MakeAbsolute().ToString(SlashMode.Native)));
        propertyGroup.Add(builder.MakeElement("EnableUnmanagedDebugging", EnableUnmanagedDebugging));
    }
}

/// <summary>
/// Launch settings for opening a URL in a browser.
/// </summary>
public class BrowserStartInfo : StartInfo
{
    public string Url { get; }

    public BrowserStartInfo(string url)
    {
        Url = url;
    }
    public override void AddMSBuildPropertiesTo(ProjectFileContentBuilder builder, XElement propertyGroup)
    {
        // Only the URL is written. No program, arguments or working directory are set.
        propertyGroup.Add(builder.MakeElement("StartAction", "URL"));
        propertyGroup.Add(builder.MakeElement("StartURL", Url));
    }
    
    internal override void AddMSBuildPropertiesTo(SdkStyleProjectFileContentBuilder builder, XElement propertyGroup)
    {
        propertyGroup.Add(builder.MakeElement("StartAction", "URL"));
        propertyGroup.Add(builder.MakeElement("StartURL", Url));
    }
}
