/*
 * Maps server error codes to display text and holds fixed key strings named PARAMETER_ and
 * CLIENT_OS_. SurveyServerException carries an ErrorCode, and its two-argument constructor calls
 * ErrorCodeToString to fill ErrorName. ReportError turns such an exception into one message line
 * by joining the code's text (or a fallback name) with any details. The class keeps no mutable
 * state, so its methods can be called in any order.
 */
using System.Collections.Generic;

public class ApiUtils
{
    /// <summary>
    /// Values after OK count up from 1 in declaration order: ErrorAddingDatabaseUser is 1,
    /// ErrorOpeningDatabase is 2, and so on. Inserting or reordering members therefore changes the
    /// number of every later member. Add new codes at the end and give each one a case in
    /// ErrorCodeToString.
    /// </summary>
    public enum ErrorCode
    {
        OK = 0,
        /// <summary>
        /// Success is an alias with the same value 0, so it cannot have its own case in a switch
        /// and reads as the same empty text as OK.
        /// </summary>
        Success = OK,
        ErrorAddingDatabaseUser,
        ErrorOpeningDatabase,
        ErrorCreatingSchema,
        MissingParameter,
        CognitoUserAlreadyExists,
        ErrorCreatingCognitoUser,
        UserMustBeAdmin,
        DatabaseUserAlreadyExists,
        ErrorGettingSurveyList,
        ErrorGettingDatabaseUser,
        ErrorGettingGroup,
        ErrorQueryingDatabase,
        ErrorGettingAssetBundleUrl,
        ErrorGettingAssetBundleMeta,
        UserNotAuthorised,
        ErrorGettingAnnotations,
        ErrorUpdatingAnnotations,
        ErrorDeletingAnnotations,
        ErrorCreatingAssetBundleMeta,
        ErrorCreatingSurvey,
        ErrorGettingCurrentUser,
        ErrorLoggingIn,
        ChangePasswordRequired,
        UserMustLogin,
        ErrorGettingGroupList,
        ErrorAddingUserToGroup,
        ErrorGettingAllGroupList,
        ErrorUpgradingDatabase,
        ErrorGettingApiSettings,
        FailedToInitialiseApiClient,
        ErrorGettingSystemInfo,
        ErrorAddingSurveyToGroup,
        ErrorCreatingDatabase,
        ErrorRefreshingUserToken,
        ErrorConnectingToInternet,
        ErrorGettingCrs,
        ErrorAddingCrs,
        ErrorDeletingCrs,
        ErrorUpdatingingCrs,
        ErrorDeletingCrsConversion,
        ErrorUpdatingCrsConversion,
        ErrorAddingCrsConversion,
        ErrorSettingDefaultCrs,
        CrsIsLocked,
        CrsConversionIsLocked,
        AnnotationIsLocked,
        UserCannotChangeLock,
        UserCannotAccessSurvey,
        ErrorSettingCrsLock,
        ErrorSettingCrsConversionLock,
        ErrorSettingAnnotationLock,
        ErrorGettingUploadUrl,
        ErrorSendingBuildMessage,
        InvalidParameter,
        ErrorUpdatingUser,
        ErrorGettingAllUsers,
        DatabaseUserDoesntExist,
        ErrorRemovingUserFromGroup,
        ErrorDeletingDatabaseUser,
        ErrorGeneratingApiKey,
        ErrorGettingCognitoUserInfo,
        ErrorAddingGroup,
        ErrorDeletingGroup,
        ErrorUpdatingGroup,
        ErrorAddingSurvey,
        ErrorDeletingSurvey,
        ErrorUpdatingSurvey,
        ErrorGettingSurvey,
        CannotDeleteGroup,
        CannotDeleteSurvey,
        ErrorDeletingAssetBundle,
        ErrorUpdatingAssetBundle,
        CannotFindSurvey,
        ErrorCreatingAnnotation,
        ErrorUpdatingAnnotation,
        ErrorAddingModel,
        ErrorUpdatingModel,
        ErrorDeletingModel,
        ErrorGettingModels,
        CannotDeleteModel,
        ErrorSendingTextMessage,
        ErrorGettingConnectedWebSocketUsers,
        ErrorSendingChangeToWebSocketUsers,
        ErrorRemovingSurveyFromGroup,
        ModelFileAlreadyExists,
        ErrorGettingModelList,
        S3Exception,
    }

