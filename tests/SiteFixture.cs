/*
 * Builds one running copy of the site for the "site" test collection. It copies the built InnerWeb
 * output into a new temporary folder and recreates that copy's SQLite database from schema.sql. It
 * then starts Cassini.Server on a port the OS reports as free and exposes an HttpClient aimed at
 * it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Xunit;

/// <summary>
/// The built site copied to a folder of its own with a fresh database, served by Cassini.Server on a free port.
/// </summary>
public class SiteFixture
{
    public readonly HttpClient Client;

    public SiteFixture()
    {
        // The path is only redirected when the test output path contains "/tests/" with forward
        // slashes.
        var built = Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace("/tests/", "/BeeWebServerConsole/"), "InnerWeb");
        var site = Path.Combine(Path.GetTempPath(), "bee-site-" + Guid.NewGuid().ToString("N"));
        foreach (var file in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
        {
            // Cutting the built-folder prefix keeps each file's relative path, so the subfolder
            // layout is reproduced under the new folder.
            var copy = site + file.Substring(built.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        var appData = Path.Combine(site, "App_Data");
        // The copied database is dropped and rebuilt from the schema, so every fixture starts with
        // empty tables.
        File.Delete(Path.Combine(appData, "Data.db"));
        Process.Start(new ProcessStartInfo("sh", "-c 'sqlite3 Data.db < schema.sql'") { WorkingDirectory = appData, UseShellExecute = false }).WaitForExit();

        // Port 0 makes the OS pick an unused port; the probe is stopped so the server can bind
        // that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        new Cassini.Server(port, "/", site).Start();
        Client = new HttpClient { BaseAddress = new Uri("http://localhost:" + port) };
    }
}

/// <summary>
/// xUnit creates one SiteFixture for all classes marked [Collection("site")] and runs those tests
/// one after another.
/// </summary>
[CollectionDefinition("site")]
public class SiteCollection : ICollectionFixture<SiteFixture>
{
}
