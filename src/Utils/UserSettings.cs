namespace DMCStack.Utils
{
    using System;
    using System.IO;

    /// <summary>
    /// Singleton holding the settings the library reads. The host may change any of them; the
    /// logger reads LogLevel and UserApplicationDirectory once, when it is first used.
    /// </summary>
    public sealed class UserSettings
    {
        private static readonly UserSettings instance = new UserSettings();

        private string userApplicationDirectory;

        private UserSettings()
        {
            this.LogLevel = "INFO";
            this.SlideShowTimeout = 5;
            this.ExpirationDaysOfCache = 7;
            // The artist, genre, album and playlist views list the same items again, so only the
            // folder views are aggregated.
            this.ExcludingClassesFromAggregation = "object.container.person.musicArtist;object.container.genre;object.container.album;object.container.playlistContainer";
            this.userApplicationDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DMCStack");
        }

        public static UserSettings Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// A LogLevel name, matched case-insensitively.
        /// </summary>
        public string LogLevel { get; set; }

        /// <summary>
        /// Seconds each photo shows in a slide show.
        /// </summary>
        public int SlideShowTimeout { get; set; }

        public int ExpirationDaysOfCache { get; set; }

        /// <summary>
        /// ';'-separated container classes that aggregation does not browse.
        /// </summary>
        public string ExcludingClassesFromAggregation { get; set; }

        /// <summary>
        /// Per-user folder for the log and the cache; it is created when read.
        /// </summary>
        public string UserApplicationDirectory
        {
            get
            {
                Directory.CreateDirectory(this.userApplicationDirectory);
                return this.userApplicationDirectory;
            }
            set
            {
                this.userApplicationDirectory = value;
            }
        }
    }
}
