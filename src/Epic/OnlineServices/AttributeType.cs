namespace Epic.OnlineServices
{
    /// <summary>
    /// Union of possible attribute types.
    /// </summary>
    public enum AttributeType
    {
        /// <summary>
        /// Attribute is a <see cref="bool" />
        /// </summary>
        Boolean,
        /// <summary>
        /// Attribute is an integer value
        /// </summary>
        Int64,
        /// <summary>
        /// Attribute is a double value
        /// </summary>
        Double,
        /// <summary>
        /// Attribute is a string
        /// </summary>
        String,
    }
}
