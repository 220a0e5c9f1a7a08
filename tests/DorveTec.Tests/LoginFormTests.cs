/*
 * Drives LoginForm against the shared database in three cases. The program is started through its
 * entry point, a correct pair opens the dashboard, and a wrong pair or an empty field only shows a
 * message.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static DorveTec.Tests.Banco;

namespace DorveTec.Tests
{
    [Collection("Banco")]
    public class LoginFormTests
    {
        [Fact]
        public void StartOpensTheLoginWindowAndClosingItEndsTheProgram()
        {
            LoginForm shown = null;
            // This Timer is the Windows Forms one, so it ticks inside the message loop that Main
            // starts.
            using (var timer = new Timer { Interval = 200 })
            {
                timer.Tick += (s, e) =>
                {
                    shown = Application.OpenForms.OfType<LoginForm>().FirstOrDefault(f => f.Visible);
                    shown?.Close();
                };
                timer.Start();
                // Main blocks in Application.Run until closing the login window calls
                // Application.Exit. If that never happened, the test would not return.
                typeof(LoginForm).Assembly.EntryPoint.Invoke(null, null);
            }
            Assert.NotNull(shown);
        }

        [Fact]
        public void RightPairHidesTheLoginAndOpensTheDashboardForThatUser()
        {
            using (var login = new LoginForm())
            {
                login.Show();
                Field<TextBox>(login, "txtEmail").Text = "carla@dorvetec.com";
                Field<TextBox>(login, "txtSenha").Text = "senha3";
                // A correct pair opens no message box, so the list comes back empty.
                var messages = WithDialogs(() => Field<Button>(login, "btnEntrar").PerformClick());

                Assert.Empty(messages);
                Assert.False(login.Visible);
                using (var dashboard = Application.OpenForms.OfType<DashboardForm>().Single())
                {
                    Assert.True(dashboard.Visible);
                    // The values come from the matched row: the third seeded user, in sector 1,
                    // TI.
                    Assert.Equal("Carla", Field<string>(dashboard, "usuarioNome"));
                    Assert.Equal("carla@dorvetec.com", Field<string>(dashboard, "usuarioEmail"));
                    Assert.Equal("TI", Field<string>(dashboard, "usuarioSetor"));
                }
            }
        }

        /// <summary>
        /// The first case pairs the first user's e-mail with the second user's password, so the
        /// query finds no row. The second case fails the empty-field check before any query runs.
        /// </summary>
        [Theory]
        [InlineData("ana@dorvetec.com", "senha2", "E-mail ou senha incorretos.")]
        [InlineData("ana@dorvetec.com", "", "Informe o e-mail e a senha.")]
        public void WrongPairOrEmptyFieldGivesAMessageAndOpensNothing(string email, string senha, string message)
        {
            using (var login = new LoginForm())
            {
                login.Show();
                Field<TextBox>(login, "txtEmail").Text = email;
                Field<TextBox>(login, "txtSenha").Text = senha;
                var messages = WithDialogs(() => Field<Button>(login, "btnEntrar").PerformClick());

                // Expects exactly one message, the login window still shown, and no dashboard
                // opened.
                Assert.Equal(new[] { message }, messages);
                Assert.True(login.Visible);
                Assert.Empty(Application.OpenForms.OfType<DashboardForm>());
            }
        }
    }
}
