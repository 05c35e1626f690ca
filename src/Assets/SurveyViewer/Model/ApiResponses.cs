/*
 * Fields-only classes for API traffic, with no logic. Each response type pairs an ErrorData with a
 * Data member of its payload type. Each parameter type carries a SurveyId with the payload it goes
 * with. When read by a name-based serializer such as Json.NET, used elsewhere here, renaming a
 * field changes the key it expects.
 */
using System.Collections.Generic;

namespace Assets.SurveyViewer.Model
{
    /// <summary>
    /// Error details shared by every response type below.
    /// </summary>
    public class ErrorData
    {
        public ApiUtils.ErrorCode ErrorCode;
        public string ErrorName;
        public string ErrorDetails;
    }
    /// <summary>
    /// For replies that carry only error information and no payload.
    /// </summary>
    public class BaseResponse
    {
        public ErrorData ErrorData;
    }

    /// <summary>
    /// Data is typed object and left for the caller to interpret.
    /// </summary>
    public class AnonymousResponse
    {
        public ErrorData ErrorData;
        public object Data;
    }

    public class StringResponse
    {
        public ErrorData ErrorData;
        public string Data;
    }
    public class LongResponse
    {
        public ErrorData ErrorData;
        public long Data;
    }
    public class AddCrsResponse
    {
        public ErrorData ErrorData;
        public AddCrsData Data;
    }

    public class SurveysResponse
    {
        public ErrorData ErrorData;
        public List<Survey> Data;
    }
    public class SurveyResponse
    {
        public ErrorData ErrorData;
        public Survey Data;
    }

    public class AssetBundleMetaResponse
    {
        public ErrorData ErrorData;
        public AssetBundleMeta Data;
    }
    public class AssetBundlesResponse
    {
        public ErrorData ErrorData;
        public List<AssetBundleMeta> Data;
    }

    public class AnnotationsResponse
    {
        public ErrorData ErrorData;
        public List<Annotation> Data;
    }


    public class UserResponse
    {
        public ErrorData ErrorData;
        public User Data;
    }

    public class ApiSettingsResponse
    {
        public ErrorData ErrorData;
        public ApiSettings Data;
    }
    public class SystemInfoResponse
    {
        public ErrorData ErrorData;
        public DbSystemInfo Data;
    }

    /// <summary>
    /// MaxOfflineDays is an int day count, the same type that Persistence.SetMaxOfflineDays takes.
    /// </summary>
    public class DbSystemInfo
    {
        public int    DatabaseVersion                 ;
        public string OldestAllowedSurveyViewerVersion;
        public string CurrentSurveyViewerVersion      ;
        public string SurveyViewerVersionShowWarning  ;
        public string VersionWarningMessage           ;
        public string ReleaseNotesUrl                 ;
        public string MotdUrl                         ;
        public string ManualUrl                       ;
        public string SupportEmail                    ;
        public int    MaxOfflineDays;
    }

    public class AnnotationParameters
    {
        public long SurveyId;
        public List<Annotation> Annotations;
    }

    public class AnnotationParameter
    {
        public long SurveyId;
        public Annotation Annotation;
    }

    /// <summary>
    /// Names annotations by id only, without their content.
    /// </summary>
    public class AnnotationIdParameters
    {
        public long SurveyId;
        public List<long> AnnotationIds;
    }

    public class CrsParameters
    {
        public long SurveyId;
        public Crs crs;
    }

    /// <summary>
    /// Carries a list of transform steps together with source and target CRS ids.
    /// </summary>
    public class CrsConversionParameters
    {
        public long SurveyId;
        public CrsTransformStepList transformSteps;
        public long crsIdFrom;
        public long crsIdTo;
    }
}
