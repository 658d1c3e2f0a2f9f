using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace WindowsFormsApp1
{
    public class Form1 : Form
    {
        private readonly Action<int, string> progress;
        private readonly Action startupCompleted;
        private readonly string mysqlConnectionString = DatabaseConfig.GetMySQLConnectionString();
        private bool startupStarted;

        // 本次录入的项目信息
        private string productName = "";
        private string programName = "";
        private string versionNumber = "";
        private string operatorName = "";

        private TextBox macTextBox;
        private TextBox bluetoothTextBox;
        private TextBox logTextBox;
        private Button saveBtn;
        private Label projectLabel;
        private Label countLabel;
        private Label statusLabel;
        private PictureBox qrPictureBox;
        private DateTimePicker startDate;
        private DateTimePicker endDate;

        // 字段及其类型，用于补齐旧表缺少的列
        private static readonly string[,] ColumnTypes =
        {
            { DatabaseConfig.Fields.MAC, DatabaseConfig.FieldTypes.MAC_TYPE },
            { DatabaseConfig.Fields.RECORD_TIME, DatabaseConfig.FieldTypes.TIME_TYPE },
            { DatabaseConfig.Fields.ORIGINAL_LOG, DatabaseConfig.FieldTypes.LOG_TYPE },
            { DatabaseConfig.Fields.BLUETOOTH_NAME, DatabaseConfig.FieldTypes.NAME_TYPE },
            { DatabaseConfig.Fields.PROGRAM_NAME, DatabaseConfig.FieldTypes.NAME_TYPE },
            { DatabaseConfig.Fields.VERSION, DatabaseConfig.FieldTypes.VERSION_TYPE },
            { DatabaseConfig.Fields.PRODUCT_NAME, DatabaseConfig.FieldTypes.NAME_TYPE },
            { DatabaseConfig.Fields.OPERATOR, DatabaseConfig.FieldTypes.OPERATOR_TYPE }
        };

        public Form1(Action<int, string> progress, Action startupCompleted)
        {
            this.progress = progress;
            this.startupCompleted = startupCompleted;
            InitializeComponent();
            // Under Mono, Load fires again when Opacity and ShowInTaskbar change, so startup runs from Shown.
            this.Shown += Form1_Shown;
        }

        private void InitializeComponent()
        {
            // 窗体设置
            this.Text = "MAC数据录入";
            this.Size = new Size(720, 460);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Font = new Font("微软雅黑", 9F);

            projectLabel = new Label { Location = new Point(20, 15), Size = new Size(560, 25) };
            Button projectBtn = new Button { Text = "项目设置", Location = new Point(590, 10), Size = new Size(100, 30) };
            projectBtn.Click += (s, e) => ShowProjectDialog();

            Label macLabel = new Label { Text = "MAC地址：", Location = new Point(20, 55), Size = new Size(100, 25) };
            macTextBox = new TextBox { Location = new Point(120, 55), Size = new Size(300, 25) };

            Label bluetoothLabel = new Label { Text = "蓝牙名称：", Location = new Point(20, 95), Size = new Size(100, 25) };
            bluetoothTextBox = new TextBox { Location = new Point(120, 95), Size = new Size(300, 25) };

            Label logLabel = new Label { Text = "原始日志：", Location = new Point(20, 135), Size = new Size(100, 25) };
            logTextBox = new TextBox { Location = new Point(120, 135), Size = new Size(300, 120), Multiline = true, ScrollBars = ScrollBars.Vertical };

            saveBtn = new Button { Text = "保存", Location = new Point(120, 270), Size = new Size(80, 30) };
            saveBtn.Click += SaveBtn_Click;
            this.AcceptButton = saveBtn;

            Button queryBtn = new Button { Text = "高级查询", Location = new Point(220, 270), Size = new Size(100, 30) };
            queryBtn.Click += (s, e) => new AdvancedQueryForm(mysqlConnectionString).Show();

            qrPictureBox = new PictureBox { Location = new Point(450, 55), Size = new Size(240, 240), SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle };

            // 数据分析的日期范围
            Label startLabel = new Label { Text = "开始日期：", Location = new Point(20, 320), Size = new Size(80, 25) };
            startDate = new DateTimePicker { Location = new Point(100, 320), Size = new Size(130, 25), Format = DateTimePickerFormat.Short };
            Label endLabel = new Label { Text = "结束日期：", Location = new Point(250, 320), Size = new Size(80, 25) };
            endDate = new DateTimePicker { Location = new Point(330, 320), Size = new Size(130, 25), Format = DateTimePickerFormat.Short };
            Button analysisBtn = new Button { Text = "数据分析", Location = new Point(480, 315), Size = new Size(100, 30) };
            analysisBtn.Click += (s, e) => new DataAnalysisForm(mysqlConnectionString,
                startDate.Value.Date, endDate.Value.Date.AddDays(1).AddSeconds(-1)).Show();

            countLabel = new Label { Location = new Point(20, 370), Size = new Size(200, 25) };
            statusLabel = new Label { Text = "准备就绪", Location = new Point(230, 370), Size = new Size(460, 45) };

            this.Controls.AddRange(new Control[] {
                projectLabel, projectBtn, macLabel, macTextBox, bluetoothLabel, bluetoothTextBox,
                logLabel, logTextBox, saveBtn, queryBtn, qrPictureBox,
                startLabel, startDate, endLabel, endDate, analysisBtn, countLabel, statusLabel
            });
            UpdateProjectLabel();
        }

        private async void Form1_Shown(object sender, EventArgs e)
        {
            if (startupStarted)
                return;
            startupStarted = true;

            try
            {
                using (MySqlConnection conn = new MySqlConnection(mysqlConnectionString))
                {
                    progress?.Invoke(30, "正在连接数据库...");
                    await conn.OpenAsync();

                    progress?.Invoke(50, "正在检查数据表...");
                    using (MySqlCommand cmd = new MySqlCommand(DatabaseConfig.GetCheckTableSQL(), conn))
                    {
                        if (Convert.ToInt32(await cmd.ExecuteScalarAsync()) == 0)
                        {
                            cmd.CommandText = DatabaseConfig.GetCreateTableSQL();
                            await cmd.ExecuteNonQueryAsync();
                        }
                    }

                    progress?.Invoke(70, "正在检查数据字段...");
                    for (int i = 0; i < ColumnTypes.GetLength(0); i++)
                    {
                        using (MySqlCommand cmd = new MySqlCommand(DatabaseConfig.GetCheckColumnSQL(), conn))
                        {
                            cmd.Parameters.AddWithValue("@columnName", ColumnTypes[i, 0]);
                            if (Convert.ToInt32(await cmd.ExecuteScalarAsync()) == 0)
                            {
                                cmd.CommandText = $"ALTER TABLE {DatabaseConfig.TABLE_NAME} ADD COLUMN `{ColumnTypes[i, 0]}` {ColumnTypes[i, 1]} NOT NULL DEFAULT ''";
                                await cmd.ExecuteNonQueryAsync();
                            }
                        }
                    }

                    progress?.Invoke(90, "正在统计记录数...");
                    await RefreshCount(conn);
                    statusLabel.Text = "数据库连接成功";
                }
            }
            catch (Exception ex)
            {
                statusLabel.Text = "数据库连接失败：" + ex.Message;
            }
            finally
            {
                startupCompleted?.Invoke();
            }
        }

        private async Task RefreshCount(MySqlConnection conn)
        {
            using (MySqlCommand cmd = new MySqlCommand(DatabaseConfig.GetCountSQL(), conn))
            {
                countLabel.Text = $"记录总数：{await cmd.ExecuteScalarAsync()}";
            }
        }

        public void ShowInitialProjectDialogIfNeeded()
        {
            if (string.IsNullOrEmpty(productName))
            {
                ShowProjectDialog();
            }
        }

        private void ShowProjectDialog()
        {
            Form projectForm = new Form
            {
                Text = "项目设置",
                Size = new Size(400, 260),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            };

            Label productLabel = new Label { Text = "产品名称：", Location = new Point(20, 20), Size = new Size(100, 25) };
            TextBox productTextBox = new TextBox { Text = productName, Location = new Point(120, 20), Size = new Size(240, 25) };
            Label programLabel = new Label { Text = "程序名称：", Location = new Point(20, 55), Size = new Size(100, 25) };
            TextBox programTextBox = new TextBox { Text = programName, Location = new Point(120, 55), Size = new Size(240, 25) };
            Label versionLabel = new Label { Text = "版本号：", Location = new Point(20, 90), Size = new Size(100, 25) };
            TextBox versionTextBox = new TextBox { Text = versionNumber, Location = new Point(120, 90), Size = new Size(240, 25) };
            Label operatorLabel = new Label { Text = "录入人员：", Location = new Point(20, 125), Size = new Size(100, 25) };
            TextBox operatorTextBox = new TextBox { Text = operatorName, Location = new Point(120, 125), Size = new Size(240, 25) };

            Button okButton = new Button
            {
                Text = "确定",
                DialogResult = DialogResult.OK,
                Location = new Point(150, 170),
                Size = new Size(80, 30)
            };

            projectForm.Controls.AddRange(new Control[] {
                productLabel, productTextBox, programLabel, programTextBox,
                versionLabel, versionTextBox, operatorLabel, operatorTextBox, okButton
            });
            projectForm.AcceptButton = okButton;

            using (projectForm)
            {
                if (projectForm.ShowDialog() == DialogResult.OK)
                {
                    productName = productTextBox.Text.Trim();
                    programName = programTextBox.Text.Trim();
                    versionNumber = versionTextBox.Text.Trim();
                    operatorName = operatorTextBox.Text.Trim();
                    UpdateProjectLabel();
                }
            }
        }

        private void UpdateProjectLabel()
        {
            projectLabel.Text = $"产品：{productName}  程序：{programName}  版本：{versionNumber}  录入人员：{operatorName}";
        }

        private async void SaveBtn_Click(object sender, EventArgs e)
        {
            string mac = macTextBox.Text.Trim();
            if (string.IsNullOrEmpty(mac))
            {
                MessageBox.Show("MAC地址不能为空！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            saveBtn.Enabled = false;
            try
            {
                using (MySqlConnection conn = new MySqlConnection(mysqlConnectionString))
                {
                    await conn.OpenAsync();

                    using (MySqlCommand checkCmd = new MySqlCommand(DatabaseConfig.GetCheckDuplicateSQL(), conn))
                    {
                        checkCmd.Parameters.AddWithValue("@mac", mac);
                        if (Convert.ToInt32(await checkCmd.ExecuteScalarAsync()) > 0)
                        {
                            if (MessageBox.Show($"MAC地址 {mac} 已存在，是否覆盖？", "MAC地址重复",
                                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                            {
                                statusLabel.Text = $"已保留原有记录：{mac}";
                                return;
                            }

                            checkCmd.CommandText = DatabaseConfig.GetDeleteSQL();
                            await checkCmd.ExecuteNonQueryAsync();
                        }
                    }

                    using (MySqlCommand cmd = new MySqlCommand(DatabaseConfig.GetInsertSQL(), conn))
                    {
                        cmd.Parameters.AddWithValue("@mac", mac);
                        cmd.Parameters.AddWithValue("@time", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                        cmd.Parameters.AddWithValue("@log", logTextBox.Text);
                        cmd.Parameters.AddWithValue("@bluetooth", bluetoothTextBox.Text);
                        cmd.Parameters.AddWithValue("@program", programName);
                        cmd.Parameters.AddWithValue("@version", versionNumber);
                        cmd.Parameters.AddWithValue("@product", productName);
                        cmd.Parameters.AddWithValue("@operator", operatorName);
                        await cmd.ExecuteNonQueryAsync();
                    }

                    await RefreshCount(conn);
                }

                qrPictureBox.Image?.Dispose();
                qrPictureBox.Image = Encoder.code(mac, -1, 10, null, 0, 0, true);
                statusLabel.Text = $"保存成功：{mac}";
                macTextBox.Clear();
                macTextBox.Focus();
            }
            catch (Exception ex)
            {
                statusLabel.Text = "保存失败：" + ex.Message;
                MessageBox.Show($"保存失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                saveBtn.Enabled = true;
            }
        }
    }
}
