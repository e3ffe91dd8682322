namespace DesignSkinEditor.IO
{
    /// <summary>
    /// Marks a model that can be copied as a T.
    /// </summary>
    public interface ICloneable<T>
    {
    }
}
