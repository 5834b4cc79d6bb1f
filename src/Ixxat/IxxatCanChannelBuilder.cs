/*
 * Enumerates IXXAT devices through the VCI device manager and makes one builder per CAN resource
 * on each device, skipping other bus types. Each builder keeps the device's hardware id object and
 * a display string. CreateChannel passes the id to IxxatCANChannel, which finds the device again
 * by that id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Ixxat.Vci3;
using Ixxat.Vci3.Bal;

namespace Obtanix.Can.Ixxat
{
    public class IxxatCanChannelBuilder : ICanChannelBuilder
    {
        public static ICanChannelBuilder[] CreateChannelBuilders(ISynchronizeInvoke synchronizingObject)
        {
            var output = new List<ICanChannelBuilder>();

            // If the device manager cannot be reached, the error is traced and whatever was
            // collected is returned, which may be an empty array.
            try
            {
                using (IVciDeviceManager deviceManager = VciServer.GetDeviceManager() as IVciDeviceManager)
                {
                    using (IVciDeviceList deviceList = deviceManager.GetDeviceList() as IVciDeviceList)
                    {
                        foreach (IVciDevice device in deviceList)
                        {
                            // Per-device catch: a device whose bus access layer fails to open is
                            // traced and skipped, and enumeration continues.
                            try
                            {
                                using (IDisposable devDispose = device as IDisposable)
                                {
                                    using (IDisposable busAccDispose = device.OpenBusAccessLayer() as IDisposable)
                                    {
                                        // The bus access layer and each resource are disposed
                                        // after listing; builders keep the id, description and bus
                                        // name read here, not the device or resource objects.
                                        foreach (IBalResource resource in ((IBalObject)busAccDispose).Resources)
                                        {
                                            using (resource as IDisposable)
                                            {
                                                if (resource.BusType != VciBusType.Can)
                                                    continue;
                                                output.Add(new IxxatCanChannelBuilder(device, resource, synchronizingObject));
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Trace.WriteLine(e);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return output.ToArray();
        }

        private readonly object _adapterId;
        private readonly string _canChannelIdentifier;
        private readonly ISynchronizeInvoke _synchronizingObject;

        private IxxatCanChannelBuilder(IVciDevice adapter, IBalResource bus, ISynchronizeInvoke synchronizingObject)
        {
            // The raw id object is kept for the equality test in
            // IxxatCANChannel.CreateBusAccessLayer; only the display text is trimmed.
            _adapterId = adapter.UniqueHardwareId;
            
            // NUL characters are stripped from both ends of the id text, so HW1234 followed by two
            // NULs becomes HW1234.
            string adapterId = adapter.UniqueHardwareId.ToString().Trim(new[] {'\0'});
            
            // For example, description "Adapter", id "HW1234" and bus "CAN-1" give "Adapter HW1234
            // CAN-1".
            _canChannelIdentifier = adapter.Description +  " " + adapterId + " " + bus.BusName;

            _synchronizingObject = synchronizingObject;
        }

        public ICanChannel CreateChannel(ICanApplicationProtocolFactory applicationProtocolFactory, BaudRateMode baudRate)
        {
            // Opens a new channel on each call; baud rate handling, including auto-detection, is
            // left to IxxatCANChannel.
            return new IxxatCANChannel(applicationProtocolFactory, _adapterId, baudRate, _synchronizingObject);
        }

        public string CanChannelIdentifier
        {
            get { return _canChannelIdentifier; }
        }
    }
}