    /// <summary>
    /// These are static readonly rather than const, so they cannot be used as switch case labels or
    /// attribute arguments. Other assemblies read their values at run time instead of compiling
    /// them in. The @ prefix changes nothing here, since none of these strings contain backslashes
    /// or quotes.
    /// </summary>
    public static readonly string PARAMETER_GROUPNAMES       = @"groupnames";
    public static readonly string PARAMETER_GROUPNAME        = @"groupname";
    public static readonly string PARAMETER_GROUPID          = @"groupid";
    public static readonly string PARAMETER_SURVEYNAME       = @"surveyname";
    public static readonly string PARAMETER_SURVEYID         = @"surveyid";
    public static readonly string PARAMETER_ASSETBUNDLEID    = @"assetbundleid";
    public static readonly string PARAMETER_ASSETBUNDLE_DEFAULT_CRS    = @"assetbundledefaultcrsid";
    public static readonly string PARAMETER_ASSETBUNDLENAME  = @"assetbundlename";
    public static readonly string PARAMETER_USERNAME         = @"username";
    public static readonly string PARAMETER_CLIENT_OS        = @"clientos";
    public static readonly string PARAMETER_SURVEY_TITLE     = @"surveytitle";
    public static readonly string PARAMETER_USERID           = @"userid";
    /// <summary>
    /// This holds the same text as PARAMETER_SURVEYID, so both fields name one key, and changing
    /// only one would split them.
    /// </summary>
    public static readonly string PARAMETER_SURVEY_ID        = @"surveyid";
    /// <summary>
    /// Unlike the other keys, this text starts with a capital letter, so a case-sensitive match
    /// must use it exactly as written.
    /// </summary>
    public static readonly string PARAMETER_ANNOTATION_LIST_JSON        = @"Annotations";
    public static readonly string PARAMETER_ASSETBUNDLEMETA_JSON        = @"assetbundlemetajson";
    public static readonly string PARAMETER_PERMISSIONS      = @"permissions";
    public static readonly string PARAMETER_DB_NAME          = @"dbname";
    public static readonly string PARAMETER_DB_ADDRESS       = @"dbaddress";
    public static readonly string PARAMETER_DB_USER          = @"dbUser";
    public static readonly string PARAMETER_DB_PASSWORD      = @"dbPassword";
    public static readonly string CLIENT_OS_WINDOWS          = @"windows";
    public static readonly string CLIENT_OS_OSX              = @"osx";
    public static readonly string PARAMETER_CRS              = @"crs";
    public static readonly string PARAMETER_CRSCONVERSION    = @"crsconversion";
    public static readonly string PARAMETER_CRSCONVERSION_ID = @"crsconversionid";
    /// <summary>
    /// For this field and PARAMETER_ANNOTATION_ID, the text differs from the field name. Matching
    /// uses the literal text, so keep it unchanged unless every user of the key changes with it.
    /// </summary>
    public static readonly string PARAMETER_CRS_ID           = @"defaultcrsid";
    public static readonly string PARAMETER_ANNOTATION_ID    = @"annotaionid";
    public static readonly string PARAMETER_IS_LOCKED        = @"isLocked";
    public static readonly string PARAMETER_ASSET_BUILD      = @"assetbuild";
    public static readonly string PARAMETER_APIKEY           = @"apikey";
    public static readonly string PARAMETER_GROUP            = @"group";
    public static readonly string PARAMETER_SURVEY           = @"survey";
    public static readonly string PARAMETER_MODELTITLE       = @"modeltitle";
    public static readonly string PARAMETER_MODELID          = @"modelid";
    public static readonly string PARAMETER_CRSUNITS         = @"crsunits";
    public static readonly string PARAMETER_MODELFILENAME    = @"modelfilename";
    public static readonly string PARAMETER_EXISTING_MODELFILENAME    = @"existingmodelfilename";
    public static readonly string PARAMETER_ASSETFILENAME    = @"assetfilename";
    public static readonly string PARAMETER_NAMESONLY        = @"namesonly";
    public static readonly string PARAMETER_ANNOTATION_PARAM = @"annotationparam";
    public static readonly string PARAMETER_UNITY_VERSION    = @"unityversion";
    public static readonly string PARAMETER_TEXT_MESSAGE     = @"textmessage";
    public static readonly string PARAMETER_ONLY_BUILD_MISSING     = @"onlybuildmissing";

