using System;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Xunit;

namespace WindowsFormsApp1.Tests
{
    public class DataAnalysisFormTests
    {
        // Each tab's points as "label (count)", or the bare label where no legend text is set.
        private static string Tab(Form form, int index)
        {
            Chart chart = Ui.All<Chart>(Ui.All<TabControl>(form).First().TabPages[index]).First();
            return string.Join(",", chart.Series[0].Points.Select(p => p.LegendText ?? p.AxisLabel));
        }

        private static string DateTab(DateTime start, DateTime end)
        {
            DataAnalysisForm form = null;
            // Built through Ui.Do and disposed below, so each range gets its own form.
            Ui.Do(() => form = new DataAnalysisForm(Db.ConnectionString, start, end));
            using (form)
                return Tab(form, 2);
        }

        [Fact]
        public void PiesCountTheRecordsOfTheChosenDaysByEachField() => Ui.Run(() =>
        {
            Db.Reset(
                new[] { "01", "2026/03/01 09:00:00", "张三", "A", "1", "G1" },
                new[] { "02", "2026/03/01 23:30:00", "张三", "A", "1", "G1" },
                new[] { "03", "2026/03/02 10:00:00", "李四", "B", "2", "G1" },
                new[] { "04", "2026/03/03 00:00:00", "李四", "B", "2", "G2" });
            Form1 main = Ui.StartMainWindow();
            DateTimePicker[] pickers = Ui.All<DateTimePicker>(main).ToArray();
            // The pickers carry times, but the chosen days are counted whole: 09:00 and 23:30 on
            // 03-01 both count, and 03-03 00:00 is outside. That leaves 3 of the 4 rows.
            pickers[0].Value = new DateTime(2026, 3, 1, 12, 0, 0);
            pickers[1].Value = new DateTime(2026, 3, 2, 8, 0, 0);

            Ui.Click(main, "数据分析");
            Form form = Application.OpenForms.OfType<DataAnalysisForm>().Single();

            Assert.Equal("A (2),B (1)", Tab(form, 0));
            Assert.Equal("张三 (2),李四 (1)", Tab(form, 1));
            Assert.Equal("2026-03-01 (2),2026-03-02 (1)", Tab(form, 2));
            Assert.Equal("1 (2),2 (1)", Tab(form, 3));
            // G2 belongs only to the excluded 03-03 row.
            Assert.Equal("G1 (3)", Tab(form, 4));
            main.Close();
        });

        [Fact]
        public void DatesAreGroupedByMonthOrYearAsTheRangeSpansAndAnEmptyRangeShowsNoData() => Ui.Run(() =>
        {
            Db.Reset(
                new[] { "01", "2026/03/01 09:00:00", "张三", "A", "1", "G1" },
                new[] { "02", "2026/05/02 10:00:00", "李四", "B", "2", "G1" },
                new[] { "03", "2025/12/31 10:00:00", "李四", "B", "2", "G1" });

            // A range of about three months groups by month, and an empty April gets no slice. The
            // 2025-12-31 row falls outside this range.
            Assert.Equal("2026-03 (1),2026-05 (1)", DateTab(new DateTime(2026, 3, 1), new DateTime(2026, 5, 31)));
            // A two-year range groups by year: 1 row in 2025 and 2 in 2026.
            Assert.Equal("2025 (1),2026 (2)", DateTab(new DateTime(2025, 1, 1), new DateTime(2026, 12, 31)));
            // No rows in range gives a single 无数据 point.
            Assert.Equal("无数据", DateTab(new DateTime(2020, 1, 1), new DateTime(2020, 1, 2)));
        });
    }
}
