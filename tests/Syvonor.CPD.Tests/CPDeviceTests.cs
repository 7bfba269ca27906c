using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Privevex.NLWSMAPI;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.SMP;
using Syvonor.CPD.Device;
using Syvonor.CPD.Device.COC;
using Syvonor.CPD.Exceptions;
using Syvonor.CPD.Internal;
using Syvonor.Domain;
using Syvonor.Domain.DataTypes;
using Syvonor.GATT.Domain;
using Syvonor.HCI;
using Syvonor.Logging;
using Syvonor.SMP.Exceptions.Response;
using Xunit;

namespace Syvonor.CPD.Tests
{
    /// <summary>
    /// The BLE host API (CPDevice, BleDevice, SecurityManager, CoChannel) and the security module
    /// API, each job from its public call, on a stand-in dongle with a stand-in hearing device in
    /// range.
    /// </summary>
    public class CPDeviceTests : IDisposable
    {
        /// <summary>
        /// Matches the address written into the peer file, so scans list the peer and connects
        /// reach it under this address.
        /// </summary>
        private const string PeerAddress = "D0:11:22:33:44:55";
        /// <summary>
        /// Written into the peer file as psm=129 in decimal, the same value the channel tests pass
        /// to CreateCoChannelAsync.
        /// </summary>
        private const ushort Psm = 0x0081;
        /// <summary>
        /// Upper bound for each awaited event and each wait for a state change; Within fails the
        /// test when it runs out.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        /// <summary>
        /// The peer's custom service; its characteristics share this base and differ only in the
        /// first group, as built by Uuid.
        /// </summary>
        private static readonly Uuid Service = Syvonor.Domain.Uuid.Create("E0F0A000-5C1B-4A0E-9B3C-2F7C1D5E8A10");

