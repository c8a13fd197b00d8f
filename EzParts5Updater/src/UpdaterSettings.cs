/*
 * Defines the update server base address, names of XML files on it, registry key paths with a
 * value name, and login constants.
 */
namespace EzParts5Updater
{
    static class UpdaterSettings
    {
        public const string updateURL = "https://updates.example/updater/";
        public const string initXML = "init.xml";
        /// <summary>
        /// {0} takes one value, so String.Format with 12 gives resources_12.xml.
        /// </summary>
        public const string resourcesXML = "resources_{0}.xml";
        public const string databaseXML = "database_{0}.xml";

        public const string registryPath = "SOFTWARE\\Systems Online, Inc.\\EzParts";
        public const string registryPath2 = "SOFTWARE\\Systems Online, Inc.\\PSRT";
        public const string installPathKey = "InstallDir";
        public const string ezPartsLogin = "LOGIN_PLACEHOLDER";
        public const string ezPartsPassword = "PASSWORD_PLACEHOLDER";
    }
}
