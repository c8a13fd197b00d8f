/*
 * Holds the fixed user-facing text: window titles and messages. Entries containing {0} are format
 * strings for String.Format with one argument; the rest are shown as they are.
 */
namespace EzParts5Updater
{
    static class Strings
    {
        /// <summary>
        /// The one entry that is not display text but a Windows library file name.
        /// </summary>
        public const string dllName = "user32.dll";

        public const string appTitle = "EzParts5 Updater Utility";
        /// <summary>
        /// Window captions, separate from the message texts below.
        /// </summary>
        public const string downloadingUpdaterTitle = "Downloading Updater";
        public const string downloadingEzParts5UpdaterTitle = "Downloading EzParts5 Update";

        public const string insufficientPrivileges = "Insufficient privileges. Please run this application under Administrator account.";

        /// <summary>
        /// Messages without braces need no formatting, and passing them through String.Format would
        /// leave them unchanged.
        /// </summary>
        public const string updateServerConnectionError = "Could not establish connection with update server. Please try again later.";
        public const string configurationFileLoadingError = "Error loading configuration file. Please try again.";
        public const string configurationFileParsingError = "Error parsing configuration file. Please try again.";

        public const string registryAccessError = "Error accessing EzParts registry key. Please try again.";
        public const string ezParts5InstallationNotFound = "EzParts5 installation was not found on this computer.";

        /// <summary>
        /// The updater and EzParts5 update messages form matching retrieve, save and start groups;
        /// only the save and start texts take a {0} argument.
        /// </summary>
        public const string updaterRetrievingError = "Error retrieving updater application file from server. Please check your Internet connection and try again.";
        /// <summary>
        /// With the argument "Access denied", String.Format gives "Error saving updater
        /// application: Access denied. Please try again."
        /// </summary>
        public const string updaterSavingError = "Error saving updater application: {0}. Please try again.";
        public const string updaterStartingError = "Error starting updater application: {0}. Please try again.";

        public const string ezParts5UpdaterRetrievingError = "Error retreiving EzParts5 update application from server. Please check your Internet connection and try again.";
        public const string ezParts5UpdaterSavingError = "Error saving EzParts5 update application: {0} Please try again.";
        public const string ezParts5UpdaterStartingError = "Error starting EzParts5 update  application: {0}. Please try again.";

        public const string ezParts5ExecutableAccessError = "Error accessing EzParts5 executable file. Please try again.";
        public const string manufacturersListLoadingError = "Error loading manufacturers list. Please try again.";
        public const string databaseAlreadyExistsError = "Application database already exists. Only resources will be validated.";

        public const string resourceDownloadingError = "Error downloading resource file from server. Please check your Internet connection settings and try again.";
        public const string resourceSavingError = "Error saving resource file onto target destination. Please try again.";

        public const string databaseArchiveDownloadingError = "Error downloading database backup archive. Verification code is invalid. Please check your Internet connection settings and try again.";
        public const string databaseArchiveUnpackingError = "Error unpacking database file. Please try again.";

        public const string databaseRestoringError = "Error restoring database. Please try again.";

        public const string migratingUserSettingsError = "Error migrating user settings. Please try again.";
        public const string savingManufacturersError = "Error saving manufacturers configuration. Please try again.";

        public const string deletingOldDatabaseError = "Error deleting old database. Please try again.";
    }
}
