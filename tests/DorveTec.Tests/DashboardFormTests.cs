/*
 * Checks DashboardForm against the seeded database through its private controls. xUnit creates a
 * new instance for each test, so every test gets a fresh dashboard that the constructor shows and
 * pumps. Dispose then disposes every open form, including any login window opened by Sair. Cards
 * and Chart turn the status cards and column charts into label-to-count dictionaries. Untick
 * removes one status from the filter. Export clicks the export button while WithDialogs fills in
 * the save dialog and collects the message boxes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ClosedXML.Excel;
using LiveCharts.WinForms;
using Xunit;
using static DorveTec.Tests.Banco;

namespace DorveTec.Tests
{
    [Collection("Banco")]
    public class DashboardFormTests : IDisposable
    {
        /// <summary>
        /// Built for the first seeded user, whose sector is TI.
        /// </summary>
        private readonly DashboardForm dashboard = new DashboardForm("Ana", "ana@dorvetec.com", "TI");

        public DashboardFormTests()
        {
            dashboard.Show();
            Pump();
        }

        public void Dispose()
        {
            // ToList takes a copy first, because disposing a form removes it from OpenForms.
            foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
        }

        private Dictionary<string, string> Cards()
        {
            // In each card, child 1 gives the title and child 0 the count, so the result depends
            // on that child order. Two cards with the same title would make ToDictionary throw.
            return Field<TableLayoutPanel>(dashboard, "panelCards").Controls.Cast<Panel>()
                .ToDictionary(card => card.Controls[1].Text, card => card.Controls[0].Text);
        }

        private Dictionary<string, int> Chart(string name)
        {
            var chart = Field<CartesianChart>(dashboard, name);
            // Single requires exactly one X axis and one series. Labels are paired with values by
            // position, and each value must be a boxed int for the cast.
            return chart.AxisX.Single().Labels.Zip(chart.Series.Single().Values.Cast<int>(), (label, value) => new { label, value })
                .ToDictionary(column => column.label, column => column.value);
        }

        private void Untick(string status)
        {
            var filter = Field<CheckedListBox>(dashboard, "clbStatusFilter");
            // IndexOf gives -1 for a status not in the list, and SetItemChecked then throws. Pump
            // lets the reload triggered by the change run.
            filter.SetItemChecked(filter.Items.IndexOf(status), false);
            Pump();
        }

        private Button MenuButton(string text)
        {
            return Field<Panel>(dashboard, "panelMenu").Controls.OfType<Button>().Single(b => b.Text == text);
        }

        private List<string> Export(string path)
        {
            return WithDialogs(() => Field<Button>(dashboard, "btnExportar").PerformClick(), dialog =>
            {
                var all = new List<Control> { dialog };
                // The list grows while it is walked, so every nested control of the dialog is
                // visited once.
                for (int i = 0; i < all.Count; i++) all.AddRange(all[i].Controls.Cast<Control>());
                // The file name box is taken to be the only combo box whose text starts with
                // Dashboard_. Replacing its text and clicking the accept button saves to path.
                all.OfType<ComboBox>().Single(c => c.Text.StartsWith("Dashboard_")).Text = path;
                ((Button)dialog.AcceptButton).PerformClick();
            });
        }

        [Fact]
        public void CardsCountTicketsPerStatusInTheStatusColour()
        {
            // No seeded ticket has the status Aguardando Usuário, yet a card for it exists and
            // shows 0.
            Assert.Equal(new Dictionary<string, string>
            {
                ["Chamados Aberto"] = "2", ["Chamados Em Andamento"] = "1", ["Chamados Aguardando Usuário"] = "0",
                ["Chamados Pendente Correção"] = "1", ["Chamados Concluído"] = "3", ["Chamados Cancelado"] = "1"
            }, Cards());
            // Picks the fifth card by position, so the test relies on the cards being added in the
            // order listed above, with Concluído fifth.
            Assert.Equal(Color.FromArgb(40, 167, 69), Field<TableLayoutPanel>(dashboard, "panelCards").Controls[4].BackColor);
        }

        [Fact]
        public void ChartsCarryTheCountsPerStatusSectorAndAttendant()
        {
            Assert.Equal(new Dictionary<string, int>
            {
                ["Aberto"] = 2, ["Em Andamento"] = 1, ["Aguardando Usuário"] = 0,
                ["Pendente Correção"] = 1, ["Concluído"] = 3, ["Cancelado"] = 1
            }, Chart("chartStatus"));
            // TI holds users 1 and 3 with 2 tickets each, 4 in all, and Financeiro holds user 2
            // with 3. Ticket 7's attendant 99 matches no user, so the sector counts sum to 7 while
            // the status counts sum to 8.
            Assert.Equal(new Dictionary<string, int> { ["TI"] = 4, ["Financeiro"] = 3 }, Chart("chartSetor"));
            Assert.Equal(new Dictionary<string, int> { ["Ana"] = 2, ["Bruno"] = 3, ["Carla"] = 2 }, Chart("chartUsuario"));
        }

        [Fact]
        public void UntickingAStatusReloadsCardsAndChartsWithoutIt()
        {
            // Removing Aberto drops ticket 1 (user 1, TI) and ticket 2 (user 2, Financeiro). TI
            // goes from 4 to 3, Financeiro from 3 to 2, user 1 from 2 to 1, and user 2 from 3 to
            // 2.
            Untick("Aberto");

            // The Aberto card and chart column stay after the status is removed, and both show 0.
            Assert.Equal("0", Cards()["Chamados Aberto"]);
            Assert.Equal(0, Chart("chartStatus")["Aberto"]);
            Assert.Equal(new Dictionary<string, int> { ["TI"] = 3, ["Financeiro"] = 2 }, Chart("chartSetor"));
            Assert.Equal(new Dictionary<string, int> { ["Ana"] = 1, ["Bruno"] = 2, ["Carla"] = 2 }, Chart("chartUsuario"));
        }

        [Fact]
        public void UntickingEveryStatusCountsAllTickets()
        {
            // With no status ticked, the filter is expected to set no limit, so the counts go back
            // to the unfiltered ones.
            foreach (var status in Field<CheckedListBox>(dashboard, "clbStatusFilter").Items.Cast<string>().ToList()) Untick(status);

            Assert.Equal("2", Cards()["Chamados Aberto"]);
            Assert.Equal(new Dictionary<string, int> { ["TI"] = 4, ["Financeiro"] = 3 }, Chart("chartSetor"));
        }

        [Fact]
        public void ExportWritesThreeSheetsOfTheFilteredCounts()
        {
            Untick("Aberto");
            var path = Path.Combine(Path.GetTempPath(), "dorvetec-" + Guid.NewGuid() + ".xlsx");

            // The success text ends with the path after a line feed, and it must be the only
            // message box.
            Assert.Equal(new[] { "Arquivo exportado com sucesso:\n" + path }, Export(path));
            using (var workbook = new XLWorkbook(path))
            {
                Assert.Equal(new[] { "Chamados por Status", "Chamados por Setor", "Chamados por Usuário" }, workbook.Worksheets.Select(w => w.Name));
                // Each sheet holds a label with its count in the cell to its right. The counts are
                // the filtered ones, after Aberto was removed.
                Assert.Equal(0, workbook.Worksheet(1).Search("Aberto").Single().CellRight().GetValue<int>());
                Assert.Equal(3, workbook.Worksheet(2).Search("TI").Single().CellRight().GetValue<int>());
                Assert.Equal(2, workbook.Worksheet(3).Search("Bruno").Single().CellRight().GetValue<int>());
            }
            File.Delete(path);
        }

        [Fact]
        public void ExportFailureShowsTheError()
        {
            // Uses the test assembly file as if it were a folder, so writing x.xlsx under it fails
            // and the error message box is expected.
            var messages = Export(Path.Combine(typeof(Banco).Assembly.Location, "x.xlsx"));

            Assert.StartsWith("Erro ao exportar: ", messages.Single());
        }

        [Fact]
        public void PerfilShowsNameEmailAndSector()
        {
            MenuButton("Perfil").PerformClick();

            var texts = Field<Panel>(dashboard, "panelContent").Controls.Cast<Control>().Select(c => c.Text).ToList();
            Assert.Contains("Nome: Ana", texts);
            Assert.Contains("E-mail: ana@dorvetec.com", texts);
            Assert.Contains("Setor: TI", texts);
        }

        [Fact]
        public void SairHidesTheDashboardAndShowsALoginWindow()
        {
            MenuButton("Perfil").PerformClick();
            Field<Panel>(dashboard, "panelContent").Controls.OfType<Button>().Single(b => b.Text == "Sair").PerformClick();

            // Sair hides the dashboard instead of closing it, so its close handler doesn't run,
            // and a visible login window appears.
            Assert.False(dashboard.Visible);
            Assert.True(Application.OpenForms.OfType<LoginForm>().Single().Visible);
        }

        [Fact]
        public void DashboardRebuildsTheDashboard()
        {
            MenuButton("Perfil").PerformClick();
            // Going back from Perfil should put the same card panel and chart fields back into the
            // content panel, with the counts loaded again.
            MenuButton("Dashboard").PerformClick();

            var content = Field<Panel>(dashboard, "panelContent").Controls;
            Assert.Contains(Field<TableLayoutPanel>(dashboard, "panelCards"), content.Cast<Control>());
            Assert.Equal("2", Cards()["Chamados Aberto"]);
            Assert.Contains(Field<CartesianChart>(dashboard, "chartUsuario"), content.Cast<Control>());
        }
    }
}
