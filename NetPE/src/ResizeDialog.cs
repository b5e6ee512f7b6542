using System.Globalization;
using NetPE.Dialogs;

namespace NetPE
{
    /// <summary>
    /// Asks for the new length of a stream, in hex.
    /// </summary>
    public class ResizeDialog : HexInputDialog
    {
        private long newSize;

        public ResizeDialog()
            : base("Resize...", "New size (hex) :")
        {
        }

        public long NewSize
        {
            get { return newSize; }
        }

        protected override bool Accept(string hex)
        {
            return long.TryParse(hex, NumberStyles.HexNumber, null, out newSize);
        }
    }
}
