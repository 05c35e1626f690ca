/// <summary>
/// Ids the server returns for a newly added CRS and its conversion.
/// </summary>
public struct AddCrsData
{
    public long CrsId;
    public long CrsConversionId;
}
