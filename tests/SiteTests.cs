/*
 * Black-box HTTP tests of the employee pages against the single server and database from
 * SiteFixture. Saved rows persist across tests, so each test uses its own user names and checks
 * only those. The helpers block on the async HttpClient calls with Result.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

[Collection("site")]
public class SiteTests
{
    private readonly HttpClient client;

    public SiteTests(SiteFixture site)
    {
        client = site.Client;
    }

    /// <summary>
    /// Returns the status together with the body, so callers can check either one.
    /// </summary>
    private (HttpStatusCode, string) Get(string path)
    {
        var response = client.GetAsync(path).Result;
        return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
    }

    /// <summary>
    /// Sends the pairs as an application/x-www-form-urlencoded body and returns only the status.
    /// </summary>
    private HttpStatusCode Post(string path, params (string, string)[] fields)
    {
        var form = new List<KeyValuePair<string, string>>();
        foreach (var (key, value) in fields) form.Add(new KeyValuePair<string, string>(key, value));
        return client.PostAsync(path, new FormUrlEncodedContent(form)).Result.StatusCode;
    }

    /// <summary>
    /// Inserts a row without an Id, then lists rows filtered by that name and parses the first
    /// "Show?id=N" link, so a page containing "Show?id=7" yields 7. This relies on the name being
    /// unique in the shared database.
    /// </summary>
    private int SaveNew(string userName, string phone)
    {
        Assert.Equal(HttpStatusCode.OK, Post("/EmployeeController/Save", ("UserName", userName), ("Phone", phone)));
        var (_, page) = Get("/EmployeeController/List?UserName=" + userName);
        return int.Parse(Regex.Match(page, @"Show\?id=(\d+)").Groups[1].Value);
    }

    [Fact]
    public void StartPageLinksToTheEmployeeListAndMissingFilesAre404()
    {
        var (status, page) = Get("/");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains("href=\"/EmployeeController/Index\"", page);
        // A static path that does not exist must give 404.
        Assert.Equal(HttpStatusCode.NotFound, Get("/missing.html").Item1);
    }

    [Fact]
    public void RequestsReachTheControllerByNameInAnyCaseWithTheDefaultAction()
    {
        // With no action segment, the Index page is served. The lowercase path below must reach
        // the same controller.
        var (status, page) = Get("/EmployeeController");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains("<h1>Employees</h1>", page);
        Assert.Contains("<h1>Employees</h1>", Get("/employeecontroller/index").Item2);
    }

    [Fact]
    public void UnknownControllerOrActionIs404AndAFailingActionIs500WithItsMessage()
    {
        Assert.Equal(HttpStatusCode.NotFound, Get("/NoSuchController/Index").Item1);
        Assert.Equal(HttpStatusCode.NotFound, Get("/EmployeeController/NoSuchAction").Item1);
        // "abc" cannot be parsed as an id, so the action fails. The 500 body carries the
        // exception's message.
        var (status, page) = Get("/EmployeeController/Show?id=abc");
        Assert.Equal(HttpStatusCode.InternalServerError, status);
        Assert.Contains("Input string was not in a correct format", page);
    }

    [Fact]
    public void IndexListsSavedEmployeesAndListRendersTheListAlone()
    {
        SaveNew("ann", "100");
        SaveNew("ben", "200");
        var index = Get("/EmployeeController/Index").Item2;
        Assert.Contains("<td>ann</td>", index);
        Assert.Contains("<td>ben</td>", index);
        var list = Get("/EmployeeController/List").Item2;
        Assert.Contains("<td>ben</td>", list);
        // List returns only the table fragment, without a page wrapper.
        Assert.DoesNotContain("<html>", list);
    }

    [Fact]
    public void NonEmptyValuesNamingPropertiesFilterTheRows()
    {
        SaveNew("cid", "300");
        SaveNew("dee", "300");
        // The empty Phone value is ignored, so only UserName filters the rows.
        var one = Get("/EmployeeController/List?UserName=cid&Phone=").Item2;
        Assert.Contains("<td>cid</td>", one);
        Assert.DoesNotContain("<td>dee</td>", one);
        // "phone" matches the Phone property regardless of case, and the unknown key is ignored,
        // so both rows with phone 300 match.
        var both = Get("/EmployeeController/List?phone=300&NotAProperty=x").Item2;
        Assert.Contains("<td>cid</td>", both);
        Assert.Contains("<td>dee</td>", both);
    }

    [Fact]
    public void ShowRendersTheFormWithTheEmployeesFields()
    {
        var id = SaveNew("eve", "555");
        var page = Get("/EmployeeController/Show?id=" + id).Item2;
        Assert.Contains("action=\"/EmployeeController/Save\"", page);
        Assert.Contains("name=\"Id\" value=\"" + id + "\"", page);
        Assert.Contains("name=\"Phone\" value=\"555\"", page);
    }

    [Fact]
    public void SavingAnExistingIdUpdatesThatRowFromAPostedForm()
    {
        var id = SaveNew("fay", "111");
        // The field names differ in case from the property names but must still bind. The existing
        // id must update the row rather than insert one, which the single match below confirms.
        Assert.Equal(HttpStatusCode.OK, Post("/EmployeeController/Save",
            ("id", id.ToString()), ("username", "fay"), ("PHONE", "222"), ("Birthday", "1990-01-02")));
        var page = Get("/EmployeeController/Show?id=" + id).Item2;
        Assert.Contains("name=\"Phone\" value=\"222\"", page);
        // The date is echoed back with a midnight time part.
        Assert.Contains("name=\"Birthday\" value=\"1990-01-02 00:00:00\"", page);
        Assert.Single(Regex.Matches(Get("/EmployeeController/List?UserName=fay").Item2, "<td>fay</td>"));
    }

    [Fact]
    public void DeleteRemovesTheRow()
    {
        var id = SaveNew("gil", "777");
        // Deletion is triggered by a plain GET.
        Assert.Equal(HttpStatusCode.OK, Get("/EmployeeController/Delete?id=" + id).Item1);
        Assert.DoesNotContain("<td>gil</td>", Get("/EmployeeController/Index").Item2);
    }
}
