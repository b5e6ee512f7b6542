/*
 * Turns hex text into an int offset and hands it to Goto subscribers.
 */
using System;
using System.Globalization;

namespace NetPE.Dialogs
{
    /// <summary>
    /// Asks for an offset in hex.
    /// </summary>
    public class GotoDialog : HexInputDialog
    {
        public event EventHandler<GotoEventArgs> Goto;

        public GotoDialog()
            : base("Goto...", "Offset (hex) :")
        {
        }

        protected override bool Accept(string hex)
        {
            int pos;
            // "1F" gives 31, but HexNumber does not accept a "0x" prefix, so such text fails and
            // no Goto is raised.
            if (!int.TryParse(hex, NumberStyles.HexNumber, null, out pos))
                return false;
            if (Goto != null)
                Goto(this, new GotoEventArgs(pos));
            return true;
        }
    }
}
