using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace WindowsFormsApp1.Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void StartupAddsMissingColumnShowsCountAndCompletes() => Ui.Run(() =>
        {
            Db.Reset(new[] { "11:00:00:00:00:01", "2026/01/05 10:00:00", "张三", "P", "1", "G" });
            Db.Exec("ALTER TABLE MACDB DROP COLUMN 蓝牙名称");
            int lastPercent = 0;
            bool completed = false;
            Form1 form = Ui.Show(new Form1((percent, status) => lastPercent = percent, () => completed = true));

            Ui.WaitFor(() => completed);

            Assert.Equal(1L, Db.Count("蓝牙名称 = ''"));
            Assert.Equal("记录总数：1", Ui.Find<Label>(form, "记录总数").Text);
            // The last progress reported before completion is at least 90.
            Assert.True(lastPercent >= 90);
            form.Close();
        });

        [Fact]
        public void StartupThatFailsShowsTheErrorAndStillCompletes() => Ui.Run(() =>
        {
            // A view cannot take the missing columns, so preparing the table fails.
            Db.Reset();
            Db.Exec("DROP TABLE MACDB");
            Db.Exec("CREATE VIEW MACDB AS SELECT 'x' AS MAC");
            try
            {
                Form1 form = Ui.StartMainWindow();
                Assert.Contains("数据库连接失败：", Ui.TextOf(form));
                form.Close();
            }
            finally
            {
                // In finally, so the view never outlives this test, even when an assertion fails.
                Db.Exec("DROP VIEW MACDB");
            }
        });

        [Fact]
        public void SplashCompletesNoSoonerThanItsLeastTime() => Ui.Run(() =>
        {
            SplashForm splash = Ui.Show(new SplashForm(800));
            Stopwatch watch = Stopwatch.StartNew();
            bool completed = false;
            splash.SplashCompleted += (s, e) => completed = true;

            // Progress is set from a non-UI thread, as startup work reports it.
            Task.Run(() => splash.SetProgress(40, "正在检查更新...")).Wait();
            splash.Complete();
            // Completing before the 800 ms least time only defers the event.
            Assert.False(completed);
            Ui.WaitFor(() => completed);

            // Checked against 750 rather than 800, leaving 50 ms of margin.
            Assert.True(watch.ElapsedMilliseconds >= 750);
            Assert.Equal(40, Ui.Find<ProgressBar>(splash, "").Value);
            Assert.Contains("正在检查更新...", Ui.TextOf(splash));
            // Once the least time has passed, Complete raises the event at once.
            completed = false;
            splash.Complete();
            Assert.True(completed);
            splash.Close();
        });

        [Fact]
        public void SaveStoresTheProjectWithTheMacAndShowsItsQrCode() => Ui.Run(() =>
        {
            Db.Reset();
            Form1 form = Ui.StartMainWindow();
            Ui.Answer("项目设置", d => { Ui.Type(d, "产品A", "程序A", "1.2", "李四"); Ui.Click(d, "确定"); });
            Ui.Do(form.ShowInitialProjectDialogIfNeeded);

            Ui.Type(form, " AA:BB:CC:00:00:01 ", "BT-1", "log line");
            Ui.Click(form, "保存");
            // The MAC box being cleared marks the end of the save.
            Ui.WaitFor(() => Ui.All<TextBox>(form).First().Text == "");

            object[] row = Db.Rows("SELECT 记录时间, 原始日志, 蓝牙名称, 程序名称, 版本号, 产品名称, 录入人员 FROM MACDB WHERE MAC = 'AA:BB:CC:00:00:01'")[0];
            DateTime time = DateTime.ParseExact((string)row[0], "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
            Assert.True(Math.Abs((DateTime.Now - time).TotalMinutes) < 1);
            // The project fields from the dialog are stored with each record.
            Assert.Equal(new object[] { "log line", "BT-1", "程序A", "1.2", "产品A", "李四" }, row.Skip(1));
            Assert.Equal("记录总数：1", Ui.Find<Label>(form, "记录总数").Text);
            PictureBox qr = Ui.Find<PictureBox>(form, "");
            Assert.True(qr.Image.Width == qr.Image.Height && qr.Image.Width > 100);

            // A logo given by its path is drawn in the middle of the code.
            string icon = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            using (Bitmap red = new Bitmap(8, 8))
            {
                using (Graphics g = Graphics.FromImage(red))
                    g.Clear(Color.Red);
                red.Save(icon);
            }
            using (Bitmap code = global::Encoder.code("AA", -1, 10, icon, 20, 0, true))
                Assert.Equal(Color.Red.ToArgb(), code.GetPixel(code.Width / 2, code.Height / 2).ToArgb());

            // With a product set, the dialog does not come up again.
            var shown = Ui.Reply("项目设置", DialogResult.Cancel);
            Ui.Do(form.ShowInitialProjectDialogIfNeeded);
            Assert.Empty(shown);
            form.Close();
        });

        [Fact]
        public void SaveRefusesAnEmptyMacAndOverwritesOrKeepsADuplicateAsAnswered() => Ui.Run(() =>
        {
            Db.Reset(new[] { "AA:BB:CC:00:00:02", "2026/01/05 10:00:00", "张三", "P", "1", "G" });
            Form1 form = Ui.StartMainWindow();

            var refused = Ui.Reply("错误", DialogResult.OK);
            Ui.Click(form, "保存");
            Ui.WaitFor(() => refused.Count == 1);
            Assert.Contains("MAC地址不能为空", refused[0]);
            // The refused save writes nothing.
            Assert.Equal(1L, Db.Count());

            var kept = Ui.Reply("MAC地址重复", DialogResult.No);
            Ui.Type(form, "AA:BB:CC:00:00:02", "new");
            Ui.Click(form, "保存");
            Ui.WaitFor(() => kept.Count == 1 && Ui.TextOf(form).Contains("已保留"));
            // Answering No keeps the old row, with its original 录入人员.
            Assert.Equal(1L, Db.Count("MAC = 'AA:BB:CC:00:00:02' AND 录入人员 = '张三'"));

            var overwritten = Ui.Reply("MAC地址重复", DialogResult.Yes);
            // No retyping is needed: after No, the typed values stay in the form.
            Ui.Click(form, "保存");
            Ui.WaitFor(() => overwritten.Count == 1 && Ui.All<TextBox>(form).First().Text == "");
            // Answering Yes replaces the row, so the count stays at 1 and the new values are
            // stored.
            Assert.Equal(1L, Db.Count("MAC = 'AA:BB:CC:00:00:02' AND 蓝牙名称 = 'new' AND 录入人员 = ''"));
            form.Close();
        });
    }
}
