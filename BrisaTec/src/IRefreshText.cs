/// <summary>
/// Implemented by objects that can redraw their text on request.
/// </summary>
public interface IRefreshText
{
    void RefreshText();
}
