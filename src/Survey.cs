/*
 * Data holder grouping a survey's Id and Title with its annotations, bundles, CRS lists, models
 * and groups. Each list stays null until assigned.
 */
using System.Collections.Generic;

public class Survey
{
    public long SurveyId;
    public string Title;
    public List<Annotation> Annotations;
    public List<AssetBundleMeta> AssetBundles;
    public List<Crs> OrphanedCrss;
    public List<Crs> Crss;
    public List<CrsConversion> CrsConversions;
    public List<Model> Models;
    public List<Group> Groups;
}
