// Starts the survey server replacement (stubs/SurveyServer) once for the ApiClient tests and points
// ApiClient at it as the viewer is pointed: with `-apiurl URL` on the process's command line.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

[CollectionDefinition("SurveyServer")]
public class SurveyServerCollection : ICollectionFixture<SurveyServerFixture>
{
}

public class SurveyServerFixture : IDisposable
{
    // Mono's own call that sets the arguments Environment.GetCommandLineArgs answers.
    [DllImport("__Internal")]
    static extern int mono_runtime_set_main_args(int argc, string[] argv);

    static readonly string[] args = Environment.GetCommandLineArgs();
    readonly Process server;
    public readonly string ApiUrl, WssUrl;
    // The server's log: one line a call, "COMMAND USER -> ERRORCODE DETAILS".
    public readonly List<string> Calls = new List<string>();

    static SurveyServerFixture()
    {
        // Mono keeps the registry that ApiClient's proxy look-up reads in the home folder: not there.
        typeof(Microsoft.Win32.Registry).Assembly.GetType("Microsoft.Win32.KeyHandler")?.GetField("user_store", BindingFlags.NonPublic | BindingFlags.Static)?
            .SetValue(null, Path.Combine(Path.GetTempPath(), "SurveyViewerTests-registry"));
    }

    public SurveyServerFixture()
    {
        string dir = Path.Combine(Path.GetDirectoryName(new Uri(typeof(SurveyServerFixture).Assembly.CodeBase).LocalPath), "../../../SurveyServer/Debug/net48");
        server = Process.Start(new ProcessStartInfo("mono", $"\"{dir}/SurveyServer.exe\" \"{dir}/data\" --verbose")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        });
        server.ErrorDataReceived += (s, e) => { lock (Calls) Calls.Add(e.Data); };
        server.BeginErrorReadLine();
        ApiUrl = server.StandardOutput.ReadLine()?.Substring(4);
        WssUrl = server.StandardOutput.ReadLine()?.Substring(4);
        Assert.StartsWith("wss://", WssUrl);
        SetApiUrl(ApiUrl);
    }

    public void Dispose()
    {
        server.StandardInput.Close();
        if (!server.WaitForExit(5000))
        {
            server.Kill();
        }
    }

    // As if the viewer had been started with `-apiurl url`; the next call initialises again.
    public static void SetApiUrl(string url)
    {
        var all = args.Concat(new[] { "-apiurl", url }).ToArray();
        mono_runtime_set_main_args(all.Length, all);
        ApiClient.Instance.HasInitialised = false;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public int CallCount(string start)
    {
        lock (Calls)
        {
            return Calls.Count(c => c != null && c.StartsWith(start));
        }
    }

    // Posts a text notice that the server pushes to every connected viewer.
    public void PostNotice(string text)
    {
        using (var client = new WebClient { Proxy = null })
        {
            client.UploadString(ApiUrl + "/notice", "POST", "{\"From\":\"tests\",\"Text\":\"" + text + "\"}");
        }
    }

    // Runs a call on the engine's main thread as the viewer does, frames running until it ends.
    public static void Run(Func<Task> call)
    {
        PlayerLoop.RunFrame();
        var task = call();
        Assert.True(WaitFor(() => task.IsCompleted), "the call did not end");
        task.GetAwaiter().GetResult();
    }

    public static T Run<T>(Func<Task<T>> call)
    {
        Task<T> task = null;
        Run((Func<Task>)(() => task = call()));
        return task.Result;
    }

    public static SurveyServerException Refused(Func<Task> call)
    {
        return Assert.Throws<SurveyServerException>(() => Run(call));
    }

    public static bool WaitFor(Func<bool> done, double seconds = 30)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!done() && DateTime.Now < end)
        {
            PlayerLoop.RunFrame();
            Thread.Sleep(5);
        }
        return done();
    }
}

// What the ApiClient test classes share (with SceneTest's settings folder): the server, signing in
// as a sample user, signing out after.
public abstract class ApiClientTestBase : SceneTest, IDisposable
{
    protected readonly SurveyServerFixture server;
    protected static ApiClient Api => ApiClient.Instance;

    protected ApiClientTestBase(SurveyServerFixture server)
    {
        this.server = server;
    }

    protected static void Login(string user)
    {
        SurveyServerFixture.Run(() => Api.Login(user, "password"));
    }

    public new virtual void Dispose()
    {
        if (Api.cognitoUser != null)
        {
            SurveyServerFixture.Run(() => Api.Logout());
        }
        base.Dispose();
    }
}
