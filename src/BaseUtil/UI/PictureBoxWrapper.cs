/*
 * Keeps an off-screen image buffer for a PictureBox and shows scaled copies of it. Update runs
 * Redraw on a thread-pool task under m_lock, disposes the buffer that was current before Redraw,
 * then calls Flush. Flush moves itself onto the control's UI thread and, under the same lock,
 * hands the control a copy sized to it. A size change of the control also calls Flush, and
 * subclasses supply Redraw.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace Cytanor.Com.BaseUtil.UI
{
    public abstract class PictureBoxWrapper : IDisposable
    {
        protected PictureBox m_pb = null;
        protected Image m_pbImageBuffer = null;
        /// <summary>
        /// Shared by Redraw in Update and by Flush, so the buffer is never copied while it is being
        /// redrawn or replaced.
        /// </summary>
        protected object m_lock = null;

        public int width
        {
            get { return m_pb.Width; }
        }

        public int height
        {
            get { return m_pb.Height; }
        }

        public RectangleF rectF
        {
            get { return new RectangleF(0, 0, this.width, this.height); }
        }

        public PictureBox pb
        {
            get { return this.m_pb; }
        }

        public PictureBoxWrapper(PictureBox in_pb)
        {
            m_pb = in_pb;
            m_pb.SizeChanged += OnSizeChanged;
            m_lock = new object();
            // The buffer starts at the control's current size; a Bitmap with a zero width or
            // height throws ArgumentException.
            m_pbImageBuffer = new Bitmap(this.width, this.height);
        }

        ~PictureBoxWrapper()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Runs in both the Dispose and finalizer paths.
            m_pb.SizeChanged -= OnSizeChanged;

            if (disposing && m_pbImageBuffer != null)
                m_pbImageBuffer.Dispose();
        }

        public virtual void OnSizeChanged(object sender, EventArgs e)
        {
            Flush();
        }

        public Task Update()
        {
            // Any exception is logged inside the task, so the returned task completes without a
            // fault.
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    Image image_oldBuffer;

                    lock (m_lock)
                    {
                        image_oldBuffer = m_pbImageBuffer;
                        this.Redraw();
                    }

                    // The captured buffer is disposed outside the lock, after Redraw has run.
                    if (image_oldBuffer != null)
                        image_oldBuffer.Dispose();

                    Flush();
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            });
        }

        private void Flush()
        {
            if (m_pb.InvokeRequired)
            {
                // BeginInvoke queues the call on the UI thread and returns without waiting.
                m_pb.BeginInvoke(new UpdateCallBack(Flush));
                return;
            }

            // A minimized form or a control without area keeps the image it shows.
            if (width == 0 || height == 0) return;
            lock (m_lock)
            {
                // The control gets a scaled copy, never the buffer itself, which Redraw may
                // replace. The previous displayed copy is disposed only after the control holds
                // the new one.
                Image matchImage = m_pb.Image;
                m_pb.Image = new Bitmap(m_pbImageBuffer, width, height);
                if (matchImage != null)
                    matchImage.Dispose();
            }
        }

        protected delegate void UpdateCallBack();

        public abstract void Redraw();
    }
}
