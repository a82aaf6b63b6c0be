/*
 * Opens one VISA session through visa32 native calls and reads string or short attributes from it.
 * The default resource manager is opened on the first open and kept open. Only one instrument
 * session can be open at a time: opening again before close throws InvalidOperationException.
 * close releases the session first and then the manager, resetting both handles so the helper can
 * be opened again. Reading an attribute needs an open session, and returns false only when VISA
 * reports the attribute as unsupported.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Keysight.CommandExpert.Source.IviNet
{
    public class VisaHelper
    {
        /// <summary>
        /// Marks a handle that is not open, for both the manager and the session.
        /// </summary>
        private const int INVALID_VI = -1;
        private const uint _VI_ERROR = 0x80000000;
        private const uint VI_ERROR_NSUP_ATTR = _VI_ERROR + 0x3FFF001D;
        public const uint VI_ATTR_MANF_ID = 0x3FFF00D9;
        public const uint VI_ATTR_MANF_NAME = 0xBFFF0072;
        public const uint VI_ATTR_MODEL_CODE = 0x3FFF00DF;
        public const uint VI_ATTR_MODEL_NAME = 0xBFFF0077;
        public const uint VI_ATTR_PXI_SLOT_LWIDTH = 0x3FFF0241;
        public const uint VI_ATTR_PXI_CHASSIS = 0x3FFF0206;
        private int _rm = INVALID_VI;
        private int _vi = INVALID_VI;

        public VisaHelper()
        {
        }

        public bool open(string name)
        {
            if (_rm == INVALID_VI)
            {
                NativeMethods.viOpenDefaultRM(out _rm);
            }

            if (_vi != INVALID_VI)
            {
                throw new InvalidOperationException();
            }
            // Passes zero for the mode and timeout arguments.
            var status = NativeMethods.viOpen(_rm, name, 0, 0, out _vi);
            if ((int)status < 0)
            {
                _vi = INVALID_VI;
                throw new InvalidOperationException();
            }

            // Only a status of exactly zero returns true; any other non-negative status opens the
            // session but returns false.
            if (status == 0)
            {
                return true;
            }

            return false;
        }

        public void open(string name, int timeout)
        {
            if (_rm == INVALID_VI)
            {
                NativeMethods.viOpenDefaultRM(out _rm);
            }

            if (_vi != INVALID_VI)
            {
                throw new InvalidOperationException();
            }
            // Same as above but with the given open timeout, and without telling a zero status
            // from other successful ones.
            if ((int)NativeMethods.viOpen(_rm, name, 0, timeout, out _vi) < 0)
            {
                _vi = INVALID_VI;
                throw new InvalidOperationException();
            }
        }

        public void close()
        {
            // The session is closed before the manager that opened it.
            if (_vi != INVALID_VI)
            {
                NativeMethods.viClose(_vi);
                _vi = INVALID_VI;
            }
            if (_rm != INVALID_VI)
            {
                NativeMethods.viClose(_rm);
                _rm = INVALID_VI;
            }
        }
        public bool get_attribute(uint attrName, out short attrValue)
        {
            if (_vi == INVALID_VI)
            {
                throw new InvalidOperationException();
            }
            attrValue = 0;
            // Attribute values are read into a 256-byte buffer.
            byte[] value = new byte[256];
            if (NativeMethods.viGetAttribute(_vi, attrName, value) == VI_ERROR_NSUP_ATTR)
            {
                return false;
            }
            // Takes the first two bytes of the buffer as an Int16 in the machine's byte order.
            attrValue = BitConverter.ToInt16(value, 0);

            return true;
        }

        public bool get_attribute(uint attrName, out string attrValue)
        {
            if (_vi == INVALID_VI)
            {
                throw new InvalidOperationException();
            }
            attrValue = null;
            byte[] value = new byte[256];
            if (NativeMethods.viGetAttribute(_vi, attrName, value) == VI_ERROR_NSUP_ATTR)
            {
                return false;
            }
            int len;
            // The string ends at the first zero byte, and that many bytes are decoded as ASCII.
            for (len = 0; value[len] != 0; len++)
                ;
            attrValue = Encoding.ASCII.GetString(value, 0, len);

            return true;
        }
        /// <summary>
        /// Turns off best-fit mapping, so strings marshaled as LPStr throw on characters that have
        /// no ANSI equivalent instead of being silently replaced.
        /// </summary>
        [System.Runtime.InteropServices.BestFitMapping(false, ThrowOnUnmappableChar = true)]
        private class NativeMethods
        {
            // Functions specific to Resource Manager Miscellaneous Services
            [DllImport("visa32.Dll")]
            public static extern UInt32 viOpenDefaultRM(out int vi);
            [DllImport("visa32.Dll")]
            public static extern UInt32 viOpen(int sesn, [MarshalAs(UnmanagedType.LPStr)]string name, int mode, int timeout, out int vi);
            [DllImport("visa32.Dll")]
            public static extern UInt32 viClose(int vi);
            [DllImport("visa32.Dll")]
            public static extern UInt32 viGetAttribute(int vi, UInt32 attrName, Byte[] attrValue);
            // Unformatted read/write
            [DllImport("visa32.Dll")]
            public static extern UInt32 viRead(int vi, Byte[] buf, int cnt, out int retCnt);
            [DllImport("visa32.Dll")]
            public static extern UInt32 viWrite(int vi, Byte[] buf, int cnt, out int retCnt);
        }
    }
}
