/*
 * Event data that carries a byte array, returned unchanged through Value.
 */
using System;

namespace NetPE.Dialogs
{
	public class FindEventArgs:EventArgs
	{
		private byte[] val;

		public FindEventArgs(byte[] val)
		{
			this.val=val;
		}

		public byte[] Value
		{
			get
			{
				return val;
			}
		}
	}
}
