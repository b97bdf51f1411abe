/*
 * Runs an action through the form's blocking Invoke when the control requires it, otherwise
 * directly on the calling thread.
 */
using System;
using System.Windows.Forms;

namespace KL_Firmware.Common
{
    public static class InvokeHelper
    {
        public static void ConditionalInvoke(Form form, Control control, Action action)
        {
            if (control.InvokeRequired)
            {
                form.Invoke(action);
            }
            else
            {
                action();
            }
        }
    }
}
