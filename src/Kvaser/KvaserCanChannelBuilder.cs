/*
 * Lists every Kvaser CANlib channel and makes one builder per channel index, initialising the
 * library once per process through a static flag. Each builder keeps the index and a display name.
 * CreateChannel opens a KvaserCanChannel on that index with the requested baud rate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using canlibCLSNET;

namespace Obtanix.Can.Kvaser
{
    public class KvaserCanChannelBuilder : ICanChannelBuilder
    {
        private static bool _libraryInitialized = false;
        /// <summary>
        /// Queries the driver each time it is read and throws if CANlib reports an error.
        /// </summary>
        static int ChannelCount
        {
            get
            {
                int channels;
                Canlib.canStatus status = Canlib.canGetNumberOfChannels(out channels);
                if (status != Canlib.canStatus.canOK)
                {
                    throw new Exception("Could not get the number of channels on the Kvaser CAN interface");
                }
                return channels;
            }
        }

        public static ICanChannelBuilder[] CreateChannelBuilders(ISynchronizeInvoke synchronizingObject)
        {
            List<ICanChannelBuilder> channelBuilders = new List<ICanChannelBuilder>();

            // Any exception, including a failed channel count, is traced, and the builders
            // gathered so far are returned, possibly none.
            try
            {
                // Initialize the Kvaser library only once
                if (!_libraryInitialized)
                {
                    Canlib.canInitializeLibrary();
                    _libraryInitialized = true;
                }

                // Create a builder for each channel 
                for (int channelNum = 0; channelNum < ChannelCount; channelNum++)
                {
                    // ChannelCount is re-read from the driver on every loop test, so the count is
                    // queried once per channel plus once more.
                    string channelName = GetChannelName(channelNum);
        
                    channelBuilders.Add(new KvaserCanChannelBuilder(channelNum, channelName, synchronizingObject));
                }
            }
            catch (Exception exc)
            {
                Trace.WriteLine(exc);
            }
            return channelBuilders.ToArray();
        }

        /// <summary>
        /// Prefixes "Kvaser " unless the name already contains "Kvaser" in any letter case:
        /// "Channel 1" becomes "Kvaser Channel 1", while "KVASER Channel 1" is kept as it is.
        /// </summary>
        static string GetChannelName(int channelNum)
        {
            object result;
            Canlib.canGetChannelData(channelNum, Canlib.canCHANNELDATA_CHANNEL_NAME, out result);
            string chName = result as string;
            if (chName.IndexOf("Kvaser", StringComparison.InvariantCultureIgnoreCase) < 0)
                chName = "Kvaser " + chName;
            return chName;
        }

        private readonly int _channelNumber;
        private readonly string _canChannelIdentifier;
        private readonly ISynchronizeInvoke _synchronizingObject;

        public KvaserCanChannelBuilder(int channelNumber, string canChannelIdentifier, ISynchronizeInvoke synchronizingObject)
        {
            _channelNumber = channelNumber;
            _canChannelIdentifier = canChannelIdentifier;
            _synchronizingObject = synchronizingObject;
        }

        public ICanChannel CreateChannel(ICanApplicationProtocolFactory applicationProtocolFactory, BaudRateMode baudRate)
        {
            // The channel number is the driver's channel index, and a new channel is opened on
            // each call.
            return new KvaserCanChannel(applicationProtocolFactory, _channelNumber, baudRate, _synchronizingObject);
        }

        public string CanChannelIdentifier
        {
            get { return _canChannelIdentifier; }
        }
     }
}
