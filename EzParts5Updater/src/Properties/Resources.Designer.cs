namespace EzParts5Updater.Properties
{
    /// <summary>
    /// Strongly-typed access to Resources.resx: each member is gzip data (see Main.GetResourceBytes).
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new global::System.Resources.ResourceManager("EzParts5Updater.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static byte[] PointerAssistant
        {
            get { return (byte[])ResourceManager.GetObject("PointerAssistant"); }
        }

        internal static byte[] SMTPSender
        {
            get { return (byte[])ResourceManager.GetObject("SMTPSender"); }
        }

        internal static byte[] RestoreDatabase
        {
            get { return (byte[])ResourceManager.GetObject("RestoreDatabase"); }
        }

        internal static byte[] CopySettings
        {
            get { return (byte[])ResourceManager.GetObject("CopySettings"); }
        }

        internal static byte[] DropDatabase
        {
            get { return (byte[])ResourceManager.GetObject("DropDatabase"); }
        }
    }
}