    /// <summary>
    /// Looks up the code in a switch and returns its display text. OK and Success give the empty
    /// string. So does any number cast to ErrorCode that is not a member, because the switch has no
    /// default case. Each named member has its own case, so a newly added member reads as empty
    /// until it gets one here.
    /// </summary>
    public static string ErrorCodeToString( ApiUtils.ErrorCode e)
    {
        // Starting from "" means an unmatched value returns an empty string; ReportError treats
        // that as "no text" and falls back to another name.
        string ret = "";
        switch (e)
        {
            case ApiUtils.ErrorCode.OK: ret = ""; break;
            case ApiUtils.ErrorCode.ErrorAddingDatabaseUser: ret = "Error Adding Database User"; break;
            case ApiUtils.ErrorCode.ErrorOpeningDatabase: ret = "Error Opening Database"; break;
            case ApiUtils.ErrorCode.ErrorCreatingSchema: ret = "Error Creating Schema"; break;
            case ApiUtils.ErrorCode.MissingParameter: ret = "Missing Parameter"; break;
            case ApiUtils.ErrorCode.CognitoUserAlreadyExists: ret = "Cognito User Already Exists"; break;
            case ApiUtils.ErrorCode.ErrorCreatingCognitoUser: ret = "Error Creating Cognito User"; break;
            case ApiUtils.ErrorCode.UserMustBeAdmin: ret = "User Must Be Admin"; break;
            case ApiUtils.ErrorCode.DatabaseUserAlreadyExists: ret = "Database User Already Exists"; break;
            case ApiUtils.ErrorCode.ErrorGettingSurveyList: ret = "Error Getting Survey List"; break;
            case ApiUtils.ErrorCode.ErrorGettingDatabaseUser: ret = "Error Getting Database User"; break;
            case ApiUtils.ErrorCode.ErrorGettingGroup: ret = "Error Getting Group"; break;
            case ApiUtils.ErrorCode.ErrorQueryingDatabase: ret = "Error Querying Database"; break;
            case ApiUtils.ErrorCode.ErrorGettingAssetBundleUrl: ret = "Error Getting Asset Bundle Url"; break;
            case ApiUtils.ErrorCode.ErrorLoggingIn: ret = "Error Logging In"; break;
            case ApiUtils.ErrorCode.ErrorGettingAssetBundleMeta: ret = "Error Getting Asset Bundle Meta"; break;
            case ApiUtils.ErrorCode.UserNotAuthorised: ret = "User Not Authorised"; break;
            case ApiUtils.ErrorCode.ErrorGettingAnnotations: ret = "Error Getting Annotations"; break;
            case ApiUtils.ErrorCode.ErrorUpdatingAnnotations: ret = "Error Updating Annotations"; break;
            case ApiUtils.ErrorCode.ErrorCreatingAssetBundleMeta: ret = "Error Creating Asset Bundle Meta"; break;
            case ApiUtils.ErrorCode.ErrorCreatingSurvey: ret = "Error Creating Survey"; break;
            case ApiUtils.ErrorCode.ChangePasswordRequired: ret = "Change Password Required"; break;
            case ApiUtils.ErrorCode.UserMustLogin: ret = "User Must Login"; break;
            case ApiUtils.ErrorCode.FailedToInitialiseApiClient: ret = "Initial contact to server failed"; break;
            case ApiUtils.ErrorCode.ErrorGettingGroupList: ret = "Error Getting Group List"; break;
            case ApiUtils.ErrorCode.ErrorAddingUserToGroup: ret = "Error Adding User To Group"; break;
            case ApiUtils.ErrorCode.ErrorGettingAllGroupList: ret = "Error Getting All Group List"; break;
            case ApiUtils.ErrorCode.ErrorUpgradingDatabase: ret = "Error Upgrading Database"; break;
            case ApiUtils.ErrorCode.ErrorGettingApiSettings: ret = "Error Getting Api Settings"; break;
            // Display text does not always echo the member name; this code reads as "Database
            // Settings".
            case ApiUtils.ErrorCode.ErrorGettingSystemInfo: ret = "Error Getting Database Settings"; break;
            case ApiUtils.ErrorCode.ErrorAddingSurveyToGroup: ret = "Error Adding Survey To Group"; break;
            case ApiUtils.ErrorCode.ErrorCreatingDatabase: ret = "Error Creating Database"; break;
            case ApiUtils.ErrorCode.ErrorRefreshingUserToken: ret = "Error Refreshing token"; break;
            case ApiUtils.ErrorCode.ErrorConnectingToInternet: ret = "Error Connecting To The Internet"; break;
            case ApiUtils.ErrorCode.ErrorDeletingCrs: ret = "Error Deleting Crs"; break;
            case ApiUtils.ErrorCode.ErrorDeletingCrsConversion: ret = "Error Deleting Crs Conversion"; break;
            case ApiUtils.ErrorCode.ErrorUpdatingCrsConversion: ret = "Error Updating Crs Conversion"; break;
            case ApiUtils.ErrorCode.ErrorAddingCrsConversion: ret = "Error Adding Crs Conversion"; break;
            case ApiUtils.ErrorCode.ErrorSettingDefaultCrs: ret = "Error Setting Default Crs"; break;
            case ApiUtils.ErrorCode.ErrorGettingCrs: ret = "Error Getting CRS list"; break;
            case ApiUtils.ErrorCode.ErrorAddingCrs: ret = "Error Adding CRS "; break;
            case ApiUtils.ErrorCode.ErrorUpdatingingCrs: ret = "Error Updatinging Crs"; break;
            case ApiUtils.ErrorCode.ErrorGettingCurrentUser: ret = "Error getting current user"; break;
            case ApiUtils.ErrorCode.CrsIsLocked: ret = "CRS cannot be changed - it is locked"; break;
            case ApiUtils.ErrorCode.CrsConversionIsLocked: ret = "CRS Conversion cannot be changed - it is locked"; break;
            case ApiUtils.ErrorCode.AnnotationIsLocked: ret = "Annotation cannot be changed - it is locked"; break;
            case ApiUtils.ErrorCode.UserCannotChangeLock: ret = "User does not have permission to change lock"; break;
            case ApiUtils.ErrorCode.UserCannotAccessSurvey: ret = "User does not have permission to access survey"; break;
            case ApiUtils.ErrorCode.ErrorSettingCrsLock: ret = "Error setting CRS lock"; break;
            case ApiUtils.ErrorCode.ErrorSettingCrsConversionLock: ret = "Error setting CRS Conversion lock"; break;
            case ApiUtils.ErrorCode.ErrorSettingAnnotationLock: ret = "Error setting Annotation lock"; break;
            case ApiUtils.ErrorCode.ErrorGettingUploadUrl: ret = "Error getting upload URL"; break;
            case ApiUtils.ErrorCode.ErrorSendingBuildMessage: ret = "Error Sending Build Message"; break;
            case ApiUtils.ErrorCode.InvalidParameter: ret = "Invalid parameter"; break;
            case ApiUtils.ErrorCode.ErrorUpdatingUser: ret = "Error updating user"; break;

            case ApiUtils.ErrorCode.ErrorGettingAllUsers: ret = "Error getting all users"; break;
            case ApiUtils.ErrorCode.DatabaseUserDoesntExist: ret = "Database User Doesn't Exist"; break;
            case ApiUtils.ErrorCode.ErrorRemovingUserFromGroup: ret = "Error Removing User From Group"; break;
            case ApiUtils.ErrorCode.ErrorDeletingDatabaseUser: ret = "Error Deleting Database User"; break;

            case ApiUtils.ErrorCode.ErrorGeneratingApiKey: ret = "Error Generating Api Key"; break;
            case ApiUtils.ErrorCode.ErrorGettingCognitoUserInfo: ret = "Error getting account details"; break;
            case ApiUtils.ErrorCode.ErrorAddingGroup: ret = "Error adding group"; break;
            case ApiUtils.ErrorCode.ErrorDeletingGroup: ret = "Error deleting group"; break;
            case ApiUtils.ErrorCode.ErrorUpdatingGroup: ret = "Error updating group"; break;
            case ApiUtils.ErrorCode.ErrorAddingSurvey: ret = "Error adding survey"; break;
            case ApiUtils.ErrorCode.ErrorDeletingSurvey: ret = "Error deleting survey"; break;
            case ApiUtils.ErrorCode.ErrorUpdatingSurvey: ret = "Error updating survey"; break;
            case ApiUtils.ErrorCode.ErrorGettingSurvey: ret = "Error getting survey"; break;
            case ApiUtils.ErrorCode.CannotDeleteGroup: ret = "Can't delete group"; break;
            case ApiUtils.ErrorCode.CannotDeleteSurvey: ret = "Can't delete survey"; break;
            // Some texts are shared. ErrorDeletingAssetBundle and ErrorDeletingModel both give
            // "Error deleting model", and the two updating codes both give "Error updating model".
            // The message alone cannot tell them apart, so compare ErrorCode values instead.
            case ApiUtils.ErrorCode.ErrorDeletingAssetBundle: ret = "Error deleting model"; break;
            case ApiUtils.ErrorCode.ErrorUpdatingAssetBundle: ret = "Error updating model"; break;
            case ApiUtils.ErrorCode.CannotFindSurvey: ret = "Cannot Find Survey"; break;
            case ApiUtils.ErrorCode.ErrorDeletingAnnotations: ret = "Error deleting annotations"; break;
            case ApiUtils.ErrorCode.ErrorCreatingAnnotation: ret = "Error creating annotation"; break;
            case ApiUtils.ErrorCode.ErrorUpdatingAnnotation: ret = "Error updating annotation"; break;
            case ApiUtils.ErrorCode.ErrorAddingModel: ret = "Error adding model"; break;
            case ApiUtils.ErrorCode.ErrorUpdatingModel: ret = "Error updating model"; break;
            case ApiUtils.ErrorCode.ErrorDeletingModel: ret = "Error deleting model"; break;
            case ApiUtils.ErrorCode.ErrorGettingModels: ret = "Error getting models"; break;
            case ApiUtils.ErrorCode.CannotDeleteModel: ret = "Cannot Delete Model"; break;
            case ApiUtils.ErrorCode.ErrorSendingTextMessage: ret = "Error Sending Text Message"; break;
            case ApiUtils.ErrorCode.ErrorGettingConnectedWebSocketUsers: ret = "Error Getting Connected WebSocket Users"; break;
            case ApiUtils.ErrorCode.ErrorSendingChangeToWebSocketUsers: ret = "Error Sending Change to Connected WebSocket Users"; break;
            case ApiUtils.ErrorCode.ErrorRemovingSurveyFromGroup: ret = "Error Removing Survey From Group"; break;
            case ApiUtils.ErrorCode.ModelFileAlreadyExists: ret = "Model File Already Exists"; break;
            case ApiUtils.ErrorCode.ErrorGettingModelList: ret = "Error Getting Model List"; break;
            case ApiUtils.ErrorCode.S3Exception: ret = "S3 Exception"; break;
        }
        return ret;
    }