        private readonly string _standIn = Path.Combine(Path.GetTempPath(), "cpdevice-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Restored in Dispose, so a run that already had the variable set gets its value back.
        /// </summary>
        private readonly string _previousStandIn = Environment.GetEnvironmentVariable("CPD_STANDIN");
        private CPDevice _cpd;

        public CPDeviceTests()
        {
            LogManager.Initialize(new NLogLoggerFactory());
            Directory.CreateDirectory(_standIn);
            // Set here, before any test calls OpenAsync to enumerate devices.
            Environment.SetEnvironmentVariable("CPD_STANDIN", _standIn);
            // One dongle file only, so the enumeration in OpenAsync yields the single device its
            // Single call requires.
            File.WriteAllLines(Path.Combine(_standIn, "nlw&1.dongle"), new[]
            {
                "kind=cpd-2", "serial=2000000001", "pic=3.25", "nrf=3.25", "hw=3", "model=cpd-2",
                "fcc=FCC-2000000001", "ic=IC-2000000001", "address=C0:00:00:00:00:01", "confirmed=1",
            });
            // Default peer; the scan and pairing tests overwrite it with extra settings.
            Peer();
        }

        public void Dispose()
        {
            // Null-checked because a test can fail before OpenAsync assigns it.
            _cpd?.Dispose();
            Environment.SetEnvironmentVariable("CPD_STANDIN", _previousStandIn);
            Directory.Delete(_standIn, true);
        }

        [Fact]
        public async Task InitializesAndScansThePeerInRange()
        {
            // Adds txpower=-5, which comes back below as the Tx power level in the merged scan
            // data.
            Peer("txpower=-5");
            await OpenAsync();
            var updates = new ConcurrentQueue<IBleDevice>();
            // RunContinuationsAsynchronously keeps the test's continuation off the thread that
            // raises the event, so the handler returns before the assertions run.
            var stopped = new TaskCompletionSource<ScanStopReason>(TaskCreationOptions.RunContinuationsAsynchronously);
            _cpd.OnScannedDevicesUpdates += (s, e, ct) => { updates.Enqueue(e.BleDevice); return Task.CompletedTask; };
            _cpd.OnScanStopped += (s, e, ct) => { stopped.TrySetResult(e.Reason); return Task.CompletedTask; };

            // A 600 ms scan stops by itself, which gives the Timeout reason asserted below.
            ScanStatus status = await _cpd.StartScanningAsync(false, TimeSpan.FromMilliseconds(600));
            // A cancelled wait ends only that wait; the scan's own stop reason comes later.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => status.WaitForScanAsync(new CancellationToken(true)));

            // The same status can be waited on again after the cancelled wait, and it then yields
            // the real stop reason.
            Assert.Equal(ScanStopReason.Timeout, await status.WaitForScanAsync(CancellationToken.None));
            Assert.Equal(ScanStopReason.Timeout, await Within(stopped.Task));
            // The scanner clears IsScanning just after the stop event has freed the waiters.
            Assert.True(SpinWait.SpinUntil(() => !_cpd.IsScanning, 2000));
            // Single fails unless the scan listed exactly one device.
            IBleDevice peer = _cpd.ScannedDevices.Single();
            // Random matches addresstype=random in the peer file.
            Assert.Equal(Address.Parse(PeerAddress, AddressType.Random), peer.ActualAddress);
            // The name comes from name=HA-Left in the peer file.
            Assert.Equal("HA-Left", await peer.DeviceNameAsync());
            Assert.Equal(-60, peer.AdvertisingDataStore.RSSI);
            // The advertising packet (flags) and its scan response (Tx power) arrive merged.
            Assert.NotNull(peer.AdvertisingDataStore.AdData.DataTypes.GetLastOrDefault<FlagsDataType>());
            Assert.Equal(-5, peer.AdvertisingDataStore.AdData.DataTypes.GetLastOrDefault<TxPowerLevelDataType>().TxPowerLevel);
            Assert.Contains(peer, updates);
        }

        [Fact]
        public async Task ConnectsUpdatesTheLinkAndDisconnects()
        {
            await OpenAsync();
            IBleDevice peer = await ConnectAsync();
            var updated = new TaskCompletionSource<Device.ConnectionUpdatedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            var lengths = new TaskCompletionSource<PacketLengthUpdateEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            var disconnected = new TaskCompletionSource<DisconnectEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            peer.OnConnectionParametersUpdated += (s, e, ct) => { updated.TrySetResult(e); return Task.CompletedTask; };
            peer.OnPacketLengthUpdate += (s, e, ct) => { lengths.TrySetResult(e); return Task.CompletedTask; };
            peer.OnDisconnect += (s, e, ct) => { disconnected.TrySetResult(e); return Task.CompletedTask; };

            // Minimum and maximum interval are both 45 ms, which leaves one interval for the event
            // to report.
            await peer.UpdateConnectionParametersMsAsync(45, 45, 0, 5000);
            Assert.Equal(45, (await Within(updated.Task)).IntervalMs);
            await peer.SetPhyAsync(LeAllPhys.AllPhysPreferenced, LeTxPhys.TxPhys2M, LeRxPhys.RxPhys2M);
            // Reads the PHY back from the HCI controller rather than relying on SetPhyAsync
            // returning; 2 is the LE 2M value requested for transmit.
            Assert.Equal(2, (int)(await Hci(peer).LeReadPhyAsync(CancellationToken.None)).TxPhy);
            await peer.UpdatePacketLengthAsync(80);
            PacketLengthUpdateEventArgs length = await Within(lengths.Task);
            // Tx is the 80 octets requested; Rx is 100, the datalength in the peer file.
            Assert.Equal((80, 100), (length.MaxTxOctets, length.MaxRxOctets));
            Assert.Equal(-60, await peer.GetRSSIAsync());
            // The setter returns the level it applied, here the requested -8 dBm.
            Assert.Equal(TxPowerLeveldBm.Neg8, await _cpd.SetTxPowerLevelAsync(TxPowerLeveldBm.Neg8));
            // The controller's level comes back as a byte; the sbyte cast makes it signed, so it
            // compares equal to -8.
            Assert.Equal(-8, (sbyte)(await Hci(peer).ReadTransmitPowerLevelAsync(TransmitPowerLevelType.Current, CancellationToken.None)).TransmitPowerLevel);

            await peer.DisconnectAsync();

            // TerminatedByLocalHost tells this disconnect apart from one the peer started.
            Assert.True((await Within(disconnected.Task)).TerminatedByLocalHost);
            Assert.False(peer.IsConnected);
        }

        [Fact]
        public async Task ReadsWritesAndSubscribesThroughGatt()
        {
            await OpenAsync();
            IBleDevice peer = await ConnectAsync();
            var notified = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            var indicated = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Only the {4, 5} payload completes the task, which ties the notification to the write
            // that causes it.
            peer.OnNotification += (s, e, ct) => { if (e.Value.SequenceEqual(new byte[] { 4, 5 })) notified.TrySetResult(e.Value.ToArray()); return Task.CompletedTask; };
            peer.OnIndication += async (s, e, ct) =>
            {
                // Confirmed before the value is checked, so every indication is acknowledged,
                // including the {7} one that arrives while the characteristic is unknown.
                await e.SendConfirmation(ct);
                if (e.Value.SequenceEqual(new byte[] { 6 }))
                    indicated.TrySetResult(e.Value.ToArray());
            };

            // 247 requested and 247 agreed; the long reads and writes below depend on this MTU.
            Assert.Equal(247, await peer.NegotiateMTUAsync(247));
            // A primary discovery first leaves the full discovery still to be done.
            await peer.DiscoverPrimaryServicesAsync();
            ServiceCollection services = await peer.DiscoverFullDatabaseAsync();
            CharacteristicsCollection characteristics = services[Service].Characteristics;
            // Uuid(0xA001), for example, builds E0F0A001-5C1B-4A0E-9B3C-2F7C1D5E8A10, the service
            // base with A001 in place of A000.
            ICharacteristic value = characteristics[Uuid(0xA001)], status = characteristics[Uuid(0xA002)], longValue = characteristics[Uuid(0xA003)];

            // A 300-byte value is longer than one read response at MTU 247 (at most 246 bytes), so
            // this read takes more than one request.
            Assert.Equal(Enumerable.Range(0, 300).Select(i => (byte)i), (await peer.ReadCharacteristicValueAsync(longValue)).Data);
            byte[] reversed = Enumerable.Range(0, 300).Select(i => (byte)(299 - i)).ToArray();
            // Writes all 300 bytes in reverse order from offset 0; the read that follows proves
            // the whole value changed.
            await peer.WriteLongValueAsync(longValue, 0, reversed);
            Assert.Equal(reversed, (await peer.ReadCharacteristicValueAsync(longValue)).Data);
            // MTU - 2 bytes do not fit one Write Request: they go as a long write.
            await peer.WriteValueAsync(longValue, reversed.Take(245).ToArray());
            // The value now holds only the 245 bytes written, so the write replaced the value
            // rather than overlaying its start.
            Assert.Equal(reversed.Take(245), (await peer.ReadCharacteristicValueAsync(longValue)).Data);
            await peer.WriteValueReliableAsync(value, 0, new byte[] { 1, 2, 3 });
            Assert.Equal(new byte[] { 1, 2, 3 }, (await peer.ReadCharacteristicValueAsync(value)).Data);
            // Offset 2 overwrites the 3 and adds one byte, so {1, 2, 3} becomes {1, 2, 9, 8}.
            await peer.WriteValueReliableAsync(value, 2, new byte[] { 9, 8 });
            Assert.Equal(new byte[] { 1, 2, 9, 8 }, (await peer.ReadCharacteristicValueAsync(value)).Data);

            await peer.EnableNotificationsAsync(status);
            // The peer answers a write to value with a notification that carries the same bytes on
            // the subscribed characteristic.
            await peer.WriteValueAsync(value, new byte[] { 4, 5 });
            Assert.Equal(new byte[] { 4, 5 }, await Within(notified.Task));
            await peer.DisableNotificationsAsync(status);
            await peer.EnableIndicationsAsync(status);
            // An indication for a characteristic not discovered is still confirmed, or the peer
            // would hold back the next one.
            peer.ForgetServices();
            // Only primary services are found again, so status stays unknown while the {7}
            // indication arrives.
            await peer.DiscoverPrimaryServicesAsync();
            await peer.WriteValueAsync(value, new byte[] { 7 });
            // Gives the {7} indication time to arrive and be confirmed while status is not
            // discovered.
            await Task.Delay(500);
            // With the saved services back, {6} is matched to status and completes the task, which
            // shows the earlier indication did not stall the peer.
            peer.RestoreServices(services);
            await peer.WriteValueAsync(value, new byte[] { 6 });
            Assert.Equal(new byte[] { 6 }, await Within(indicated.Task));

            // The peer has read the host's own Device Name from the host's GATT server.
            Assert.Equal("NoahLINK Wireless", await Within(Task.Run(() => PeerKey("central"))));
        }

        [Fact]
        public async Task BondsThenReconnectsWithTheSavedIdentity()
        {
            await OpenAsync();
            IBleDevice peer = await ConnectAsync();

            // HasLtk and HasIrk on the returned identity show that both keys were exchanged.
            DeviceIdentity identity = await peer.SecurityManager.PerformBondingAsync();
            Assert.True(peer.SecurityManager.IsEncrypted);
            Assert.True(identity.HasLtk && identity.HasIrk);
            // The blob is all that carries over to the second connection.
            byte[] saved = identity.ToBlob();
            await peer.DisconnectAsync();

            // The identity is rebuilt from the blob alone, so the new link's encryption and the
            // matching address rest on the saved bytes.
            IBleDevice again = await _cpd.ConnectToDeviceIdentityAsync(new DeviceIdentity(saved), 30, 50, 0, false, 4000);

            Assert.True(again.SecurityManager.IsEncrypted);
            Assert.Equal(identity.Address, again.SecurityManager.DeviceIdentity.Address);
            // The identity is on the device's identity list afterwards.
            Assert.True(_cpd.IsDeviceOnDeviceIdentityList(identity));
        }

        [Fact]
        public async Task EchoesSdusOverACreditBasedChannel()
        {
            await OpenAsync();
            IBleDevice peer = await ConnectAsync();
            var received = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            // 500 bytes valued 0 to 255 and then 0 to 243, so reordered or dropped bytes fail the
            // comparison.
            byte[] sdu = Enumerable.Range(0, 500).Select(i => (byte)i).ToArray();

            // MTU 512, 8 credits, and a handler that completes received with the first SDU that
            // comes back.
            ICoChannel channel = await peer.CreateCoChannelAsync(Psm, 512, 8, (e, ct) => { received.TrySetResult(e.Data); return Task.CompletedTask; });
            // An SDU over the peer's MTU of 512 is refused and leaves the channel ready to send.
            await Assert.ThrowsAsync<ConnectionOrientedChannelDataSizeException>(() => channel.WriteAsync(CancellationToken.None, new byte[513]));
            await channel.WriteAsync(CancellationToken.None, sdu);

            // The peer echoes the SDU; the equality checks both its length and its byte order.
            Assert.Equal(sdu, await Within(received.Task));
            await channel.CloseAsync();
            // Closing leaves no credits on the channel.
            Assert.Equal(0, channel.AvailableCredits);
        }

        [Fact]
        public async Task UsesTheSecurityModule()
        {
            await OpenAsync();
            NLWSMAPI module = _cpd.GetNLWSMAPI();

            // A signature over the test's hash verifies with the public key of the ECC certificate.
            Assert.Equal(NLWSMRetStatus.SUCCESS, module.GetCertificate(2, out INLWSMCertificate ecc));
            // 32 bytes valued 7 to 38; the verifier checks the signature over exactly these bytes.
            byte[] hash = Enumerable.Range(0, 32).Select(i => (byte)(i + 7)).ToArray();
            Assert.Equal(NLWSMRetStatus.SUCCESS, module.EccSign(hash, out byte[] signature));
            X9ECParameters p256 = Org.BouncyCastle.Asn1.Nist.NistNamedCurves.GetByName("P-256");
            var verifier = new ECDsaSigner();
            // The certificate key holds x and y without a format byte; prefixing 4, the SEC1
            // uncompressed-point marker, lets DecodePoint read it on P-256.
            verifier.Init(false, new ECPublicKeyParameters(p256.Curve.DecodePoint(new byte[] { 4 }.Concat(ecc.PublicKey).ToArray()), new ECDomainParameters(p256.Curve, p256.G, p256.N, p256.H)));
            // The signature is r followed by s, 32 big-endian bytes each; sign 1 makes BigInteger
            // read them as positive.
            Assert.True(verifier.VerifySignature(hash, new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32)));

            // A MAC key and data encrypted to the RSA certificate's key: the data comes back.
            Assert.Equal(NLWSMRetStatus.SUCCESS, module.GetCertificate(1, out INLWSMCertificate rsa));
            // A 16-byte MAC key followed by 174 data bytes, 190 in all.
            byte[] macKey = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray(), data = Enumerable.Range(0, 174).Select(i => (byte)(i * 3)).ToArray();
            // OAEP with SHA-256 for both the hash and MGF1, and no label.
            var oaep = new OaepEncoding(new RsaEngine(), new Sha256Digest(), new Sha256Digest(), null);
            // The certificate's key is the modulus, and the public exponent is 65537.
            oaep.Init(true, new RsaKeyParameters(false, new BigInteger(1, rsa.PublicKey), BigInteger.ValueOf(65537)));
            // All 190 bytes of key and data go into a single block.
            byte[] encrypted = oaep.ProcessBlock(macKey.Concat(data).ToArray(), 0, 190);
            Assert.Equal(NLWSMRetStatus.SUCCESS, module.RsaDecrypt(encrypted, out NLWSMRSADataDecrypted decrypted));
            // decryptedData holds only the 174 data bytes, without the 16-byte key in front.
            Assert.Equal(data, decrypted.decryptedData);

            Assert.NotEqual(NLWSMRetStatus.SUCCESS, module.CheckUnlockCode(1, 7, new byte[32]));
        }

