/*
 * Reads the version embedded in firmware image or update bytes by passing them to
 * ImgFileLoader.ImgUpdateData. The two byte-array methods behave the same: null input throws
 * ArgumentNullException, and any failure while parsing gives null instead of an exception. The
 * filename overload reads the whole file and hands the bytes to the update overload.
 */
namespace Syvonor.CPD
{
    using Syvonor.CPD.Helpers;
    using System;
    using System.IO;

    /// <summary>
    /// Interprets the content of firmware files (*.img or *.upd), and determines the version number embedded
    /// in the file.
    /// </summary>
    public static class FirmwareHelpers
    {
        public static Version VerifyGetUpdateVersion(byte[] updContent)
        {
            if (updContent == null)
                throw new ArgumentNullException(nameof(updContent));

            // Every exception from parsing, including malformed content, becomes a null result, so
            // callers must check for null.
            try
            {
                var imageInfo = ImgFileLoader.ImgUpdateData(updContent);
                return imageInfo.Version;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static Version VerifyGetUpdateVersionFromImg(byte[] imgContent)
        {
            if (imgContent == null)
                throw new ArgumentNullException(nameof(imgContent));

            try
            {
                var imageInfo = ImgFileLoader.ImgUpdateData(imgContent);
                return imageInfo.Version;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static Version VerifyGetUpdateVersion(string updFilename)
        {
            if (updFilename == null)
                throw new ArgumentNullException(nameof(updFilename));

            // ReadAllBytes runs outside any try, so a missing or unreadable file throws instead of
            // returning null.
            return VerifyGetUpdateVersion(File.ReadAllBytes(updFilename));
        }
    }
}
