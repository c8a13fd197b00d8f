/*
 * Pairs a string id with an integer index and an enabled flag; the parameterless constructor
 * leaves them null, zero and false.
 */
namespace EzParts5Updater
{
    class ManufacturerTag
    {
        public string id;
        public int index;
        public bool enabled;

        public ManufacturerTag()
        {
        }

        public ManufacturerTag(string id, int index, bool enabled)
        {
            this.id = id;
            this.index = index;
            this.enabled = enabled;
        }
    }
}
