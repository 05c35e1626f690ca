// ApiClient's calls as the viewer's panels make them, against the survey server replacement.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Amazon.Extensions.CognitoAuthentication;
using Newtonsoft.Json;
using PubSub;
using UnityEngine;
using Xunit;
using static ApiUtils;
using static SurveyServerFixture;

/// <summary>
/// Shares the SurveyServer collection's fixture. Each test calls the API through Run, or through
/// Refused for expected failures, and checks the result or the error code.
/// </summary>
[Collection("SurveyServer")]
public class ApiClientTests : ApiClientTestBase
{
    public ApiClientTests(SurveyServerFixture server) : base(server)
    {
    }

    [Fact]
    public void InitialiseTakesTheServersSettingsOrFails()
    {
        // Initialise with null takes the server's settings, the socket URL and the user pool name.
        Run(() => Api.Initialise(null));
        Assert.True(Api.HasInitialised);
        Assert.Equal(server.WssUrl, Api.WebSocketUrl);
        Assert.Equal("SurveyServer", Api.UserPoolName);

        // Nothing listens on a free port, so the next call fails with FailedToInitialiseApiClient
        // and HasInitialised stays false. The finally block restores the real URL for later tests.
        SetApiUrl("http://127.0.0.1:" + FreePort() + "/v2");
        try
        {
            Assert.Equal(ErrorCode.FailedToInitialiseApiClient, Refused(() => Api.GetSystemInfo()).ErrorCode);
            Assert.False(Api.HasInitialised);
        }
        finally
        {
            SetApiUrl(server.ApiUrl);
        }
    }

    [Fact]
    public void LoginThenAuthorisedCall()
    {
        Login("viewer");
        var user = Run(() => Api.GetCurrentUser());
        Assert.Equal("viewer", user.UserName);
        // The viewer user lacks the lock permission.
        Assert.False(user.HasPermission(User.PermissionsAllowLockingUnLocking));
    }

    [Fact]
    public void AuthorisedCallsBeforeLoginAreRefused()
    {
        Assert.Equal(ErrorCode.UserMustLogin, Refused(() => Api.GetSurveys()).ErrorCode);
        Assert.Equal(ErrorCode.UserMustLogin, Refused(() => Api.UpdateAnnotations(1, new List<Annotation>())).ErrorCode);
    }

    [Fact]
    public void TokenNearExpiryIsRenewedBeforeTheCall()
    {
        Login("admin");
        var old = Api.cognitoUser.SessionTokens;
        // A session saved long ago: tokens the server no longer takes, expiring within five minutes.
        Api.cognitoUser.SessionTokens = new CognitoUserSession("stale", "stale", old.RefreshToken, old.IssuedTime, DateTime.Now.AddMinutes(4));
        Assert.Equal("admin", Run(() => Api.GetCurrentUser()).UserName);
        // The call renewed the session with the refresh token: the expiry, four minutes off
        // before, is now over half an hour away.
        Assert.True(Api.GetTokenExpiryTime() > DateTime.Now.AddMinutes(30));
    }

    [Fact]
    public void GetSurveysSortsByTitleAndFiltersByUnityVersion()
    {
        Login("admin");
        long id = Run(() => Api.CreateSurvey("Abbey Steps", 1));
        Run(() => Api.CreateAssetBundleMeta(id, new AssetBundleMeta { Title = "Steps", FileName = "wall.survey", UnityVersion = Application.unityVersion }));
        var surveys = Run(() => Api.GetSurveys());
        // The new survey's bundle is built with the running Unity version, so it is kept, and the
        // survey sorts first.
        Assert.Equal(new[] { "Abbey Steps", "Harbour Wall", "Quarry Face" }, surveys.Select(s => s.Title));
        // The wall's bundle built with Unity 2019.1 is left out.
        Assert.Equal(new long[] { 1 }, surveys[1].AssetBundles.Select(b => b.AssetBundleId));
    }

    [Fact]
    public void AddCrsThenUpdateCrsThenDeleteCrs()
    {
        Login("admin");
        var survey = Run(() => Api.GetSurvey(1));
        var crs = new Crs
        {
            Title = "Site grid", IsLocal = true, Parent = survey.Crss.Single(c => c.CrsId == 2),
            Conversion = new CrsConversion { TransformSteps = new CrsTransformStepList { new TranslateTransformStep { Translation = new Vector3(1, 2, 3) } } }
        };
        // AddCrs returns both the new CRS id and its conversion id. The update that follows must
        // keep that conversion id and the parent.
        var ids = Run(() => Api.AddCrs(crs, survey));
        crs.CrsId = ids.CrsId;
        crs.Title = "Site grid B";
        Run(() => Api.UpdateCrs(crs, survey));

        var stored = Run(() => Api.GetSurvey(1)).Crss.Single(c => c.CrsId == ids.CrsId);
        Assert.Equal("Site grid B", stored.Title);
        Assert.Equal(2, stored.Parent.CrsId);
        Assert.Equal(ids.CrsConversionId, stored.Conversion.CrsConversionId);
        Assert.Equal(new Vector3(1, 2, 3), ((TranslateTransformStep)stored.Conversion.TransformSteps.Single()).Translation);

        Run(() => Api.DeleteCrs(crs, survey));
        Assert.DoesNotContain(Run(() => Api.GetSurvey(1)).Crss, c => c.CrsId == ids.CrsId);
    }

