/*
 * Wraps the native OafIpc library: each public method forwards one-to-one to a cdecl import in the
 * nested OAFIPC0100 class, with no added state, checks or error handling.
 */
#region

using System.Runtime.InteropServices;

#endregion

namespace Daybreak.IPC
{
    internal static class OafIpcPlugin
    {
        /// <summary>
        /// Mirrors the integer codes returned by the native reply call, so these numeric values
        /// must match the library's.
        /// </summary>
        public enum ReplyType
        {
            Error = -1,
            Empty = 0,
            Message = 1,
            ConnectionClose = 2
        }

        /// <summary>
        /// Library name used by every DllImport; the loader resolves it to the platform file name,
        /// such as OafIpc.dll on Windows.
        /// </summary>
        private const string pluginName = "OafIpc";

        public static bool Connect()
        {
            return OAFIPC0100.OafIpc_Connect();
        }

        public static bool ConnectLoosePerms()
        {
            return OAFIPC0100.OafIpc_ConnectLoosePerms();
        }

        public static void Disconnect()
        {
            OAFIPC0100.OafIpc_Disconnect();
        }

        public static void Destroy()
        {
            OAFIPC0100.OafIpc_Destroy();
        }

        public static bool IsConnected()
        {
            return OAFIPC0100.OafIpc_IsConnected();
        }

        public static void Send(string message)
        {
            OAFIPC0100.OafIpc_Send(message);
        }

        /// <summary>
        ///     Gets the PID of the IPC server (OAF)
        /// </summary>
        /// <returns>PID</returns>
        public static int GetServerProcessId()
        {
            return OAFIPC0100.OafIpc_GetServerProcessId();
        }

        public static ReplyType GetReply(out string message, out int code)
        {
            return OAFIPC0100.OafIpc_GetReply(out message, out code);
        }

        private static class OAFIPC0100
        {
            /// <summary>
            /// With no MarshalAs attribute, a bool return is marshalled as a 4-byte Win32 BOOL, so
            /// the native functions must return that width.
            /// </summary>
            [DllImport(pluginName, CallingConvention = CallingConvention.Cdecl)]
            public static extern bool OafIpc_Connect();

            [DllImport(pluginName, CallingConvention = CallingConvention.Cdecl)]
            public static extern bool OafIpc_ConnectLoosePerms();

            [DllImport(pluginName, CallingConvention = CallingConvention.Cdecl)]
            public static extern void OafIpc_Disconnect();

            [DllImport(pluginName, CallingConvention = CallingConvention.Cdecl)]
            public static extern void OafIpc_Destroy();

            [DllImport(pluginName, CallingConvention = CallingConvention.Cdecl)]
            public static extern bool OafIpc_IsConnected();


            /// <summary>
            /// The string is marshalled with the default DllImport character set, ANSI, so the
            /// native side receives a narrow, null-terminated copy.
            /// </summary>
            [DllImport(pluginName, CallingConvention = CallingConvention.Cdecl)]
            public static extern void OafIpc_Send(string message);

            /// <summary>
            /// The message arrives as a BSTR, which the marshaller converts to a managed string and
            /// frees.
            /// </summary>
            [DllImport(pluginName, CallingConvention = CallingConvention.Cdecl)]
            public static extern ReplyType OafIpc_GetReply(
                [MarshalAs(UnmanagedType.BStr)] out string message, out int code);

            [DllImport(pluginName, CallingConvention = CallingConvention.Cdecl)]
            public static extern int OafIpc_GetServerProcessId();
        }
    }
}
