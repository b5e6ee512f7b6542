/*
 * Base for the editor panes: a scrolling control that holds one edited object and calls the
 * overridable RefreshData whenever a non-null object is assigned.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using NetPE.Core;
using NetPE.Core.Pe;

namespace NetPE
{
    public class BaseEditor: ContainerControl
    {
		private object obj;

        public BaseEditor()
        {
            AutoScroll = true;
            BackgroundImageLayout = ImageLayout.None;
            Font = new Font("Arial",9);
        }

        public object Object
        {
            get { return obj; }
            set
            {
                // Assigning null stores it but skips RefreshData, so the old display stays on
                // screen.
                obj = value; if (obj != null) RefreshData();
            }
        }

        protected virtual void RefreshData() 
        {
        }
    }
}
