/*
 * Starts the Windows Forms message loop with the NTP test window as its main form.
 */
using System;
using System.Windows.Forms;

namespace IxleNix
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.Run(new frmNTPtest());
		}
	}
}
