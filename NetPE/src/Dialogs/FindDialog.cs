/*
 * Turns the spaceless text from HexInputDialog into bytes, two hex digits per byte, and raises
 * Find with them. Empty, odd-length or non-hex text is refused, so the base dialog shows its
 * message.
 */
using System;
using System.Globalization;

namespace NetPE.Dialogs
{
    /// <summary>
    /// Asks for the bytes to search for, as hex digits such as "4D 5A 90".
    /// </summary>
    public class FindDialog : HexInputDialog
    {
        public event EventHandler<FindEventArgs> Find;

        public FindDialog()
            : base("Find...", "Bytes (hex) :")
        {
        }

        protected override bool Accept(string hex)
        {
            if (hex.Length == 0 || hex.Length % 2 != 0)
                return false;
            // For example "4D5A90" has length 6 and gives 3 bytes: 0x4D, 0x5A and 0x90.
            byte[] val = new byte[hex.Length / 2];
            for (int i = 0; i < val.Length; i++)
                if (!byte.TryParse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, null, out val[i]))
                    return false;
            if (Find != null)
                Find(this, new FindEventArgs(val));
            return true;
        }
    }
}
