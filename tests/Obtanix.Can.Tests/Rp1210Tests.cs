/*
 * Installs a virtual RP1210 adapter into the folders the code scans, then checks the networks and
 * channels it offers. The constructor writes edited copies of the shipped ini files and the
 * adapter library, and Dispose deletes them after the base cleanup, so each test starts from the
 * same installed setup. Connected channels report their device, channel, client and baud rate in
 * Identifier. The tests check frame exchange, auto-detection, a device that fails to connect, a
 * refused frame and reconnecting after a disconnect.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Obtanix.DataAccess;
using Xunit;

namespace Obtanix.Can.Tests
{
    // RP1210 networks on the virtual adapter (stubs/rp1210), installed where the code looks for the
    // Windows folder and the system folder (the root folder under Mono), and removed afterwards.
    public class Rp1210Tests : HostedTests
    {
        private const string Chan1 = "Virtual RP1210 Vendor CAN Adapter Device 1 Chan 1";
        private const string Chan2 = "Virtual RP1210 Vendor CAN Adapter Device 1 Chan 2";
        /// <summary>
        /// The display name of the second device, which the adapter itself does not provide.
        /// </summary>
        private const string Device2 = "Virtual RP1210 Vendor  Device 2";
        private static readonly string Windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + Path.DirectorySeparatorChar;
        private static readonly string System = Environment.SystemDirectory + Path.DirectorySeparatorChar;
        private static readonly string Shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rp1210") + Path.DirectorySeparatorChar;

        public Rp1210Tests()
        {
            // a second vendor whose library is missing, and a device that the adapter doesn't have
            File.WriteAllText(Windows + "RP121032.ini", File.ReadAllText(Shipped + "RP121032.ini").Replace("=VIRTCAN", "=MISSING,VIRTCAN"));
            // Adds device 2 to the VIRTCAN device list.
            File.WriteAllText(Windows + "VIRTCAN.ini", File.ReadAllText(Shipped + "VIRTCAN.ini").Replace("Devices=1", "Devices=1,2"));
            File.Copy(Shipped + "VIRTCAN.ini", Windows + "MISSING.ini", true);
            // The adapter library goes into the system folder, while the ini files go into the
            // Windows folder.
            File.Copy(Shipped + "VIRTCAN.dll", System + "VIRTCAN.dll", true);
        }

        public override void Dispose()
        {
            base.Dispose();
            // Removes every file the constructor wrote, after the base cleanup has run.
            new[] { Windows + "RP121032.ini", Windows + "VIRTCAN.ini", Windows + "MISSING.ini", System + "VIRTCAN.dll" }.ToList().ForEach(File.Delete);
        }

        [Fact]
        public void EachChannelOfEachListedDeviceIsANetwork()
        {
            // Only the RP1210 names are kept from the full network list. The missing vendor
            // contributes none, while device 2 is still listed as a network even though it cannot
            // connect.
            Assert.Equal(new[] { Chan1, Chan2, Device2 }, Create().Select(delegate (INetwork n) { return n.ToString(); }).Where(delegate (string n) { return n.Contains("RP1210"); }).ToArray());
        }

        [Fact]
        public void ChannelsExchangeStandardAndExtendedFrames()
        {
            INetwork[] networks = Create();
            ICanChannel a = Connect(Networks.Named(networks, Chan1), BaudRateMode.Baud_500KBit);
            ICanChannel b = Connect(Networks.Named(networks, Chan2), BaudRateMode.Baud_500KBit);
            // Identifier has the form device, channel, client number, baud rate in kbit/s, then
            // the library name; only the client number is allowed to vary.
            Assert.Matches("^Device 1 : Channel 1 : Client [0-9]+ : Baud 500 : VIRTCAN - RP1210$", a.Identifier);
            Assert.Matches("^Device 1 : Channel 2 : Client [0-9]+ : Baud 500 : VIRTCAN - RP1210$", b.Identifier);
            FrameCatcher received = new FrameCatcher(b);

            a.Send(new CanIdentifier(false, 0x7DF), new byte[] { 2, 1, 0 });
            received.Expect(new CanIdentifier(false, 0x7DF), new byte[] { 2, 1, 0 });
            // An extended 29-bit identifier with a full 8-byte payload, following a standard
            // 11-bit one.
            a.Send(new CanIdentifier(true, 0x18DA00F1), new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            received.Expect(new CanIdentifier(true, 0x18DA00F1), new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            // After the receive queue is cleared, frames still arrive.
            b.Clear();
            a.Send(new CanIdentifier(false, 0x100), new byte[] { 9 });
            received.Expect(new CanIdentifier(false, 0x100), new byte[] { 9 });
        }

        [Fact]
        public void AutoDetectionReportsTheAdaptersSpeed()
        {
            INetwork[] networks = Create();
            Connect(Networks.Named(networks, Chan1), BaudRateMode.Baud_250KBit);
            ICanChannel b = Connect(Networks.Named(networks, Chan2), BaudRateMode.AutoDetection);
            // b auto-detected while channel 1 ran at 250 kbit/s, so its Identifier shows Baud 250.
            Assert.Contains(" : Baud 250 : ", b.Identifier);
        }

        [Fact]
        public void ADeviceTheAdapterLacksFailsToConnect()
        {
            INetwork network = Networks.Named(Create(), Device2);
            ((CanNetwork.NetworkProperties)network.Properties).BaudRate = BaudRateMode.Baud_500KBit;
            string failure = null;
            ManualResetEvent failed = new ManualResetEvent(false);
            network.Connect(false, delegate (string f) { failure = f; failed.Set(); });
            Assert.True(failed.WaitOne(3000));
            // Device 2 fails with the same "CAN device" message the Kvaser and Ixxat tests get.
            Assert.Equal("CAN device", failure);
        }

        [Fact]
        public void AFrameTheAdapterRefusesDisconnectsTheNetwork()
        {
            INetwork network = Networks.Named(Create(), Chan1);
            ICanChannel channel = Connect(network, BaudRateMode.Baud_500KBit);
            string error = null;
            int disconnects = 0;
            channel.UnrecoverableError += delegate (string e) { error = e; };
            network.Disconnected += delegate (object sender, EventArgs e) { disconnects++; };

            // A 9-byte payload is one byte over the 8 bytes a CAN frame carries, and the adapter
            // refuses it.
            channel.Send(new CanIdentifier(false, 0x100), new byte[9]);
            Assert.Equal("RP1210 SendMessage no hardware", error);
            // The refused send raises UnrecoverableError with the adapter's message, disconnects
            // the network once and disposes the channel, after which the network can connect
            // again.
            Assert.Equal(1, disconnects);
            Assert.True(Networks.IsDisposed(channel));
            Assert.True(network.CanConnect);
        }

        [Fact]
        public void DisconnectReleasesTheClientAndTheLibrary()
        {
            INetwork[] networks = Create();
            INetwork network = Networks.Named(networks, Chan1);
            ICanChannel first = Connect(network, BaudRateMode.Baud_500KBit);
            network.Disconnect();
            Assert.True(Networks.IsDisposed(first));
            // The test waits briefly before reconnecting the same network.
            Thread.Sleep(100);

            ICanChannel again = Connect(network, BaudRateMode.Baud_500KBit);
            // Identifier includes the client number, so equal identifiers mean the reconnect got
            // the same client back.
            Assert.Equal(first.Identifier, again.Identifier);
            ICanChannel b = Connect(Networks.Named(networks, Chan2), BaudRateMode.Baud_500KBit);
            FrameCatcher received = new FrameCatcher(again);
            b.Send(new CanIdentifier(false, 0x101), new byte[] { 1 });
            // The reconnected channel still receives frames from the other channel.
            received.Expect(new CanIdentifier(false, 0x101), new byte[] { 1 });
        }
    }
}
