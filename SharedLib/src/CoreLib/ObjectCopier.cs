namespace CoreLib
{
    using TransformLib;

    /// <summary>
    /// Deep copies of serializable objects.
    /// </summary>
    public static class ObjectCopier
    {
        /// <summary>
        /// Copies the object graph through serialization; [NonSerialized] fields come back empty.
        /// </summary>
        public static T Clone<T>(T source)
        {
            if (source == null)
                return default;
            return Transformation.DeSerialize<T>(Transformation.Serialize(source));
        }
    }
}
