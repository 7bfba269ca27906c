using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Core.Device;
using Syvonor.Device;
using Syvonor.Device.USB;
using Syvonor.Logging;
using Syvonor.NoahLink;
using Xunit;

namespace Syvonor.CPD.Tests
{
    public class DeviceLayerTests : IDisposable
    {
        /// <summary>
        /// A new folder for each instance; the constructor points CPD_STANDIN at it, and Dispose
        /// restores the old value and deletes the folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "cpd-devicelayer-" + Guid.NewGuid().ToString("N"));
        private readonly string _previousStandIn = Environment.GetEnvironmentVariable("CPD_STANDIN");

        public DeviceLayerTests()
        {
            LogManager.Initialize(new NLogLoggerFactory());
            Directory.CreateDirectory(_folder);
            Environment.SetEnvironmentVariable("CPD_STANDIN", _folder);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("CPD_STANDIN", _previousStandIn);
            Directory.Delete(_folder, true);
        }

        private string AddDongle(string name, string version)
        {
            string path = Path.Combine(_folder, name);
            // Serial and address end in the name's length: second&2.dongle has 15 characters, so
            // it gets serial 1234567015 and an address ending in 0F, which keeps the two dongles
            // distinct.
            File.WriteAllLines(path, new[]
            {
                "kind=cpd-2", "serial=1234567" + name.Length.ToString("000"), "pic=" + version, "nrf=" + version, "hw=1",
                "model=NLW2", "fcc=FCC-1", "ic=IC-1", "address=C0:11:22:33:44:" + name.Length.ToString("X2"), "confirmed=1",
            });
            return path;
        }

        [Fact]
        public async Task StandInDongleAnswersItsVersionsThroughAirLinkOverStandardUsbDevice()
        {
            AddDongle("first&1.dongle", "2.20");
            string second = AddDongle("second&2.dongle", "2.17");

            // Both dongle files come back as device paths.
            IList<string> paths = new UsbBusDeviceDetectHelper().FindDevicePaths(false);
            Assert.Equal(2, paths.Count);

            // The path is picked by equality with AddDongle's return value, so the enumerated path
            // is the file path itself.
            using (var device = new StandardUsbDevice(paths.Single(p => p == second), TimeSpan.Zero, TimeSpan.FromSeconds(2)))
            {
                device.Initialize();
                var protocol = new AirLinkProtocol(device);
                // 2.17 comes from the second file; the first dongle's 2.20 must not appear.
                Assert.Equal(new Version(2, 17), (await protocol.GetPicFirmwareInfoAsync(CancellationToken.None)).Version);
                Assert.Equal(new Version(2, 17), await protocol.GetNrfVersionAsync(CancellationToken.None));
            }
        }

        [Theory]
        [InlineData("pic", new byte[] { 0xFF, 0x00, 0x11 }, "^Ack expected$")]
        [InlineData("nrf", new byte[] { 0xC3, 0x01, 0x01, 0x02 }, "^Bad version data$")]
        [InlineData("hardware", new byte[] { 0xFF, 0x01, 0x01, 0x07 }, @"^GetHardwareVersion response expected \(0xFE\)")]
        public async Task AirLinkRejectsNackShortAndWrongOpcodeReplies(string query, byte[] reply, string messagePattern)
        {
            // Each write is answered with the case's reply padded to 64 bytes, so the query reads
            // only that reply.
            var protocol = new AirLinkProtocol(new ReplyingDevice(reply));
            Func<Task> call;
            switch (query)
            {
                case "pic": call = () => protocol.GetPicFirmwareInfoAsync(CancellationToken.None); break;
                case "nrf": call = () => protocol.GetNrfVersionAsync(CancellationToken.None); break;
                default: call = () => protocol.GetHardwareVersionAsync(CancellationToken.None); break;
            }

            // Each malformed reply surfaces as an AirLinkException whose message matches the
            // case's pattern.
            AirLinkException ex = await Assert.ThrowsAsync<AirLinkException>(call);
            Assert.Matches(messagePattern, ex.Message);
        }

        [Fact]
        public void AReadOverSeveralTransfersKeepsTheTransfersItTookWhenTheNextIsNotThereYet()
        {
            var transfers = new ReplyingDevice(new byte[] { 0x02, 0x01, 0x20 });
            var device = new BufferedDevice<IDevice>(transfers, 64, 64);
            // Queues one 64-byte transfer, fewer than the 100 bytes the read asks for.
            transfers.Write();

            // With only 64 bytes available, the read returns nothing but keeps the transfer it
            // took.
            Assert.Empty(device.Read(100));
            transfers.Write();

            byte[] transfer = new byte[64];
            new byte[] { 0x02, 0x01, 0x20 }.CopyTo(transfer, 0);
            // The 100 bytes are the whole first transfer plus 36 bytes of the second: 64 + 36 =
            // 100.
            Assert.Equal(transfer.Concat(transfer.Take(36)), device.Read(100));
        }

        /// <summary>
        /// Test-only device: answers every write with one 64-byte transfer holding the given reply.
        /// </summary>
        private sealed class ReplyingDevice : IDevice
        {
            private readonly byte[] _reply;
            /// <summary>
            /// One 64-byte array per write, which Read hands out whole whatever bytesToRead asks
            /// for.
            /// </summary>
            private readonly Queue<byte[]> _incoming = new Queue<byte[]>();

            public ReplyingDevice(byte[] reply)
            {
                _reply = reply;
            }

            public string DevicePath => "fake&1";
            public bool IsInitialized => true;
            public bool WasRebooted { get; set; }
            public bool IsAttached => false;
            public IDevice Initialize() => this;
            public void Close() { }
            public void FlushIncoming() => _incoming.Clear();
            /// <summary>
            /// Returns an empty array when no write has queued a transfer.
            /// </summary>
            public byte[] Read(int bytesToRead) => _incoming.Count > 0 ? _incoming.Dequeue() : new byte[0];
            public Task<AsyncReadResult> ReadAsync(int bytesToRead) => Task.FromResult(new AsyncReadResult(Read(bytesToRead)));
            public void ResetReadBuffer() { }
            public void Write(params byte[] data)
            {
                // The written data is ignored; every write queues the same reply, zero-padded to
                // 64 bytes.
                var transfer = new byte[64];
                _reply.CopyTo(transfer, 0);
                _incoming.Enqueue(transfer);
            }
            public Task WriteAsync(CancellationToken cancellationToken, params byte[] data)
            {
                Write(data);
                return Task.CompletedTask;
            }
            public TimeSpan SetReadTimeout(TimeSpan timeout) => TimeSpan.Zero;
            public TimeSpan SetWriteTimeout(TimeSpan timeout) => TimeSpan.Zero;
            public void Attach(string owner) { }
            public void Detach(string owner) { }
            public void Dispose() { }
        }
    }
}
