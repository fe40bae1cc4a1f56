using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using App.FeedbackServerApp;
using TELTATRO.AppKit;
using TELTATRO.LiveHelpServerKit;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The Pulse web site (the fixture's site folder, served by the IIS stand-in stubs/IisHost) and the Basic page's
    /// Web site Test and View buttons, clicked in the admin program.
    /// </summary>
    [Collection("PulseServer")]
    public class WebSiteTests : IDisposable
    {
        private readonly PulseServerFixture mServer;
        private readonly List<string> mMessages = new List<string>();
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own port.
        /// </summary>
        private readonly int mPort = FreePort();
        private Process mHost;
        private FeedbackServerMdiEditor mEditor;

        public WebSiteTests(PulseServerFixture server)
        {
            mServer = server;
            // Every alert's text is recorded and answered with true. Dispose resets Answer.
            UserAlert.Answer = message => { mMessages.Add(message); return true; };
        }

        public void Dispose()
        {
            if (mEditor != null)
            {
                mEditor.Dispose();
            }
            UserAlert.Answer = null;
            if (mHost != null)
            {
                StopHost();
            }
            // Later tests in the collection expect the fixture's PulseServer, so it is put back
            // after every test.
            SetPulseServer("http://localhost:8080/");
        }

        private string ServiceUrl
        {
            get { return string.Format("http://localhost:{0}/Feedback/Service.FeedbackExplorer/Service.asmx", mPort); }
        }

        [Fact]
        public void WebSiteTestSucceedsWithTheConfiguredSecretKey()
        {
            // The admin program reads PulseServer at its start, so it must point at the host's
            // port before StartOnSite.
            SetPulseServer(string.Format("http://localhost:{0}/", mPort));
            StartHost();
            mEditor = AdminProgram.StartOnSite(mServer);

            Click("mWebSiteTest");

            Assert.Equal(new[] { "Web site test succeeded." }, mMessages);
        }

        [Fact]
        public void WebSiteTestFailsWithAWrongSecretKey()
        {
            SetPulseServer(string.Format("http://localhost:{0}/", mPort));
            StartHost();
            mEditor = AdminProgram.StartOnSite(mServer);
            // Only the editor's copy changes. The site's web.config keeps "secret", so the keys
            // differ.
            mEditor.Configuration.SecretKey = "not the secret";

            Click("mWebSiteTest");

            string message = mMessages.Single();
            Assert.StartsWith("Web site test failed: ", message);
            Assert.Contains("PerformTest failed.", message);
            Assert.EndsWith("URL: " + ServiceUrl, message);
        }

        /// <summary>
        /// Mono's browser launcher (Process.Start with a URL) first runs the URL as a program name from PATH, then
        /// would hand it to xdg-open (which Mono 6.8 finds but does not run). A stand-in browser named by the URL
        /// records what it was started as. A name cannot end with '/', so the configured URL here has no trailing slash.
        /// </summary>
        [Fact]
        public void ViewHandsThePulseUrlToTheBrowserLauncher()
        {
            string url = string.Format("http://localhost:{0}", mPort);
            string browsers = Path.Combine(Path.GetTempPath(), "PulseTestsBrowser");
            string record = Path.Combine(browsers, "opened.txt");
            string browser = Path.Combine(browsers, "http:", "localhost:" + mPort);
            Directory.CreateDirectory(Path.GetDirectoryName(browser));
            // A record left by an earlier run would end the wait loop at once. File.Delete does
            // not throw when the file is absent.
            File.Delete(record);
            File.WriteAllText(browser, "#!/bin/sh\necho \"$0\" > \"" + record + "\"\n");
            Process.Start("chmod", "+x \"" + browser + "\"").WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // Prepended so this directory is searched before any other.
            Environment.SetEnvironmentVariable("PATH", browsers + ":" + path);
            try
            {
                SetPulseServer(url);
                mEditor = AdminProgram.StartOnSite(mServer);

                Click("mViewWebSite");

                // The launch may finish after the click returns, so this waits up to 100 × 50 ms =
                // 5 s.
                for (int i = 0; i < 100 && !File.Exists(record); i++)
                {
                    System.Threading.Thread.Sleep(50);
                }
                Assert.Equal(Path.Combine(browsers, url), File.ReadAllText(record).Trim());
                Assert.Empty(mMessages);
            }
            finally
            {
                // PATH is restored even when an assertion fails. Only the script is removed, not
                // its directory.
                Environment.SetEnvironmentVariable("PATH", path);
                File.Delete(browser);
            }
        }

        private void Click(string name)
        {
            Button button = mEditor.Controls.Find(name, true).OfType<Button>().First();
            button.PerformClick();
        }

        /// <summary>Writes the site's PulseServer (the URL the admin program reads at its start).</summary>
        private static void SetPulseServer(string url)
        {
            var configuration = new FeedbackServerWebSiteConfiguration(PulseServerFixture.Site, "/");
            configuration.PulseServer = url;
            configuration.Save();
        }

        /// <summary>Starts the IIS stand-in on the fixture's site as the README does, and waits until it listens.</summary>
        private void StartHost()
        {
            string host = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IisHost.exe");
            // Redirecting standard output requires UseShellExecute to be false.
            var start = new ProcessStartInfo("mono", string.Format("\"{0}\" --site \"{1}\" --port {2}", host, PulseServerFixture.Site, mPort))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            mHost = Process.Start(start);
            // ReadLine blocks until the host prints its first line, and "Serving" means it
            // listens.
            string line = mHost.StandardOutput.ReadLine();
            Assert.StartsWith("Serving", line);
        }

        private void StopHost()
        {
            if (!mHost.HasExited)
            {
                mHost.Kill();
            }
            mHost.WaitForExit();
            mHost.Dispose();
            mHost = null;
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose a free loopback port. The listener is stopped so the
            // host can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
