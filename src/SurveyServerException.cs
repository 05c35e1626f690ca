/*
 * Exception carrying an ApiUtils.ErrorCode plus a name and details, which ApiUtils.ReportError
 * joins into one message. The base Exception message is left at its default.
 */
using System;

public class SurveyServerException : Exception
{
    public ApiUtils.ErrorCode ErrorCode { get; set; }
    public string ErrorName { get; set; }
    public string ErrorDetails { get; set; }

    public SurveyServerException(ApiUtils.ErrorCode errorCode, string errorDetails = "")
    {
        this.ErrorCode = errorCode;
        this.ErrorName = ApiUtils.ErrorCodeToString(errorCode);
        this.ErrorDetails = errorDetails;
    }

    /// <summary>
    /// Takes the name exactly as given instead of looking it up from the code.
    /// </summary>
    public SurveyServerException(ApiUtils.ErrorCode errorCode, string errorDetails, string errorName)
    {
        this.ErrorCode = errorCode;
        this.ErrorName = errorName;
        this.ErrorDetails = errorDetails;
    }
}
