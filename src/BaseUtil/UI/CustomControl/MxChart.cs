/*
 * A Chart that watches raw window messages to raise drag events for the left and middle buttons. A
 * button-down raises MouseStartDrag and records the point. Moves while dragging raise MouseDrag
 * only when the point has changed. A button-up clears the drag and raises MouseEndDrag. The right
 * button produces no drag events.
 */
using System;
using System.Windows.Forms;

namespace Cytanor.Com.BaseUtil.UI.CustomControl
{
    public class MxChart : System.Windows.Forms.DataVisualization.Charting.Chart
    {
        public EventHandler<MouseEventArgs> MouseStartDrag;
        public EventHandler<MouseEventArgs> MouseDrag;
        public EventHandler<MouseEventArgs> MouseEndDrag;

        /// <summary>
        /// pX and pY hold the last point seen, used to skip moves that report the same position.
        /// </summary>
        private bool m_isDrag = false;
        private int pX;
        private int pY;

        /// <summary>
        /// The button from the latest button-down; it is reported on every later move.
        /// </summary>
        private MouseButtons m_currentButton;

        private void StartDrag(int value, MouseButtons button)
        {
            m_currentButton = button;
            m_isDrag = true;

            // LParam packs the client x in the low 16 bits and y in the high 16 bits, each signed;
            // 0x00320064 gives x = 100 and y = 50.
            pX = (short)(value & 0xffff);
            // The right shift on an int is arithmetic, so y keeps its sign without a cast.
            pY = value >> 16;

            if (MouseStartDrag != null)
            {
                MouseStartDrag(this, new MouseEventArgs(button, 1, pX, pY, 0));
            }
        }

        private void StopDrag(int value, MouseButtons button)
        {
            int x = (short)(value & 0xffff);
            int y = value >> 16;
            
            m_isDrag = false;

            if (MouseEndDrag != null)
            {
                MouseEndDrag(this, new MouseEventArgs(button, 1, x, y, 0));
            }
        }

        private void DragMove(int value, MouseButtons button)
        {
            int x = (short)(value & 0xffff);
            int y = value >> 16;

            if (MouseDrag != null)
            {
                if (m_isDrag) 
                {
                    if( pX != x || pY != y)
                    {
                        MouseDrag(this, new MouseEventArgs(button,0, x, y, 0));
                    }
                }
             
            }
            // The point is updated on every move, even outside a drag, so comparisons always use
            // the latest position.
            pX = x;
            pY = y;
        }

        protected override void WndProc(ref Message m)
        {
            
            switch (m.Msg)
            {
                case 0x201://LMB Down
                    this.StartDrag(m.LParam.ToInt32(), MouseButtons.Left);
                    break;
                case 0x207://MMB Down
                    this.StartDrag(m.LParam.ToInt32(), MouseButtons.Middle);
                    break;
                case 0x202://LMB Up
                    this.StopDrag(m.LParam.ToInt32(), MouseButtons.Left);
                    break;
                case 0x208://MMB Up
                    this.StopDrag(m.LParam.ToInt32(), MouseButtons.Middle);
                    break;
                case 0x200://Mouse Move
                    // The button reported comes from the last button-down, not from the move
                    // message itself.
                    this.DragMove(m.LParam.ToInt32(), m_currentButton);
                    break;
                default:
                    break;
            }
            base.WndProc(ref m);//所有鼠标消息继续上瓢
        }
    }
}
