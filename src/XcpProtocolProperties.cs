/*
 * Serializable XCP protocol settings holding two lists of command and response identifier pairs,
 * each pair with an alias. The list properties copy data in and out and raise PropertyChanged on
 * every set. GetObjectData and the deserializing constructor store and restore only those two
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Obtanix.DataAccess;
using Obtanix.Utility;

namespace Obtanix.Can 
{
  [Serializable]
  public class XcpProtocolProperties : IProtocolProperties, ISerializable
  {
    internal const string Name = "XCP";
    internal static CanIdentifier DefaultBroadcastId = new CanIdentifier(false, 0x0);

    [Serializable]
    public struct DeviceIdentifier
    {
      public CanIdentifier CommandId;
      public CanIdentifier ResponseId;
      public string Alias;

      public DeviceIdentifier(CanIdentifier commandID, CanIdentifier responseID, string alias)
      {
        CommandId = commandID;
        ResponseId = responseID;
        Alias = alias;
      }
    }
    /// <summary>
    /// Not serialized, so subscribed handlers are not carried into stored data.
    /// </summary>
    [field: NonSerialized]
    public event Action PropertyChanged;
    List<DeviceIdentifier> _lastUsedDeviceIdentifiers = new List<DeviceIdentifier>();
    List<DeviceIdentifier> _lastConnectedDeviceIds = new List<DeviceIdentifier>();

    public XcpProtocolProperties()
    {
    }

    /// <summary>
    /// The lists are read only when the stored data has no "_broadcastId" entry; otherwise the
    /// field initializers leave both lists empty.
    /// </summary>
    public XcpProtocolProperties(SerializationInfo info, StreamingContext context)
    {
      if (info.Exists("_broadcastId") == false)
      {
        _lastUsedDeviceIdentifiers = (List<DeviceIdentifier>)info.GetValue("_lastUsedDeviceIdentifiers", typeof(List<DeviceIdentifier>));
        _lastConnectedDeviceIds = (List<DeviceIdentifier>)info.GetValue("_lastConnectedDeviceIds", typeof(List<DeviceIdentifier>));
      }
    }

    public void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      info.AddValue("_lastUsedDeviceIdentifiers", _lastUsedDeviceIdentifiers);
      info.AddValue("_lastConnectedDeviceIds", _lastConnectedDeviceIds);
    }

    public DeviceIdentifier[] LastUsedDeviceIdentifiers
    {
      get
      { 
        // A list restored as null gives an empty array; otherwise a copy is returned, so callers
        // cannot change the stored list.
        if (_lastUsedDeviceIdentifiers == null) return (new DeviceIdentifier[0]);
        return _lastUsedDeviceIdentifiers.ToArray(); 
      }
      set 
      { 
        // Copies the array, so later changes to it do not affect these settings; a null value
        // throws from the List constructor.
        _lastUsedDeviceIdentifiers = new List<DeviceIdentifier>(value); 
        SignalPropertyChanged(); 
      }
    }

    public DeviceIdentifier[] LastConnectedDeviceIdentifiers
    {
      get
      {
        if (_lastConnectedDeviceIds == null) return (new DeviceIdentifier[0]);
        return _lastConnectedDeviceIds.ToArray(); 
      }
      set 
      { 
        _lastConnectedDeviceIds = new List<DeviceIdentifier>(value); 
        SignalPropertyChanged(); 
      }
    }

    /// <summary>
    /// False when any standard, non-extended command or response ID is above 2457, and false for an
    /// empty list; extended IDs are not range-checked.
    /// </summary>
    public bool AreValid
    {
      get
      {
        foreach (var lastUsedDeviceIdentifier in _lastUsedDeviceIdentifiers)
        {
          if (!lastUsedDeviceIdentifier.CommandId.IsExtended)
          {
            if (lastUsedDeviceIdentifier.CommandId.Value > 2457u)
            {
              return false;
            }
          }
          if (!lastUsedDeviceIdentifier.ResponseId.IsExtended)
          {
            if (lastUsedDeviceIdentifier.ResponseId.Value > 2457u)
            {
              return false;
            }
          }          
        }
        return _lastUsedDeviceIdentifiers.Count > 0;
      }
    }

    public bool SupportsMultipleConnections
    {
      get { return true; }
    }

    public override string ToString()
    {
      return Name;
    }

    void SignalPropertyChanged()
    {
      if (PropertyChanged != null) { PropertyChanged(); }
    }
  }
}
