/*
 * Holds the shared enums, data holders and static helpers for the wifi code. The enums give
 * numeric values for adapter options, scan modes, network kinds, authentication modes, cipher
 * algorithms and temporary profile templates. NetworkInfo describes one network and
 * WirelessAdapter describes one adapter. AuthTypeVal turns an authentication mode into a short
 * label, and DetermineTempProfileType picks a profile template from a NetworkInfo's authentication
 * and cipher. HandleResult turns an integer result code into a message. None of the helpers uses
 * fields, so they share no state and can be called in any order.
 */
using System;

namespace WiFi
{
    /// <summary>
    /// Represents auxillary class for operations with wifi
    /// </summary>
    public class WifiAux
    {
        #region Public Properties / Methods

        /// <summary>
        /// Enumerates options of network adapter;
        /// </summary>
        public enum AdapterOption
        {
            /// <summary>
            /// Some members share a value: 32768 and 16384 each appear under two names, so
            /// Enum.ToString cannot tell those pairs apart. The NETTYPE values 0 to 2 all fit
            /// within the two bits of ADAPTER_NETTYPE (3).
            /// </summary>
            ADAPTER_NETTYPE = 3,
            ADAPTER_USEWINDOWS = 32768,
            ADAPTER_CONNECTFLAG = 16384,
            NETTYPE_ANY = 2,
            NETTYPE_APONLY = 1,
            NETTYPE_ADHOCONLY = 0,
            USEWINDOWS_FLAG = 32768,
            CONNECTFLAG_FLAG = 16384,
            NOTHING_FLAG = 17
        }

        /// <summary>
        /// Enumerates scan modes
        /// </summary>
        public enum ScanMode
        {
            /// <summary>
            /// Implicit values are 0 and 1, so reordering these members changes their numbers.
            /// </summary>
            SCAN_REFRESH,
            SCAN_SEARCH
        }

        /// <summary>
        /// Enumerates network types
        /// </summary>
        public enum NetworkType
        {
            /// <summary>
            /// Numbering starts at 1, so INDEPENDENT is 2 and ANY is 3. The default value 0 matches
            /// no member.
            /// </summary>
            DOT11_BSS_TYPE_INFRASTRUCTURE = 1,
            DOT11_BSS_TYPE_INDEPENDENT,
            DOT11_BSS_TYPE_ANY
        }

        /// <summary>
        /// Enumerates authentication types
        /// </summary>
        public enum AuthType
        {
            /// <summary>
            /// Implicit values run from 0 to 7 in declaration order, so inserting a member shifts
            /// every later number. Open is 0, which is also what a new NetworkInfo's AuthType
            /// holds.
            /// </summary>
            NDIS802_11AUTHMODEOPEN,
            NDIS802_11AUTHMODESHARED,
            NDIS802_11AUTHMODEAUTOSWITCH,
            NDIS802_11AUTHMODEWPA,       
            NDIS802_11AUTHMODEWPAPSK,    
            NDIS802_11AUTHMODEWPANONE,   
            NDIS802_11AUTHMODEWPA2,      
            NDIS802_11AUTHMODEWPA2PSK
        }

        /// <summary>
        /// Enumeration temporary profile templates
        /// </summary>
        public enum TempProfile
        {
            /// <summary>
            /// TEMPLATE_EMPTY is 0 and is the fallback DetermineTempProfileType returns for any
            /// authentication other than open or shared.
            /// </summary>
            TEMPLATE_EMPTY,
            TEMPLATE_UNSECURE_OPEN,
            TEMPLATE_WEP_OPEN,
            TEMPLATE_UNSECURE_SHARED,
            TEMPLATE_WEP_SHARED
        }

        /// <summary>
        /// Represents wireless network's information
        /// </summary>
        public class NetworkInfo
        {
            /// <summary>
            /// A fresh NetworkInfo has AuthType open (0) and CipherMode NONE (0), so
            /// DetermineTempProfileType yields TEMPLATE_UNSECURE_OPEN for it. IsSecure and
            /// SignalStrength are not read by any method here.
            /// </summary>
            public string SSID;
            public AuthType AuthType;
            public CipherMode CipherMode;
            public int SignalStrength;
            public NetworkType NetworkType;
            public bool IsSecure;
        }

        /// <summary>
        /// Enumerates cipher modes
        /// </summary>
        public enum CipherMode
        {
            /// <summary>
            /// WPA_USE_GROUP and RSN_USE_GROUP are both 0x100, so a value of 0x100 may print as
            /// either name. WEP104 (0x05) and WEP (0x101) are the two values
            /// DetermineTempProfileType treats as WEP.
            /// </summary>
            DOT11_CIPHER_ALGO_NONE = 0x00,
            DOT11_CIPHER_ALGO_WEP40 = 0x01,
            DOT11_CIPHER_ALGO_TKIP = 0x02,
            DOT11_CIPHER_ALGO_CCMP_AES = 0x04,
            DOT11_CIPHER_ALGO_WEP104 = 0x05,
            DOT11_CIPHER_ALGO_WPA_USE_GROUP = 0x100,
            DOT11_CIPHER_ALGO_RSN_USE_GROUP = 0x100,
            DOT11_CIPHER_ALGO_WEP = 0x101
        }

        /// <summary>
        /// Represent struct with information of wireless adapter
        /// </summary>
        public struct WirelessAdapter
        {
            /// <summary>
            /// As a struct, it is copied on assignment, so changing a copy leaves the original
            /// unchanged. Guid is kept as a plain string.
            /// </summary>
            public int ID;
            public int WifiID;
            public string Name;
            public string Guid;
        }