    [Fact]
    public void LockedCrsChangeIsRefusedWithItsCodeAfterTheRetries()
    {
        Login("admin");
        var survey = Run(() => Api.GetSurvey(1));
        var locked = survey.Crss.Single(c => c.IsLocked);
        locked.Title = "Moved datum";
        var e = Refused(() => Api.UpdateCrs(locked, survey));
        Assert.Equal(ErrorCode.CrsIsLocked, e.ErrorCode);
        Assert.Equal(ErrorCodeToString(ErrorCode.CrsIsLocked), e.ErrorName);
        // The server counts four refused UpdateCrs calls by the time Refused has the error.
        // WaitFor lets late calls land before the exact count is checked.
        WaitFor(() => server.CallCount("UpdateCrs admin -> CrsIsLocked") >= 4, 5);
        Assert.Equal(4, server.CallCount("UpdateCrs admin -> CrsIsLocked"));
    }

    [Fact]
    public void UpdateAnnotationsAddsUpdatesAndDeletes()
    {
        Login("admin");
        var bollard = Run(() => Api.GetSurvey(1)).Annotations.Single(a => a.AnnotationId == 1);
        bollard.HoverLabel = "Bollard 3";
        var ring = new Annotation { HoverLabel = "Ring", Position = new Vector3(2, 1, 1), NativeCrsId = 1, SurveyId = 1 };
        var result = Run(() => Api.UpdateAnnotations(1, new List<Annotation> { bollard, ring }));
        Assert.Equal("Bollard 3", result.Single(a => a.AnnotationId == 1).HoverLabel);
        ring = result.Single(a => a.HoverLabel == "Ring");
        // Ring was sent without an id and comes back with one above 3.
        Assert.True(ring.AnnotationId > 3);

        // ToDelete removes Ring in the same call that would update it, and Bollard stays.
        ring.ToDelete = true;
        result = Run(() => Api.UpdateAnnotations(1, new List<Annotation> { ring }));
        Assert.DoesNotContain(result, a => a.HoverLabel == "Ring");
        Assert.Contains(result, a => a.AnnotationId == 1);
    }

    [Fact]
    public void LockChangeWithoutPermissionIsRefused()
    {
        Login("viewer");
        var survey = Run(() => Api.GetSurvey(1));
        var e = Refused(() => Api.ChangeCrsLock(survey.Crss.Single(c => c.CrsId == 2), survey, true));
        Assert.Equal(ErrorCode.UserCannotChangeLock, e.ErrorCode);
    }

    [Fact]
    public void DbNoticeReachesHubSubscribers()
    {
        var notices = new List<DatabaseChangeMessageHandler>();
        // The handler adds under the same lock that the checks below take to read the list.
        Hub.Default.Subscribe<DatabaseChangeMessageHandler>(this, m => { lock (notices) notices.Add(m); });
        Login("admin");
        var survey = Run(() => Api.GetSurvey(1));
        Run(() => Api.ChangeAnnotationLock(survey.Annotations.Single(a => a.AnnotationId == 2), survey, true));

        Assert.True(WaitFor(() => { lock (notices) return notices.Any(n => n.DatabaseChange.Table == "Annotations"); }, 10));
        var notice = notices.First(n => n.DatabaseChange.Table == "Annotations");
        // Locking annotation 2 arrives as an update notice with id 2, and its row JSON shows the
        // annotation locked.
        Assert.Equal(DbChangedType.update, notice.DatabaseChange.ChangedType);
        Assert.Equal(2, notice.DatabaseChange.Id);
        Assert.True(JsonConvert.DeserializeObject<Annotation>(notice.RowDataJson).IsLocked);
    }

    [Fact]
    public void LogoutClosesTheSocket()
    {
        var texts = new List<string>();
        Hub.Default.Subscribe<TextMessage>(this, m => { lock (texts) texts.Add(m.Text); });
        Login("admin");
        // "before" arrives while signed in. After Logout the socket is closed, so "after" is not
        // seen within 2 seconds.
        server.PostNotice("before");
        Assert.True(WaitFor(() => { lock (texts) return texts.Contains("before"); }, 10));

        Run(() => Api.Logout());
        Assert.Null(Api.cognitoUser);
        server.PostNotice("after");
        Assert.False(WaitFor(() => { lock (texts) return texts.Contains("after"); }, 2));
    }

    [Fact]
    public void ADroppedSocketIsOpenedAgainAfterAPauseAndAFailedRenewalThenLeavesItClosed()
    {
        // The socket's address takes each connection and drops it at once.
        int tries = 0;
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    listener.AcceptTcpClient().Close();
                    Interlocked.Increment(ref tries);
                }
            }
            catch (SocketException)
            {
                // stopped at the end of the test
            }
        }) { IsBackground = true }.Start();
        try
        {
            Run(() => Api.Initialise(null));
            // Points the socket at the listener, which closes every connection as soon as it is
            // made.
            Api.WebSocketUrl = "wss://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            Login("admin");
            // One second after login only the first connection has been made. The second comes
            // within the next 10 seconds, after a pause.
            Thread.Sleep(1000);
            Assert.Equal(1, tries);
            Assert.True(WaitFor(() => tries == 2, 10));

            // The next try needs a new token, and the renewal is refused.
            var old = Api.cognitoUser.SessionTokens;
            // All three tokens are stale, the refresh token too, so renewal fails, and six seconds
            // later no third connection has been tried.
            Api.cognitoUser.SessionTokens = new CognitoUserSession("stale", "stale", "stale", old.IssuedTime, DateTime.Now.AddMinutes(4));
            Thread.Sleep(6000);
            Assert.Equal(2, tries);
        }
        finally
        {
            // Stopping the listener makes AcceptTcpClient throw SocketException, which ends the
            // thread.
            listener.Stop();
            SetApiUrl(server.ApiUrl);
        }
    }
}
