/*
 * Turns the calling thread's last Win32 error code into its system message text through
 * FormatMessage, for debug output naming the API function that failed.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PELVERIA
{

    internal sealed class Debugging
    {
        internal const short FORMAT_MESSAGE_FROM_SYSTEM = 0x1000;
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int FormatMessage(int dwFlags,
            ref long lpSource, int dwMessageId, int dwLanguageId,
            StringBuilder lpBuffer, int nSize, int Arguments);

        /// <summary>
        /// Must run right after the failing API call, before another call changes the last error.
        /// It returns the function name and message framed by line breaks; FormatMessage writes at
        /// most 128 characters.
        /// </summary>
        internal string ResultOfAPICall(string functionName)
        {   //Gets the text for the returned error code.

            int bytes = 0;
            int errorCode = 0;
            string message = "";

            StringBuilder buffer = new StringBuilder(129);
            errorCode = Marshal.GetLastWin32Error();
            long unused = 0;

            bytes = FormatMessage(FORMAT_MESSAGE_FROM_SYSTEM, ref unused, errorCode, 0, buffer, 128, 0);
            message = buffer.ToString();

            // The returned count is the message length, and system messages end in a carriage
            // return and line feed, which are cut here.
            if (bytes > 2)
            {
                //Remove the end of line characters.
                message = message.Remove(bytes - 2, 2);
            }
            message = "\r\n" + functionName + "\r\nResult = " + message + "\r\n";
            return message;
        }
    }
}
