using System;
using Syvonor.ATT;
using Syvonor.Core.Domain;
using Syvonor.Domain;
using Syvonor.GATT.Server;

namespace Syvonor.GATT.Domain
{
  /// <summary>
  /// Available characteristic properties
  /// </summary>
  [Flags]
  public enum CharProperties : byte
  {
    /// <summary>
    /// No properties
    /// </summary>
    None = 0,

    /// <summary>
    /// If set, permits broadcasts of the Characteristic Value using Server Characteristic Configuration Descriptor.
    /// </summary>
    Broadcast = 0x01,
    
    /// <summary>
    /// If set, permits reads of the Characteristic Value.
    /// </summary>
    Read = 0x02,

    /// <summary>
    /// If set, permits writes of the Characteristic Value without a response.
    /// </summary>
    WriteWithoutResponse = 0x04,

    /// <summary>
    /// If set, permits writes of the Characteristic Value with response.
    /// </summary>
    Write = 0x08,

    /// <summary>
    /// If set, permits notifications of the Characteristic Value.
    /// </summary>
    Notify = 0x10,

    /// <summary>
    /// If set, permits indications of the Characteristic Value.
    /// </summary>
    Indicate = 0x20,

    /// <summary>
    /// If set, permits writes of the Characteristic Value using signed writes.
    /// </summary>
    AuthenticatedSignedWrites = 0x40,

    /// <summary>
    /// If set, additional characteristic properties are defined in the Characteristic Extended Properties Descriptor.
    /// </summary>
    ExtendedProperties = 0x80

  }

  /// <summary>
  /// Extended characteristic properties
  /// </summary>
  [Flags]
  public enum CharacteristicExtendedProperties : ushort
  {
    /// <summary>
    /// Default
    /// </summary>
    None = 0x00,

    /// <summary>
    /// Enables the reliable writing of multiple characteristic values
    /// </summary>
    ReliableWrite = 0x01,

    /// <summary>
        /// If set, permits writes to the characteristic descriptor.
    /// </summary>
    WritableAuxiliaries = 0x02
  }

}
