/*
 * Checks VersionUtils' comparisons against a running version set for the test, and how
 * ApiUtils.ReportError turns a SurveyServerException into one line of text.
 */
using Assets.SurveyViewer.Utils;
using UnityEngine;
using Xunit;

public class VersionAndErrorTests : SceneTest
{
    [Fact]
    public void VersionsAreComparedPartByPartWithTheRunningOne()
    {
        string running = Application.version;
        Application.version = "1.4.2.7";
        try
        {
            // The oldest version the server allows (the login check).
            Assert.True(VersionUtils.IsThisVersionCompatible("1.3.9.9"));
            Assert.False(VersionUtils.IsThisVersionCompatible("1.4.10.0"));
            // A suffix after the last part does not make an otherwise equal version count as
            // newer.
            Assert.True(VersionUtils.IsVersionLessThanOrEqualToClient("1.4.2.7-beta"));

            // The newest version (the upgrade offer).
            Assert.True(VersionUtils.IsVersionGreaterThanClient("1.4.2.8"));
            Assert.True(VersionUtils.IsVersionGreaterThanClient("2.0.0.0-rc1"));
            Assert.False(VersionUtils.IsVersionGreaterThanClient("1.4.2.7"));
            Assert.False(VersionUtils.IsVersionGreaterThanClient("0.9.9.9"));
        }
        finally
        {
            // The real running version is put back so later tests see it.
            Application.version = running;
        }
    }

    [Fact]
    public void ServerErrorsAreReportedByTitleAndDetails()
    {
        Assert.Equal("CRS cannot be changed - it is locked: Harbour grid",
            ApiUtils.ReportError(new SurveyServerException(ApiUtils.ErrorCode.CrsIsLocked, "Harbour grid")));
        // With no details, the title stands alone, with no colon.
        Assert.Equal("User Must Login", ApiUtils.ReportError(new SurveyServerException(ApiUtils.ErrorCode.UserMustLogin)));
        // A code without a title falls back to the error's name, then to "Error".
        Assert.Equal("Timeout: no answer", ApiUtils.ReportError(new SurveyServerException(ApiUtils.ErrorCode.OK, "no answer", "Timeout")));
        Assert.Equal("Error", ApiUtils.ReportError(new SurveyServerException(ApiUtils.ErrorCode.OK)));
    }
}
