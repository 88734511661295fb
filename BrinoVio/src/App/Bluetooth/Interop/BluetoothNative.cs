/*
 * Converts between textual Bluetooth addresses and six-byte ConfigBytes records, copies and
 * allocates ANSI and UTF-16 strings in unmanaged memory for native calls, and logs exceptions.
 * Addresses are stored byte-reversed: the first hex pair of the text lands in Slot6 and the last
 * in Slot1, and FormatAddress restores the text order. Strings from AllocAnsiString or
 * AllocUnicodeString stay in the process heap until passed to the matching Free method. Every
 * method except WriteErrorLog catches its own exceptions and hands them to WriteErrorLog, so
 * callers get a default result (zeros, empty string, null or the unchanged start pointer) instead
 * of an exception; WriteErrorLog itself swallows any failure.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Records;

namespace App.Bluetooth.Interop
{
    internal class BluetoothNative
    {
        /// <summary>
        /// Expects exactly 17 characters, six two-digit hex pairs each followed by one separator
        /// except the last; the separator characters themselves are never checked, and any other
        /// length yields all six slots set to zero. For "00:1A:7D:DA:71:13" the loop reads index 0
        /// into Slot6 (0x00), 3 into Slot5 (0x1A) and so on to 15 into Slot1 (0x13). A null address
        /// or a non-hex pair throws, the error is logged, and the record is returned with only the
        /// slots filled before the failure.
        /// </summary>
        internal static ConfigBytes ParseMacAddress(string address)
        {
            ConfigBytes result = new ConfigBytes();
            try
            {
                if (address.Length != 17)
                {
                    result.Slot1 = 0;
                    result.Slot2 = 0;
                    result.Slot3 = 0;
                    result.Slot4 = 0;
                    result.Slot5 = 0;
                    result.Slot6 = 0;
                    return result;
                }
                // Visits 0, 3, 6, 9, 12 and 15, the start of each pair; the bound 16 ends the loop
                // right after the pair at 15.
                for (int index = 0; index < 16; index += 3)
                {
                    byte value = (byte)int.Parse(address.Substring(index, 2), NumberStyles.AllowHexSpecifier);
                    switch (index)
                    {
                        case 0:
                            result.Slot6 = value;
                            break;
                        case 3:
                            result.Slot5 = value;
                            break;
                        case 6:
                            result.Slot4 = value;
                            break;
                        case 9:
                            result.Slot3 = value;
                            break;
                        case 12:
                            result.Slot2 = value;
                            break;
                        case 15:
                            result.Slot1 = value;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog(ex.Message, ex.StackTrace);
            }
            return result;
        }

        /// <summary>
        /// Formats six bytes as "XX:XX:XX:XX:XX:XX", the reverse of ParseMacAddress: Slot6 comes
        /// first.
        /// </summary>
        internal static string FormatAddress(ConfigBytes address)
        {
            try
            {
                // X2 pads each byte to two uppercase digits, so 0x0A prints as "0A" and an address
                // parsed from lowercase text comes back uppercase.
                return string.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}", address.Slot6, address.Slot5, address.Slot4, address.Slot3, address.Slot2, address.Slot1);
            }
            catch (Exception ex)
            {
                WriteErrorLog(ex.Message, ex.StackTrace);
            }
            return "";
        }

        /// <summary>
        /// Copies a zero-terminated UTF-16 string by keeping only the low 8 bits of each code unit,
        /// so 0x00E9 becomes 0xE9 and 0x4E2D becomes 0x2D; no code page conversion is done. Target
        /// needs one byte per source unit plus the terminator, and the start of target is returned
        /// so the call can be nested.
        /// </summary>
        internal static unsafe sbyte* CopyUnicodeToAnsi(sbyte* target, ushort* source)
        {
            sbyte* start = target;
            try
            {
                while (*source != 0)
                {
                    *target = (sbyte)(*source);
                    target++;
                    source++;
                }
                *target = 0;
            }
            catch (Exception ex)
            {
                WriteErrorLog(ex.Message, ex.StackTrace);
            }
            return start;
        }

        /// <summary>
        /// Widens each byte, read unsigned, so 0xE9 becomes 0x00E9. Target must have room for the
        /// source length plus the terminating zero.
        /// </summary>
        internal static unsafe ushort* CopyAnsiToUnicode(ushort* target, sbyte* source)
        {
            ushort* start = target;
            try
            {
                while (*source != 0)
                {
                    *target = (ushort)(byte)(*source);
                    target++;
                    source++;
                }
                *target = 0;
            }
            catch (Exception ex)
            {
                WriteErrorLog(ex.Message, ex.StackTrace);
            }
            return start;
        }

        /// <summary>
        /// Returns null for null text, otherwise a zero-terminated copy made by Marshal with the
        /// system ANSI code page; it must be released with FreeAnsiString. Null also comes back
        /// when the allocation throws, so a null result means either case.
        /// </summary>
        internal static unsafe sbyte* AllocAnsiString(string text)
        {
            try
            {
                if (text == null)
                {
                    return null;
                }
                IntPtr buffer = Marshal.StringToHGlobalAnsi(text);
                return (sbyte*)buffer.ToPointer();
            }
            catch (Exception ex)
            {
                WriteErrorLog(ex.Message, ex.StackTrace);
            }
            return null;
        }

        /// <summary>
        /// Same as AllocAnsiString but produces a UTF-16 copy, two bytes per character plus a
        /// two-byte terminator, released with FreeUnicodeString.
        /// </summary>
        internal static unsafe ushort* AllocUnicodeString(string text)
        {
            try
            {
                if (text == null)
                {
                    return null;
                }
                IntPtr buffer = Marshal.StringToHGlobalUni(text);
                return (ushort*)buffer.ToPointer();
            }
            catch (Exception ex)
            {
                WriteErrorLog(ex.Message, ex.StackTrace);
            }
            return null;
        }

        /// <summary>
        /// Releases memory from AllocAnsiString with FreeHGlobal; a null pointer is ignored, so the
        /// null returned by a failed allocation can be passed without a check.
        /// </summary>
        internal static unsafe void FreeAnsiString(sbyte* text)
        {
            try
            {
                if (text == null)
                {
                    return;
                }
                Marshal.FreeHGlobal((IntPtr)text);
            }
            catch (Exception ex)
            {
                WriteErrorLog(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Counterpart of FreeAnsiString for pointers from AllocUnicodeString, with the same
        /// handling of null.
        /// </summary>
        internal static unsafe void FreeUnicodeString(ushort* text)
        {
            try
            {
                if (text == null)
                {
                    return;
                }
                Marshal.FreeHGlobal((IntPtr)text);
            }
            catch (Exception ex)
            {
                WriteErrorLog(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Each entry is the local time, the message, the stack trace and a dashed separator line,
        /// every part ended with CRLF.
        /// </summary>
        internal static void WriteErrorLog(string message, string stackTrace)
        {
            try
            {
                string entry = "";
                DateTime now = DateTime.Now;
                entry = string.Concat(entry, now.ToString(), "\r\n");
                entry = string.Concat(entry, message, "\r\n");
                entry = string.Concat(entry, stackTrace, "\r\n");
                entry = string.Concat(entry,
                    "----------------------------------------------------------------------------------------------------------\r\n");
                // FileMode.Append creates the file but not the folder. If the Valleza\Bluetooth
                // folder is absent, the open throws, nothing is written and the two host log calls
                // below are skipped.
                FileStream stream = new FileStream(string.Concat(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "\\Valleza\\Bluetooth\\error.log"), FileMode.Append);
                StreamWriter writer = new StreamWriter(stream);
                writer.Write(entry);
                writer.Close();
                valleza.Plugins.Bluetooth.CFBluetooth.WriteLog(string.Concat("##### BLUETOOTH EXCEPTION, SEE BLUETOOTH/ERROR.LOG #####", message));
                valleza.Plugins.CFTools.writeLog("BrinoVio", string.Concat("##### BLUETOOTH EXCEPTION, SEE BLUETOOTH/ERROR.LOG #####", message));
            }
            catch (Exception)
            {
            }
        }
    }
}
