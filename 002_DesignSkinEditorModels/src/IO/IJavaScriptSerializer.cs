namespace DesignSkinEditor.IO
{
    /// <summary>
    /// Marks a model that is written to the skin's script.
    /// </summary>
    public interface IJavaScriptSerializer
    {
    }
}
