using JetBrains.Annotations;
using Syvonor.ATT;
using Syvonor.Core.Domain;
using Syvonor.GATT.Domain;

namespace Syvonor.GATT.Server
{
  /// <summary>
  /// Call back interface for accessing default GATT response data such as characteristic or descriptor values
  /// </summary>
  public interface IAttributeAccess
  {
    /// <summary>
    /// Called when [characteristic read request]
    /// </summary>
    /// <param name="connHandle">The connection handle.</param>
    /// <param name="characteristic">The characteristic.</param>
    /// <param name="value">The value.</param>
    /// <returns>The ATT error code of the operation.</returns>
    AttErrorCode ReadCharacteristic(ConnectionHandle connHandle, ICharacteristic characteristic, [CanBeNull] out byte[] value);

    /// <summary>
    /// Called when [descriptor read request]
    /// </summary>
    /// <param name="connHandle">The connection handle.</param>
    /// <param name="descriptor">The descriptor.</param>
    /// <param name="value">The value.</param>
    /// <returns>The ATT error code of the operation.</returns>
    AttErrorCode ReadDescriptor(ConnectionHandle connHandle, IDescriptor descriptor, [CanBeNull] out byte[] value);

    /// <summary>
    /// Called when [characteristic write request].
    /// </summary>
    /// <param name="connHandle">The connection handle.</param>
    /// <param name="characteristic">The characteristic.</param>
    /// <param name="value">The value.</param>
    /// <param name="prepareWrite">if set to <c>true</c> [prepare write].</param>
    /// <returns>The ATT error code of the operation.</returns>
    AttErrorCode WriteCharacteristic(ConnectionHandle connHandle, ICharacteristic characteristic, [CanBeNull] byte[] value, bool prepareWrite);

    /// <summary>
    /// Called when [descriptor write request].
    /// </summary>
    /// <param name="connHandle">The connection handle.</param>
    /// <param name="descriptor">The descriptor.</param>
    /// <param name="value">The value.</param>
    /// <param name="prepareWrite">if set to <c>true</c> [prepare write].</param>
    /// <returns>The ATT error code of the operation.</returns>
    AttErrorCode WriteDescriptor(ConnectionHandle connHandle, IDescriptor descriptor, byte[] value,
      bool prepareWrite);

    /// <summary>
    /// Called when [client writes update to CCCD]
    /// </summary>
    /// <param name="connHandle">The connection handle.</param>
    /// <param name="characteristic">The characteristic.</param>
    /// <param name="opt">The opt.</param>
    /// <returns>The ATT error code of the operation.</returns>
    AttErrorCode Subscribe(ConnectionHandle connHandle, ICharacteristic characteristic, SubscribeOptions opt);

    /// <summary>
    /// Indications the confirmed.
    /// </summary>
    /// <param name="connectionHandle">The connection handle.</param>
    void IndicationConfirmed(ConnectionHandle connectionHandle);

    /// <summary>
    /// Notifications the sent.
    /// </summary>
    /// <param name="connectionHandle">The connection handle.</param>
    void NotificationSent(ConnectionHandle connectionHandle);

    /// <summary>
    /// Reads the client supported features.
    /// </summary>
    /// <param name="connHandle">The connection handle.</param>
    /// <param name="opt">The opt.</param>
    void ReadClientSupportedFeatures(ConnectionHandle connHandle, out ClientSupportedFeaturesOptions opt);
    /// <summary>
    /// Writes the client supported features.
    /// </summary>
    /// <param name="connHandle">The connection handle.</param>
    /// <param name="opt">The opt.</param>
    void WriteClientSupportedFeatures(ConnectionHandle connHandle, ClientSupportedFeaturesOptions opt);

    
    /// <summary>
    /// Reads the service changed subscription status.
    /// </summary>
    /// <param name="connHandle">The connection handle.</param>
    /// <param name="enable">if set to <c>true</c> enable.</param>
    void ReadServiceChangedSubscription(ConnectionHandle connHandle, out bool enable);

    /// <summary>
    /// Writes the service changed subscription.
    /// </summary>
    /// <param name="connHandle">The connection handle.</param>
    /// <param name="enable">if set to <c>true</c> enable.</param>
    void WriteServiceChangedSubscription(ConnectionHandle connHandle, bool enable);

    /// <summary>
    /// Called when [service changed indication confirmed].
    /// </summary>
    /// <param name="connectionHandle">The connection handle.</param>
    void ServiceChangedIndicationConfirmed(ConnectionHandle connectionHandle);
  

    /// <summary>
    /// Sends the service changed indication.
    /// </summary>
    /// <param name="serviceChangedCharacteristic">The service changed characteristic.</param>
    void ServiceChanged(ICharacteristic serviceChangedCharacteristic);

    /// <summary>
    /// Reads the client change aware.
    /// </summary>
    /// <param name="connHandle">The connection handle.</param>
    /// <param name="opt">The opt.</param>
    void ReadClientChangeAware(ConnectionHandle connHandle, out ClientChangeAwareOptions opt);
    /// <summary>
    /// Writes the client change aware.
    /// </summary>
    /// <param name="connHandle">The connection handle.</param>
    /// <param name="opt">The opt.</param>
    void WriteClientChangeAware(ConnectionHandle connHandle, ClientChangeAwareOptions opt);

    /// <summary>
    /// Reads the database hash.
    /// </summary>
    /// <param name="connHandle">The connection handle.</param>
    /// <param name="hash">The hash.</param>
    void ReadDatabaseHash(ConnectionHandle connHandle, out DatabaseHash hash);

    /// <summary>
    /// Writes the database hash.
    /// </summary>
    /// <param name="connHandle">The connection handle.</param>
    /// <param name="hash">The hash.</param>
    void WriteDatabaseHash(ConnectionHandle connHandle, DatabaseHash hash);

    /// <summary>
    /// Databases the hash changed.
    /// </summary>
    /// <param name="hash">The hash.</param>
    void DatabaseHashChanged(DatabaseHash hash);
  }
}
