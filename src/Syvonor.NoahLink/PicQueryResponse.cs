using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Syvonor.NoahLink
{
    /// <summary>
    /// Built only through Parse, so every instance comes from a reply of at least 27 bytes.
    /// </summary>
    public class PicQueryResponse
    {
        public byte BlockSize { get; private set; }
        public byte BytesPerAddress { get; private set; }
        public byte FirmwareMemType { get; private set; }
        public int PicFirmwareAddress { get; private set; }
        public int PicFirmwareLength { get; private set; }
        public byte ConfigurationMemType { get; private set; }
        public int ConfigurationAddress { get; private set; }
        public int ConfigurationLength { get; private set; }
        public byte EndOfMemoryIndicator { get; private set; }
        public string BootloaderId { get; private set; }

        public Version BootloaderVersion { get; private set; }

        public byte[] RawResponse { get; private set; }

        private PicQueryResponse()
        {
        }

        /// <summary>
        /// Bytes 0 and 1 are not parsed. The 32-bit fields use host byte order through
        /// BitConverter.
        /// </summary>
        public static PicQueryResponse Parse(byte[] buffer)
        {
            if (buffer == null)
            {
                // No data received in time
                throw new ArgumentNullException("buffer");
            }
            // 27 bytes are needed because the last field read, the bootloader version, sits at
            // indexes 25 and 26.
            if (buffer.Length < 27)
            {
                // Wrong size
                throw new ArgumentException("Invalid query response", "buffer");
            }

            // The four Int32 fields cover bytes 5-8, 9-12, 14-17 and 18-21. BootloaderVersion
            // subtracts the ASCII code of '0', so bytes '1' and '2' give 1.2. A byte below 48
            // gives a negative part, and the Version constructor throws
            // ArgumentOutOfRangeException.
            var queryResponse = new PicQueryResponse
                {
                    /*
                            - / = <Mem address> = <Block size> = 0x10      // 2^(var/k) --> 2^(16/8) = 256
                            - X = <Address Bytes> = <Bytes per address> = 0x08
                            - 0 = <Memory Type> = <Memory You are using the bootloader Memory for device/ Flash>, 0x00
                            - 1 = <starting address of program memory (24 bit)> 0x0000, 0x0000, 0x0000,
                            - E = <Length of program memory (24 bit)> 128   // using rs232.c library
                            - 2 = <Memory Type> 02
                            - 1 = <Address of CONFIG REGISTERS> 300 700 F8
                            - 7 = <Length of CONFIG REGISTERS> 0C
                            - F = <End-of-memory indicator>   0A
                            - F = Bootloader Name indicator  0041 0055
                            - B = <Bootloader HW Version>
                            - B = <Bootloader SW Version>
                            - >NULL
            */

                    BlockSize = buffer[2],
                    BytesPerAddress = buffer[3],
                    FirmwareMemType = buffer[4],
                    PicFirmwareAddress = BitConverter.ToInt32(buffer, 5),
                    PicFirmwareLength = BitConverter.ToInt32(buffer, 9),
                    ConfigurationMemType = buffer[13],
                    ConfigurationAddress = BitConverter.ToInt32(buffer, 14),
                    ConfigurationLength = BitConverter.ToInt32(buffer, 18),
                    EndOfMemoryIndicator = buffer[22],
                    BootloaderId = Encoding.ASCII.GetString(buffer, 23, 2),
                    BootloaderVersion = new Version(buffer[25] - 48, buffer[26] - 48),

                    RawResponse = buffer,
                };

            return queryResponse;
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return string.Format("BlockSize: {0}, BytesPerAddress: {1}, FirmwareMemType: {2}, PicFirmwareAddress: {3}, PicFirmwareLength: {4}, ConfigurationMemType: {5}, ConfigurationAddress: {6}, ConfigurationLength: {7}, EndOfMemoryIndicator: {8}, BootloaderId: {9}, BootloaderVersion: {10}", BlockSize, BytesPerAddress, FirmwareMemType, PicFirmwareAddress, PicFirmwareLength, ConfigurationMemType, ConfigurationAddress, ConfigurationLength, EndOfMemoryIndicator, BootloaderId, BootloaderVersion);
        }
    }
}
