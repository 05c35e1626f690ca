/*
 * Describes one built asset bundle: per-platform hash and CRC, title, file name, CRS list and
 * owning ids. It can be read from a JSON file with Newtonsoft.Json. GetHash and GetCrc pick the
 * Windows or OSX value from Application.platform at call time. Hashes are stored as strings and
 * parsed back to Hash128 on each call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;
using Assets.SurveyViewer.Annotations;

[Serializable]
public class AssetBundleMeta
{
    public long AssetBundleId;
    public string HashWindows;
    public string HashOsx;
    public string Title;
    public string FileName;
    public uint CrcWindows;
    public uint CrcOsx;
    public List<Crs> CRSs;
    public long DefaultCrsId;
    public AnnotationCrsConversion AnnotationCrsConversion;
    public string UnityVersion;
    public long ModelId;
    public long SurveyId;
     
    /// <summary>
    /// This parameterless constructor, which JSON deserialisation can use, creates an empty CRSs
    /// list. It leaves AnnotationCrsConversion null unless the JSON supplies one.
    /// </summary>
    public AssetBundleMeta()
    {
        CRSs = new List<Crs>();
    }

    /// <summary>
    /// Returns null when the file does not exist, or when reading or parsing throws, because the
    /// exception is caught and dropped; callers must check for null.
    /// </summary>
    public static AssetBundleMeta LoadAssetBundleMeta( string filePath)
    {
        AssetBundleMeta ret = null;
        
        try
        {
            if (System.IO.File.Exists(filePath))
            {
                ret = JsonConvert.DeserializeObject<AssetBundleMeta>(System.IO.File.ReadAllText(filePath));
            }
        }
        catch (Exception)
        {

        }

        return ret;
    }
    
    /// <summary>
    /// On any platform other than the Windows or OSX player and editor, this returns a default
    /// Hash128.
    /// </summary>
    public Hash128 GetHash()
    {
        Hash128 res = new Hash128();

        if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
        {
            res = GetHashWindows();
        }
        else if(Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor )
        {
            res = GetHashOsx();
        }

        return res;
    }

    /// <summary>
    /// The id argument is stored as FileName. Each Hash128 is saved through ToString so
    /// GetHashWindows and GetHashOsx can parse it back.
    /// </summary>
    public AssetBundleMeta( string id, string title, Hash128 HashWindows, Hash128 HashOsx, uint crcWindows, uint crcOsx, string unityVersion)
    {
        UnityVersion = unityVersion;
        FileName = id;
        Title = title;
        this.HashWindows = HashWindows.ToString();
        this.CrcWindows = crcWindows;
        this.HashOsx = HashOsx.ToString();
        this.CrcOsx = crcOsx;
        CRSs = new List<Crs>();
        AnnotationCrsConversion = new AnnotationCrsConversion();
    }

    /// <summary>
    /// Hash128.Parse reads the stored string, so HashWindows must already be set, by the
    /// constructor or by JSON.
    /// </summary>
    public Hash128 GetHashWindows()
    {
        return Hash128.Parse(HashWindows);
    }
    
    public Hash128 GetHashOsx()
    {
        return Hash128.Parse(HashOsx);
    }
    
    /// <summary>
    /// Returns 0 on any platform other than the Windows or OSX player and editor.
    /// </summary>
    public uint GetCrc()
    {
        uint res=0;

        if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
        {
            res = CrcWindows;
        }
        else if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor)
        {
            res = CrcOsx;
        }

        return res;        
    }
}
