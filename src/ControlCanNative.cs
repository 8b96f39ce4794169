/*
 * Declares the ControlCAN.dll entry points and the structures they exchange; ControlCanReceiver
 * calls them in the order open device, init channel, start channel, receive, and on shutdown reset
 * then close.
 */
using System.Runtime.InteropServices;

namespace BmsMonitor.App.Can;

internal static class ControlCanNative
{
    /// <summary>
    /// Device type code passed as the first argument to each ControlCAN.dll call.
    /// </summary>
    internal const uint VciUsbCan2 = 4;
    /// <summary>
    /// Success result of the open, init and start calls; the receiver treats any other result as
    /// failure.
    /// </summary>
    internal const uint StatusOk = 1;

    /// <summary>
    /// Pack = 1 places the byte fields and arrays one after another with no padding bytes between
    /// them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct VciCanObj
    {
        public uint Id;
        public uint TimeStamp;
        public byte TimeFlag;
        public byte SendType;
        public byte RemoteFlag;
        public byte ExternFlag;
        public byte DataLen;

        /// <summary>
        /// Marshalled as exactly eight inline bytes; the receiver reads only the first DataLen of
        /// them.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] Data;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] Reserved;
    }

    /// <summary>
    /// Passed by ref to VCI_InitCAN.
    /// </summary>
    internal struct VciInitConfig
    {
        public uint AccCode;
        public uint AccMask;
        public uint Reserved;
        public byte Filter;
        public byte Timing0;
        public byte Timing1;
        public byte Mode;
    }

    [DllImport("ControlCAN.dll", CallingConvention = CallingConvention.StdCall)]
    internal static extern uint VCI_OpenDevice(uint deviceType, uint deviceIndex, uint reserved);

    [DllImport("ControlCAN.dll", CallingConvention = CallingConvention.StdCall)]
    internal static extern uint VCI_CloseDevice(uint deviceType, uint deviceIndex);

    [DllImport("ControlCAN.dll", CallingConvention = CallingConvention.StdCall)]
    internal static extern uint VCI_InitCAN(uint deviceType, uint deviceIndex, uint canIndex, ref VciInitConfig config);

    [DllImport("ControlCAN.dll", CallingConvention = CallingConvention.StdCall)]
    internal static extern uint VCI_StartCAN(uint deviceType, uint deviceIndex, uint canIndex);

    [DllImport("ControlCAN.dll", CallingConvention = CallingConvention.StdCall)]
    internal static extern uint VCI_ResetCAN(uint deviceType, uint deviceIndex, uint canIndex);

    /// <summary>
    /// The native side fills the [Out] array, length gives its capacity, and the receiver treats
    /// the result as the number of filled entries.
    /// </summary>
    [DllImport("ControlCAN.dll", CallingConvention = CallingConvention.StdCall)]
    internal static extern uint VCI_Receive(
        uint deviceType,
        uint deviceIndex,
        uint canIndex,
        [Out] VciCanObj[] receive,
        uint length,
        int waitTime);
}
