/*
 * Maps subclasses of BaseDataType to DataFieldType values, and DataFieldType values to display
 * names, using two lookup tables built once in the static constructor. The public methods read
 * these tables and never change them. The class-type methods check their argument before the
 * lookup. MapClassTypeToString chains the two lookups, and the generic overload forwards to the
 * Type-based method, so every path ends in the same checks and tables.
 */
using System;
using System.Collections.Generic;
using Syvonor.Core;
using Syvonor.Domain.DataTypes;

namespace Syvonor.Domain
{
    /// <summary>
    /// A utility class for mapping <see cref="DataFieldType"/> values to
    /// display names as well as for mapping <see cref="BaseDataType"/>
    /// classes to <see cref="DataFieldType"/> enumeration values.
    /// </summary>
    public static class DataFieldTypeMapper
    {
        /// <summary>
        /// This text serves twice: as the name stored for DataFieldType.Unknown, and as the
        /// fallback for any value missing from the name table. Unknown and unmapped values
        /// therefore read the same to a caller.
        /// </summary>
        public const string UnknownDataFieldName = "<Unknown Data Field>";

        /// <summary>
        /// Holds the display name for each DataFieldType value. It is filled in the static
        /// constructor and only read after that.
        /// </summary>
        private static readonly Dictionary<DataFieldType, string>
            TypeToString;

        /// <summary>
        /// Keys are compared by exact Type, so a class derived from a listed class does not match
        /// its parent's entry. Such a class has to be added here itself, or it maps to
        /// DataFieldType.Unknown.
        /// </summary>
        private static readonly Dictionary<Type, DataFieldType>
            DataClassToDataFieldType;

        /// <summary>
        /// Runs once, before the first use of the class. The collection initializer calls Add for
        /// each entry, so listing the same class twice throws during initialization, and the whole
        /// class then becomes unusable.
        /// </summary>
        static DataFieldTypeMapper()
        {
            // Initialize the data class to DataFieldType mapping
            DataClassToDataFieldType = new Dictionary<Type, DataFieldType>
            {
                { typeof(FlagsDataType),                       DataFieldType.Flags                       },
                { typeof(ManufacturerSpecificDataType),        DataFieldType.ManufacturerSpecificData    },
                { typeof(ShortenedLocalNameDataType),          DataFieldType.ShortenedLocalName          },
                { typeof(CompleteLocalNameDataType),           DataFieldType.CompleteLocalName           },
                { typeof(CompleteUuid16DataType),              DataFieldType.CompleteUuid16              },
                { typeof(CompleteUuid32DataType),              DataFieldType.CompleteUuid32              },
                { typeof(CompleteUuid128DataType),             DataFieldType.CompleteUuid128             },
                { typeof(IncompleteUuid16DataType),            DataFieldType.IncompleteUuid16            },
                { typeof(IncompleteUuid32DataType),            DataFieldType.IncompleteUuid32            },
                { typeof(IncompleteUuid128DataType),           DataFieldType.IncompleteUuid128           },
                { typeof(TxPowerLevelDataType),                DataFieldType.TxPowerLevel                },
                { typeof(SlaveConnectionIntervalRangeDataType),DataFieldType.SlaveConnectionInterval     },
                { typeof(AppearanceDataType),                  DataFieldType.Appearance                  },
                { typeof(LeSupportedFeaturesDataType),         DataFieldType.LESupportedFeatures         },
                { typeof(AdvertisingIntervalDataType),         DataFieldType.AdvertisingInterval         },
                { typeof(LeRoleDataType),                      DataFieldType.LERole                      },
                { typeof(LeDeviceAddressDataType),             DataFieldType.LEBTDeviceAddress           },
                { typeof(PublicTargetAddressDataType),         DataFieldType.PublicTargetAddress         },
                { typeof(RandomTargetAddressDataType),         DataFieldType.RandomTargetAddress         },
                { typeof(ServiceData16DataType),               DataFieldType.ServiceDataUuid16           },
                { typeof(ServiceData32DataType),               DataFieldType.ServiceDataUuid32           },
                { typeof(ServiceData128DataType),              DataFieldType.ServiceDataUuid128          },
                { typeof(ServiceSolicitation16DataType),       DataFieldType.ServiceSolicitationUuid16   },
                { typeof(ServiceSolicitation32DataType),       DataFieldType.ServiceSolicitationUuid32   },
                { typeof(ServiceSolicitation128DataType),      DataFieldType.ServiceSolicitationUuid128  },
                { typeof(DeviceClassDataType),                 DataFieldType.DeviceClass                 },
                { typeof(SimplePairingHashC192DataType),       DataFieldType.SimplePairingHashC192       },
                { typeof(SimplePairingRandomizerR192DataType), DataFieldType.SimplePairingRandomizerR192 },
                { typeof(SecurityManagerTkDataType),           DataFieldType.SecurityManagerTk           },
                { typeof(SecurityManagerOobFlagsDataType),     DataFieldType.SecurityManagerOobFlags     },
                { typeof(SimplePairingHashC256DataType),       DataFieldType.SimplePairingHashC256       },
                { typeof(SimplePairingRandomizerR256DataType), DataFieldType.SimplePairingRandomizerR256 },
                { typeof(LeSecureConnectionsConfirmationValueDataType),DataFieldType.LESecureConnectionsConfirmationValue},
                { typeof(LeSecureConnectionsRandomValueDataType),      DataFieldType.LESecureConnectionsRandomValue      },
                { typeof(UriDataType),                               DataFieldType.Uri },
                { typeof(IndoorPositioningDataType),                 DataFieldType.IndoorPositioning },
                { typeof(TransportDiscoveryDataDataType),            DataFieldType.TransportDiscoveryData },
                { typeof(ChannelMapUpdateIndicationDataType),        DataFieldType.ChannelMapUpdateIndication },
                { typeof(PbAdvDataType),                             DataFieldType.PbAdv },
                { typeof(MeshMessageDataType),                       DataFieldType.MeshMessage },
                { typeof(MeshBeaconDataType),                        DataFieldType.MeshBeacon },
                { typeof(BIGInfoDataType),                           DataFieldType.BIGInfo },
                { typeof(BroadcastCodeDataType),                     DataFieldType.BroadcastCode },
                { typeof(ResolvableSetIdentifierDataType),           DataFieldType.ResolvableSetIdentifier },
                { typeof(BroadcastNameDataType),                     DataFieldType.BroadcastName },
                { typeof(EncryptedAdvertisingDataDataType),          DataFieldType.EncryptedAdvertisingData },
                { typeof(PeriodicAdvertisingResponseTimingInfoDataType), DataFieldType.PeriodicAdvertisingResponseTimingInfo },
                { typeof(ThreeDInformationDataType),                 DataFieldType.ThreeDInformation },
                { typeof(UnknownDataType),                           DataFieldType.Unknown },
                { typeof(RawAdvertisingDataDataType),                DataFieldType.RawAdvertisingData }
            };

            // Various fields have acronyms containing letter capitalization, so we cannot
            // rely simply on the named value itself being the display name
            TypeToString = DictionaryHelpers.CreateDictionaryFromEnum<DataFieldType>(
                s => s.Replace("Uuid", "UUID-"));
            // Replaces whatever name was generated from the enum member Unknown with the shared
            // constant. The indexer adds the entry if it is missing or overwrites it if it exists.
            TypeToString[DataFieldType.Unknown] = UnknownDataFieldName;
        }

