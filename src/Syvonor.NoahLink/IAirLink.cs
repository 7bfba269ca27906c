using Syvonor.CPD;
using Syvonor.Core.Device;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.NoahLink
{
    /// <summary>
    /// Device-level view of the dongle. The version and serial getters take forceReload; when it is
    /// false, a cached value may be returned instead of querying the device.
    /// </summary>
    public interface IAirLink
    {
        /// <summary>
        /// Kommunikationsdevice des Airlinks
        /// </summary>
        IDevice Device { get; }

        /// <summary>
        /// Tells whether the connected dongle is treated as a supported model.
        /// </summary>
        bool IsCompatibleAirLink { get; }

        /// <summary>
        /// NRF Firmware Version des Airlinks auslesen
        /// </summary>
        /// <param name="cancellationToken">Abbruchtoken</param>
        /// <param name="forceReload">Die Firmware Version immer neu vom Gerät holen und im Cache aktualisieren</param>
        /// <returns>NRF Firmware Version des Airlinks</returns>
        Task<System.Version> GetNrfVersionAsync(CancellationToken cancellationToken, bool forceReload = false);

        /// <summary>
        /// PIC Hardware Version des Airlinks auslesen
        /// </summary>
        /// <param name="cancellationToken">Abbruchtoken</param>
        /// <param name="forceReload">Die Hardware Version immer neu vom Gerät holen und im Cache aktualisieren</param>
        /// <returns>NRF Hardware Version des Airlinks</returns>
        Task<int> GetHardwareVersionAsync(CancellationToken cancellationToken, bool forceReload = false);

        /// <summary>
        /// PIC Firmware Version des Airlinks auslesen
        /// </summary>
        /// <param name="cancellationToken">Abbruchtoken</param>
        /// <param name="forceReload">Die Firmware Version immer neu vom Gerät holen und im Cache aktualisieren</param>
        /// <returns>NRF Firmware Version des Airlinks</returns>
        Task<PicVersionInfo> GetFirmwareVersionAsync(CancellationToken cancellationToken, bool forceReload = false);

        /// <summary>
        /// Seriennummer auslesen
        /// </summary>
        /// <param name="cancellationToken">Abbruchtoken</param>
        /// <param name="forceReload">Die Seriennummer immer neu vom Gerät holen und im Cache aktualisieren</param>
        /// <returns>Seriennummer</returns>
        Task<string> GetPicSerialNumberAsync(CancellationToken cancellationToken, bool forceReload = false);

        /// <summary>
        /// NRF-Chip soft-resetten.
        /// </summary>
        Task RebootAsync(CancellationToken cancellationToken);

        /// <summary>
        /// NRF-Chip soft-resetten, aber soft-reset erzwingen, auch wenn der NRF-Chip veraltet ist.
        /// </summary>
        Task SoftRebootAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Airlink-Befehl senden
        /// </summary>
        /// <param name="cancellationToken">Abbruchtoken</param>
        /// <param name="data">Command</param>
        Task SendAirLinkCommandAsync(CancellationToken cancellationToken, params byte[] data);

        /// <summary>
        /// Letzten von Airlink empfangenen Block auslesen
        /// </summary>
        /// <returns>Gelesene Buffer-Daten</returns>
        byte[] AirLinkReadBuffer();

        /// <summary>
        /// Empfangspuffer des Airlinks vollständig auslesen
        /// </summary>
        /// <returns>Gelesene Buffer-Daten</returns>
        byte[] AirLinkReadFlushBuffer();

        /// <summary>
        /// Reads readLength bytes of flash starting at address. The address is a ushort, so it
        /// covers 0 to 65535.
        /// </summary>
        Task<byte[]> ReadFlashAsync(ushort address, int readLength, CancellationToken cancellationToken);

        /// <summary>
        /// A null side is passed as null rather than as a pattern, so callers can address one LED
        /// and leave the other out.
        /// </summary>
        Task SetLedsAsync(LedPattern? left, LedPattern? right, CancellationToken cancellationToken);
    }
}
