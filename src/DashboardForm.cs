/*
 * Builds a Windows Forms dashboard that counts rows of the Chamados table by status, by the
 * attending user's sector and by the attending user, then shows the counts as six colored cards
 * and three column charts inside a scrollable content panel next to a left menu. A checked list of
 * statuses is the one filter: each change runs all three queries again and rebuilds the cards and
 * charts through UpdateCharts. The menu swaps the content panel between this dashboard and a
 * profile view built from the name, e-mail and sector passed to the constructor. An export button
 * runs the same three queries with the current filter and writes them to a three-sheet XLSX file.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;
using LiveCharts;
using LiveCharts.Wpf;
using LiveCharts.WinForms;
using System.Linq;
using ClosedXML.Excel; // Exportar Excel

namespace DorveTec
{
    public class DashboardForm : Form
    {
        /// <summary>
        /// Layout containers and the controls rebuilt by LoadDashboard and UpdateCharts. The chart
        /// fields keep the last chart built so the next rebuild can dispose it before making a new
        /// one.
        /// </summary>
        private Panel panelMenu;
        private Panel panelContent;
        private TableLayoutPanel panelCards;
        private CheckedListBox clbStatusFilter;
        private CartesianChart chartStatus;
        private CartesianChart chartSetor;
        private CartesianChart chartUsuario;

        /// <summary>
        /// User details given to the constructor; they are shown only in the profile view.
        /// </summary>
        private string usuarioNome;
        private string usuarioEmail;
        private string usuarioSetor;

        private Button btnExportar;

        /// <summary>
        /// Read when the form is constructed; if the config has no "DorveTec" connection string
        /// entry, ConnectionStrings returns null and construction fails on the ConnectionString
        /// access.
        /// </summary>
        private string connectionString = ConfigurationManager.ConnectionStrings["DorveTec"].ConnectionString;

        public DashboardForm(string nome, string email, string setor)
        {
            usuarioNome = nome;
            usuarioEmail = email;
            usuarioSetor = setor;

            this.Text = "Zenlano - Dashboard";
            this.Size = new Size(1000, 700);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(240, 240, 240);
            this.MinimumSize = new Size(900, 600);

            try
            {
                this.Icon = new Icon(@"C:\Users\dev\source\repos\DorveTec\DorveTec\logo.ico");
            }
            catch
            {
                // deixa sem ícone se não achar
            }


            // Área de conteúdo
            panelContent = new Panel()
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                AutoScroll = true
            };
            // The Fill panel is added before the left-docked menu, so docking lays out the menu
            // first and the content panel fills only the space left beside it.
            this.Controls.Add(panelContent);

            // Menu lateral
            panelMenu = new Panel()
            {
                Width = 200,
                Dock = DockStyle.Left,
                BackColor = Color.FromArgb(28, 78, 146)
            };
            this.Controls.Add(panelMenu);

            // Buttons are 40 px tall and placed 50 px apart, leaving a 10 px gap between them.
            AddMenuButton("Dashboard", 20, BtnDashboard_Click);
            AddMenuButton("Perfil", 70, BtnPerfil_Click);

            // Runs last, after panelContent exists, because LoadDashboard adds every dashboard
            // control to it.
            LoadDashboard();
        }

        private void AddMenuButton(string text, int top, EventHandler clickEvent)
        {
            // Width is the menu width minus 20, and x is 10, so a 200 px menu gives a 180 px
            // button with 10 px free on each side.
            Button btn = new Button()
            {
                Text = text,
                Width = panelMenu.Width - 20,
                Height = 40,
                Location = new Point(10, top),
                BackColor = Color.FromArgb(28, 78, 146),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };
            btn.FlatAppearance.BorderSize = 0;
            btn.Click += clickEvent;
            panelMenu.Controls.Add(btn);
        }

        private void BtnPerfil_Click(object sender, EventArgs e)
        {
            // Switching to the profile disposes and clears the content panel's controls, so the
            // dashboard controls have to be rebuilt by LoadDashboard when the user returns to it.
            foreach (Control control in panelContent.Controls.Cast<Control>().ToList()) control.Dispose();
            panelContent.Controls.Clear();

            Label lblTitle = new Label()
            {
                Text = "Perfil do Usuário",
                Font = new Font("Segoe UI", 20, FontStyle.Bold),
                ForeColor = Color.FromArgb(28, 78, 146),
                AutoSize = true,
                Location = new Point(20, 20)
            };
            panelContent.Controls.Add(lblTitle);

            int top = 80;
            // Each label sits 30 px below the previous one: 80, 110 and 140; the logout button
            // then goes 40 px below the last, at 180.
            panelContent.Controls.Add(new Label() { Text = "Nome: " + usuarioNome, Location = new Point(20, top), Font = new Font("Segoe UI", 12), AutoSize = true });
            top += 30;
            panelContent.Controls.Add(new Label() { Text = "E-mail: " + usuarioEmail, Location = new Point(20, top), Font = new Font("Segoe UI", 12), AutoSize = true });
            top += 30;
            panelContent.Controls.Add(new Label() { Text = "Setor: " + usuarioSetor, Location = new Point(20, top), Font = new Font("Segoe UI", 12), AutoSize = true });

            Button btnSair = new Button()
            {
                Text = "Sair",
                Width = 120,
                Height = 35,
                Location = new Point(20, top + 40),
                BackColor = Color.FromArgb(220, 53, 69),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };
            btnSair.FlatAppearance.BorderSize = 0;

            // Logging out hides this form, shows a new login window and then closes this form, so
            // the form and its controls are released.
            btnSair.Click += (s, ev) =>
            {
                this.Hide();
                LoginForm login = new LoginForm();
                login.Show();
                this.Close();
            };

            panelContent.Controls.Add(btnSair);
        }


        // 🔹 Buscar chamados por status (com filtro opcional)
        private Dictionary<string, int> GetChamadosPorStatus(List<string> statusFilter = null)
        {
            // Counts are keyed by the status text exactly as stored, so statuses outside the six
            // expected names also appear as extra keys.
            var dados = new Dictionary<string, int>();
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();

                string sql = "SELECT Status, COUNT(*) AS Total FROM Chamados";
                // A null or empty filter adds no WHERE clause, so every row is counted; unchecking
                // every status in the list therefore counts all statuses.
                if (statusFilter != null && statusFilter.Count > 0)
                {
                    // Each status becomes a numbered parameter rather than literal SQL text, e.g.
                    // ["Aberto", "Concluído"] gives "WHERE Status IN (@status0,@status1)".
                    var paramNames = string.Join(",", statusFilter.Select((s, i) => $"@status{i}"));
                    sql += $" WHERE Status IN ({paramNames})";
                }
                sql += " GROUP BY Status";

                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    if (statusFilter != null && statusFilter.Count > 0)
                    {
                        // Values are bound in the same index order used to build the names, so
                        // @statusN always carries statusFilter[N].
                        for (int i = 0; i < statusFilter.Count; i++)
                            cmd.Parameters.AddWithValue($"@status{i}", statusFilter[i]);
                    }

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            dados[reader["Status"].ToString()] = Convert.ToInt32(reader["Total"]);
                        }
                    }
                }
            }

            // Garantir que todos os status apareçam
            string[] statusEsperados = { "Aberto", "Em Andamento", "Aguardando Usuário", "Pendente Correção", "Concluído", "Cancelado" };
            // Statuses with no rows, or filtered out, are added with 0, so callers always find all
            // six expected keys; the card loop in UpdateCharts relies on this to show six cards.
            foreach (var s in statusEsperados)
                if (!dados.ContainsKey(s)) dados[s] = 0;

            return dados;
        }

        // 🔹 Buscar chamados agrupados por setor (setor do atendente)
        private Dictionary<string, int> GetChamadosPorSetor(List<string> statusFilter = null)
        {
            var dados = new Dictionary<string, int>();
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();

                // The inner joins count only tickets whose ID_Atendente matches a user whose
                // ID_Setor matches a sector; other tickets are left out, and unlike the status
                // query no zero rows are added for empty sectors.
                string sql = @"
                    SELECT s.Descricao AS Setor, COUNT(*) AS Total
                    FROM Chamados c
                    INNER JOIN Usuarios u ON c.ID_Atendente = u.ID
                    INNER JOIN Setores s ON u.ID_Setor = s.ID";

                if (statusFilter != null && statusFilter.Count > 0)
                {
                    var paramNames = string.Join(",", statusFilter.Select((s, i) => $"@status{i}"));
                    sql += $" WHERE c.Status IN ({paramNames})";
                }
                sql += " GROUP BY s.Descricao";

                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    if (statusFilter != null && statusFilter.Count > 0)
                    {
                        for (int i = 0; i < statusFilter.Count; i++)
                            cmd.Parameters.AddWithValue($"@status{i}", statusFilter[i]);
                    }

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string setor = reader["Setor"].ToString();
                            int total = Convert.ToInt32(reader["Total"]);
                            dados[setor] = total;
                        }
                    }
                }
            }
            return dados;
        }

        // 🔹 Buscar chamados agrupados por usuário (atendente)
        private Dictionary<string, int> GetChamadosPorUsuario(List<string> statusFilter = null)
        {
            var dados = new Dictionary<string, int>();
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();

                // Rows are grouped by user name, so two users sharing a name are counted as one
                // key; tickets without a matching attendant are left out by the inner join.
                string sql = @"
                    SELECT u.Nome AS Usuario, COUNT(*) AS Total
                    FROM Chamados c
                    INNER JOIN Usuarios u ON c.ID_Atendente = u.ID";

                if (statusFilter != null && statusFilter.Count > 0)
                {
                    var paramNames = string.Join(",", statusFilter.Select((s, i) => $"@status{i}"));
                    sql += $" WHERE c.Status IN ({paramNames})";
                }
                sql += " GROUP BY u.Nome";

                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    if (statusFilter != null && statusFilter.Count > 0)
                    {
                        for (int i = 0; i < statusFilter.Count; i++)
                            cmd.Parameters.AddWithValue($"@status{i}", statusFilter[i]);
                    }

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string usuario = reader["Usuario"].ToString();
                            int total = Convert.ToInt32(reader["Total"]);
                            dados[usuario] = total;
                        }
                    }
                }
            }
            return dados;
        }

        // 🔹 Carregar Dashboard
        private void LoadDashboard()
        {
            // Disposes and clears whatever view is showing (the profile or a previous dashboard)
            // before the dashboard is rebuilt from scratch.
            foreach (Control control in panelContent.Controls.Cast<Control>().ToList()) control.Dispose();
            panelContent.Controls.Clear();

            Label lblTitle = new Label()
            {
                Text = "Dashboard",
                Font = new Font("Segoe UI", 20, FontStyle.Bold),
                ForeColor = Color.FromArgb(28, 78, 146),
                AutoSize = true,
                Location = new Point(20, 20)
            };
            panelContent.Controls.Add(lblTitle);

            // 🔹 Botão de exportação
            btnExportar = new Button()
            {
                Text = "Exportar (XLSX)",
                Location = new Point(350, 60),
                Width = 150,
                Height = 30,
                BackColor = Color.FromArgb(28, 78, 146),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnExportar.Click += BtnExportar_Click;
            panelContent.Controls.Add(btnExportar);

            // CheckedListBox para filtrar status
            clbStatusFilter = new CheckedListBox()
            {
                Location = new Point(20, 60),
                Width = 300,
                Height = 120,
                CheckOnClick = true
            };

            // These six names must match those in GetChamadosPorStatus, UpdateCharts and
            // GetColorByStatus, since each list is compared by exact text.
            string[] statusOptions = { "Aberto", "Em Andamento", "Aguardando Usuário", "Pendente Correção", "Concluído", "Cancelado" };
            clbStatusFilter.Items.AddRange(statusOptions);

            // Marca todos por padrão
            foreach (var s in statusOptions)
                clbStatusFilter.SetItemChecked(Array.IndexOf(statusOptions, s), true);

            // ItemCheck is raised before the item's check state changes; BeginInvoke posts the
            // work so it runs after this event has returned.
            clbStatusFilter.ItemCheck += (s, e) =>
            {
                this.BeginInvoke(new Action(() =>
                {
                    var currentCheckedItems = clbStatusFilter.CheckedItems.Cast<string>().ToList();
                    if (e.NewValue == CheckState.Checked)
                        currentCheckedItems.Add(clbStatusFilter.Items[e.Index].ToString());
                    else
                        currentCheckedItems.Remove(clbStatusFilter.Items[e.Index].ToString());

                    UpdateCharts(currentCheckedItems);
                }));
            };

            panelContent.Controls.Add(clbStatusFilter);


            // Cards com TableLayoutPanel
            panelCards = new TableLayoutPanel()
            {
                Location = new Point(20, 190),
                Size = new Size(panelContent.ClientSize.Width - 60, 280),
                ColumnCount = 3,
                RowCount = 2,
                GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            panelCards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            panelCards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            panelCards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            // Each 140 px row fits a 120 px card plus its 10 px margin above and below.
            panelCards.RowStyles.Add(new RowStyle(SizeType.Absolute, 140));
            panelCards.RowStyles.Add(new RowStyle(SizeType.Absolute, 140));

            panelContent.Controls.Add(panelCards);

            // First draw with every status selected, matching the checked list.
            UpdateCharts(statusOptions.ToList());
        }

        // 🔹 Atualizar cards e gráficos conforme filtro
        private void UpdateCharts(List<string> statusFilter)
        {
            // Cards are rebuilt from scratch on every filter change. The removed card panels are
            // disposed as they leave the grid.
            foreach (Control card in panelCards.Controls.Cast<Control>().ToList()) card.Dispose();
            // Fetched once and reused for both the cards and the status chart.
            panelCards.Controls.Clear();
            var dadosStatus = GetChamadosPorStatus(statusFilter);

            string[] statusOrder = { "Aberto", "Em Andamento", "Aguardando Usuário", "Pendente Correção", "Concluído", "Cancelado" };

            for (int i = 0; i < statusOrder.Length; i++)
            {
                var status = statusOrder[i];
                // GetChamadosPorStatus fills every expected status, so this skip only matters if
                // that method stops adding the zero entries.
                if (!dadosStatus.ContainsKey(status)) continue;

                Panel card = CreateCard($"Chamados {status}", dadosStatus[status].ToString(), GetColorByStatus(status));
                // Cells fill left to right, then top to bottom: i = 4 ("Concluído") gives column 4
                // % 3 = 1, row 4 / 3 = 1.
                panelCards.Controls.Add(card, i % 3, i / 3);
            }

            // Posição dos gráficos
            int top = panelCards.Top + panelCards.Height + 20;

            // The old chart is disposed before rebuilding, which also disposes the title label that
            // CreateChartControl added for it.
            if (chartStatus != null) chartStatus.Dispose();
            chartStatus = CreateChartControl(dadosStatus, "Chamados por Status", top);
            panelContent.Controls.Add(chartStatus);

            var dadosSetor = GetChamadosPorSetor(statusFilter);
            if (chartSetor != null) chartSetor.Dispose();
            // Each chart is 300 px tall; stepping by 340 leaves room for the next title label 25
            // px above it, so charts land at 490, 830 and 1170 and the content panel scrolls to
            // reach them.
            chartSetor = CreateChartControl(dadosSetor, "Chamados por Setor", top + 340);
            panelContent.Controls.Add(chartSetor);

            var dadosUsuario = GetChamadosPorUsuario(statusFilter);
            if (chartUsuario != null) chartUsuario.Dispose();
            chartUsuario = CreateChartControl(dadosUsuario, "Chamados por Usuário", top + 680);
            panelContent.Controls.Add(chartUsuario);
        }

        // 🔹 Criar card moderno
        private Panel CreateCard(string title, string value, Color color)
        {
            // 200 x 120 is the card's own size; inside the table cell its position comes from the
            // cell and the 10 px Margin.
            Panel card = new Panel()
            {
                Size = new Size(200, 120),
                BackColor = color,
                Margin = new Padding(10),
                BorderStyle = BorderStyle.FixedSingle
            };

            // The count is drawn large near the top and the title smaller below it, both white on
            // the status color.
            Label lblValue = new Label()
            {
                Text = value,
                Font = new Font("Segoe UI", 20, FontStyle.Bold),
                ForeColor = Color.White,
                AutoSize = true,
                Location = new Point(10, 20)
            };

            Label lblTitle = new Label()
            {
                Text = title,
                Font = new Font("Segoe UI", 10, FontStyle.Regular),
                ForeColor = Color.White,
                AutoSize = true,
                Location = new Point(10, 70)
            };

            card.Controls.Add(lblValue);
            card.Controls.Add(lblTitle);

            return card;
        }

        // 🔹 Criar gráfico horizontal e redimensionável
        private CartesianChart CreateChartControl(Dictionary<string, int> dados, string titulo, int top)
        {
            // The title label is a sibling of the chart in panelContent, not a child, and sits 25
            // px above the chart's top edge.
            Label lblTitulo = new Label()
            {
                Text = titulo,
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                ForeColor = Color.FromArgb(28, 78, 146),
                AutoSize = true,
                Location = new Point(20, top - 25)
            };
            panelContent.Controls.Add(lblTitulo);

            CartesianChart chart = new CartesianChart()
            {
                Width = panelContent.ClientSize.Width - 60,
                Height = 300,
                Location = new Point(20, top),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            // Ties the title's lifetime to the chart, so disposing the chart in UpdateCharts or
            // LoadDashboard also removes its title.
            chart.Disposed += (s, e) => lblTitulo.Dispose();

            var series = new SeriesCollection();
            // One series holds every key's value, in key order, so each category gets its own
            // labelled column at its own x index. The axis labels on the next lines follow the
            // same key order.
            series.Add(new ColumnSeries
            {
                Title = titulo,
                Values = new ChartValues<int>(dados.Values),
                DataLabels = true
            });

            chart.Series = series;
            // Keys and Values of the same dictionary enumerate in matching order, so label N
            // always belongs to column N.
            chart.AxisX.Add(new Axis { Labels = dados.Keys.ToList() });
            // Formats Y axis ticks with plain ToString, without any thousands separator or decimal
            // formatting.
            chart.AxisY.Add(new Axis { Title = "Quantidade", LabelFormatter = value => value.ToString() });


            return chart;
        }

        // =========================================
        // 🔹 Exportar para Excel (XLSX)
        // =========================================
        private void BtnExportar_Click(object sender, EventArgs e)
        {
            try
            {
                // Filtros atuais da tela
                var selecionados = clbStatusFilter.CheckedItems.Cast<string>().ToList();

                // Recuperar os dados (sempre com os filtros atuais)
                var dadosStatus = GetChamadosPorStatus(selecionados);
                var dadosSetor  = GetChamadosPorSetor(selecionados);
                var dadosUser   = GetChamadosPorUsuario(selecionados);

                using (SaveFileDialog sfd = new SaveFileDialog())
                {
                    sfd.Filter   = "Excel (*.xlsx)|*.xlsx";
                    // The default name carries a timestamp to the second, so repeated exports
                    // normally suggest different file names.
                    sfd.FileName = $"Dashboard_{DateTime.Now:yyyyMMddHHmmss}.xlsx";

                    // Nothing is written and no message is shown unless the user confirms the
                    // dialog.
                    if (sfd.ShowDialog() == DialogResult.OK)
                    {
                        using (var workbook = new XLWorkbook())
                        {
                            // --- Aba 1: Status ---
                            var ws1 = workbook.Worksheets.Add("Chamados por Status");
                            ws1.Cell(1, 1).Value = "Status";
                            ws1.Cell(1, 2).Value = "Total";

                            // Row 1 holds the headers, so data starts at row 2, one row per
                            // dictionary entry in its enumeration order.
                            int row = 2;
                            foreach (var kv in dadosStatus)
                            {
                                ws1.Cell(row, 1).Value = kv.Key;
                                ws1.Cell(row, 2).Value = kv.Value;
                                row++;
                            }
                            // Column widths are fitted after the data is written, so they cover
                            // the longest value.
                            ws1.Columns().AdjustToContents();

                            // --- Aba 2: Setor ---
                            var ws2 = workbook.Worksheets.Add("Chamados por Setor");
                            ws2.Cell(1, 1).Value = "Setor";
                            ws2.Cell(1, 2).Value = "Total";

                            row = 2;
                            foreach (var kv in dadosSetor)
                            {
                                ws2.Cell(row, 1).Value = kv.Key;
                                ws2.Cell(row, 2).Value = kv.Value;
                                row++;
                            }
                            ws2.Columns().AdjustToContents();

                            // --- Aba 3: Usuário ---
                            var ws3 = workbook.Worksheets.Add("Chamados por Usuário");
                            ws3.Cell(1, 1).Value = "Usuário";
                            ws3.Cell(1, 2).Value = "Total";

                            row = 2;
                            foreach (var kv in dadosUser)
                            {
                                ws3.Cell(row, 1).Value = kv.Key;
                                ws3.Cell(row, 2).Value = kv.Value;
                                row++;
                            }
                            ws3.Columns().AdjustToContents();

                            // Salvar arquivo
                            workbook.SaveAs(sfd.FileName);
                        }

                        MessageBox.Show($"Arquivo exportado com sucesso:\n{sfd.FileName}", "Sucesso",
                                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in this handler, including database errors from the three queries,
                // ends up here and is shown as a message instead of propagating.
                MessageBox.Show($"Erro ao exportar: {ex.Message}", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }



        // 🔹 Definir cores por status
        private Color GetColorByStatus(string status)
        {
            // Matched by exact text; any status outside the six names, such as an unexpected value
            // from the database, falls back to gray.
            switch (status)
            {
                case "Aberto": return Color.FromArgb(28, 78, 146);
                case "Em Andamento": return Color.FromArgb(23, 162, 184);
                case "Aguardando Usuário": return Color.FromArgb(255, 193, 7);
                case "Pendente Correção": return Color.FromArgb(220, 53, 69);
                case "Concluído": return Color.FromArgb(40, 167, 69);
                case "Cancelado": return Color.FromArgb(108, 117, 125);
                default: return Color.Gray;
            }
        }

        // 🔹 Eventos menu
        private void BtnDashboard_Click(object sender, EventArgs e) { LoadDashboard(); }
    }
}
