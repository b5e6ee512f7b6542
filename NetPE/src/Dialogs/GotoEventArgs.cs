/*
 * Carries the integer position chosen for a goto event to its handlers.
 */
using System;

namespace NetPE.Dialogs
{
    public class GotoEventArgs : EventArgs
    {
        int pos;
        public GotoEventArgs(int pos)
        {
            this.pos = pos;
        }

        public int Position { get { return pos; } }
    }
}
