/*
 * Declares managed mirrors of several Windows Runtime enums and structs inside the partial
 * wclWinRT class, for other code of that class to pass across interop. The enums are uint-backed
 * with explicit values, and the structs rely on C#'s default sequential layout, so member values
 * and field order fix their binary form.
 */
using System;
using System.Runtime.InteropServices;

namespace wclCommon
{

public static partial class wclWinRT
{
#region Internal types

/// <summary>
/// The uint base type keeps each value four bytes wide when marshalled, and the explicit numbers
/// stay fixed even if members are reordered.
/// </summary>
public enum RoamingStates: uint
{
   RoamingStates_None = 0,
   RoamingStates_NotRoaming = 1,
   RoamingStates_Roaming = 2,
}

/// <summary>
/// Each field is marshalled as a 4-byte unsigned integer in declared order, so reordering the
/// fields changes which native field each one receives.
/// </summary>
public struct RoundTripTimeStatistics
{
  [MarshalAs(UnmanagedType.U4)]
  public UInt32 Variance;
  [MarshalAs(UnmanagedType.U4)]
  public UInt32 Max;
  [MarshalAs(UnmanagedType.U4)]
  public UInt32 Min;
  [MarshalAs(UnmanagedType.U4)]
  public UInt32 Sum;
}

public enum SocketActivityConnectedStandbyAction: uint
{
   SocketActivityConnectedStandbyAction_DoNotWake = 0,
   SocketActivityConnectedStandbyAction_Wake = 1,
}

public enum SocketProtectionLevel: uint
{
   SocketProtectionLevel_PlainSocket = 0,
   SocketProtectionLevel_Ssl = 1,
   SocketProtectionLevel_SslAllowNullEncryption = 2,
   SocketProtectionLevel_BluetoothEncryptionAllowNullAuthentication = 3,
   SocketProtectionLevel_BluetoothEncryptionWithAuthentication = 4,
   SocketProtectionLevel_Ssl3AllowWeakEncryption = 5,
   SocketProtectionLevel_Tls10 = 6,
   SocketProtectionLevel_Tls11 = 7,
   SocketProtectionLevel_Tls12 = 8,
}

public enum SocketQualityOfService: uint
{
   SocketQualityOfService_Normal = 0,
   SocketQualityOfService_LowLatency = 1,
}

/// <summary>
/// Inside wclWinRT this nested struct hides System.TimeSpan, so an unqualified TimeSpan here means
/// this single 64-bit Duration, not the System type.
/// </summary>
public struct TimeSpan
{
  [MarshalAs(UnmanagedType.I8)]
  public Int64 Duration;
}

public enum TrustLevel: uint
{
   BaseTrust = 0,
   PartialTrust = 1,
   FullTrust = 2,
}

public enum UnicodeEncoding: uint
{
   UnicodeEncoding_Utf8 = 0,
   UnicodeEncoding_Utf16LE = 1,
   UnicodeEncoding_Utf16BE = 2,
}

public enum WebAccountState: uint
{
   WebAccountState_None = 0,
   WebAccountState_Connected = 1,
   WebAccountState_Error = 2,
}

#endregion Internal types
}


}
