// ApiClient's proxy routes, set in proxy.settings as the viewer keeps them: a manual proxy and a
// PAC script served on this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;
using static ApiUtils;
using static SurveyServerFixture;

[Collection("SurveyServer")]
public class ProxyTests : ApiClientTestBase
{
    readonly HttpListener pacServer = new HttpListener();
    readonly string pacUrl = "http://127.0.0.1:" + FreePort() + "/proxy.pac";
    string pacScript;
    // Reading proxy.settings again replaces both settings objects: the test puts these back.
    readonly ViewerSettings settings = Persistence.Instance.Settings;
    readonly ProxySettings proxySettings = Persistence.Instance.ProxySettings;

    public ProxyTests(SurveyServerFixture server) : base(server)
    {
        pacServer.Prefixes.Add(pacUrl.Replace("proxy.pac", ""));
        pacServer.Start();
        pacServer.BeginGetContext(ServePac, null);
    }

    void ServePac(IAsyncResult result)
    {
        try
        {
            var context = pacServer.EndGetContext(result);
            pacServer.BeginGetContext(ServePac, null);
            byte[] bytes = Encoding.UTF8.GetBytes(pacScript);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
        catch (Exception)
        {
            // closed at the end of the test
        }
    }

    public override void Dispose()
    {
        File.Delete(Path.Combine(Application.persistentDataPath, "proxy.settings"));
        Persistence.Instance.Settings = settings;
        Persistence.Instance.ProxySettings = proxySettings;
        SetApiUrl(server.ApiUrl);
        base.Dispose();
        pacServer.Close();
    }

    // The viewer's API host, here reached only through a proxy: the server replacement.
    const string ApiHostUrl = "http://api.survey-server.example/v2";

    // Writes proxy.settings and has Persistence read it again, as at the viewer's start.
    static void SetProxy(ProxySettings settings)
    {
        File.WriteAllText(Path.Combine(Application.persistentDataPath, "proxy.settings"), JsonConvert.SerializeObject(settings));
        Persistence.Instance.ProxySettings = null;
    }

    static string[] SurveyTitles()
    {
        return Run(() => Api.GetSurveys()).Select(s => s.Title).ToArray();
    }

    [Fact]
    public void ManualProxyCarriesTheCallsAndOnAClosedPortTheyFail()
    {
        // Signed in first: the socket goes through the proxy too, and the server is no proxy for it.
        Login("admin");
        SetApiUrl(ApiHostUrl);
        SetProxy(new ProxySettings { ProxyAddress = "127.0.0.1", ProxyPort = new Uri(server.ApiUrl).Port.ToString() });
        Assert.Contains("Quarry Face", SurveyTitles());

        SetProxy(new ProxySettings { ProxyAddress = "127.0.0.1", ProxyPort = FreePort().ToString() });
        Assert.Equal(ErrorCode.ErrorGettingSurveyList, Refused(() => Api.GetSurveys()).ErrorCode);
        SetApiUrl(ApiHostUrl);
        Assert.Equal(ErrorCode.FailedToInitialiseApiClient, Refused(() => Api.GetSurveys()).ErrorCode);
    }

    [Fact]
    public void ManualProxyWithoutAPortCarriesTheSocket()
    {
        // A proxy that only tunnels, as the socket asks it to.
        var tunnels = new List<string>();
        var proxy = new TcpListener(IPAddress.Loopback, 0);
        proxy.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var client = proxy.AcceptTcpClient().GetStream();
                    string head = "";
                    int b;
                    while (!head.EndsWith("\r\n\r\n") && (b = client.ReadByte()) >= 0)
                        head += (char)b;
                    lock (tunnels) tunnels.Add(head.Split(' ')[0] + " " + head.Split(' ')[1]);
                    var target = new TcpClient("127.0.0.1", int.Parse(head.Split(' ')[1].Split(':')[1])).GetStream();
                    byte[] ok = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                    client.Write(ok, 0, ok.Length);
                    client.CopyToAsync(target);
                    target.CopyToAsync(client);
                }
            }
            catch (Exception)
            {
                // stopped at the end of the test
            }
        }) { IsBackground = true }.Start();
        var texts = new List<string>();
        PubSub.Hub.Default.Subscribe<TextMessage>(this, m => { lock (texts) texts.Add(m.Text); });
        try
        {
            Run(() => Api.Initialise(null));
            // The port given in the address, the port field left empty.
            SetProxy(new ProxySettings { ProxyAddress = "127.0.0.1:" + ((IPEndPoint)proxy.LocalEndpoint).Port });
            Login("admin");
            server.PostNotice("through the proxy");
            Assert.True(WaitFor(() => { lock (texts) return texts.Contains("through the proxy"); }, 10));
            Assert.Equal(new[] { "CONNECT " + new Uri(server.WssUrl).Authority }, tunnels);
        }
        finally
        {
            proxy.Stop();
        }
    }

    [Fact]
    public void PacScriptSendingTheApiHostToTheServerLetsTheCallsThrough()
    {
        // The PAC is asked about the -apiurl in use, not the default API host.
        pacScript = "function FindProxyForURL(url, host) { return host == 'harbour.survey.example' ? 'PROXY "
            + new Uri(server.ApiUrl).Authority + "' : 'DIRECT'; }";
        SetProxy(new ProxySettings { PacScriptAddress = pacUrl });
        SetApiUrl("http://harbour.survey.example/v2");
        Login("admin");
        Assert.Contains("Quarry Face", SurveyTitles());
    }

    [Fact]
    public void PacAnswerWithoutAPortIsAMissingParameter()
    {
        Login("admin");
        pacScript = "function FindProxyForURL(url, host) { return 'PROXY 127.0.0.1'; }";
        SetProxy(new ProxySettings { PacScriptAddress = pacUrl });
        Assert.Equal(ErrorCode.MissingParameter, Refused(() => Api.GetSurveys()).ErrorCode);
        SetApiUrl(server.ApiUrl);
        Assert.StartsWith("[ badly formed proxy address in pac", Refused(() => Api.GetSurveys()).ErrorDetails);
    }
}