        /// <summary>
        /// Returns authentication type in string format
        /// </summary>
        /// <param name="at">auth type</param>
        public static string AuthTypeVal(AuthType at)
        {
            // All five WPA and WPA2 modes collapse to the same "WPA" label. A cast value outside
            // the enum, such as (AuthType)8, reaches default and gets an empty string.
            switch(at)
            {
                case AuthType.NDIS802_11AUTHMODEOPEN:
                    return "Open";
                case AuthType.NDIS802_11AUTHMODESHARED:
                    return "Shared";
                case AuthType.NDIS802_11AUTHMODEAUTOSWITCH:
                    return "Auto";
                case AuthType.NDIS802_11AUTHMODEWPA:
                case AuthType.NDIS802_11AUTHMODEWPAPSK:
                case AuthType.NDIS802_11AUTHMODEWPANONE:
                case AuthType.NDIS802_11AUTHMODEWPA2:
                case AuthType.NDIS802_11AUTHMODEWPA2PSK:
                    return "WPA";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Determines type of temporary profile for specified wireless network settings
        /// </summary>
        /// <param name="nwi">network information</param>
        /// <returns>type of temporary profile</returns>
        public static TempProfile DetermineTempProfileType(NetworkInfo nwi)
        {
            // Only AuthType and CipherMode decide the result. A null nwi throws
            // NullReferenceException on this first read.
            if (nwi.AuthType == AuthType.NDIS802_11AUTHMODEOPEN)
            {
                // A WEP (0x101) or WEP104 (0x05) cipher takes the WEP template; any other falls
                // through to the unsecure template.
                if (nwi.CipherMode == CipherMode.DOT11_CIPHER_ALGO_WEP || nwi.CipherMode == CipherMode.DOT11_CIPHER_ALGO_WEP104)
                {
                    return TempProfile.TEMPLATE_WEP_OPEN;
                }
                else
                {
                    return TempProfile.TEMPLATE_UNSECURE_OPEN;
                }
            }
            else if (nwi.AuthType == AuthType.NDIS802_11AUTHMODESHARED)
            {
                // Same WEP test as the open case. Any other cipher value under shared
                // authentication yields the unsecure shared template.
                if (nwi.CipherMode == CipherMode.DOT11_CIPHER_ALGO_WEP || nwi.CipherMode == CipherMode.DOT11_CIPHER_ALGO_WEP104)
                {
                    return TempProfile.TEMPLATE_WEP_SHARED;
                }
                else
                {
                    return TempProfile.TEMPLATE_UNSECURE_SHARED;
                }
            }

            // Auto-switch and every WPA or WPA2 mode end here whatever their cipher. For example,
            // WPA2PSK with CCMP_AES gives TEMPLATE_EMPTY.
            return TempProfile.TEMPLATE_EMPTY;
        }

        /// <summary>
        /// Maps an integer result code to a message, with null meaning success. The listed error
        /// codes start at 0x70000000. 0x70000000 and 0x7000000D both mean an unspecified error, but
        /// their text differs in capitalisation.
        /// </summary>
        public static string HandleResult(int result)
        {
            switch(result)
            {
                //Specified errors of SDK
                case 0x70000000:
                    return "Unspecified Error";
                case 0x70000001:
                    return "initialization error";
                case 0x70000002:
                    return "enumeration error";
                case 0x70000003:
                    return "incorrect adapter index specified";
                case 0x70000004:
                    return "too small buffer";
                case 0x70000005:
                    return "error at getting a setting";
                case 0x70000006:
                    return "adapter is busy";
                case 0x70000007:
                    return "invalid network index is specified";
                case 0x70000008:
                    return "invalid profile index is specified";
                case 0x70000009:
                    return "error at applying a setting";
                case 0x7000000A:
                    return "profile not found";
                case 0x7000000B:
                    return "invalid parameter";
                case 0x7000000C:
                    return "the list of networks or profiles has been changed";
                case 0x7000000D:
                    return "unspecified error";
                case 0x7000000E:
                    return "adapter not found";
                case 0x7000000F:
                    return "error at discovering available networks";
                case 0x70000010:
                    return "no current network";
                case 0x70000011:
                    return "unsupported feature";
                case 0x70000012:
                    return "service does not exist";
                case 0x70000013:
                    return "access denied";
                case 0x70000014:
                    return "service disabled";
                case 0x70000015:
                    return "ping timeout";
                case 0x70000016:
                    return "ping failed";
                case 0x70000017:
                    return "cannot get IP of host";
                case 0x70000020:
                    return "too many temporary profiles have been created";
                case 0x70000021:
                    return "Cannot create XML Document Object";
                case 0x70000022:
                    return "Invalid profile template has been specified";
                case 0x70000023:
                    return "Cannot load XML document";
                case 0x70000024:
                    return "Cannot save XML document";
                case 0x70000025:
                    return "Option not found in the temporary profile";
                case 0x70000026:
                    return "Option in the temporary profile has invalid value";
                case 0x70000027:
                    return "Some options of temporary profile are invalid";
                case 0x70000028:
                    return "Record or item not found";

                //Errors of specific version
                case 0x700000F0:
                    return "feature is not supported in trial version";
                case 0x700000F1:
                    return "trial version is expired";

                //No errors:
                case 0:
                    // Success gives null rather than an empty string, so callers can test for
                    // null. Code that concatenates the result or calls string methods on it must
                    // check for null first.
                    return null;

                //Default error msg
                default:
                    // Any value not listed lands here, including the gaps 0x70000018 to 0x7000001F
                    // and every negative number. For example, 0x70000018 returns "Unspecified
                    // result".
                    return "Unspecified result";
            }
        }

        #endregion
    }
}
