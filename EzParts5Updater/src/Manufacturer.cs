/*
 * Holds one manufacturer's record as eight public string fields, all set by the constructor, so
 * values such as active, version and the sizes stay text and need parsing by any caller that uses
 * them as numbers or flags.
 */
namespace EzParts5Updater
{
    class Manufacturer
    {
        public string id;
        public string name;
        public string active;
        public string version;
        public string resourceFiles;
        public string resourceSize;
        public string dbSize;
        public string dbName;

        public Manufacturer(string id, string name, string active, string version, string resourceFiles, string resourceSize, string dbSize, string dbName)
        {
            this.id = id;
            this.name = name;
            this.active = active;
            this.version = version;
            this.resourceFiles = resourceFiles;
            this.resourceSize = resourceSize;
            this.dbSize = dbSize;
            this.dbName = dbName;
        }
    }
}
