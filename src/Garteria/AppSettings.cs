using System.IO.IsolatedStorage;

namespace Garteria
{
    /// <summary>
    /// Player settings kept in the application's isolated storage; every value is stored as a
    /// string and read back with bool.Parse or double.Parse.
    /// </summary>
    public static class AppSettings
    {
        public const string keyPlayerFullScreen = "PlayerFullScreen";
        public const string keyRenameWmv = "RenameWmv";
        public const string keyVolumeLevel = "VolumeLevel";
        public const string keyMuted = "Muted";

        public static IsolatedStorageSettings GetSettings()
        {
            return IsolatedStorageSettings.ApplicationSettings;
        }
    }
}
