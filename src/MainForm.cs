/*
 * Runs the issuer's side of offline licensing as a Windows Forms window. The operator loads a
 * request file, enters a customer name, an optional note and an optional expiry, and the form
 * signs a license with the stored key through LicenseBuilder. The license file is written first
 * and a ledger entry is appended only after that. The key menu calls KeyStore to import, generate
 * or export keys, and the banner at the top is recomputed after each key change. ImportRequest
 * sets the shared _request, IssueCore reads it, and the ledger tab reloads from disk each time it
 * is entered.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace TongueFaceLearn.LicenseIssuer
{
    /// <summary>
    /// Keeps the currently loaded request and a busy flag across event handlers, and builds all of
    /// its controls in code rather than in a designer file.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Set only by a successful ImportRequest and reset to null when a load fails; IssueCore
        /// refuses to issue while it is null.
        /// </summary>
        private LicenseRequest _request;
        private string _requestPath;
        /// <summary>
        /// Re-entrancy flag owned by Issue; it is true only while one issuing run is in progress.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Its text and colours are rewritten by RefreshKeyBanner, so the banner always reflects
        /// the key state at the time of the last refresh.
        /// </summary>
        private readonly Label _keyBanner = new Label();
        private readonly TextBox _txtRequestFile = new TextBox();
        private readonly Label _lblRequestId = new Label { AutoSize = true };
        private readonly Label _lblDevice = new Label { AutoSize = true };
        private readonly Label _lblCreatedAt = new Label { AutoSize = true };
        private readonly TextBox _txtCustomer = new TextBox();
        private readonly TextBox _txtNote = new TextBox();
        private readonly RadioButton _rbPermanent = new RadioButton();
        private readonly RadioButton _rbExpire = new RadioButton();
        private readonly DateTimePicker _dtExpire = new DateTimePicker();
        private readonly Label _lblExpireUtc = new Label();
        private readonly Button _btnIssue = new Button();
        private readonly DataGridView _grid = new DataGridView();

        public MainForm()
        {
            Text = "舌面诊授权管理（发行方专用）";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(860, 620);
            MinimumSize = new Size(760, 560);
            Font = new Font("Microsoft YaHei UI", 9f);

            // Menu and layout must exist before the two calls below, because those calls write
            // into controls that the builders configure.
            BuildMenu();
            BuildLayout();
            RefreshKeyBanner();
            // The form opens with the permanent option checked, so this call leaves the UTC label
            // empty.
            UpdateExpireUtcLabel();
        }

        /// <summary>
        /// Each key item calls a handler that talks to KeyStore; the handlers that change the
        /// stored key refresh the banner themselves.
        /// </summary>
        private void BuildMenu()
        {
            var menu = new MenuStrip();
            var keyMenu = new ToolStripMenuItem("密钥(&K)");
            keyMenu.DropDownItems.Add("导入签发密钥(XML)…", null, (s, e) => ImportKey());
            keyMenu.DropDownItems.Add("生成测试密钥（仅用于联调测试）", null, (s, e) => GenerateTestKey());
            keyMenu.DropDownItems.Add("导出当前密钥公钥…", null, (s, e) => ExportPublicKey());
            keyMenu.DropDownItems.Add(new ToolStripSeparator());
            keyMenu.DropDownItems.Add("查看密钥状态", null, (s, e) => ShowKeyStatus());
            menu.Items.Add(keyMenu);

            var helpMenu = new ToolStripMenuItem("帮助(&H)");
            helpMenu.DropDownItems.Add("关于与重要提醒", null, (s, e) => ShowAbout());
            menu.Items.Add(helpMenu);

            menu.Dock = DockStyle.Top;
            Controls.Add(menu);
            MainMenuStrip = menu;
        }

        private void BuildLayout()
        {
            _keyBanner.Dock = DockStyle.Top;
            _keyBanner.Height = 34;
            _keyBanner.TextAlign = ContentAlignment.MiddleLeft;
            _keyBanner.Padding = new Padding(10, 0, 0, 0);
            _keyBanner.Font = new Font(Font, FontStyle.Bold);
            Controls.Add(_keyBanner);

            var footer = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 30,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.DarkRed,
                Text = "⚠ 本工具仅供发行方使用，不可发给客户；离线授权不能远程撤销。"
            };
            Controls.Add(footer);

            var tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add(BuildIssueTab());
            tabs.TabPages.Add(BuildLedgerTab());
            Controls.Add(tabs);
            // Fill docking is applied after the top and bottom docked controls only when the
            // filled control is at the front of the z-order, so this keeps the tabs from sliding
            // under the banner and footer.
            tabs.BringToFront();
        }

        /// <summary>
        /// Four auto-sized rows stack the request, customer, expiry and button sections at the top,
        /// and a fifth percentage row absorbs the spare height.
        /// </summary>
        private TabPage BuildIssueTab()
        {
            var page = new TabPage("签发许可证");
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Padding = new Padding(10)
            };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Nothing is placed in this last row; it exists only to take the leftover space so the
            // rows above stay compact.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            // 申请文件
            var grpReq = new GroupBox { Text = "1. 授权申请 (.tflrequest)", Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(10) };
            var reqLayout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3 };
            reqLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            reqLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            reqLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var btnImport = new Button { Text = "导入申请…", AutoSize = true };
            btnImport.Click += (s, e) => ImportRequest();
            _txtRequestFile.ReadOnly = true;
            _txtRequestFile.Dock = DockStyle.Fill;
            reqLayout.Controls.Add(MkLabel("申请文件:"), 0, 0);
            reqLayout.Controls.Add(_txtRequestFile, 1, 0);
            reqLayout.Controls.Add(btnImport, 2, 0);
            reqLayout.Controls.Add(MkLabel("请求编号:"), 0, 1);
            reqLayout.Controls.Add(_lblRequestId, 1, 1);
            reqLayout.Controls.Add(MkLabel("设备摘要:"), 0, 2);
            reqLayout.Controls.Add(_lblDevice, 1, 2);
            reqLayout.Controls.Add(MkLabel("申请时间:"), 0, 3);
            reqLayout.Controls.Add(_lblCreatedAt, 1, 3);
            grpReq.Controls.Add(reqLayout);

            // 客户信息
            var grpCust = new GroupBox { Text = "2. 客户信息", Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(10) };
            var custLayout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
            custLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            custLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Uses the same limit that IssueCore checks after trimming, so the box and the
            // validation agree on the maximum length.
            _txtCustomer.MaxLength = Protocol.CustomerMaxLength;
            _txtCustomer.Dock = DockStyle.Fill;
            _txtNote.Multiline = true;
            _txtNote.Height = 46;
            _txtNote.ScrollBars = ScrollBars.Vertical;
            // The note only goes into the ledger entry and never into LicenseBuilder.Issue, so its
            // limit is set locally rather than from Protocol.
            _txtNote.MaxLength = 500;
            _txtNote.Dock = DockStyle.Fill;
            custLayout.Controls.Add(MkLabel("客户名称(*):"), 0, 0);
            custLayout.Controls.Add(_txtCustomer, 1, 0);
            custLayout.Controls.Add(MkLabel("设备备注:"), 0, 1);
            custLayout.Controls.Add(_txtNote, 1, 1);
            custLayout.Controls.Add(new Label { Text = "备注只保存在本地台账，不会写入许可证。", ForeColor = Color.Gray, AutoSize = true }, 1, 2);
            grpCust.Controls.Add(custLayout);

            // 期限
            var grpExp = new GroupBox { Text = "3. 授权期限", Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(10) };
            var expLayout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3 };
            expLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            expLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            expLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            _rbPermanent.Text = "永久授权（默认）";
            _rbPermanent.Checked = true;
            _rbPermanent.AutoSize = true;
            _rbExpire.Text = "到期日期:";
            _rbExpire.AutoSize = true;
            _dtExpire.Format = DateTimePickerFormat.Long;
            // MinDate is fixed when the form is built, so a window left open past midnight can
            // still offer a date that is now past; IssueCore re-checks the computed instant
            // against the current time.
            _dtExpire.MinDate = DateTime.Today;
            _dtExpire.Value = DateTime.Today.AddMonths(1);
            _dtExpire.Enabled = false;
            _lblExpireUtc.AutoSize = true;
            _lblExpireUtc.ForeColor = Color.DarkBlue;
            // Both radio buttons share one container, so checking either one flips _rbPermanent as
            // well; this single handler therefore covers both directions.
            _rbPermanent.CheckedChanged += (s, e) => { _dtExpire.Enabled = _rbExpire.Checked; UpdateExpireUtcLabel(); };
            _dtExpire.ValueChanged += (s, e) => UpdateExpireUtcLabel();
            expLayout.Controls.Add(_rbPermanent, 0, 0);
            // The permanent option spans all three columns because it has no date picker or UTC
            // label beside it.
            expLayout.SetColumnSpan(_rbPermanent, 3);
            expLayout.Controls.Add(_rbExpire, 0, 1);
            expLayout.Controls.Add(_dtExpire, 1, 1);
            expLayout.Controls.Add(_lblExpireUtc, 2, 1);
            grpExp.Controls.Add(expLayout);

            // 签发按钮
            _btnIssue.Text = "4. 生成授权文件…";
            _btnIssue.Height = 40;
            _btnIssue.Dock = DockStyle.Top;
            _btnIssue.Font = new Font(Font, FontStyle.Bold);
            _btnIssue.Click += (s, e) => Issue();

            root.Controls.Add(grpReq, 0, 0);
            root.Controls.Add(grpCust, 0, 1);
            root.Controls.Add(grpExp, 0, 2);
            root.Controls.Add(_btnIssue, 0, 3);
            page.Controls.Add(root);
            return page;
        }

        private TabPage BuildLedgerTab()
        {
            var page = new TabPage("签发台账");
            var container = new Panel { Dock = DockStyle.Fill };
            _grid.Dock = DockStyle.Fill;
            // The grid is display only; the ledger changes only through Ledger.Append in
            // IssueCore.
            _grid.ReadOnly = true;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;

            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, FlowDirection = FlowDirection.LeftToRight };
            var refresh = new Button { Text = "刷新", AutoSize = true };
            refresh.Click += (s, e) => LoadLedger();
            var openFolder = new Button { Text = "打开台账目录", AutoSize = true };
            openFolder.Click += (s, e) =>
            {
                // Creating the folder first (a no-op if it already exists) means Explorer gets a
                // real path even before anything has been stored there.
                Directory.CreateDirectory(KeyStore.AppDataDir);
                Process.Start("explorer.exe", KeyStore.AppDataDir);
            };
            var lblPath = new Label { AutoSize = true, ForeColor = Color.Gray, Text = "台账位置: " + Ledger.DefaultPath, Padding = new Padding(8, 8, 0, 0) };
            bar.Controls.Add(refresh);
            bar.Controls.Add(openFolder);
            bar.Controls.Add(lblPath);

            // The grid is added before the bar so it sits at the front of the z-order; its Fill
            // docking is then applied last and it takes only the area below the top-docked bar.
            container.Controls.Add(_grid);
            container.Controls.Add(bar);
            page.Controls.Add(container);
            // Reloading on every Enter makes entries appended by a just-finished issue show up
            // without pressing refresh.
            page.Enter += (s, e) => LoadLedger();
            return page;
        }

        private static Label MkLabel(string text)
        {
            // The five-pixel top padding drops the label text to sit roughly level with the text
            // box beside it in the same table row.
            return new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left, Padding = new Padding(0, 5, 0, 0) };
        }

        // ---------------- 密钥 ----------------
        private void RefreshKeyBanner()
        {
            // Picks one of three banner states from the key kind. Only a production key is checked
            // against the expected public key file, and only when that file exists.
            var st = KeyStore.GetStatus();
            if (st.Kind == KeyKind.None)
            {
                _keyBanner.Text = "✖ 尚未导入签发密钥 — 菜单“密钥 → 导入签发密钥”导入主项目私钥后才能签发";
                _keyBanner.BackColor = Color.MistyRose;
                _keyBanner.ForeColor = Color.DarkRed;
            }
            else if (st.Kind == KeyKind.Test)
            {
                _keyBanner.Text = "⚠ 当前使用【测试密钥】——签发的许可证仅用于联调测试，正式客户无效！";
                _keyBanner.BackColor = Color.Gold;
                _keyBanner.ForeColor = Color.DarkRed;
            }
            else
            {
                string extra = "";
                if (KeyStore.HasExpectedPublicKeyFile)
                {
                    string err;
                    // On a mismatch the error text from KeyStore is shown inline in the banner
                    // rather than in a dialog.
                    extra = KeyStore.CurrentKeyMatchesExpected(out err) ? "，已核对与主项目公钥一致" : "，⚠ " + err;
                }
                _keyBanner.Text = "✔ 正式签发密钥已导入（RSA " + st.KeySizeBits + "，导入于 " + st.ImportedAtUtc + extra + "）";
                _keyBanner.BackColor = Color.Honeydew;
                _keyBanner.ForeColor = Color.DarkGreen;
            }
        }

        private void ImportKey()
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "导入签发私钥（.NET RSAKeyValue XML，来自主项目安全存储）";
                dlg.Filter = "RSA 密钥 XML (*.xml)|*.xml|所有文件 (*.*)|*.*";
                // Cancelling the dialog leaves the stored key and the banner untouched.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    KeyStore.ImportProductionKey(dlg.FileName);
                    // Reached only if the import did not throw, so a failed import never repaints
                    // the banner as imported.
                    RefreshKeyBanner();
                    MessageBox(this, "签发密钥导入成功，已用 Windows DPAPI（当前用户）加密保存。\n"
                        + (KeyStore.HasExpectedPublicKeyFile
                            ? "已核对与主项目公钥 license-public.xml 一致。"
                            : "提示：EXE 旁未放置主项目 license-public.xml，未能执行公钥一致性核对。"),
                        "导入成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox(this, "导入签发密钥失败：\n" + ex.Message, "导入失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void GenerateTestKey()
        {
            // The confirmation comes first because generating replaces whatever key is saved; any
            // answer other than OK, including closing the box, returns with nothing changed.
            if (MessageBox(this, "将生成一把 RSA 3072 测试密钥并覆盖当前已保存的密钥。\n\n"
                    + "测试密钥签发的许可证【不能】用于正式客户，仅供与客户端联调测试。\n"
                    + "之后可通过“导入签发密钥”恢复正式密钥。\n\n确定生成测试密钥吗？",
                    "生成测试密钥", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            {
                return;
            }
            try
            {
                // After this the status reports the test kind, which turns the banner yellow and
                // makes IssueCore ask for confirmation and record the ledger entry as a test
                // issue.
                KeyStore.GenerateTestKey();
                RefreshKeyBanner();
                MessageBox(this, "测试密钥已生成。界面顶部会持续显示黄色测试警告。", "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox(this, "生成测试密钥失败：\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ExportPublicKey()
        {
            using (var dlg = new SaveFileDialog())
            {
                dlg.Title = "导出当前密钥公钥";
                dlg.Filter = "RSA 公钥 XML (*.xml)|*.xml";
                dlg.FileName = "license-public-test.xml";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Any exception from KeyStore, for example when no key is stored, surfaces in
                    // the error box below instead of escaping the menu handler.
                    KeyStore.ExportPublicKey(dlg.FileName);
                    MessageBox(this, "公钥已导出: " + dlg.FileName, "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox(this, "导出失败：\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void ShowKeyStatus()
        {
            var st = KeyStore.GetStatus();
            // Maps the three key kinds to display words; the None case also drops the whole detail
            // block, so no empty size, time or hash lines are shown.
            string kind = st.Kind == KeyKind.None ? "未导入" : (st.Kind == KeyKind.Test ? "测试密钥" : "正式密钥");
            string detail = st.Kind == KeyKind.None ? "" :
                ("密钥长度: RSA " + st.KeySizeBits + " 位\n" +
                 "导入时间(UTC): " + st.ImportedAtUtc + "\n" +
                 "公钥 SHA-256: " + st.PublicKeySha256 + "\n");
            // This line is shown whatever the key kind, because the expected-key file is checked
            // independently of whether a key is stored.
            string expectedNote = KeyStore.HasExpectedPublicKeyFile
                ? "EXE 旁存在 license-public.xml（期望公钥）"
                : "EXE 旁无 license-public.xml";
            MessageBox(this, "密钥类型: " + kind + "\n" + detail + expectedNote + "\n" +
                "存储位置: " + KeyStore.AppDataDir + "（DPAPI 当前用户加密）",
                "密钥状态", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void ShowAbout()
        {
            // Static text only; it reads no key or ledger state.
            MessageBox(this,
                "舌面诊授权管理（发行方专用）\n"
                + "协议 v1，产品 tonguefacelearn-desktop\n\n"
                + "重要提醒：\n"
                + "1. 本工具仅供发行方使用，不可发给客户。\n"
                + "2. 离线授权不能远程撤销，签发前请确认客户与期限。\n"
                + "3. 签发私钥绝不通过聊天/截图/源码传播；更换 Windows 用户或电脑需重新安全导入原私钥。\n"
                + "4. 不要把测试密钥签发的许可证交付正式客户。",
                "关于", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ---------------- 申请/签发 ----------------
        private void ImportRequest()
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "导入授权申请";
                dlg.Filter = "授权申请 (*.tflrequest)|*.tflrequest|所有文件 (*.*)|*.*";
                // Cancelling keeps the previously loaded request and its labels as they were.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // LoadFromFile throws for a file it rejects; everything after it in this block
                    // runs only for an accepted request.
                    _request = LicenseRequest.LoadFromFile(dlg.FileName);
                    _requestPath = dlg.FileName;
                    _txtRequestFile.Text = Path.GetFileName(dlg.FileName);
                    _lblRequestId.Text = _request.RequestId;
                    _lblDevice.Text = _request.DeviceShort;
                    _lblCreatedAt.Text = Protocol.FormatUtc(_request.CreatedAt) + " (UTC)";
                }
                catch (Exception ex)
                {
                    // A failed load clears the request and every label, so the form never pairs
                    // details from an earlier request with a new, invalid file.
                    _request = null;
                    _requestPath = null;
                    _txtRequestFile.Text = "";
                    _lblRequestId.Text = "";
                    _lblDevice.Text = "";
                    _lblCreatedAt.Text = "";
                    MessageBox(this, "申请文件无效，不允许签发：\n\n" + ex.Message, "无效申请", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Shows the UTC instant that will be written into the license, using the same
        /// LicenseBuilder conversion that IssueCore uses, so the preview and the issued expiry
        /// agree.
        /// </summary>
        private void UpdateExpireUtcLabel()
        {
            if (_rbExpire.Checked)
            {
                var utc = LicenseBuilder.LocalDateToExpiryUtc(_dtExpire.Value);
                _lblExpireUtc.Text = "本地时区 " + TimeZoneInfo.Local.DisplayName
                    + "，所选日期 23:59:59 截止 → UTC " + Protocol.FormatUtc(utc);
            }
            else
            {
                _lblExpireUtc.Text = "";
            }
        }

        private void Issue()
        {
            // The flag and the disabled button stop a second click from starting a parallel run
            // while dialogs inside IssueCore are pumping messages.
            if (_busy) return;
            _busy = true;
            _btnIssue.Enabled = false;
            try { IssueCore(); }
            finally { _busy = false; _btnIssue.Enabled = true; }
        }

        /// <summary>
        /// Checks run from cheapest to most involved, and nothing is written to disk until every
        /// check and the save dialog have passed.
        /// </summary>
        private void IssueCore()
        {
            if (_request == null)
            {
                MessageBox(this, "请先导入有效的授权申请。", "缺少申请", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Trimming makes a name of only spaces count as empty: "   " trims to length 0 and is
            // rejected.
            string customer = (_txtCustomer.Text ?? "").Trim();
            if (customer.Length < 1 || customer.Length > Protocol.CustomerMaxLength)
            {
                MessageBox(this, "客户名称长度必须在 1 至 " + Protocol.CustomerMaxLength + " 字符之间。", "客户名称无效", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The status is read once here and reused for the test-key confirmation and for the
            // ledger entry's key kind.
            var st = KeyStore.GetStatus();
            if (st.Kind == KeyKind.None)
            {
                MessageBox(this, "尚未导入签发密钥，无法签发。\n请通过菜单“密钥 → 导入签发密钥”导入主项目私钥。", "缺少密钥", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            string mismatch;
            // The match check runs only when an expected public key file is present; without that
            // file issuing goes ahead unverified.
            if (KeyStore.HasExpectedPublicKeyFile && !KeyStore.CurrentKeyMatchesExpected(out mismatch))
            {
                MessageBox(this, "密钥校验失败，已阻止签发：\n" + mismatch, "密钥与公钥不匹配", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Short-circuit evaluation means the confirmation dialog appears only for a test key.
            if (st.Kind == KeyKind.Test
                && MessageBox(this, "当前是【测试密钥】，签发的许可证不能用于正式客户。\n确定继续签发（仅用于测试）吗？",
                    "测试密钥确认", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            {
                return;
            }
            DateTime? expires = null;
            if (_rbExpire.Checked)
            {
                expires = LicenseBuilder.LocalDateToExpiryUtc(_dtExpire.Value);
                // Rejects an expiry at or before the current UTC time, which covers a date chosen
                // earlier in the session that has since passed.
                if (expires.Value <= DateTime.UtcNow)
                {
                    MessageBox(this, "所选到期日期已过（到期 UTC: " + Protocol.FormatUtc(expires.Value) + "）。\n请选择更晚的日期。", "日期已过期", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            string savePath;
            using (var dlg = new SaveFileDialog())
            {
                dlg.Title = "保存授权文件";
                dlg.Filter = "授权文件 (*.license)|*.license";
                // The suggested file name takes the first eight characters of the request id.
                dlg.FileName = "license-" + _request.RequestId.Substring(0, 8) + ".license";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                savePath = dlg.FileName;
            }

            IssuedLicense license;
            try
            {
                // The key is disposed when the using block ends, including on the early return
                // when LoadKey gives null.
                using (var key = KeyStore.LoadKey())
                {
                    if (key == null)
                    {
                        MessageBox(this, "未能加载签发密钥。", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    // The issue time is passed in as the current UTC time; the license returned
                    // supplies the issued and expiry values that go into the ledger.
                    license = LicenseBuilder.Issue(key, _request, customer, expires, DateTime.UtcNow);
                }
            }
            catch (Exception ex)
            {
                MessageBox(this, "签发失败：\n" + ex.Message, "签发失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // 先原子保存文件（文件本体 = license.OuterBytes，离线可用、不依赖台账）
            try
            {
                AtomicFile.WriteAllBytesAtomic(savePath, license.OuterBytes);
            }
            catch (UnauthorizedAccessException ex)
            {
                MessageBox(this, "无法写入目标位置（目录不可写）：\n" + ex.Message + "\n\n未生成任何授权文件，台账未记录。", "保存失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            catch (Exception ex)
            {
                MessageBox(this, "保存授权文件失败：\n" + ex.Message + "\n\n未生成完整授权文件，台账未记录。", "保存失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // 文件已落盘后再记录台账
            string hash = KeyStore.Sha256Hex(license.OuterBytes);
            var entry = new LedgerEntry
            {
                Customer = customer,
                Device = _request.Device,
                LicenseId = license.LicenseId,
                RequestId = _request.RequestId,
                IssuedAt = Protocol.FormatUtc(license.IssuedAtUtc),
                ExpiresAt = license.ExpiresAtUtc.HasValue ? Protocol.FormatUtc(license.ExpiresAtUtc.Value) : null,
                Note = string.IsNullOrWhiteSpace(_txtNote.Text) ? null : _txtNote.Text.Trim(),
                LicenseSha256 = hash,
                FileName = Path.GetFileName(savePath),
                KeyKind = st.Kind == KeyKind.Test ? "test" : "production",
            };
            try
            {
                // A fresh Ledger is built on each use, so no open handle or cached content is held
                // between issues.
                var ledger = new Ledger(Ledger.DefaultPath);
                ledger.Append(entry);
            }
            catch (Exception ex)
            {
                // The saved file is not removed when the ledger write fails, so the message
                // carries the license id and hash needed to record it by hand.
                MessageBox(this, "⚠ 许可证文件已成功保存到：\n" + savePath + "\n\n但台账写入失败：" + ex.Message +
                    "\n\n请手动记录以下信息：\n许可证ID: " + license.LicenseId + "\n文件 SHA-256: " + hash,
                    "台账写入失败（许可证已保存）", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            MessageBox(this, "授权文件已签发并保存：\n" + savePath + "\n\n"
                + "许可证ID: " + license.LicenseId + "\n"
                + "客户: " + customer + "\n"
                + "期限: " + (license.ExpiresAtUtc.HasValue ? ("到期 UTC " + Protocol.FormatUtc(license.ExpiresAtUtc.Value)) : "永久") + "\n"
                + "文件 SHA-256: " + hash + "\n\n"
                + "已记录台账。请将该 .license 文件安全交付客户。",
                "签发成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Reads the whole ledger file and rebinds the grid; the anonymous type's property names
        /// become the column headers.
        /// </summary>
        private void LoadLedger()
        {
            try
            {
                var ledger = new Ledger(Ledger.DefaultPath);
                var all = ledger.LoadAll();
                // Clearing the source first forces the grid to rebuild its columns and rows even
                // when the new list has the same shape.
                _grid.DataSource = null;
                _grid.DataSource = all.ConvertAll(e => new
                {
                    客户 = e.Customer,
                    设备摘要 = e.Device != null && e.Device.Length >= 24 ? e.Device.Substring(0, 16) + "…" + e.Device.Substring(e.Device.Length - 8) : e.Device,
                    许可证ID = e.LicenseId,
                    期限 = e.ExpiresAt == null ? "永久" : ("到期 " + e.ExpiresAt),
                    签发时间UTC = e.IssuedAt,
                    备注 = e.Note,
                    文件SHA256 = e.LicenseSha256 != null && e.LicenseSha256.Length > 16 ? e.LicenseSha256.Substring(0, 16) + "…" : e.LicenseSha256,
                    文件名 = e.FileName,
                    密钥 = (e.KeyKind == "test" ? "测试" : "正式"),
                });
            }
            catch (Exception ex)
            {
                MessageBox(this, "读取台账失败：\n" + ex.Message, "台账错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Because this helper is named MessageBox, the bare name inside the class means the
        /// helper, so the call below has to use the fully qualified MessageBox.Show.
        /// </summary>
        private static DialogResult MessageBox(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return System.Windows.Forms.MessageBox.Show(owner, text, caption, buttons, icon);
        }
    }
}
