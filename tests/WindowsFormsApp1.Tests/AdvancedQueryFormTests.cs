using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace WindowsFormsApp1.Tests
{
    public class AdvancedQueryFormTests
    {
        private const string AdminPassword = "CHANGE_ME_ADMIN_PASSWORD";

        // MACDB seeded with these rows, and the query window opened from the main window over
        // 2026-03-01 .. 2026-03-02.
        private static Form Open()
        {
            Db.Reset(
                new[] { "A1", "2026/03/01 08:00:00", "张三", "P", "1", "G" },
                new[] { "B2", "2026/03/02 23:59:59", "张三", "P", "1", "G" },
                new[] { "C3", "2026/03/03 00:00:00", "李四", "Q", "2", "H" },
                new[] { "D4", "2026/02/28 23:59:59", "李四", "Q", "2", "H" },
                new[] { "E5", "2026/03/01 12:00:00", "王五", "Q", "2", "H" });
            Ui.Click(Ui.StartMainWindow(), "高级查询");
            Form form = Application.OpenForms.OfType<AdvancedQueryForm>().Single();
            DateTimePicker[] pickers = Ui.All<DateTimePicker>(form).ToArray();
            pickers[0].Value = new DateTime(2026, 3, 1);
            pickers[1].Value = new DateTime(2026, 3, 2);
            return form;
        }

        private static void Query(Form form)
        {
            Ui.Click(form, "查询");
            Ui.WaitFor(() => Ui.TextOf(form).Contains("查询完成"));
        }

        private static DataGridView Grid(Form form) => Ui.All<DataGridView>(form).First();

        private static string Macs(Form form) => string.Join(",", Grid(form).Rows.Cast<DataGridViewRow>().Select(r => r.Cells["MAC"].Value));

        private static void Select(Form form, string mac)
        {
            DataGridView grid = Grid(form);
            grid.ClearSelection();
            grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["MAC"].Value == mac).Selected = true;
        }

        private static void Password(string password) => Ui.Answer("密码验证", d => { Ui.Type(d, password); Ui.Click(d, "确定"); });

        private static void Search(Form form, string field, string keyword)
        {
            Ui.All<ComboBox>(form).First().SelectedItem = field;
            TextBox box = Ui.All<TextBox>(form).First();
            box.Text = keyword;
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(box, new object[] { new KeyEventArgs(Keys.Enter) });
        }

        [Fact]
        public void QueryShowsTheRowsOfTheRangeEndDayIncludedNewestFirst() => Ui.Run(() =>
        {
            Form form = Open();
            Query(form);

            Assert.Equal("B2,E5,A1", Macs(form));
            Assert.Equal("MAC数据高级查询 (总 3 条记录)", form.Text);
            Assert.Contains("查询完成，共 3 条记录", Ui.TextOf(form));

            // A search started while a query runs: both finish, and neither shows a failure (its
            // message box would stay open until the wait times out).
            Ui.Click(form, "查询");
            Search(form, "录入人员", "张");
            Ui.WaitFor(() => Ui.All<Button>(form).Count(b => (b.Text == "查询" || b.Text == "搜索") && b.Enabled) == 2);
            Assert.DoesNotContain("失败", Ui.TextOf(form));
        });

        [Fact]
        public void EnterSearchesTheChosenFieldForTheKeyword() => Ui.Run(() =>
        {
            Form form = Open();
            Search(form, "录入人员", "张");
            Ui.WaitFor(() => Ui.TextOf(form).Contains("搜索完成"));

            Assert.Equal("B2,A1", Macs(form));
            Assert.Contains("共 2 条记录", form.Text);
        });

        [Fact]
        public void SearchTellsOfAnEmptyKeywordAndOfNoMatch() => Ui.Run(() =>
        {
            Form form = Open();
            var empty = Ui.Reply("提示", DialogResult.OK);
            Ui.Click(form, "搜索");
            Ui.WaitFor(() => empty.Count == 1);
            Assert.Contains("请输入搜索关键字", empty[0]);

            var none = Ui.Reply("提示", DialogResult.OK);
            Search(form, "产品名称", "张");
            Ui.WaitFor(() => none.Count == 1);
            Assert.Contains("未找到产品名称包含 '张' 的记录", none[0]);
            Assert.Equal("", Macs(form));
        });

        [Fact]
        public void ExportWritesTheGridAsCsvAndRefusesAnEmptyGrid() => Ui.Run(() =>
        {
            Form form = Open();
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
            var nothing = Ui.Reply("提示", DialogResult.OK);
            Ui.Click(form, "导出");
            Assert.Contains("没有可导出的数据", nothing[0]);

            Db.Exec("UPDATE MACDB SET 原始日志 = 'say \"hi\"' WHERE MAC = 'A1'");
            Search(form, "MAC地址", "A1");
            Ui.WaitFor(() => Ui.TextOf(form).Contains("搜索完成"));
            Ui.Answer("导出数据", d => { Ui.All<ComboBox>(d).First(c => c.Text.StartsWith("MAC数据_")).Text = path; Ui.Click(d, "Save"); });
            var done = Ui.Reply("成功", DialogResult.OK);
            Ui.Click(form, "导出");

            Assert.Single(done);
            Assert.Equal("MAC,记录时间,原始日志,蓝牙名称,程序名称,版本号,产品名称,录入人员\r\n"
                + "\"A1\",\"2026/03/01 08:00:00\",\"say \"\"hi\"\"\",\"\",\"G\",\"1\",\"P\",\"张三\"\r\n",
                File.ReadAllText(path, Encoding.UTF8).Replace(Environment.NewLine, "\r\n"));
        });

        [Fact]
        public void AddStoresTheEnteredRecord() => Ui.Run(() =>
        {
            Form form = Open();
            Password(AdminPassword);
            Ui.Answer("添加MAC数据", d => { Ui.Type(d, "F6", "log", "bt", "prog", "3", "R", "赵六"); Ui.Click(d, "保存"); });
            var done = Ui.Reply("成功", DialogResult.OK);
            Ui.Click(form, "添加");
            Ui.WaitFor(() => done.Count == 1);

            Assert.Equal(1L, Db.Count("MAC = 'F6' AND 原始日志 = 'log' AND 蓝牙名称 = 'bt' AND 程序名称 = 'prog' AND 版本号 = '3' AND 产品名称 = 'R' AND 录入人员 = '赵六'"));
        });

        [Fact]
        public void EditSavesTheSelectedRecord() => Ui.Run(() =>
        {
            Form form = Open();
            Query(form);
            Select(form, "E5");
            Password(AdminPassword);
            Ui.Answer("修改MAC数据", d => { Ui.All<TextBox>(d).Last().Text = "钱七"; Ui.Click(d, "保存"); });
            var done = Ui.Reply("成功", DialogResult.OK);
            Ui.Click(form, "修改");
            Ui.WaitFor(() => done.Count == 1);

            Assert.Equal(1L, Db.Count("MAC = 'E5' AND 录入人员 = '钱七' AND 记录时间 = '2026/03/01 12:00:00' AND 产品名称 = 'Q'"));
            Assert.Equal(5L, Db.Count());
        });

        [Fact]
        public void DeleteRemovesTheSelectedRecordOnceConfirmed() => Ui.Run(() =>
        {
            Form form = Open();
            Query(form);
            Select(form, "E5");
            Password(AdminPassword);
            Ui.Reply("确认删除", DialogResult.Yes);
            var done = Ui.Reply("成功", DialogResult.OK);
            Ui.Click(form, "删除");
            Ui.WaitFor(() => done.Count == 1);

            Assert.Equal(0L, Db.Count("MAC = 'E5'"));
            Assert.Equal(4L, Db.Count());
        });

        [Fact]
        public void BatchDeleteRemovesTheOperatorsRecordsAfterPreviewingTheirCount() => Ui.Run(() =>
        {
            Form form = Open();
            Password(AdminPassword);
            Ui.Answer("批量删除MAC地址", d => { Ui.Type(d, "李四"); Ui.Click(d, "预览"); });
            // The name is edited after the preview: the previewed records are the ones deleted.
            var preview = Ui.Answer("批量删除MAC地址", d => { Ui.Type(d, "张三"); Ui.Click(d, "删除"); }, d => Ui.All<Button>(d).Any(b => b.Text == "删除" && b.Enabled));
            var confirm = Ui.Reply("确认批量删除", DialogResult.Yes);
            var done = Ui.Reply("成功", DialogResult.OK);
            Ui.Click(form, "批量删除");
            Ui.WaitFor(() => done.Count == 1);

            Assert.Contains("将删除 2 条记录", preview[0]);
            Assert.Contains("李四 录入的 2 条", confirm[0]);
            Assert.Equal(0L, Db.Count("录入人员 = '李四'"));
            Assert.Equal(2L, Db.Count("录入人员 = '张三'"));
            Assert.Equal(3L, Db.Count());
        });

        [Fact]
        public void AWrongPasswordChangesNothingAndAddRefusesAnExistingMac() => Ui.Run(() =>
        {
            Form form = Open();
            Query(form);
            Select(form, "E5");
            foreach (string button in new[] { "添加", "修改", "删除", "批量删除" })
            {
                Password("wrong");
                var refused = Ui.Reply("错误", DialogResult.OK);
                Ui.Click(form, button);
                Assert.Contains("密码错误", refused.Single());
            }

            Password(AdminPassword);
            var exists = Ui.Answer("错误", e => { e.DialogResult = DialogResult.OK; Application.OpenForms.Cast<Form>().Single(f => f.Text == "添加MAC数据").Close(); });
            Ui.Answer("添加MAC数据", d => { Ui.Type(d, "A1", "new"); Ui.Click(d, "保存"); });
            Ui.Click(form, "添加");
            Ui.WaitFor(() => exists.Count == 1);

            Assert.Contains("MAC地址已存在", exists[0]);
            Assert.Equal(5L, Db.Count());
            Assert.Equal(1L, Db.Count("MAC = 'A1' AND 原始日志 = ''"));
            Assert.Equal(0L, Application.OpenForms.Cast<Form>().Count(f => f.Modal));
        });
    }
}
