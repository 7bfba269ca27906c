/*
 * Checks an image file header and wraps the whole file as a Noahlink2 update holding a single nRF
 * firmware entry, taking the version from two header bytes.
 */
using System.IO;
using Syvonor.Core;

namespace Syvonor.CPD.Helpers
{
    /// <summary>
    /// Utility method to process files for different hardware types
    /// </summary>
    public static class ImgFileLoader
    {
        /// <summary>
        /// Extracts the nRF Firmware update from ImgUpdateData
        /// </summary>
        /// <param name="content">Contents of imgdata file</param>
        public static UnpackedUpdate ImgUpdateData(byte[] content)
        {
            if(content == null)
                throw new System.ArgumentNullException(nameof(content)); 
            
            // Input must be longer than 32 bytes and start with a fixed four-byte signature;
            // anything else throws InvalidDataException.
            if (content.Length <= 32 ||
                content[0] != 0x3D ||
                content[1] != 0xB8 ||
                content[2] != 0xF3 ||
                content[3] != 0x96 )
            {
                throw new InvalidDataException("Header mismatch");
            }
            // Byte 20 gives the major version and byte 21 the minor, so values 3 and 1 yield 3.1;
            // the whole array, header included, becomes the one firmware entry, with 0 as its
            // second argument.
            return new UnpackedUpdate(
                new System.Version(content[20], content[21]),
                new Noahlink2UpdateData()
                {
                    NrfFirmware = new[]
                    {
                        new UpdateData(content, 0)
                    }
                });
        }

        public class UnpackedUpdate
        {
            public System.Version Version { get; }
            public Noahlink2UpdateData UpdateData { get; }

            public UnpackedUpdate(System.Version version, Noahlink2UpdateData updateData)
            {
                Version = version;
                UpdateData = updateData;
            }
        }
    }
}
