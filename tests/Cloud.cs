/*
 * A test fixture that serves a private copy of account.json through GeneracCloudServer and sets
 * SOLNOTEC_CLOUD_URL before any driver code reads it. edit reads the file, lets the callback
 * change the JObject and writes the file back, so later requests see the change. Dispose stops the
 * server before it deletes the file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using GeneracCloud;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// The cloud stand-in on a free loopback port with its own copy of the sample account, and
    /// SOLNOTEC_CLOUD_URL pointing at it.
    /// </summary>
    sealed class Cloud : IDisposable
    {
        public const string user = "owner@example.com";
        public const string password = "generator";
        public readonly GeneracCloudServer server;
        /// <summary>
        /// Each instance has its own temporary file, so edits never leak between tests.
        /// </summary>
        private readonly string file = Path.GetTempFileName();

        public Cloud()
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "account.json"), file, true);
            // Port 0 lets the system choose a free port. The probe is stopped again so that the
            // server can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            server = new GeneracCloudServer(file, url);
            server.Start();
            Environment.SetEnvironmentVariable("SOLNOTEC_CLOUD_URL", url);
        }

        public void edit(Action<JObject> change)
        {
            JObject account = JObject.Parse(File.ReadAllText(file));
            change(account);
            File.WriteAllText(file, account.ToString());
        }

        public void setStatus(string id, int status)
        {
            // apparatusStatus is written under details[id], which is where polls read it.
            edit(a => a["details"][id]["apparatusStatus"] = status);
        }

        public void Dispose()
        {
            server.Dispose();
            File.Delete(file);
        }
    }
}
