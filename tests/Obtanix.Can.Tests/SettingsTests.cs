/*
 * Checks the validity rules of the CANopen, XCP and network property classes, the PropertyChanged
 * events that network properties raise, and how network properties are read back through binary
 * serialization. Older stored forms are rebuilt by filling a SerializationInfo by hand and calling
 * the deserialization constructor directly. In every such case the result holds both a CANopen and
 * an XCP entry.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Obtanix.DataAccess;
using Xunit;

namespace Obtanix.Can.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Builds an XCP device entry from a command and a response identifier under one fixed
        /// device name.
        /// </summary>
        private static XcpProtocolProperties.DeviceIdentifier Device(CanIdentifier command, CanIdentifier response)
        {
            return new XcpProtocolProperties.DeviceIdentifier(command, response, "ECU");
        }

        [Fact]
        public void CanOpenTimeoutIsValidFromHalfASecondToThreeSeconds()
        {
            // Values just outside each end (0.4 s and 3.1 s) are invalid, and 1.5 s inside the
            // range is valid.
            Assert.False(new CanOpenProtocolProperties(TimeSpan.FromSeconds(0.4)).AreValid);
            Assert.True(new CanOpenProtocolProperties(TimeSpan.FromSeconds(1.5)).AreValid);
            Assert.False(new CanOpenProtocolProperties(TimeSpan.FromSeconds(3.1)).AreValid);
        }

        [Fact]
        public void XcpNeedsIdentifiersAndStandardOnesUpTo2457()
        {
            XcpProtocolProperties xcp = new XcpProtocolProperties();
            // New XCP properties have no device identifiers and are invalid.
            Assert.False(xcp.AreValid);
            CanIdentifier tooHigh = new CanIdentifier(true, 2458);
            // Built as extended and then switched to standard, giving a standard identifier of
            // 2458, one above the limit in the test name.
            tooHigh.IsExtended = false;
            xcp.LastUsedDeviceIdentifiers = new[] { Device(new CanIdentifier(false, 0x100), tooHigh) };
            Assert.False(xcp.AreValid);
            // The 2457 limit applies only to standard identifiers, so a large extended response
            // identifier is valid.
            xcp.LastUsedDeviceIdentifiers = new[] { Device(new CanIdentifier(false, 0x100), new CanIdentifier(true, 0x18FF0000)) };
            Assert.True(xcp.AreValid);
        }

        [Fact]
        public void NetworkPropertiesNeedADefinedBaudRate()
        {
            CanNetwork.NetworkProperties properties = new CanNetwork.NetworkProperties(BaudRateMode.Baud_250KBit,
                new IProtocolProperties[] { new CanOpenProtocolProperties(TimeSpan.FromSeconds(1)), new XcpProtocolProperties() });
            Assert.True(properties.AreValid);
            // 17 is cast in as a baud rate value the test expects to be undefined.
            properties.BaudRate = (BaudRateMode)17;
            Assert.False(properties.AreValid);
        }

        [Fact]
        public void ChangesOfTheCurrentProtocolRaisePropertyChanged()
        {
            CanOpenProtocolProperties canOpen = new CanOpenProtocolProperties(TimeSpan.FromSeconds(1));
            XcpProtocolProperties xcp = new XcpProtocolProperties();
            CanNetwork.NetworkProperties properties = new CanNetwork.NetworkProperties(BaudRateMode.AutoDetection, new IProtocolProperties[] { canOpen, xcp });
            int changes = 0;
            properties.PropertyChanged += delegate () { changes++; };
            // A change to the current protocol's timeout is passed on as one PropertyChanged from
            // the network properties.
            canOpen.Timeout = TimeSpan.FromSeconds(2);
            Assert.Equal(1, changes);
            properties.CurrentProtocol = xcp;
            Assert.Equal(2, changes);
            // Once CANopen is no longer current, its changes no longer raise PropertyChanged, so
            // the count stays at 2.
            canOpen.Timeout = TimeSpan.FromSeconds(1);
            Assert.Equal(2, changes);
        }

        [Fact]
        public void SavedPropertiesComeBack()
        {
            XcpProtocolProperties xcp = new XcpProtocolProperties();
            xcp.LastUsedDeviceIdentifiers = new[] { Device(new CanIdentifier(false, 0x100), new CanIdentifier(true, 0x18FF0001)) };
            CanNetwork.NetworkProperties saved = new CanNetwork.NetworkProperties(BaudRateMode.Baud_1000KBit,
                new IProtocolProperties[] { new CanOpenProtocolProperties(TimeSpan.FromSeconds(2.5)), xcp }, xcp);
            BinaryFormatter formatter = new BinaryFormatter();
            MemoryStream stream = new MemoryStream();
            formatter.Serialize(stream, saved);
            stream.Position = 0;
            CanNetwork.NetworkProperties read = (CanNetwork.NetworkProperties)formatter.Deserialize(stream);

            Assert.Equal(BaudRateMode.Baud_1000KBit, read.BaudRate);
            // After the round trip the current protocol is the same object as the XCP entry in the
            // list, so that shared reference survives.
            Assert.Same(read.Protocols[1], read.CurrentProtocol);
            Assert.Equal(TimeSpan.FromSeconds(2.5), ((CanOpenProtocolProperties)read.Protocols[0]).Timeout);
            XcpProtocolProperties.DeviceIdentifier device = ((XcpProtocolProperties)read.CurrentProtocol).LastUsedDeviceIdentifiers[0];
            Assert.Equal(new CanIdentifier(false, 0x100), device.CommandId);
            Assert.Equal(new CanIdentifier(true, 0x18FF0001), device.ResponseId);
        }

        [Fact]
        public void OlderSavedFormsComeBackWithBothProtocols()
        {
            SerializationInfo timeoutOnly = new SerializationInfo(typeof(CanNetwork.NetworkProperties), new FormatterConverter());
            // The field names are those that NetworkProperties reads while deserializing; this
            // older form holds only a baud rate and a CANopen timeout in milliseconds.
            timeoutOnly.AddValue("_baudRateMode", BaudRateMode.Baud_125KBit);
            timeoutOnly.AddValue("_timeoutMilliseconds", 2000);
            CanNetwork.NetworkProperties read = new CanNetwork.NetworkProperties(timeoutOnly, new StreamingContext());
            Assert.Equal(BaudRateMode.Baud_125KBit, read.BaudRate);
            // The 2000 ms timeout becomes a 2 second CANopen entry, which is current and first,
            // with an XCP entry added second.
            Assert.Equal(TimeSpan.FromSeconds(2), ((CanOpenProtocolProperties)read.CurrentProtocol).Timeout);
            Assert.Same(read.CurrentProtocol, read.Protocols[0]);
            Assert.IsType<XcpProtocolProperties>(read.Protocols[1]);

            CanOpenProtocolProperties canOpen = new CanOpenProtocolProperties(TimeSpan.FromSeconds(1));
            SerializationInfo oneProtocol = new SerializationInfo(typeof(CanNetwork.NetworkProperties), new FormatterConverter());
            oneProtocol.AddValue("_baudRateMode", BaudRateMode.Baud_500KBit);
            oneProtocol.AddValue("_currentProtocol", canOpen);
            oneProtocol.AddValue("_protocols", new IProtocolProperties[] { canOpen });
            read = new CanNetwork.NetworkProperties(oneProtocol, new StreamingContext());
            // A stored list with only CANopen keeps that same instance first and gets an XCP entry
            // appended.
            Assert.Equal(new IProtocolProperties[] { canOpen, read.Protocols[1] }, read.Protocols);
            Assert.IsType<XcpProtocolProperties>(read.Protocols[1]);
        }
    }
}
