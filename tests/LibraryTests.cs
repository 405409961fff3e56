/*
 * xUnit tests of helpers from the Bee toolchain assemblies: anonymous exception strings and
 * download wrapping, dictionary helpers, exception classifiers, the CSharp-action guard, runtime
 * detection, embedded resources and Windows version ordering. Each test fixes the contract with
 * concrete inputs. RuntimeInfoRecognisesMono passes only when run under Mono, and
 * ResourceIsReadOrReportedMissing needs greeting.txt embedded in this test assembly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Bee.Stevedore.Program;
using Bee.Toolchain.VisualStudio;
using Bee.Tools;
using Bee.TundraBackend;
using Xunit;

public class LibraryTests
{
    [Fact]
    public void AnonymousStringNamesTypeAndTagButNeverTheMessage()
    {
        var e = new UnavailableRepositoryException("secret detail");
        // The message "secret detail" never appears; without a Tag only the type name is given.
        Assert.Equal("UnavailableRepositoryException", e.ToAnonymousString());
        e.Tag = "mirror";
        // A set Tag is appended in square brackets after the type name.
        Assert.Equal("UnavailableRepositoryException[mirror]", e.ToAnonymousString());
        Assert.Equal("HttpStatusException", new HttpStatusException("404").ToAnonymousString());
    }

    [Fact]
    public void CannotDownloadWrapsTheOriginal()
    {
        var inner = new UnavailableRepositoryException("Repository is offline.");
        var outer = inner.CannotDownload("zlib/1.2");
        // The new message is "Cannot download '<name>'. " followed by the inner message, and the
        // original stays reachable as InnerException.
        Assert.Equal("Cannot download 'zlib/1.2'. Repository is offline.", outer.Message);
        Assert.Same(inner, outer.InnerException);
    }

    [Fact]
    public void TryAddKeepsTheFirstValue()
    {
        var d = new Dictionary<string, int>();
        Assert.True(DictionaryExtensions.TryAdd(d, "a", 1));
        // A second add for an existing key returns false and keeps the first value, where
        // Dictionary.Add would throw.
        Assert.False(DictionaryExtensions.TryAdd(d, "a", 2));
        Assert.Equal(1, d["a"]);
    }

    [Fact]
    public void TryGetValueCastsOrReportsMissing()
    {
        IDictionary d = new Hashtable { ["n"] = 5, ["s"] = "text" };
        // Works on the non-generic IDictionary: a present key of the requested type gives true and
        // the value.
        Assert.True(d.TryGetValue("n", out int n));
        Assert.Equal(5, n);
        // A missing key gives false and the type's default, here null.
        Assert.False(d.TryGetValue("missing", out string s));
        Assert.Null(s);
        // A present key whose value has another type throws InvalidCastException instead of
        // returning false.
        Assert.Throws<InvalidCastException>(() => d.TryGetValue("s", out int _));
    }

    [Fact]
    public void ExceptionClassifiers()
    {
        // Classified by the HResult passed in: this code gives true, and a plain IOException
        // without it gives false.
        Assert.True(new IOException("exists", unchecked((int)0x80070050)).IsCannotCreateNewBecauseFileExistsError());
        Assert.False(new IOException("other").IsCannotCreateNewBecauseFileExistsError());
        Assert.True(new UnauthorizedAccessException().IsFileSystemError());
        Assert.True(new NotSupportedException().IsFileSystemError());
        // UnauthorizedAccessException and NotSupportedException count as file system errors,
        // ArgumentException does not.
        Assert.False(new ArgumentException().IsFileSystemError());
        Assert.True(new DirectoryNotFoundException().IsNotFoundError());
        // DirectoryNotFoundException is a not-found error, a plain IOException is not.
        Assert.False(new IOException().IsNotFoundError());
    }

    [Fact]
    public void OutsideACSharpActionTheGuardThrows()
    {
        // The test itself runs outside any CSharp action, so the guard throws, and its message
        // says where such calls are allowed.
        var e = Assert.Throws<RunningOutsideCSharpActionException>(CurrentBuildPhase.ThrowIfNotRunningInCSharpAction);
        Assert.Contains("only allowed to be used in CSharpActions", e.Message);
    }

    [Fact]
    public void RuntimeInfoRecognisesMono()
    {
        Assert.True(NetRuntimeInfo.IsMono);
        Assert.Equal("Mono", NetRuntimeInfo.ShortName);
        // Also needs a Mono version of at least 5.0.
        Assert.True(NetRuntimeInfo.MonoVersionNumber >= new Version(5, 0));
    }

    [Fact]
    public void ResourceIsReadOrReportedMissing()
    {
        var assembly = Assembly.GetExecutingAssembly();
        Assert.Equal("hello from a resource", ResourceHelper.ReadTextFromResource(assembly, "greeting.txt").Trim());
        // The lookup is case-sensitive: "greeting.txt" is found and "Greeting.txt" is not, and the
        // error names the missing resource.
        var e = Assert.Throws<ArgumentException>(() => ResourceHelper.ReadTextFromResource(assembly, "Greeting.txt"));
        Assert.Contains("Unable to find resource Greeting.txt", e.Message);
    }

    [Fact]
    public void WindowsVersionsOrderAndEqualByNtDdiDefine()
    {
        // Ordering follows NtDdiDefine, the same value that decides equality.
        Assert.True(TargetWindowsVersion.Windows7 < TargetWindowsVersion.Windows8_1);
        Assert.True(TargetWindowsVersion.Windows10_10240 < TargetWindowsVersion.Windows10_18362);
        Assert.True(TargetWindowsVersion.Windows10_20348.CompareTo(TargetWindowsVersion.Windows10_19041) > 0);
        Assert.True(TargetWindowsVersion.Windows8.Equals(TargetWindowsVersion.Windows8));
        Assert.False(TargetWindowsVersion.Windows10_10240.Equals(TargetWindowsVersion.Windows10_18362));
        // The default value orders before Windows7, the lowest named version used here.
        Assert.True(default(TargetWindowsVersion) < TargetWindowsVersion.Windows7);
    }
}