        [Fact]
        public async Task ConnectingToADeviceNotInRangeTimesOut()
        {
            // The timeout is set between construction and InitializeAsync through the hook in
            // OpenAsync.
            await OpenAsync(device => device.ConnectionTimeout = TimeSpan.FromSeconds(1));
            var watch = Stopwatch.StartNew();

            // No peer file has this address, so nothing answers the connect.
            await Assert.ThrowsAnyAsync<ConnectException>(() => _cpd.ConnectToBleDeviceAsync("D0:99:99:99:99:99", BleAddressType.RandomDeviceAddress, 30, 50, 0, false, 4000));

            // At least the 1 s timeout and well under the 4000 passed in the call, so the timeout
            // set before initialization decides how long the attempt lasts.
            Assert.InRange(watch.Elapsed, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5));
        }

        [Fact]
        public async Task ASecondConnectWhileConnectingIsRefused()
        {
            await OpenAsync(device => device.ConnectionTimeout = TimeSpan.FromSeconds(2));
            // Not awaited: this attempt at an absent address stays pending until its 2 s timeout.
            Task<IBleDevice> first = _cpd.ConnectToBleDeviceAsync("D0:99:99:99:99:99", BleAddressType.RandomDeviceAddress, 30, 50, 0, false, 4000);
            // Waits until the HCI layer reports the first attempt as in progress, so the second
            // call starts while it is still running.
            Assert.True(SpinWait.SpinUntil(() => _cpd.GetByType<IHciLayer>().ConnectInProgress, Wait));

            ConnectException refused = await Assert.ThrowsAsync<ConnectException>(() => ConnectAsync());

            Assert.Contains("more than one Connect", refused.Message);
            // The first attempt still ends with its own failure after the refusal.
            await Assert.ThrowsAnyAsync<ConnectException>(() => first);
        }

