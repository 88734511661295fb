/*
 * Exposes a static relay that asks GapService for passkey information.
 */
using Gap;

namespace Relay
{
    internal class GapRelay
    {
        public GapRelay()
        {
        }

        public static void RelayPairCheck()
        {
            GapService.GetPasskeyInfo();
        }
    }
}
