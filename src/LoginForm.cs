/*
 * Builds the login window and checks the typed e-mail and the masked second field against Usuarios
 * joined to Setores. A matching row's name, e-mail and sector description go to a new
 * DashboardForm, which is shown before this window closes. No match, or an empty field, shows a
 * message box and leaves the window open. EncerrarSemJanelaVisivel is attached to both windows and
 * ends the message loop that Program runs without a main form, once a closing window leaves
 * nothing visible.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DorveTec
{
    public class LoginForm : Form
    {
        private TextBox txtEmail;
        private TextBox txtSenha;
        private Button btnEntrar;

        /// <summary>
        /// This is read when the form is built, so a configuration with no connection string named
        /// DorveTec makes the constructor throw, not the first click.
        /// </summary>
        private string connectionString = ConfigurationManager.ConnectionStrings["DorveTec"].ConnectionString;

        public LoginForm()
        {
            this.Text = "Login";
            this.Size = new Size(400, 300);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(240, 240, 240);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;

            Label lblTitle = new Label()
            {
                Text = "Login",
                Font = new Font("Segoe UI", 20, FontStyle.Bold),
                ForeColor = Color.FromArgb(28, 78, 146),
                AutoSize = true,
                Location = new Point(20, 20)
            };
            this.Controls.Add(lblTitle);

            this.Controls.Add(new Label() { Text = "E-mail", Location = new Point(20, 75), Font = new Font("Segoe UI", 10), AutoSize = true });
            txtEmail = new TextBox() { Location = new Point(20, 100), Width = 340, Font = new Font("Segoe UI", 10) };
            this.Controls.Add(txtEmail);

            this.Controls.Add(new Label() { Text = "Senha", Location = new Point(20, 135), Font = new Font("Segoe UI", 10), AutoSize = true });
            txtSenha = new TextBox() { Location = new Point(20, 160), Width = 340, Font = new Font("Segoe UI", 10), UseSystemPasswordChar = true };
            this.Controls.Add(txtSenha);

            btnEntrar = new Button()
            {
                Text = "Entrar",
                Width = 120,
                Height = 35,
                Location = new Point(20, 205),
                BackColor = Color.FromArgb(28, 78, 146),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };
            btnEntrar.FlatAppearance.BorderSize = 0;
            btnEntrar.Click += BtnEntrar_Click;
            this.Controls.Add(btnEntrar);
            // Pressing Enter in either text box clicks Entrar, so the keyboard runs the same
            // checks as the mouse.
            this.AcceptButton = btnEntrar;

            this.FormClosed += EncerrarSemJanelaVisivel;
        }

        // O programa termina quando se fecha uma janela e nenhuma outra fica à vista
        private static void EncerrarSemJanelaVisivel(object sender, FormClosedEventArgs e)
        {
            // The closing form is left out so it can't count itself, and hidden windows don't
            // count. At login the dashboard is already shown when this window closes, so the check
            // finds it visible and the program keeps running.
            if (!Application.OpenForms.Cast<Form>().Any(f => f != sender && f.Visible)) Application.Exit();
        }

        private void BtnEntrar_Click(object sender, EventArgs e)
        {
            // The e-mail must contain a non-blank character, but the password only has to be
            // non-empty, so a password of spaces reaches the query.
            if (string.IsNullOrWhiteSpace(txtEmail.Text) || string.IsNullOrEmpty(txtSenha.Text))
            {
                MessageBox.Show("Informe o e-mail e a senha.", "Login", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // These are declared outside the usings so the values outlive the connection. Every
            // path that reaches the window switch below has assigned all three from the row.
            string nome, email, setor;
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();

                // With the inner join, a user whose ID_Setor matches no sector gives no row and is
                // told the pair is wrong. If several rows match, only the first is read.
                string sql = @"
                    SELECT u.Nome, u.Email, s.Descricao
                    FROM Usuarios u
                    INNER JOIN Setores s ON u.ID_Setor = s.ID
                    WHERE u.Email = @email AND u.Senha = @senha";

                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    // The typed text goes in as parameters, untrimmed, so it is compared exactly
                    // as entered and never becomes part of the SQL text.
                    cmd.Parameters.AddWithValue("@email", txtEmail.Text);
                    cmd.Parameters.AddWithValue("@senha", txtSenha.Text);

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (!reader.Read())
                        {
                            MessageBox.Show("E-mail ou senha incorretos.", "Login", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                        // A database null comes out as an empty string, because that is what
                        // ToString gives on DBNull.
                        nome = reader["Nome"].ToString();
                        email = reader["Email"].ToString();
                        setor = reader["Descricao"].ToString();
                    }
                }
            }

            // By this point the connection and reader are already disposed, so the window switch
            // holds no database resources.
            this.Hide();
            DashboardForm dashboard = new DashboardForm(nome, email, setor);
            dashboard.FormClosed += EncerrarSemJanelaVisivel;
            // Show has to come before Close. If the login closed first, the close handler would
            // find no visible window and end the program.
            dashboard.Show();
            this.Close();
        }
    }
}