        [Fact]
        public async Task APairingTheDeviceRefusesFails()
        {
            // The peer holds passkey 123456 while the handler below enters 654321, so the two
            // confirm values cannot match.
            Peer("io=0", "mitm=1", "passkey=123456");
            await OpenAsync();
            IBleDevice peer = await ConnectAsync();
            peer.SecurityManager.SecurityTestSettings.Capabilities = IoCapabilities.KeyboardOnly;
            peer.SecurityManager.OnPasskeyEntry += (s, e, ct) => { peer.SecurityManager.PasskeyEntry(654321); return Task.CompletedTask; };

            SmpErrorResponseException refused = await Assert.ThrowsAnyAsync<SmpErrorResponseException>(() => peer.SecurityManager.PerformBondingAsync());

            Assert.Equal(SmpErrorCode.ConfirmValueFailed, refused.ErrorCode);
            // The failed pairing leaves the link unencrypted.
            Assert.False(peer.SecurityManager.IsEncrypted);
        }

        [Fact]
        public async Task AChannelWithNoCreditsGetsNoDataUntilCreditsAreGiven()
        {
            await OpenAsync();
            IBleDevice peer = await ConnectAsync();
            var received = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            // With 0 credits the peer may not send anything on this channel yet.
            ICoChannel channel = await peer.CreateCoChannelAsync(Psm, 512, 0, (e, ct) => { received.TrySetResult(e.Data); return Task.CompletedTask; });

            // The three bytes make one SDU, which comes back once the peer is allowed to send.
            await channel.WriteAsync(CancellationToken.None, 1, 2, 3);

            // Passes when the 500 ms delay finishes first, that is, when nothing arrived without
            // credits.
            Assert.NotSame(received.Task, await Task.WhenAny(received.Task, Task.Delay(500)));
            // One credit is enough for the three-byte SDU to come back.
            await channel.AddCreditsAsync(1);
            Assert.Equal(new byte[] { 1, 2, 3 }, await Within(received.Task));
        }