    /// <summary>
    /// Builds one user-facing line from an exception. It uses the code's text, else e.ErrorName,
    /// else "Error", then adds ": " and the details. Because the code's text wins, a custom name
    /// given to the three-argument SurveyServerException constructor shows only when the code has
    /// no text, such as OK. Passing a null e throws a NullReferenceException at the first property
    /// access.
    /// </summary>
    public static string ReportError( SurveyServerException e)
    {
        string errorTitle = ApiUtils.ErrorCodeToString(e.ErrorCode);
        if (string.IsNullOrEmpty(errorTitle))
        {
            // This branch is reached only for OK/Success or a number that is not a member, and the
            // exception's own name is used if it has one.
            if( !string.IsNullOrEmpty(e.ErrorName))
            {
                errorTitle = e.ErrorName;
            }
            else
            {
                errorTitle = "Error";
            }
        }
        // Only exactly "" counts as having no details. A null ErrorDetails is not equal to "", and
        // concatenating null adds nothing, so null details give the title followed by ": ".
        if( e.ErrorDetails == "")
        {
            return errorTitle;
        }
        else
        {
            // For example, ErrorLoggingIn with details "timeout" returns "Error Logging In:
            // timeout", and OK with ErrorName "Custom" and details "" returns "Custom".
            return errorTitle + ": " + e.ErrorDetails;

        }
    }
}
