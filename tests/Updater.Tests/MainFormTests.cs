/*
 * Drives the updater's main form end to end through its buttons, using a Python device script run
 * as a child process and a PnP entity file in a fresh temporary working directory. The constructor
 * moves into that directory and starts a timer that records and closes every message box. Dispose
 * stops the device, then restores and deletes the directory. Helpers click a button and pump the
 * message loop until a label or a recorded box shows the click has been fully handled. Tests run
 * one at a time because each one changes the process-wide current directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace Updater.Tests
{
    // Each test runs the form as Program does, in a working directory of its own: the WMI stand-in
    // reads Win32_PnPEntity.txt there, and the device stand-in plugs in there.
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// Matched against a whole label text, so the line break has to be exactly as the form sets
        /// it.
        /// </summary>
        const string device_found = "Device found.\nReady for update.";
        const string update_completed = "Firmware update completed.";

        readonly string previousDirectory = Environment.CurrentDirectory;
        readonly string workDirectory = Path.Combine( Path.GetTempPath(), "updater-test-" + Guid.NewGuid().ToString( "N" ) );
        /// <summary>
        /// Filled by the timer in the order boxes are closed; helpers clear it before a click so a
        /// box left over from an earlier step cannot count.
        /// </summary>
        readonly List<(string Caption, string Text)> boxes = new List<(string Caption, string Text)>();
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread whenever messages are pumped, including
        /// inside a message box's own modal loop, so it can close a box while the click that opened
        /// it is still running.
        /// </summary>
        readonly System.Windows.Forms.Timer boxCloser = new System.Windows.Forms.Timer { Interval = 50 };
        MainForm form;
        Process device;

        public MainFormTests()
        {
            Directory.CreateDirectory( workDirectory );
            Environment.CurrentDirectory = workDirectory;
            // Every message box is read and closed, so a test never waits on one.
            boxCloser.Tick += ( sender, e ) =>
            {
                // The list is copied before closing any box, because closing one removes it from
                // OpenForms while the loop would still be enumerating it.
                foreach ( Form box in Application.OpenForms.Cast<Form>().Where( f => f.GetType().Name == "MessageBoxForm" ).ToList() )
                {
                    // The box's Text holds only its caption, so the message body is read from this
                    // private field.
                    FieldInfo text = box.GetType().GetField( "msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance );
                    boxes.Add( ( box.Text, (string)text.GetValue( box ) ) );
                    box.Close();
                }
            };
            boxCloser.Start();
        }

        public void Dispose()
        {
            boxCloser.Dispose();
            form?.Dispose();
            if ( device != null )
            {
                // The device process is stopped and awaited before the directory is deleted, so it
                // is not still writing there during the deletion.
                Process.Start( "kill", device.Id.ToString() ).WaitForExit();
                device.WaitForExit();
            }
            Environment.CurrentDirectory = previousDirectory;
            Directory.Delete( workDirectory, true );
        }

        void PlugDevice( string arguments )
        {
            // The working directory is set so the script's PnP entity line lands in the file the
            // form's device search reads.
            device = Process.Start( new ProcessStartInfo( "python3", Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "device.py" ) + " " + arguments )
            {
                WorkingDirectory = workDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            } );
            // Blocks until the script's first output line, so the device is listed before the form
            // scans for it.
            Assert.EndsWith( "plugged in", device.StandardOutput.ReadLine() );
        }

        void StartForm()
        {
            form = new MainForm();
            // Show rather than ShowDialog returns at once, leaving the test to drive the message
            // loop through PumpUntil.
            form.Show();
        }

        T Find<T>( Func<T, bool> match ) where T : Control
        {
            // Searches only the form's direct child controls; returns null when nothing matches.
            return form.Controls.OfType<T>().FirstOrDefault( match );
        }

        Button Button( string text ) => Find<Button>( b => b.Text == text );

        bool HasLabel( string text ) => Find<Label>( l => l.Text == text ) != null;

        void PumpUntil( Func<bool> done )
        {
            Stopwatch watch = Stopwatch.StartNew();
            while ( !done() )
            {
                // Fails the test after 60 seconds instead of hanging when the expected state never
                // arrives.
                Assert.True( watch.Elapsed < TimeSpan.FromSeconds( 60 ), "timed out" );
                // Runs timer ticks and any pending work the form has queued on the UI thread,
                // which the done check depends on.
                Application.DoEvents();
                Thread.Sleep( 10 );
            }
        }

        (string Caption, string Text) ClickForBox( string button )
        {
            boxes.Clear();
            Button( button ).PerformClick();
            PumpUntil( () => boxes.Count > 0 );
            // Returns the first box if one click produced several.
            return boxes[0];
        }

        // Execute ends with the completion text, or with a message box.
        bool ExecuteEnded() => HasLabel( update_completed ) || boxes.Count > 0;

        void ClickExecuteUntilDone()
        {
            boxes.Clear();
            Button( "Execute" ).PerformClick();
            PumpUntil( ExecuteEnded );
        }

        /// <summary>
        /// Reads a resource embedded in the updater assembly, so written files can be compared byte
        /// for byte with what the form ships.
        /// </summary>
        static byte[] Bundled( string resourceName )
        {
            using ( Stream stream = typeof( MainForm ).Assembly.GetManifestResourceStream( resourceName ) )
            using ( MemoryStream copy = new MemoryStream() )
            {
                stream.CopyTo( copy );
                return copy.ToArray();
            }
        }

        //  起動

        [Fact]
        public void StartShowsBundledVersionAndConnectionGuides()
        {
            StartForm();

            Assert.Equal( "Fabrikam NEURIG System v2.0 Updater", form.Text );
            Assert.True( HasLabel( "No device found." ) );
            Assert.NotNull( Find<Label>( l => l.Visible && l.Text.StartsWith( "1. Connect" ) ) );
            Assert.NotNull( Find<Label>( l => l.Visible && l.Text.StartsWith( "2. Turn" ) ) );
            // Expects exactly two visible pictures that have an image set.
            Assert.Equal( 2, form.Controls.OfType<PictureBox>().Count( p => p.Visible && p.Image != null ) );
        }

        //  デバイス検出

        [Fact]
        public void RescanFindsOnlyThePortOfTheUpdatersVidAndPid()
        {
            StartForm();
            Button execute = Button( "Execute" );
            Assert.False( execute.Enabled );

            // No device process here: the entity line is written directly, and the second write
            // differs only in the vendor ID, which must no longer match.
            File.WriteAllText( "Win32_PnPEntity.txt", "USB\\VID_1686&PID_095F\\0001\tUSB Serial Device (COM7)\n" );
            Button( "Rescan Device" ).PerformClick();
            Assert.True( HasLabel( device_found ) );
            Assert.True( execute.Enabled );

            File.WriteAllText( "Win32_PnPEntity.txt", "USB\\VID_1687&PID_095F\\0001\tUSB Serial Device (COM7)\n" );
            Button( "Rescan Device" ).PerformClick();
            Assert.True( HasLabel( "No device found." ) );
            Assert.False( execute.Enabled );
        }

        //  バージョン確認

        [Fact]
        public void VersionCheckShowsDeviceVersionsAgainstBundledOnes()
        {
            // Versions equal to the bundled ones show no arrow: BOOT1 1.1 prints "BOOT1: 1.1 ",
            // while BOOT2 1.0 prints "1.0 -> 1.1 " against bundled 1.1.
            PlugDevice( "--boot1 1.1 --boot2 1.0 --system 1.0" );
            StartForm();

            var box = ClickForBox( "Version Check" );

            Assert.Equal( "Version", box.Caption );
            Assert.Contains( "SYSTEM: 1.0 -> 2.0 ", box.Text );
            Assert.Contains( "BOOT1: 1.1 ", box.Text );
            Assert.Contains( "BOOT2: 1.0 -> 1.1 ", box.Text );
        }

        [Fact]
        public void VersionCheckWithoutDeviceShowsNoDeviceBox()
        {
            StartForm();

            // No entity file exists, so the search finds no device.
            Assert.Equal( ( "Error", "No device found." ), ClickForBox( "Version Check" ) );
        }

        //  実行

        [Fact]
        public void ExecuteWritesEveryImageAndUserFileThenDeviceReportsBundledVersions()
        {
            // Board 7 selects the .b7 images, and the device script stores each written file under
            // the directory "device".
            PlugDevice( "--board 7 --store device" );
            StartForm();

            ClickExecuteUntilDone();

            Assert.Empty( boxes );
            Assert.NotNull( Find<Label>( l => l.Visible && l.Text.StartsWith( "The NEURIG turns off" ) ) );
            Assert.Null( Find<Label>( l => l.Visible && l.Text.StartsWith( "1. Connect" ) ) );
            // The fsbl and fip images are each expected in two slots with identical contents.
            var written = new (string Stored, string Resource)[]
            {
                ( "bootfs", "D457/d457-main-bootfs.ubifs.b7.zfwc" ),
                ( "rootfs", "D457/d457-main-rootfs.ubifs.b7.zfwc" ),
                ( "fsbl-1", "D457/d457-tf-a.stm32.b7.zfwc" ),
                ( "fsbl-2", "D457/d457-tf-a.stm32.b7.zfwc" ),
                ( "fip-1", "D457/d457-fip.bin.b7.zfwc" ),
                ( "fip-2", "D457/d457-fip.bin.b7.zfwc" ),
                ( "usr/local/etc/user.conf", "UserFileRoot/etc/user.conf.b7.zfwc" ),
            };
            foreach ( var file in written )
                Assert.Equal( Bundled( file.Resource ), File.ReadAllBytes( Path.Combine( "device", file.Stored ) ) );

            var box = ClickForBox( "Version Check" );
            // SYSTEM is expected with an arrow even when the versions are equal.
            Assert.Contains( "SYSTEM: 2.0 -> 2.0 ", box.Text );
            Assert.Contains( "BOOT1: 1.1 ", box.Text );
            Assert.Contains( "BOOT2: 1.1 ", box.Text );
        }

        [Fact]
        public void ExecuteForBoardMissingFromTableWritesNothing()
        {
            // Board 9 has no matching image, so the form should refuse before writing anything,
            // and no "device" directory is created.
            PlugDevice( "--board 9 --store device" );
            StartForm();

            ClickExecuteUntilDone();

            Assert.Equal( "Compatibility Error", Assert.Single( boxes ).Caption );
            Assert.False( Directory.Exists( "device" ) );
            Assert.NotNull( Find<Label>( l => l.Visible && l.Text.StartsWith( "1. Connect" ) ) );
        }

        [Fact]
        public void ClosingWhileExecuteRunsLeavesWindowOpen()
        {
            PlugDevice( "--store device" );
            StartForm();

            Button( "Execute" ).PerformClick();
            // Requested while Execute is still running.
            form.Close();

            Assert.False( form.IsDisposed );
            Assert.True( form.Visible );
            // Waits for Execute to end, so Dispose does not tear down the form and the device
            // while the update is still running.
            PumpUntil( ExecuteEnded );
        }
    }
}