        private async Task OpenAsync(Action<CPDevice> beforeInitialize = null)
        {
            // Single requires exactly one device, the dongle file the constructor wrote.
            IEnumeratedDevice device = (await new DeviceEnumerator().EnumerateAllDevicesAsync(CancellationToken.None)).Single();
            _cpd = new CPDevice(device);
            // Runs before InitializeAsync, so settings such as ConnectionTimeout are in place when
            // initialization starts.
            beforeInitialize?.Invoke(_cpd);
            await _cpd.InitializeAsync();
        }

        private Task<IBleDevice> ConnectAsync()
        {
            return _cpd.ConnectToBleDeviceAsync(PeerAddress, BleAddressType.RandomDeviceAddress, 30, 50, 0, false, 4000);
        }

        private void Peer(params string[] extra)
        {
            // Rewrites the whole file on each call, so extra settings replace those of an earlier
            // call instead of adding to them.
            File.WriteAllLines(Path.Combine(_standIn, "left.peer"), new[]
            {
                "name=HA-Left", "address=" + PeerAddress, "addresstype=random", "psm=" + Psm, "datalength=100", "interval=50",
            }.Concat(extra));
        }

        private string PeerKey(string key)
        {
            while (true)
            {
                // Rereads the file on every pass, and the last matching line wins, so a value
                // written later replaces an earlier one.
                string line = File.ReadAllLines(Path.Combine(_standIn, "left.peer")).LastOrDefault(l => l.StartsWith(key + "="));
                if (line != null)
                    return line.Substring(key.Length + 1);
                // There is no timeout here; the caller bounds the wait with Within.
                Thread.Sleep(20);
            }
        }

        private static IHciController Hci(IBleDevice device)
        {
            // Goes below the device API to the connection's HCI controller, so the tests read back
            // the values the controller holds.
            return ((IBleDeviceEx)device).GetByType<Communication.Base.IConnection>().GetHciController();
        }

        private static Uuid Uuid(ushort shortId)
        {
            // 0xA002, for example, becomes E0F0A002-5C1B-4A0E-9B3C-2F7C1D5E8A10; X4 pads the id to
            // four hex digits.
            return Syvonor.Domain.Uuid.Create($"E0F0{shortId:X4}-5C1B-4A0E-9B3C-2F7C1D5E8A10");
        }

        private static async Task<T> Within<T>(Task<T> task)
        {
            // Same means the task finished first; if the delay won, the test fails here instead of
            // waiting on a hung task.
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(Wait)));
            // Awaiting again returns the result or rethrows the task's exception.
            return await task;
        }
    }
}
