/*
 * Reads the screen's logical pixels per inch once, at construction. It then converts coordinates
 * laid out for 96 DPI into device pixels for that screen. The forms create one instance and pass
 * each control's location and size through ScaleX and ScaleY.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;

namespace FenraLor
{
	/// <summary>
	/// Makes everything look good in VGA
	/// </summary>
	public class UIHelper
	{
		private const int BitsPerPixel = 12;

		private int 					mScrHeight = 0;
		private int						mScrWidth = 0;

		private int						g_HIDPI_LogPixelsX;
		private int						g_HIDPI_LogPixelsY;

		public UIHelper()
		{
			Initialise();
		}

		[DllImport("coredll.dll", SetLastError=true)]
		private static extern IntPtr GetDC(IntPtr hwnd);
		[DllImport("coredll.dll", SetLastError=true)]
		private static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
		[DllImport("coredll.dll", SetLastError=true)]
		private static extern int GetDeviceCaps(IntPtr hdc, int index);
		
		/// <summary>
		/// Gets a device context for the whole screen, reads the horizontal and vertical DPI from
		/// it, and releases it. If no context is obtained, it returns before reading DPI.
		/// </summary>
		private void Initialise()
		{
			Rectangle bounds = Screen.PrimaryScreen.Bounds;

			mScrHeight = bounds.Height;
			mScrWidth = bounds.Width;

			IntPtr hdc;

			hdc = GetDC(IntPtr.Zero);
			if (IntPtr.Zero == hdc)
			{
				MessageBox.Show("Failed to get device handle");
				return;
			}

			g_HIDPI_LogPixelsX = GetDeviceCaps(hdc, 88);		/* LOGPIXELSX */
			g_HIDPI_LogPixelsY = GetDeviceCaps(hdc, 90);		/* LOGPIXELSY */

			if (ReleaseDC(IntPtr.Zero, hdc) == 0)
			{
				MessageBox.Show("Failed to release the device handle");
			}
		}

		/// <summary>
		/// Scales by DPI/96 with rounding to nearest: the magnitude gets +48 before integer
		/// division, and the sign is restored afterwards. At 131 DPI, 10 gives (1310+48)/96 = 14
		/// and -10 gives -14.
		/// </summary>
		public int ScaleX(int X)
		{
			int ret = 0;

			ret = ((X < 0 ? -X : X) * g_HIDPI_LogPixelsX + 48) / 96 * (X < 0 ? -1 : 1);
			return ret;
		}

		/// <summary>
		/// Same rounding as ScaleX, using the vertical DPI.
		/// </summary>
		public int ScaleY(int Y)
		{
			int ret = 0;

			ret = ((Y < 0 ? -Y : Y) * g_HIDPI_LogPixelsY + 48) / 96 * (Y < 0 ? -1 : 1);
			return ret;
		}

	}
}
