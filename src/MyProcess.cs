/*
 * Process subclass carrying a CheckBox, given at construction and settable afterwards.
 */
using System.Diagnostics;
using System.Windows.Forms;

namespace DatabaseSynchronizer
{
    public class MyProcess : Process
    {
        public MyProcess(CheckBox chk)
        {
            this.chk = chk;
        }

        public CheckBox chk { get; set; }

    }
}
