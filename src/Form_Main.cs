/*
 * Detects a wireless dongle together with either a wired headset or a wireless speaker, reads
 * their firmware versions, compares them with the target versions in Common.Info and flashes each
 * older part in turn. Plug events from devListener, fed by WndProc, re-run InitializeControlDatas,
 * which either reads versions directly (wired way) or starts backgroundWorker_check_connection to
 * poll through the dongle (wireless way). The update button calls OnStartUpdate, which initialises
 * the HID library and runs backgroundWorker_update_process for the image chosen by device_index,
 * while the timer copies progress text from a shared memory view to the bar.
 * backgroundWorker_update_result then polls until the new version reads back, and its completion
 * handler starts the next part or closes with Common.NextPage set. The request flags and
 * update_compo_counter are shared by all these steps, so a version comparison must set them before
 * an update starts.
 */
namespace DraveNor
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows.Forms;
    using Ixtelin_Common;

    /// <summary>
    /// Common.NextPage tells the caller which page follows once this form closes; each close path
    /// sets it first, and Form_Main_Shown sets PageIndex.Close as the default.
    /// </summary>
    public class Form_Main : Form
    {
        private Common.VidPid dongleVidPid;
        private Common.VidPid deviceVidPid;
        /// <summary>
        /// Set in OnStartUpdate and cleared on retry, on reset or at the final success. While it is
        /// true the plug handler drops every event, so devices that drop off and return during
        /// flashing do not reset the page.
        /// </summary>
        private bool isUpdating;
        /// <summary>
        /// Set when the version read from the device is below its target and cleared as that part's
        /// flash is confirmed. The completion chain ends once this flag and the next two are all
        /// false.
        /// </summary>
        private bool is_dg_req_update;
        private bool is_spk_req_update;
        private bool is_dsp_req_update;
        /// <summary>
        /// View onto the 128-byte shared mapping created at load. After ActHID_IniDev the code
        /// looks for "ActHID_IniDev:Success" in this text, and during flashing it parses numeric
        /// progress from it.
        /// </summary>
        private IntPtr m_pMem;
        /// <summary>
        /// Chooses the image and the readback for one flash: 0 for the dongle (in the wired way,
        /// whichever of dongle or headset is current), 1 for the speaker, 3 for the DSP. The value
        /// is passed straight to ActHID_DownFW.
        /// </summary>
        private int device_index;
        /// <summary>
        /// Keeps backgroundWorker_check_connection looping. It is set by InitializeControlDatas in
        /// the wireless way and cleared only after a complete read in
        /// CheckDongleOrSpeakerConnection.
        /// </summary>
        private bool is_checking_conn;
        /// <summary>
        /// Count of parts needing an update, incremented by the comparison methods and reset only
        /// in InitializeControlDatas. The progress timer uses it to split the bar into halves or
        /// thirds.
        /// </summary>
        private int update_compo_counter;
        /// <summary>
        /// Read once at load. True selects the dongle, speaker and DSP path, in which every query
        /// goes through the dongle handle; false selects the dongle and wired headset path.
        /// </summary>
        private bool is_wireless_updating_way;
        /// <summary>
        /// This flag and the next one are maintained only in the wired way. They gate the version
        /// comparison so that it runs only when both devices answered.
        /// </summary>
        private bool is_dongle_connected;
        private bool is_headset_connected;
        /// <summary>
        /// Never reset, so the layout shift in OnCompareVersion happens at most once per form
        /// instance.
        /// </summary>
        private bool is_layout_shifted;
        /// <summary>
        /// Mouse-down position in the coordinates of the pressed control; MouseMove adds the drag
        /// delta to the window position.
        /// </summary>
        private Point lastPoint;
        private IContainer components;
        private CustomerFirmwareUpdater.MyButton buttonCancel;
        private CustomerFirmwareUpdater.MyButton buttonUpdate;
        private Label labelPrompt2;
        private Label labelStep1;
        private Label labelStep2;
        private Label labelPromptMessage;
        private Label labelUpdatefw;
        private Label labelUpdateprogress;
        private Label label_dgl_curr_ver;
        private Label label_dgl_tgt_ver;
        private CustomProgressBar.CustomProgressBar progressBarupdate;
        private Label labelHeader;
        private PictureBox pictureBox_Close;
        private Label label_spk_curr_ver;
        private Label label_spk_tgt_ver;
        private Label labelStep3;
        private BackgroundWorker backgroundWorker_update_process;
        private System.Windows.Forms.Timer timer_update_progress;
        private BackgroundWorker backgroundWorker_update_result;
        private BackgroundWorker backgroundWorker_check_connection;
        /// <summary>
        /// Watches both VID/PID pairs and raises DevListener_RaiseDeviceEvent on arrival or
        /// removal; WndProc feeds it every window message.
        /// </summary>
        private DeviceListener devListener = new DeviceListener();
        private IxtelinProtocolInterface ixtelin = new IxtelinProtocolInterface();
        /// <summary>
        /// Holds the dongle handle during detection. In the wired headset flash the result worker
        /// stores the headset handle here too, because that worker opens whichever VID/PID it is
        /// verifying.
        /// </summary>
        private IntPtr mDongleHandle = IntPtr.Zero;
        private IntPtr mDeviceHandle = IntPtr.Zero;
        private IntPtr m_hMem = IntPtr.Zero;
        /// <summary>
        /// This buffer and the next are handed to ActHID_IniDev on each initialisation, both before
        /// the first flash and before the headset step in the wired way.
        /// </summary>
        private byte[] report_ids = new byte[20];
        private byte[] report_nums = new byte[1];
        /// <summary>
        /// Formatted as "major.minor.build" from the first three bytes of a version read, for
        /// example bytes 1, 4, 12 give "1.4.12".
        /// </summary>
        private string mDongleVersion = string.Empty;
        private string mDeviceVersion = string.Empty;

        public Form_Main()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sets up painting, localisation and the title, registers both devices with the listener,
        /// and creates the shared memory the flashing library writes to. It then runs the first
        /// detection pass.
        /// </summary>
        private void Form_Main_Load(object sender, EventArgs e)
        {
            this.DoubleBuffered = true;
            this.SetStyle(ControlStyles.UserPaint, true);
            this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            this.SetStyle(ControlStyles.DoubleBuffer, true);

            // Set before any resource string is read, so the labels set below and in
            // InitializeControlDatas come out in the chosen culture.
            Thread.CurrentThread.CurrentUICulture = CLocalize.getInstance().getCulture();

            labelHeader.Text = this.Text = string.Format(Localization.ResourceStr.Title, Common.Info.product_name.ToUpper());
            labelHeader.ForeColor = Common.greendarktheme;
            if (Common.Info.is_dummy)
            {
                labelHeader.Text += " (DUMMY)";
            }

            // Fixed for the form's lifetime; all later branching between the wireless and wired
            // paths reads this field.
            is_wireless_updating_way = STATE.IsWirelessUpdatingWay();

            dongleVidPid = new Common.VidPid(Common.Info.dongle_vid, Common.Info.dongle_pid, false);
            deviceVidPid = new Common.VidPid(Common.Info.device_vid, Common.Info.device_pid, false);
            devListener.AddDevice(dongleVidPid);
            devListener.AddDevice(deviceVidPid);
            devListener.RaiseDeviceEvent += new EventHandler<DeviceListenerEvent>(DevListener_RaiseDeviceEvent);
            // Start needs the window handle, which is why registration happens at Load rather than
            // in the constructor.
            devListener.Start(this.Handle);

            // A handle of -1 asks Windows for a mapping backed by the paging file rather than a
            // disk file; the library finds the same memory by its name.
            m_hMem = ActionsCommandsLib.CreateFileMapping(-1, IntPtr.Zero, ActionsCommandsLib.FileMapProtection.PageReadWrite, 0u, 128u, "ACTIONS_EXE_HID");
            if (m_hMem != IntPtr.Zero)
            {
                // Mapping length 0 maps the whole 128-byte region. If creation failed, m_pMem
                // stays zero.
                m_pMem = ActionsCommandsLib.MapViewOfFile(m_hMem, ActionsCommandsLib.FileMapAccess.FileMapAllAccess, 0u, 0u, 0u);
            }

            // Runs last, after the listener and the shared memory exist, because detection may
            // open devices and start a worker.
            InitializeControlDatas();
        }

        /// <summary>
        /// Every message reaches the listener before the base handler, so device notifications are
        /// seen no matter how the form itself treats them.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            devListener.Process(ref m);
            base.WndProc(ref m);
        }

        /// <summary>
        /// Runs on the UI thread through WndProc. Both Thread.Sleep calls below therefore block the
        /// window for 500 ms before the new device is queried.
        /// </summary>
        private void DevListener_RaiseDeviceEvent(object sender, DeviceListenerEvent e)
        {
            if (isUpdating)
                return;

            if (e.GetVidPid() == dongleVidPid)
            {
                if (e.IsConnected())
                {
                    // While the check worker is polling, a newly connected dongle is left for that
                    // loop to pick up.
                    if (is_checking_conn)
                        return;

                    Thread.Sleep(500);
                    if (!is_wireless_updating_way)
                    {
                        // The page detects again, and so compares a headset plugged in first.
                        InitializeControlDatas();
                    }
                }
                else
                {
                    // A dongle removed during polling turns step 1 back to the highlight colour,
                    // showing that the step is open again, and the polling loop keeps running.
                    if (is_checking_conn)
                    {
                        labelStep1.ForeColor = Common.greendarktheme;
                        return;
                    }

                    // Reset first, then restore the state the reset cleared: the dongle flag
                    // drops, and step 2 stays gray if the headset was already there.
                    InitializeControlDatas();
                    is_dongle_connected = false;
                    if (is_headset_connected)
                    {
                        labelStep2.ForeColor = Common.lightgray;
                    }
                }
            }
            else if (e.GetVidPid() == deviceVidPid)
            {
                // In the wireless way the speaker is reached through the dongle, so plug events
                // for its own VID/PID are ignored.
                if (is_wireless_updating_way)
                    return;

                if (e.IsConnected())
                {
                    Thread.Sleep(500);
                    // A headset counts as connected only if its version read succeeds; the
                    // comparison then needs the dongle flag from the earlier pass as well.
                    is_headset_connected = CheckDongleOrHeadsetConnection(false);
                    if (is_dongle_connected && is_headset_connected)
                    {
                        OnComparedHeadsetVersion(mDongleVersion, mDeviceVersion);
                    }
                }
                else
                {
                    // After the headset is removed, step 1 is grayed again if the dongle is still
                    // present, because the reset made every step green.
                    InitializeControlDatas();
                    is_headset_connected = false;
                    if (is_dongle_connected)
                    {
                        labelStep1.ForeColor = Common.lightgray;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the page to its first state: step prompts green, version and progress rows
        /// hidden, the button disabled and showing "next", and every request flag and the counter
        /// cleared. It then starts detection for the current way. It is called at load, on plug
        /// events and on retry after a failure.
        /// </summary>
        private void InitializeControlDatas()
        {
            this.Cursor = Cursors.Default;
            // Sets the form size and background before the labels are filled, since the dialog
            // size depends on the dongle PID.
            CustomizedDialogSize();

            OnUpdateLabelText(labelStep1, Localization.ResourceStr.connectdongletoport, 1);
            labelStep1.Visible = true;
            labelStep2.Visible = true;
            if (is_wireless_updating_way)
            {
                OnUpdateLabelText(labelStep2, Localization.ResourceStr.turnonthespeaker, 1);
                OnUpdateLabelText(labelStep3, Localization.ResourceStr.connectthespeaker, 1);
                labelStep3.Visible = true;
            }
            else
            {
                OnUpdateLabelText(labelStep2, Localization.ResourceStr.connectheadset, 1);
                labelStep3.Visible = false;
            }

            OnUpdateLabelText(labelPromptMessage, string.Empty, 1);
            OnUpdateLabelText(labelPrompt2, string.Empty, 1);
            OnUpdateLabelText(labelUpdatefw, string.Empty, 1);
            OnUpdateLabelText(labelUpdateprogress, string.Empty, 1);
            labelPromptMessage.Visible = false;
            labelPrompt2.Visible = false;
            labelUpdatefw.Visible = false;
            labelUpdateprogress.Visible = false;
            // The bar goes back to zero here because the timer only ever moves it forward during a
            // flash.
            progressBarupdate.Value = 0;
            progressBarupdate.Visible = false;

            label_dgl_curr_ver.Visible = false;
            label_dgl_tgt_ver.Visible = false;
            label_spk_curr_ver.Visible = false;
            label_spk_tgt_ver.Visible = false;
            OnUpdateLabelText(label_dgl_curr_ver, string.Empty, 1);
            OnUpdateLabelText(label_dgl_tgt_ver, string.Empty, 1);
            OnUpdateLabelText(label_spk_curr_ver, string.Empty, 1);
            OnUpdateLabelText(label_spk_tgt_ver, string.Empty, 1);

            buttonCancel.BackgroundImage = Properties.Resources.button_cancel_normal;
            // The button stays disabled until a comparison finds a part needing an update and
            // renames it "update".
            buttonUpdate.BackgroundImage = Properties.Resources.button_update_disabled;
            buttonCancel.Text = Localization.ResourceStr.cancel;
            buttonUpdate.Text = Localization.ResourceStr.next;
            buttonUpdate.Enabled = false;
            buttonUpdate.ForeColor = Common.btnfontcolor;

            isUpdating = false;
            is_dg_req_update = false;
            is_spk_req_update = false;
            is_dsp_req_update = false;
            // The counter must be zero before a new comparison, because both comparison methods
            // only add to it.
            update_compo_counter = 0;

            if (is_wireless_updating_way)
            {
                is_checking_conn = true;
                // If the worker is still running from an earlier pass, setting is_checking_conn
                // again keeps that same loop going instead of starting a second one.
                if (!backgroundWorker_check_connection.IsBusy)
                {
                    backgroundWorker_check_connection.RunWorkerAsync();
                }
            }
            else
            {
                // The headset is queried only when the dongle answered, so a missing dongle leaves
                // is_headset_connected at its previous value.
                is_dongle_connected = CheckDongleOrHeadsetConnection(true);
                if (is_dongle_connected)
                {
                    is_headset_connected = CheckDongleOrHeadsetConnection(false);
                }
                if (is_dongle_connected && is_headset_connected)
                {
                    OnComparedHeadsetVersion(mDongleVersion, mDeviceVersion);
                }
            }
        }

        /// <summary>
        /// Can be called from any thread: off the UI thread it re-enters itself through Invoke.
        /// State 0 gives lightgray, which marks a finished or inactive item; state 1 gives
        /// greendarktheme, which marks an item needing attention; any other value gives Silver.
        /// </summary>
        private void OnUpdateLabelText(Label lab, string text, int state)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<Label, string, int>(OnUpdateLabelText), lab, text, state);
                return;
            }

            lab.Text = text;
            if (state == 0)
                lab.ForeColor = Common.lightgray;
            else if (state == 1)
                lab.ForeColor = Common.greendarktheme;
            else
                lab.ForeColor = Color.Silver;
        }

        /// <summary>
        /// A dongle PID of "0570" gets a taller 720×750 dialog with its own step image; every other
        /// PID uses 720×600. Form_Main_Shown and OnCompareVersion test the same PID to place
        /// buttons and labels.
        /// </summary>
        private void CustomizedDialogSize()
        {
            if (Common.Info.dongle_pid == "0570")
            {
                Size = new Size(720, 750);
                this.BackgroundImage = Properties.Resources.Carol_firmware_updater_v0_1_Steps;
                return;
            }

            Size = new Size(720, 600);
            this.BackgroundImage = Properties.Resources.PlugHyperPollingWirelessDongle;
        }

        /// <summary>
        /// Opens the dongle (true) or the headset (false) by the VID/PID from Common.Info, reads
        /// its version, stores the string and shows it as a current-version label. It returns false
        /// if the open fails, the read fails, the first three bytes are all zero, or anything
        /// throws.
        /// </summary>
        private bool CheckDongleOrHeadsetConnection(bool bDongle)
        {
            try
            {
                if (bDongle)
                {
                    // The VID/PID settings are hex strings, so "1A2B" becomes 0x1A2B; a malformed
                    // string throws and ends in the catch below.
                    ushort vid = Convert.ToUInt16(Common.Info.dongle_vid, 16);
                    ushort pid = Convert.ToUInt16(Common.Info.dongle_pid, 16);
                    mDongleHandle = ActionsCommandsLib.OpenDevice(vid, pid, 0);
                    if (mDongleHandle == IntPtr.Zero)
                        return false;

                    byte[] buffer = new byte[4];
                    if (!ActionsCommandsLib.GetDongleVersionEx(mDongleHandle, buffer, 4))
                        return false;
                    // A reply of 0.0.0 is treated as no valid answer rather than as a real
                    // version.
                    if (buffer[0] == 0 && buffer[1] == 0 && buffer[2] == 0)
                        return false;

                    mDongleVersion = string.Format("{0:D}.{1:D}.{2:D}", buffer[0], buffer[1], buffer[2]);
                    OnUpdateLabelText(label_dgl_curr_ver, Localization.ResourceStr.dongleversion + mDongleVersion, 0);
                    // Gray marks step 1 as passed once the dongle version has been read.
                    labelStep1.ForeColor = Common.lightgray;
                }
                else
                {
                    ushort vid = Convert.ToUInt16(Common.Info.device_vid, 16);
                    ushort pid = Convert.ToUInt16(Common.Info.device_pid, 16);
                    mDeviceHandle = ActionsCommandsLib.OpenDevice(vid, pid, 0);
                    if (mDeviceHandle == IntPtr.Zero)
                        return false;

                    byte[] buffer = new byte[4];
                    if (!ActionsCommandsLib.GetVersionEx(mDeviceHandle, buffer, 4))
                        return false;
                    if (buffer[0] == 0 && buffer[1] == 0 && buffer[2] == 0)
                        return false;

                    mDeviceVersion = string.Format("{0:D}.{1:D}.{2:D}", buffer[0], buffer[1], buffer[2]);
                    OnUpdateLabelText(label_spk_curr_ver, Localization.ResourceStr.headsetversion + mDeviceVersion, 0);
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Compares the dongle and headset readings with their targets on the UI thread, sets the
        /// two request flags and the counter, and shows the target rows, green when an update is
        /// needed.
        /// </summary>
        private void OnComparedHeadsetVersion(string sDgVer, string sHsVer)
        {
            this.Invoke(new Action(() =>
            {
                label_dgl_curr_ver.Visible = true;
                label_dgl_tgt_ver.Visible = true;
                label_spk_curr_ver.Visible = true;
                label_spk_tgt_ver.Visible = true;
                labelStep1.Visible = false;
                labelStep2.Visible = false;

                // Version compares numerically by component, so "1.2.10" is greater than "1.2.9"
                // even though a string comparison would say the opposite.
                Version dongleVer = new Version(sDgVer);
                Version headsetVer = new Version(sHsVer);
                Version dongleTarget = new Version(Common.Info.dongle_version);
                Version speakerTarget = new Version(Common.Info.speaker_version);

                // Only a strictly lower version requests an update; equal or newer firmware leaves
                // the flag false and shows the target label in gray.
                is_dg_req_update = dongleVer < dongleTarget;
                if (is_dg_req_update)
                    update_compo_counter++;
                OnUpdateLabelText(label_dgl_tgt_ver, Localization.ResourceStr.newver + Common.Info.dongle_version, is_dg_req_update ? 1 : 0);

                is_spk_req_update = headsetVer < speakerTarget;
                if (is_spk_req_update)
                    update_compo_counter++;
                OnUpdateLabelText(label_spk_tgt_ver, Localization.ResourceStr.newver + Common.Info.speaker_version, is_spk_req_update ? 1 : 0);

                this.BackgroundImage = Properties.Resources.CFUbkgr;

                // With at least one update needed, the button becomes "update" and is enabled;
                // otherwise it keeps the disabled "next" state set by the reset.
                if (is_dg_req_update || is_spk_req_update)
                {
                    labelPromptMessage.Visible = true;
                    labelPromptMessage.Text = Localization.ResourceStr.anupdaterequired;
                    buttonUpdate.Text = Localization.ResourceStr.update;
                    buttonUpdate.BackgroundImage = Properties.Resources.button_update_normal;
                    buttonUpdate.Enabled = true;
                    return;
                }

                labelPromptMessage.Visible = true;
                OnUpdateLabelText(labelPromptMessage, Localization.ResourceStr.noupdaterequiredex, 0);
            }));
        }

        /// <summary>
        /// One polling pass of the wireless check, run on the worker thread: dongle version,
        /// wireless link, speaker version, charging state, then DSP version. Each step that passes
        /// grays its step label. Any failure returns early and the loop retries from the start; a
        /// full pass clears is_checking_conn and runs the comparison.
        /// </summary>
        private void CheckDongleOrSpeakerConnection()
        {
            ushort vid = Convert.ToUInt16(Common.Info.dongle_vid, 16);
            ushort pid = Convert.ToUInt16(Common.Info.dongle_pid, 16);
            mDongleHandle = ActionsCommandsLib.OpenDevice(vid, pid, 0);
            if (mDongleHandle == IntPtr.Zero)
                return;

            byte[] buffer = new byte[4];
            if (!ActionsCommandsLib.GetDongleVersionEx(mDongleHandle, buffer, 4))
                return;
            if (buffer[0] == 0 && buffer[1] == 0 && buffer[2] == 0)
                return;

            string dongleVer = string.Format("{0:D}.{1:D}.{2:D}", buffer[0], buffer[1], buffer[2]);
            OnUpdateLabelText(label_dgl_curr_ver, Localization.ResourceStr.dongleversion + dongleVer, 0);
            // Invoke is needed because this method runs on the background worker, while the labels
            // belong to the UI thread.
            this.Invoke(new Action(() => labelStep1.ForeColor = Common.lightgray));

            ActionsCommandsLib.Delay(20f);
            bool connected = false;
            // The speaker is queried only after the dongle reports an active wireless link; a
            // failed query and a false status both end this pass.
            if (!ActionsCommandsLib.GetWirelessConnectionStatus(mDongleHandle, ref connected) || !connected)
                return;

            // The buffer is reused for each query, so it is cleared first; otherwise stale bytes
            // from the dongle read would pass the all-zero check.
            Array.Clear(buffer, 0, 4);
            ActionsCommandsLib.Delay(20f);
            // GetVersionEx is sent through the dongle handle here, so it returns the speaker's
            // version rather than the dongle's.
            if (!ActionsCommandsLib.GetVersionEx(mDongleHandle, buffer, 4))
                return;
            if (buffer[0] == 0 && buffer[1] == 0 && buffer[2] == 0)
                return;

            string speakerVer = string.Format("{0:D}.{1:D}.{2:D}", buffer[0], buffer[1], buffer[2]);
            this.Invoke(new Action(() => labelStep2.ForeColor = Common.lightgray));

            ActionsCommandsLib.Delay(20f);
            // The speaker must report charging before its DSP version is read, and the same
            // condition is checked again before flashing.
            if (!IsSpeakerInCharging())
                return;
            this.Invoke(new Action(() => labelStep3.ForeColor = Common.lightgray));

            Array.Clear(buffer, 0, 4);
            ActionsCommandsLib.Delay(20f);
            if (!ActionsCommandsLib.GetDSPFWVersionEx(mDongleHandle, buffer, 4) || (buffer[0] == 0 && buffer[1] == 0 && buffer[2] == 0))
                return;

            string dspVer = string.Format("{0:D}.{1:D}.{2:D}", buffer[0], buffer[1], buffer[2]);
            // The speaker row shows both readings joined by a dash, for example "2.0.3-1.1.0".
            OnUpdateLabelText(label_spk_curr_ver, Localization.ResourceStr.speakerversion + speakerVer + "-" + dspVer, 0);

            // Cleared before the comparison so the worker loop stops after this pass; the
            // comparison runs through Invoke while the worker waits for it.
            is_checking_conn = false;
            OnCompareVersion(dongleVer, speakerVer, dspVer);
        }

        /// <summary>
        /// Wireless counterpart of OnComparedHeadsetVersion with three parts. The DSP and speaker
        /// share one target label, which is green when either of them needs an update.
        /// </summary>
        private void OnCompareVersion(string sDgVer, string sSpkVer, string sDspVer)
        {
            this.Invoke(new Action(() =>
            {
                label_dgl_curr_ver.Visible = true;
                label_dgl_tgt_ver.Visible = true;
                label_spk_curr_ver.Visible = true;
                label_spk_tgt_ver.Visible = true;
                labelStep1.Visible = false;
                labelStep2.Visible = false;
                labelStep3.Visible = false;

                this.BackgroundImage = Properties.Resources.Carol_firmware_updater_v0_1;

                // The rows move up once, and later detections leave them in place.
                if (Common.Info.dongle_pid == "0570" && !is_layout_shifted)
                {
                    is_layout_shifted = true;
                    label_dgl_curr_ver.Location = new Point(label_dgl_curr_ver.Location.X, label_dgl_curr_ver.Location.Y - 30);
                    label_dgl_tgt_ver.Location = new Point(label_dgl_tgt_ver.Location.X, label_dgl_tgt_ver.Location.Y - 30);
                    label_spk_curr_ver.Location = new Point(label_spk_curr_ver.Location.X, label_spk_curr_ver.Location.Y - 30);
                    label_spk_tgt_ver.Location = new Point(label_spk_tgt_ver.Location.X, label_spk_tgt_ver.Location.Y - 30);
                    labelPromptMessage.Location = new Point(labelPromptMessage.Location.X, labelPromptMessage.Location.Y - 60);
                    labelPrompt2.Location = new Point(labelPrompt2.Location.X, labelPrompt2.Location.Y - 60);
                    labelUpdatefw.Location = new Point(labelUpdatefw.Location.X, labelUpdatefw.Location.Y - 60);
                    labelUpdateprogress.Location = new Point(labelUpdateprogress.Location.X, labelUpdateprogress.Location.Y - 60);
                    progressBarupdate.Location = new Point(progressBarupdate.Location.X, progressBarupdate.Location.Y - 60);
                }

                Version dongleVer = new Version(sDgVer);
                Version speakerVer = new Version(sSpkVer);
                Version dspVer = new Version(sDspVer);
                Version dongleTarget = new Version(Common.Info.dongle_version);
                Version speakerTarget = new Version(Common.Info.speaker_version);
                Version dspTarget = new Version(Common.Info.dsp_version);

                is_dg_req_update = dongleVer < dongleTarget;
                if (is_dg_req_update)
                    update_compo_counter++;
                OnUpdateLabelText(label_dgl_tgt_ver, Localization.ResourceStr.newver + Common.Info.dongle_version, is_dg_req_update ? 1 : 0);

                is_spk_req_update = speakerVer < speakerTarget;
                if (is_spk_req_update)
                    update_compo_counter++;

                is_dsp_req_update = dspVer < dspTarget;
                if (is_dsp_req_update)
                    update_compo_counter++;

                // Each of the three parts can add 1 to the counter, so it ends at 0 to 3; the
                // progress timer uses that value to pick the bar's split.
                OnUpdateLabelText(label_spk_tgt_ver, Localization.ResourceStr.newver + Common.Info.speaker_version + "-" + Common.Info.dsp_version, (is_spk_req_update || is_dsp_req_update) ? 1 : 0);

                if (is_dg_req_update || is_spk_req_update || is_dsp_req_update)
                {
                    labelPromptMessage.Visible = true;
                    labelPromptMessage.Text = Localization.ResourceStr.anupdaterequired;
                    buttonUpdate.Text = Localization.ResourceStr.update;
                    buttonUpdate.BackgroundImage = Properties.Resources.button_update_normal;
                    buttonUpdate.Enabled = true;
                    return;
                }

                labelPromptMessage.Visible = true;
                OnUpdateLabelText(labelPromptMessage, Localization.ResourceStr.noupdaterequiredex, 0);
            }));
        }

        /// <summary>
        /// Reads the charging status through the dongle handle after a 20 ms pause. A failed call
        /// counts as not charging; any nonzero status counts as charging.
        /// </summary>
        private bool IsSpeakerInCharging()
        {
            byte chargingStatus = 0;
            Thread.Sleep(20);
            if (!ActionsCommandsLib.GetDeviceChargingStatus(mDongleHandle, ref chargingStatus))
                return false;

            return chargingStatus != 0;
        }

        /// <summary>
        /// A failed status query is reported as not connected, the same as an explicit false.
        /// </summary>
        private bool IsWirelessConnected()
        {
            bool connected = false;
            if (!ActionsCommandsLib.GetWirelessConnectionStatus(mDongleHandle, ref connected))
                return false;

            return connected;
        }

        /// <summary>
        /// The button text chooses the action: "update" starts flashing, "next" moves to the
        /// congratulation page.
        /// </summary>
        private void buttonUpdate_Click(object sender, EventArgs e)
        {
            if (buttonUpdate.Text == Localization.ResourceStr.update)
            {
                if (is_wireless_updating_way)
                {
                    // The wireless link and charging are checked again at click time, since either
                    // may have changed after detection; failure shows the retry dialog without
                    // starting anything.
                    if (!IsWirelessConnected() || !IsSpeakerInCharging())
                    {
                        OnUpdatingException();
                        return;
                    }
                }

                labelUpdatefw.Visible = true;
                labelUpdateprogress.Visible = true;
                progressBarupdate.Visible = true;
                OnUpdateLabelText(labelPromptMessage, Localization.ResourceStr.Nounplug, 1);
                OnUpdateLabelText(labelUpdatefw, Localization.ResourceStr.updatefw, 0);
                OnUpdateLabelText(labelUpdateprogress, "0%", 0);

                // Both buttons are disabled for the whole flash. They come back through
                // InitializeControlDatas on retry, or the form closes.
                buttonCancel.Enabled = false;
                buttonCancel.BackgroundImage = Properties.Resources.button_cancel_disabled;
                buttonUpdate.Enabled = false;
                buttonUpdate.BackgroundImage = Properties.Resources.button_update_disabled;

                if (backgroundWorker_check_connection.IsBusy)
                {
                    backgroundWorker_check_connection.CancelAsync();
                }

                OnStartUpdate();
                return;
            }

            if (buttonUpdate.Text == Localization.ResourceStr.next)
            {
                Common.NextPage = PageIndex.FormCongratulation;
                Close();
            }
        }

        /// <summary>
        /// Must follow a comparison, because it reads the request flags set there. It picks the
        /// device that receives the first image, initialises the library for it, starts the
        /// 1-second progress timer, sets device_index and runs the flashing worker.
        /// </summary>
        private void OnStartUpdate()
        {
            this.Cursor = Cursors.WaitCursor;
            isUpdating = true;

            ushort vid;
            ushort pid;
            // Only a wired update without a dongle update talks to the headset's own VID/PID;
            // every other case goes through the dongle.
            if (!is_wireless_updating_way && !is_dg_req_update)
            {
                vid = Convert.ToUInt16(Common.Info.device_vid, 16);
                pid = Convert.ToUInt16(Common.Info.device_pid, 16);
            }
            else
            {
                vid = Convert.ToUInt16(Common.Info.dongle_vid, 16);
                pid = Convert.ToUInt16(Common.Info.dongle_pid, 16);
            }

            ActionsCommandsLib.ActHID_IniDev(vid, pid, report_ids, report_nums);
            // The library reports its result as text in the shared memory rather than as a return
            // value, so success means finding that exact marker.
            if (!Marshal.PtrToStringAnsi(m_pMem).Contains("ActHID_IniDev:Success"))
            {
                OnUpdatingException();
                return;
            }

            timer_update_progress.Enabled = true;
            timer_update_progress.Interval = 1000;
            timer_update_progress.Start();

            // Wireless parts are flashed DSP first, then speaker, then dongle. For example,
            // speaker and dongle both needing updates gives index 1 here, and the completion
            // handler switches to 0 afterwards.
            if (is_wireless_updating_way)
            {
                if (is_dsp_req_update)
                    device_index = 3;
                else if (is_spk_req_update && !is_dsp_req_update)
                    device_index = 1;
                else
                    device_index = 0;
            }
            else
            {
                // The wired way always uses index 0; the image is chosen in DoWork from
                // is_dg_req_update instead.
                device_index = 0;
            }

            if (!backgroundWorker_update_process.IsBusy)
            {
                backgroundWorker_update_process.RunWorkerAsync();
            }
        }

        private void Form_Main_FormClosing(object sender, FormClosingEventArgs e)
        {
        }

        /// <summary>
        /// Shows the failure dialog. Retry clears isUpdating, re-enables Cancel and restarts
        /// detection from scratch; Cancel closes the form with PageIndex.Close.
        /// </summary>
        private void OnUpdatingException()
        {
            this.Cursor = Cursors.Default;
            if (MessageBox.Show(Localization.ResourceStr.updatefail, labelHeader.Text, MessageBoxButtons.RetryCancel, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1) == DialogResult.Retry)
            {
                isUpdating = false;
                buttonCancel.Enabled = true;
                InitializeControlDatas();
                return;
            }

            Common.NextPage = PageIndex.Close;
            Close();
        }

        /// <summary>
        /// Runs once the form is visible and sizes are final. It sets the default next page, fits
        /// the title and places the buttons at the bottom right.
        /// </summary>
        private void Form_Main_Shown(object sender, EventArgs e)
        {
            Common.NextPage = PageIndex.Close;

            // Shrinks the header font 1 point per pass until the title fits in the form width
            // minus the logo width.
            while (labelHeader.Width > this.Width - Common.logowidth)
            {
                labelHeader.Font = new Font(labelHeader.Font.FontFamily, labelHeader.Font.Size - 1f);
            }

            if (Common.Info.dongle_pid == "0570")
            {
                // With the designer button width of 90, X = 720 − 90 − 40 = 590. In the "0570"
                // layout the buttons sit an extra 20 px higher in the taller 750-px form.
                buttonUpdate.Location = new Point(Size.Width - buttonUpdate.Width - 40, Size.Height - buttonUpdate.Height - Common.hspacebtnbottom - 20);
                buttonCancel.Location = new Point(buttonUpdate.Location.X - Common.wspacebutton - buttonCancel.Width, buttonUpdate.Location.Y);
                return;
            }

            buttonUpdate.Location = new Point(Size.Width - buttonUpdate.Width - 40, Size.Height - buttonUpdate.Height - Common.hspacebtnbottom);
            buttonCancel.Location = new Point(buttonUpdate.Location.X - Common.wspacebutton - buttonCancel.Width, buttonUpdate.Location.Y);
        }

        /// <summary>
        /// Drags the borderless window: pressing at (100, 10) and moving to (110, 15) with the left
        /// button held moves the window 10 px right and 5 px down. Each move keeps the same
        /// reference point because the window moves along with the cursor.
        /// </summary>
        private void Form_Main_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                this.Left += e.X - lastPoint.X;
                this.Top += e.Y - lastPoint.Y;
            }
        }

        /// <summary>
        /// Wired to both the form and the header label, so a drag can start from either one; each
        /// control reports coordinates in its own space, which is consistent because the same
        /// control also receives the move events.
        /// </summary>
        private void Form_Main_MouseDown(object sender, MouseEventArgs e)
        {
            System.Diagnostics.Trace.WriteLine(string.Format("MouseDown at: {0},{1}.", e.X, e.Y));
            lastPoint = new Point(e.X, e.Y);
        }

        /// <summary>
        /// Closing with PageIndex.Close ends the sequence rather than moving to another page.
        /// </summary>
        private void buttonCancel_Click(object sender, EventArgs e)
        {
            buttonCancel.BackgroundImage = Properties.Resources.button_cancel_clicked;
            Common.NextPage = PageIndex.Close;
            Close();
        }

        private void buttonCancel_MouseEnter(object sender, EventArgs e)
        {
            buttonCancel.BackgroundImage = Properties.Resources.button_cancel_hover;
        }

        private void buttonCancel_MouseLeave(object sender, EventArgs e)
        {
            buttonCancel.BackgroundImage = Properties.Resources.button_cancel_normal;
        }

        private void buttonUpdate_MouseEnter(object sender, EventArgs e)
        {
            buttonUpdate.BackgroundImage = Properties.Resources.button_update_hover;
        }

        private void buttonUpdate_MouseLeave(object sender, EventArgs e)
        {
            buttonUpdate.BackgroundImage = Properties.Resources.button_update_normal;
        }

        private void pictureBox_Close_MouseEnter(object sender, EventArgs e)
        {
            pictureBox_Close.BackgroundImage = Properties.Resources.CloseHover;
        }

        private void pictureBox_Close_MouseLeave(object sender, EventArgs e)
        {
            pictureBox_Close.BackgroundImage = Properties.Resources.Close;
        }

        private void pictureBox_Close_Click(object sender, EventArgs e)
        {
            Common.NextPage = PageIndex.Close;
            Close();
        }

        /// <summary>
        /// Runs one flash on the worker thread. The result is ActHID_DownFW's return value, where 1
        /// means success, or 0 if an exception was thrown.
        /// </summary>
        private void backgroundWorker_update_process_DoWork(object sender, DoWorkEventArgs e)
        {
            if (is_spk_req_update)
            {
                ActionsCommandsLib.Delay(300f);
            }

            try
            {
                string fwPath = string.Empty;
                // In the wireless way the image follows device_index; an index other than 0, 1 or
                // 3 would leave fwPath empty.
                if (is_wireless_updating_way)
                {
                    if (device_index == 0)
                        fwPath = Common.Info.dongle_fw_path;
                    else if (device_index == 1)
                        fwPath = Common.Info.speaker_fw_path;
                    else if (device_index == 3)
                        fwPath = Common.Info.dsp_fw_path;
                }
                else
                {
                    // In the wired way both images use index 0, so the path alone decides the
                    // target: the dongle image while the dongle flag is set, otherwise the headset
                    // image.
                    device_index = 0;
                    if (is_dg_req_update)
                        fwPath = Common.Info.dongle_fw_path;
                    else
                        fwPath = Common.Info.speaker_fw_path;
                }

                e.Result = ActionsCommandsLib.ActHID_DownFW(fwPath, device_index);
            }
            catch (Exception ex)
            {
                e.Result = 0;
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Runs on the UI thread. The timer stops at the end of each flash; success hands over to
        /// the readback worker and anything else opens the failure dialog.
        /// </summary>
        private void backgroundWorker_update_process_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            timer_update_progress.Stop();

            if (Convert.ToInt32(e.Result) == 1)
            {
                if (!backgroundWorker_update_result.IsBusy)
                {
                    backgroundWorker_update_result.RunWorkerAsync();
                }
            }
            else
            {
                OnUpdatingException();
            }
        }

        /// <summary>
        /// Once a second, parses the percentage that the library writes into shared memory and maps
        /// it onto the overall bar for the current part.
        /// </summary>
        private void timer_update_progress_Tick(object sender, EventArgs e)
        {
            string progressText = Marshal.PtrToStringAnsi(m_pMem);
            // Leaves the bar unchanged when the text does not start with a digit, for example
            // while it still holds the init status string.
            if (!Regex.IsMatch(progressText, "^[0-9]"))
                return;

            double progress = double.Parse(progressText);
            int nProgress = (int)progress;

            if (is_wireless_updating_way)
            {
                // For three parts the bar is split into thirds in flashing order, DSP, speaker,
                // dongle. For example, 60% into the speaker image gives 33 + 20 = 53.
                if (update_compo_counter == 3)
                {
                    if (device_index == 1)
                        nProgress = 33 + (int)(progress / 3d);
                    else if (device_index == 0)
                        nProgress = 66 + (int)(progress / 3d);
                    else if (device_index == 3)
                        nProgress = (int)(progress / 3d);
                }
                else if (update_compo_counter == 2)
                {
                    // For two parts, the part flashed last gets the upper half, so 40% into it
                    // shows 70 and 40% into the first part shows 20. With one part the raw
                    // percentage is shown.
                    if (is_dg_req_update && device_index == 0)
                        nProgress = 50 + (int)(progress / 2d);
                    else if (!is_dg_req_update && device_index == 1)
                        nProgress = 50 + (int)(progress / 2d);
                    else
                        nProgress = (int)(progress / 2d);
                }
            }
            else if (update_compo_counter == 2)
            {
                // In the wired way the dongle goes first and fills 0 to 50; the headset flash that
                // follows fills 50 to 100.
                if (is_dg_req_update)
                    nProgress = (int)(progress / 2d);
                else
                    nProgress = 50 + (int)(progress / 2d);
            }

            this.BeginInvoke(new Action(() =>
            {
                // The timer never shows more than 99; only the wired completion path writes 100%
                // itself.
                if (nProgress >= 99)
                    nProgress = 99;

                progressBarupdate.Value = nProgress;
                OnUpdateLabelText(labelUpdateprogress, string.Format("{0:D}%", nProgress), 0);
            }));
        }

        /// <summary>
        /// Confirms a flash by waiting for the device to come back and report the target version.
        /// It first tries to reopen every second for up to 30 s, then polls every 300 ms for up to
        /// 60 s; the result is false on either timeout.
        /// </summary>
        private void backgroundWorker_update_result_DoWork(object sender, DoWorkEventArgs e)
        {
            ActionsCommandsLib.Delay(5000f);

            ushort vid;
            ushort pid;
            // Same VID/PID choice as OnStartUpdate, so the readback talks to the device that was
            // just flashed.
            if (!is_wireless_updating_way && !is_dg_req_update)
            {
                vid = Convert.ToUInt16(Common.Info.device_vid, 16);
                pid = Convert.ToUInt16(Common.Info.device_pid, 16);
            }
            else
            {
                vid = Convert.ToUInt16(Common.Info.dongle_vid, 16);
                pid = Convert.ToUInt16(Common.Info.dongle_pid, 16);
            }

            // The old handle is dropped so the loop below opens a fresh one to the device after it
            // reappears.
            mDongleHandle = IntPtr.Zero;
            DateTime openStart = DateTime.Now;
            while (mDongleHandle == IntPtr.Zero)
            {
                ActionsCommandsLib.Delay(1000f);
                mDongleHandle = ActionsCommandsLib.OpenDevice(vid, pid, 0);
                if (mDongleHandle == IntPtr.Zero && (DateTime.Now - openStart).TotalSeconds > 30d)
                {
                    e.Result = false;
                    return;
                }
            }

            DateTime checkStart = DateTime.Now;
            while (true)
            {
                ActionsCommandsLib.Delay(300f);
                if ((DateTime.Now - checkStart).TotalSeconds > 60d)
                {
                    e.Result = false;
                    return;
                }

                // The handle can be zero here only if the first loop was skipped; the open is then
                // retried on each 300-ms pass.
                if (mDongleHandle == IntPtr.Zero)
                {
                    mDongleHandle = ActionsCommandsLib.OpenDevice(vid, pid, 0);
                    if (mDongleHandle == IntPtr.Zero)
                        continue;
                }

                byte[] buffer = new byte[4];
                if (device_index == 3)
                {
                    if (!ActionsCommandsLib.GetDSPFWVersionEx(mDongleHandle, buffer, 4))
                        continue;
                    // Unlike detection, a reply is rejected here only when all four bytes are
                    // zero.
                    if (buffer[0] == 0 && buffer[1] == 0 && buffer[2] == 0 && buffer[3] == 0)
                        continue;

                    string dspVer = string.Format("{0:D}.{1:D}.{2:D}", buffer[0], buffer[1], buffer[2]);
                    // Only an exact match with the target counts; any other version keeps polling
                    // until the 60-s limit.
                    if (new Version(Common.Info.dsp_version) != new Version(dspVer))
                        continue;

                    e.Result = true;
                    return;
                }

                if (device_index == 1)
                {
                    if (!ActionsCommandsLib.GetVersionEx(mDongleHandle, buffer, 4))
                        continue;
                    if (buffer[0] == 0 && buffer[1] == 0 && buffer[2] == 0 && buffer[3] == 0)
                        continue;

                    string speakerVer = string.Format("{0:D}.{1:D}.{2:D}", buffer[0], buffer[1], buffer[2]);
                    if (new Version(Common.Info.speaker_version) != new Version(speakerVer))
                        continue;

                    e.Result = true;
                    return;
                }

                if (device_index == 0)
                {
                    bool gotVersion;
                    // The dongle query is used whenever the dongle was flashed; the wired headset
                    // flash reads its version with GetVersionEx on the headset handle.
                    if (is_wireless_updating_way || is_dg_req_update)
                        gotVersion = ActionsCommandsLib.GetDongleVersionEx(mDongleHandle, buffer, 4);
                    else
                        gotVersion = ActionsCommandsLib.GetVersionEx(mDongleHandle, buffer, 4);

                    if (gotVersion)
                    {
                        if (buffer[0] == 0 && buffer[1] == 0 && buffer[2] == 0 && buffer[3] == 0)
                            continue;

                        string dongleVer = string.Format("{0:D}.{1:D}.{2:D}", buffer[0], buffer[1], buffer[2]);
                        // A match with the part's target (speaker_version for the wired headset)
                        // breaks out to success. A mismatch or failed read keeps polling until
                        // the 60 s limit.
                        if (new Version((is_wireless_updating_way || is_dg_req_update) ? Common.Info.dongle_version : Common.Info.speaker_version) == new Version(dongleVer))
                            break;
                    }
                }
            }

            e.Result = true;
        }

        /// <summary>
        /// Advances the flash chain. After a confirmed flash it clears that part's flag and starts
        /// the next part in DSP, speaker, dongle order, restarting the timer each time. When no
        /// flag remains it ends with the congratulation page.
        /// </summary>
        private void backgroundWorker_update_result_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!Convert.ToBoolean(e.Result))
            {
                OnUpdatingException();
                return;
            }

            if (device_index == 3)
            {
                // After the DSP flash the speaker must still report charging before any further
                // part is flashed; otherwise the failure dialog is shown.
                is_dsp_req_update = false;
                if (!IsSpeakerInCharging())
                {
                    OnUpdatingException();
                    return;
                }

                if (is_spk_req_update)
                {
                    Thread.Sleep(20);
                    timer_update_progress.Start();
                    device_index = 1;
                    if (!backgroundWorker_update_process.IsBusy)
                        backgroundWorker_update_process.RunWorkerAsync();
                    return;
                }

                if (is_dg_req_update)
                {
                    Thread.Sleep(20);
                    timer_update_progress.Start();
                    device_index = 0;
                    if (!backgroundWorker_update_process.IsBusy)
                        backgroundWorker_update_process.RunWorkerAsync();
                    return;
                }
            }
            else if (device_index == 1)
            {
                is_spk_req_update = false;
                if (is_dg_req_update)
                {
                    Thread.Sleep(20);
                    timer_update_progress.Start();
                    device_index = 0;
                    if (!backgroundWorker_update_process.IsBusy)
                        backgroundWorker_update_process.RunWorkerAsync();
                    return;
                }
            }
            else if (device_index == 0)
            {
                // In the wired way a finished dongle flash may be followed by a headset flash. The
                // headset flag is cleared before that flash starts, so the final index-0 pass
                // takes the closing path below.
                if (!is_wireless_updating_way && is_dg_req_update)
                {
                    is_dg_req_update = false;
                    if (is_spk_req_update)
                    {
                        is_spk_req_update = false;
                        // The bar is set to 50% here because the headset half starts now.
                        progressBarupdate.Value = 50;
                        OnUpdateLabelText(labelUpdateprogress, "50%", 0);

                        ushort vid = Convert.ToUInt16(Common.Info.device_vid, 16);
                        ushort pid = Convert.ToUInt16(Common.Info.device_pid, 16);
                        // The headset must be reachable and the library initialised for its
                        // VID/PID before the second flash; either failure shows the retry dialog.
                        mDeviceHandle = ActionsCommandsLib.OpenDevice(vid, pid, 0);
                        if (mDeviceHandle == IntPtr.Zero)
                        {
                            OnUpdatingException();
                            return;
                        }

                        ActionsCommandsLib.ActHID_IniDev(vid, pid, report_ids, report_nums);
                        if (!Marshal.PtrToStringAnsi(m_pMem).Contains("ActHID_IniDev:Success"))
                        {
                            OnUpdatingException();
                            return;
                        }

                        Thread.Sleep(20);
                        timer_update_progress.Start();
                        // The index stays 0 because DoWork picks the headset image once the dongle
                        // flag is false.
                        device_index = 0;
                        if (!backgroundWorker_update_process.IsBusy)
                            backgroundWorker_update_process.RunWorkerAsync();
                        return;
                    }

                    // Reached only when the wired dongle was the sole update, so the bar is filled
                    // to 100 before closing.
                    progressBarupdate.Value = 100;
                    OnUpdateLabelText(labelUpdateprogress, "100%", 0);
                }
                is_dg_req_update = false;
                // Index 0 is the last step, so a wired headset flashed alone clears its flag too.
                is_spk_req_update = false;
            }

            // Closes with the congratulation page only once all three flags are clear; until then
            // a started worker continues the chain.
            if (!is_dg_req_update && !is_spk_req_update && !is_dsp_req_update)
            {
                isUpdating = false;
                this.Cursor = Cursors.Default;
                Common.NextPage = PageIndex.FormCongratulation;
                Close();
            }
        }

        /// <summary>
        /// Polls about every 50 units of the library's delay until CheckDongleOrSpeakerConnection
        /// clears is_checking_conn after one complete read.
        /// </summary>
        private void backgroundWorker_check_connection_DoWork(object sender, DoWorkEventArgs e)
        {
            while (is_checking_conn)
            {
                ActionsCommandsLib.Delay(50f);
                CheckDongleOrSpeakerConnection();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and places the controls with their designer positions and sizes, which
        /// CustomizedDialogSize, Form_Main_Shown and OnCompareVersion later adjust, and wires the
        /// timer, worker and mouse events. The step labels' text here is placeholder text that
        /// InitializeControlDatas replaces.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Form_Main));
            labelPrompt2 = new Label();
            labelStep1 = new Label();
            labelStep2 = new Label();
            labelPromptMessage = new Label();
            labelUpdatefw = new Label();
            labelUpdateprogress = new Label();
            label_dgl_curr_ver = new Label();
            label_dgl_tgt_ver = new Label();
            progressBarupdate = new CustomProgressBar.CustomProgressBar();
            labelHeader = new Label();
            pictureBox_Close = new PictureBox();
            label_spk_curr_ver = new Label();
            label_spk_tgt_ver = new Label();
            labelStep3 = new Label();
            backgroundWorker_update_process = new BackgroundWorker();
            timer_update_progress = new System.Windows.Forms.Timer(components);
            backgroundWorker_update_result = new BackgroundWorker();
            backgroundWorker_check_connection = new BackgroundWorker();
            buttonCancel = new CustomerFirmwareUpdater.MyButton();
            buttonUpdate = new CustomerFirmwareUpdater.MyButton();
            ((ISupportInitialize)pictureBox_Close).BeginInit();
            this.SuspendLayout();
            // 
            // labelPrompt2
            // 
            labelPrompt2.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            labelPrompt2.BackColor = Color.Transparent;
            labelPrompt2.Font = new Font("Microsoft Sans Serif", 12f, FontStyle.Regular, GraphicsUnit.Point, 0);
            labelPrompt2.ImeMode = ImeMode.NoControl;
            labelPrompt2.Location = new Point(78, 366);
            labelPrompt2.Name = "labelPrompt2";
            labelPrompt2.Size = new Size(568, 23);
            labelPrompt2.TabIndex = 71;
            labelPrompt2.TextAlign = ContentAlignment.MiddleCenter;
            labelPrompt2.Visible = false;
            // 
            // labelStep1
            // 
            labelStep1.BackColor = Color.Transparent;
            labelStep1.Font = new Font("Microsoft Sans Serif", 12f, FontStyle.Regular, GraphicsUnit.Point, 0);
            labelStep1.ForeColor = Color.Transparent;
            labelStep1.ImeMode = ImeMode.NoControl;
            labelStep1.Location = new Point(300, 88);
            labelStep1.Name = "labelStep1";
            labelStep1.Size = new Size(348, 88);
            labelStep1.TabIndex = 70;
            labelStep1.Text = "Power on your device.";
            labelStep1.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // labelStep2
            // 
            labelStep2.BackColor = Color.Transparent;
            labelStep2.Font = new Font("Microsoft Sans Serif", 12f, FontStyle.Regular, GraphicsUnit.Point, 0);
            labelStep2.ForeColor = Color.Transparent;
            labelStep2.ImeMode = ImeMode.NoControl;
            labelStep2.Location = new Point(300, 245);
            labelStep2.Name = "labelStep2";
            labelStep2.Size = new Size(348, 95);
            labelStep2.TabIndex = 69;
            labelStep2.Text = "Power on your device.";
            labelStep2.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // labelPromptMessage
            // 
            labelPromptMessage.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            labelPromptMessage.BackColor = Color.Transparent;
            labelPromptMessage.Font = new Font("Microsoft Sans Serif", 12f, FontStyle.Regular, GraphicsUnit.Point, 0);
            labelPromptMessage.ImeMode = ImeMode.NoControl;
            labelPromptMessage.Location = new Point(2, 324);
            labelPromptMessage.Name = "labelPromptMessage";
            labelPromptMessage.Size = new Size(716, 23);
            labelPromptMessage.TabIndex = 64;
            labelPromptMessage.TextAlign = ContentAlignment.MiddleCenter;
            labelPromptMessage.Visible = false;
            // 
            // labelUpdatefw
            // 
            labelUpdatefw.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            labelUpdatefw.BackColor = Color.Transparent;
            labelUpdatefw.Font = new Font("Microsoft Sans Serif", 12f, FontStyle.Regular, GraphicsUnit.Point, 0);
            labelUpdatefw.ImeMode = ImeMode.NoControl;
            labelUpdatefw.Location = new Point(34, 372);
            labelUpdatefw.Name = "labelUpdatefw";
            labelUpdatefw.Size = new Size(115, 20);
            labelUpdatefw.TabIndex = 68;
            labelUpdatefw.Text = "Updating...";
            labelUpdatefw.TextAlign = ContentAlignment.MiddleLeft;
            labelUpdatefw.Visible = false;
            // 
            // labelUpdateprogress
            // 
            labelUpdateprogress.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            labelUpdateprogress.BackColor = Color.Transparent;
            labelUpdateprogress.Font = new Font("Microsoft Sans Serif", 12f, FontStyle.Regular, GraphicsUnit.Point, 0);
            labelUpdateprogress.ImeMode = ImeMode.NoControl;
            labelUpdateprogress.Location = new Point(617, 373);
            labelUpdateprogress.Name = "labelUpdateprogress";
            labelUpdateprogress.Size = new Size(69, 18);
            labelUpdateprogress.TabIndex = 67;
            labelUpdateprogress.Text = "0%";
            labelUpdateprogress.TextAlign = ContentAlignment.MiddleRight;
            labelUpdateprogress.Visible = false;
            // 
            // label_dgl_curr_ver
            // 
            label_dgl_curr_ver.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            label_dgl_curr_ver.BackColor = Color.Transparent;
            label_dgl_curr_ver.Font = new Font("Microsoft Sans Serif", 12f, FontStyle.Regular, GraphicsUnit.Point, 0);
            label_dgl_curr_ver.ImeMode = ImeMode.NoControl;
            label_dgl_curr_ver.Location = new Point(37, 451);
            label_dgl_curr_ver.Name = "label_dgl_curr_ver";
            label_dgl_curr_ver.Size = new Size(299, 30);
            label_dgl_curr_ver.TabIndex = 65;
            label_dgl_curr_ver.Text = "Current Version:";
            label_dgl_curr_ver.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // label_dgl_tgt_ver
            // 
            label_dgl_tgt_ver.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            label_dgl_tgt_ver.BackColor = Color.Transparent;
            label_dgl_tgt_ver.Font = new Font("Microsoft Sans Serif", 12f, FontStyle.Regular, GraphicsUnit.Point, 0);
            label_dgl_tgt_ver.ImeMode = ImeMode.NoControl;
            label_dgl_tgt_ver.Location = new Point(37, 486);
            label_dgl_tgt_ver.Name = "label_dgl_tgt_ver";
            label_dgl_tgt_ver.Size = new Size(299, 30);
            label_dgl_tgt_ver.TabIndex = 66;
            label_dgl_tgt_ver.Text = "Latest Version:";
            label_dgl_tgt_ver.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // progressBarupdate
            // 
            progressBarupdate.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            progressBarupdate.BackColor = Color.Transparent;
            progressBarupdate.IsIndeterminate = false;
            progressBarupdate.Location = new Point(35, 395);
            progressBarupdate.Margin = new Padding(0);
            progressBarupdate.Maximum = 100;
            progressBarupdate.Minimum = 0;
            progressBarupdate.Name = "progressBarupdate";
            progressBarupdate.ProgressBarBorderColor = Color.Transparent;
            progressBarupdate.ProgressBarColor = Color.FromArgb(68, 214, 44);
            progressBarupdate.ProgressFont = new Font("Arial", 10f);
            progressBarupdate.Size = new Size(651, 15);
            progressBarupdate.TabIndex = 72;
            progressBarupdate.Value = 0;
            progressBarupdate.Visible = false;
            // 
            // labelHeader
            // 
            labelHeader.AutoSize = true;
            labelHeader.BackColor = Color.Transparent;
            labelHeader.Font = new Font("IxtelinF5", 14f, FontStyle.Regular, GraphicsUnit.Point, 0);
            labelHeader.ForeColor = Color.LightGray;
            labelHeader.ImeMode = ImeMode.NoControl;
            labelHeader.Location = new Point(18, 5);
            labelHeader.Name = "labelHeader";
            labelHeader.Size = new Size(318, 22);
            labelHeader.TabIndex = 75;
            labelHeader.Text = "IXTELIN TURRET FIRMWARE UPDATER";
            labelHeader.TextAlign = ContentAlignment.MiddleLeft;
            labelHeader.MouseDown += new MouseEventHandler(Form_Main_MouseDown);
            labelHeader.MouseMove += new MouseEventHandler(Form_Main_MouseMove);
            // 
            // pictureBox_Close
            // 
            pictureBox_Close.BackColor = Color.Black;
            pictureBox_Close.BackgroundImage = Properties.Resources.Close;
            pictureBox_Close.BackgroundImageLayout = ImageLayout.Stretch;
            pictureBox_Close.Location = new Point(671, 1);
            pictureBox_Close.Name = "pictureBox_Close";
            pictureBox_Close.Size = new Size(48, 32);
            pictureBox_Close.TabIndex = 76;
            pictureBox_Close.TabStop = false;
            pictureBox_Close.Click += new EventHandler(pictureBox_Close_Click);
            pictureBox_Close.MouseEnter += new EventHandler(pictureBox_Close_MouseEnter);
            pictureBox_Close.MouseLeave += new EventHandler(pictureBox_Close_MouseLeave);
            // 
            // label_spk_curr_ver
            // 
            label_spk_curr_ver.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            label_spk_curr_ver.BackColor = Color.Transparent;
            label_spk_curr_ver.Font = new Font("Microsoft Sans Serif", 12f, FontStyle.Regular, GraphicsUnit.Point, 0);
            label_spk_curr_ver.ImeMode = ImeMode.NoControl;
            label_spk_curr_ver.Location = new Point(346, 451);
            label_spk_curr_ver.Name = "label_spk_curr_ver";
            label_spk_curr_ver.Size = new Size(299, 30);
            label_spk_curr_ver.TabIndex = 76;
            label_spk_curr_ver.Text = "Current Version:";
            label_spk_curr_ver.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // label_spk_tgt_ver
            // 
            label_spk_tgt_ver.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            label_spk_tgt_ver.BackColor = Color.Transparent;
            label_spk_tgt_ver.Font = new Font("Microsoft Sans Serif", 12f, FontStyle.Regular, GraphicsUnit.Point, 0);
            label_spk_tgt_ver.ImeMode = ImeMode.NoControl;
            label_spk_tgt_ver.Location = new Point(346, 486);
            label_spk_tgt_ver.Name = "label_spk_tgt_ver";
            label_spk_tgt_ver.Size = new Size(299, 30);
            label_spk_tgt_ver.TabIndex = 77;
            label_spk_tgt_ver.Text = "Latest Version:";
            label_spk_tgt_ver.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // labelStep3
            // 
            labelStep3.BackColor = Color.Transparent;
            labelStep3.Font = new Font("Microsoft Sans Serif", 12f, FontStyle.Regular, GraphicsUnit.Point, 0);
            labelStep3.ForeColor = Color.Transparent;
            labelStep3.ImeMode = ImeMode.NoControl;
            labelStep3.Location = new Point(300, 410);
            labelStep3.Name = "labelStep3";
            labelStep3.Size = new Size(348, 95);
            labelStep3.TabIndex = 78;
            labelStep3.Text = "Power on your device.";
            labelStep3.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // backgroundWorker_update_process
            // 
            backgroundWorker_update_process.DoWork += new DoWorkEventHandler(backgroundWorker_update_process_DoWork);
            backgroundWorker_update_process.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker_update_process_RunWorkerCompleted);
            // 
            // timer_update_progress
            // 
            timer_update_progress.Tick += new EventHandler(timer_update_progress_Tick);
            // 
            // backgroundWorker_update_result
            // 
            backgroundWorker_update_result.DoWork += new DoWorkEventHandler(backgroundWorker_update_result_DoWork);
            backgroundWorker_update_result.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker_update_result_RunWorkerCompleted);
            // 
            // backgroundWorker_check_connection
            // 
            backgroundWorker_check_connection.DoWork += new DoWorkEventHandler(backgroundWorker_check_connection_DoWork);
            // 
            // buttonCancel
            // 
            buttonCancel.AutoSize = true;
            buttonCancel.BackColor = Color.FromArgb(34, 34, 34);
            buttonCancel.BackgroundImage = Properties.Resources.button_cancel_normal;
            buttonCancel.BackgroundImageLayout = ImageLayout.Stretch;
            buttonCancel.Cursor = Cursors.Default;
            buttonCancel.EnabledSet = true;
            buttonCancel.FlatAppearance.BorderSize = 0;
            buttonCancel.FlatStyle = FlatStyle.Flat;
            buttonCancel.Font = new Font("Microsoft Sans Serif", 11.2f);
            buttonCancel.ForeColor = Color.Black;
            buttonCancel.ImeMode = ImeMode.NoControl;
            buttonCancel.Location = new Point(491, 547);
            buttonCancel.Margin = new Padding(0);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.ShowFocusRect = false;
            buttonCancel.Size = new Size(90, 28);
            buttonCancel.TabIndex = 62;
            buttonCancel.TabStop = false;
            buttonCancel.Text = "CANCEL";
            buttonCancel.UseVisualStyleBackColor = false;
            buttonCancel.Click += new EventHandler(buttonCancel_Click);
            buttonCancel.MouseEnter += new EventHandler(buttonCancel_MouseEnter);
            buttonCancel.MouseLeave += new EventHandler(buttonCancel_MouseLeave);
            // 
            // buttonUpdate
            // 
            buttonUpdate.AutoSize = true;
            buttonUpdate.BackColor = Color.FromArgb(34, 34, 34);
            buttonUpdate.BackgroundImage = Properties.Resources.button_update_normal;
            buttonUpdate.BackgroundImageLayout = ImageLayout.Stretch;
            buttonUpdate.Cursor = Cursors.Default;
            buttonUpdate.EnabledSet = true;
            buttonUpdate.FlatAppearance.BorderSize = 0;
            buttonUpdate.FlatStyle = FlatStyle.Flat;
            buttonUpdate.Font = new Font("Microsoft Sans Serif", 11.2f);
            buttonUpdate.ForeColor = Color.White;
            buttonUpdate.ImeMode = ImeMode.NoControl;
            buttonUpdate.Location = new Point(604, 547);
            buttonUpdate.Margin = new Padding(0);
            buttonUpdate.Name = "buttonUpdate";
            buttonUpdate.ShowFocusRect = false;
            buttonUpdate.Size = new Size(90, 28);
            buttonUpdate.TabIndex = 63;
            buttonUpdate.TabStop = false;
            buttonUpdate.Text = "UPDATE";
            buttonUpdate.UseVisualStyleBackColor = false;
            buttonUpdate.Click += new EventHandler(buttonUpdate_Click);
            buttonUpdate.MouseEnter += new EventHandler(buttonUpdate_MouseEnter);
            buttonUpdate.MouseLeave += new EventHandler(buttonUpdate_MouseLeave);
            // 
            // Form_Main
            // 
            this.AutoScaleDimensions = new SizeF(6f, 13f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackgroundImage = Properties.Resources.PlugHyperPollingWirelessDongle;
            this.BackgroundImageLayout = ImageLayout.Stretch;
            this.ClientSize = new Size(720, 600);
            this.Controls.Add(pictureBox_Close);
            this.Controls.Add(labelStep3);
            this.Controls.Add(label_spk_curr_ver);
            this.Controls.Add(label_spk_tgt_ver);
            this.Controls.Add(labelHeader);
            this.Controls.Add(label_dgl_curr_ver);
            this.Controls.Add(label_dgl_tgt_ver);
            this.Controls.Add(progressBarupdate);
            this.Controls.Add(labelPrompt2);
            this.Controls.Add(labelStep1);
            this.Controls.Add(labelStep2);
            this.Controls.Add(labelPromptMessage);
            this.Controls.Add(labelUpdatefw);
            this.Controls.Add(labelUpdateprogress);
            this.Controls.Add(buttonCancel);
            this.Controls.Add(buttonUpdate);
            this.DoubleBuffered = true;
            this.Font = new Font("Microsoft Sans Serif", 8.25f);
            this.ForeColor = Color.Black;
            this.FormBorderStyle = FormBorderStyle.None;
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.Margin = new Padding(2);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form_Main";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Form1";
            this.FormClosing += new FormClosingEventHandler(Form_Main_FormClosing);
            this.Load += new EventHandler(Form_Main_Load);
            this.Shown += new EventHandler(Form_Main_Shown);
            this.MouseDown += new MouseEventHandler(Form_Main_MouseDown);
            this.MouseMove += new MouseEventHandler(Form_Main_MouseMove);
            ((ISupportInitialize)pictureBox_Close).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
