/*
 * Drives a serial-port firmware updater for a single USB device, found by its vendor and product
 * IDs, from a window with status text, progress display and picture guides. Firmware images, a
 * version list, a board table and user files are read from resources embedded in the executable.
 * After the device reports its board ID, each image for that board is announced, erased and
 * streamed in fixed-size chunks, and then each user file is sent. Every step of this text protocol
 * sends a line and polls the port until an expected reply arrives or a timeout expires. The port
 * name found by ScanDevice is shared by the update and version-check paths, and isUpdating blocks
 * closing the window while an update runs.
 */
using Svg;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Updater
{
    // メインフォーム
    public partial class MainForm : Form
    {
        //  システム情報

        const string usb_vid = "1686";
        const string usb_pid = "095F";
        //  テキスト

        const string device_not_found = "No device found.";
        /// <summary>
        /// Holds two lines, which is why LayoutControls reserves two font heights for the status
        /// label.
        /// </summary>
        const string device_connected = "Device found.\nReady for update.";
        const string progress_transmit = "Data transmit";
        const string progress_complete = "Firmware update completed.";
        //  UART
        
        const int baudrate = 115200;
        /// <summary>
        /// Chunk size for streaming image and user-file bytes; the progress bar and label are
        /// updated once after each chunk is written.
        /// </summary>
        const int packet_size = 4096;
        //  ファイルを開く

        static readonly Assembly app_assembly = Assembly.GetExecutingAssembly();
        const string version_file_name = "Version.txt";
        const string board_table_file_name = "BoardTable.txt";
        const string user_file_root_resource_prefix = "UserFileRoot/";
        /// <summary>
        /// Placeholder returned by ReadFileVersion for any key missing from the version file. A
        /// component is updated only when its version differs from this text, and the window title
        /// shows the system version only in that case.
        /// </summary>
        const string version_unknown = "Unknown Version";
        //  アップデートターゲット  

        uint updateTargetBitmap = 0;
        //  Version取得

        const string version_request = "Version Request";
        /// <summary>
        /// Everything after this marker in the collected reply is trimmed and split on '_' to read
        /// the device's versions.
        /// </summary>
        const string version_reply = "Version Reply:";
        const string version_file_key_fsbl = "BOOT1";
        const string version_file_key_fip = "BOOT2";
        const string version_file_key_system = "SYSTEM";
        /// <summary>
        /// These prefixes have the same text as the version-file keys. They join the local versions
        /// into the update version string and also pick the device's versions out of its reply.
        /// </summary>
        const string version_command_prefix_fsbl = "BOOT1";
        const string version_command_prefix_fip = "BOOT2";
        const string version_command_prefix_system = "SYSTEM";
        const string version_display_label_boot1 = "BOOT1";
        const string version_display_label_boot2 = "BOOT2";
        const string version_display_label_system = "SYSTEM";

        //  BoardID取得
        const string board_id_request = "Board ID Request";
        const string board_id_reply = "Board ID Reply:";
        //  ステップ１ : STM32アップデート開始

        const string update_start_request = "Update Start";
        /// <summary>
        /// The protocol runs in this order: Update Start, Update Target, then Update Info, Erase
        /// Start and the data for each partition, then the user files, and finally Update Finished.
        /// Each step must be acknowledged before the next one is sent.
        /// </summary>
        const string update_start_ack = "Update Start Ack";
        //  ステップ２ : Update Target

        const string update_target_send = "Update Target:";
        const string update_target_ack = "Update Target Ack";
        /// <summary>
        /// Each partition copy has its own bit. With every partition chosen, the bitmap is
        /// 0x01|0x02|0x04|0x08|0x20|0x40 = 0x6F, sent as "0000006F".
        /// </summary>
        const uint update_status_bit_fsbl_1 = 0x00000001u;
        const uint update_status_bit_fsbl_2 = 0x00000002u;
        const uint update_status_bit_fip_1 = 0x00000004u;
        const uint update_status_bit_fip_2 = 0x00000008u;
        const uint update_status_bit_bootfs = 0x00000020u;
        const uint update_status_bit_rootfs = 0x00000040u;
        //  ステップ３ : Update Info

        const string update_info_send = "Update Info:";
        const string update_info_ack = "Update Info Ack";
        /// <summary>
        /// Announces each user file by its device path, size and CRC. No erase request follows,
        /// unlike partition images.
        /// </summary>
        const string update_userfs_file_send = "Update User File:";
        const string update_userfs_file_ack = "Update User File Ack";
        /// <summary>
        /// Prepended to the path that is left after the user-file resource prefix and board suffix
        /// are stripped.
        /// </summary>
        const string user_file_target_prefix = "/usr/local/";
        const string userfs_clear_send = "Userfs Clear:";
        const string userfs_clear_ack = "Userfs Clear Ack";
        const string erase_request = "Erase Start";
        const string erase_completed = "Erase Start Ack";
        /// <summary>
        /// SendFileAsync and SendUserFileAsync search for these two replies after all the data has
        /// been written.
        /// </summary>
        const string write_completed = "Write Completed";
        const string write_error = "Write Error";

        //  アップデート終了通知

        const string update_finish_notify = "Update Finished";
        const string update_finish_ack = "Update Finished Ack";
        //  エラーーメッセージ

        const string message_error = "Error";
        //  タイムアウト時間

        const int timeout_command_ms = 10000;
        /// <summary>
        /// Command replies get 10 seconds, and erasing or the final write confirmation get 60
        /// seconds. All of them poll the port every 50 ms.
        /// </summary>
        const int timeout_erase_ms = 60000;
        const int timeout_write_ms = 60000;
        const int interval_response_wait_ms = 50;
        //  パーティション名

        const string ubi_volume_name_bootfs = "bootfs";
        const string ubi_volume_name_rootfs = "rootfs";
        /// <summary>
        /// These are base names only. The resource that is looked up adds ".b{boardId}.zfwc"
        /// through ZfwcFileName.
        /// </summary>
        const string ubi_file_name_bootfs = "d457-main-bootfs.ubifs";
        const string ubi_file_name_rootfs = "d457-main-rootfs.ubifs";
        const string mtd_partition_name_fsbl_1 = "fsbl-1";
        const string mtd_partition_name_fsbl_2 = "fsbl-2";
        const string mtd_partition_name_fip_1 = "fip-1";
        const string mtd_partition_name_fip_2 = "fip-2";
        const string mtd_file_name_fsbl = "d457-tf-a.stm32";
        const string mtd_file_name_fip = "d457-fip.bin";
        //  ファイルヘッダ

        const int header_size = 128; // .ZFWCのFIRMWARE_HEADER配列
        const string zfwc_extension = ".zfwc";
        //  ガイド表示

        static readonly (string Text, string FileName)[] guide_steps = new[]
        {
            (
                "1. Connect the NEURIG and the computer using a USB cable. If the NEURIG power is on, turn it off.",
                "guide_1.svg"
            ),
            (
                "2. Turn the NEURIG power on while pressing footswitches 1 and 2, and hold them until the status indicator blinks.",
                "guide_2.svg"
            ),
        };

        /// <summary>
        /// Guide pictures are SVG resources under this prefix. They are rasterised once, at the
        /// scaled picture size, when the form is built.
        /// </summary>
        const string guide_image_resource_prefix = "Images/";
        /// <summary>
        /// These layout values are in logical pixels and are scaled with LogicalToDeviceUnits, so
        /// the layout follows the display DPI.
        /// </summary>
        const int window_margin = 28;
        const int guide_spacing_top = 28;
        const int guide_caption_gap = 28;
        const int guide_spacing_bottom = 40;
        const int guide_column_width = 240;
        const int guide_column_gap = 32;
        const int guide_image_width = 170;
        const int guide_image_height = 105;

        /// <summary>
        /// This caption and picture are shown only after an update finishes with every step
        /// acknowledged.
        /// </summary>
        const string guide_done_text = "The NEURIG turns off automatically. Turn the NEURIG power on. Next startup takes longer than usual.";
        const string guide_done_image = "guide_3.svg";

        /// <summary>
        /// Builds every control in code, wires the button handlers, lays the controls out once and
        /// scans for the device, so the Execute button starts enabled only if a port was found.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();

            // バージョン情報を取得
            (string sysVersion, string fipVersion, string fsblVersion) versionCurrent = ReadFileVersion();
            // FORM情報
            this.Text = "Fabrikam NEURIG System Updater";
            // The title includes the system version from the embedded version file, if that file
            // has one.
            if ( versionCurrent.sysVersion != version_unknown )
                this.Text = "Fabrikam NEURIG System v" + versionCurrent.sysVersion + " Updater";
            this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            // While an update runs the close request is cancelled, so the open serial transfer is
            // never left half done by closing the window.
            this.FormClosing += ( sender, e ) =>
            {
                if ( isUpdating )
                {
                    // 更新中の終了を拒否
                    e.Cancel = true;
                }
            };
            // 表示パーツを作成
            deviceStatusLabel = new Label {  Text = device_not_found,  AutoSize = true };
            rescanButton = new Button {  Text = "Rescan Device",  AutoSize = true };
            stepLabel = new Label { AutoSize = true };
            progressLabel = new Label {  AutoSize = true };
            progressBar = new ProgressBar { Height = 20 };
            versionCheckButton = new Button { Text = "Version Check",  AutoSize = true };
            executeButton = new Button {  Text = "Execute",          AutoSize = true };

            //ガイド表示
            foreach ( var step in guide_steps )
            {
                // One caption and one picture are created for each guide step, in order.
                // LayoutControls gives the entry at index i the i-th column.
                guideStepViews.Add(( CreateGuideLabel(step.Text), CreateGuidePicture(step.FileName) ));
            }

            guideDoneLabel = CreateGuideLabel(guide_done_text);
            guideDonePicture = CreateGuidePicture(guide_done_image);

            // 表示パーツのイベントセット
            rescanButton.Click += ( sender, e ) => ScanDevice();
            // Rescans first so that the version request goes to the port present now and not to
            // one found earlier.
            versionCheckButton.Click += async ( sender, e ) =>
            {                
                ScanDevice();
                await VersionCheck();
            };
            // The Execute handler is async, so the window keeps processing messages while the
            // update awaits serial replies.
            executeButton.Click += async ( sender, e ) => await ExecuteUpdate();

            
            this.Controls.Add( stepLabel );
            this.Controls.Add( progressLabel );
            this.Controls.Add( progressBar );

            this.Controls.Add( deviceStatusLabel );
            this.Controls.Add( rescanButton );
            this.Controls.Add( versionCheckButton );
            this.Controls.Add( executeButton );

            foreach ( var guide in guideStepViews )
            {
                this.Controls.Add( guide.Label );
                this.Controls.Add( guide.Picture );
            }

            this.Controls.Add( guideDoneLabel );
            this.Controls.Add( guideDonePicture );
            // Must run after all controls exist and have been added, because it reads their
            // AutoSize sizes and preferred caption heights.
            LayoutControls();

            ScanDevice();
        }

        //  表示パーツ配置

        private void LayoutControls()
        {
            // Places the controls top to bottom: the status row, step and progress labels,
            // progress bar, guide captions and pictures, and the buttons. The window width comes
            // from the guide columns. For example, at 100% scaling the bar is 240*2+32 = 512 px
            // wide and its right edge is at 28+512 = 540.
            int margin = LogicalToDeviceUnits(window_margin);          // 左右上下マージン
            int guideSpacingTop = LogicalToDeviceUnits(guide_spacing_top);     // ガイド上余白
            int guideSpacingBottom = LogicalToDeviceUnits(guide_spacing_bottom);  // ガイド下余白
            int columnWidth = LogicalToDeviceUnits(guide_column_width);
            int columnGap = LogicalToDeviceUnits(guide_column_gap);
            // Centres each picture in its column. For example, (240-170)/2 gives a 35 px inset on
            // each side.
            int imageMarginX = ( columnWidth - LogicalToDeviceUnits(guide_image_width) ) / 2;
            // The progress bar spans all the guide-step columns and the gaps between them, so its
            // right edge is the right edge of the content.
            progressBar.Width = columnWidth * guide_steps.Length + columnGap * ( guide_steps.Length - 1 );

            int formRight = margin + progressBar.Width;

            // デバイス状態は左のまま、Rescan Device は右寄せとして同じ行に置く。
            int statusHeight = deviceStatusLabel.Font.Height * 2; // 2行分
            deviceStatusLabel.Location = new Point( margin, margin );
            // Right-aligns the rescan button and centres it vertically within the two-line status
            // area.
            rescanButton.Location = new Point( formRight - rescanButton.Width, margin + (statusHeight - rescanButton.Height) / 2 );
            int y = margin + statusHeight + 12;

            // ステップ表示
            stepLabel.Location = new Point( margin, y );
            y = stepLabel.Bottom + 4;

            // 進捗ラベル
            progressLabel.Location = new Point( margin, y );
            y = progressLabel.Bottom + 12;

            // 進捗バー
            progressBar.Location = new Point( margin, y );
            y = progressBar.Bottom + guideSpacingTop;

            // Uses the tallest caption, including the done caption, so every picture starts on the
            // same row whatever the length of the text above it.
            int guideCaptionHeight = guideDoneLabel.GetPreferredSize(new Size(columnWidth, 0)).Height;
            foreach ( var guide in guideStepViews )
            {
                guideCaptionHeight = Math.Max(guideCaptionHeight, guide.Label.GetPreferredSize(new Size(columnWidth, 0)).Height);
            }

            int guideTop = y + guideCaptionHeight + LogicalToDeviceUnits(guide_caption_gap);
            for ( int i = 0; i < guideStepViews.Count; i++ )
            {
                // Column i starts at margin + i*(width+gap). For example, at 100% scaling the
                // second column starts at 28+272 = 300.
                int columnX = margin + i * ( columnWidth + columnGap );
                PlaceGuideCaption(guideStepViews[i].Label, columnX, y, columnWidth);
                guideStepViews[i].Picture.Location = new Point(columnX + imageMarginX, guideTop);
            }

            // The done caption and picture are centred under the full bar width. At 100% scaling
            // this is 28+(512-240)/2 = 164. They share the step pictures' row, because only one of
            // the two sets is visible at a time.
            int doneColumnX = margin + ( progressBar.Width - columnWidth ) / 2;
            PlaceGuideCaption(guideDoneLabel, doneColumnX, y, columnWidth);
            guideDonePicture.Location = new Point(doneColumnX + imageMarginX, guideTop);

            // The step pictures and the done picture share the same top and size, so the done
            // picture's bottom fixes where the buttons go.
            y = guideDonePicture.Bottom + guideSpacingBottom;

            // 実行ボタン
            // バージョンチェックボタン
            executeButton.Location = new Point( formRight - executeButton.Width, y );
            // Execute sits at the right edge and Version Check sits 10 px to its left on the same
            // row.
            versionCheckButton.Location = new Point( executeButton.Left - versionCheckButton.Width - 10, y );

            // フォーム全体のサイズ
            ClientSize = new Size(
                formRight + margin,         // 右端
                executeButton.Bottom + margin // 下端
            );
        }

        //  ガイド表示

        private Label CreateGuideLabel(string text)
        {
            // AutoSize is off so that PlaceGuideCaption can fix the width and let the text wrap
            // within its column. The label starts hidden until ShowGuide is called.
            return new Label
            {
                Text = text,
                AutoSize = false,
                Visible = false
            };
        }

        /// <summary>
        /// Asks for the height the wrapped text needs at the column width, narrows the label to its
        /// text when it is shorter, and centres it horizontally in the column.
        /// </summary>
        private static void PlaceGuideCaption(Label label, int columnX, int y, int columnWidth)
        {
            Size preferred = label.GetPreferredSize(new Size(columnWidth, 0));
            int width = Math.Min(preferred.Width, columnWidth);
            label.Bounds = new Rectangle(
                columnX + ( columnWidth - width ) / 2,
                y,
                width,
                preferred.Height);
        }

        /// <summary>
        /// The picture is sized and rasterised at the DPI-scaled guide size, so the image needs no
        /// stretching.
        /// </summary>
        private PictureBox CreateGuidePicture(string fileName)
        {
            Size size = new Size(
                LogicalToDeviceUnits(guide_image_width),
                LogicalToDeviceUnits(guide_image_height));

            return new PictureBox
            {
                Size = size,
                Image = RenderGuideImage(fileName, size),
                Visible = false
            };
        }

        /// <summary>
        /// Returns null when the resource is missing, which leaves the PictureBox empty instead of
        /// failing construction.
        /// </summary>
        private static Bitmap RenderGuideImage(string fileName, Size size)
        {
            using ( Stream stream = app_assembly.GetManifestResourceStream(guide_image_resource_prefix + fileName) )
            {
                if ( stream == null )
                    return null;

                SvgDocument document = SvgDocument.Open<SvgDocument>(stream);
                return document.Draw(size.Width, size.Height);
            }
        }

        /// <summary>
        /// The first flag shows or hides every step caption and picture, and the second does the
        /// same for the done caption and picture.
        /// </summary>
        void ShowGuide(bool showSteps, bool showDone)
        {
            foreach ( var guide in guideStepViews )
            {
                guide.Label.Visible = showSteps;
                guide.Picture.Visible = showSteps;
            }

            guideDoneLabel.Visible = showDone;
            guideDonePicture.Visible = showDone;
        }

        // デバイス検出処理
        
        void ScanDevice()
        {
            // portName stays null when no matching device is present. ExecuteUpdate and
            // VersionCheck both refuse to run in that case.
            portName = FindDevicePort( usb_vid, usb_pid );
            if ( portName != null )
            {
                deviceStatusLabel.Text = device_connected;
                executeButton.Enabled = true;
            }
            else
            {
                deviceStatusLabel.Text = device_not_found;
                executeButton.Enabled = false;
            }
            // ガイドを復元
            ShowGuide(true, false);
            // Resets the progress display and brings back the step guides, which also replaces the
            // done guide after a finished update.
            stepLabel.Text     = "";
            progressLabel.Text = "";
            progressBar.Value  = 0;
        }

        string FindDevicePort(string vid, string pid)
        {
            // Lists only Plug and Play entities whose caption contains "(COM". The VID and PID are
            // then matched as "VID_xxxx" and "PID_xxxx" substrings of the device ID.
            using ( var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Caption LIKE '%(COM%'") )
            {
                foreach ( ManagementObject device in searcher.Get() )
                {
                    using ( device )
                    {
                        string deviceId = device["PNPDeviceID"]?.ToString() ?? "";
                        // Either ID missing skips the entry. The first matching entry that has a
                        // parsable caption wins.
                        if ( !deviceId.Contains($"VID_{vid}") ||
                            !deviceId.Contains($"PID_{pid}") )
                            continue;
                        // キャプション例: "マルチUSBオーディオデバイス (COM12)"
                        string caption = device["Caption"]?.ToString() ?? "";
                        // For example, with the caption "Device (COM12)", start points at "(", end
                        // at ")", and the substring from start+1 is "COM12".
                        int start = caption.IndexOf( "(COM", StringComparison.Ordinal );
                        if ( start != -1 )
                        {
                            int end = caption.IndexOf( ')', start );
                            if ( end != -1 )
                            {
                                // "COM12" 形式を返す
                                return caption.Substring( start + 1, end - start - 1 );
                            }
                        }
                    }
                }
            }
            // No matching entity with a COM caption was found.
            return null;
        }

        //  実行

        async Task ExecuteUpdate()
        {
            // ポートネーム
            if ( string.IsNullOrEmpty( portName ) )
            {
                MessageBox.Show( device_not_found, message_error, MessageBoxButtons.OK, MessageBoxIcon.Warning );
                return;
            }
            // BoardTable
            Dictionary<int, string> boardTable = ReadBoardTable();
            // アップデートターゲットバージョン
            (string sysVersion, string fipVersion, string fsblVersion) = ReadFileVersion();
            // 実行
            isUpdating = true;
            // The buttons and guides are turned off before the try, and the finally block restores
            // them. Execute stays disabled afterwards until ScanDevice enables it again.
            executeButton.Enabled = false;
            versionCheckButton.Enabled = false;
            rescanButton.Enabled = false;
            ShowGuide(false, false);
            bool updateCompleted = false;
            try
            {
                // Opens the port and gets the board ID, which selects the image folder from the
                // board table. The chosen partitions and their files are checked, then the update
                // runs the protocol steps in order. Every failure closes the port and returns
                // early, and the finally block still restores the UI.
                using ( var port = new SerialPort( portName, baudrate ) )
                {
                    // 開通
                    port.Open();
                    // BoardID取得
                    int? boardIdOpt = await RequestBoardIdAsync(port);
                    // A null result means no parsable board ID reply arrived within the command
                    // timeout.
                    if ( boardIdOpt == null )
                    {
                        MessageBox.Show("Board ID request timed out.", message_error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        port.Close();
                        return;
                    }
                    // The board ID selects the resource folder and is also part of every image and
                    // user-file resource name.
                    int boardId = boardIdOpt.Value;
                    // boardTableよりRootFsフォルダ名を決定
                    if ( !boardTable.TryGetValue( boardId, out string selectedFolder ) )
                    {
                        MessageBox.Show( $"No firmware found for board ID {boardId} in {board_table_file_name}.", "Compatibility Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
                        port.Close();
                        return;
                    }
                    // アップデート対象
                    bool updateSystem = sysVersion != version_unknown;
                    // A component is chosen only when the version file gives it a version.
                    bool updateFip = fipVersion != version_unknown;
                    bool updateFsbl = fsblVersion != version_unknown;
                    // アップデートバージョン
                    string updateVersion = "";
                    // Joins the chosen versions in the order BOOT1, BOOT2, SYSTEM with "_" between
                    // them. For example, the versions 1.0, 2.0 and 3.1 give
                    // "BOOT11.0_BOOT22.0_SYSTEM3.1", and with only the system version chosen the
                    // result is "SYSTEM3.1".
                    if ( updateFsbl )
                        updateVersion = updateVersion + version_command_prefix_fsbl + fsblVersion;
                    if ( updateFip )
                    {
                        if ( updateVersion.Length > 0 ) updateVersion += "_";
                        updateVersion = updateVersion + version_command_prefix_fip + fipVersion;
                    }
                    if ( updateSystem )
                    {
                        if ( updateVersion.Length > 0 ) updateVersion += "_";
                        updateVersion = updateVersion + version_command_prefix_system + sysVersion;
                    }
                    // アップデートターゲット:パーティション名,ファイル名,バージョン,アップデートターゲットビットマップ,対象か否か,ファイルがない時にエラーとするか
                    (string partitionName, string fileName, string version, uint targetBit, bool targetEnabled, bool required)[] targetTable =
                    {
                        (ubi_volume_name_bootfs, ubi_file_name_bootfs, sysVersion, update_status_bit_bootfs, updateSystem, true),
                        (ubi_volume_name_rootfs, ubi_file_name_rootfs, sysVersion, update_status_bit_rootfs, updateSystem, true),
                        (mtd_partition_name_fsbl_1, mtd_file_name_fsbl, fsblVersion, update_status_bit_fsbl_1, updateFsbl, true),
                        (mtd_partition_name_fsbl_2, mtd_file_name_fsbl, fsblVersion, update_status_bit_fsbl_2, updateFsbl, true),
                        (mtd_partition_name_fip_1, mtd_file_name_fip,  fipVersion, update_status_bit_fip_1,  updateFip,  true),
                        (mtd_partition_name_fip_2, mtd_file_name_fip,  fipVersion, update_status_bit_fip_2,  updateFip,  true),
                    };                   
                    // アップデートターゲットを構築
                    List<(string PartitionName, string FileName, string Version)> targets = new List<(string, string, string)>();                    
                    // Reset here so that bits from an earlier run never carry over into this run's
                    // Update Target command.
                    updateTargetBitmap = 0;
                    foreach ( var target in targetTable )
                    {
                        if ( target.targetEnabled )
                        {
                            // A missing file for a row marked required aborts before anything is
                            // sent to the device. Every row in the table is marked required.
                            if ( !FirmwareExists(selectedFolder, target.fileName, boardId) )
                            {
                                if ( !target.required )
                                {
                                    continue;
                                }
                                MessageBox.Show("Missing required file: " + selectedFolder + "/" + target.fileName, message_error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                port.Close();
                                return;
                            }
                            targets.Add((target.partitionName, target.fileName, target.version));
                            updateTargetBitmap |= target.targetBit;
                        }
                    }
                    (string PartitionName, string FileName, string Version)[] update_targets = targets.ToArray();
                    // User files are gathered by board ID from resource names alone, independent
                    // of the board table's folder.
                    List<(string localFileName, string targetPath)> userFileTable = ReadUserFileTable(boardId);

                    // The run stops only when there are neither partition images nor user files.
                    // User files alone are still sent.
                    if ( update_targets.Length == 0 && userFileTable.Count == 0 )
                    {
                        MessageBox.Show($"No update targets found for board ID {boardId}.", message_error, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        port.Close();
                        return;
                    }
                    // ステップ ０:対象ファイルチェック
                    foreach ( var target in update_targets )
                    {
                        long targetFileSize = FirmwareSize(selectedFolder, target.FileName, boardId);
                    }

                    // ステップ１： 対象デバイスが待機状態（Update Accept）になっているかをチェック。
                    if ( !await SendCommandAndWaitAckAsync(port, update_start_request, update_start_ack) )
                    {
                        port.Close();
                        MessageBox.Show( "ExecuteUpdate: Error 1",  message_error, MessageBoxButtons.OK, MessageBoxIcon.Warning );
                        return;
                    }

                    //  ステップ２： アップデートターゲットバージョン送信　


                    string updateCommand = $"{update_target_send}{updateTargetBitmap:X8},{updateVersion}";
                    // For example, with every partition chosen the device receives "Update
                    // Target:0000006F,BOOT11.0_BOOT22.0_SYSTEM3.1".
                    if ( !await SendCommandAndWaitAckAsync(port, updateCommand, update_target_ack) )
                    {
                        port.Close();
                        MessageBox.Show( "ExecuteUpdate: Update Target Error",  message_error, MessageBoxButtons.OK, MessageBoxIcon.Warning );
                        return;
                    }
                    // ステップ ３～N： 送信
                    //  0.”Update Info:”　　でパーティション情報を出力
                    //  1. “Erase Start”    で対象パーティションの消去
                    //  2. “Write Completed”でデータ送信完了表示
                    int overallTotalSteps = update_targets.Length + (userFileTable.Count > 0 ? 1 : 0);
                    // Each image is one step, and all user files together form one more step. For
                    // example, six images plus user files give 7 steps, all user files show "7/7",
                    // and the images show 1/7 to 6/7.
                    for ( int i = 0; i < update_targets.Length; i++ )
                    {
                        var target = update_targets[i];

                        if ( !await SendFileAsync(port, selectedFolder, target.FileName, target.PartitionName, boardId, i + 1, overallTotalSteps) )
                        {
                            port.Close();
                            return;
                        }
                    }
                    // The total bytes of all user files, so that one progress bar covers the whole
                    // user-file step.
                    long userFileTotalBytes = 0;
                    foreach ( var userFile in userFileTable )
                        userFileTotalBytes += UserFileSize(userFile.localFileName);

                    long userFileSentBytesBase = 0;
                    // Every user file reports the same step number, placed after the last image.
                    int userFileStep = update_targets.Length + 1;
                    for ( int i = 0; i < userFileTable.Count; i++ )
                    {
                        var userFile = userFileTable[i];
                        if ( !await SendUserFileAsync(port, userFile.localFileName, userFile.targetPath, userFileStep, overallTotalSteps, userFileSentBytesBase, userFileTotalBytes) )
                        {
                            port.Close();
                            return;
                        }
                        // Advances the base by this file's full size, so the next file's progress
                        // continues from where this one ended.
                        userFileSentBytesBase += UserFileSize(userFile.localFileName);
                    }
                    // ステップＮ＋１： デバイスに対してアップデート終了を通知
                    if ( !await SendCommandAndWaitAckAsync(port, update_finish_notify, update_finish_ack) )
                    {
                        port.Close();
                        MessageBox.Show( "ExecuteUpdate: Error 2",  message_error, MessageBoxButtons.OK, MessageBoxIcon.Warning );
                        return;
                    }
                    // UART クローズ
                    port.Close();
                    // The success text is set only after the finish notice is acknowledged, and
                    // the done guide appears through the finally block.
                    progressLabel.Text = progress_complete;
                    updateCompleted = true;
                }
            }
            catch ( IOException ex )
            {
                // Errors from the port and from the awaited protocol steps reach these handlers,
                // because every await sits inside the try.
                MessageBox.Show("ExecuteUpdate: " + ex.Message, message_error, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch ( Exception ex )
            {
                MessageBox.Show("ExecuteUpdate: " + ex.Message, message_error, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on every exit, including the early returns inside the using block. It
                // clears the close guard and shows either the step guides or, after a full
                // success, the done guide.
                isUpdating = false;
                versionCheckButton.Enabled = true;
                rescanButton.Enabled = true;
                ShowGuide(!updateCompleted, updateCompleted);
            }
        }

        //  バージョン確認

        async Task VersionCheck()
        {
            // Sends the version request on a fresh port and waits up to the command timeout. It
            // parses the device's three versions and shows each next to the embedded version it
            // would be updated to.
            if ( string.IsNullOrEmpty( portName ) )
            {
                MessageBox.Show( device_not_found, message_error, MessageBoxButtons.OK, MessageBoxIcon.Warning );
                return;
            }

            try
            {
                using ( var port = new SerialPort(portName, baudrate) )
                {
                    port.Open();
                    // Drops stale bytes so that an earlier reply cannot be taken as the answer to
                    // this request.
                    port.DiscardInBuffer();
                    port.Write(version_request + "\n");

                    DateTime startTime = DateTime.Now;
                    string buffer = "";

                    // Appends whatever has arrived and searches the whole buffer again, because
                    // the reply may arrive split across reads.
                    while ( ( DateTime.Now - startTime ).TotalMilliseconds < timeout_command_ms )
                    {
                        if ( port.BytesToRead > 0 )
                        {
                            buffer += port.ReadExisting();

                            // Everything after the marker is taken, including any text that
                            // follows the line ending, before being trimmed.
                            int pos = buffer.IndexOf(version_reply, StringComparison.Ordinal);
                            if ( pos != -1 )
                            {
                                // pos+version_reply.Length で「"Version Reply:"の直後」が取得できる
                                string versionString = buffer.Substring(pos + version_reply.Length).Trim();

                                string deviceVersionSystem = version_unknown;
                                string deviceVersionFip = version_unknown;
                                string deviceVersionFsbl = version_unknown;
                                // Each token is matched to one component by its prefix, and the
                                // prefix is removed. For example, "SYSTEM3.1" gives "3.1". A
                                // component with no token keeps the unknown placeholder.
                                foreach ( string token in versionString.Split('_') )
                                {
                                    if ( token.StartsWith( version_command_prefix_system, StringComparison.Ordinal ) )
                                        deviceVersionSystem = token.Substring( version_command_prefix_system.Length );
                                    else if ( token.StartsWith( version_command_prefix_fip, StringComparison.Ordinal ) )
                                        deviceVersionFip = token.Substring( version_command_prefix_fip.Length );
                                    else if ( token.StartsWith( version_command_prefix_fsbl, StringComparison.Ordinal ) )
                                        deviceVersionFsbl = token.Substring( version_command_prefix_fsbl.Length );
                                }

                                port.Close();
                                (string versionSystem, string versionFip, string versionFsbl) = ReadFileVersion();

                                // The system line shows "->" whenever a local system version
                                // exists, even when it is equal. The BOOT1 and BOOT2 lines show it
                                // only when the local version differs from the device's version.
                                string versionSystemDisplay = version_display_label_system + ": " + deviceVersionSystem;
                                if ( versionSystem != version_unknown )
                                    versionSystemDisplay += " -> " + versionSystem;
                                string versionFipDisplay = version_display_label_boot2 + ": " + deviceVersionFip;
                                if ( versionFip != version_unknown && versionFip != deviceVersionFip )
                                    versionFipDisplay += " -> " + versionFip;
                                string versionFsblDisplay = version_display_label_boot1 + ": " + deviceVersionFsbl;
                                if ( versionFsbl != version_unknown && versionFsbl != deviceVersionFsbl )
                                    versionFsblDisplay += " -> " + versionFsbl;

                                // The lines are shown in the order SYSTEM, BOOT1, BOOT2 and padded
                                // with spaces on both sides.
                                MessageBox.Show(
                                    "        " + versionSystemDisplay + "            " + "\n" +
                                    "        " + versionFsblDisplay + "            " + "\n" +
                                    "        " + versionFipDisplay + "            ",
                                    "Version",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Information);
                                return;
                            }
                        }

                        await Task.Delay(interval_response_wait_ms);
                    }

                    port.Close();
                    MessageBox.Show("Version request timed out.", message_error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch ( Exception ex )
            {
                MessageBox.Show("CheckVersion: " + ex.Message, message_error, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // BoardTable 読み込み: "BoardID,FolderName" 形式のファイルから辞書を構築する

        Dictionary<int, string> ReadBoardTable()
        {
            // Lines are split on '\n' and trimmed, which also removes a trailing '\r'. Blank lines
            // and lines starting with '#' are skipped. Only the first two comma-separated fields
            // are used, and a later line with the same ID replaces an earlier one. For example,
            // "0x10, BoardA" maps 16 to "BoardA". A missing file gives an empty table, so every
            // board ID then fails the lookup.
            Dictionary<int, string> table = new Dictionary<int, string>();
            byte[] data = FirmwareLoad("", board_table_file_name);
            if ( data == null )
                return table;
            string content = Encoding.UTF8.GetString(data);
            foreach ( string raw in content.Split('\n') )
            {
                string line = raw.Trim();
                if ( line.Length == 0 || line.StartsWith("#") )
                    continue;
                string[] parts = line.Split(',');
                if ( parts.Length >= 2 )
                {
                    // Lines whose ID field does not parse are skipped without any message.
                    if ( BoardIdParse(parts[0].Trim(), out int boardId) )
                        table[boardId] = parts[1].Trim();
                }
            }
            return table;
        }

        /// <summary>
        /// Finds user files among the embedded resources by their location under the user-file root
        /// and by the board-specific suffix, and turns the path between them into a device path.
        /// </summary>
        List<(string localFileName, string targetPath)> ReadUserFileTable(int boardId)
        {
            List<(string localFileName, string targetPath)> table = new List<(string localFileName, string targetPath)>();
            // For example, board 3 gives the suffix ".b3.zfwc".
            string targetSuffix = $".b{boardId}{zfwc_extension}";

            foreach ( string name in app_assembly.GetManifestResourceNames() )
            {
                string normalized = NormalizeResourcePath(name);
                if ( !normalized.StartsWith(user_file_root_resource_prefix, StringComparison.Ordinal) )
                    continue;
                if ( !normalized.EndsWith(targetSuffix, StringComparison.Ordinal) )
                    continue;

                string afterRoot = normalized.Substring(user_file_root_resource_prefix.Length);
                // For example, "UserFileRoot/etc/app.conf.b3.zfwc" leaves "etc/app.conf", which
                // becomes "/usr/local/etc/app.conf". The original resource name is kept for
                // loading.
                string targetRelativePath = afterRoot.Substring(0, afterRoot.Length - targetSuffix.Length);
                // A resource that is only the root plus the suffix has no target path and is
                // ignored.
                if ( targetRelativePath.Length == 0 )
                    continue;

                string targetPath = user_file_target_prefix + targetRelativePath;
                table.Add((name, targetPath));
            }

            return table;
        }

        // Version.txt 読み込み: key=value 形式のファイルから各バージョンを取り出す

        (string sysVersion, string fipVersion, string fsblVersion) ReadFileVersion()
        {
            // Each value starts as the unknown placeholder and is replaced only when its key
            // appears, so a missing file or a missing key leaves that component out of updates.
            string sysVersion = version_unknown;
            string fipVersion = version_unknown;
            string fsblVersion = version_unknown;

            byte[] data = FirmwareLoad("", version_file_name);
            if ( data == null )
                return (sysVersion, fipVersion, fsblVersion);

            string content = Encoding.UTF8.GetString(data);
            foreach ( string line in content.Split('\n') )
            {
                // Lines without '=' are skipped. Keys and values are trimmed, and when a key
                // repeats, the last value wins.
                int eq = line.IndexOf('=');
                if ( eq == -1 ) continue;
                string key = line.Substring(0, eq).Trim();
                string val = line.Substring(eq + 1).Trim();
                if ( key == version_file_key_system ) sysVersion = val;
                else if ( key == version_file_key_fip ) fipVersion = val;
                else if ( key == version_file_key_fsbl ) fsblVersion = val;
            }
            return (sysVersion, fipVersion, fsblVersion);
        }

        /// <summary>
        /// Compares the requested folder/file path with every manifest resource name after
        /// normalising separators. It returns the actual resource name, or null when none matches
        /// exactly. With an empty folder, the file name alone is matched.
        /// </summary>
        string ResolveResourceName(string folder, string fileName)
        {
            string path = NormalizeResourcePath(string.IsNullOrEmpty(folder) ? fileName : folder + "/" + fileName);
            foreach ( string name in app_assembly.GetManifestResourceNames() )
            {
                if ( NormalizeResourcePath(name) == path )
                    return name;
            }
            return null;
        }

        /// <summary>
        /// Turns backslashes into slashes so that resource names and requested paths compare with
        /// the same separator.
        /// </summary>
        static string NormalizeResourcePath(string path)
        {
            return path.Replace('\\', '/');
        }

        /// <summary>
        /// Reads a whole embedded resource into memory, or returns null when it cannot be found, so
        /// callers can treat null as "missing".
        /// </summary>
        byte[] FirmwareLoad(string folder, string fileName)
        {
            string resourceName = ResolveResourceName(folder, fileName);
            if ( resourceName == null )
                return null;

            using ( Stream stream = app_assembly.GetManifestResourceStream(resourceName) )
            {
                if ( stream == null )
                    return null;
                using ( MemoryStream ms = new MemoryStream() )
                {
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        bool FirmwareExists(string folder, string fileName, int boardId)
        {
            // Checks only that the resource name exists and does not read the data.
            return ResolveResourceName(folder, ZfwcFileName(fileName, boardId)) != null;
        }

        long FirmwareSize(string folder, string fileName, int boardId)
        {
            byte[] data = FirmwareLoadZfwc(folder, fileName, boardId);
            return data?.Length ?? 0;
        }

        byte[] FirmwareLoadZfwc(string folder, string fileName, int boardId)
        {
            return FirmwareLoad(folder, ZfwcFileName(fileName, boardId));
        }

        /// <summary>
        /// For example, "image.bin" for board 3 gives "image.bin.b3.zfwc".
        /// </summary>
        static string ZfwcFileName(string fileName, int boardId)
        {
            return $"{fileName}.b{boardId}{zfwc_extension}";
        }

        /// <summary>
        /// A missing resource counts as zero bytes in the user-file total.
        /// </summary>
        long UserFileSize(string localFileName)
        {
            byte[] data = FirmwareLoad("", localFileName);
            return data?.Length ?? 0;
        }

        byte[] UserFileLoadZfwc(string localFileName)
        {
            return FirmwareLoad("", localFileName);
        }

        //  送信共通処理

        //  Board ID リクエスト/応答: 応答ラインから10/16進数を判定して BoardID を返す。失敗時は null。

        async Task<int?> RequestBoardIdAsync(SerialPort port, int timeoutMs = timeout_command_ms)
        {
            // Clears old input, sends the request and polls until a reply marker arrives. The
            // reply is read up to the first line break. An unparsable token keeps the loop waiting
            // until the timeout, which returns null.
            port.DiscardInBuffer();
            port.Write(board_id_request + "\n");

            DateTime startTime = DateTime.Now;
            string buffer = "";
            while ( ( DateTime.Now - startTime ).TotalMilliseconds < timeoutMs )
            {
                if ( port.BytesToRead > 0 )
                {
                    buffer += port.ReadExisting();
                    int pos = buffer.IndexOf(board_id_reply, StringComparison.Ordinal);
                    if ( pos != -1 )
                    {
                        string rest = buffer.Substring(pos + board_id_reply.Length);
                        int endIdx = rest.IndexOfAny(new[] { '\r', '\n' });
                        string token = ( endIdx == -1 ? rest : rest.Substring(0, endIdx) ).Trim();
                        if ( BoardIdParse(token, out int boardId) )
                            return boardId;
                    }
                }
                await Task.Delay(interval_response_wait_ms);
            }
            return null;
        }

        /// <summary>
        /// Accepts decimal or "0x"-prefixed hexadecimal, with the prefix in any case. For example,
        /// "0x1A" gives 26 and "12" gives 12. An empty token, or any other text, returns false with
        /// boardId set to 0.
        /// </summary>
        static bool BoardIdParse(string token, out int boardId)
        {
            token = token.Trim();
            boardId = 0;
            if ( string.IsNullOrEmpty(token) )
                return false;
            if ( token.StartsWith("0x", StringComparison.OrdinalIgnoreCase) )
                return int.TryParse(token.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out boardId);
            return int.TryParse(token, out boardId);
        }

        /// <summary>
        /// Sends one line and collects the replies until one contains the ack, which gives true, or
        /// contains "Error", which gives false. The ack is checked first, so a buffer holding both
        /// counts as success. The timeout also gives false. Clearing the input first keeps an old
        /// ack from matching this command.
        /// </summary>
        async Task<bool> SendCommandAndWaitAckAsync(SerialPort port, string command, string ack, int timeoutMs = timeout_command_ms)
        {
            port.DiscardInBuffer();
            port.Write(command + "\n");

            DateTime startTime = DateTime.Now;
            string buffer = "";

            while ( ( DateTime.Now - startTime ).TotalMilliseconds < timeoutMs )
            {
                if ( port.BytesToRead > 0 )
                {
                    buffer += port.ReadExisting();
                    if ( buffer.Contains( ack ) )
                        return true;
                    if ( buffer.Contains( message_error ) )
                        return false;
                }
                await Task.Delay(interval_response_wait_ms);
            }

            return false;
        }

        /// <summary>
        /// Sends one partition image: it announces the partition, size and CRC, waits for the erase
        /// to finish, streams the whole file in chunks off the UI thread, and then waits for the
        /// device's write result. Every failure shows its own message and returns false.
        /// </summary>
        async Task<bool> SendFileAsync(SerialPort port, string folder, string fileName, string partitionName, int boardId, int currentStep, int totalSteps, int timeoutMs = timeout_write_ms)
        {
            byte[] fileData = FirmwareLoadZfwc(folder, fileName, boardId);
            if ( fileData == null )
            {
                MessageBox.Show("Firmware not found: " + ZfwcFileName(fileName, boardId), message_error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // ヘッダ後のデータからCRC32を計算
            byte[] bodyData = new byte[fileData.Length - header_size];
            // The CRC covers only the bytes after the header. For example, a 1000-byte file gives
            // a CRC over 872 bytes while the size sent is still 1000.
            Buffer.BlockCopy(fileData, header_size, bodyData, 0, bodyData.Length);
            uint crc = ComputeCrc32(bodyData);

            long fileSize = fileData.Length;

            // パーティション情報送信
            string partitionInfo = $"{update_info_send}{partitionName},{fileSize},{crc:X8}";
            // Both the info and erase steps must be acknowledged before any data is written. The
            // erase may take up to 60 seconds.
            if ( !await SendCommandAndWaitAckAsync(port, partitionInfo, update_info_ack, timeout_command_ms) )
            {
                MessageBox.Show("Failed to prepare partition: " + partitionName, message_error, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // 消去要求
            if ( !await SendCommandAndWaitAckAsync(port, erase_request, erase_completed, timeout_erase_ms) )
            {
                MessageBox.Show("Failed to erase partition: " + partitionName, message_error, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // データ送信
            long totalSentBytes = 0;
            // Sets the step counter and clears the progress before streaming. Refresh repaints the
            // labels straight away.
            stepLabel.Text = $"{currentStep}/{totalSteps}";
            progressLabel.Text = $"{progress_transmit} 0/{fileSize}";
            progressBar.Value = 0;
            stepLabel.Refresh();
            progressLabel.Refresh();

            // The blocking port writes run on a pool thread so the window stays responsive. Invoke
            // runs each progress update on the UI thread and waits for it before the next chunk.
            await Task.Run(() =>
            {
                for ( int i = 0; i < fileData.Length; i += packet_size )
                {
                    int size = Math.Min(packet_size, fileData.Length - i);
                    port.Write(fileData, i, size);
                    totalSentBytes += size;

                    // For example, a 10000-byte file gives 40% after 4096 bytes, 81% after 8192
                    // and 100% after 10000.
                    int progressPercent = (int)( (double)totalSentBytes / fileSize * 100 );
                    long sentBytes = totalSentBytes; // capture for closure
                    Invoke(new Action(() =>
                    {
                        progressBar.Value = progressPercent;
                        progressLabel.Text = $"{progress_transmit} {sentBytes}/{fileSize}";
                    }));
                }
            });
            
            // デバイスからの最終確認
            DateTime startTime = DateTime.Now;
            // The buffer starts empty after the data has been sent, so only replies that arrive
            // after the transfer are searched.
            string buffer = "";

            // A "Write Completed" reply gives true. A "Write Error" reply, or no reply within the
            // write timeout, shows a message and gives false.
            while ( ( DateTime.Now - startTime ).TotalMilliseconds < timeoutMs )
            {
                if ( port.BytesToRead > 0 )
                {
                    buffer += port.ReadExisting();
                    if ( buffer.Contains( write_completed ) )
                        return true;
                    if ( buffer.Contains( write_error ) )
                    {
                        MessageBox.Show("Device reported a write error for: " + partitionName, message_error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                }
                await Task.Delay(interval_response_wait_ms);
            }

            // Reached only when neither reply arrived before the timeout.
            MessageBox.Show("Timeout while writing to " + partitionName, message_error, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// Works like SendFileAsync but for a user file: it announces the device path instead of a
        /// partition, sends no erase request, and reports progress against the total of all user
        /// files, starting from sentBytesBase.
        /// </summary>
        async Task<bool> SendUserFileAsync(SerialPort port, string localFileName, string targetPath, int currentStep, int totalSteps, long sentBytesBase, long totalBytes, int timeoutMs = timeout_write_ms)
        {
            byte[] fileData = UserFileLoadZfwc(localFileName);
            if ( fileData == null )
            {
                MessageBox.Show("User file not found: " + localFileName, message_error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // ヘッダ後のデータからCRC32を計算
            byte[] bodyData = new byte[fileData.Length - header_size];
            Buffer.BlockCopy(fileData, header_size, bodyData, 0, bodyData.Length);
            uint crc = ComputeCrc32(bodyData);

            long fileSize = fileData.Length;

            // ファイル情報送信
            string fileInfo = $"{update_userfs_file_send}{targetPath},{fileSize},{crc:X8}";
            // Only the file announcement is acknowledged before the data is streamed.
            if ( !await SendCommandAndWaitAckAsync(port, fileInfo, update_userfs_file_ack, timeout_command_ms) )
            {
                MessageBox.Show("Failed to prepare user file: " + targetPath, message_error, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // データ送信
            long totalSentBytes = 0;
            stepLabel.Text = $"{currentStep}/{totalSteps}";
            progressLabel.Text = $"{progress_transmit} {sentBytesBase}/{totalBytes}";
            // Resumes the bar from the bytes already sent for earlier user files. A zero total
            // keeps it at 0.
            progressBar.Value = totalBytes > 0 ? (int)( (double)sentBytesBase / totalBytes * 100 ) : 0;
            stepLabel.Refresh();
            progressLabel.Refresh();

            await Task.Run(() =>
            {
                for ( int i = 0; i < fileData.Length; i += packet_size )
                {
                    int size = Math.Min(packet_size, fileData.Length - i);
                    port.Write(fileData, i, size);
                    totalSentBytes += size;

                    // For example, with files of 3000 and 5000 bytes, the second file starts at
                    // base 3000 of 8000 bytes, which is 37%, and ends at 8000, which is 100%.
                    long overallSentBytes = sentBytesBase + Math.Min(totalSentBytes, fileData.Length);
                    int progressPercent = totalBytes > 0 ? (int)( (double)overallSentBytes / totalBytes * 100 ) : 0;
                    Invoke(new Action(() =>
                    {
                        progressBar.Value = progressPercent;
                        progressLabel.Text = $"{progress_transmit} {overallSentBytes}/{totalBytes}";
                    }));
                }
            });

            // デバイスからの最終確認
            DateTime startTime = DateTime.Now;
            string buffer = "";

            while ( ( DateTime.Now - startTime ).TotalMilliseconds < timeoutMs )
            {
                if ( port.BytesToRead > 0 )
                {
                    buffer += port.ReadExisting();
                    if ( buffer.Contains( write_completed ) )
                        return true;
                    if ( buffer.Contains( write_error ) )
                    {
                        MessageBox.Show("Device reported a write error for: " + targetPath, message_error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                }
                await Task.Delay(interval_response_wait_ms);
            }

            MessageBox.Show("Timeout while writing to " + targetPath, message_error, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        //  CRCユーティリティ

        static uint ComputeCrc32(ReadOnlySpan<byte> data)
        {
            // This is the common reflected CRC-32, with polynomial 0xEDB88320, a starting value of
            // all ones and a final inversion. It is shown to the device as eight hex digits.
            uint crc = 0xFFFFFFFFu;
            foreach ( byte b in data )
            {
                crc ^= b;
                // Handles one bit per pass. When the low bit is set, the value is shifted and
                // XORed with the polynomial, otherwise it is only shifted.
                for ( int i = 0; i < 8; i++ )
                    crc = ( crc & 1 ) != 0 ? ( crc >> 1 ) ^ 0xEDB88320u : crc >> 1;
            }
            return crc ^ 0xFFFFFFFFu;
        }

        //  リソース解放

        
        protected override void Dispose( bool disposing )
        {
            // The designer container is disposed only on an explicit Dispose, not during
            // finalisation. The controls added in the constructor are disposed by the base class
            // as children of the form.
            if ( disposing && components != null )
            {
                components.Dispose();
            }

            base.Dispose( disposing );
        }


        #region Windows フォーム デザイナーで生成されたコード

        


        
        //  Windows Form Designer generated code
        void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size( 480, 200 );
            this.Text = "Fabrikam NEURIG System Updater";
        }

        //  ローカル変数、インスタンス変数
        //   
        Label stepLabel;
        Label progressLabel;
        ProgressBar progressBar;
        Label deviceStatusLabel;
        Button executeButton;
        Button versionCheckButton;
        Button rescanButton;
        Label guideDoneLabel;
        PictureBox guideDonePicture;
        /// <summary>
        /// Set only by ScanDevice. Null means no device was found, and ExecuteUpdate and
        /// VersionCheck both check it before opening a port.
        /// </summary>
        string portName;
        /// <summary>
        /// True from the start of the serial work in ExecuteUpdate until its finally block runs.
        /// The FormClosing handler reads it to refuse closing the window.
        /// </summary>
        bool isUpdating;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Holds one caption and picture pair per guide step, in the same order as guide_steps.
        /// ShowGuide and LayoutControls both go through this list.
        /// </summary>
        readonly List<(Label Label, PictureBox Picture)> guideStepViews = new List<(Label, PictureBox)>();

        #endregion
    }
}
