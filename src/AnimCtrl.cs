using System;
using System.Drawing;
using System.Windows.Forms;

namespace FenraLor
{
	/// <summary>
	/// Plays an animation whose frames stand side by side in one Bitmap strip, drawing one frame
	/// at a time and stepping to the next on a timer.
	/// </summary>
	public class AnimCtrl : Control
	{
		private Bitmap m_bitmap;
		private Timer m_frameTimer;
		private int m_nFrameWidth = 1;
		private int m_nFrame = 0;
		private int m_nLoopsLeft = 0;
		private bool m_bContinuous = false;

		public AnimCtrl()
		{
			m_frameTimer = new Timer();
			m_frameTimer.Tick += new EventHandler(this.FrameTimerEventProcessor);
		}

		public Bitmap Bitmap
		{
			get { return m_bitmap; }
			set { m_bitmap = value; Invalidate(); }
		}

		/// <summary>
		/// Shows frames of nFrameWidth pixels every nFrameInterval ms, going through the strip
		/// nLoopCount times, or for as long as the control lives when bContinuous is set.
		/// </summary>
		public void StartAnimation(int nFrameWidth, int nFrameInterval, int nLoopCount, bool bContinuous)
		{
			m_nFrameWidth = nFrameWidth;
			m_nLoopsLeft = nLoopCount;
			m_bContinuous = bContinuous;
			m_nFrame = 0;
			m_frameTimer.Interval = nFrameInterval;
			m_frameTimer.Enabled = true;
		}

		private void FrameTimerEventProcessor(Object myObject, EventArgs myEventArgs)
		{
			int nFrames = (m_bitmap == null) ? 1 : Math.Max(1, m_bitmap.Width / m_nFrameWidth);
			m_nFrame++;
			if (m_nFrame >= nFrames)
			{
				m_nFrame = 0;
				if (!m_bContinuous && --m_nLoopsLeft <= 0)
					m_frameTimer.Enabled = false;
			}
			Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			if (m_bitmap != null)
			{
				Rectangle frame = new Rectangle(m_nFrame * m_nFrameWidth, 0, m_nFrameWidth, m_bitmap.Height);
				e.Graphics.DrawImage(m_bitmap, ClientRectangle, frame, GraphicsUnit.Pixel);
			}
			base.OnPaint(e);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				m_frameTimer.Dispose();
			base.Dispose(disposing);
		}
	}
}
