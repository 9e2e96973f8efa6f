/*
 * Runs an example site through the examples/serve bash script for the lifetime of a test fixture,
 * and fetches its pages over HTTP. The constructor starts the script with the folder and port,
 * then polls "/" through Get until the site answers, so a subclass is usable as soon as it is
 * built. Get turns every outcome into a tuple, including error statuses and a zero status when
 * nothing answers. Dispose interrupts the script and waits for it, and Repo.Path resolves every
 * repository path used by the tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace AlveRex.Tests
{
    /// <summary>
    /// An example site served by examples/serve, as the README starts it, stopped as by Ctrl-C.
    /// </summary>
    public abstract class ServedSite : IDisposable
    {
        private readonly Process serve;
        private readonly string root;

        protected ServedSite(string folder, int port)
        {
            // Paths passed to Get are appended unchanged, so they must begin with "/".
            root = "http://127.0.0.1:" + port;
            serve = Process.Start(new ProcessStartInfo("bash", Repo.Path("examples/serve") + " " + Repo.Path(folder) + " " + port) { UseShellExecute = false });
            for (int tries = 0; ; tries++)
            {
                HttpStatusCode status = Get("/").Status;
                // A zero status is Get's value for no connection, and a 502 also counts as not
                // ready yet.
                if (status != 0 && status != HttpStatusCode.BadGateway)
                    break;
                // Checked after each attempt, so it throws on the attempt where tries is 121: 122
                // requests and 121 half-second sleeps, about a minute.
                if (tries > 120)
                    throw new TimeoutException("The example site " + folder + " did not start");
                Thread.Sleep(500);
            }
        }

        public (HttpStatusCode Status, WebHeaderCollection Headers, string Body) Get(string path, string userAgent = null, string authorization = null)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(root + path);
            // Redirects come back as 3xx responses with their Location header instead of being
            // followed.
            request.AllowAutoRedirect = false;
            request.UserAgent = userAgent;
            if (authorization != null)
                request.Headers["Authorization"] = authorization;
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // Error statuses raise a WebException that carries the response, so it is
                // unwrapped and returned like a success.
                response = (HttpWebResponse)ex.Response;
            }
            catch (WebException)
            {
                // No response at all, as before the server listens, gives status 0 and no headers
                // or body.
                return (0, null, null);
            }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return (response.StatusCode, response.Headers, reader.ReadToEnd());
        }

        public void Dispose()
        {
            // SIGINT reaches the script as Ctrl-C would; waiting for kill first makes sure the
            // signal was sent before waiting on the script itself.
            Process.Start("kill", "-INT " + serve.Id).WaitForExit();
            serve.WaitForExit();
        }
    }

    public static class Repo
    {
        /// <summary>
        /// Climbs five folders from the test binaries' folder, so a build output such as
        /// tests/AlveRex.Tests/bin/Debug/net48 resolves to the folder that holds tests.
        /// </summary>
        public static string Path(string relative) =>
            System.IO.Path.GetFullPath(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../..", relative));
    }
}
