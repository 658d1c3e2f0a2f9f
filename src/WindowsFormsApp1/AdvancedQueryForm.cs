/*
 * Shows rows of the MySQL table MACDB in one grid, and lets the user list them by date range,
 * search one column by keyword, export the grid to CSV, and add, edit or delete records. A
 * date-range query and a keyword search both fill a fresh DataTable on the thread pool and bind it
 * to the grid. That bound table is what export writes out, and the selected grid row supplies the
 * MAC that edit and delete act on. Add, edit, delete and batch delete all pass a password dialog
 * first, and after a successful change they re-run the date-range query to refresh the grid. Every
 * database call opens its own short-lived connection from the string given to the constructor,
 * while query and search share one progress-animation timer field.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace WindowsFormsApp1
{
    /// <summary>
    /// Builds its whole UI in code, and every database action opens and disposes its own
    /// MySqlConnection, so the form holds no open connection between clicks.
    /// </summary>
    public class AdvancedQueryForm : Form
    {
        private DateTimePicker startDate;
        private DateTimePicker endDate;
        private Button queryBtn;
        private Button exportBtn;
        private Button addBtn;
        private Button editBtn;
        private Button deleteBtn;
        private TextBox searchKeywordBox;
        private Button searchBtn;
        /// <summary>
        /// Set once by the constructor and read by every method that opens a connection; nothing
        /// here checks it until the first database call.
        /// </summary>
        private string mysqlConnectionString;
        /// <summary>
        /// VerifyPassword compares the typed text to this value with plain string equality, so the
        /// match is case-sensitive and leading or trailing spaces count.
        /// </summary>
        private const string ADMIN_PASSWORD = "CHANGE_ME_ADMIN_PASSWORD";
        private ProgressBar progressBar;
        private Label statusLabel;
        private DataGridView dataGridView;
        /// <summary>
        /// Shared by QueryData and SearchByField: each one disposes whatever timer is here,
        /// installs its own, and sets the field to null once its data arrives or it fails; null
        /// means no animation is running.
        /// </summary>
        private Timer progressTimer;
        /// <summary>
        /// Its item text is passed to SearchByField, which maps it to a column name; DropDownList
        /// style with index 0 preselected means some item is always chosen.
        /// </summary>
        private ComboBox searchFieldComboBox;

        /// <summary>
        /// Stores the connection string before building the controls; no database access happens
        /// until a button is pressed.
        /// </summary>
        public AdvancedQueryForm(string connectionString)
        {
            mysqlConnectionString = connectionString;
            InitializeComponent();
        }

        /// <summary>
        /// Lays out three rows: a control panel whose height is raised to 80 after the controls are
        /// added, a grid that fills the remaining space, and a 50-pixel status panel. Controls
        /// inside the panels use absolute pixel positions, so the buttons do not reflow when the
        /// window is resized. The grid is read-only, with single full-row selection, so
        /// SelectedRows[0] is the only row that edit and delete can read.
        /// </summary>
        private void InitializeComponent()
        {
            // 窗体设置
            this.Text = "MAC数据高级查询";
            this.WindowState = FormWindowState.Maximized;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.Sizable;
            this.MaximizeBox = true;
            this.MinimizeBox = true;
            this.Font = new Font("微软雅黑", 9F);
            
            // 创建主表格布局
            TableLayoutPanel mainLayout = new TableLayoutPanel();
            mainLayout.Dock = DockStyle.Fill;
            mainLayout.RowCount = 3;
            mainLayout.ColumnCount = 1;
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            
            // 配置面板和按钮布局
            Panel controlPanel = new Panel();
            controlPanel.Dock = DockStyle.Fill;
            controlPanel.Height = 80; // 增加面板高度
            
            // 添加搜索字段选择框
            Label searchFieldLabel = new Label();
            searchFieldLabel.Text = "搜索内容：";
            searchFieldLabel.Location = new Point(20, 45);
            searchFieldLabel.Size = new System.Drawing.Size(80, 20);
            
            searchFieldComboBox = new ComboBox();
            searchFieldComboBox.Location = new Point(100, 45);
            searchFieldComboBox.Size = new System.Drawing.Size(100, 20);
            searchFieldComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            searchFieldComboBox.Items.AddRange(new object[] { "MAC地址", "蓝牙名称", "程序名称", "版本号", "产品名称", "录入人员" });
            searchFieldComboBox.SelectedIndex = 0; // 默认选择MAC地址
            
            // 搜索关键词输入框
            searchKeywordBox = new TextBox();
            searchKeywordBox.Location = new Point(210, 45);
            searchKeywordBox.Size = new System.Drawing.Size(210, 20);
            searchKeywordBox.KeyDown += SearchKeywordBox_KeyDown;
            
            // 搜索按钮
            searchBtn = new Button();
            searchBtn.Text = "搜索";
            searchBtn.Location = new Point(430, 40);
            searchBtn.Size = new System.Drawing.Size(80, 30);
            searchBtn.Click += SearchBtn_Click;
            
            // 开始日期
            Label startLabel = new Label();
            startLabel.Text = "开始日期：";
            startLabel.Location = new Point(20, 15);
            startLabel.Size = new System.Drawing.Size(80, 20);
            
            startDate = new DateTimePicker();
            startDate.Location = new Point(100, 15);
            startDate.Size = new System.Drawing.Size(150, 20);
            startDate.Format = DateTimePickerFormat.Short;
            
            // 结束日期
            Label endLabel = new Label();
            endLabel.Text = "结束日期：";
            endLabel.Location = new Point(270, 15);
            endLabel.Size = new System.Drawing.Size(80, 20);
            
            endDate = new DateTimePicker();
            endDate.Location = new Point(350, 15);
            endDate.Size = new System.Drawing.Size(150, 20);
            endDate.Format = DateTimePickerFormat.Short;
            
            // 查询按钮
            queryBtn = new Button();
            queryBtn.Text = "查询";
            queryBtn.Location = new Point(520, 10);
            queryBtn.Size = new System.Drawing.Size(80, 30);
            queryBtn.Click += QueryBtn_Click;
            
            // 导出按钮
            exportBtn = new Button();
            exportBtn.Text = "导出";
            exportBtn.Location = new Point(610, 10);
            exportBtn.Size = new System.Drawing.Size(80, 30);
            exportBtn.Click += ExportBtn_Click;

            // 添加按钮
            addBtn = new Button();
            addBtn.Text = "添加";
            addBtn.Location = new Point(700, 10);
            addBtn.Size = new System.Drawing.Size(80, 30);
            addBtn.Click += AddBtn_Click;

            // 修改按钮
            editBtn = new Button();
            editBtn.Text = "修改";
            editBtn.Location = new Point(790, 10);
            editBtn.Size = new System.Drawing.Size(80, 30);
            editBtn.Click += EditBtn_Click;

            // 删除按钮
            deleteBtn = new Button();
            deleteBtn.Text = "删除";
            deleteBtn.Location = new Point(880, 10);
            deleteBtn.Size = new System.Drawing.Size(80, 30);
            deleteBtn.Click += DeleteBtn_Click;

            // 批量删除按钮
            Button batchDeleteBtn = new Button();
            batchDeleteBtn.Text = "批量删除";
            batchDeleteBtn.Location = new Point(970, 10);
            batchDeleteBtn.Size = new System.Drawing.Size(100, 30);
            batchDeleteBtn.Click += BatchDeleteBtn_Click;

            controlPanel.Controls.AddRange(new Control[] {
                startLabel, startDate, endLabel, endDate,
                searchFieldLabel, searchFieldComboBox, searchKeywordBox, searchBtn,
                queryBtn, exportBtn, addBtn, editBtn, deleteBtn, batchDeleteBtn
            });
            
            mainLayout.RowStyles[0] = new RowStyle(SizeType.Absolute, 80); // 增加控制面板的高度
            
            // 数据表格
            dataGridView = new DataGridView();
            dataGridView.Dock = DockStyle.Fill;
            dataGridView.AllowUserToAddRows = false;
            dataGridView.ReadOnly = true;
            dataGridView.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dataGridView.MultiSelect = false;
            dataGridView.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            dataGridView.Font = new Font("微软雅黑", 10F);
            dataGridView.AutoGenerateColumns = true;
            dataGridView.ScrollBars = ScrollBars.Both;  // 确保显示水平和垂直滚动条
            
            // 设置自动调整列宽
            dataGridView.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);
            
            // 添加DataGridView数据绑定完成事件处理
            dataGridView.DataBindingComplete += DataGridView_DataBindingComplete;
            
            // 状态栏
            Panel statusPanel = new Panel();
            statusPanel.Dock = DockStyle.Fill;
            statusPanel.Height = 50;
            
            statusLabel = new Label();
            statusLabel.Text = "准备就绪";
            statusLabel.Location = new Point(20, 15);
            statusLabel.AutoSize = true;
            statusPanel.Controls.Add(statusLabel);
            
            // 进度条
            progressBar = new ProgressBar();
            progressBar.Location = new Point(150, 15);
            progressBar.Size = new System.Drawing.Size(500, 20);
            progressBar.Minimum = 0;
            progressBar.Maximum = 100;
            progressBar.Value = 0;
            progressBar.Visible = false;
            statusPanel.Controls.Add(progressBar);
            
            mainLayout.Controls.Add(controlPanel, 0, 0);
            mainLayout.Controls.Add(dataGridView, 0, 1);
            mainLayout.Controls.Add(statusPanel, 0, 2);
            
            this.Controls.Add(mainLayout);
        }
        
        // 在DataGridView数据绑定完成后设置每列的宽度
        private void DataGridView_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            // 根据列的内容设置合适的宽度
            if (dataGridView.Columns.Contains("MAC"))
            {
                // Each Contains check guards the name indexer, which would throw if a bound table
                // lacked that column; the widths are in pixels.
                dataGridView.Columns["MAC"].Width = 150;
            }
            
            if (dataGridView.Columns.Contains("记录时间"))
            {
                dataGridView.Columns["记录时间"].Width = 150;
            }
            
            if (dataGridView.Columns.Contains("原始日志"))
            {
                dataGridView.Columns["原始日志"].Width = 200;
            }
            
            if (dataGridView.Columns.Contains("蓝牙名称"))
            {
                dataGridView.Columns["蓝牙名称"].Width = 150;
            }
            
            if (dataGridView.Columns.Contains("程序名称"))
            {
                dataGridView.Columns["程序名称"].Width = 200;
            }
            
            if (dataGridView.Columns.Contains("版本号"))
            {
                dataGridView.Columns["版本号"].Width = 100;
            }
            
            if (dataGridView.Columns.Contains("产品名称"))
            {
                dataGridView.Columns["产品名称"].Width = 150;
            }
            
            if (dataGridView.Columns.Contains("录入人员"))
            {
                dataGridView.Columns["录入人员"].Width = 100;
            }
            
            // Turning off autosizing on every column keeps the fixed widths above from being
            // recalculated, and lets the user drag column edges freely.
            foreach (DataGridViewColumn column in dataGridView.Columns)
            {
                column.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            }
        }
        
        /// <summary>
        /// Needs no try block of its own, because QueryData catches its exceptions itself.
        /// </summary>
        private async void QueryBtn_Click(object sender, EventArgs e)
        {
            await QueryData();
        }
        
        /// <summary>
        /// Runs the date-range query. It disables the query button, starts a fake progress
        /// animation, fills a DataTable off the UI thread, binds it to the grid and updates the
        /// title and status. The progress bar is hidden one second later. Add, edit, delete and
        /// batch delete also call it to refresh the grid after a change.
        /// </summary>
        private async Task QueryData()
        {
            try
            {
                // Disabling the button stops a second click from starting another query while this
                // one runs; the success and error paths re-enable it.
                queryBtn.Enabled = false;
                queryBtn.Text = "查询中...";
                progressBar.Value = 0;
                progressBar.Visible = true;
                statusLabel.Text = "正在查询数据...";
                
                // 启动进度条动画计时器
                if (progressTimer != null)
                {
                    // A timer left over from a running search or an earlier query is stopped and
                    // disposed before the field is replaced, so two animations never drive the
                    // same controls.
                    progressTimer.Stop();
                    progressTimer.Dispose();
                }
                
                // Timer here is the Windows Forms timer, since System.Windows.Forms is the
                // imported namespace that defines one, so Tick runs on the UI thread and may touch
                // controls directly.
                progressTimer = new Timer();
                // A local captured by the Tick lambda, so each query's animation counts dots
                // independently of any earlier timer.
                int dots = 0;
                progressTimer.Interval = 300; // 300毫秒刷新一次
                progressTimer.Tick += (s, e) =>
                {
                    // 更新按钮文本动画效果
                    dots = (dots + 1) % 4;
                    // The dot count cycles 1, 2, 3, 0, so the button text grows by one dot every
                    // 300 ms and then starts over.
                    queryBtn.Text = "查询中" + new string('.', dots);
                    
                    // The progress is simulated, not measured: one point per 300 ms tick, capped
                    // at 90, so the bar reaches 90 after 90 ticks (27 seconds) and waits there
                    // until the data arrives.
                    if (progressBar.Value < 90)
                    {
                        progressBar.Value += 1;
                    }
                    
                    statusLabel.Text = $"正在查询数据...{progressBar.Value}%";
                };
                progressTimer.Start();
                
                // The connection is disposed at the end of this block, which comes after the
                // one-second delay below, so it stays open until the bar is hidden.
                using (MySqlConnection conn = new MySqlConnection(mysqlConnectionString))
                {
                    await conn.OpenAsync();
                    
                    // 构建查询命令
                    MySqlCommand cmd = new MySqlCommand(
                        @"SELECT MAC, 记录时间, 原始日志, 蓝牙名称, 程序名称, 版本号, 产品名称, 录入人员 
                          FROM MACDB 
                          WHERE DATE(STR_TO_DATE(REPLACE(REPLACE(记录时间, '/', '-'), '\\', '-'), '%Y-%m-%d %H:%i:%s')) 
                          BETWEEN @startDate AND @endDate 
                          ORDER BY STR_TO_DATE(REPLACE(REPLACE(记录时间, '/', '-'), '\\', '-'), '%Y-%m-%d %H:%i:%s') DESC", 
                        conn);
                    
                    // 添加查询参数
                    cmd.Parameters.AddWithValue("@startDate", startDate.Value.Date);
                    // The start bound is midnight of the start day, and the end bound is 23:59:59
                    // of the end day. The SQL normalizes each stored 记录时间 string by turning '/'
                    // and '\' into '-', parses it as year-month-day hour:minute:second, and
                    // compares only its date part. A row from the end day therefore compares as
                    // that day's midnight, which still falls inside the bound. A string that fails
                    // to parse gives NULL and is never returned, and a start date later than the
                    // end date returns no rows.
                    cmd.Parameters.AddWithValue("@endDate", endDate.Value.Date.AddDays(1).AddSeconds(-1)); // 包含结束日期当天的数据
                    
                    // Allows the server up to 120 seconds for this command; a longer run throws
                    // and lands in the catch block below.
                    cmd.CommandTimeout = 120; // 延长命令超时时间至120秒
                    
                    // 使用适配器填充DataTable
                    MySqlDataAdapter adapter = new MySqlDataAdapter(cmd);
                    // Fill is synchronous, so it is run through Task.Run. The await then resumes
                    // on the UI thread, which makes the grid and label updates that follow legal.
                    DataTable dataTable = new DataTable();
                    
                    // 在线程池中执行数据库操作，避免阻塞UI线程
                    await Task.Run(() => adapter.Fill(dataTable));
                    
                    // 进度条动画停止
                    // A query and a search may run together; the first to finish has already
                    // stopped the shared timer and set it to null.
                    progressTimer?.Stop();
                    progressTimer?.Dispose();
                    progressTimer = null;
                    // Jumps the simulated bar straight to 100, whatever value the ticks had
                    // reached.
                    progressBar.Value = 100;
                    
                    // 设置数据源
                    dataGridView.DataSource = dataTable;
                    
                    // 总记录数
                    int totalCount = dataTable.Rows.Count;
                    // The window title keeps the row count until the next query or search replaces
                    // it.
                    this.Text = $"MAC数据高级查询 (总 {totalCount} 条记录)";
                    statusLabel.Text = $"查询完成，共 {totalCount} 条记录";
                    
                    // The button comes back before the one-second delay, so a new query can start
                    // while the bar still shows 100.
                    queryBtn.Enabled = true;
                    queryBtn.Text = "查询";
                    
                    // 延迟1秒后隐藏进度条，让用户能看到100%的状态
                    await Task.Delay(1000);
                    // Runs one second after the result is shown; the connection from the using
                    // block is still open until this line completes.
                    progressBar.Visible = false;
                }
            }
            catch (Exception ex)
            {
                // 停止进度条动画
                if (progressTimer != null)
                {
                    // Cleans up the same shared timer as the success path, then restores the
                    // button, hides the bar and reports the exception's message.
                    progressTimer.Stop();
                    progressTimer.Dispose();
                    progressTimer = null;
                }
                
                queryBtn.Enabled = true;
                queryBtn.Text = "查询";
                progressBar.Visible = false;
                statusLabel.Text = "查询失败";
                MessageBox.Show($"查询失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// Writes exactly the DataTable currently bound to the grid, whether it came from a date
        /// query or a keyword search, as a UTF-8 CSV file.
        /// </summary>
        private void ExportBtn_Click(object sender, EventArgs e)
        {
            // DataSource stays null until the first query or search succeeds, so there is nothing
            // to export before then.
            if (dataGridView.DataSource == null)
            {
                MessageBox.Show("没有可导出的数据", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            
            SaveFileDialog saveDialog = new SaveFileDialog();
            saveDialog.Filter = "CSV文件|*.csv";
            saveDialog.Title = "导出数据";
            // The suggested file name always uses the two date pickers, formatted yyyyMMdd, even
            // when the grid holds keyword-search results.
            saveDialog.FileName = $"MAC数据_{startDate.Value:yyyyMMdd}-{endDate.Value:yyyyMMdd}";
            
            if (saveDialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    StringBuilder csvContent = new StringBuilder();
                    
                    // 添加表头
                    DataTable dataTable = (DataTable)dataGridView.DataSource;
                    // The cast holds because query and search bind only DataTable objects. Header
                    // names are joined with commas and left unquoted.
                    string[] columnNames = dataTable.Columns.Cast<DataColumn>()
                        .Select(column => column.ColumnName)
                        .ToArray();
                    csvContent.AppendLine(string.Join(",", columnNames));
                    
                    // 添加数据行
                    foreach (DataRow row in dataTable.Rows)
                    {
                        // Every field is wrapped in quotes with inner quotes doubled, so a value
                        // a"b is written as "a""b". A database NULL becomes DBNull, whose ToString
                        // is empty, so it is written as "".
                        string[] fields = row.ItemArray.Select(field => 
                            $"\"{field.ToString().Replace("\"", "\"\"")}\"").ToArray();
                        csvContent.AppendLine(string.Join(",", fields));
                    }
                    
                    // Replaces any existing file at that path. Encoding.UTF8 writes a byte-order
                    // mark before the text.
                    File.WriteAllText(saveDialog.FileName, csvContent.ToString(), Encoding.UTF8);
                    MessageBox.Show("数据导出成功！", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"导出失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// The password is checked before the add dialog opens; a wrong or cancelled password
        /// simply returns.
        /// </summary>
        private void AddBtn_Click(object sender, EventArgs e)
        {
            if (!VerifyPassword())
                return;

            ShowAddDataForm();
        }

        /// <summary>
        /// The password is asked for before the selection check, so the dialog appears even when no
        /// row is selected.
        /// </summary>
        private void EditBtn_Click(object sender, EventArgs e)
        {
            if (!VerifyPassword())
                return;

            if (dataGridView.SelectedRows.Count == 0)
            {
                MessageBox.Show("请先选择要修改的数据行", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The grid allows only one selected row, so row 0 is the user's choice; the MAC cell
            // is the key that ShowEditDataForm loads by.
            string mac = dataGridView.SelectedRows[0].Cells["MAC"].Value.ToString();
            ShowEditDataForm(mac);
        }

        private void DeleteBtn_Click(object sender, EventArgs e)
        {
            if (!VerifyPassword())
                return;

            if (dataGridView.SelectedRows.Count == 0)
            {
                MessageBox.Show("请先选择要删除的数据行", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string mac = dataGridView.SelectedRows[0].Cells["MAC"].Value.ToString();
            // The record is deleted only after a Yes answer. DeleteData is async void, so this
            // handler returns before the delete finishes.
            if (MessageBox.Show($"确定要删除MAC地址为 {mac} 的记录吗？", "确认删除", 
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                DeleteData(mac);
            }
        }

        /// <summary>
        /// Shows a small modal dialog and returns true only when it closes through OK with text
        /// equal to ADMIN_PASSWORD. Closing it any other way returns false with no message.
        /// </summary>
        private bool VerifyPassword()
        {
            Form passwordForm = new Form
            {
                Text = "密码验证",
                Size = new System.Drawing.Size(300, 150),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            };

            Label passwordLabel = new Label
            {
                Text = "请输入管理员密码：",
                Location = new Point(20, 20),
                Size = new System.Drawing.Size(260, 20)
            };

            TextBox passwordBox = new TextBox
            {
                Location = new Point(20, 50),
                Size = new System.Drawing.Size(260, 25),
                PasswordChar = '*'
            };

            // Setting DialogResult on the button closes the modal form with OK when it is clicked;
            // AcceptButton below lets Enter do the same.
            Button okButton = new Button
            {
                Text = "确定",
                DialogResult = DialogResult.OK,
                Location = new Point(110, 85),
                Size = new System.Drawing.Size(80, 25)
            };

            passwordForm.Controls.Add(passwordLabel);
            passwordForm.Controls.Add(passwordBox);
            passwordForm.Controls.Add(okButton);
            passwordForm.AcceptButton = okButton;

            // The using block disposes the dialog after the result is read; passwordBox.Text is
            // read inside it, before disposal.
            using (passwordForm)
            {
                if (passwordForm.ShowDialog() == DialogResult.OK)
                {
                    if (passwordBox.Text == ADMIN_PASSWORD)
                        return true;
                    
                    MessageBox.Show("密码错误，无法执行操作！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                return false;
            }
        }

        /// <summary>
        /// Builds a modal entry form. Its Save handler checks and inserts the record itself and
        /// closes the form only on success, and an OK result triggers a refresh of the date-range
        /// grid.
        /// </summary>
        private void ShowAddDataForm()
        {
            Form addForm = new Form
            {
                Text = "添加MAC数据",
                Size = new System.Drawing.Size(500, 500),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            };

            Label macLabel = new Label { Text = "MAC地址：", Location = new Point(20, 20), Size = new System.Drawing.Size(100, 25) };
            TextBox macTextBox = new TextBox { Location = new Point(130, 20), Size = new System.Drawing.Size(320, 25) };

            Label timeLabel = new Label { Text = "记录时间：", Location = new Point(20, 60), Size = new System.Drawing.Size(100, 25) };
            DateTimePicker timePicker = new DateTimePicker { 
                Location = new Point(130, 60), 
                Size = new System.Drawing.Size(320, 25),
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "yyyy/MM/dd HH:mm:ss"
            };

            Label logLabel = new Label { Text = "原始日志：", Location = new Point(20, 100), Size = new System.Drawing.Size(100, 25) };
            TextBox logTextBox = new TextBox { Location = new Point(130, 100), Size = new System.Drawing.Size(320, 60), Multiline = true };

            Label bluetoothLabel = new Label { Text = "蓝牙名称：", Location = new Point(20, 170), Size = new System.Drawing.Size(100, 25) };
            TextBox bluetoothTextBox = new TextBox { Location = new Point(130, 170), Size = new System.Drawing.Size(320, 25) };

            Label programLabel = new Label { Text = "程序名称：", Location = new Point(20, 210), Size = new System.Drawing.Size(100, 25) };
            TextBox programTextBox = new TextBox { Location = new Point(130, 210), Size = new System.Drawing.Size(320, 25) };

            Label versionLabel = new Label { Text = "版本号：", Location = new Point(20, 250), Size = new System.Drawing.Size(100, 25) };
            TextBox versionTextBox = new TextBox { Location = new Point(130, 250), Size = new System.Drawing.Size(320, 25) };

            Label productLabel = new Label { Text = "产品名称：", Location = new Point(20, 290), Size = new System.Drawing.Size(100, 25) };
            TextBox productTextBox = new TextBox { Location = new Point(130, 290), Size = new System.Drawing.Size(320, 25) };

            Label operatorLabel = new Label { Text = "录入人员：", Location = new Point(20, 330), Size = new System.Drawing.Size(100, 25) };
            TextBox operatorTextBox = new TextBox { Location = new Point(130, 330), Size = new System.Drawing.Size(320, 25) };

            Button saveButton = new Button { Text = "保存", Location = new Point(150, 380), Size = new System.Drawing.Size(80, 30) };
            // Cancel carries DialogResult.Cancel, so it closes the form without saving; Save
            // carries none, so a failed save leaves the form open for correction.
            Button cancelButton = new Button { Text = "取消", Location = new Point(250, 380), Size = new System.Drawing.Size(80, 30), DialogResult = DialogResult.Cancel };

            addForm.Controls.AddRange(new Control[] {
                macLabel, macTextBox, timeLabel, timePicker, logLabel, logTextBox,
                bluetoothLabel, bluetoothTextBox, programLabel, programTextBox,
                versionLabel, versionTextBox, productLabel, productTextBox,
                operatorLabel, operatorTextBox, saveButton, cancelButton
            });

            saveButton.Click += async (s, e) =>
            {
                // A MAC that is empty or only whitespace is rejected before any connection opens;
                // otherwise the trimmed text is used for both the check and the insert.
                if (string.IsNullOrWhiteSpace(macTextBox.Text))
                {
                    MessageBox.Show("MAC地址不能为空！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                try
                {
                    using (MySqlConnection conn = new MySqlConnection(mysqlConnectionString))
                    {
                        await conn.OpenAsync();
                        
                        string checkSql = "SELECT COUNT(*) FROM MACDB WHERE MAC = @mac";
                        using (MySqlCommand checkCmd = new MySqlCommand(checkSql, conn))
                        {
                            checkCmd.Parameters.AddWithValue("@mac", macTextBox.Text.Trim());
                            // Counts rows with this MAC first, and refuses the insert when one
                            // already exists; the check and the insert run as two separate
                            // commands on one connection.
                            int exists = Convert.ToInt32(await checkCmd.ExecuteScalarAsync());
                            
                            if (exists > 0)
                            {
                                MessageBox.Show("MAC地址已存在！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return;
                            }
                        }

                        string insertSql = @"INSERT INTO MACDB(MAC, 记录时间, 原始日志, 蓝牙名称, 程序名称, 版本号, 产品名称, 录入人员) 
                                           VALUES(@mac, @time, @log, @bluetooth, @program, @version, @product, @operator)";
                        using (MySqlCommand cmd = new MySqlCommand(insertSql, conn))
                        {
                            cmd.Parameters.AddWithValue("@mac", macTextBox.Text.Trim());
                            // The time is stored as text. In a .NET custom format a '/' becomes
                            // the current culture's date separator, so the separator in the stored
                            // string follows the machine's culture; the date query accepts '/',
                            // '\' and '-'.
                            cmd.Parameters.AddWithValue("@time", timePicker.Value.ToString("yyyy/MM/dd HH:mm:ss"));
                            cmd.Parameters.AddWithValue("@log", logTextBox.Text);
                            cmd.Parameters.AddWithValue("@bluetooth", bluetoothTextBox.Text);
                            cmd.Parameters.AddWithValue("@program", programTextBox.Text);
                            cmd.Parameters.AddWithValue("@version", versionTextBox.Text);
                            cmd.Parameters.AddWithValue("@product", productTextBox.Text);
                            cmd.Parameters.AddWithValue("@operator", operatorTextBox.Text);

                            // One affected row means the insert succeeded. Setting DialogResult to
                            // OK before Close makes ShowDialog below return OK.
                            if (await cmd.ExecuteNonQueryAsync() > 0)
                            {
                                MessageBox.Show("数据添加成功！", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                addForm.DialogResult = DialogResult.OK;
                                addForm.Close();
                            }
                            else
                            {
                                MessageBox.Show("数据添加失败！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"添加数据失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            if (addForm.ShowDialog() == DialogResult.OK)
            {
                // Called without await, so this method returns while the refresh runs; QueryData
                // catches and shows its own errors.
                QueryData();
            }
        }

        /// <summary>
        /// Loads the record by MAC into a form that mirrors the add form, and shows the dialog only
        /// if the load succeeds. Its Save handler updates every column except MAC. Because the
        /// method is async void, the edit button's handler returns at the first await, before the
        /// dialog appears.
        /// </summary>
        private async void ShowEditDataForm(string mac)
        {
            Form editForm = new Form
            {
                Text = "修改MAC数据",
                Size = new System.Drawing.Size(500, 500),  // 与添加窗口大小一致
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            };

            // MAC地址行
            Label macLabel = new Label { Text = "MAC地址：", Location = new Point(20, 20), Size = new System.Drawing.Size(100, 25) };
            // The MAC box is read-only because its text is the WHERE key of the UPDATE below.
            TextBox macTextBox = new TextBox { Location = new Point(130, 20), Size = new System.Drawing.Size(320, 25), ReadOnly = true };

            // 记录时间行
            Label timeLabel = new Label { Text = "记录时间：", Location = new Point(20, 60), Size = new System.Drawing.Size(100, 25) };
            DateTimePicker timePicker = new DateTimePicker { 
                Location = new Point(130, 60), 
                Size = new System.Drawing.Size(320, 25),
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "yyyy/MM/dd HH:mm:ss"
            };

            // 原始日志行
            Label logLabel = new Label { Text = "原始日志：", Location = new Point(20, 100), Size = new System.Drawing.Size(100, 25) };
            TextBox logTextBox = new TextBox { Location = new Point(130, 100), Size = new System.Drawing.Size(320, 60), Multiline = true };

            // 蓝牙名称行
            Label bluetoothLabel = new Label { Text = "蓝牙名称：", Location = new Point(20, 170), Size = new System.Drawing.Size(100, 25) };
            TextBox bluetoothTextBox = new TextBox { Location = new Point(130, 170), Size = new System.Drawing.Size(320, 25) };

            // 程序名称行
            Label programLabel = new Label { Text = "程序名称：", Location = new Point(20, 210), Size = new System.Drawing.Size(100, 25) };
            TextBox programTextBox = new TextBox { Location = new Point(130, 210), Size = new System.Drawing.Size(320, 25) };

            // 版本号行
            Label versionLabel = new Label { Text = "版本号：", Location = new Point(20, 250), Size = new System.Drawing.Size(100, 25) };
            TextBox versionTextBox = new TextBox { Location = new Point(130, 250), Size = new System.Drawing.Size(320, 25) };

            // 产品名称行
            Label productLabel = new Label { Text = "产品名称：", Location = new Point(20, 290), Size = new System.Drawing.Size(100, 25) };
            TextBox productTextBox = new TextBox { Location = new Point(130, 290), Size = new System.Drawing.Size(320, 25) };

            // 录入人员行
            Label operatorLabel = new Label { Text = "录入人员：", Location = new Point(20, 330), Size = new System.Drawing.Size(100, 25) };
            TextBox operatorTextBox = new TextBox { Location = new Point(130, 330), Size = new System.Drawing.Size(320, 25) };

            // 按钮行
            Button saveButton = new Button { Text = "保存", Location = new Point(150, 380), Size = new System.Drawing.Size(80, 30) };
            Button cancelButton = new Button { Text = "取消", Location = new Point(250, 380), Size = new System.Drawing.Size(80, 30), DialogResult = DialogResult.Cancel };

            editForm.Controls.AddRange(new Control[] {
                macLabel, macTextBox, timeLabel, timePicker, logLabel, logTextBox,
                bluetoothLabel, bluetoothTextBox, programLabel, programTextBox,
                versionLabel, versionTextBox, productLabel, productTextBox,
                operatorLabel, operatorTextBox, saveButton, cancelButton
            });

            // 加载现有数据
            try
            {
                using (MySqlConnection conn = new MySqlConnection(mysqlConnectionString))
                {
                    await conn.OpenAsync();
                    // Only the first matching row is used; its named columns are copied into the
                    // boxes.
                    string sql = "SELECT * FROM MACDB WHERE MAC = @mac";
                    using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@mac", mac);
                        using (MySqlDataReader reader = (MySqlDataReader)await cmd.ExecuteReaderAsync())
                        {
                            if (await reader.ReadAsync())
                            {
                                macTextBox.Text = reader["MAC"].ToString();
                                // The stored text is parsed with the current culture; if parsing
                                // fails, the picker keeps the value it started with.
                                if (DateTime.TryParse(reader["记录时间"].ToString(), out DateTime timeValue))
                                {
                                    timePicker.Value = timeValue;
                                }
                                logTextBox.Text = reader["原始日志"].ToString();
                                bluetoothTextBox.Text = reader["蓝牙名称"].ToString();
                                programTextBox.Text = reader["程序名称"].ToString();
                                versionTextBox.Text = reader["版本号"].ToString();
                                productTextBox.Text = reader["产品名称"].ToString();
                                operatorTextBox.Text = reader["录入人员"].ToString();
                            }
                            else
                            {
                                MessageBox.Show("未找到指定的MAC记录！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                // The form has not been shown yet, so closing it and returning
                                // means the user sees only the error message.
                                editForm.Close();
                                return;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"加载数据失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                editForm.Close();
                return;
            }

            // The Save handler is attached only after a successful load, so it always starts from
            // the loaded values.
            saveButton.Click += async (s, e) =>
            {
                try
                {
                    using (MySqlConnection conn = new MySqlConnection(mysqlConnectionString))
                    {
                        await conn.OpenAsync();
                        string sql = @"UPDATE MACDB SET 
                                           记录时间 = @time, 
                                           原始日志 = @log, 
                                           蓝牙名称 = @bluetooth, 
                                           程序名称 = @program, 
                                           版本号 = @version, 
                                           产品名称 = @product, 
                                           录入人员 = @operator 
                                           WHERE MAC = @mac";
                        using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                        {
                            // The MAC comes from the read-only box, so it stays equal to the key
                            // the record was loaded with.
                            cmd.Parameters.AddWithValue("@mac", macTextBox.Text);
                            cmd.Parameters.AddWithValue("@time", timePicker.Value.ToString("yyyy/MM/dd HH:mm:ss"));
                            cmd.Parameters.AddWithValue("@log", logTextBox.Text);
                            cmd.Parameters.AddWithValue("@bluetooth", bluetoothTextBox.Text);
                            cmd.Parameters.AddWithValue("@program", programTextBox.Text);
                            cmd.Parameters.AddWithValue("@version", versionTextBox.Text);
                            cmd.Parameters.AddWithValue("@product", productTextBox.Text);
                            cmd.Parameters.AddWithValue("@operator", operatorTextBox.Text);

                            // A positive affected-row count closes the form with OK, which
                            // triggers the refresh below; otherwise the form stays open.
                            if (await cmd.ExecuteNonQueryAsync() > 0)
                            {
                                MessageBox.Show("数据修改成功！", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                editForm.DialogResult = DialogResult.OK;
                                editForm.Close();
                            }
                            else
                            {
                                MessageBox.Show("数据修改失败！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"修改数据失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            if (editForm.ShowDialog() == DialogResult.OK)
            {
                // As with add, the refresh runs without await and handles its own errors.
                QueryData();
            }
        }

        /// <summary>
        /// Deletes the single row with this MAC, then refreshes the grid by re-running the
        /// date-range query; all errors are shown in a message box rather than thrown.
        /// </summary>
        private async void DeleteData(string mac)
        {
            try
            {
                using (MySqlConnection conn = new MySqlConnection(mysqlConnectionString))
                {
                    await conn.OpenAsync();
                    string sql = "DELETE FROM MACDB WHERE MAC = @mac";
                    using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@mac", mac);
                        // Zero affected rows means no row with that MAC exists any more, for
                        // example when it was deleted elsewhere after the grid was loaded.
                        if (await cmd.ExecuteNonQueryAsync() > 0)
                        {
                            MessageBox.Show("数据删除成功！", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            // This refresh uses the date-range query, so a grid that showed search
                            // results switches back to the date view.
                            await QueryData(); // 刷新数据显示
                        }
                        else
                        {
                            MessageBox.Show("数据删除失败！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"删除数据失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Validates the keyword, sets the search button and progress bar to their busy state, then
        /// delegates to SearchByField. The button is restored once the search completes or fails,
        /// because SearchByField catches its own exceptions.
        /// </summary>
        private async void SearchBtn_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(searchKeywordBox.Text))
            {
                MessageBox.Show("请输入搜索关键字！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // 获取搜索字段
            string fieldName = searchFieldComboBox.SelectedItem.ToString();
            
            // 更新按钮状态
            searchBtn.Enabled = false;
            // The busy text set here is quickly overwritten by the dot animation that
            // SearchByField starts.
            searchBtn.Text = "搜索中...";
            progressBar.Value = 0;
            progressBar.Visible = true;
            statusLabel.Text = "正在搜索数据...";
            
            // 调用通用搜索方法
            await SearchByField(fieldName, searchKeywordBox.Text.Trim());
            
            // 恢复按钮状态
            searchBtn.Enabled = true;
            // Runs after both success and failure, since SearchByField never throws to this
            // caller.
            searchBtn.Text = "搜索";
        }

        /// <summary>
        /// Runs a contains-match search on one column and binds the result to the grid, using the
        /// same shared timer and simulated progress as QueryData. It differs in that it never
        /// touches the search button's enabled state and reports an empty result in a message box.
        /// </summary>
        private async Task SearchByField(string fieldName, string keyword)
        {
            try
            {
                // 启动进度条动画计时器
                if (progressTimer != null)
                {
                    progressTimer.Stop();
                    progressTimer.Dispose();
                }
                
                progressTimer = new Timer();
                int dots = 0;
                progressTimer.Interval = 300; // 300毫秒刷新一次
                progressTimer.Tick += (s, e) =>
                {
                    // 更新按钮文本动画效果
                    dots = (dots + 1) % 4;
                    searchBtn.Text = "搜索中" + new string('.', dots);
                    
                    if (progressBar.Value < 90)
                    {
                        progressBar.Value += 1;
                    }
                    
                    statusLabel.Text = $"正在搜索数据...{progressBar.Value}%";
                };
                progressTimer.Start();
                
                // 映射前端显示的字段名到数据库实际字段名
                string dbFieldName;
                // Maps the combo box text to a column. Only 'MAC地址' differs from its column name,
                // and any unknown text falls back to MAC, so the backticked name spliced into the
                // SQL is always one of six fixed strings.
                switch (fieldName)
                {
                    case "MAC地址":
                        dbFieldName = "MAC";
                        break;
                    case "蓝牙名称":
                        dbFieldName = "蓝牙名称";
                        break;
                    case "程序名称":
                        dbFieldName = "程序名称";
                        break;
                    case "版本号":
                        dbFieldName = "版本号";
                        break;
                    case "产品名称":
                        dbFieldName = "产品名称";
                        break;
                    case "录入人员":
                        dbFieldName = "录入人员";
                        break;
                    default:
                        dbFieldName = "MAC";
                        break;
                }
                
                using (MySqlConnection conn = new MySqlConnection(mysqlConnectionString))
                {
                    await conn.OpenAsync();
                    
                    // 构建模糊查询SQL
                    MySqlCommand cmd = new MySqlCommand(
                        @"SELECT MAC, 记录时间, 原始日志, 蓝牙名称, 程序名称, 版本号, 产品名称, 录入人员 
                              FROM MACDB 
                              WHERE `" + dbFieldName + "` LIKE @keyword " + 
                              "ORDER BY STR_TO_DATE(REPLACE(REPLACE(记录时间, '/', '-'), '\\\\', '-'), '%Y-%m-%d %H:%i:%s') DESC", 
                        conn);
                    
                    // The keyword is wrapped in % so it matches anywhere in the column; a % or _
                    // typed by the user also acts as a LIKE wildcard. In the ORDER BY, the regular
                    // string's four backslashes reach MySQL as a '\\' literal, the same single
                    // backslash that QueryData's verbatim string produces.
                    cmd.Parameters.AddWithValue("@keyword", $"%{keyword}%");
                    // Uses the same 120-second command limit as the date query.
                    cmd.CommandTimeout = 120;
                    
                    // 使用适配器填充DataTable
                    MySqlDataAdapter adapter = new MySqlDataAdapter(cmd);
                    DataTable dataTable = new DataTable();
                    
                    // 在线程池中执行数据库操作，避免阻塞UI线程
                    await Task.Run(() => adapter.Fill(dataTable));
                    
                    // 进度条动画停止
                    // A query and a search may run together; the first to finish has already
                    // stopped the shared timer and set it to null.
                    progressTimer?.Stop();
                    progressTimer?.Dispose();
                    progressTimer = null;
                    // The shared timer was stopped just above, so no tick can move the bar off 100
                    // after this point.
                    progressBar.Value = 100;
                    
                    // 设置数据源
                    dataGridView.DataSource = dataTable;
                    
                    // 总记录数
                    int totalCount = dataTable.Rows.Count;
                    // Puts the field, keyword and count in the title, replacing any count left
                    // there by QueryData.
                    this.Text = $"搜索结果 (字段: {fieldName}, 关键字: {keyword}, 共 {totalCount} 条记录)";
                    statusLabel.Text = $"搜索完成，共 {totalCount} 条记录";
                    
                    // 延迟1秒后隐藏进度条，让用户能看到100%的状态
                    await Task.Delay(1000);
                    progressBar.Visible = false;
                    
                    // The no-results message appears only after the bar is hidden, so it never
                    // overlaps the 100% state.
                    if (totalCount == 0)
                    {
                        MessageBox.Show($"未找到{fieldName}包含 '{keyword}' 的记录", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                // 停止进度条动画
                if (progressTimer != null)
                {
                    // Unlike QueryData's catch, this one leaves the search button alone;
                    // SearchBtn_Click restores it once this method returns.
                    progressTimer.Stop();
                    progressTimer.Dispose();
                    progressTimer = null;
                }
                
                progressBar.Visible = false;
                statusLabel.Text = "搜索失败";
                MessageBox.Show($"搜索失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// Runs a MAC search with SearchByField; unlike SearchBtn_Click, it does not reset the
        /// progress bar or disable the search button.
        /// </summary>
        private async Task SearchMacAddress(string macKeyword)
        {
            // 重定向到通用搜索方法
            await SearchByField("MAC地址", macKeyword);
        }

        /// <summary>
        /// Makes Enter in the keyword box act like the search button.
        /// </summary>
        private void SearchKeywordBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Suppressing the key press stops the text box from also handling Enter, such as
                // the system beep for a single-line box.
                e.SuppressKeyPress = true;
                // SearchBtn_Click is async void, so this handler returns at its first await while
                // the search continues.
                SearchBtn_Click(sender, e);
            }
        }

        // 批量删除按钮点击事件
        private void BatchDeleteBtn_Click(object sender, EventArgs e)
        {
            // The password is checked once, before the batch dialog opens; the delete inside the
            // dialog does not ask again.
            if (!VerifyPassword())
                return;
            
            ShowBatchDeleteDialog();
        }
        
        // 显示批量删除对话框
        private void ShowBatchDeleteDialog()
        {
            // A resizable modal window with three steps: enter an operator name, preview matching
            // rows, then confirm the delete. Its delete button stays disabled until a preview
            // returns rows.
            Form batchDeleteForm = new Form
            {
                Text = "批量删除MAC地址",
                Size = new System.Drawing.Size(800, 600),
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.Sizable,
                MinimizeBox = true,
                MaximizeBox = true,
                WindowState = FormWindowState.Normal
            };
            
            // 使用表格布局管理控件
            TableLayoutPanel mainPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 4,
                ColumnCount = 1
            };
            
            mainPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40)); // 标签行
            mainPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40)); // 输入框和按钮行
            mainPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // 数据表格占满剩余空间
            mainPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 50)); // 删除按钮和计数行
            
            // 第一行：标签
            Label label = new Label
            {
                Text = "请输入要删除的录入人员名称：",
                Dock = DockStyle.Fill,
                AutoSize = true
            };
            
            // 第二行：输入框和预览按钮
            TableLayoutPanel inputRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2
            };
            
            inputRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 80)); // 输入框占80%
            inputRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20)); // 按钮占20%
            
            // Holds the operator name; it is read only when Preview is clicked, never when
            // deleting.
            TextBox operatorTextBox = new TextBox
            {
                Dock = DockStyle.Fill
            };
            
            Button previewButton = new Button
            {
                Text = "预览",
                Dock = DockStyle.Fill
            };
            
            inputRow.Controls.Add(operatorTextBox, 0, 0);
            inputRow.Controls.Add(previewButton, 1, 0);
            
            // 数据预览区域
            DataGridView previewGridView = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                Visible = false
            };
            
            // 第四行：删除按钮和计数标签
            TableLayoutPanel actionRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2
            };
            
            actionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 80)); // 计数占80%
            actionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20)); // 按钮占20%
            
            Label countLabel = new Label
            {
                Text = "",
                Dock = DockStyle.Fill,
                ForeColor = Color.Red
            };
            countLabel.Font = new Font(countLabel.Font, FontStyle.Bold);
            countLabel.TextAlign = ContentAlignment.MiddleLeft;
            
            // Stays disabled until a preview fills the grid, which guarantees that both Tags the
            // delete handler reads have been set.
            Button deleteButton = new Button
            {
                Text = "删除",
                Dock = DockStyle.Fill,
                Enabled = false
            };
            
            actionRow.Controls.Add(countLabel, 0, 0);
            actionRow.Controls.Add(deleteButton, 1, 0);
            
            // 将所有表格添加到表单上
            mainPanel.Controls.Add(label, 0, 0);
            mainPanel.Controls.Add(inputRow, 0, 1);
            mainPanel.Controls.Add(previewGridView, 0, 2);
            mainPanel.Controls.Add(actionRow, 0, 3);
            
            batchDeleteForm.Controls.Add(mainPanel);
            
            // 预览按钮点击事件
            previewButton.Click += async (sender, e) =>
            {
                // The name is trimmed, and an empty result is rejected before any query runs.
                string operatorName = operatorTextBox.Text.Trim();
                if (string.IsNullOrEmpty(operatorName))
                {
                    MessageBox.Show("请输入录入人员名称", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                
                await PreviewDeleteData(operatorName, previewGridView, countLabel);
                // Both the button and the grid follow the preview's row count. After a failed
                // preview, the grid and both Tags keep the previous preview's values.
                deleteButton.Enabled = previewGridView.Rows.Count > 0;
                previewGridView.Visible = previewGridView.Rows.Count > 0;
            };
            
            // 删除按钮点击事件
            deleteButton.Click += async (sender, e) =>
            {
                // The previewed operator and count, not the text box that may have been edited
                // since, nor the preview's row count that stops at 1000.
                string operatorName = (string)previewGridView.Tag;
                // Unboxes the int that PreviewDeleteData stored. That Tag is set whenever a
                // preview fills the grid, and the button is enabled only in that case.
                int count = (int)countLabel.Tag;
                
                if (MessageBox.Show($"确定要删除所有由 {operatorName} 录入的 {count} 条MAC地址记录吗？\n此操作不可恢复！", 
                    "确认批量删除", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    // Deletes by the previewed name. The number actually deleted is reported
                    // separately and can differ from the confirmed count if rows changed since the
                    // preview.
                    await BatchDeleteByOperator(operatorName);
                    // The dialog closes after the delete whatever its outcome; failures have
                    // already been shown by BatchDeleteByOperator.
                    batchDeleteForm.Close();
                }
            };
            
            // Modal: this method returns only after the dialog closes.
            batchDeleteForm.ShowDialog();
        }
        
        // 预览将要删除的数据
        private async Task PreviewDeleteData(string operatorName, DataGridView previewGrid, Label countLabel)
        {
            // Fills the preview grid with up to 1000 rows for the operator, counts all matching
            // rows, and stores the name and total in the Tags that the delete handler reads. On
            // any error it shows a message and leaves the grid and Tags unchanged.
            try
            {
                using (MySqlConnection conn = new MySqlConnection(mysqlConnectionString))
                {
                    await conn.OpenAsync();
                    
                    // 查询将要删除的记录
                    MySqlCommand cmd = new MySqlCommand(
                        @"SELECT MAC, 记录时间, 原始日志, 蓝牙名称, 程序名称, 版本号, 产品名称 
                                    FROM MACDB 
                                    WHERE 录入人员 = @operator 
                                    LIMIT 1000", conn);
                    
                    // The match is on the whole 录入人员 value, so a partial name finds nothing. The
                    // LIMIT keeps the preview to at most 1000 rows.
                    cmd.Parameters.AddWithValue("@operator", operatorName);
                    
                    // 使用适配器填充DataTable
                    MySqlDataAdapter adapter = new MySqlDataAdapter(cmd);
                    DataTable dataTable = new DataTable();
                    
                    // 在线程池中执行数据库操作，避免阻塞UI线程
                    await Task.Run(() => adapter.Fill(dataTable));
                    
                    // 获取总记录数
                    MySqlCommand countCmd = new MySqlCommand(
                        "SELECT COUNT(*) FROM MACDB WHERE 录入人员 = @operator", conn);
                    countCmd.Parameters.AddWithValue("@operator", operatorName);
                    // A separate count gives the true total. For example, 2500 matches show 1000
                    // rows in the grid while the label and Tag say 2500. This runs after Fill
                    // finishes, on the same open connection.
                    int totalCount = Convert.ToInt32(await countCmd.ExecuteScalarAsync());
                    
                    // 设置数据源
                    previewGrid.DataSource = dataTable;
                    // The exact name and total used for this preview are kept, so the delete acts
                    // on what was shown, not on later edits to the text box.
                    previewGrid.Tag = operatorName;
                    countLabel.Tag = totalCount;
                    
                    // 显示将要删除的记录数
                    if (totalCount > 0)
                    {
                        // The suffix appears only when the total exceeds the 1000-row LIMIT, that
                        // is, only when the grid shows fewer rows than will be deleted.
                        countLabel.Text = $"将删除 {totalCount} 条记录" + (totalCount > 1000 ? "（仅显示前1000条）" : "");
                    }
                    else
                    {
                        countLabel.Text = "未找到匹配的记录";
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"预览数据失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        // 按录入人员批量删除
        private async Task BatchDeleteByOperator(string operatorName)
        {
            // Deletes every row whose 录入人员 equals the name, in one statement, and refreshes the
            // main grid only when at least one row was removed.
            try
            {
                using (MySqlConnection conn = new MySqlConnection(mysqlConnectionString))
                {
                    await conn.OpenAsync();
                    
                    // 执行删除操作
                    MySqlCommand cmd = new MySqlCommand(
                        "DELETE FROM MACDB WHERE 录入人员 = @operator", conn);
                    cmd.Parameters.AddWithValue("@operator", operatorName);
                    
                    // ExecuteNonQueryAsync returns the number of rows removed; that number, not
                    // the preview count, is reported.
                    int deletedCount = await cmd.ExecuteNonQueryAsync();
                    
                    if (deletedCount > 0)
                    {
                        MessageBox.Show($"成功删除 {deletedCount} 条由 {operatorName} 录入的MAC地址记录", 
                                      "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        // Awaiting the refresh means the batch dialog closes only after the main
                        // grid has reloaded its date-range rows.
                        await QueryData(); // 刷新数据视图
                    }
                    else
                    {
                        // Zero rows means nothing matched the name at delete time, for example
                        // when those rows were already removed after the preview.
                        MessageBox.Show("删除操作未能完成", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"批量删除失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
