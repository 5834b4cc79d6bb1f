using System;
using System.Threading;
using canlibCLSNET;
using Microsoft.Win32.SafeHandles;

namespace Obtanix.Can.Kvaser
{
    /// <summary>
    /// A WaitHandle that is signalled by the event handle of a Kvaser channel.
    /// </summary>
    public class CanEvent : WaitHandle
    {
        /// <param name="channelHandle">Handle to a Kvaser channel.</param>
        public CanEvent(int channelHandle)
        {
            int eventHandle;
            Canlib.canIoCtl(channelHandle, Canlib.canIOCTL_GET_EVENTHANDLE, out eventHandle);
            // ownsHandle is false, so disposing this wrapper never closes the channel's event
            // handle.
            SafeWaitHandle = new SafeWaitHandle(new IntPtr(eventHandle), false);
        }

        /// <summary>
        /// The Kvaser channel owns the event handle; detaching it before base disposal keeps this
        /// wrapper from touching it.
        /// </summary>
        protected override void Dispose(bool explicitDisposing)
        {
            SafeWaitHandle = null;
            base.Dispose(explicitDisposing);
        }

    }
}
