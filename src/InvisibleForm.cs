using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System;

namespace OpaqueTaskbar
{
    public class InvisibleForm : Form
    {
        private const int WM_THEMECHANGED = 0x031A;
        private const int WM_DWMCOMPOSITIONCHANGED = 0x031E;
        private const int WM_DWMNCRENDERINGCHANGED = 0x031F;
        private const int WM_DWMCOLORIZATIONCOLORCHANGED = 0x0320;

        private Form mInstance;

        /// <summary>
        /// A Timer which checks for Taskbar Location Changes
        /// </summary>
        private Timer timer = new Timer();

        /// <summary>
        /// Icon Shown in Tray
        /// </summary>
        private NotifyIcon trayIcon;

        /// <summary>
        /// Contains all the ContextMenu Items
        /// </summary>
        private ContextMenuStrip cm;

        /// <summary>
        /// This holds the taskbar rectangles from the last check. The timer compares the current
        /// taskbar positions against this list.
        /// </summary>
        private static List<API.RECT> OldTaskbarLocations;

        /// <summary>
        /// Whether the Taskbar must be kept opaque
        /// </summary>
        private bool TaskbarTransparencyMustBeDisabled = true;

        /// <summary>
        /// When true, the application runs without a tray icon
        /// </summary>
        private bool notrayicon = true;
 
        /// <summary>
        /// When NoTray is true, no menu or tray icon is created, which leaves trayIcon null.
        /// </summary>
        public InvisibleForm(bool NoTray)
        {
            /// if /notray is specified run without the tray icon
            notrayicon = NoTray;

            /// Initialize the Tray Icon if NoTray is False

            if (notrayicon == false)
            {
                cm = new ContextMenuStrip();

                ToolStripMenuItem disable = new ToolStripMenuItem("Disable Taskbar Transparency", OpaqueTaskbar.Properties.Resources.opp);
                disable.Click += new EventHandler(Disable);
                cm.Items.Add(disable);

                ToolStripMenuItem enable = new ToolStripMenuItem("Enable Taskbar Transparency", OpaqueTaskbar.Properties.Resources.trp);
                enable.Click += new EventHandler(Enable);
                cm.Items.Add(enable);

                ToolStripSeparator sep1 = new ToolStripSeparator();
                cm.Items.Add(sep1);

                ToolStripMenuItem exit = new ToolStripMenuItem("Exit");
                exit.Click += new EventHandler(Exit);
                cm.Items.Add(exit);
                
                trayIcon = new NotifyIcon()
                {
                    Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath),
                    ContextMenuStrip = cm,
                    Visible = true
                };

                trayIcon.DoubleClick += new EventHandler(trayIcon_DoubleClick);
                trayIcon.Text = Application.ProductName + " " + Application.ProductVersion;
            }

            //Get the registered ID of the TaskbarCreated message
            API.WM_TaskbarCreated = API.RegisterWindowMessage("TaskbarCreated");

            //Get an Initial List of Taskbars in the System
            API.FindTaskbars();

            //Current Taskbar Locations are kept handy.
            OldTaskbarLocations = API.GetTaskbarLocations();

            //A Tiimer which Keeps Checking if there are changes to the Taskbar's Location
            timer.Interval = 2000;
            timer.Tick += new EventHandler(timer_Tick);
            // The location poll starts here and runs every 2000 ms. It stays running even when the
            // tray icon is disabled.
            timer.Enabled = true;
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            /// Check if Taskbar Locations have Changed. 
            if (API.IsTaskBarsLocationChanged(OldTaskbarLocations))
            {
                if (TaskbarTransparencyMustBeDisabled == true)
                {
                    // Switching transparency on and then off again forces the opaque setting to be
                    // reapplied after a taskbar has moved. A single disable call on its own may
                    // not take effect on the moved taskbar.
                    API.EnableTaskbarTransparency();
                    API.DisableTaskbarTransparency();
                }

                // The baseline is refreshed only after a change has been detected, so each move
                // triggers one reapply rather than one on every tick.
                OldTaskbarLocations = API.GetTaskbarLocations();
            }
        }

        #region SHOW AND HIDE

        private void trayIcon_DoubleClick(object sender, EventArgs e)
        {
            // A double-click toggles the state. The flag is kept in step so that the timer and
            // WndProc only reapply the opaque setting while it is wanted.
            if (TaskbarTransparencyMustBeDisabled)
            {
                API.EnableTaskbarTransparency();
                TaskbarTransparencyMustBeDisabled = false;
            }
            else
            {
                API.DisableTaskbarTransparency();
                TaskbarTransparencyMustBeDisabled = true;
            }
        }

        protected override void SetVisibleCore(bool value)
        {
            // The handle is created on the first call so that theme, composition and
            // TaskbarCreated messages reach WndProc, even though the form is never shown.
            if (mInstance == null) {
                // Make sure Form's Handle has been created so it receives window messages.
                this.CreateHandle();
            }
            mInstance = this;
            // Never make it visible.
            value = false;
            base.SetVisibleCore(value);
        }

        /// <summary>
        ///   Flags those messages that reset the Opaque theme.
        ///   The Opaque theme is reset on : 
        ///    1. WM_THEMECHANGED
        ///    2. WM_DWMNCRENDERINGCHANGED
        ///    3. WM_DWMCOMPOSITIONCHANGED
        ///    4. WM_DWMCOLORIZATIONCOLORCHANGED
        ///   On TaskbarCreated the Taskbar handles and the Tray Icon are refreshed.
        /// </summary>
        protected override void WndProc(ref Message m)
        {           
            // The TaskbarCreated ID is assigned at runtime by RegisterWindowMessage in the
            // constructor, so it cannot be a constant like the other message IDs.
            if (m.Msg == WM_THEMECHANGED || m.Msg == WM_DWMNCRENDERINGCHANGED || m.Msg == WM_DWMCOMPOSITIONCHANGED || m.Msg == WM_DWMCOLORIZATIONCOLORCHANGED || m.Msg == API.WM_TaskbarCreated)
            {
                //Get Updated Handles to the Taskbar
                if (m.Msg == API.WM_TaskbarCreated)
                {
                    // The TaskbarCreated message means the taskbars were rebuilt and the old
                    // handles are stale. They are found again here, so that the theme reapplied
                    // below reaches the new taskbars.
                    API.FindTaskbars();

                    // If Tray Icon is not disabled, then merely making it invisible and then visible will re-create the Tray Icon.
                    if (notrayicon == false)
                    {
                        // Hiding the icon and then showing it again adds it back to a newly
                        // created tray. Without this the icon would be lost when the taskbar
                        // restarts.
                        trayIcon.Visible = false;
                        trayIcon.Visible = true;
                    }
                }                
                if (TaskbarTransparencyMustBeDisabled)
                {
                    // Reset the Theme
                    API.DisableTaskbarTransparency();
                }
            }
            // Every message, including the ones handled above, still goes to the base WndProc, so
            // the form's normal message processing is unchanged.
            base.WndProc(ref m);
        }
        #endregion

        #region TRAY CLICK HANDLERS
        private void Exit(object sender, EventArgs e)
        {
            // The icon is hidden before exiting so that it does not stay in the tray after the
            // process has ended.
            trayIcon.Visible = false;
            Application.Exit();
        }

        private void Disable(object sender, EventArgs e)
        {
            API.DisableTaskbarTransparency();
            TaskbarTransparencyMustBeDisabled = true;
        }

        private void Enable(object sender, EventArgs e)
        {
            API.EnableTaskbarTransparency();
            TaskbarTransparencyMustBeDisabled = false;
        }
        #endregion
    }
}
