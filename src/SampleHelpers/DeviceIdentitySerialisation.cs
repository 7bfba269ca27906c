/*
 * Saves and loads a device identity in two separate formats. One is a binary blob produced by the
 * identity itself; the other is an XML document made with XmlSerializer. Each save method pairs
 * with the load method of the same format.
 */
namespace SampleHelpers
{
    using Syvonor.CPD.Device;
    using System.IO;
    using System.Xml;
    using System.Xml.Serialization;

    public class DeviceIdentitySerialisation
    {
        public static void SaveIdentityToFile(string filename, DeviceIdentity deviceIdentity)
        {
            // FileMode.Create truncates an existing file, so a shorter blob leaves no old bytes
            // behind.
            using (var fs = File.Open(filename, FileMode.Create))
            {
                // The blob is written in the Version5 format; LoadIdentityFromFile passes
                // the whole file back to the DeviceIdentity constructor.
                var devIdBlob = deviceIdentity.ToBlob(DeviceIdentityBlobVersion.Version5);
                fs.Write(devIdBlob, 0, devIdBlob.Length);
            }
        }

        public static DeviceIdentity LoadIdentityFromFile(string filename)
        {
            var buffer = File.ReadAllBytes(filename);
            return new DeviceIdentity(buffer);
        }

        public static void SaveIdentityToXmlFile(string filename, DeviceIdentity deviceIdentity)
        {
            string documentString = Serialize(deviceIdentity);
            File.WriteAllText(filename, documentString);
        }

        public static DeviceIdentity LoadIdentityFromXmlFile(string filename)
        {
            return Deserialize<DeviceIdentity>(filename);
        }

        //-----------------------------------------------------

        private static string Serialize<T>(T value)
        {
            // Serializes into an in-memory string with indentation off, so SaveIdentityToXmlFile
            // writes the XML as a single line.
            var serializer = new XmlSerializer(typeof(T));
            using (var stringWriter = new StringWriter())
            {
                var settings = new XmlWriterSettings { Indent = false };

                using (var writer = XmlWriter.Create(stringWriter, settings))
                {
                    serializer.Serialize(writer, value);
                    return stringWriter.ToString();
                }
            }
        }

        private static T Deserialize<T>(string path)
        {
            // Reads the file at path through a StreamReader and casts the result. A document whose
            // root does not match T makes XmlSerializer throw InvalidOperationException.
            var serializer = new XmlSerializer(typeof(T));
            using (var reader = new StreamReader(path))
            {
                return (T)serializer.Deserialize(reader);
            }
        }

    }
}
