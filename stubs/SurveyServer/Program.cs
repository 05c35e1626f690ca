/*
 * Stand-in for the survey server (its HTTP API and websocket), which can't be had here.
 *
 *   mono SurveyServer.exe DATA_FOLDER [--port N] [--wss-port N] [--cert FILE.pfx --cert-password P] [--verbose]
 *
 * It answers this machine only (a port of 0 or none: a free one); its HTTP side takes any host
 * name, so that it can also be the proxy that a PAC script names for the API host. It prints
 *   api http://127.0.0.1:PORT/v2
 *   wss wss://127.0.0.1:PORT/
 * and runs until standard input closes or the process is killed. Without --cert it makes a
 * self-signed certificate with openssl in a temp folder, loads it and deletes the files.
 * --verbose writes one line a call (and the websocket library's log) to standard error.
 *
 * HTTP: GET /v2/COMMAND?query and PUT /v2/COMMAND with a JSON body, answered in the
 * {"ErrorData":{...},"Data":...} envelope (Store.cs). GET /files/NAME downloads a model file (the
 * URL that GetAssetBundleUrl answers).
 * POST /v2/notice with {"From":"..","Text":"..","TextMessageType":"Info|Error|Success|None"} (no
 * authorisation) pushes that text notice to every connected viewer.
 * Websocket: wss://127.0.0.1:PORT/?token=ACCESS_TOKEN; after each change every connected viewer
 * gets the db notices ({"action":"db","Table":..,"ChangedType":"add|update|del","Id":..,"RowData":..}).
 * Changes are kept in memory only: the data folder is never written.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace SurveyServer
{
    public static class Program
    {
        static Store store;
        static WebSocketServer webSocketServer;

        public static int Main(string[] args)
        {
            string folder = null, cert = null, password = "";
            int port = 0, wssPort = 0;
            bool verbose = false;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[++i]); break;
                    case "--wss-port": wssPort = int.Parse(args[++i]); break;
                    case "--cert": cert = args[++i]; break;
                    case "--cert-password": password = args[++i]; break;
                    case "--verbose": verbose = true; break;
                    default: folder = args[i]; break;
                }
            }
            if (folder == null)
            {
                Console.Error.WriteLine("usage: SurveyServer.exe DATA_FOLDER [--port N] [--wss-port N] [--cert FILE.pfx --cert-password P] [--verbose]");
                return 2;
            }
            port = port > 0 ? port : FreePort();
            wssPort = wssPort > 0 ? wssPort : FreePort();
            string apiUrl = "http://127.0.0.1:" + port + "/v2";
            string wssUrl = "wss://127.0.0.1:" + wssPort + "/";

            store = new Store(folder, "http://127.0.0.1:" + port + "/files/", wssUrl, Broadcast) { Verbose = verbose };

            webSocketServer = new WebSocketServer(IPAddress.Loopback, wssPort, true);
            webSocketServer.SslConfiguration.ServerCertificate = cert == null ? MakeCertificate() : new X509Certificate2(cert, password);
            webSocketServer.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
            webSocketServer.Log.Output = (data, file) =>
            {
                if (verbose)
                {
                    Console.Error.WriteLine("websocket " + data.Level + ": " + data.Message);
                }
            };
            webSocketServer.AddWebSocketService<Notices>("/");
            webSocketServer.Start();

            var http = new HttpListener();
            http.Prefixes.Add("http://*:" + port + "/");
            http.Start();
            new Thread(() => Serve(http)) { IsBackground = true }.Start();

            Console.WriteLine("api " + apiUrl);
            Console.WriteLine("wss " + wssUrl);
            Console.Out.Flush();

            while (Console.In.ReadLine() != null)
            {
            }
            http.Close();
            webSocketServer.Stop();
            return 0;
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Self-signed, for 127.0.0.1 and localhost, in the older PKCS#12 format that Mono reads; the
        // files (and so the private key) are deleted as soon as the certificate is loaded.
        static X509Certificate2 MakeCertificate()
        {
            string dir = Path.Combine(Path.GetTempPath(), "surveyserver-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string key = Path.Combine(dir, "key.pem"), crt = Path.Combine(dir, "cert.pem"), pfx = Path.Combine(dir, "cert.pfx");
                OpenSsl("req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=localhost -addext subjectAltName=IP:127.0.0.1,DNS:localhost -keyout \"" + key + "\" -out \"" + crt + "\"");
                OpenSsl("pkcs12 -export -in \"" + crt + "\" -inkey \"" + key + "\" -out \"" + pfx + "\" -passout pass:surveyserver -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
                return new X509Certificate2(File.ReadAllBytes(pfx), "surveyserver");
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        static void OpenSsl(string arguments)
        {
            var info = new ProcessStartInfo("openssl", arguments) { UseShellExecute = false, RedirectStandardError = true };
            using (var process = Process.Start(info))
            {
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new Exception("openssl " + arguments + " failed: " + error);
                }
            }
        }

        static void Serve(HttpListener http)
        {
            while (http.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = http.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        static void Handle(HttpListenerContext context)
        {
            try
            {
                if (!IPAddress.IsLoopback(context.Request.RemoteEndPoint.Address))
                {
                    Reply(context, 403, "text/plain", new byte[0]);
                    return;
                }
                string path = context.Request.Url.AbsolutePath.TrimEnd('/');
                string command = path.Substring(path.LastIndexOf('/') + 1);
                if (path.StartsWith("/files/"))
                {
                    byte[] file = store.ModelFile(Uri.UnescapeDataString(command));
                    Reply(context, file == null ? 404 : 200, "application/octet-stream", file ?? new byte[0]);
                    return;
                }
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                string answer = store.Call(command, context.Request.QueryString, body, context.Request.Headers["Authorization"]);
                Reply(context, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(answer));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Error answering " + context.Request.Url + ": " + ex);
                try
                {
                    Reply(context, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message));
                }
                catch (Exception)
                {
                }
            }
        }

        static void Reply(HttpListenerContext context, int status, string contentType, byte[] bytes)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        static void Broadcast(string message)
        {
            webSocketServer.WebSocketServices["/"].Sessions.Broadcast(message);
        }

        // A viewer's connection: kept only when ?token= is a valid access token of a known user.
        class Notices : WebSocketBehavior
        {
            protected override void OnOpen()
            {
                if (store.UserForAccessToken(Context.QueryString["token"]) == null)
                {
                    Context.WebSocket.Close(CloseStatusCode.PolicyViolation, "UserNotAuthorised");
                }
            }
        }
    }
}
