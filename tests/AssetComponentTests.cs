using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Assets.HSVPicker;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.UI.Extensions.Examples;
using ZenFulcrum.EmbeddedBrowser;
using Xunit;

// The Unity asset code kept in src/, each doing its job in a scene.
public class AssetComponentTests : SceneTest
{
    // Frames until the condition holds (page loads finish on other threads).
    static void RunUntil(Func<bool> done)
    {
        // The condition is checked before each frame, and the loop sleeps 5 ms after each frame. A
        // condition that already holds runs no frame at all.
        for (var clock = Stopwatch.StartNew(); !done(); Thread.Sleep(5))
        {
            // The limit is wall-clock time, not a frame count, because the awaited work goes on
            // outside the frame loop.
            Assert.True(clock.Elapsed.TotalSeconds < 10, "timed out");
            PlayerLoop.RunFrame();
        }
    }

    [Fact]
    public void ColourPresetListsAreSharedByIdAndReportChanges()
    {
        // Get with the same id is expected to hand back the very same list object, and a different
        // id a different one.
        ColorPresetList list = ColorPresetManager.Get("tests");
        Assert.Same(list, ColorPresetManager.Get("tests"));
        Assert.NotSame(list, ColorPresetManager.Get("tests-other"));
        // Each update event records the size of the list it carried: 1 after AddColor, then 3
        // after UpdateList.
        var counts = new List<int>();
        list.OnColorsUpdated += colours => counts.Add(colours.Count);
        list.AddColor(Color.red);
        // UpdateList is expected to refill the existing Colors list in place. A held reference
        // sees the three new colours, and the red added before is gone.
        var colours0 = list.Colors;
        list.UpdateList(new[] { Color.green, Color.blue, Color.white });
        Assert.Same(colours0, list.Colors);
        Assert.Equal(new[] { Color.green, Color.blue, Color.white }, list.Colors);
        Assert.Equal(new[] { 1, 3 }, counts);
    }

    [Fact]
    public void TypedPointsAreAddedToTheLineAndCleared()
    {
        // The panel is named PanelPoints so that the console's send command can reach it by that
        // name.
        var panel = UiFactory.Panel<TestAddingPoints>(UiFactory.NewCanvas().transform, "PanelPoints");
        panel.XValue.text = "1.5";
        panel.YValue.text = "-2";
        PlayerConsole.Execute("send PanelPoints AddNewPoint");
        // Only X changes, and Y keeps its "-2" text, so the second point is (3, -2).
        panel.XValue.text = "3";
        PlayerConsole.Execute("send PanelPoints AddNewPoint");
        Assert.Equal(new[] { new Vector2(1.5f, -2f), new Vector2(3f, -2f) }, panel.LineRenderer.Points);
        PlayerConsole.Execute("send PanelPoints ClearPoints");
        Assert.Empty(panel.LineRenderer.Points);
    }

    /// <summary>
    /// The child must be named Vis, because the spin test looks it up by that name.
    /// </summary>
    static CoinPickup Coin(bool massive)
    {
        var coin = new GameObject("Coin");
        new GameObject("Vis").transform.SetParent(coin.transform, false);
        var pickup = coin.AddComponent<CoinPickup>();
        pickup.isMassive = massive;
        return pickup;
    }

    [Fact]
    public void CoinsSpinAndArePickedUpByThePlayer()
    {
        var player = new GameObject("Player");
        var inventory = player.AddComponent<PlayerInventory>();
        var body = player.AddComponent<BoxCollider>();
        var totals = new List<int>();
        inventory.coinCollected += total => totals.Add(total);
        CoinPickup coin = Coin(false), massive = Coin(true);
        new GameObject("HUD").AddComponent<HUDManager>();
        // One frame lets the new components start before the starting rotation is taken.
        PlayerLoop.RunFrame();
        Transform vis = coin.transform.Find("Vis");
        Quaternion start = vis.rotation;
        // At 60 frames a second this is one second, and the visual is expected to have turned 20
        // degrees, checked to two decimal places.
        PlayerConsole.Execute("frames 60");
        Assert.Equal(20f, Quaternion.Angle(start, vis.rotation), 2);

        // As the physics engine reports colliders entering the coins' triggers.
        coin.OnTriggerEnter(new GameObject("Rock").AddComponent<BoxCollider>());
        // The rock's collider has no PlayerInventory, and the test expects it to have picked
        // nothing up.
        coin.OnTriggerEnter(body);
        // Both coins are hit by the player, yet the expected total is 1 and coinCollected fires
        // once, so the massive coin adds no count here.
        massive.OnTriggerEnter(body);
        PlayerLoop.RunFrame();
        // Unity's overloaded == makes destroyed objects compare equal to null, so this checks that
        // the frame destroyed both coins.
        Assert.True(coin == null && massive == null);
        Assert.Same(inventory, PlayerInventory.Instance);
        Assert.Equal(1, inventory.NumCoins);
        Assert.Equal(new[] { 1 }, totals);
    }

