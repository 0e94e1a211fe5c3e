namespace Epic.OnlineServices.Achievements
{
    /// <summary>
    /// Request data for unlocking achievements; every ID in AchievementIds is unlocked on behalf of
    /// UserId.
    /// </summary>
    public struct UnlockAchievementsOptions
    {
        /// <summary>
        /// ProductUserId of local user requesting this unlock of OUT achievements
        /// </summary>
        public ProductUserId UserId { get; set; }

        /// <summary>
        /// list of Achievements by their ID to be unlocked
        /// </summary>
        public Utf8String[] AchievementIds { get; set; }
    }
}
