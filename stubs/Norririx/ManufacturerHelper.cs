/*
 * Stand-in for the installed product's Norririx.EzParts.Security library, which can't be had here:
 * only the members the updater calls. The manufacturers list is a plain XML file, Manufacturers.xml,
 * in the program's folder (the EzParts5 install folder), loaded and saved for real. EncryptManufInfo
 * is kept as a flag only; nothing is encrypted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Norririx.EzParts.Security
{
    public class ManufacturerInfo
    {
        public string Name { get; set; }
        public string FullConnectionString { get; set; }
        public string ResourcesPath { get; set; }
        [XmlIgnore]
        public bool IsRemote { get; set; }
    }

    [XmlRoot("Manufacturers")]
    public class ManufacturerList
    {
        [XmlElement("Manufacturer")]
        public List<ManufacturerInfo> Items = new List<ManufacturerInfo>();
    }

    public class ManufacturerHelper
    {
        public const string FileName = "Manufacturers.xml";
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(ManufacturerList));

        public bool EncryptManufInfo { get; set; }
        public ManufacturerList Manufacturers { get; private set; }

        private static string FilePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName); }
        }

        public void LoadManufacturers()
        {
            using (Stream s = File.OpenRead(FilePath))
            {
                Manufacturers = (ManufacturerList)serializer.Deserialize(s);
            }
        }

        public void SaveManufacturers()
        {
            using (Stream s = File.Create(FilePath))
            {
                serializer.Serialize(s, Manufacturers);
            }
        }
    }
}