    [Fact]
    public void TimedActionsRunOnceAfterTheirDelays()
    {
        var done = new List<string>();
        // Builds one timed action whose event records its name in done when it runs.
        ActionTimer.TimedAction Action(float delay, string name)
        {
            var action = new ActionTimer.TimedAction { delay = delay, action = new UnityEvent() };
            action.action.AddListener(() => done.Add(name));
            return action;
        }
        var timer = new GameObject("Timer").AddComponent<ActionTimer>();
        timer.thingsToDo = new[] { Action(0.5f, "door"), Action(0.25f, "light") };
        // The collider shares its object with a PlayerInventory, which is what tells it apart from
        // the rock's collider. The rock's entry starts nothing within the 20 frames that follow.
        var player = new GameObject("Player").AddComponent<PlayerInventory>().gameObject.AddComponent<BoxCollider>();
        timer.OnTriggerEnter(new GameObject("Rock").AddComponent<BoxCollider>());
        PlayerConsole.Execute("frames 20");
        Assert.Empty(done);

        // At 60 frames a second: the door at 0.5 s, the light 0.25 s later.
        timer.OnTriggerEnter(player);
        // A second entry right away is expected to add nothing, since each name appears only once
        // in the end.
        timer.OnTriggerEnter(player);
        // The delays are expected to chain, giving the door at 0.5 s and the light at 0.75 s. 40
        // frames is 0.667 s, so only the door has run, and 60 more frames bring the total to 1.667
        // s.
        PlayerConsole.Execute("frames 40");
        Assert.Equal(new[] { "door" }, done);
        PlayerConsole.Execute("frames 60");
        Assert.Equal(new[] { "door", "light" }, done);
    }

    [Fact]
    public void NewWindowsOpenAsBrowserBalls()
    {
        var host = new GameObject("Browser").AddComponent<BallBrowserSpawner>();
        host.spawnPosition = new GameObject("Spawn").transform;
        host.spawnPosition.position = new Vector3(1f, 2f, 3f);
        host.size = 0.5f;
        // One frame lets the spawner start before it is asked for a window.
        PlayerLoop.RunFrame();

        // As the host browser asks its new-window handler.
        Browser ball = host.CreateBrowser(host.GetComponent<Browser>());
        Assert.NotNull(ball.GetComponent<Rigidbody>());
        // The ball's scale is expected to equal size on every axis.
        Near(new Vector3(0.5f, 0.5f, 0.5f), ball.transform.localScale);
        // The ball is expected a little off the spawn point, by the same amount along each axis,
        // at most 0.01.
        Vector3 offset = ball.transform.position - new Vector3(1f, 2f, 3f);
        Assert.InRange(offset.x, 0f, 0.01f);
        Near(Vector3.one * offset.x, offset, 1e-5f);
    }

    [Fact]
    public void AMissingPageIsReplacedByTheUnzipExplanation()
    {
        // The explanation page is found under this resource name.
        Resources.Register("ExplainUnzip", new TextAsset("<p>Unzip the demo first.</p>"));
        new GameObject("HUD").AddComponent<HUDManager>();
        var browser = new GameObject("Browser").AddComponent<ExplainUnzip>().GetComponent<Browser>();
        PlayerLoop.RunFrame();
        var statuses = new List<int>();
        browser.onLoad += data => statuses.Add(data["status"]);
        // The time scale is halved after start, and the end of the test expects it back at 1 once
        // the explanation has loaded.
        Time.timeScale = 0.5f;

        // A web server without pages.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
        port.Stop();
        using (var server = new HttpListener { Prefixes = { url } })
        {
            server.Start();
            // Only one BeginGetContext is made, so just the first request is answered, with a 404
            // and no body.
            server.BeginGetContext(result =>
            {
                var response = server.EndGetContext(result).Response;
                response.StatusCode = 404;
                response.Close();
            }, null);
            browser.LoadURL(url + "demo.html");
            // Two load events are expected: the server's 404, then a 200 for the page that
            // replaces it.
            RunUntil(() => statuses.Count == 2);
        }
        Assert.Equal(new[] { 404, 200 }, statuses);
        Assert.Equal("about:blank", browser.Url);
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void TheUrlBarNavigatesOnEnterAndFollowsTheBrowser()
    {
        // Both files sit in the same folder with the same name, one .html and one .htm, so the two
        // file URLs differ.
        string first = Path.Combine(Path.GetTempPath(), "SurveyViewerTests", "first.html"), second = Path.ChangeExtension(first, "htm");
        File.WriteAllText(first, "first");
        File.WriteAllText(second, "second");
        var controller = UiFactory.Panel<SimpleController>(UiFactory.NewCanvas().transform, "PanelBrowser");
        var browser = controller.GetComponent<Browser>();
        PlayerLoop.RunFrame();

        string url = new Uri(first).AbsoluteUri;
        // Return is held while the address is typed and released after, which submits the field as
        // Enter would.
        PlayerConsole.Execute("hold Return");
        PlayerConsole.Execute("type urlInput " + url);
        PlayerConsole.Execute("release Return");
        RunUntil(() => browser.Url == url);

        // Leaving the field without Enter puts the browser's address back.
        PlayerConsole.Execute("type urlInput elsewhere");
        Assert.Equal(url, controller.urlInput.text);

        // A page the browser goes to by itself shows in the bar.
        url = new Uri(second).AbsoluteUri;
        browser.LoadURL(url);
        // Loads finish asynchronously, so frames run until the bar catches up.
        RunUntil(() => controller.urlInput.text == url);
    }
}
