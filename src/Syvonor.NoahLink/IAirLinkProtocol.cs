using Syvonor.CPD;
using Syvonor.Core.Device;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.NoahLink
{
    /// <summary>
    /// Protocol layer that talks to the dongle directly. Unlike IAirLink, none of the getters here
    /// take a forceReload flag.
    /// </summary>
    public interface IAirLinkProtocol
    {
        /// <summary>
        /// Kommunikationsdevice des Airlinks
        /// </summary>
        IDevice Device { get; }

        /// <summary>
        /// NRF Firmware Version des Airlinks auslesen
        /// </summary>
        /// <param name="cancellationToken">Abbruchtoken</param>
        /// <returns>NRF Firmware Version des Airlinks</returns>
        Task<System.Version> GetNrfVersionAsync(CancellationToken cancellationToken);

        /// <summary>
        /// The airLink1 flag selects which version query applies to the connected model.
        /// </summary>
        Task<System.Version> GetNrfVersionAsync(bool airLink1, CancellationToken cancellationToken);

        /// <summary>
        /// PIC Hardware Version des Airlinks auslesen
        /// </summary>
        /// <param name="cancellationToken">Abbruchtoken</param>
        /// <returns>NRF Hardware Version des Airlinks</returns>
        Task<int> GetHardwareVersionAsync(CancellationToken cancellationToken);

        /// <summary>
        /// PIC Firmware Version des Airlinks auslesen
        /// </summary>
        /// <param name="cancellationToken">Abbruchtoken</param>
        /// <returns>NRF Firmware Version des Airlinks</returns>
        Task<PicVersionInfo> GetPicFirmwareInfoAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Seriennummer auslesen
        /// </summary>
        /// <param name="cancellationToken">Abbruchtoken</param>
        /// <returns>Seriennummer</returns>
        Task<string> GetPicSerialNumberAsync(CancellationToken cancellationToken);

        /// <summary>
        /// NRF-Chip soft-resetten.
        /// </summary>
        /// <param name="withShortTimeout">Temporäres ReadTimeout von 100ms auf Blockbasis einstellen.</param>
        Task SafeRebootAsync(bool withShortTimeout, CancellationToken cancellationToken);

        /// <summary>
        /// NRF-Chip soft-resetten, aber soft-reset erzwingen, auch wenn der NRF-Chip veraltet ist.
        /// </summary>
        /// <param name="withShortTimeout">Temporäres ReadTimeout von 100ms auf Blockbasis einstellen.</param>
        Task SafeSoftRebootAsync(bool withShortTimeout, CancellationToken cancellationToken);

        /// <summary>
        /// NRF-Chip soft-resetten, ohne Verion vom NRF-Chip zu holen.
        /// </summary>
        Task DirectRebootAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Airlink-Befehl senden
        /// </summary>
        /// <param name="cancellationToken">Abbruchtoken</param>
        /// <param name="data">Command</param>
        Task SendAirLinkCommandAsync(byte[] data, CancellationToken cancellationToken);

        /// <summary>
        /// Letzten von Airlink empfangenen Block auslesen
        /// </summary>
        /// <returns>Gelesene Buffer-Daten</returns>
        byte[] AirLinkReadBuffer();

        /// <summary>
        /// Empfangspuffer des Airlinks vollständig auslesen
        /// </summary>
        void AirLinkFlushBuffer();

        /// <summary>
        /// Empfangspuffer des Airlinks vollständig auslesen
        /// </summary>
        /// <returns>Gelesene Buffer-Daten</returns>
        byte[] AirLinkFlushReadBuffer();

        /// <summary>
        /// Same flash read as IAirLink.ReadFlashAsync: length bytes starting at a 16-bit address.
        /// </summary>
        Task<byte[]> ReadFlashAsync(ushort address, int length, CancellationToken cancellationToken);
        /// <summary>
        /// A null side is passed as null, so one LED can be addressed on its own.
        /// </summary>
        Task SetLedsAsync(LedPattern? left, LedPattern? right, CancellationToken cancellationToken);
    }
}
