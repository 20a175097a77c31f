using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorroRen.GUI.Controls
{
    /// <summary>
    /// A borderless tool window (kept out of the task bar and Alt-Tab) over a zone, in which media
    /// elements play so that it can be faded or slid as a whole.
    /// </summary>
    public class NotVisibleInAltTabForm : Form, IMediaElementContainable
    {
        private const int WsExToolWindow = 0x80;

        public NotVisibleInAltTabForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.Black;
        }

        protected override CreateParams CreateParams
        {
            get
            {
                var createParams = base.CreateParams;
                createParams.ExStyle |= WsExToolWindow;
                return createParams;
            }
        }

        public Control.ControlCollection ControlGroup => Controls;

        /// <summary>
        /// Shows a transparent form of the zone's size at the zone's screen position; transitions
        /// raise its opacity.
        /// </summary>
        public static NotVisibleInAltTabForm CreateFormWithTransitions(Func<Point, Point> pointToScreen, int height, int width)
        {
            var form = new NotVisibleInAltTabForm
            {
                Location = pointToScreen(Point.Empty),
                Size = new Size(width, height),
                Opacity = 0
            };

            form.Show();

            return form;
        }
    }
}
