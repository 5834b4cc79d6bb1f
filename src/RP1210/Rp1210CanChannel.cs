/*
 * Drives one CAN channel through an RP1210 driver DLL loaded at run time. The constructor loads
 * the DLL and binds its exports to the delegates below. It then connects a client with a protocol
 * string built from the baud rate, the channel and the driver's CAN format codes, and starts a
 * Reader for that client. Send packs an identifier and payload into the driver's message layout,
 * and Clear flushes the driver's buffers. Dispose stops the reader, disconnects the client and
 * frees the DLL, in that order, and every driver call after connecting uses the client ID kept in
 * _clientID.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Obtanix.Utility;

namespace Obtanix.Can.RP1210
{
  internal class Rp1210CanChannel : CanChannel
  {
    // Note: The byte ordering is networking format (MSB first) - regardless of the native hosting system
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate Int16 RP1210_ClientConnect(IntPtr hwndClient, Int16 nDeviceID, StringBuilder fpchProtocol,
                                        Int32 lTxBufferSize, Int32 lRcvBufferSize, Int16 nIsAppPacketizingIncomingMsgs);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate Int16 RP1210_ClientDisconnect(Int16 nClientID);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate Int16 RP1210_GetErrorMsg(Int16 ErrorCode, StringBuilder fpchDescription);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate Int16 RP1210_GetHardwareStatus(Int16 nClientID, [Out] byte[] fpchClientInfo, Int16 nInfoSize, Int16 nBlockOnRequest);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate Int16 RP1210_SendMessage(Int16 nClientID, [Out] byte[] fpchClientMessage, Int16 nMessageSize, Int16 nNotifyStatusOnTx, Int16 nBlockOnSend);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate Int16 RP1210_SendCommand(Int16 nCommandNumber, Int16 nClientID, [Out] byte[] fpchClientCommand, Int16 nMessageSize);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate Int16 RP1210_ReadMessage(Int16 nClientID, [Out] byte[] fpchAPIMessage, Int16 nBufferSize, Int16 nBlockOnRead);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate void RP1210_ReadVersion(ref char fpchDLLMajorVersion, ref char fpchDLLMinorVersion,
                                     ref char fpchAPIMajorVersion, ref char fpchAPIMinorVersion);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate Int16 RP1210_ReadDetailedVersion(Int16 nClientID, StringBuilder fpchAPIVersionInfo,
                                              StringBuilder fpchDLLVersionInfo, StringBuilder fpchFWVersionInfo);

    /// <summary>
    /// The four offsets index the 64-byte buffer that GoOnBus passes to RP1210_GetHardwareStatus;
    /// the two status bytes are decoded through the masks below.
    /// </summary>
    const int HARDWARESTATUS_HARDWARESTATUSINDEX = 0;  // offset of RP1210HardwareStatus field in status block
    const int HARDWARESTATUS_CONNECTEDCLIENTSINDEX = 1;  // offset of number of clients attached to hardware in status block
    const int HARDWARESTATUS_CANSTATUSINDEX = 6;  // offset of Rp1210CanStatus field in status block
    const int HARDWARESTATUS_CANCLIENTSINDEX = 7;  // offset of number of clients attached to CAN network in status block
    const byte RP1210HardwareStatusMask = 0x0F;  // RP1210 hardware status bits are in the lower nibble
    const byte Rp1210CanStatusMask = 0x0F;  // RP1210 CAN status bits are in the lower nibble

    readonly short _deviceID;
    readonly int _channel;
    /// <summary>
    /// Set by GoOnBus from RP1210_ClientConnect, which returns a client handle or an error code in
    /// the same Int16; clientIDIsValid tells the two apart.
    /// </summary>
    short _clientID;
    readonly Reader _reader;
    /// <summary>
    /// Text placed after "Baud=" in the connect string: a bps or kbit number chosen by GetBaudRate,
    /// or "Auto".
    /// </summary>
    string _baudRate;
    /// <summary>
    /// Built in GoOnBus once the client is connected, and returned by Identifier.
    /// </summary>
    string _uniqueID;
    readonly string _DLL;
    /// <summary>
    /// Speed strings from the driver's INI; GetBaudRate checks them to choose the bps or the kbit
    /// spelling.
    /// </summary>
    readonly System.Collections.Generic.List<string> _baudRates;
    /// <summary>
    /// CAN format codes from the driver's INI; GoOnBus chooses the connect string from them.
    /// </summary>
    readonly System.Collections.Generic.List<string> _CANFormats; 
    /// <summary>
    /// Owns the loaded DLL; every delegate below points into it, so Dispose frees it only after the
    /// disconnect call.
    /// </summary>
    Win32LibraryHandle library;
    /// <summary>
    /// The first five delegates are bound with GetFunction; the last four come from FindFunction,
    /// and each use of them is guarded by a null check.
    /// </summary>
    RP1210_ClientConnect Rp1210ClientConnect;
    RP1210_ClientDisconnect Rp1210ClientDisconnect;
    RP1210_SendMessage Rp1210SendMessage;
    public RP1210_SendCommand Rp1210SendCommand;
    public RP1210_ReadMessage Rp1210ReadMessage;
    RP1210_ReadVersion Rp1210ReadVersion;
    RP1210_ReadDetailedVersion Rp1210ReadDetailedVersion;
    RP1210_GetErrorMsg Rp1210GetErrorMsg;
    RP1210_GetHardwareStatus Rp1210GetHardwareStatus;


    /// <summary>
    /// Order matters here: _baudRates must be set before GetBaudRate reads it, LoadDLL must bind
    /// the delegates before GoOnBus calls them, and the message filter is configured only after the
    /// client exists. GoOnBus throws when the connect fails, so in that case no reader is started.
    /// </summary>
    public Rp1210CanChannel(ICanApplicationProtocolFactory applicationProtocolFactory, int deviceID,
                            int channel, string DLL, System.Collections.Generic.List<string> baudRates,
                            System.Collections.Generic.List<string> CANFormats, BaudRateMode baudRate,
                            ISynchronizeInvoke synchronizingObject)
      : base(synchronizingObject, applicationProtocolFactory)
    {
      _deviceID = (Int16)deviceID;
      _channel = channel;
      _baudRates = baudRates;
      _CANFormats = CANFormats;
      _baudRate = GetBaudRate(baudRate);
      _DLL = DLL;
      LoadDLL();
      GoOnBus();
      if (applicationProtocolFactory != null)
      {
        applicationProtocolFactory.ConfigureMessageFilter(this);
      }

      // The reader is created only for a client ID in the 0 to 127 range, which is why Dispose
      // checks _reader for null.
      if (clientIDIsValid())
      {
        _reader = new Reader(_clientID, this, OnMessageReceived, ReaderUnrecoverableError);
      }      
    }

    /// <summary>
    /// Treats 0 through 127 as a client handle and any other value as an error code; for example a
    /// return of 3 is client 3, while a return of 200 is traced as an RP1210Error.
    /// </summary>
    bool clientIDIsValid()
    {
      return _clientID >= 0 && _clientID <= 127;
    }

    /// <summary>
    /// For device 1, channel 0, client 3, speed "500000" and DLL name "X" this gives "Device 1 :
    /// Channel 0 : Client 3 : Baud 500000 : X - RP1210".
    /// </summary>
    static string UniqueID(int deviceID, int channel, string DLL, int clientID, string baudInbps)
    {
      return string.Format("Device {0} : Channel {1} : Client {2} : Baud {3} : {4} - RP1210", deviceID, channel, clientID, baudInbps, DLL);
    }

    /// <summary>
    /// IsDisposed makes the teardown run once, while base.Dispose is called every time. The reader,
    /// which uses the same client ID, is disposed before that client is disconnected. The library
    /// is released only after the disconnect call, because that call runs code inside it. A failed
    /// disconnect is only traced.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (!IsDisposed)
      {
        if (disposing)
        {
          if (_reader != null)
          {
            _reader.Dispose();
          }
          Int16 status = Rp1210ClientDisconnect(_clientID);

          if (status != (int)RP1210Error.ERR_NOERROR)
            Trace.WriteLine(string.Format("Client Disconnect status: {0}", ((RP1210Error)status)));

          library.Dispose();

        }
      }
      base.Dispose(disposing);
    }

    public override string Identifier
    {
      get { return _uniqueID; }
    }

    /// <summary>
    /// Prefers the bps spelling when the driver lists it and falls back to kbit; for example, with
    /// speeds {"250", "500"}, Baud_500KBit finds no "500000" and returns "500".
    /// </summary>
    string GetBaudRate(BaudRateMode baudRate)
    {
      switch (baudRate)
      {
        case BaudRateMode.Baud_125KBit:
          if (_baudRates.Contains("125000"))
            return "125000";
          else
            return "125";
        case BaudRateMode.Baud_250KBit:
          if (_baudRates.Contains("250000"))
            return "250000";
          else
            return "250";
        case BaudRateMode.Baud_500KBit:
          if (_baudRates.Contains("500000"))
            return "500000";
          else
            return "500";
        case BaudRateMode.Baud_1000KBit:
          if (_baudRates.Contains("1000000"))
            return "1000000";
          else
            return "1000";
        case BaudRateMode.AutoDetection:
          return "Auto";
        // Any other mode throws. This runs in the constructor before LoadDLL, so in that case no
        // driver is loaded.
        default:
          throw new ArgumentException("Invalid baud rate specified: " + baudRate);
      }
    }

    /// <summary>
    /// The arguments are not passed on: the call sets every filter of this client to pass, and a
    /// failure is only traced.
    /// </summary>
    public override void ReceiveFilterAllow(uint idPattern, uint mask, bool isExtended)
    {
      Int16 status = Rp1210SendCommand((Int16)Rp1210Command.RP1210_Set_All_Filters_States_to_Pass, _clientID, null, 0);
      if (status != (int)RP1210Error.ERR_NOERROR)
        Trace.WriteLine(string.Format("Set All Filters States to Pass Command status: {0} {1}", ((RP1210Error)status), GetErrorMessage(status)));
    }

    /// <summary>
    /// Connects the client and prepares it. A failed connect throws, while every later driver call
    /// that fails is only traced. It also builds _uniqueID, which Identifier returns.
    /// </summary>
    void GoOnBus()
    {
      CheckDisposed();

      // Channel 0 stands for a device with one channel, so no Channel key is added; channel 2
      // gives ",Channel=2".
      string channelSuffix;
      if (_channel == 0)
        channelSuffix = "";
      else
        channelSuffix = ",Channel=" + _channel;

      // Formats are tried in the order 5, 1, 3, 2, and the first one present wins. For example,
      // baud "500000", channel 2 and formats {"1", "3"} give
      // "CAN:Baud=500000,SampleLocation=75,SJW=1,IDSize=B,Channel=2". When none is present, only
      // the channel is named and no baud rate is sent.
      if (_CANFormats.Contains("5"))
        _clientID = Rp1210ClientConnect(IntPtr.Zero, _deviceID, new StringBuilder("CAN:Baud=" + _baudRate + channelSuffix), 0, 0, 0);
      else if (_CANFormats.Contains("1"))
        _clientID = Rp1210ClientConnect(IntPtr.Zero, _deviceID, new StringBuilder("CAN:Baud=" + _baudRate + ",SampleLocation=75,SJW=1,IDSize=B" + channelSuffix), 0, 0, 0);
      else if (_CANFormats.Contains("3"))
        _clientID = Rp1210ClientConnect(IntPtr.Zero, _deviceID, new StringBuilder("CAN:Baud=" + _baudRate + ",TSEG1=12,TSEG2=1,SampleTimes=1,SJW=1,IDSize=B" + channelSuffix), 0, 0, 0);
      else if (_CANFormats.Contains("2"))
        _clientID = Rp1210ClientConnect(IntPtr.Zero, _deviceID, new StringBuilder("CAN:Baud=" + _baudRate + ",PROP_SEG=1,PHASE_SEG1=4,PHASE_SEG2=2,SJW=1,IDSize=B" + channelSuffix), 0, 0, 0);
      else if (_channel == 0)
        _clientID = Rp1210ClientConnect(IntPtr.Zero, _deviceID, new StringBuilder("CAN"), 0, 0, 0);
      else
        _clientID = Rp1210ClientConnect(IntPtr.Zero, _deviceID, new StringBuilder("CAN:Channel=" + _channel), 0, 0, 0);
      
      // On failure _clientID holds the error code, which is traced by name and description before
      // the exception is thrown.
      if (clientIDIsValid() == false)
      {
        Trace.WriteLine(string.Format("RP1210_ClientConnect status: {0} {1}", ((RP1210Error)_clientID), GetErrorMessage(_clientID)));
        throw new Exception("RP1210 Client Connect failed.");
      }

      // The value 1024 goes out as two bytes in host byte order from BitConverter; a failure is
      // traced and setup continues.
      Int16 status = Rp1210SendCommand((Int16)Rp1210Command.RP1210_Set_Protocol_Connection_Speed, _clientID, BitConverter.GetBytes((Int16)1024), 2);
      if (status != (int)RP1210Error.ERR_NOERROR)    
        Trace.WriteLine(string.Format("Get Protocol Connection Speed status: {0} {1}", ((RP1210Error)status), GetErrorMessage(status)));

      // Starts as the configured text; only the Auto case replaces it with the speed the driver
      // reports.
      var baudInbps = _baudRate;

      if(_baudRate == "Auto")
      {
        // The driver writes its speed as ASCII into this 17-byte buffer, and trailing NUL bytes
        // are trimmed, so "250000" followed by padding becomes "250000". If the query fails, the
        // identifier keeps "Auto".
        var desiredSpeed = new byte[17];
        desiredSpeed[0] = 0;
        Int16 result = Rp1210SendCommand((Int16)Rp1210Command.RP1210_Get_Protocol_Connection_Speed, _clientID, desiredSpeed, 17);
        if (result != (int)RP1210Error.ERR_NOERROR)    
          Trace.WriteLine(string.Format("Get Protocol Connection Speed status: {0} {1}", ((RP1210Error)result), GetErrorMessage(result)));
        else
          baudInbps = Encoding.ASCII.GetString(desiredSpeed).TrimEnd(new char[] { (char)0 });
      }
      // Only the DLL file name without its folder or extension is used, so a path ending in X.dll
      // contributes "X".
      _uniqueID = UniqueID(_deviceID,_channel, Path.GetFileNameWithoutExtension(_DLL), _clientID, baudInbps);

      // Optional export. The three 17-character buffers receive version strings that are only
      // traced.
      if (Rp1210ReadDetailedVersion != null)
      {
        StringBuilder APIVersionInfo = new StringBuilder(17);
        StringBuilder DLLVersionInfo = new StringBuilder(17);
        StringBuilder FWVersionInfo = new StringBuilder(17);

        status = Rp1210ReadDetailedVersion(_clientID, APIVersionInfo, DLLVersionInfo, FWVersionInfo);
        if (status != (int)RP1210Error.ERR_NOERROR)
          Trace.WriteLine(string.Format("Read Detailed Version status: {0} {1}", ((RP1210Error)status), GetErrorMessage(status)));
        else
        {
          Trace.WriteLine(string.Format("API Version: {0} DLL Version: {1}  FW Version: {2}", APIVersionInfo.ToString().Trim(), DLLVersionInfo.ToString().Trim(), FWVersionInfo.ToString().Trim()));
        }
      }

      if (Rp1210GetHardwareStatus != null)
      {
        byte[] ClientInfo = new byte[64];

        status = Rp1210GetHardwareStatus(_clientID, ClientInfo, 64, 0);
        if (status != (int)RP1210Error.ERR_NOERROR)
          Trace.WriteLine(string.Format("Get Hardware Status status: {0} {1}", ((RP1210Error)status), GetErrorMessage(status)));
        else
        {
          // Each status byte is masked to its low nibble before the cast, so a byte of 0x23 is
          // read as status 3; the client counts are printed as raw bytes.
          Trace.WriteLine(((RP1210HardwareStatus)(ClientInfo[HARDWARESTATUS_HARDWARESTATUSINDEX] & RP1210HardwareStatusMask)).ToString());
          Trace.WriteLine(string.Format("Total clients connected to hardware: {0}", ClientInfo[HARDWARESTATUS_CONNECTEDCLIENTSINDEX]));
          Trace.WriteLine(((Rp1210CanStatus)(ClientInfo[HARDWARESTATUS_CANSTATUSINDEX] & Rp1210CanStatusMask)).ToString());
          Trace.WriteLine(string.Format("CAN clients connected to hardware: {0}", ClientInfo[HARDWARESTATUS_CANCLIENTSINDEX]));
        }
      }

      // Leaves the new client passing all frames; a failure is only traced.
      status = Rp1210SendCommand((Int16)Rp1210Command.RP1210_Set_All_Filters_States_to_Pass, _clientID, null, 0);
      if (status != (int)RP1210Error.ERR_NOERROR)
        Trace.WriteLine(string.Format("Set All Filters States to Pass Command status: {0} {1}", ((RP1210Error)status), GetErrorMessage(status)));
    }

    /// <summary>
    /// An invalid library handle throws before any export is bound. The company, description and
    /// version lines come from the file's version resource and are written to the trace only.
    /// </summary>
    void LoadDLL()
    {
      library = Win32LibraryHandle.LoadLibrary(_DLL);
      if (library.IsInvalid)
        throw new Exception("Could not load library:  " + _DLL);
      Trace.WriteLine("Loaded RP1210 DLL:  " + _DLL);
      Trace.WriteLine("CompanyName: " + FileVersionInfo.GetVersionInfo(_DLL).CompanyName);
      Trace.WriteLine("FileDescription: " + FileVersionInfo.GetVersionInfo(_DLL).FileDescription);
      Trace.WriteLine("FileVersion: " + FileVersionInfo.GetVersionInfo(_DLL).FileVersion);
      Trace.WriteLine("LegalCopyright: " + FileVersionInfo.GetVersionInfo(_DLL).LegalCopyright);
      Trace.WriteLine("OriginalFilename: " + FileVersionInfo.GetVersionInfo(_DLL).OriginalFilename);
      Trace.WriteLine("ProductName: " + FileVersionInfo.GetVersionInfo(_DLL).ProductName);
      Trace.WriteLine("ProductVersion: " + FileVersionInfo.GetVersionInfo(_DLL).ProductVersion);

      Rp1210ClientConnect = library.GetFunction<RP1210_ClientConnect>("RP1210_ClientConnect");
      Rp1210ClientDisconnect = library.GetFunction<RP1210_ClientDisconnect>("RP1210_ClientDisconnect");
      Rp1210SendMessage = library.GetFunction<RP1210_SendMessage>("RP1210_SendMessage");
      Rp1210ReadMessage = library.GetFunction<RP1210_ReadMessage>("RP1210_ReadMessage");
      Rp1210SendCommand = library.GetFunction<RP1210_SendCommand>("RP1210_SendCommand");
      Rp1210ReadVersion = library.FindFunction<RP1210_ReadVersion>("RP1210_ReadVersion");
      Rp1210ReadDetailedVersion = library.FindFunction<RP1210_ReadDetailedVersion>("RP1210_ReadDetailedVersion");
      Rp1210GetErrorMsg = library.FindFunction<RP1210_GetErrorMsg>("RP1210_GetErrorMsg");
      Rp1210GetHardwareStatus = library.FindFunction<RP1210_GetHardwareStatus>("RP1210_GetHardwareStatus");

      // ReadVersion hands back each version part as a single char through ref arguments, and the
      // result is only traced.
      if (Rp1210ReadVersion != null)
      {
        char DLLMajorVersion = new char();
        char DLLMinorVersion = new char();
        char APIMajorVersion = new char();
        char APIMinorVersion = new char();

        Rp1210ReadVersion(ref DLLMajorVersion, ref DLLMinorVersion, ref APIMajorVersion, ref APIMinorVersion);

        Trace.WriteLine(string.Format("DLL Version: {0}.{1}  API Version: {2}.{3}", DLLMajorVersion,
          DLLMinorVersion, APIMajorVersion, APIMinorVersion));
      }

    }

    /// <summary>
    /// Builds the driver's message as one type byte (0 for a standard ID, 1 for an extended one),
    /// then the identifier most significant byte first, then the payload.
    /// </summary>
    public override void Send(CanIdentifier identifier, byte[] data)
    {
      CheckDisposed();
      if (data == null)
        throw new ArgumentNullException("data");

      // Standard IDs take two bytes and extended IDs four, so a standard frame with 8 data bytes
      // is 1 + 2 + 8 = 11 bytes long.
      bool isNormalSize = identifier.Size == CanIdentifier.SizeEnum.Standard;
      int numberIDBytes = isNormalSize ? 2 : 4;

      byte[] RP1210Data = new byte[1 + numberIDBytes + data.Length];

      RP1210Data[0] = (byte)(isNormalSize ? 0 : 1);
      for (int ix = 0; ix < numberIDBytes; ++ix)
      {
        // Shifts the identifier down by (numberIDBytes - 1 - ix) bytes; standard 0x123 gives 0x01,
        // 0x23, and extended 0x18FEF100 gives 0x18, 0xFE, 0xF1, 0x00.
        RP1210Data[1 + ix] = (byte)((identifier.Value >> ((numberIDBytes - 1 - ix) * 8)) & 0xff);
      }

      for (int ix = 0; ix < data.Length; ++ix)
      {
        RP1210Data[1 + numberIDBytes + ix] = data[ix];
      }

      // The notify and block flags are both 0. A full transmit buffer throws IOException to the
      // caller; any other error is traced and reported through SignalUnrecoverableError without
      // throwing.
      Int16 status = Rp1210SendMessage(_clientID, RP1210Data, (Int16)RP1210Data.Length, 0, 0);
      if (status == (Int16)RP1210Error.ERR_TX_BUFFER_OVERFLOW)
        throw new IOException("RP1210 SendMessage transmission buffer overflow");
      else if (status != (Int16)RP1210Error.ERR_NOERROR)
      {
        Trace.WriteLine(string.Format("Send Message status: {0}", ((RP1210Error)status)));
        SignalUnrecoverableError("RP1210 SendMessage no hardware");
      }
    }

    /// <summary>
    /// A failed flush is traced and thrown as IOException, which skips the filter reset; a failed
    /// filter reset is only traced.
    /// </summary>
    public override void Clear()
    {
      CheckDisposed();
      Int16 status = Rp1210SendCommand((Int16)Rp1210Command.RP1210_Flush_Tx_Rx_Buffers, _clientID, null, 0);
      if (status != (int)RP1210Error.ERR_NOERROR)
      {
        string sMessage = string.Format("Flush Tx Rx Buffers Command status: {0} {1}", ((RP1210Error)status), GetErrorMessage(status));
        Trace.WriteLine(sMessage);
        throw new IOException(sMessage);
      }

      status = Rp1210SendCommand((Int16)Rp1210Command.RP1210_Set_All_Filters_States_to_Pass, _clientID, null, 0);
      if (status != (int)RP1210Error.ERR_NOERROR)
        Trace.WriteLine(string.Format("Set All Filters States to Pass Command status: {0} {1}", ((RP1210Error)status), GetErrorMessage(status)));
    }

    /// <summary>
    /// Returns the driver's own text when RP1210_GetErrorMsg is exported and succeeds, using a
    /// 1024-character buffer. Otherwise, or when that call fails and is traced, it returns the
    /// RP1210Error name, and a code with no enum member prints as its number.
    /// </summary>
    public string GetErrorMessage(Int16 status)
    {
      if (Rp1210GetErrorMsg != null)
      {
        StringBuilder description = new StringBuilder(1024);
        Int16 result = Rp1210GetErrorMsg(status, description);
        if (result != (int)RP1210Error.ERR_NOERROR)
          Trace.WriteLine(string.Format("Get Error Message status: {0}", ((RP1210Error)result)));
        else
          return description.ToString();
      }
      return ((RP1210Error)status).ToString();
    }
    /// <summary>
    /// Called with the exception that stopped the reader. The message goes to
    /// SignalUnrecoverableError through SynchronizingObject.BeginInvoke, so the signal runs on that
    /// object's thread and this method returns without waiting for it.
    /// </summary>
    void ReaderUnrecoverableError(Exception exception)
    {
      Trace.WriteLine(string.Format("{0} Failure: {1}", _reader.GetType().FullName, exception));
      if (exception.InnerException != null) { Trace.WriteLine(string.Format("inner exception: {0}", exception.InnerException)); }
      SynchronizingObject.BeginInvoke(new Action<string>(SignalUnrecoverableError), new object[] { exception.Message });
    }
  }
}
