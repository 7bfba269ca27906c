/*
 * Prints a BLE device's advertising data and its GATT tree to the console. For each service it
 * shows the characteristics with their properties and user description, optionally their read
 * values, and their descriptors. ShowDeviceInfoAsync discovers primary services first and then
 * walks them, while ShowServicesAsync walks whatever the device already holds in Services. Each
 * service is printed by the private ShowServiceAsync, which indents by a prefix string and colors
 * names through ShowUuid. The public static flags are shared by all calls and decide whether
 * disconnects are reported, whether values are read and whether read failures end the walk.
 */
namespace SampleHelpers
{
    using Syvonor.CPD.Device;
    using Syvonor.Domain;
    using Syvonor.GATT.Domain;
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    public static class DeviceInfoDumper
    {
        private const ConsoleColor CharacteristicsColor = ConsoleColor.Yellow;
        private const ConsoleColor DescriptorColor = ConsoleColor.Yellow;
        private const ConsoleColor ServiceColor = ConsoleColor.Green;
        private const ConsoleColor IncludedServiceColor = ConsoleColor.Blue;

        /// <summary>
        /// When true, a failed characteristic read is printed in red and the walk continues. When
        /// false, the exception propagates out to the caller.
        /// </summary>
        public static bool IgnoreExceptions = false;
        public static bool ShowOnDisconnect = true;
        public static bool ShowValues = false;

        public static async Task ShowDeviceInfoAsync(IBleDevice device, CancellationToken cancellationToken)
        {
            // The disconnect handler is attached for the length of this walk and detached after
            // the last service is printed.
            if (ShowOnDisconnect) device.OnDisconnect += DeviceOnOnDisconnect;
            DumpAdData(device.AdvertisingDataStore.AdData);

            Console.WriteLine("Discovering GATT Services...");
            await device.DiscoverPrimaryServicesAsync(cancellationToken);
            foreach (var service in device.Services)
            {
                await ShowServiceAsync(device, "Service found", service, string.Empty, ServiceColor, cancellationToken);

                // Included services are printed with a tab prefix and in blue, one level under
                // their parent.
                foreach (var included in service.IncludedServices)
                {
                    await ShowServiceAsync(device, "Included Service found", included, "\t", IncludedServiceColor, cancellationToken);
                }
            }

            if (ShowOnDisconnect) device.OnDisconnect -= DeviceOnOnDisconnect;
        }

        private static Task DeviceOnOnDisconnect(object sender, DisconnectEventArgs e, CancellationToken cancellationToken)
        {
            Console.WriteLine("Disconnected: {0}", e.ReasonText);
            return Task.CompletedTask;
        }

        public static async Task ShowServiceAsync(IBleDevice device, string headline, IService service, CancellationToken cancellationToken)
        {
            await ShowServiceAsync(device, headline, service, "", ServiceColor, cancellationToken);
        }

        /// <summary>
        /// Does not discover services, so an empty Services list prints nothing. Included services
        /// get no extra indent here, unlike in ShowDeviceInfoAsync.
        /// </summary>
        public static async Task ShowServicesAsync(IBleDevice device, CancellationToken cancellationToken)
        {
            foreach (var service in device.Services)
            {
                await ShowServiceAsync(device, "Service found", service, cancellationToken);

                foreach (var included in service.IncludedServices)
                {
                    await ShowServiceAsync(device, "Included Service found", included, cancellationToken);
                }
            }
        }

        public static void DumpAdData(IAdData adData)
        {
            Console.WriteLine("AD DATA:");
            // For a key with values a and b, the text is a tab, the key and " : [". Each value
            // follows on its own line after two tabs, the values are joined by commas, and "\t]"
            // closes the entry. Entries are concatenated with no separator, so each entry's
            // trailing newline divides them.
            var list = adData.DataTypes.Items.Select(dt => $"\t{dt.Key} : [\n{string.Join(",\n", dt.Value.Select(d => "\t\t" + d))}\n\t]\n")
                                             .ToList();
            Console.WriteLine(string.Join("", list));
        }

        private static async Task ShowServiceAsync(IBleDevice device, string headline, IService service, string prefix,
                                                   ConsoleColor color, CancellationToken cancellationToken)
        {
            Console.Write("{0}{1}: ", prefix, headline);
            ShowUuid(service.Uuid, color);
            Console.WriteLine();

            if (service.Characteristics.Any())
            {
                Console.WriteLine("{0}\tCharacteristics:", prefix);

                foreach (var chr in service.Characteristics)
                {
                    Console.Write("{0}\t   ", prefix);
                    ShowUuid(chr.Uuid, CharacteristicsColor);
                    Console.Write(", {0}{1}", GetCharacteristicsChars(chr), GetCharacteristicsDescription(chr));

                    // The value is awaited inline, so characteristics are read one at a time in
                    // listing order.
                    if (ShowValues && chr.CanRead)
                    {
                        try
                        {
                            Console.WriteLine("\n\t\tValue: {0}", await device.ReadCharacteristicValueAsync(chr, cancellationToken));
                        }
                        catch (Exception ex)
                        {
                            if (!IgnoreExceptions) throw;
                            // The color is saved and restored by hand around the red error text,
                            // so later output keeps the color that was current before the error.
                            var saveColor = Console.ForegroundColor;

                            Console.ForegroundColor = ConsoleColor.Red;
                            Console.WriteLine();
                            Console.WriteLine(ex.Message);
                            Console.ForegroundColor = saveColor;
                        }
                    }

                    Console.WriteLine();

                    if (chr.Descriptors.Any())
                    {
                        Console.WriteLine("{0}\t    Descriptors:", prefix);

                        foreach (var descr in chr.Descriptors)
                        {
                            Console.Write("{0}\t\t    ", prefix);
                            ShowUuid(descr.Uuid, DescriptorColor);
                            Console.WriteLine();
                        }
                    }
                }
            }
        }

        private static string GetCharacteristicsDescription(ICharacteristic characteristic)
        {
            // 0x2901 is the GATT Characteristic User Description descriptor. When it is absent
            // this returns an empty string, so nothing follows the property list.
            var characteristicsDescription = characteristic.GetDescriptor(Uuid.Create("0x2901"));
            var desc = characteristicsDescription == null ? "" : $" Description: \"{characteristicsDescription}\"";
            return desc;
        }

        private static void ShowUuid(Uuid uuid, ConsoleColor color)
        {
            // ResetColor returns to the console's default colors, not to the color set before this
            // call.
            Console.ForegroundColor = color;
            Console.Write(GattConsts.GetNameFromUuid(uuid));
            Console.ResetColor();
        }

        private static string GetCharacteristicsChars(ICharacteristic characteristic)
        {
            var chars = new System.Collections.Generic.List<string>();

            if (characteristic.CanRead) chars.Add("Read");
            if (characteristic.CanWrite) chars.Add("Write");
            if (characteristic.CanWriteWithoutResponse) chars.Add("Write-Without-Response");
            if (characteristic.CanNotify) chars.Add("Notify");
            if (characteristic.CanIndicate) chars.Add("Indicate");

            // A readable characteristic that can notify gives "(Read Notify)"; one with none of
            // these properties gives "()".
            return $"({string.Join(" ", chars)})";
        }
    }
}
