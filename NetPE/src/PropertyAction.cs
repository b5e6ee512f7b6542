using System;

namespace NetPE
{
    /// <summary>
    /// A button under a property grid: its text and what it runs, with the grid as the sender.
    /// </summary>
    public class PropertyAction
    {
        private string name;
        private EventHandler callback;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public EventHandler Callback
        {
            get { return callback; }
            set { callback = value; }
        }
    }
}
