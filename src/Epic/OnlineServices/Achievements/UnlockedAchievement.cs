using System;

namespace Epic.OnlineServices.Achievements
{
    public struct UnlockedAchievement
    {
        /// <summary>
        /// The ID of the Athena Achievement that's unlocked
        /// </summary>
        public Utf8String AchievementId { get; set; }

        /// <summary>
        /// The timestamp for when the Athena Achievement was unlocked
        /// For 100% Achievement unlocked this will be the time of 100%
        /// </summary>
        public DateTimeOffset? UnlockTime { get; set; }

        /// <summary>
        /// Copies the internal form into this struct; a null UnlockTime is carried over unchanged
        /// rather than replaced with a default time.
        /// </summary>
        internal void Set(ref UnlockedAchievementInternal other)
        {
            AchievementId = other.AchievementId;
            UnlockTime = other.UnlockTime;
        }
    }
}
