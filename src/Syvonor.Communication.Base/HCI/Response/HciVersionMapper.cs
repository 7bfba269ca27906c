/*
 * Turns an HCI version, given as the enum or as its raw byte, into a readable Bluetooth version
 * label. The enum overload casts to byte and delegates, so both share one switch. Values without a
 * case fall through to a reserved-value text.
 */
namespace Syvonor.Communication.Base.HCI.Response
{
    public static class HciVersionMapper
    {
        public static string HciVersionToString(HCIVersion version)
        {
            return HciVersionToString((byte)version);
        }

        public static string HciVersionToString(byte version)
        {
            // Each case compares against an enum member cast to byte, so the labels follow
            // whatever numbers HCIVersion assigns.
            switch (version)
            {
                case (byte)HCIVersion.BluetoothV1: //1.0
                    return "Bluetooth 1.0b (Withdrawn)";

                case (byte)HCIVersion.BluetoothV1_1: //1.1
                    return "Bluetooth 1.1 (Withdrawn)";

                case (byte)HCIVersion.BluetoothV1_2: //1.2
                    return "Bluetooth 1.2 (Withdrawn)";

                case (byte)HCIVersion.BluetoothV2: //2.0
                    return "Bluetooth 2.0 + EDR (Withdrawn)";

                case (byte)HCIVersion.BluetoothV2_1: //2.1
                    return "Bluetooth 2.1 + EDR (Deprecated)";

                case (byte)HCIVersion.BluetoothV3: //3.0
                    return "Bluetooth 3.0 + HS (Deprecated)";

                case (byte)HCIVersion.BluetoothV4: //4.0
                    return "Bluetooth 4.0";

                case (byte)HCIVersion.BluetoothV4_1: //4.1
                    return "Bluetooth 4.1";

                case (byte)HCIVersion.BluetoothV4_2: //4.2
                    return "Bluetooth 4.2";

                case (byte)HCIVersion.BluetoothV5: //5.0
                    return "Bluetooth 5.0";

                case (byte)HCIVersion.BluetoothV5_1: //5.1
                    return "Bluetooth 5.1";

                case (byte)HCIVersion.BluetoothV5_2: //5.2
                    return "Bluetooth 5.2";
                default:
                    // The default text gives the byte value of BluetoothV5_2 and then the received
                    // value in hex without a 0x prefix.
                    return $"Reserved future value (5.2 is {(byte)HCIVersion.BluetoothV5_2}) ({version:X})";
            }
        }
    }
}
