/*
 * Serves the InnerWeb folder beside the executable through a Cassini server on port 3324, first
 * installing Bee.WebServer into the GAC if it was not loaded from there, then opens the site in a
 * browser.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Cassini;

namespace BeeWebServerConsole
{
    class Program
    {
        static void Main(string[] args)
        {
            InitServer();
            // Keeps the process, and the server running inside it, alive until a key is pressed.
            Console.ReadKey();
        }

        private static void InitServer()
        {
            var assembly = Assembly.Load("Bee.WebServer");
            if (!assembly.GlobalAssemblyCache)
            {
                Run("gacutil.exe", "-i Bee.WebServer.dll");
            }
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InnerWeb");
            var server = new Server(3324, "/", path);
            server.Start();
            Run("http://localhost:3324", string.Empty);
        }

        private static void Run(string application, string param)
        {
            var p = new Process();
            p.StartInfo = new ProcessStartInfo(application, param);
            p.Start();
        }
    }
}
