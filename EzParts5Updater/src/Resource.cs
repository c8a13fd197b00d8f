/*
 * Describes one resource file by its full name, short name, byte size as an unsigned 64-bit value
 * and MD5 checksum text.
 */
namespace EzParts5Updater
{
    class Resource
    {
        public string full_name;
        public string name;
        public ulong size;
        public string md5sum;

        public Resource(string full_name, string name, ulong size, string md5sum)
        {
            this.full_name = full_name;
            this.name = name;
            this.size = size;
            this.md5sum = md5sum;
        }
    }
}
