/*
 * Represents a user's identity, groups, API key and a 64-bit permission mask. The mask is tested
 * against single-bit flags from 0x0001 to 0x0200.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class User
{
    public static readonly uint PermissionsGroupAdmin = 0x0001;
    public static readonly uint PermissionsAllowStoryEdit = 0x0002;
    public static readonly uint PermissionsAllowAnnotationsEdit = 0x0004;
    public static readonly uint PermissionsAllowRunSurveyViewer = 0x0008;
    public static readonly uint PermissionsBuildStandalone = 0x0010;
    public static readonly uint PermissionsRootUser = 0x0020;
    public static readonly uint PermissionsAllowCrsManagement = 0x0040;
    public static readonly uint PermissionsAllowLockingUnLocking = 0x0080;
    public static readonly uint PermissionsAllowUploadModelArchive = 0x0100;
    public static readonly uint PermissionsAllowOwnedDataEdit = 0x0200;

    public long Id;
    public string CognitoId;
    public string UserName;
    public UInt64 Permissions;
    public List<Group> Groups;
    public Guid ApiKey;

    /// <summary>
    /// Returns true when any bit of the argument is set in Permissions, not all of them. For
    /// example, PermissionsGroupAdmin | PermissionsRootUser (0x0021) with Permissions 0x0020
    /// returns true. An argument of 0 always returns false.
    /// </summary>
    public bool HasPermission( uint permission)
    {
        return (permission & Permissions) != 0;
    }
}
