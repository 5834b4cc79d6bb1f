namespace Obtanix.Can.RP1210
{
  // RP1210 command numbers for RP1210_SendCommand
  public enum Rp1210Command : short
  {
    RP1210_Set_All_Filters_States_to_Pass = 3,
    RP1210_Flush_Tx_Rx_Buffers = 39,
    RP1210_Get_Protocol_Connection_Speed = 45,
    // not an RP1210 command: a number outside the standard's, which an adapter answers with ERR_COMMAND_NOT_SUPPORTED
    RP1210_Set_Protocol_Connection_Speed = 999
  }
}
