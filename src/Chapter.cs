/// <summary>
/// A saved view of the model.
/// </summary>
public class Chapter
{
    public ViewState ViewState;
}
