/*
 * Keeps one shared client that talks to the survey server over HTTP and to the Cognito user pool
 * for sign-in, and holds a live websocket for push notices. Initialise takes the API URL from the
 * command line or the default, then fetches pool ids, bucket, database address and websocket URL
 * with an unauthenticated GetApiSettings call. Almost every public method runs Initialise first
 * while HasInitialised is false, checks its ids, then goes through CallApiFunctionGet (query
 * string) or CallApiFunctionPut (JSON body). Those refresh the Cognito token when it is near
 * expiry, send the IdToken, route through a proxy resolved by GetProxyHost, and retry until the
 * server reports Success. After login, OpenWebSocket connects with the access token, publishes
 * each message on the PubSub hub, and a nine-minute one-shot timer pings and reopens the socket;
 * all of this depends on the shared cognitoUser session.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Amazon;
using Amazon.CognitoIdentityProvider;
using Amazon.CognitoIdentityProvider.Model;
using Amazon.Extensions.CognitoAuthentication;
using Amazon.Runtime;
using Assets.SurveyViewer.Model;
using log4net;
using Newtonsoft.Json;
using PubSub;
using UnityEngine;
using Websocket.Client;
using WebSocketSharp;
using WebSocketSharp.Net.WebSockets;
using ErrorEventArgs = WebSocketSharp.ErrorEventArgs;
using static ApiUtils;
using PacProxyUsage;
using Newtonsoft.Json.Linq;

/// <summary>
/// Process-wide holder of the server settings, the Cognito session and the websocket; callers reach
/// it through Instance so every part of the app sees the same login state.
/// </summary>
public class ApiClient
{
    /// <summary>
    /// Plain triple of key, value and description strings.
    /// </summary>
    private class Stackoutput
    {
        public string OutputKey;
        public string OutputValue;
        public string Description;

        /// <summary>
        /// Every field starts as an empty string, so none of them is ever null on a new object.
        /// </summary>
        public Stackoutput()
        {
            OutputKey = "";
            OutputValue = "";
            Description = "";
        }
    }

    /// <summary>
    /// The logger is named after the declaring type, found by reflection, so log lines are tagged
    /// with this class.
    /// </summary>
    private static readonly ILog Log =
       LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Used as the API base unless a command-line argument overrides it. It is also the URL handed
    /// to proxy resolution for all WebClient traffic, and the fallback endpoint for AWS proxy
    /// lookup.
    /// </summary>
    private static readonly string DEFAULT_API_URL = "https://api.survey-server.example/v2";
    /// <summary>
    /// Base address for every call; the command name is appended after a single slash, e.g. base
    /// plus "GetSurvey".
    /// </summary>
    public string ApiURL { get; set; }

    /// <summary>
    /// This and the ids below are filled from the GetApiSettings response; the Cognito pool and
    /// client ids are needed by every login and password method.
    /// </summary>
    public string UserPoolClientId { get; set; }
    public string UserPoolId { get; set; }
    public string AssetBundleBucket { get; set; }

    public string DBInstanceAddress { get; set; }
    public string UserPoolArn { get; set; }
    /// <summary>
    /// Not part of the HasInitialised check, so initialisation can succeed while this is still
    /// null.
    /// </summary>
    public string WebSocketUrl { get; set; }

    /// <summary>
    /// Null until a login, and set back to null by Logout. Its SessionTokens supply the IdToken for
    /// HTTP calls and the AccessToken for the websocket.
    /// </summary>
    public CognitoUser cognitoUser = null;
    /// <summary>
    /// When set before Initialise runs, Initialise resumes this session as its last step.
    /// </summary>
    public SavedCognitoUser SavedUser = null;

    /// <summary>
    /// True only when all settings except WebSocketUrl arrived non-null; while false, the first
    /// call of any public method triggers the settings fetch.
    /// </summary>
    public bool HasInitialised = false;

    private IWebsocketClient webSocketClient = null;
    /// <summary>
    /// Current websocket-sharp connection; replaced on each OpenWebSocket and set to null by
    /// CloseWebSocket.
    /// </summary>
    private WebSocket webSocketClientSharp = null;
    /// <summary>
    /// Created once by the first OpenWebSocket and then reused; CloseWebSocket only disables it.
    /// </summary>
    private System.Timers.Timer webSocketKeepAliveTimer = null;
    /// <summary>
    /// Backing field for Instance, created on first access.
    /// </summary>
    private static ApiClient instance = null;
    /// <summary>
    /// Region used for every Cognito client built here and for resolving the Cognito host during
    /// proxy lookup.
    /// </summary>
    public static RegionEndpoint AwsRegion = RegionEndpoint.EUWest1;

    public string UserPoolName
    {
        get
        {
            // Returns the part after the first underscore of UserPoolId, e.g. "a_b" gives "b".
            // With no underscore, index 1 throws IndexOutOfRangeException.
            return UserPoolId.Split('_')[1];
        }
    }

    /// <summary>
    /// Created lazily on first read, with no settings loaded; the first API call fills them through
    /// Initialise.
    /// </summary>
    public static ApiClient Instance
    {
        get
        {
            if (instance == null)
            {
                instance = new ApiClient();
            }
            return instance;
        }
    }

    /// <summary>
    /// Stores the saved session first so the private Initialise ends by logging it in.
    /// </summary>
    public async Task Initialise(SavedCognitoUser savedUser)
    {
        SavedUser = savedUser;
        await Initialise();
    }

    // Find necessary information from AWS environment post CloudFormation deployment
    private async Task Initialise()
    {
        Log.Debug("Initialise()");
        

        // Reset on every run so the command-line scan below always starts again from the default.
        ApiURL = DEFAULT_API_URL;

        string[] args = Environment.GetCommandLineArgs();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].ToLower().Contains("apiurl") && (i + 1 < args.Length))
            {
                ApiURL = args[i + 1];
            }
        }
        try
        {

            // Authorisation is off because no user exists yet; CallApiFunctionGet then neither
            // refreshes tokens nor adds the Authorization header.
            string strResponse = await CallApiFunctionGet("GetApiSettings", null, false);
            ApiSettingsResponse apiSettings = JsonConvert.DeserializeObject<ApiSettingsResponse>(strResponse);

            UserPoolClientId = apiSettings.Data.UserPoolClientId;
            UserPoolId = apiSettings.Data.UserPoolId;
            AssetBundleBucket = apiSettings.Data.AssetBundleBucket;
            DBInstanceAddress = apiSettings.Data.DBInstanceAddress;
            UserPoolArn = apiSettings.Data.UserPoolArn;
            WebSocketUrl = apiSettings.Data.WebSocketUrl;
            
            // A settings payload missing any of these five values leaves the client uninitialised,
            // and the check after the try turns that into an exception.
            HasInitialised =
                UserPoolClientId != null &&
                UserPoolId != null &&
                AssetBundleBucket != null &&
                DBInstanceAddress != null &&
                UserPoolArn != null;


        }
        catch (Exception ex)
        {
            // Every failure in the fetch or parse ends up here and is rethrown as
            // FailedToInitialiseApiClient with the original message in brackets, including a
            // server error code or a null Data. The original exception type is lost.
            Log.Debug("Failed to initialis api: " + ex.Message);
            throw new SurveyServerException(ApiUtils.ErrorCode.FailedToInitialiseApiClient,"[ " + ((ex as SurveyServerException)?.ErrorDetails ?? ex.Message) + " ]     Is the Internet connected?");
        }

        // Placed outside the try so this exception is not caught and rewrapped by the handler
        // above.
        if (!HasInitialised)
        {
            throw new SurveyServerException(ApiUtils.ErrorCode.FailedToInitialiseApiClient, "Corrupt information recieved");
        }


        // The saved session can only be restored after the settings arrive, because Login needs
        // UserPoolId and UserPoolClientId.
        if (SavedUser != null)
        {
            await Login(SavedUser);
        }
    }

    /// <summary>
    /// Drops the socket and disables the timer but keeps the timer object, so the next
    /// OpenWebSocket re-arms the same timer. Close raises the OnClose handler, which reopens only
    /// on an unclean close or an Away code.
    /// </summary>
    private void CloseWebSocket()
    {
        Log.Debug("CloseWebSocket()");

        if (webSocketClientSharp != null)
        {
            webSocketClientSharp.Close();
            webSocketClientSharp = null;
        }


        if (webSocketKeepAliveTimer != null)
        {
            webSocketKeepAliveTimer.Enabled = false;
        }
    }

    /// <summary>
    /// Runs on a timer thread each time the one-shot timer fires. It reopens a dead socket, then
    /// pings it and reopens it again if the ping gets no reply. Exceptions are logged rather than
    /// thrown, because the timer thread has no caller to receive them.
    /// </summary>
    private void WebSocketConnectionKeepAlive(System.Object source, System.Timers.ElapsedEventArgs e)
    {
        try
        {

           // Null means the socket was closed on purpose, so the check reopens nothing.
           if (webSocketClientSharp != null && !webSocketClientSharp.IsAlive)
           {
                Log.Debug("Websocket not alive, restarting");
                CloseWebSocket();
                OpenWebSocket();
           }
           
            Log.Debug("Websocket ping");
            if (webSocketClientSharp != null && !webSocketClientSharp.Ping())
            {
                Log.Debug("Websocket ping fail, restarting");
                CloseWebSocket();
                OpenWebSocket();
            }

            // Needed because AutoReset is false; without it the timer would fire only once and
            // later checks would never run.
            webSocketKeepAliveTimer.Start();

        }
        catch (SurveyServerException ex)
        {
            Log.Error("Exception in websocket keep alive " + ex.ErrorName + " " +  ex.ErrorDetails);
        }
        catch (Exception ex)
        {
            Log.Error("Exception in websocket keepalive " + ex.ToString());
        }

    }

    /// <summary>
    /// Ensures a fresh access token, because that token travels in the connection URL. It then
    /// replaces any old socket, configures TLS, logging and proxy, attaches the handlers, connects,
    /// and arms the keep-alive timer. Login and the keep-alive call it without awaiting, so it runs
    /// on in the background after their first await.
    /// </summary>
    private async void OpenWebSocket()
    {
        // Refresh the token if expired (in the last 5 minutes)
        if (GetTokenExpiryTime() <= (DateTime.Now + new TimeSpan(0, 5, 0)))
        {
            // No caller can receive an exception from this async void method, often run on a
            // timer or socket thread, so a failed renewal is logged and the socket stays closed.
            try
            {
                await RefreshToken();
            }
            catch (SurveyServerException ex)
            {
                Log.Error("Exception refreshing token for websocket " + ex.ErrorName + " " + ex.ErrorDetails);
                return;
            }
            catch (Exception ex)
            {
                Log.Error("Exception refreshing token for websocket " + ex.ToString());
                return;
            }
        }


        Log.Debug("OpenWebSocket()");
        // An old socket is closed first so its handlers and connection do not stay active next to
        // the new one.
        if (webSocketClientSharp != null)
        {
            CloseWebSocket();
        }
        // The server authenticates the socket from the access token in the query string, not from
        // a header; cognitoUser must already hold session tokens.
        webSocketClientSharp = new WebSocket(WebSocketUrl + "?token=" + cognitoUser.SessionTokens.AccessToken);
            // Required for AWS endpoint
        webSocketClientSharp.SslConfiguration.EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12;
            // Forwards the library's own log lines to log4net at the matching level, with Trace
            // and Debug both written as Debug.
            webSocketClientSharp.Log.Output = (logdata, msg) =>
            {
                switch (logdata.Level)
                {
                    case WebSocketSharp.LogLevel.Trace:
                    case WebSocketSharp.LogLevel.Debug:
                        Log.Debug("WebSocket logger " + logdata.Level + ": " + logdata.Message);
                        break;
                    case WebSocketSharp.LogLevel.Info:
                        Log.Info("WebSocket logger " + logdata.Level + ": " + logdata.Message);
                        break;
                    case WebSocketSharp.LogLevel.Warn:
                        Log.Warn("WebSocket logger " + logdata.Level + ": " + logdata.Message);
                        break;
                    case WebSocketSharp.LogLevel.Error:
                        Log.Error("WebSocket logger " + logdata.Level + ": " + logdata.Message);
                        break;
                    case WebSocketSharp.LogLevel.Fatal:
                        Log.Fatal("WebSocket logger " + logdata.Level + ": " + logdata.Message);
                        break;
                }
            };
            // Sets the library's threshold to Debug, so only Debug and above reach the handler
            // above.
            webSocketClientSharp.Log.Level = LogLevel.Debug;
            // One minute is how long the library waits for replies such as the pong to a ping.
            webSocketClientSharp.WaitTime = new TimeSpan(0, 1, 0);


        string proxyUrl;
        int port;

        GetProxyHost(WebSocketUrl.Replace("wss://", "https://") , out proxyUrl, out port);
        // A port of -1 means none was found, so the address is left without one.
        string proxyaddress = "http://" + proxyUrl + (port > -1 ? ":" + port.ToString() : "");

        if (!string.IsNullOrEmpty(proxyUrl))
        {
            // Credentials are sent only when both username and password are set; otherwise empty
            // strings are passed.
            if (!String.IsNullOrEmpty(Persistence.Instance.ProxySettings.ProxyUsername) && !String.IsNullOrEmpty(Persistence.Instance.ProxySettings.ProxyPassword))
            {
                Log.Debug("WebSocket proxy address with username: " + proxyaddress + " " + Persistence.Instance.ProxySettings.ProxyUsername);
                
                webSocketClientSharp.SetProxy(proxyaddress,
                    Persistence.Instance.ProxySettings.ProxyUsername,
                    Persistence.Instance.ProxySettings.ProxyPassword);
            }
            else
            {
                Log.Debug("WebSocket proxy address " + proxyaddress);
                webSocketClientSharp.SetProxy(proxyaddress,
                "",
                "");
            }
        }

        // All handlers are attached before Connect so the first open, error or close event is not
        // missed.
        webSocketClientSharp.OnOpen += (sender1, e1) =>
        {
            Log.Debug("WebSocket OnOpen triggered");
        };

        webSocketClientSharp.OnClose += (sender, e) =>
        {
            Log.Debug("WebSocket OnClose triggered, reason: " + e.Reason + " code: " + e.Code);
            // Unclean closes and the Away code (1001) count as drops and reconnect after a pause of
            // five seconds on another thread, so a server that stays unreachable is tried again
            // every five seconds; a socket replaced or closed on purpose meanwhile is left alone.
            // A clean close with any other code leaves the socket closed.
            if (!e.WasClean || e.Code == (ushort)CloseStatusCode.Away)
            {
                Log.Debug("WebSocket Closed unintentionally , reopenning");
                Task.Delay(5000).ContinueWith(t =>
                {
                    if (sender == webSocketClientSharp)
                    {
                        OpenWebSocket();
                    }
                });
            }
        };
        webSocketClientSharp.OnMessage += (sender, e) =>
        {
            // Only text frames carry notices; binary frames are ignored.
            if (e.IsText)
            {
                ProcessWebSocketMessage(e.Data);
            }
        };
        webSocketClientSharp.OnError += (sender, e) =>
        {
            Log.Debug("WebSocket OnError triggered: " + e.Message);
        };

        // Connect is the blocking variant, so the handshake finishes before the timer below is
        // armed.
        webSocketClientSharp.Connect();

        // Keepalive every nine minutes
        if (webSocketKeepAliveTimer == null)
        {
            // 540000 ms is nine minutes, one minute inside the ten-minute limit noted here.
            webSocketKeepAliveTimer = new System.Timers.Timer(540000); // AWS websockets die after ten minutes
            webSocketKeepAliveTimer.Elapsed += WebSocketConnectionKeepAlive;
            // With a single shot per arming, a check runs to the end and re-arms only then, so two
            // checks never overlap.
            webSocketKeepAliveTimer.AutoReset = false;
        }
        
        // Re-enables a timer that CloseWebSocket disabled, so every reopen restarts the
        // nine-minute count.
        webSocketKeepAliveTimer.Enabled = true;
        webSocketKeepAliveTimer.Start();

    }

    /// <summary>
    /// Parses each text message twice: once into BaseMessage to read the action, then into the
    /// concrete type for that action, which it publishes on Hub.Default. Any exception is logged
    /// and swallowed, so one malformed message never escapes the websocket's message event.
    /// </summary>
    private void ProcessWebSocketMessage(string msg)
    {
        try
        {
            Log.Debug("ProcessWebSocketMessage(): " + msg);

            // The raw JObject is kept so the RowData object can be passed on as JSON text, and
            // subscribers can deserialise the row into their own model type.
            JObject messageObject = JObject.Parse(msg);

            // Take the base message then re-parse it to more concrete classes depending on the reported action
            BaseMessage baseMessage = JsonConvert.DeserializeObject<BaseMessage>(msg);

            if (baseMessage != null)
            {
                // Actions other than text and db fall through without publishing anything.
                switch (baseMessage.action)
                {
                    case ActionType.text:
                        TextMessage textMessage = JsonConvert.DeserializeObject<TextMessage>(msg);

                        if (textMessage != null)
                        {
                            Hub.Default.Publish(textMessage);
                        }

                        break;
                    case ActionType.db:
                        DatabaseChange databaseChange = JsonConvert.DeserializeObject<DatabaseChange>(msg);

                        if (databaseChange != null)
                        {
                            switch (databaseChange.ChangedType)
                            {
                                // Delete notices carry no row data, so RowDataJson is left unset.
                                case DbChangedType.del:
                                    DatabaseRowDelete databaseRowDelete =
                                        JsonConvert.DeserializeObject<DatabaseRowDelete>(msg);

                                    Hub.Default.Publish(new DatabaseChangeMessageHandler()
                                    {
                                        DatabaseChange = databaseRowDelete
                                    });
                                    break;

                                case DbChangedType.update:
                                    DatabaseRowUpdate databaseRowUpdate =
                                        JsonConvert.DeserializeObject<DatabaseRowUpdate>(msg);

                                    Hub.Default.Publish(new DatabaseChangeMessageHandler()
                                    {
                                        DatabaseChange = databaseRowUpdate,
                                        RowDataJson = messageObject["RowData"].ToString()
                                    });
                                    break;

                                case DbChangedType.add:
                                    DatabaseRowAdd databaseRowAdd =
                                        JsonConvert.DeserializeObject<DatabaseRowAdd>(msg);

                                    Hub.Default.Publish(new DatabaseChangeMessageHandler()
                                    {
                                        DatabaseChange = databaseRowAdd,
                                        RowDataJson = messageObject["RowData"].ToString()

                                    });
                                    break;
                            }

                        }

                        break;
                }
            }

        }
        catch (Exception ex )
        {
            Log.Error("Exception recieving websocket message" + ex.ToString());
        }
    }


    /// <summary>
    /// The id checks sit inside the try, so their MissingParameter exceptions pass through the
    /// rethrow unchanged. Any other failure is wrapped with the ErrorUpdatingAnnotations code and
    /// the full exception text.
    /// </summary>
    public async Task DeleteCrs(Crs crs, Survey survey)
    {
        if (!HasInitialised)
        {
            await Initialise();
        }
        try
        {

            if (survey == null)
            {
                throw new SurveyServerException(ApiUtils.ErrorCode.MissingParameter, "Must include survey");
            }

            if (survey.SurveyId <= 0 )
            {
                throw new SurveyServerException(ApiUtils.ErrorCode.MissingParameter, "Must include survey id");
            }

            if (crs.CrsId <= 0)
            {
                throw new SurveyServerException(ApiUtils.ErrorCode.MissingParameter, "Must include crs id");
            }

            // Sent as the JSON body of a PUT; the response is only checked for a Success code
            // inside CallApiFunctionPut.
            CrsParameters param = new CrsParameters()
            {
                SurveyId = survey.SurveyId,
                crs = crs
            };


            string strResponse = await CallApiFunctionPut("DeleteCrs", JsonConvert.SerializeObject(param), true);

        }
        catch (SurveyServerException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new SurveyServerException(ApiUtils.ErrorCode.ErrorUpdatingAnnotations, ex.ToString());
        }

    }

    /// <summary>
    /// Same checks as DeleteCrs except the CRS id, which the new CRS does not have yet; returns the
    /// Data part of the server's reply.
    /// </summary>
    public async Task<AddCrsData> AddCrs(Crs crs, Survey survey)
    {
        if (!HasInitialised)
        {
            await Initialise();
        }
        try
        {

            if (survey == null)
            {
                throw new SurveyServerException(ApiUtils.ErrorCode.MissingParameter, "Must include survey");
            }

            if (survey.SurveyId <= 0)
            {
                throw new SurveyServerException(ApiUtils.ErrorCode.MissingParameter, "Must include survey id");
            }

            CrsParameters param = new CrsParameters()
            {
                SurveyId = survey.SurveyId,
                crs = crs
            };


            // The raw reply is parsed a second time here, into the typed AddCrsResponse.
            string strResponse = await CallApiFunctionPut("CreateCrs", JsonConvert.SerializeObject(param), true);

            AddCrsResponse response = JsonConvert.DeserializeObject<AddCrsResponse>(strResponse);

            return response.Data;

        }
        catch (SurveyServerException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new SurveyServerException(ApiUtils.ErrorCode.ErrorUpdatingAnnotations, ex.ToString());
        }

    }

    /// <summary>
    /// Sends the whole CRS object with its survey id; the CRS must already carry a positive id.
    /// </summary>
    public async Task UpdateCrs(Crs crs, Survey survey)
    {
        if (!HasInitialised)
        {
            await Initialise();
        }
        try
        {

            if (survey == null)
            {
                throw new SurveyServerException(ApiUtils.ErrorCode.MissingParameter, "Must include survey");
            }

            if (survey.SurveyId <= 0)
            {
                throw new SurveyServerException(ApiUtils.ErrorCode.MissingParameter, "Must include survey id");
            }

            if (crs.CrsId <= 0)
            {
                throw new SurveyServerException(ApiUtils.ErrorCode.MissingParameter, "Must include crs id");
            }

            CrsParameters param = new CrsParameters()
            {
                SurveyId = survey.SurveyId,
                crs = crs
            };


            string strResponse = await CallApiFunctionPut("UpdateCrs", JsonConvert.SerializeObject(param), true);

        }
        catch (SurveyServerException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new SurveyServerException(ApiUtils.ErrorCode.ErrorUpdatingAnnotations, ex.ToString());
        }

    }


    /// <summary>
    /// Uses a GET with three query values. Ids are sent as decimal strings, and every id must be
    /// positive or MissingParameter is thrown before any request.
    /// </summary>
    public async Task SetDefaultCrs(AssetBundleMeta meta, Crs crs, Survey survey)
    {
        if (!HasInitialised)
        {
            await Initialise();
        }
        try
        {

            if (survey == null)
            {
                throw new SurveyServerException(ApiUtils.ErrorCode.MissingParameter, "Must include survey");
            }

            if (survey.SurveyId <= 0)
            {
                throw new SurveyServerException(ApiUtils.ErrorCode.MissingParameter, "Must include survey id");
            }

            if (crs.CrsId <= 0)
            {
                throw new SurveyServerException(ApiUtils.ErrorCode.MissingParameter, "Must include crs id");
            }

            if (meta.AssetBundleId <= 0)
            {
                throw new SurveyServerException(ApiUtils.ErrorCode.MissingParameter, "Must include asset bundle id");
            }

            NameValueCollection parameters = new NameValueCollection
            {
                {PARAMETER_ASSETBUNDLEID, meta.AssetBundleId.ToString()},
                {PARAMETER_CRS_ID, crs.CrsId.ToString()},
                {PARAMETER_SURVEY_ID, survey.SurveyId .ToString()}
            };

            string strResponse = await CallApiFunctionGet("SetDefaultCrs", parameters, true);

        }
        catch (SurveyServerException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new SurveyServerException(ApiUtils.ErrorCode.ErrorSettingDefaultCrs, ex.ToString());
        }

    }



    /// <summary>
    /// The lock flag goes as bool.ToString, which gives "True" or "False".
    /// </summary>
    public async Task ChangeCrsLock(Crs crs, Survey survey, bool IsLocked)
    {
        if (!HasInitialised)
        {
            await Initialise();
        }
        try
        {

            if (survey == null)
            {
                throw new SurveyServerException(ApiUtils.ErrorCode.MissingParameter, "Must include survey");
            }

            if (survey.SurveyId <= 0)
            {
                throw new SurveyServerException(ApiUtils.ErrorCode.MissingParameter, "Must include survey id");
            }

            if (crs.CrsId <= 0)
            {
                throw new SurveyServerException(ApiUtils.ErrorCode.MissingParameter, "Must include crs id");
            }

            NameValueCollection parameters = new NameValueCollection
            {
                {PARAMETER_IS_LOCKED, IsLocked.ToString()},
                {PARAMETER_CRS_ID, crs.CrsId.ToString()},
                {PARAMETER_SURVEY_ID, survey.SurveyId .ToString()}
            };

            string strResponse = await CallApiFunctionGet("ChangeCrsLock", parameters, true);

        }
        catch (SurveyServerException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new SurveyServerException(ApiUtils.ErrorCode.ErrorSettingCrsLock, ex.ToString());
        }

    }

    /// <summary>
    /// Same pattern as ChangeCrsLock, keyed by the conversion id instead of the CRS id.
    /// </summary>
    public async Task ChangeCrsConversionLock(CrsConversion crsConversion, Survey survey, bool IsLocked)
    {
        if (!HasInitialised)
        {
            await Initialise();
        }
        try
        {

            if (survey == null)
            {
                throw new SurveyServerException(ApiUtils.ErrorCode.MissingParameter, "Must include survey");
            }

            if (survey.SurveyId <= 0)
            {
                throw new SurveyServerException(ApiUtils.ErrorCode.MissingParameter, "Must include survey id");
            }

            if (crsConversion.CrsConversionId <= 0)
            {
                throw new SurveyServerException(ApiUtils.ErrorCode.MissingParameter, "Must include crs conversion id");
            }

            NameValueCollection parameters = new NameValueCollection
            {
                {PARAMETER_IS_LOCKED, IsLocked.ToString()},
                {PARAMETER_CRSCONVERSION_ID, crsConversion.CrsConversionId.ToString()},
                {PARAMETER_SURVEY_ID, survey.SurveyId .ToString()}
            };

            string strResponse = await CallApiFunctionGet("ChangeCrsConversionLock", parameters, true);

        }
        catch (SurveyServerException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new SurveyServerException(ApiUtils.ErrorCode.ErrorSettingCrsConversionLock, ex.ToString());
        }

    }


    /// <summary>
    /// Same pattern, keyed by the annotation id; non-server failures map to
    /// ErrorSettingAnnotationLock.
    /// </summary>
    public async Task ChangeAnnotationLock(Annotation annotation, Survey survey, bool IsLocked)
    {
        if (!HasInitialised)
        {
            await Initialise();
        }
        try
        {

            if (survey == null)
            {
                throw new SurveyServerException(ApiUtils.ErrorCode.MissingParameter, "Must include survey");
            }

            if (survey.SurveyId <= 0)
            {
                throw new SurveyServerException(ApiUtils.ErrorCode.MissingParameter, "Must include survey id");
            }

            if (annotation.AnnotationId <= 0)
            {
                throw new SurveyServerException(ApiUtils.ErrorCode.MissingParameter, "Must include annotation id");
            }

            NameValueCollection parameters = new NameValueCollection
            {
                {PARAMETER_IS_LOCKED, IsLocked.ToString()},
                {PARAMETER_ANNOTATION_ID, annotation.AnnotationId.ToString()},
                {PARAMETER_SURVEY_ID, survey.SurveyId .ToString()}
            };

            string strResponse = await CallApiFunctionGet("ChangeAnnotationLock", parameters, true);

        }
        catch (SurveyServerException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new SurveyServerException(ApiUtils.ErrorCode.ErrorSettingAnnotationLock, ex.ToString());
        }

    }


    /// <summary>
    /// Builds a Cognito client that uses anonymous AWS credentials and the configured proxy, then
    /// authenticates with SRP. A NEW_PASSWORD_REQUIRED challenge is thrown as
    /// ChangePasswordRequired with the Cognito session id as its details, which the caller passes
    /// to RespondToNewPasswordRequired. On success the websocket is opened.
    /// </summary>
    public async Task Login(string username, string password)
    {
        if (!HasInitialised)
        {
            await Initialise();
        }

        var config = new AmazonCognitoIdentityProviderConfig();
        config.RegionEndpoint = AwsRegion;
        ApplyProxy(config);
        // User-pool sign-in calls need no signed AWS identity, so anonymous credentials are
        // enough.
        var provider = new AmazonCognitoIdentityProviderClient(new AnonymousAWSCredentials(), config);
        var userPool = new CognitoUserPool(UserPoolId, UserPoolClientId, provider);

        // cognitoUser is replaced before authentication starts, so any earlier session is
        // discarded even if this login fails.
        cognitoUser = new CognitoUser(username, UserPoolClientId, userPool, provider, null);

        var authRequest = new InitiateSrpAuthRequest()
        {
            Password = password
        };


        var authReq = new InitiateAuthRequest
        {
            AuthFlow = AuthFlowType.USER_PASSWORD_AUTH,
            ClientId = UserPoolClientId,
            AuthParameters = new Dictionary<string, string>()
        };
        authReq.AuthParameters.Add("USERNAME", username);
        authReq.AuthParameters.Add("PASSWORD", password);

        // On success the library stores the returned tokens in cognitoUser.SessionTokens, which
        // later calls read.
        var authResponse = await cognitoUser.StartWithSrpAuthAsync(authRequest);  

        if (authResponse.ChallengeName == ChallengeNameType.NEW_PASSWORD_REQUIRED)
        {
            throw new SurveyServerException(ErrorCode.ChangePasswordRequired, authResponse.SessionID);
        }


        Log.Debug("loggedin username password");
        OpenWebSocket();
    }

    /// <summary>
    /// Rebuilds a CognitoUser from stored tokens and refreshes them at once, so a session saved
    /// long ago is renewed before use. An invalid saved user throws ErrorLoggingIn; RefreshToken
    /// failures arrive already as SurveyServerException.
    /// </summary>
    public async Task Login(SavedCognitoUser user)
    {
        Log.Debug("loggedin saved user");
        if (!HasInitialised)
        {
            await Initialise();
        }

        try
        {
            if (user.IsValid())
            {
                var config = new AmazonCognitoIdentityProviderConfig();
                config.RegionEndpoint = AwsRegion;
                ApplyProxy(config);
                var provider = new AmazonCognitoIdentityProviderClient(new AnonymousAWSCredentials(), config);
                var userPool = new CognitoUserPool(UserPoolId, UserPoolClientId, provider);

                cognitoUser = new CognitoUser(user.Username, UserPoolClientId, userPool, provider, null);
                cognitoUser.SessionTokens = user.SessionTokens;

                await RefreshToken();
            }
            else
            {
                Log.Error("Saved user not valid");
                throw new SurveyServerException(ApiUtils.ErrorCode.ErrorLoggingIn, "Saved user not valid");
            }
        }
        catch (SurveyServerException)
        {
            throw;
        }

        // Reached only after a successful refresh, so the socket URL gets a current access token.
        OpenWebSocket();
    }

    /// <summary>
    /// Completes a forced password change with the session id taken from the ChangePasswordRequired
    /// exception. The response is discarded and cognitoUser is left unchanged, so a normal Login is
    /// still needed afterwards.
    /// </summary>
    public async Task RespondToNewPasswordRequired(string session, string username, string newPassword)
    {
        if (!HasInitialised)
        {
            await Initialise();
        }

        var config = new AmazonCognitoIdentityProviderConfig();
        config.RegionEndpoint = AwsRegion;
        ApplyProxy(config);
        var provider = new AmazonCognitoIdentityProviderClient(new AnonymousAWSCredentials(), config);

        // The using block disposes the Cognito client once the challenge call returns or throws.
        using (provider)
        {
            var challengeResponses = new Dictionary<string, string>();
            challengeResponses.Add("NEW_PASSWORD", newPassword);
            challengeResponses.Add("USERNAME", username);

            var request = new RespondToAuthChallengeRequest()
            {
                ChallengeName = ChallengeNameType.NEW_PASSWORD_REQUIRED,
                ChallengeResponses = challengeResponses,
                Session = session,
                ClientId = UserPoolClientId
            };

            var challenge = await provider.RespondToAuthChallengeAsync(request);
        }
    }

    /// <summary>
    /// Returns DateTime.MaxValue when there is no session, so the five-minute refresh checks never
    /// fire for a client that is not logged in.
    /// </summary>
    public DateTime GetTokenExpiryTime()
    {
        DateTime expiry = DateTime.MaxValue;
        if (cognitoUser != null && cognitoUser.SessionTokens != null)
        {
            expiry = cognitoUser.SessionTokens.ExpirationTime;
        }
        return expiry;
    }

    /// <summary>
    /// Renews the id and access tokens with the refresh token. The refresh token is copied before
    /// the call and written back after it, because Cognito's refresh flow does not return a new
    /// refresh token. Network failures become ErrorConnectingToInternet; anything else, including a
    /// null cognitoUser, becomes ErrorRefreshingUserToken.
    /// </summary>
    public async Task RefreshToken()
    {
        if (!HasInitialised)
        {
            await Initialise();
        }
        try
        {
            Log.Debug("RefreshToken...");

            var authReq = new InitiateRefreshTokenAuthRequest()
            {
                AuthFlowType = AuthFlowType.REFRESH_TOKEN_AUTH
            };
            string refreshToken = cognitoUser.SessionTokens.RefreshToken;

            cognitoUser.SessionTokens = new CognitoUserSession(
                cognitoUser.SessionTokens.IdToken,
                cognitoUser.SessionTokens.AccessToken,
                cognitoUser.SessionTokens.RefreshToken,

                cognitoUser.SessionTokens.IssuedTime, DateTime.Now + new TimeSpan(1, 0, 0));  // Force it to think it's out of date or it won't request a refresh

            

            await cognitoUser.StartWithRefreshTokenAuthAsync(authReq);
            // Restores the refresh token into the new session so the next refresh and
            // GetSavedCognitoUser still have it.
            cognitoUser.SessionTokens.RefreshToken = refreshToken;
            Log.Debug("Token expiration: " + cognitoUser.SessionTokens
                    .ExpirationTime);



            Log.Debug("...done");
        }
        catch (WebException ex)
        {
            Log.Debug("Webexception refreshing token: " + ex.ToString());
            throw new SurveyServerException(ApiUtils.ErrorCode.ErrorConnectingToInternet, ex.Message);
        }
        catch (Exception ex)
        {
            Log.Debug("Exception refreshing token: " + ex.ToString());
            throw new SurveyServerException(ApiUtils.ErrorCode.ErrorRefreshingUserToken, ex.Message);
        }
    }

    /// <summary>
    /// Works on the current session, so a prior Login must have set cognitoUser.
    /// </summary>
    public async Task ChangePassword(string username, string oldpassword, string newpassword)
    {
        if (!HasInitialised)
        {
            await Initialise();
        }

        await cognitoUser.ChangePasswordAsync(oldpassword, newpassword);
    }

    /// <summary>
    /// Asks Cognito to send the user a confirmation code; ConfirmForgotPassword then sets the new
    /// password with that code.
    /// </summary>
    public async Task ForgotPassword(string username)
    {
        if (!HasInitialised)
        {
            await Initialise();
        }

        var config = new AmazonCognitoIdentityProviderConfig();
        config.RegionEndpoint = AwsRegion;
        ApplyProxy(config);
        using (var provider = new AmazonCognitoIdentityProviderClient(new AnonymousAWSCredentials(), config))
        {

            var request = new ForgotPasswordRequest() { ClientId = UserPoolClientId,
                Username = username};

            await provider.ForgotPasswordAsync(request).ConfigureAwait(false);


        }
    }

    /// <summary>
    /// Takes a snapshot of the current session for storage, to be passed back later to
    /// Login(SavedCognitoUser). cognitoUser must be non-null.
    /// </summary>
    internal SavedCognitoUser GetSavedCognitoUser()
    {
        return new SavedCognitoUser()
        {
            SessionTokens = cognitoUser.SessionTokens,
            UserID = cognitoUser.UserID,
            Username = cognitoUser.Username
        };
    }

   
    /// <summary>
    /// Sets the new password from the emailed code; it needs no logged-in session, only the pool
    /// client id from the settings.
    /// </summary>
    public async Task ConfirmForgotPassword(string code, string newPassword, string username)
    {
        if (!HasInitialised)
        {
            await Initialise();
        }
        var config = new AmazonCognitoIdentityProviderConfig();
        config.RegionEndpoint = AwsRegion;
        ApplyProxy(config);
        using var provider = new AmazonCognitoIdentityProviderClient(new AnonymousAWSCredentials(), config);

        var request = new ConfirmForgotPasswordRequest()
        {
            ClientId = UserPoolClientId,
            Password = newPassword,
            ConfirmationCode = code,
            Username =username
        };


        await provider.ConfirmForgotPasswordAsync(request);
    }

    /// <summary>
    /// The socket is closed before sign-out so its handlers stop before the tokens become invalid.
    /// GlobalSignOut invalidates the user's tokens on the server, and clearing cognitoUser makes
    /// later authorised calls throw UserMustLogin.
    /// </summary>
    public async Task Logout()
    {
        if (!HasInitialised)
        {
            await Initialise();
        }
        if (cognitoUser != null)
        {
            CloseWebSocket();
            await cognitoUser.GlobalSignOutAsync();
            cognitoUser = null;
        }
    }
    
    


    /// <summary>
    /// Sends a GET and returns the raw JSON once its envelope reports Success. The loop allows up
    /// to four attempts: retries becomes 1 after the first reply, and the loop stops after the
    /// fourth failure (retries 4) and throws the server's error. Network and parse exceptions are
    /// not retried and go straight to the caller.
    /// </summary>
    private async Task<string> CallApiFunctionGet(string command, NameValueCollection parameters = null,  bool useAuthorisation = true)
    {
        int retries = 0;
        BaseResponse bs = null;
        string strResult = null;
        do
        {
            // An authorised call with no session fails with UserMustLogin before any request is
            // sent.
            if (cognitoUser != null && cognitoUser.SessionTokens != null && useAuthorisation)
            {
                // Refresh the token if expired or nearly expired (in the last 5 minutes)
                if (GetTokenExpiryTime() <= (DateTime.Now + new TimeSpan(0, 5, 0)))
                {
                    try
                    {
                        await RefreshToken();
                    }
                    catch (SurveyServerException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        throw new SurveyServerException(ApiUtils.ErrorCode.UserMustLogin, ex.ToString());

                    }
                }

            }
            else if (useAuthorisation)
            {
                throw new SurveyServerException(ApiUtils.ErrorCode.UserMustLogin, "");
            }


            // A new WebClient is made on every attempt, so the proxy is resolved again each time.
            using (var client = new WebClient() )
            {
               
                

                ApplyProxy(client, ApiURL);

                if (useAuthorisation)
                {
                    // The IdToken is sent as the whole Authorization header value, with no scheme
                    // prefix.
                    client.Headers.Add(HttpRequestHeader.Authorization, cognitoUser.SessionTokens.IdToken);
                }

                if (parameters != null)
                {
                    client.QueryString = parameters;
                }


                if (ApiURL.EndsWith("/"))
                {
                    strResult = await client.DownloadStringTaskAsync(ApiURL + command);
                }
                else
                {
                    strResult = await client.DownloadStringTaskAsync(ApiURL + "/" + command);
                }

                // Every reply shares the BaseResponse envelope; callers deserialise the same
                // string again into their typed response.
                bs = JsonConvert.DeserializeObject<BaseResponse>(strResult);

                retries++;
                if (bs.ErrorData.ErrorCode != ErrorCode.Success)
                {
                    Log.Debug("Retrying CallApiFunction() " + command);
                }
            }
        } while (bs.ErrorData.ErrorCode != ErrorCode.Success && retries <= 3);

        if (bs.ErrorData.ErrorCode != ErrorCode.Success)
        {
            throw new SurveyServerException(bs.ErrorData.ErrorCode, bs.ErrorData.ErrorDetails, bs.ErrorData.ErrorName);
        }

        return strResult;
    }


    /// <summary>
    /// True unless both a proxy username and a proxy password are configured.
    /// </summary>
    private bool UseDefaultCredentialsForProxy()
    {
        if (!String.IsNullOrEmpty(Persistence.Instance.ProxySettings.ProxyUsername) && !String.IsNullOrEmpty(Persistence.Instance.ProxySettings.ProxyPassword))
        {
            return false;
        }
        return true;
    }


    /// <summary>
    /// Resolves a proxy for the websocket host through GetProxyHost, falling back to the system
    /// default proxy. It then attaches either the configured credentials or the current user's
    /// default credentials.
    /// </summary>
    private IWebProxy GetProxyForUrlWebSocket(string url)
    {
        IWebProxy proxyObject = null;

        string proxyUrl;
        int port;

        Log.Debug("Getting proxy for websocket " + url);
        GetProxyHost(url.Replace("wss://", "https://"), out proxyUrl, out port);

        if (!string.IsNullOrEmpty(proxyUrl))
        {
            Log.Debug("Applying proxy to websocket " + proxyUrl);
            if (port > -1)
            {
                proxyObject = new WebProxy(proxyUrl, port);
            }
            else
            {
                proxyObject = new WebProxy(proxyUrl);
            }
        }
        else
        {
            Log.Debug("Getting default proxy websocket");
            IWebProxy defaultWebProxy = WebRequest.DefaultWebProxy;
            if (defaultWebProxy != null)
            {
                proxyObject = defaultWebProxy;
                // Logs which proxy the default proxy would choose for the API URL, to help trace
                // routing.
                Log.Debug("DefaultWebProxy websocket proxy address. For url " + DEFAULT_API_URL + " = " + proxyObject.GetProxy(new Uri(DEFAULT_API_URL)));
            }
        }
        if (proxyObject != null)
        {
            if (!String.IsNullOrEmpty(Persistence.Instance.ProxySettings.ProxyUsername) && !String.IsNullOrEmpty(Persistence.Instance.ProxySettings.ProxyPassword))
            {
                proxyObject.Credentials = new NetworkCredential(Persistence.Instance.ProxySettings.ProxyUsername,
                    Persistence.Instance.ProxySettings.ProxyPassword);
            }
            else
            {
                proxyObject.Credentials = CredentialCache.DefaultCredentials;
            }

        }


        return proxyObject;
    }

    /// <summary>
    /// The proxy lookup targets the url being called. Precedence is the host found by
    /// GetProxyHost, then the system default proxy; credentials come from settings or from the
    /// logged-in Windows user.
    /// </summary>
    public static void ApplyProxy(WebClient client, string url)
    {
        string proxyUrl;
        int port;

        GetProxyHost(url, out proxyUrl, out port);

        if (!string.IsNullOrEmpty(proxyUrl))
        {
            // A port of -1 means none was found, so the WebProxy is built from the address alone.
            if (port > -1)
            {
                client.Proxy = new WebProxy(proxyUrl, port);
            }
            else
            {
                client.Proxy = new WebProxy(proxyUrl);
            }
        }
        else
        {
            IWebProxy defaultWebProxy = WebRequest.DefaultWebProxy;
            if (defaultWebProxy != null)
            {
                client.Proxy = defaultWebProxy;
            }
        }
        if (client.Proxy != null)
        {
            if (!String.IsNullOrEmpty(Persistence.Instance.ProxySettings.ProxyUsername) && !String.IsNullOrEmpty(Persistence.Instance.ProxySettings.ProxyPassword))
            {
                client.Proxy.Credentials = new NetworkCredential(Persistence.Instance.ProxySettings.ProxyUsername,
                    Persistence.Instance.ProxySettings.ProxyPassword);
            }
            else
            {
                client.Proxy.Credentials = CredentialCache.DefaultCredentials;
                // With no configured credentials, the client also sends the current user's default
                // credentials.
                client.UseDefaultCredentials = true;
            }

        }
    }

    /// <summary>
    /// Chooses a proxy in this order: a manually configured address, then a configured PAC script,
    /// then the Windows AutoConfigURL registry value. It returns an empty proxyUrl and port -1 when
    /// none applies. A PAC result must look like "host:port", e.g. "proxy:8080" gives "proxy" and
    /// 8080; a result without a colon throws MissingParameter.
    /// </summary>
    private static void GetProxyHost(string endpoint,out string proxyUrl, out int port)
    {
        port = -1;
        proxyUrl = "";

        if (!string.IsNullOrEmpty(Persistence.Instance.ProxySettings.ProxyAddress))
        {
            if (String.IsNullOrEmpty(Persistence.Instance.ProxySettings.ProxyPort))
            {
                proxyUrl = Persistence.Instance.ProxySettings.ProxyAddress;
            }
            else
            {
                proxyUrl = Persistence.Instance.ProxySettings.ProxyAddress;
                // A non-numeric configured port makes Int32.Parse throw FormatException, which
                // reaches the caller unwrapped.
                port = Int32.Parse(Persistence.Instance.ProxySettings.ProxyPort);
            }
        }
        else if (!String.IsNullOrEmpty(Persistence.Instance.ProxySettings.PacScriptAddress))
        {
            // The PAC script is evaluated for the given endpoint, so each destination can get a
            // different proxy.
            var endpointProxy = Proxy.GetProxyForUrlUsingPac(endpoint, Persistence.Instance.ProxySettings.PacScriptAddress);
            if (!String.IsNullOrEmpty(endpointProxy))
            {
                try
                {
                    proxyUrl = endpointProxy.Split(':')[0];
                    port = Int32.Parse(endpointProxy.Split(':')[1]);
                }
                catch
                {
                    Log.Debug("badly formed proxy address in pac");
                    throw new SurveyServerException(ApiUtils.ErrorCode.MissingParameter, "badly formed proxy address in pac, should be address:port");
                }
            }

        }
        else
        {
            // looks like theres a new registry key overloded name: AutoConfigSecondaryURL which allows two pacs to be used, but the AutoConfigUrl on its own is still widely used
            string pacAddress = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings", "AutoConfigURL", "");
            // Registry.GetValue returns the given default when the value is missing and null when
            // the key is missing; IsNullOrEmpty covers both cases.
            if (!String.IsNullOrEmpty(pacAddress))
            {
                var endpointProxy = Proxy.GetProxyForUrlUsingPac(endpoint, pacAddress);
                if (!String.IsNullOrEmpty(endpointProxy))
                {
                    try
                    {
                        proxyUrl = endpointProxy.Split(':')[0];
                        port = Int32.Parse(endpointProxy.Split(':')[1]);                        
                    }
                    catch
                    {
                        Log.Debug("badly formed proxy address in pac");
                        throw new SurveyServerException(ApiUtils.ErrorCode.MissingParameter, "badly formed proxy address in pac, should be address:port");
                    }
                }
            }
        }
   }
    
    //// applies proxy for interaction with AWS API
    public static void ApplyProxy(ClientConfig client)
    {
        // Uses the real Cognito host as the lookup target when a region is set, so a PAC script
        // chooses the proxy for AWS traffic rather than for the API server.
        string endpoint = DEFAULT_API_URL;
        if (client.RegionEndpoint != null)
        {
            
            RegionEndpoint.Endpoint regEndpoint = client.RegionEndpoint.GetEndpointForService("cognito");
            Log.Debug("endpoint, host " + regEndpoint.Hostname);
            endpoint = "https://" + regEndpoint.Hostname;
        }

        string proxyUrl;
        int port;

        GetProxyHost(endpoint, out proxyUrl, out port);
        if (!string.IsNullOrEmpty(proxyUrl))
        {
            // ProxyPort is set only when a port was found; without a host the AWS client connects
            // directly.
            client.ProxyHost = proxyUrl;
            if (port > -1)
            {
                client.ProxyPort = port;
            }
        }
        // Credentials are set even when no proxy host was chosen; they take effect only if a proxy
        // is in use.
        if (!String.IsNullOrEmpty(Persistence.Instance.ProxySettings.ProxyUsername) && !String.IsNullOrEmpty(Persistence.Instance.ProxySettings.ProxyPassword))
        {
            client.ProxyCredentials = new NetworkCredential(Persistence.Instance.ProxySettings.ProxyUsername,
                Persistence.Instance.ProxySettings.ProxyPassword);
        }
        else
        {
            client.ProxyCredentials = CredentialCache.DefaultCredentials;
        }
    }

    /// <summary>
    /// Same token refresh, header, proxy and retry rules as CallApiFunctionGet, with up to four
    /// attempts. The command goes as the JSON body of a PUT, and this method runs Initialise itself
    /// if needed.
    /// </summary>
    private async Task<string> CallApiFunctionPut(string command, string jsonBody, bool useAuthorisation = true)
    {
        if (!HasInitialised)
        {
            await Initialise();
        }

        int retries = 0;
        BaseResponse bs = null;
        string strResult = null;
        do
        {
            if (cognitoUser != null && cognitoUser.SessionTokens != null && useAuthorisation)
            {
                // Refresh the token if expired or nearly expired (in the last 5 minutes)
                if (GetTokenExpiryTime() <= (DateTime.Now + new TimeSpan(0, 5, 0)))
                {
                    try
                    {
                        await RefreshToken();
                    }
                    catch (SurveyServerException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        throw new SurveyServerException(ApiUtils.ErrorCode.UserMustLogin, ex.ToString());

                    }
                }

            }
            else if (useAuthorisation)
            {
                throw new SurveyServerException(ApiUtils.ErrorCode.UserMustLogin, "");
            }


            using (var client = new WebClient())
            {
                ApplyProxy(client, ApiURL);

                if (useAuthorisation)
                {
                    client.Headers.Add(HttpRequestHeader.Authorization, cognitoUser.SessionTokens.IdToken);
                }

                // Built with a slash first and rebuilt without one when ApiURL already ends with
                // "/", so the path never has a double slash.
                Uri endpoint = new Uri(ApiURL + "/" + command);
                
                if (ApiURL.EndsWith("/"))
                {
                    endpoint = new Uri(ApiURL + command);
                }

                strResult = await client.UploadStringTaskAsync(endpoint, "PUT", jsonBody);

                bs = JsonConvert.DeserializeObject<BaseResponse>(strResult);

                retries++;
                if (bs.ErrorData.ErrorCode != ErrorCode.Success)
                {
                    Log.Debug("Retrying CallApiFunction() " + command );
                }
            }
        } while (bs.ErrorData.ErrorCode != ErrorCode.Success && retries <= 3);

        if (bs.ErrorData.ErrorCode != ErrorCode.Success)
        {
            throw new SurveyServerException(bs.ErrorData.ErrorCode, bs.ErrorData.ErrorDetails, bs.ErrorData.ErrorName);
        }

        return strResult;
    }

    /// <summary>
    /// Creates a user in the given group with a numeric permissions value; the reply is only
    /// checked for Success.
    /// </summary>
    public async Task CreateUser(string username, string groupname, int permisions)
    {
        if (!HasInitialised)
        {
            await Initialise();
        }
        try
        {
            NameValueCollection parameters = new NameValueCollection
            {
                {PARAMETER_USERNAME, username },
                {PARAMETER_GROUPNAME, groupname },
                {PARAMETER_PERMISSIONS, permisions.ToString() }
            };

            string strResult = await CallApiFunctionGet("CreateUser", parameters, true);

        }
        catch (SurveyServerException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new SurveyServerException(ApiUtils.ErrorCode.ErrorCreatingCognitoUser, ex.ToString());
        }
        
    }

    /// <summary>
    /// Returns the new survey's id from the Data field of a LongResponse.
    /// </summary>
    public async Task<long> CreateSurvey(string title, long groupId)
    {
        if (!HasInitialised)
        {
            await Initialise();
        }
        try{
        NameValueCollection parameters = new NameValueCollection
        {
            {PARAMETER_SURVEY_TITLE, title },

            { PARAMETER_GROUPID, groupId.ToString()}
        };

            string strResult = await CallApiFunctionGet("CreateSurvey", parameters, true);

            LongResponse response = JsonConvert.DeserializeObject<LongResponse>(strResult);
           
            return response.Data;
        }
        catch (SurveyServerException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new SurveyServerException(ApiUtils.ErrorCode.ErrorCreatingSurvey, ex.ToString());
        }

    }

    /// <summary>
    /// Sends the annotations as a JSON PUT body and returns the list found in the reply's Data.
    /// Non-server failures are logged in full but rethrown with only the message.
    /// </summary>
    public async Task<List<Annotation>> UpdateAnnotations(long surveyId, List<Annotation> annotations)
    {
        if (!HasInitialised)
        {
            await Initialise();
        }
        try
        {

            AnnotationParameters param = new AnnotationParameters()
            {
                SurveyId = surveyId,
                Annotations = annotations
            };


            string strResponse = await CallApiFunctionPut("UpdateAnnotations", JsonConvert.SerializeObject(param), true);

            AnnotationsResponse response = JsonConvert.DeserializeObject<AnnotationsResponse>(strResponse);

            return response.Data;

        }
        catch (SurveyServerException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Error("Error updating annotations " + ex.ToString());
            throw new SurveyServerException(ApiUtils.ErrorCode.ErrorUpdatingAnnotations, ex.Message);
        }
        
    }

    /// <summary>
    /// The whole meta object is serialised to JSON and sent as one query value alongside the survey
    /// id.
    /// </summary>
    public async Task CreateAssetBundleMeta(long surveyId, AssetBundleMeta assetBundleMeta)
    {
        if (!HasInitialised)
        {
            await Initialise();
        }
        try
        {
            NameValueCollection parameters = new NameValueCollection
            {
                {PARAMETER_SURVEY_ID, surveyId.ToString() },
                {PARAMETER_ASSETBUNDLEMETA_JSON, JsonConvert.SerializeObject(assetBundleMeta) }
            };

            string strResponse = await CallApiFunctionGet("CreateAssetBundleMeta", parameters, true);


        }
        catch (SurveyServerException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new SurveyServerException(ApiUtils.ErrorCode.ErrorCreatingAssetBundleMeta, ex.ToString());
        }
        
    }

    /// <summary>
    /// Sends the allowed bundle Unity versions as a JSON array, then sorts the surveys by Title
    /// with String.Compare, which places null titles first. A null Data list throws and is wrapped
    /// as ErrorGettingSurveyList.
    /// </summary>
    public async Task<List<Survey>> GetSurveys()
    {
        if (!HasInitialised)
        {
            await Initialise();
        }

        try
        {
            NameValueCollection parameters = new NameValueCollection
            {
                {PARAMETER_UNITY_VERSION, JsonConvert.SerializeObject(Persistence.Instance.Settings.GetAllowedAssetBundleUnityVersions())}
            };

            string strResponse = await CallApiFunctionGet("GetAllSurveys", parameters, true);
            SurveysResponse response = JsonConvert.DeserializeObject<SurveysResponse>(strResponse);

            response.Data.Sort(delegate (Survey a, Survey b)
            {
                return String.Compare(a.Title, b.Title);
            });

            return response.Data;
            
        }
        catch (SurveyServerException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new SurveyServerException(ApiUtils.ErrorCode.ErrorGettingSurveyList, ex.Message);
        }

    }

    /// <summary>
    /// Same title sort as GetSurveys but without the version filter.
    /// </summary>
    public async Task<List<Survey>> GetSurveyNames()
    {
        if (!HasInitialised)
        {
            await Initialise();
        }

        try
        {
            string strResponse = await CallApiFunctionGet("GetAllSurveyNames", null, true);
            SurveysResponse response = JsonConvert.DeserializeObject<SurveysResponse>(strResponse);

            response.Data.Sort(delegate (Survey a, Survey b)
            {
                return String.Compare(a.Title, b.Title);
            });

            return response.Data;


        }
        catch (SurveyServerException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new SurveyServerException(ApiUtils.ErrorCode.ErrorGettingSurveyList, ex.Message);
        }

    }

    /// <summary>
    /// Filters by allowed Unity versions and the survey id, then sorts the bundles by Title.
    /// </summary>
    public async Task<List<AssetBundleMeta>> GetAssetBundlesForSurvey(long surveyId)
    {
        if (!HasInitialised)
        {
            await Initialise();
        }
        try
        {
            NameValueCollection parameters = new NameValueCollection
            {
                { PARAMETER_UNITY_VERSION, JsonConvert.SerializeObject(Persistence.Instance.Settings.GetAllowedAssetBundleUnityVersions()) },
                { PARAMETER_SURVEYID,  surveyId.ToString()}
            };

            string strResponse = await CallApiFunctionGet("GetAssetBundlesForSurvey", parameters, true);
            AssetBundlesResponse response = JsonConvert.DeserializeObject<AssetBundlesResponse>(strResponse);
            response.Data.Sort(delegate (AssetBundleMeta a, AssetBundleMeta b)
            {
                return String.Compare(a.Title, b.Title);
            });

            return response.Data;
        }
        catch (SurveyServerException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new SurveyServerException(ApiUtils.ErrorCode.ErrorGettingAssetBundleMeta, ex.Message);
        }

    }

    /// <summary>
    /// Returns the single survey from the Data field, filtered by the allowed Unity versions.
    /// </summary>
    public async Task<Survey> GetSurvey(long surveyId)
    {
        if (!HasInitialised)
        {
            await Initialise();
        }

        try
        {
            NameValueCollection parameters = new NameValueCollection
            {
                {PARAMETER_UNITY_VERSION, JsonConvert.SerializeObject(Persistence.Instance.Settings.GetAllowedAssetBundleUnityVersions())},
                { PARAMETER_SURVEYID,  surveyId.ToString()}
            };

            string strResponse = await CallApiFunctionGet("GetSurvey", parameters, true);
            SurveyResponse response = JsonConvert.DeserializeObject<SurveyResponse>(strResponse);

            return response.Data;
        }
        catch (SurveyServerException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new SurveyServerException(ApiUtils.ErrorCode.ErrorGettingSurvey, ex.Message);
        }

    }

    /// <summary>
    /// Looks up one bundle's meta by id; non-server failures become ErrorGettingAssetBundleMeta.
    /// </summary>
    public async Task<AssetBundleMeta> GetAssetBundleMeta(long assetBundleId)
    {
        if (!HasInitialised)
        {
            await Initialise();
        }

        try
        {
            NameValueCollection parameters = new NameValueCollection
            {
                { PARAMETER_ASSETBUNDLEID,  assetBundleId.ToString()}
            };

            string strResponse = await CallApiFunctionGet("GetAssetBundleMeta", parameters, true);
            AssetBundleMetaResponse response = JsonConvert.DeserializeObject<AssetBundleMetaResponse>(strResponse);

            return response.Data;
        }
        catch (SurveyServerException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new SurveyServerException(ApiUtils.ErrorCode.ErrorGettingAssetBundleMeta, ex.Message);
        }

    }



    /// <summary>
    /// Returns the server's record for the logged-in user, found from the IdToken.
    /// </summary>
    public async Task<User> GetCurrentUser()
    {
        if (!HasInitialised)
        {
            await Initialise();
        }

        try
        {
            string strResponse = await CallApiFunctionGet("GetCurrentUser", null, true);
            UserResponse response = JsonConvert.DeserializeObject<UserResponse>(strResponse);

            return response.Data;
        }
        catch (SurveyServerException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new SurveyServerException(ApiUtils.ErrorCode.ErrorGettingCurrentUser, ex.ToString());
        }
    }

    /// <summary>
    /// Returns the server's system info from the Data field.
    /// </summary>
    public async Task<DbSystemInfo> GetSystemInfo()
    {
        if (!HasInitialised)
        {
            await Initialise();
        }

        try
        {
            string strResponse = await CallApiFunctionGet("GetSystemInfo", null, true);
            SystemInfoResponse response = JsonConvert.DeserializeObject<SystemInfoResponse>(strResponse);

            return response.Data;
        }
        catch (SurveyServerException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new SurveyServerException(ApiUtils.ErrorCode.ErrorGettingSystemInfo, ex.ToString());
        }
    }

    /// <summary>
    /// When os is empty, the running platform sets the client OS value, Windows or macOS. Any other
    /// platform sends no OS parameter. The reply's Data is the URL string, and WebException maps to
    /// ErrorConnectingToInternet.
    /// </summary>
    public async Task<string> GetAssetBundleUrl(  AssetBundleMeta meta, string os = "")
    {
        if(!HasInitialised)
        {
            await Initialise();
        }
        try
        {
            NameValueCollection parameters = new NameValueCollection
            {
                { PARAMETER_ASSETBUNDLEID,  meta.AssetBundleId.ToString()}

            };

            if (os == "")
            {
                if(Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
                {
                    parameters.Add(PARAMETER_CLIENT_OS, CLIENT_OS_WINDOWS);
                }
                else if (Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXPlayer)
                {
                    parameters.Add(PARAMETER_CLIENT_OS, CLIENT_OS_OSX);
                }
            }
            else
            {
                parameters.Add(PARAMETER_CLIENT_OS, os);
            }

            string strResult = await CallApiFunctionGet("GetAssetBundleUrl", parameters, true);
            StringResponse response = JsonConvert.DeserializeObject<StringResponse>(strResult);
            return response.Data;
        }
        catch (SurveyServerException)
        {
            throw;
        }
        catch (WebException ex)
        {
            throw new SurveyServerException(ApiUtils.ErrorCode.ErrorConnectingToInternet, ex.Message);
        }
        catch (Exception ex)
        {
            throw new SurveyServerException(ApiUtils.ErrorCode.ErrorGettingAssetBundleUrl, ex.Message);
        }

    }

}
