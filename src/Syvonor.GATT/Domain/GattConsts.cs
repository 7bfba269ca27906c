using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Syvonor.Domain;

namespace Syvonor.GATT.Domain {
    public static class GattConsts {
        private static readonly Dictionary<string, Uuid> NameToGattUuid;
        private static readonly Dictionary<Uuid, string> GattUuidToName;

        static GattConsts() {
            GattUuidToName = new Dictionary<Uuid, string> {
                {Uuids.GenericAccessProfileUuid, "GAP Service"},
                {Uuids.GenericAttributeProfileUuid, "GATT Service"},
                {Uuids.PrimaryServiceUuid, "Primary Service"},
                {Uuids.SecondaryServiceUuid, "Secondary Service"},
                {Uuids.IncludeServiceUuid, "Included Service"},
                {Uuids.CharacteristicUuid, "Characteristic"},
                {Uuids.CharacteristicExtendedPropertiesUuid, "Characteristic Extended Properties"},
                {Uuids.CharacteristicUserDescriptionUuid, "Characteristic User Description"},
                {Uuids.CccdUuid, "CCCD"},
                {Uuids.ServerCharacteristicConfigurationUuid, "SCCD"},
                {Uuids.CharacteristicFormatUuid, "Characteristic Format"},
                {Uuids.CharacteristicAggregateFormatUuid, "Characteristic Aggregate Format"},
                {Uuids.DeviceNameUuid, "GAP: Device Name"},
                {Uuids.AppearanceUuid, "GAP: Appearance"},
                {Uuids.PeripheralPrivacyFlagUuid, "GAP: Peripheral Privacy Flag"},
                {Uuids.ReconnectionAddressUuid, "Reconnection Address"},
                {Uuids.PeripheralPreferredConnectionParametersUuid, "GAP: Peripheral Preferred Connection Parameters"},
                {Uuids.ServiceChangedUuid, "Service Changed"},
                {Uuids.ServerSupportedFeaturesUuid, "Server Supported Features"},
                {Uuids.ClientSupportedFeaturesUuid, "Client Supported Features"},
                {Uuids.DatabaseHashUuid, "Database Hash"},

                {Uuids.DevInfoServiceUuid, "DEVINFO Service"},
                {Uuids.DevInfoModelNumberUuid, "Model Number"},
                {Uuids.DevInfoSerialNumberUuid, "Serial Number"},
                {Uuids.DevInfoManufacturerNameUuid, "Manufacturer Name"},
                {Uuids.FirmwareRevisionStringUuid, "Firmware Revision String"},
                {Uuids.HardwareRevisionStringUuid, "Hardware Revision String"},
                {Uuids.SoftwareRevisionStringUuid, "Software Revision String"},
                {Uuids.DevInfoSystemIdUuid, "System Id"},
                {Uuids.DevInfoRegulatoryCertificationListUuid, "Regulatory Certification Data List"},
                {Uuids.PnPIdUuid, "PnP ID"},

                {Uuids.CurrentTimeServiceUuid, "Current Time Service"},
                {Uuids.LocalTimeInfoUuid, "Local Time Information"},
                {Uuids.CurrentTimeUuid, "Current Time"},

                {Uuids.ScanParametersServiceUuid, "Scan Parameters Service"},
                {Uuids.ScanRefreshUuid, "Scan Refresh"},
                {Uuids.ScanIntervalWindowUuid, "Scan Interval"},

                {Uuids.BondManagementServiceUuid, "Bond Management Service"},
                {Uuids.BondManagementControlPointUuid, "Bond Management Control Point"},
                {Uuids.BondManagementFeaturesUuid, "Bond Management Features"},

                {Uuids.CentralAddressResolutionUuid, "Central Address Resolution"},

                {Uuids.BatteryServiceUuid, "Battery Service"},
                {Uuids.BatteryLevelUuid, "Battery Level"},

                {Uuids.ImmediateAlertServiceUuid, "Immediate Alert Service"},
                {Uuids.AlertLevelUuid, "Alert Level"},

                {Uuids.HealthThermometerServiceUuid, "Health Thermometer Service"},
                {Uuids.TemperatureMeasurementUuid, "Temperature Measurement"},

                {Uuids.HeartRateUuid, "Heart Rate"},
                {Uuids.HeartRateMeasurement, "Heart Rate Measurement"},
                {Uuids.HeartRateBodySensorLocation, "Heart Rate Body Sensor Location"},
                {Uuids.HeartRateControlPointUuid, "Heart Rate Control Point"},
                {Uuids.HeartRateMax, "Heart Rate Max"},

                // nordic: https://github.com/NordicSemiconductor/Nordic-nRF5-SDK-for-Android/blob/master/lib/ble/src/main/java/no/nordicsemi/android/ble/common/profile/led/LedManager.java
                {new Uuid128("00001523-1212-EFDE-1523-785FEABCD123"), "Nordic Blinky Service"},
                {new Uuid128("00001524-1212-EFDE-1523-785FEABCD123"), "Nordic Blinky BUTTON"},
                {new Uuid128("00001525-1212-EFDE-1523-785FEABCD123"), "Nordic Blinky LED"},

                {Uuids.AshaServiceUuid, "Audio Streaming for Hearing Aids (ASHA)"},
                {Uuids.AshaReadOnlyPropertiesUuid, "ReadOnlyProperties"},
                {Uuids.AshaAudioControlPointUuid, "AudioControlPoint"},
                {Uuids.AshaAudioStatusUuid, "AudioStatus"},
                {Uuids.AshaVolumeUuid, "Volume"},
                {Uuids.AshaLePsmUuid, "LE PSM"},

                // https://www.bluetooth.com/xml-viewer/?src=https://www.bluetooth.com/wp-content/uploads/Sitecore-Media-Library/Gatt/Xml/Characteristics/org.bluetooth.characteristic.es_configuration.xml
                {new Uuid16(0x290B), "Environmental Sensing Configuration"}, {new Uuid16(0x290C), "Environmental Sensing Measurement"}, {new Uuid16(0x290D), "Environmental Sensing Trigger Setting"},
                {new Uuid16(0x2907), "External Report Reference"}, {new Uuid16(0x2909), "Number of Digitals"}, {new Uuid16(0x2908), "Report Reference"},
                {new Uuid16(0x290E), "Time Trigger Setting"},
                {new Uuid16(0x2906), "Valid Range"},
                {new Uuid16(0x290A), "Value Trigger Setting"},

                // https://www.bluetooth.com/xml-viewer/?src=https://www.bluetooth.com/wp-content/uploads/Sitecore-Media-Library/Gatt/Xml/Services/org.bluetooth.service.alert_notification.xml
                {new Uuid16(0x1811), "Alert Notification Service"},
                {new Uuid16(0x1815), "Automation IO"},
                {new Uuid16(0x1810), "Blood Pressure"},
                {new Uuid16(0x181B), "Body Composition"},
                {new Uuid16(0x181F), "Continuous Glucose Monitoring"},
                {new Uuid16(0x1818), "Cycling Power"},
                {new Uuid16(0x1816), "Cycling Speed and Cadence"},
                {new Uuid16(0x181A), "Environmental Sensing"},
                {new Uuid16(0x1826), "Fitness Machine"},
                {new Uuid16(0x1808), "Glucose"},
                {new Uuid16(0x1823), "HTTP Proxy"},
                {new Uuid16(0x2A18), "Glucose Measurement"},
                {new Uuid16(0x2AB6), "URI"},
                {new Uuid16(0x2AB7), "HTTP Headers"},
                {new Uuid16(0x2AB9), "HTTP Entity Body"},
                {new Uuid16(0x2ABA), "HTTP Control Point"},
                {new Uuid16(0x2AB8), "HTTP Status Code"},
                {new Uuid16(0x2ABB), "HTTPS Security"},
                {new Uuid16(0x1812), "Human Interface Device"},
                {new Uuid16(0x2A4E), "Protocol Mode"},
                {new Uuid16(0x2A4D), "Report"},
                {new Uuid16(0x2A4B), "Report Map"},
                {new Uuid16(0x2A22), "Boot Keyboard Input Report"},
                {new Uuid16(0x2A32), "Boot Keyboard Output Report"},
                {new Uuid16(0x2A33), "Boot Mouse Input Report"},
                {new Uuid16(0x2A4A), "HID Information"},
                {new Uuid16(0x2A4C), "HID Control Point"},
                {new Uuid16(0x1821), "Indoor Positioning"},
                {new Uuid16(0x183A), "Insulin Delivery"},
                {new Uuid16(0x1820), "Internet Protocol Support Service"},
                {new Uuid16(0x1803), "Link Loss"},
                {new Uuid16(0x1819), "Location and Navigation"},
                {new Uuid16(0x1827), "Mesh Provisioning Service"},
                {new Uuid16(0x2ADB), "Mesh Provisioning Data In"},
                {new Uuid16(0x2ADC), "Mesh Provisioning Data Out"},
                {new Uuid16(0x1828), "Mesh Proxy Service"},
                {new Uuid16(0x2ADD), "Mesh Proxy Data In"},
                {new Uuid16(0x2ADE), "Mesh Proxy Data Out"},
                {new Uuid16(0x1807), "Next DST Change Service"},
                {new Uuid16(0x1825), "Object Transfer Service"},
                {new Uuid16(0x2ABD), "OTS Feature"},
                {new Uuid16(0x2ABE), "Object Name"},
                {new Uuid16(0x2ABF), "Object Type"},
                {new Uuid16(0x2AC0), "Object Size"},
                {new Uuid16(0x2AC1), "Object First-Created"},
                {new Uuid16(0x2AC2), "Object Last-Modified"},
                {new Uuid16(0x2AC3), "Object ID"},
                {new Uuid16(0x2AC4), "Object Properties"},
                {new Uuid16(0x2AC5), "Object Action Control Point"},
                {new Uuid16(0x2AC6), "Object List Control Point"},
                {new Uuid16(0x2AC7), "Object List Filter"},
                {new Uuid16(0x2AC8), "Object Changed"},
                {new Uuid16(0x180E), "Phone Alert Status Service"},
                {new Uuid16(0x1822), "Pulse Oximeter Service"},
                {new Uuid16(0x1829), "Reconnection Configuration"},
                {new Uuid16(0x2B1D), "RC Feature"},
                {new Uuid16(0x2B1E), "RC Settings"},
                {new Uuid16(0x2B1F), "Reconnection Configuration Control Point"},
                {new Uuid16(0x1806), "Reference Time Update Service"},
                {new Uuid16(0x1814), "Running Speed and Cadence"},
                {new Uuid16(0x2A53), "RSC Measurement"},
                {new Uuid16(0x2A54), "RSC Feature"},
                {new Uuid16(0x2A5D), "Sensor Location"},
                {new Uuid16(0x1824), "Transport Discovery"},
                {new Uuid16(0x2ABC), "TDS Control Point"},
                {new Uuid16(0x1804), "Tx Power"},
                {new Uuid16(0x2A07), "Tx Power Level"},
                {new Uuid16(0x181C), "User Data"},
                {new Uuid16(0x181D), "Weight Scale"},
                {new Uuid16(0xFEFE), "GN ReSound Service"},
                {new Uuid16(0xFEFF), "GN Netcom Service"}
            };
            NameToGattUuid = GattUuidToName.ToDictionary(kv => kv.Value, kv => kv.Key, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        ///     Checks if the UUID is a known GATT UUID
        /// </summary>
        /// <param name="uuid">(required) UUID to check</param>
        /// <returns>true if the UUID is a known GATT UUID, otherwise false</returns>
        public static bool IsKnownGattUuid([NotNull] Uuid uuid) {
            if (uuid == null)
                throw new ArgumentNullException(nameof(uuid));

            return GattUuidToName.ContainsKey(uuid);
        }

        /// <summary>
        ///     Returns a human-readable name for the provided GATT UUID, if it is known.  This method is the reverse of
        ///     GetUuidFromName.  The string returned by this method should be passed to GetUuidFromName.
        /// </summary>
        /// <param name="uuid">UUID for which to get a name</param>
        /// <returns>
        ///     a human-readable name for a known GATT UUID, otherwise returns the toString of the UUID argument if the UUID
        ///     is NOT a known one.
        /// </returns>
        [NotNull]
        public static string GetNameFromUuid([NotNull] Uuid uuid) {
            if (uuid == null)
                throw new ArgumentNullException(nameof(uuid));

            GattUuidToName.TryGetValue(uuid, out var name);
            return name ?? uuid.ToString();
        }

        [CanBeNull]
        public static string TryGetNameFromUuid([NotNull] Uuid uuid) {
            if (uuid == null)
                throw new ArgumentNullException(nameof(uuid));

            GattUuidToName.TryGetValue(uuid, out var name);
            return name;
        }

        /// <summary>
        ///     Returns a GATT UUID for a known human-readable name (for a GATT UUID). This is the reverse of GetNameFromUuid
        /// </summary>
        /// <param name="name">name to lookup. Expects the same named produced by GetNameFromUuid method.</param>
        /// <returns>
        ///     A GATT UUID for a known human-readable name, otherwise null
        /// </returns>
        [CanBeNull]
        public static Uuid GetUuidFromName([NotNull] string name) {
            if (name == null)
                throw new ArgumentNullException(nameof(name));

            NameToGattUuid.TryGetValue(name, out var uuid);
            return uuid;
        }

        /// <summary>
        ///     Gets a Dictionary of all known GATT UUIDs this class knows about, mapping the name returned from GetNameFromUuid to
        ///     the Uuid object itself.
        /// </summary>
        /// <returns>The Dictionary of defined UUIDs</returns>
        [NotNull]
        public static IDictionary<string, Uuid> GetKnownUuids() => new Dictionary<string, Uuid>(NameToGattUuid);

        #region Nested type: Uuids

        [GeneratedCode("Disable CA for entire class.", "This is to avoid CA2104 on all our public BUT immutable fields")]
        public static class Uuids {
            public static readonly Uuid16
                GenericAccessProfileUuid = new Uuid16(0x1800);

            public static readonly Uuid16
                GenericAttributeProfileUuid = new Uuid16(0x1801);

            public static readonly Uuid16
                PrimaryServiceUuid = new Uuid16(0x2800);

            public static readonly Uuid16
                SecondaryServiceUuid = new Uuid16(0x2801);

            public static readonly Uuid16
                IncludeServiceUuid = new Uuid16(0x2802);

            public static readonly Uuid16
                CharacteristicUuid = new Uuid16(0x2803);
            //CHARACTERISTIC DESCRIPTOR UUIDS
            // http://apprize.info/programming/bluetooth/9.html

            public static readonly Uuid16
                CharacteristicExtendedPropertiesUuid = new Uuid16(0x2900);

            public static readonly Uuid16
                CharacteristicUserDescriptionUuid = new Uuid16(0x2901);

            public static readonly Uuid16
                CccdUuid = new Uuid16(0x2902);

            public static readonly Uuid16
                ServerCharacteristicConfigurationUuid = new Uuid16(0x2903);

            public static readonly Uuid16
                CharacteristicFormatUuid = new Uuid16(0x2904);

            public static readonly Uuid16
                CharacteristicAggregateFormatUuid = new Uuid16(0x2905);
            // https://www.bluetooth.com/xml-viewer/?src=https://www.bluetooth.com/wp-content/uploads/Sitecore-Media-Library/Gatt/Xml/Characteristics/org.bluetooth.characteristic.gap.device_name.xml

            public static readonly Uuid16
                DeviceNameUuid = new Uuid16(0x2a00);

            // https://www.bluetooth.com/xml-viewer/?src=https://www.bluetooth.com/wp-content/uploads/Sitecore-Media-Library/Gatt/Xml/Characteristics/org.bluetooth.characteristic.gap.appearance.xml
            public static readonly Uuid16
                AppearanceUuid = new Uuid16(0x2a01);

            public static readonly Uuid16
                PeripheralPrivacyFlagUuid = new Uuid16(0x2a02);

            public static readonly Uuid16
                ReconnectionAddressUuid = new Uuid16(0x2a03);

            public static readonly Uuid16
                PeripheralPreferredConnectionParametersUuid = new Uuid16(0x2a04);

            // https://www.bluetooth.com/xml-viewer/?src=https://www.bluetooth.com/wp-content/uploads/Sitecore-Media-Library/Gatt/Xml/Characteristics/org.bluetooth.characteristic.gatt.service_changed.xml
            public static readonly Uuid16
                ServiceChangedUuid = new Uuid16(0x2a05);

            public static readonly Uuid16
                DatabaseHashUuid = new Uuid16(0x2b2a);

            public static readonly Uuid16
                ClientSupportedFeaturesUuid = new Uuid16(0x2b29);

            public static readonly Uuid16
                ServerSupportedFeaturesUuid = new Uuid16(0x2b3a);

            // https://www.bluetooth.com/xml-viewer/?src=https://www.bluetooth.com/wp-content/uploads/Sitecore-Media-Library/Gatt/Xml/Services/org.bluetooth.service.glucose.xml
            public static readonly Uuid16
                GlucoseUuid = new Uuid16(0x1808);

            // https://www.bluetooth.com/xml-viewer/?src=https://www.bluetooth.com/wp-content/uploads/Sitecore-Media-Library/Gatt/Xml/Characteristics/org.bluetooth.characteristic.glucose_measurement.xml
            public static readonly Uuid16
                GlucoseMeasurementUuid = new Uuid16(0x2a18);

            // https://www.bluetooth.com/xml-viewer/?src=https://www.bluetooth.com/wp-content/uploads/Sitecore-Media-Library/Gatt/Xml/Services/org.bluetooth.service.device_information.xml
            public static readonly Uuid16
                DevInfoServiceUuid = new Uuid16(0x180a);

            // https://www.bluetooth.com/xml-viewer/?src=https://www.bluetooth.com/wp-content/uploads/Sitecore-Media-Library/Gatt/Xml/Characteristics/org.bluetooth.characteristic.model_number_string.xml
            public static readonly Uuid16
                DevInfoModelNumberUuid = new Uuid16(0x2A24);

            // https://www.bluetooth.com/xml-viewer/?src=https://www.bluetooth.com/wp-content/uploads/Sitecore-Media-Library/Gatt/Xml/Characteristics/org.bluetooth.characteristic.serial_number_string.xml
            public static readonly Uuid16
                DevInfoSerialNumberUuid = new Uuid16(0x2A25);

            // https://www.bluetooth.com/xml-viewer/?src=https://www.bluetooth.com/wp-content/uploads/Sitecore-Media-Library/Gatt/Xml/Characteristics/org.bluetooth.characteristic.manufacturer_name_string.xml
            public static readonly Uuid16
                DevInfoManufacturerNameUuid = new Uuid16(0x2A29);

            // https://www.bluetooth.com/xml-viewer/?src=https://www.bluetooth.com/wp-content/uploads/Sitecore-Media-Library/Gatt/Xml/Characteristics/org.bluetooth.characteristic.firmware_revision_string.xml
            public static readonly Uuid16
                FirmwareRevisionStringUuid = new Uuid16(0x2A26);

            // https://www.bluetooth.com/xml-viewer/?src=https://www.bluetooth.com/wp-content/uploads/Sitecore-Media-Library/Gatt/Xml/Characteristics/org.bluetooth.characteristic.hardware_revision_string.xml
            public static readonly Uuid16
                HardwareRevisionStringUuid = new Uuid16(0x2A27);

            // https://www.bluetooth.com/xml-viewer/?src=https://www.bluetooth.com/wp-content/uploads/Sitecore-Media-Library/Gatt/Xml/Characteristics/org.bluetooth.characteristic.software_revision_string.xml
            public static readonly Uuid16
                SoftwareRevisionStringUuid = new Uuid16(0x2A28);

            // https://www.bluetooth.com/xml-viewer/?src=https://www.bluetooth.com/wp-content/uploads/Sitecore-Media-Library/Gatt/Xml/Characteristics/org.bluetooth.characteristic.system_id.xml
            public static readonly Uuid16
                DevInfoSystemIdUuid = new Uuid16(0x2A23);

            // https://www.bluetooth.com/xml-viewer/?src=https://www.bluetooth.com/wp-content/uploads/Sitecore-Media-Library/Gatt/Xml/Characteristics/org.bluetooth.characteristic.ieee_11073-20601_regulatory_certification_data_list.xml
            public static readonly Uuid16
                DevInfoRegulatoryCertificationListUuid = new Uuid16(0x2A2A);

            public static readonly Uuid16
                PnPIdUuid = new Uuid16(0x2A50);

            // https://www.bluetooth.com/xml-viewer/?src=https://www.bluetooth.com/wp-content/uploads/Sitecore-Media-Library/Gatt/Xml/Services/org.bluetooth.service.current_time.xml
            public static readonly Uuid16
                CurrentTimeServiceUuid = new Uuid16(0x1805);

            // https://www.bluetooth.com/xml-viewer/?src=https://www.bluetooth.com/wp-content/uploads/Sitecore-Media-Library/Gatt/Xml/Characteristics/org.bluetooth.characteristic.local_time_information.xml
            public static readonly Uuid16
                LocalTimeInfoUuid = new Uuid16(0x2A0F);

            // https://www.bluetooth.com/xml-viewer/?src=https://www.bluetooth.com/wp-content/uploads/Sitecore-Media-Library/Gatt/Xml/Characteristics/org.bluetooth.characteristic.current_time.xml
            public static readonly Uuid16
                CurrentTimeUuid = new Uuid16(0x2A2B);

            // https://www.bluetooth.com/xml-viewer/?src=https://www.bluetooth.com/wp-content/uploads/Sitecore-Media-Library/Gatt/Xml/Services/org.bluetooth.service.scan_parameters.xml
            public static readonly Uuid16
                ScanParametersServiceUuid = new Uuid16(0x1813);

            // https://www.bluetooth.com/xml-viewer/?src=https://www.bluetooth.com/wp-content/uploads/Sitecore-Media-Library/Gatt/Xml/Characteristics/org.bluetooth.characteristic.scan_refresh.xml
            public static readonly Uuid16
                ScanRefreshUuid = new Uuid16(0x2A31);

            // https://www.bluetooth.com/xml-viewer/?src=https://www.bluetooth.com/wp-content/uploads/Sitecore-Media-Library/Gatt/Xml/Characteristics/org.bluetooth.characteristic.scan_interval_window.xml
            public static readonly Uuid16
                ScanIntervalWindowUuid = new Uuid16(0x2A4F);

            // https://www.bluetooth.com/xml-viewer/?src=https://www.bluetooth.com/wp-content/uploads/Sitecore-Media-Library/Gatt/Xml/Services/org.bluetooth.service.bond_management.xml
            public static readonly Uuid16
                BondManagementServiceUuid = new Uuid16(0x181E);

            // https://www.bluetooth.com/xml-viewer/?src=https://www.bluetooth.com/wp-content/uploads/Sitecore-Media-Library/Gatt/Xml/Characteristics/org.bluetooth.characteristic.bond_management_control_point.xml
            public static readonly Uuid16
                BondManagementControlPointUuid = new Uuid16(0x2AA4);

            // https://www.bluetooth.com/xml-viewer/?src=https://www.bluetooth.com/wp-content/uploads/Sitecore-Media-Library/Gatt/Xml/Characteristics/org.bluetooth.characteristic.bond_management_feature.xml
            public static readonly Uuid16
                BondManagementFeaturesUuid = new Uuid16(0x2AA5);

            // https://www.bluetooth.com/xml-viewer/?src=https://www.bluetooth.com/wp-content/uploads/Sitecore-Media-Library/Gatt/Xml/Characteristics/org.bluetooth.characteristic.gap.central_address_resolution.xml
            public static readonly Uuid16
                CentralAddressResolutionUuid = new Uuid16(0x2AA6);

            public static readonly Uuid16
                BatteryServiceUuid = new Uuid16(0x180f);

            public static readonly Uuid16
                BatteryLevelUuid = new Uuid16(0x2a19);

            public static readonly Uuid16
                ImmediateAlertServiceUuid = new Uuid16(0x1802);

            public static readonly Uuid16
                AlertLevelUuid = new Uuid16(0x2a06);

            public static readonly Uuid16
                HealthThermometerServiceUuid = new Uuid16(0x1809);

            public static readonly Uuid16
                TemperatureMeasurementUuid = new Uuid16(0x2a1c);

            public static readonly Uuid16
                HeartRateUuid = new Uuid16(0x180d);

            public static readonly Uuid16
                HeartRateMeasurement = new Uuid16(0x2A37);

            public static readonly Uuid16
                HeartRateBodySensorLocation = new Uuid16(0x2A38);

            public static readonly Uuid16
                HeartRateControlPointUuid = new Uuid16(0x2a39);

            public static readonly Uuid16
                HeartRateMax = new Uuid16(0x2a8d);

            public static readonly Uuid16
                AshaServiceUuid = new Uuid16(0xFDF0);

            public static readonly Uuid
                AshaReadOnlyPropertiesUuid = new Uuid128("6333651E-C481-4A3E-9169-7C902AAD37BB");

            public static readonly Uuid
                AshaAudioControlPointUuid = new Uuid128("F0D4DE7E-4A88-476C-9D9F-1937B0996CC0");

            public static readonly Uuid
                AshaAudioStatusUuid = new Uuid128("38663F1A-E711-4CAC-B641-326B56404837");

            public static readonly Uuid
                AshaVolumeUuid = new Uuid128("00E4CA9E-AB14-41E4-8823-F9E70C7E91DF");

            public static readonly Uuid
                AshaLePsmUuid = new Uuid128("2D410339-82B6-42AA-B34E-E2E01DF8CC1A");
        }

        #endregion
    }
}
