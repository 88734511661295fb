/*
 * Constructor stores the address in a static field, so every instance shares the latest value.
 */
using System;

namespace Session
{
    internal class DeviceHandle
    {
        static String _Passkey;
        static uint _BDAddr;

        public DeviceHandle(uint BDAddr)
        {
            _BDAddr = BDAddr;
        }

        public static void ClearSession()
        {
        }
    }
}
