/*
 * Holds one received CAN frame: its identifier, its payload bytes and its receive time, all set
 * once in the constructor.
 */
using System;

namespace Obtanix.Can {
  public class ReceivedFrameInfo {
    public readonly CanIdentifier Identifier;
    public readonly byte[] Data;
    public readonly DateTime WhenReceived;

    public ReceivedFrameInfo(CanIdentifier identifier, byte[] data, DateTime whenReceived) {
      Identifier = identifier;
      Data = data;
      WhenReceived = whenReceived;
    }
  }
}
