namespace Epic.OnlineServices.Achievements
{
    /// <summary>
    /// Request data for querying achievements; the querying user and the target user may be the
    /// same.
    /// </summary>
    public struct QueryPlayerAchievementsOptions
    {
        /// <summary>
        /// The Product User ID of the user whose achievements we're querying.
        /// </summary>
        public ProductUserId TargetUserId { get; set; }

        /// <summary>
        /// The Product User ID of the user making the request. This can be the same as the <see cref="TargetUserId" />.
        /// </summary>
        public ProductUserId LocalUserId { get; set; }
    }
}
