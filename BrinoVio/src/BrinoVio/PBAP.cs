/*
 * Drives phonebook access for a device through native calls, with state shared process-wide.
 * Initialize stores the interface objects, copies the data folder path into a native buffer and
 * marks the module ready, and Destroy frees that buffer. GetPhonebook and GetCallList each ask
 * Module1.PullPhonebook for one object, picked by a numeric code. GetPhonebook then announces the
 * data folder through CFBluetooth.PIMEvent.
 */
using System;
using valleza.Plugins.Bluetooth;
using valleza.Plugins;
using App.Bluetooth.Interop;

namespace BrinoVio
{
    /// <summary>
    /// All state is static and shared by every caller, so Initialize and Destroy switch it on and
    /// off for the whole process.
    /// </summary>
    public class PBAP
    {
        private static BluetoothInterface bluetooth;
        private static HandsfreeBluetoothPhone handsfree;
        private static uint g_pbap_devHdl = 0;
        /// <summary>
        /// Set after the path buffer is filled and cleared after it is freed, so each Initialize
        /// pairs with one Destroy.
        /// </summary>
        private static bool InitializeFlag = false;

        /// <summary>
        /// The PIMEvent listener gets the data folder path right after PullPhonebook returns. The
        /// pull's return value is not checked.
        /// </summary>
        internal static void GetPhonebook (uint devHdl)
        {
            CFBluetooth.WriteLog ("PBAP:  GetPhonebook()");

            Module1.PullPhonebook (devHdl, 49);
            if (CFBluetooth.PIMEvent != null)
                CFBluetooth.PIMEvent (PIMHelper.DataFolder);

        }

        /// <summary>
        /// Each listed CallListType has its own PullPhonebook code. Any other value falls through
        /// the switch and pulls nothing.
        /// </summary>
        internal static void GetCallList (uint devHdl, CallListType cl)
        {
            CFBluetooth.WriteLog ("PBAP:  GetCallList(): " + cl);

            switch (cl)
            {
                case CallListType.Combined:
                    Module1.PullPhonebook (devHdl, 50);
                    break;
                case CallListType.IncomingCalls:
                    Module1.PullPhonebook (devHdl, 51);
                    break;
                case CallListType.OutgoingCalls:
                    Module1.PullPhonebook (devHdl, 52);
                    break;
                case CallListType.MissedCalls:
                    Module1.PullPhonebook (devHdl, 55);
                    break;
            }
        }

        /// <summary>
        /// Both instances are stored even when already initialized, but that case returns GENERIC
        /// without allocating again. The path buffer is 0x100 bytes and is filled with strcpy, so
        /// PIMHelper.DataFolder must fit in 255 ANSI bytes plus the terminator.
        /// </summary>
        unsafe internal static int Initialize (BluetoothInterface pBluetoothInst, HandsfreeBluetoothPhone pHeadsetInst)
        {
            int result = BTError.GENERIC;

            try
            {

                bluetooth = pBluetoothInst;
                handsfree = pHeadsetInst;

                CFBluetooth.WriteLog ("PBAP:  Initialize()");

                if (InitializeFlag)
                    return result;

                g_pbap_devHdl = 0;
                Module1.g_res_dir_path = (sbyte*)Module1.malloc (0x100);
                sbyte* folder = BluetoothNative.AllocAnsiString (PIMHelper.DataFolder);
                Module1.strcpy (Module1.g_res_dir_path, folder);
                // The temporary ANSI copy is freed as soon as its text is in the native buffer.
                BluetoothNative.FreeAnsiString (folder);
                InitializeFlag = true;
                CFBluetooth.WriteLog ("PBAP:  Initialize(): Handsfree Module Initialized");

                result = BTError.NONE;
            }
            catch (NullReferenceException nullex)
            {
                BluetoothNative.WriteErrorLog (nullex.Message, nullex.StackTrace);
            }
            catch (Exception ex)
            {
                BluetoothNative.WriteErrorLog (ex.Message, ex.StackTrace);
            }
            return result;
        }

        unsafe internal static int Destroy ()
        {
            int result = 0;
            try
            {
                CFBluetooth.WriteLog ("PBAP:  Destroy()");
                // A second Destroy without a new Initialize returns GENERIC instead of freeing
                // the buffer again.
                if (!InitializeFlag)
                {
                    CFBluetooth.WriteLog ("PBAP:  Destroy(): Not initialized, exiting");
                    result = BTError.GENERIC;
                    return (result);
                }
                Module1.free (Module1.g_res_dir_path);
                // The flag is cleared after the free, so the next Initialize allocates a fresh
                // buffer.
                InitializeFlag = false;
                return BTError.NONE;
            }
            catch (Exception ex)
            {
                BluetoothNative.WriteErrorLog (ex.Message, ex.StackTrace);
            }
            result = BTError.GENERIC;
            return result;
        }
    }
}
