/*
 * xUnit tests of action binding and controller discovery. The Invoke helper calls the proxy from
 * EntityProxyManager on a fresh SampleController, whose overloads and parameter kinds test
 * overload choice, conversion, model filling and exception unwrapping. StartController and
 * NoDefaultConstructorController test what ControllerInfo derives from a type.
 */
using System;
using Bee;
using Bee.Core;
using Bee.OPOADemo.Models;
using Bee.Web;
using Xunit;

public class SampleController : BeeControllerBase
{
    /// <summary>
    /// Has more parameters than the other Echo, so it wins whenever the data names any of count,
    /// name or when.
    /// </summary>
    public string Echo(int count, string name, DateTime? when) => count + "|" + name + "|" + when?.ToString("yyyy-MM-dd");
    public string Echo(string name) => "name:" + name;
    public string All(BeeDataAdapter dataAdapter) => "all:" + dataAdapter.Count;
    public User Bind(User obj) => obj;
    public void Fail() => throw new InvalidOperationException("broken");
}

[DefaultController]
public class StartController : BeeControllerBase
{
    /// <summary>
    /// Both Index and Home exist; the test expects Home as the default action, so DefaultFlag
    /// outranks the name Index.
    /// </summary>
    public void Index() { }
    [Action(DefaultFlag = true)]
    public void Home() { }
}

public class NoDefaultConstructorController : BeeControllerBase
{
    /// <summary>
    /// The only constructor takes an argument, so the type cannot be created without one.
    /// </summary>
    public NoDefaultConstructorController(int x) { }
}

public class FrameworkTests
{
    private static object Invoke(string method, BeeDataAdapter data) =>
        EntityProxyManager.Instance.GetEntityProxyFromType(typeof(SampleController)).Invoke(new SampleController(), method, data);

    [Fact]
    public void ParametersBindByNameConvertedAndTheOverloadTakingMostDataWins()
    {
        // Keys match in any casing (COUNT binds count); the three-parameter overload matches 3
        // keys against 1, and "2020-05-06" converts through DateTime? to its underlying DateTime.
        Assert.Equal("3|x|2020-05-06", Invoke("echo", new BeeDataAdapter { ["COUNT"] = "3", ["name"] = "x", ["when"] = "2020-05-06" }));
        // Only count matches, so the three-parameter overload wins 1 to 0; null count becomes 0,
        // the missing name null, and when a DateTime? with no value, so the result is "0||".
        Assert.Equal("0||", Invoke("Echo", new BeeDataAdapter { ["count"] = null, ["other"] = "1" }));
        Assert.Equal("all:1", Invoke("All", new BeeDataAdapter { ["other"] = "1" }));
        // "abc" fails while binding count, before the method runs, so FormatException comes out as
        // is.
        Assert.Throws<FormatException>(() => Invoke("Echo", new BeeDataAdapter { ["count"] = "abc" }));
    }

    [Fact]
    public void AModelParameterIsFilledPropertyByPropertySkippingNulls()
    {
        // userNAME and id find their properties in any casing and "7" converts to int; null Phone
        // and DBNull Remark are skipped, and Unknown names no property, so it is dropped.
        var user = (User)Invoke("Bind", new BeeDataAdapter
        {
            ["userNAME"] = "ann", ["id"] = "7", ["Phone"] = null, ["Remark"] = DBNull.Value, ["Birthday"] = "1990-01-02", ["Unknown"] = "x",
        });
        Assert.Equal("ann", user.UserName);
        Assert.Equal(7, user.Id);
        Assert.Null(user.Phone);
        Assert.Null(user.Remark);
        Assert.Equal(new DateTime(1990, 1, 2), user.Birthday);
    }

    [Fact]
    public void AnActionsOwnExceptionComesOutUnwrapped()
    {
        // The action's exception is rethrown in place of the TargetInvocationException that
        // reflection wraps it in.
        var e = Assert.Throws<InvalidOperationException>(() => Invoke("Fail", new BeeDataAdapter()));
        Assert.Equal("broken", e.Message);
    }

    [Fact]
    public void DefaultActionIsIndexUnlessAnActionHasDefaultFlag()
    {
        var plain = new ControllerInfo(typeof(SampleController));
        Assert.Equal("Index", plain.DefaultAction);
        Assert.False(plain.IsDefaultController);
        // The lowered whole class name, with the Controller suffix kept.
        Assert.Equal("samplecontroller", plain.LowerName);
        var start = new ControllerInfo(typeof(StartController));
        Assert.Equal("Home", start.DefaultAction);
        Assert.True(start.IsDefaultController);
    }

    [Fact]
    public void AControllerThatCannotBeCreatedFailsWhenItsInfoIsBuilt()
    {
        // ControllerInfo's constructor already fails, with message "type:" plus the type and
        // MissingMethodException inside.
        var e = Assert.Throws<CoreException>(() => new ControllerInfo(typeof(NoDefaultConstructorController)));
        Assert.Equal("type:" + typeof(NoDefaultConstructorController), e.Message);
        Assert.IsType<MissingMethodException>(e.InnerException);
    }
}
