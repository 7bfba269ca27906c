/*
 * HCI version byte reported by a controller, using Bluetooth Core specification codes.
 */
namespace Syvonor.Communication.Base.HCI.Response
{
    public enum HCIVersion : byte
    {
        Bluetooth4_0 = 0x06,
        Bluetooth4_1 = 0x07,
        Bluetooth4_2 = 0x08,
        Bluetooth5_0 = 0x09,
        Bluetooth5_1 = 0x0a,
        Bluetooth5_2 = 0x0b,
        /// <summary>
        /// The pre-4.0 codes 0x00 to 0x05 are listed last but keep their own values.
        /// </summary>
        BluetoothV1 = 0x00,
        BluetoothV1_1 = 0x01,
        BluetoothV1_2 = 0x02,
        BluetoothV2 = 0x03,
        BluetoothV2_1 = 0x04,
        BluetoothV3 = 0x05,
        /// <summary>
        /// The BluetoothV names alias the numbered entries, so Enum.ToString on 0x06 may return
        /// either name.
        /// </summary>
        BluetoothV4 = Bluetooth4_0,
        BluetoothV4_1 = Bluetooth4_1,
        BluetoothV4_2 = Bluetooth4_2,
        BluetoothV5 = Bluetooth5_0,
        BluetoothV5_1 = Bluetooth5_1,
        BluetoothV5_2 = Bluetooth5_2
    }
}
