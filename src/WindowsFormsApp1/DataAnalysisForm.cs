/*
 * Shows a tabbed window of pie charts that break down the MACDB records whose record time falls
 * between a start and an end date. The constructor stores the connection string and range, builds
 * five tab pages that each hold one styled pie chart, then fills them. Four tabs count rows per
 * value of the column whose name matches the tab, and the date tab groups by year, month or day
 * depending on how long the range is. Both loaders read counts into a temporary list over a new
 * MySQL connection, then add slices coloured from a fixed palette and set a title with the grand
 * total. When nothing matched they show a grey placeholder slice. Errors are shown in message
 * boxes rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using MySql.Data.MySqlClient;

namespace WindowsFormsApp1
{
    public class DataAnalysisForm : Form
    {
        private Chart pieChart;
        private TabControl tabControl;
        /// <summary>
        /// Set once in the constructor and read by both loaders on every query.
        /// </summary>
        private string mysqlConnectionString;
        private DateTime startDate;
        private DateTime endDate;

        /// <summary>
        /// Fields are assigned before InitializeComponents and LoadData because the loaders read
        /// the connection string and date range. LoadData also needs the charts that
        /// InitializeComponents creates, so the two calls must stay in this order.
        /// </summary>
        public DataAnalysisForm(string mysqlConnStr, DateTime startDate, DateTime endDate)
        {
            mysqlConnectionString = mysqlConnStr;
            this.startDate = startDate;
            this.endDate = endDate;
            this.Text = "数据分析";
            this.Size = new Size(900, 600);
            this.StartPosition = FormStartPosition.CenterParent;

            InitializeComponents();
            LoadData();
        }

        /// <summary>
        /// Tab order matters: LoadData addresses the pages by index 0 to 4, so adding or reordering
        /// tabs here must be matched there. Each page gets exactly one Chart as Controls[0], which
        /// the loaders cast back.
        /// </summary>
        private void InitializeComponents()
        {
            tabControl = new TabControl();
            tabControl.Dock = DockStyle.Fill;

            // 创建各个分析页面
            tabControl.TabPages.Add("产品名称");
            tabControl.TabPages.Add("录入人员");
            tabControl.TabPages.Add("录入日期");
            tabControl.TabPages.Add("版本号");
            tabControl.TabPages.Add("程序名称");

            // 为每个标签页创建并添加图表
            foreach (TabPage page in tabControl.TabPages)
            {
                var chart = new Chart();
                chart.Dock = DockStyle.Fill;

                // 设置图表背景
                chart.BackColor = Color.WhiteSmoke;
                chart.BorderlineColor = Color.LightGray;
                chart.BorderlineDashStyle = ChartDashStyle.Solid;
                chart.BorderlineWidth = 1;
                chart.AntiAliasing = AntiAliasingStyles.All;
                chart.TextAntiAliasingQuality = TextAntiAliasingQuality.High;

                // 创建图表区域
                var chartArea = new ChartArea();
                chartArea.BackColor = Color.White;
                chartArea.BackSecondaryColor = Color.FromArgb(240, 240, 240);
                chartArea.BackGradientStyle = GradientStyle.DiagonalLeft;
                chartArea.BorderColor = Color.LightGray;
                chartArea.BorderWidth = 1;
                chartArea.ShadowColor = Color.FromArgb(30, 0, 0, 0);
                chartArea.ShadowOffset = 3;
                chart.ChartAreas.Add(chartArea);

                // 添加图例
                var legend = new Legend();
                legend.BackColor = Color.FromArgb(240, 240, 240);
                legend.BorderColor = Color.LightGray;
                legend.BorderWidth = 1;
                legend.ShadowColor = Color.FromArgb(30, 0, 0, 0);
                legend.ShadowOffset = 2;
                legend.Font = new Font("微软雅黑", 9F);
                legend.Docking = Docking.Right;
                legend.IsTextAutoFit = true;
                legend.MaximumAutoSize = 40;
                chart.Legends.Add(legend);

                // 添加饼图系列
                var series = new Series();
                series.ChartType = SeriesChartType.Pie;
                series.Legend = "Legend1";
                series.ChartArea = "ChartArea1";
                series["PieLabelStyle"] = "Outside"; // 标签显示在外部
                series["PieLineColor"] = "Black"; // 指示线颜色
                series["PieDrawingStyle"] = "SoftEdge"; // 柔和的绘制样式
                series["DoughnutRadius"] = "60"; // 环形图半径
                series.BorderWidth = 1;
                series.BorderColor = Color.White;
                series.Font = new Font("微软雅黑", 9F, FontStyle.Bold);
                series.Label = "#PERCENT{P1}"; // 显示百分比
                series.LabelForeColor = Color.Black;
                series.LabelBackColor = Color.FromArgb(200, 255, 255, 255); // 半透明白色背景
                series.LabelBorderColor = Color.Gray;
                series.LabelBorderWidth = 1;
                // The loaders set LegendText on every point to "category (count)", and that
                // per-point text is shown in place of this series-level pattern.
                series.LegendText = "#VALX (#PERCENT{P1})"; // 图例文本格式
                chart.Series.Add(series);

                page.Controls.Add(chart);
            }

            this.Controls.Add(tabControl);
        }

        /// <summary>
        /// The indices must line up with the tab order built in InitializeComponents. The third tab
        /// uses the date loader because it groups by a formatted time rather than by a column. Each
        /// call catches its own errors, so one failing tab does not stop the others from loading.
        /// </summary>
        private void LoadData()
        {
            // 加载各个分析页面的数据
            LoadPieChartData(0, "产品名称");
            LoadPieChartData(1, "录入人员");
            LoadDatePieChartData(2);
            LoadPieChartData(3, "版本号");
            LoadPieChartData(4, "程序名称");
        }

        /// <summary>
        /// Fills the pie on one tab with row counts per distinct value of fieldName. fieldName is
        /// written into the SQL text as a column name, so it has to be one of the MACDB column
        /// names, while the dates are bound as parameters.
        /// </summary>
        private void LoadPieChartData(int tabIndex, string fieldName)
        {
            try
            {
                // An index outside the five tabs is reported and the method returns without
                // touching any chart.
                if (tabIndex < 0 || tabIndex >= tabControl.TabPages.Count)
                {
                    MessageBox.Show($"标签页索引 {tabIndex} 超出范围", "错误", 
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                var tabPage = tabControl.TabPages[tabIndex];
                if (tabPage.Controls.Count == 0)
                {
                    MessageBox.Show($"标签页 {tabPage.Text} 中没有控件", "错误", 
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                var chart = (Chart)tabPage.Controls[0];
                var series = chart.Series[0];
                // Clearing before the query means a failed load leaves an empty chart rather than
                // slices from an earlier load.
                series.Points.Clear();

                // 从数据库加载数据
                int total = 0;
                // Rows are buffered and plotted only after the connection is closed, so an
                // exception while reading adds no partial set of slices.
                var tempPoints = new List<Tuple<string, int>>();
                
                using (var conn = new MySqlConnection(mysqlConnectionString))
                {
                    conn.Open();
                    // 记录时间 is stored as text, so it is parsed with a pattern that allows month and
                    // day without leading zeros before the inclusive BETWEEN. Text that does not
                    // match parses to NULL and fails the range test. Empty strings are excluded
                    // because the table defaults its text columns to ''. The largest groups come
                    // first.
                    string sql = $@"SELECT 
                                    {fieldName}, 
                                    COUNT(*) as count 
                                FROM MACDB 
                                WHERE 记录时间 IS NOT NULL 
                                AND 记录时间 != '' 
                                AND STR_TO_DATE(记录时间, '%Y/%c/%e %H:%i:%s') BETWEEN @startDate AND @endDate 
                                AND {fieldName} IS NOT NULL 
                                AND {fieldName} != '' 
                                GROUP BY {fieldName} 
                                ORDER BY count DESC";

                    using (var cmd = new MySqlCommand(sql, conn))
                    {
                        // The bounds are sent as "yyyy-MM-dd HH:mm:ss" strings and compared with
                        // the parsed DATETIME. If endDate carries a time of 00:00:00, the rest of
                        // that day falls outside the range.
                        cmd.Parameters.AddWithValue("@startDate", startDate.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.Parameters.AddWithValue("@endDate", endDate.ToString("yyyy-MM-dd HH:mm:ss"));

                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                if (reader[0] != DBNull.Value)
                                {
                                    string category = reader[0].ToString();
                                    // COUNT(*) comes back as a 64-bit integer and is narrowed
                                    // here. total sums every group so that the title can show it.
                                    int count = Convert.ToInt32(reader[1]);
                                    total += count;
                                    tempPoints.Add(new Tuple<string, int>(category, count));
                                }
                            }
                        }
                    }
                }

                // 将临时数据添加到图表中
                foreach (var item in tempPoints)
                {
                    string category = item.Item1;
                    int count = item.Item2;
                    
                    // AddXY returns the new point's position, and that position also picks the
                    // palette colour, so the slices take the colours in order of descending count.
                    int index = series.Points.AddXY(category, count);
                    series.Points[index].LegendText = $"{category} ({count})";
                    series.Points[index].Color = GetPaletteColor(index);
                }

                // 设置图表标题
                chart.Titles.Clear();
                // The title is built before the placeholder check, so an empty result still
                // reports a total of 0.
                var title = new Title($"{fieldName}分布 (总数: {total})",
                    Docking.Top, new Font("微软雅黑", 12F, FontStyle.Bold), Color.Black);
                chart.Titles.Add(title);

                // 如果没有数据，显示提示
                if (series.Points.Count == 0)
                {
                    series.Points.AddXY("无数据", 1);
                    series.Points[0].Color = Color.Gray;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"加载{fieldName}数据失败: {ex.Message}", "错误", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Follows the same flow as LoadPieChartData, but it groups by the record time formatted to
        /// a granularity chosen from the length of the date range.
        /// </summary>
        private void LoadDatePieChartData(int tabIndex)
        {
            try
            {
                if (tabIndex < 0 || tabIndex >= tabControl.TabPages.Count)
                {
                    MessageBox.Show($"标签页索引 {tabIndex} 超出范围", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                var tabPage = tabControl.TabPages[tabIndex];
                if (tabPage.Controls.Count == 0)
                {
                    MessageBox.Show($"标签页 {tabPage.Text} 中没有控件", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                var chart = (Chart)tabPage.Controls[0];
                var series = chart.Series[0];
                series.Points.Clear();

                // 从数据库加载日期分布数据
                int total = 0;
                var tempPoints = new List<Tuple<string, int>>();
                string dateFormat, periodText;
                
                // For example, a 40-day range has TotalDays 40, which is not over 365 but is over
                // 31, so rows group by "%Y-%m" and the title says 按月. A range of exactly 31 days
                // stays daily, and anything over 365 days groups by year.
                TimeSpan timeSpan = endDate.Subtract(startDate);
                if (timeSpan.TotalDays > 365)
                {
                    dateFormat = "%Y";
                    periodText = "按年";
                }
                else if (timeSpan.TotalDays > 31)
                {
                    dateFormat = "%Y-%m";
                    periodText = "按月";
                }
                else
                {
                    dateFormat = "%Y-%m-%d";
                    periodText = "按日";
                }

                using (var conn = new MySqlConnection(mysqlConnectionString))
                {
                    conn.Open();
                    // dateFormat is one of the three fixed patterns above. These zero-padded
                    // outputs sort as text in time order, so ORDER BY date_group gives
                    // chronological slices.
                    string sql = $@"SELECT 
                                    DATE_FORMAT(STR_TO_DATE(记录时间, '%Y/%c/%e %H:%i:%s'), '{dateFormat}') as date_group, 
                                    COUNT(*) as count 
                                FROM MACDB 
                                WHERE 记录时间 IS NOT NULL 
                                AND 记录时间 != '' 
                                AND STR_TO_DATE(记录时间, '%Y/%c/%e %H:%i:%s') BETWEEN @startDate AND @endDate 
                                GROUP BY date_group 
                                ORDER BY date_group";

                    using (var cmd = new MySqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@startDate", startDate.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.Parameters.AddWithValue("@endDate", endDate.ToString("yyyy-MM-dd HH:mm:ss"));

                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                if (reader[0] != DBNull.Value)
                                {
                                    string dateCategory = reader[0].ToString();
                                    int count = Convert.ToInt32(reader[1]);
                                    total += count;
                                    tempPoints.Add(new Tuple<string, int>(dateCategory, count));
                                }
                            }
                        }
                    }
                }

                foreach (var item in tempPoints)
                {
                    string dateCategory = item.Item1;
                    int count = item.Item2;
                    // Here the colours follow chronological order rather than size.
                    int index = series.Points.AddXY(dateCategory, count);
                    series.Points[index].LegendText = $"{dateCategory} ({count})";
                    series.Points[index].Color = GetPaletteColor(index);
                }

                // 设置图表标题
                chart.Titles.Clear();
                var title = new Title($"录入日期分布（{periodText}）(总数: {total})",
                    Docking.Top, new Font("微软雅黑", 12F, FontStyle.Bold), Color.Black);
                chart.Titles.Add(title);

                // 如果没有数据，显示提示
                if (series.Points.Count == 0)
                {
                    series.Points.AddXY("无数据", 1);
                    series.Points[0].Color = Color.Gray;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"加载录入日期数据失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Picks from a fixed list of 15 colours and wraps with a modulo. For example, index 17
        /// gives 17 % 15 = 2, the third colour. The array is rebuilt on every call.
        /// </summary>
        private Color GetPaletteColor(int index)
        {
            // 预定义一组美观的颜色
            Color[] colors = new Color[]
            {
                Color.FromArgb(65, 140, 240),   // 蓝色
                Color.FromArgb(252, 180, 65),   // 橙色
                Color.FromArgb(224, 64, 10),    // 红色
                Color.FromArgb(5, 100, 146),    // 深蓝色
                Color.FromArgb(191, 191, 191),  // 灰色
                Color.FromArgb(26, 59, 105),    // 深蓝灰
                Color.FromArgb(255, 227, 130),  // 浅黄色
                Color.FromArgb(18, 156, 221),   // 天蓝色
                Color.FromArgb(202, 107, 75),   // 砖红色
                Color.FromArgb(0, 92, 219),     // 亮蓝色
                Color.FromArgb(243, 210, 136),  // 米色
                Color.FromArgb(80, 99, 129),    // 灰蓝色
                Color.FromArgb(241, 185, 168),  // 粉红色
                Color.FromArgb(224, 131, 10),   // 深橙色
                Color.FromArgb(120, 147, 190)   // 淡蓝色
            };

            // 按顺序循环使用预定义的颜色
            return colors[index % colors.Length];
        }
    }
} 
