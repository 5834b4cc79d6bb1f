/*
 * Finds the RP1210 drivers installed on the machine and makes one channel builder per CAN device,
 * or one per channel when a device reports several. CreateChannelBuilders reads the master
 * RP121032.ini in the Windows folder, then each listed driver's own INI for its name, CAN formats,
 * CAN protocols, devices and speeds, and passes these values into each builder. CreateChannel
 * later turns a builder's stored values into a connected Rp1210CanChannel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Obtanix.Utility;

namespace Obtanix.Can.RP1210
{
  public class Rp1210CanChannelBuilder : ICanChannelBuilder
  {
    readonly int _deviceID;
    readonly int _channel;
    readonly List<string> _baudRates;
    readonly List<string> _CANFormats;
    readonly string _DLL;
    readonly string _canChannelIdentifier;
    readonly ISynchronizeInvoke _synchronizingObject;

    public Rp1210CanChannelBuilder(int deviceID, int channel, string DLL, string canChannelIdentifier, List<string> baudRates,
      List<string> CANFormats, ISynchronizeInvoke synchronizingObject)
    {
      _canChannelIdentifier = canChannelIdentifier;
      _synchronizingObject = synchronizingObject;
      _deviceID = deviceID;
      _channel = channel;
      _DLL = DLL;
      _baudRates = baudRates;
      _CANFormats = CANFormats;
    }
    /// <summary>
    /// Win32 INI reader behind IniReadValue.
    /// </summary>
    [DllImport("kernel32", CharSet = CharSet.Ansi)]
    private static extern int GetPrivateProfileString(String section, String key, String def, StringBuilder retVal, int size, String filePath);

    /// <summary>
    /// Reads one key into a 1024-character buffer; an absent key gives the empty default, and
    /// longer values are cut to the buffer size.
    /// </summary>
    public static string IniReadValue(string Section, string Key, string path)
    {
      StringBuilder temp = new StringBuilder(1024);
      GetPrivateProfileString(Section, Key, "", temp, temp.Capacity, path);
      return temp.ToString();
    }
    /// <summary>
    /// Any exception is traced, and the builders gathered before it are still returned. If the
    /// master INI is missing, the result is empty.
    /// </summary>
    public static ICanChannelBuilder[] CreateChannelBuilders(ISynchronizeInvoke synchronizingObject)
    {
      var CanChannelBuilders = new List<ICanChannelBuilder>();

      try
      {
        string DLLPath = System.Environment.SystemDirectory;
        string INIPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string RP1210INIPath = INIPath + Path.DirectorySeparatorChar + "RP121032.ini";
        if (File.Exists(RP1210INIPath))
        {
          // Comma-separated implementation names, trimmed and with empty entries dropped; each
          // name is the base of both the driver's INI and DLL file names.
          var APIImplementations = IniReadValue("RP1210Support", "APIImplementations", RP1210INIPath).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
          var int_APIImplementations = APIImplementations.Select(p => p.Trim()).ToList();
          foreach (var API_GUID_String in int_APIImplementations)
          {
            // For a name N, N.ini must be in the Windows folder and N.dll in the system directory.
            string vendorIniFile = INIPath + Path.DirectorySeparatorChar + API_GUID_String + ".ini";
            string vendorDllFile = DLLPath + Path.DirectorySeparatorChar + API_GUID_String + ".dll";

            //here we check to see if .ini and .dll files exist, otherwise we just skip over and move on to the next implementation
            //we don't want this code to crash just because some missing driver
            if (File.Exists(vendorIniFile) && File.Exists(vendorDllFile))
            {
              string VendorName = IniReadValue("VendorInformation", "Name", vendorIniFile).Trim();
              //check to see if our DLL supports CAN and if yes also get CAN baud rates and formats
              var CANFormatsSupported = IniReadValue("VendorInformation", "CANFormatsSupported", vendorIniFile).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
              var int_CANFormatsSupported = CANFormatsSupported.Select(p => p.Trim()).ToList();

              var Protocols = IniReadValue("VendorInformation", "Protocols", vendorIniFile).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
              var int_Protocols = Protocols.Select(p => p.Trim()).ToList();
              // The sets merge devices and speeds across all CAN protocols of one driver, so a
              // device listed under two protocols still gets one set of builders.
              var allCANBaudRates = new HashSet<string>();
              var allCANDevices = new HashSet<string>();
              // Only protocols whose ProtocolString equals "CAN" exactly, without trimming, add
              // devices and speeds.
              foreach (var protocol in int_Protocols)
              {
                //Check to see if this Vendor Protocol is CAN
                if (IniReadValue("ProtocolInformation" + protocol, "ProtocolString", vendorIniFile) == "CAN")
                {
                  //Pickup important properties for this protocol from ini
                  allCANDevices.UnionWith(IniReadValue("ProtocolInformation" + protocol, "Devices", vendorIniFile).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(p=>p.Trim()));
                  allCANBaudRates.UnionWith(IniReadValue("ProtocolInformation" + protocol, "ProtocolSpeed", vendorIniFile).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(p=>p.Trim()));
                }
              }

              //go through each Device ID present in all of the CAN devices
              foreach (var Device_ID in allCANDevices)
              {
                //if multiplechannels support is there then create multiple builders
                //else create one builder

                string MultiCANChannels = IniReadValue("DeviceInformation" + Device_ID, "MultiCANChannels", vendorIniFile).Trim();
                string DeviceDescription = IniReadValue("DeviceInformation" + Device_ID, "DeviceDescription", vendorIniFile).Trim();
                int noChannels = 0;
                // A numeric MultiCANChannels value n makes builders for channels 1 to n, so "2"
                // gives Chan 1 and Chan 2 and "0" gives none; a missing or non-numeric value makes
                // one builder with channel 0.
                if (int.TryParse(MultiCANChannels, out noChannels))
                {
                  for (int Channel_ID = 0; Channel_ID < noChannels; Channel_ID++)
                  {
                    // Convert.ToInt16 throws for a device ID that is not a 16-bit number, which
                    // ends the whole scan in the catch below. Each builder gets its own copy of
                    // the speed list but shares the driver's format list.
                    CanChannelBuilders.Add(new Rp1210CanChannelBuilder(Convert.ToInt16(Device_ID), Channel_ID + 1,
                                                             vendorDllFile, VendorName + " " + DeviceDescription + " Device " + Device_ID + " Chan " + (Channel_ID + 1),
                                                            allCANBaudRates.ToList(), int_CANFormatsSupported, synchronizingObject));
                      
                  }
                }
                else
                {
                  CanChannelBuilders.Add(new Rp1210CanChannelBuilder(Convert.ToInt16(Device_ID), 0,
                                                             vendorDllFile, VendorName + " " + DeviceDescription + " Device " + Device_ID,
                                                            allCANBaudRates.ToList(), int_CANFormatsSupported, synchronizingObject)); //0 for one channel
                }
              }

            }
          }
        }
      }
      catch (Exception e)
      {
        Trace.WriteLine(e);
      }
      return CanChannelBuilders.ToArray();
    }

    /// <summary>
    /// Each call builds a new channel, and the channel loads the DLL and connects a client right
    /// away.
    /// </summary>
    public  ICanChannel CreateChannel(ICanApplicationProtocolFactory applicationProtocolFactory,
                                            BaudRateMode baudRate)
    {
      return new Rp1210CanChannel(applicationProtocolFactory, _deviceID, _channel, _DLL, _baudRates, _CANFormats, baudRate, _synchronizingObject);
    }

    public string CanChannelIdentifier 
    { 
      get { return _canChannelIdentifier; } 
    }
  }
}
