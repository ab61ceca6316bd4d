/*
 * Runs Form_Main end to end under NUnit on a single-threaded apartment. Each test first writes the
 * parts' state as key=value lines into a temp file named by the ACTHID_STATE variable. It then
 * shows the form, pumps messages until a condition holds or a timeout passes, and reads the file
 * back to see which parts were flashed. Modal message boxes are answered by a WinForms timer armed
 * before the click that opens them. Device arrivals and removals are fed in as hand-built
 * WM_DEVICECHANGE messages.
 */
namespace DraveNor.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using DraveNor.Localization;
    using Ixtelin_Common;
    using NUnit.Framework;

    /// <summary>
    /// Each test drives Form_Main against the stand-in of stubs/, whose parts' state is a file of
    /// the test's own.
    /// </summary>
    [TestFixture, Apartment(ApartmentState.STA)]
    public class FormMainTests
    {
        /// <summary>
        /// This device-interface path carries VID 3434 and PID 0571, the headset ids that Wired
        /// writes; the listener test also derives an MI_03 sibling from it.
        /// </summary>
        private const string HeadsetPath = @"\\?\HID#VID_3434&PID_0571&MI_00#7&1a2b&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";
        /// <summary>
        /// This path carries VID 3434 and PID 0570, the dongle ids that Wired and Wireless write.
        /// </summary>
        private const string DonglePath = @"\\?\USB#VID_3434&PID_0570#5&2c3d&0&1#{a5dcbf10-6530-11d2-901f-00c04fb951ed}";
        private string folder;
        private string state;
        private Form_Main form;

        [SetUp]
        public void SetUp()
        {
            // A random folder per test keeps the state file and the images of different tests
            // apart; TearDown deletes it.
            folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            state = Path.Combine(folder, "parts.txt");
            // The variable is process-wide, so each test points it at its own file before any form
            // is built.
            Environment.SetEnvironmentVariable("ACTHID_STATE", state);
            Common.Info.Load(Path.Combine(TestContext.CurrentContext.TestDirectory, "config.ini"));
            // The firmware paths are replaced by images written here that hold the config's target
            // versions. The tests expect flashed parts to read back at dongle 1.2.0, speaker and
            // headset 1.3.0, and DSP 1.1.0.
            Common.Info.dongle_fw_path = Image("dongle.bin", Common.Info.dongle_version);
            Common.Info.speaker_fw_path = Image("speaker.bin", Common.Info.speaker_version);
            Common.Info.dsp_fw_path = Image("dsp.bin", Common.Info.dsp_version);
            // NextPage is static, so it is reset to keep an earlier test's FormCongratulation from
            // leaking into this one.
            Common.NextPage = PageIndex.Close;
            // Touching a control from a thread other than its creator's then throws, so a form
            // that updates labels off the UI thread fails the test.
            Control.CheckForIllegalCrossThreadCalls = true;
        }

        [TearDown]
        public void TearDown()
        {
            // form stays null in the listener test, hence the null check.
            form?.Dispose();
            Directory.Delete(folder, true);
        }

        [Test]
        public void StartShowsTheFirstStepsAndCancelCloses()
        {
            Parts();
            Dictionary<string, object> seen = new Dictionary<string, object>();
            // A WinForms timer ticks only while a message loop runs, here the one inside
            // Application.Run in Main, so this code runs after the form is up.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 500 };
            timer.Tick += (sender, e) =>
            {
                // Disposing the timer first makes the tick run only once.
                timer.Dispose();
                // Main builds its own form, so the test fetches it from the open forms; Single
                // fails if there are none or several.
                form = Application.OpenForms.OfType<Form_Main>().Single();
                seen["header"] = Find<Label>("labelHeader").Text;
                seen["steps"] = Find<Label>("labelStep1").Text + "|" + Find<Label>("labelStep2").Text + "|" + Find<Label>("labelStep3").Text;
                seen["next"] = Find<Button>("buttonUpdate").Text + Find<Button>("buttonUpdate").Enabled;
                seen["size"] = form.Size;
                // Cancel ends Application.Run; because NextPage stays Close, Main shows no message
                // box that would block the test.
                Find<Button>("buttonCancel").PerformClick();
            };
            timer.Start();

            // Blocks until the form closes.
            Program.Main();

            Assert.That(seen["header"], Is.EqualTo("DRAVENOR FIRMWARE UPDATER"));
            Assert.That(seen["steps"], Is.EqualTo(ResourceStr.connectdongletoport + "|" + ResourceStr.turnonthespeaker + "|" + ResourceStr.connectthespeaker));
            // The button text is concatenated with Enabled, so the expected string is the next
            // text followed by "False".
            Assert.That(seen["next"], Is.EqualTo(ResourceStr.next + false));
            Assert.That(seen["size"], Is.EqualTo(new Size(720, 750)));
            Assert.That(Common.NextPage, Is.EqualTo(PageIndex.Close));
            Assert.That(form.IsDisposed);
        }

        [Test]
        public void WiredDummyBuildMarksTheHeaderAndPromptsTwoSteps()
        {
            Common.Info.is_dummy = true;
            Common.Info.dongle_pid = "0560";
            Parts();
            Open(false);

            Assert.That(Find<Label>("labelHeader").Text, Is.EqualTo("DRAVENOR FIRMWARE UPDATER (DUMMY)"));
            Assert.That(Find<Label>("labelStep2").Text, Is.EqualTo(ResourceStr.connectheadset));
            // The wired page hides the third step and is 150 pixels shorter than the wireless one
            // (600 against 750).
            Assert.That(Find<Label>("labelStep3").Visible, Is.False);
            Assert.That(form.Size, Is.EqualTo(new Size(720, 600)));
        }

        [Test]
        public void WirelessDetectionWaitsForChargingThenQueuesEachOutdatedPart()
        {
            // With charging=0, step 2 is expected to grey out within 10 s. The second WaitFor is
            // expected to time out, so Is.False asserts that Update stays disabled for those 2 s.
            Parts(Wireless("1.1.0", "1.3.0", "1.0.0", false));
            Open(true);
            Assert.That(WaitFor(() => Find<Label>("labelStep2").ForeColor == Common.lightgray, 10));
            Assert.That(WaitFor(() => Find<Button>("buttonUpdate").Enabled, 2), Is.False);

            // No device message is sent, so the test expects the form to pick up charging=1 from
            // the state by itself.
            Parts(Wireless("1.1.0", "1.3.0", "1.0.0", true));
            Assert.That(WaitFor(() => Find<Button>("buttonUpdate").Enabled, 10));
            // The speaker label shows the speaker and DSP versions joined by a hyphen.
            Assert.That(Find<Label>("label_spk_curr_ver").Text, Is.EqualTo(ResourceStr.speakerversion + "1.3.0-1.0.0"));
            Assert.That(Find<Label>("label_spk_tgt_ver").ForeColor, Is.EqualTo(Common.greendarktheme));
            Assert.That(Find<Label>("labelPromptMessage").Text, Is.EqualTo(ResourceStr.anupdaterequired));
            Assert.That(Find<Button>("buttonUpdate").Text, Is.EqualTo(ResourceStr.update));
        }

        [Test]
        public void WiredDetectionComparesVersionsAsNumbers()
        {
            // "1.10.0" sorts below the headset target "1.3.0" as text, but 10 > 3 as numbers, so
            // nothing is outdated and the dongle already matches 1.2.0.
            Parts(Wired("1.2.0", "1.10.0"));
            Open(false);

            Assert.That(Find<Label>("label_spk_curr_ver").Text, Is.EqualTo(ResourceStr.headsetversion + "1.10.0"));
            Assert.That(Find<Label>("labelPromptMessage").Text, Is.EqualTo(ResourceStr.noupdaterequiredex));
            Assert.That(Find<Button>("buttonUpdate").Enabled, Is.False);
        }

        [Test]
        public void WirelessUpdateFlashesDspSpeakerThenDongleWithTheProgressSplit()
        {
            Parts(Wireless("1.1.0", "1.2.0", "1.0.0", true));
            Open(true);
            Assert.That(WaitFor(() => Find<Button>("buttonUpdate").Enabled, 10));
            Find<Button>("buttonUpdate").PerformClick();

            // Holds the highest bar value seen in each flashing phase, indexed 0 to 2.
            int[] highest = new int[3];
            Assert.That(WaitFor(() =>
            {
                if (form.IsDisposed)
                    return true;
                // The phase follows from which part still has its old version. DSP at 1.0.0 gives
                // 0, otherwise speaker at 1.2.0 gives 1, otherwise 2. This encodes the expected
                // order: DSP, then speaker, then dongle.
                int step = Part("dsp_version") == "1.0.0" ? 0 : Part("speaker_version") == "1.2.0" ? 1 : 2;
                highest[step] = Math.Max(highest[step], Find<CustomProgressBar.CustomProgressBar>("progressBarupdate").Value);
                return false;
            }, 60));

            Assert.That(Common.NextPage, Is.EqualTo(PageIndex.FormCongratulation));
            Assert.That(Part("dsp_version") + Part("speaker_version") + Part("dongle_version"), Is.EqualTo("1.1.01.3.01.2.0"));
            // Each of the three parts is expected to own a third of the bar: 1–33, 34–66 and
            // 67–99.
            Assert.That(highest[0], Is.InRange(1, 33));
            Assert.That(highest[1], Is.InRange(34, 66));
            Assert.That(highest[2], Is.InRange(67, 99));
        }

        [Test]
        public void WiredUpdateFlashesDongleThenHeadset()
        {
            Parts(Wired("1.1.0", "1.2.0"));
            Open(false);
            Find<Button>("buttonUpdate").PerformClick();

            int dongleHighest = 0;
            Assert.That(WaitFor(() =>
            {
                // Only values read while the form is open and the dongle is still at 1.1.0 count
                // as the dongle phase.
                if (!form.IsDisposed && Part("dongle_version") == "1.1.0")
                    dongleHighest = Math.Max(dongleHighest, Find<CustomProgressBar.CustomProgressBar>("progressBarupdate").Value);
                return form.IsDisposed;
            }, 60));

            Assert.That(Common.NextPage, Is.EqualTo(PageIndex.FormCongratulation));
            Assert.That(Part("dongle_version") + Part("headset_version"), Is.EqualTo("1.2.01.3.0"));
            // With two parts, the dongle is expected to stay within the first half of the bar.
            Assert.That(dongleHighest, Is.InRange(1, 50));
        }

        [Test]
        public void WiredUpdateOfTheHeadsetAloneIsConfirmedAtTheSpeakerVersion()
        {
            // The dongle already matches 1.2.0, so only the headset (1.2.0 against 1.3.0) is
            // flashed.
            Parts(Wired("1.2.0", "1.2.0"));
            Open(false);
            Find<Button>("buttonUpdate").PerformClick();

            Assert.That(WaitFor(() => form.IsDisposed, 40));
            Assert.That(Common.NextPage, Is.EqualTo(PageIndex.FormCongratulation));
            Assert.That(Part("headset_version"), Is.EqualTo("1.3.0"));
        }

        [Test]
        public void SpeakerNotChargingAtUpdateOffersRetryWhichDetectsAgain()
        {
            Parts(Wireless("1.2.0", "1.2.0", "1.1.0", true));
            Open(true);
            Assert.That(WaitFor(() => Find<Button>("buttonUpdate").Enabled, 10));
            // Charging goes off after Update is enabled, so the check made at click time fails.
            Parts(Wireless("1.2.0", "1.2.0", "1.1.0", false));

            // The answer is armed before the click because PerformClick blocks inside the modal
            // box. The before action restores charging so that the retry's detection succeeds.
            Answer("Retry", () => Parts(Wireless("1.2.0", "1.2.0", "1.1.0", true)));
            Find<Button>("buttonUpdate").PerformClick();

            Assert.That(Find<Button>("buttonUpdate").Enabled, Is.False);
            Assert.That(WaitFor(() => Find<Button>("buttonUpdate").Enabled, 10));
            // Retry only detects again, so the speaker keeps 1.2.0.
            Assert.That(Part("speaker_version"), Is.EqualTo("1.2.0"));
        }

        [Test]
        public void FailedFlashOffersCancelWhichCloses()
        {
            // Without the dongle image the flash fails; the dongle (1.1.0) is outdated while the
            // headset (1.3.0) already matches.
            File.Delete(Common.Info.dongle_fw_path);
            Parts(Wired("1.1.0", "1.3.0"));
            Open(false);

            Answer("Cancel", null);
            Find<Button>("buttonUpdate").PerformClick();

            Assert.That(WaitFor(() => form.IsDisposed, 10));
            Assert.That(Common.NextPage, Is.EqualTo(PageIndex.Close));
            Assert.That(Part("dongle_version"), Is.EqualTo("1.1.0"));
        }

        [Test]
        public void ArrivingHeadsetIsComparedAndRemovedDongleResetsThePage()
        {
            Parts(Wired("1.2.0", null));
            Open(false);
            Assert.That(Find<Label>("labelPromptMessage").Visible, Is.False);

            Parts(Wired("1.2.0", "1.2.0"));
            // WndProc is called synchronously, so the assertions can follow without pumping
            // messages.
            SendDeviceChange(true, HeadsetPath);
            Assert.That(Find<Label>("labelPromptMessage").Text, Is.EqualTo(ResourceStr.anupdaterequired));
            Assert.That(Find<Button>("buttonUpdate").Enabled);

            Parts(Wired(null, "1.2.0"));
            SendDeviceChange(false, DonglePath);
            Assert.That(Find<Label>("labelStep1").Visible && Find<Label>("labelStep1").Text == ResourceStr.connectdongletoport);
            Assert.That(Find<Label>("labelPromptMessage").Visible, Is.False);
            Assert.That(Find<Button>("buttonUpdate").Enabled, Is.False);

            Parts(Wired("1.2.0", "1.2.0"));
            SendDeviceChange(true, DonglePath);
            Assert.That(Find<Button>("buttonUpdate").Enabled);
        }

        [Test]
        public void ListenerRaisesOncePerArrivalAndRemovalOfACompositeDevice()
        {
            Common.VidPid headset = new Common.VidPid("3434", "0571", false);
            DeviceListener listener = new DeviceListener();
            listener.AddDevice(new Common.VidPid("3434", "0570", false));
            listener.AddDevice(headset);
            List<DeviceListenerEvent> events = new List<DeviceListenerEvent>();
            listener.RaiseDeviceEvent += (sender, e) => events.Add(e);

            // A second interface of the same device, with the path in lower case, must not raise a
            // second arrival.
            Process(listener, true, HeadsetPath);
            Process(listener, true, HeadsetPath.Replace("MI_00", "MI_03").ToLowerInvariant());
            Process(listener, false, HeadsetPath);
            Process(listener, false, HeadsetPath.Replace("MI_00", "MI_03"));
            // PID 0999 is not watched, so it raises nothing; two events remain, one arrival and
            // one removal.
            Process(listener, false, @"\\?\HID#VID_3434&PID_0999#1#{4d1e55b2-f16f-11cf-88cb-001111000030}");

            Assert.That(events.Select(e => e.IsConnected()), Is.EqualTo(new[] { true, false }));
            // Reference equality: each event must carry the very VidPid object that was added.
            Assert.That(events.All(e => e.GetVidPid() == headset));
        }

        [Test]
        public void HeaderDragMovesTheWindow()
        {
            Parts();
            Open(false);
            Point start = form.Location;

            // Pressing at (10, 10) and moving to (30, 25) with the left button held should shift
            // the window by (20, 15).
            Invoke("Form_Main_MouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
            Invoke("Form_Main_MouseMove", new MouseEventArgs(MouseButtons.Left, 0, 30, 25, 0));

            Assert.That(form.Location, Is.EqualTo(new Point(start.X + 20, start.Y + 15)));
        }

        private static string[] Wireless(string dongle, string speaker, string dsp, bool charging)
        {
            // The link is always reported as up here; only the versions and charging vary.
            return new[] { "dongle_vid=3434", "dongle_pid=0570", "dongle_version=" + dongle, "speaker_version=" + speaker, "dsp_version=" + dsp, "linked=1", "charging=" + (charging ? 1 : 0) };
        }

        private static string[] Wired(string dongle, string headset)
        {
            List<string> lines = new List<string>();
            if (dongle != null)
                lines.AddRange(new[] { "dongle_vid=3434", "dongle_pid=0570", "dongle_version=" + dongle });
            if (headset != null)
                lines.AddRange(new[] { "headset_vid=3434", "headset_pid=0571", "headset_version=" + headset });
            return lines.ToArray();
        }

        private void Parts(params string[] lines)
        {
            // Each call overwrites the whole file; Parts() with no lines leaves no parts at all.
            File.WriteAllLines(state, lines);
        }

        private string Part(string key)
        {
            // Single throws if the key is missing or repeated; the value is what follows "key=".
            return File.ReadAllLines(state).Single(line => line.StartsWith(key + "=")).Substring(key.Length + 1);
        }

        private string Image(string name, string version)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, version + "\n");
            return path;
        }

        private void Open(bool wireless)
        {
            // is_wireless is set before the form is built, so it is in place from construction on.
            Common.Info.is_wireless = wireless;
            form = new Form_Main();
            form.Show();
            // DoEvents processes pending messages so that the form's load and show work runs
            // before the assertions.
            Application.DoEvents();
        }

        private T Find<T>(string name) where T : Control
        {
            return (T)form.Controls[name];
        }

        /// <summary>
        /// Polls every 20 ms while pumping messages, since the form's UI updates need the loop on
        /// this thread. It returns true as soon as the condition holds, or false once the time is
        /// up.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// The next message box is answered with the button of that text, once before has run.
        /// </summary>
        private static void Answer(string button, Action before)
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (sender, e) =>
            {
                // Any open form other than Form_Main is taken as the box; the tick keeps polling
                // until one appears.
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is Form_Main));
                if (box == null)
                    return;
                // The timer is disposed before clicking so a later tick cannot answer a second
                // box.
                timer.Dispose();
                before?.Invoke();
                // The button is matched by exact text; Single throws if no button or several have
                // that text.
                box.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
            };
            timer.Start();
        }

        private void Invoke(string handler, EventArgs e)
        {
            // The handlers are private, so they are found by name through reflection and called
            // with the form as sender.
            typeof(Form_Main).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, e });
        }

        private void SendDeviceChange(bool arrival, string path)
        {
            // WndProc is protected, hence reflection; it runs synchronously, before the buffer is
            // freed.
            WithBroadcast(arrival, path, m => typeof(Form_Main).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { m }));
        }

        private static void Process(DeviceListener listener, bool arrival, string path)
        {
            WithBroadcast(arrival, path, m => listener.Process(ref m));
        }

        /// <summary>
        /// This builds WM_DEVICECHANGE as Windows sends it for a device interface.
        /// </summary>
        private static void WithBroadcast(bool arrival, string path, Action<Message> send)
        {
            // The name is UTF-16 with a terminating NUL, as the structure's name field expects.
            byte[] name = Encoding.Unicode.GetBytes(path + "\0");
            // A 28-byte header (size, device type, reserved word, 16-byte class GUID) precedes the
            // name, so a 100-character path gives 28 + 202 = 230 bytes.
            IntPtr broadcast = Marshal.AllocHGlobal(28 + name.Length);
            Marshal.WriteInt32(broadcast, 0, 28 + name.Length);
            Marshal.WriteInt32(broadcast, 4, 5);
            Marshal.WriteInt32(broadcast, 8, 0);
            Marshal.Copy(new byte[16], 0, broadcast + 12, 16);
            Marshal.Copy(name, 0, broadcast + 28, name.Length);
            // 0x0219 is the message; wParam is 0x8000 for an arrival or 0x8004 for a completed
            // removal, and lParam points at the structure.
            send(Message.Create(IntPtr.Zero, 0x0219, (IntPtr)(arrival ? 0x8000 : 0x8004), broadcast));
            // The buffer is freed as soon as send returns, so a handler must copy anything it
            // wants to keep.
            Marshal.FreeHGlobal(broadcast);
        }
    }
}