        /// <summary>
        /// Maps a <see cref="DataFieldType"/> enumeration value to its
        /// display name.
        /// </summary>
        /// <param name="dataType">The enumeration value to map</param>
        /// <returns>The display name, or <see cref="UnknownDataFieldName"/> if
        /// the enumeration value is not recognized.
        /// </returns>
        public static string MapDataTypeToString(DataFieldType dataType)
        {
            string typeName;
            // A value with no entry in the table falls through to the fallback instead of
            // throwing. An integer cast to DataFieldType that matches no member is one such value.
            if (TypeToString.TryGetValue(dataType, out typeName))
            {
                return typeName;
            }
            else
            {
                return UnknownDataFieldName;
            }
        }

        /// <summary>
        /// Maps a type referring to a class inheriting from
        /// <see cref="BaseDataType"/> to the corresponding
        /// <see cref="DataFieldType"/> enumeration value.
        /// </summary>
        /// <param name="classType">The class type</param>
        /// <returns>The <see cref="DataFieldType"/> value, or
        /// <see cref="DataFieldType.Unknown"/> if the class type wasn't recognized.</returns>
        public static DataFieldType MapClassTypeToDataFieldType(Type classType)
        {
            // The null check comes first so that the IsSubclassOf call below never runs on a null
            // reference.
            if (classType == null)
            {
                throw new ArgumentNullException(nameof(classType));
            }

            // IsSubclassOf returns false when the type is BaseDataType itself, so passing
            // typeof(BaseDataType) throws here. Only strict subclasses get past this check.
            if (!classType.IsSubclassOf(typeof(BaseDataType)))
            {
                throw new ArgumentException(
                    $"classType '{classType.Name}' is not a sub-class of BaseDataType");
            }

            DataFieldType dataType;
            // A valid subclass that has no entry in the table is not an error. It returns
            // DataFieldType.Unknown, which callers must be ready to handle.
            if (DataClassToDataFieldType.TryGetValue(classType, out dataType))
            {
                return dataType;
            }
            return DataFieldType.Unknown;
        }

        /// <summary>
        /// Any exception from the argument checks propagates to the caller unchanged. An unlisted
        /// subclass resolves to DataFieldType.Unknown and then to UnknownDataFieldName, because of
        /// the override in the static constructor.
        /// </summary>
        public static string MapClassTypeToString(Type classType)
        {
            return MapDataTypeToString(MapClassTypeToDataFieldType(classType));
        }

        /// <summary>
        /// The constraint rejects non-BaseDataType types at compile time. T = BaseDataType still
        /// compiles but throws ArgumentException at run time, because a type is not a subclass of
        /// itself.
        /// </summary>
        public static DataFieldType MapClassTypeToDataFieldType<T>()
            where T : BaseDataType
        {
            return MapClassTypeToDataFieldType(typeof(T));
        }
    }
}
