namespace Library
{
    /// <summary>The packet serializer skips this property.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class IgnorePropertyPacketAttribute : Attribute
    {
    }

    /// <summary>The packet serializer calls this method once the object has been read.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CompleteObjectAttribute : Attribute
    {
    }
}
