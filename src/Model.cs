/*
 * Serializable record linking a model's Id to its SurveyId, Title and FileName.
 */
using System;
using UnityEngine;

[Serializable]
public class Model
{
    public long ModelId;
    public long SurveyId;
    public string Title;
    public string FileName;
}
