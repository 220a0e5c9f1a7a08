/*
 * This is a shared xUnit fixture. One instance starts the database server process and seeds it. It
 * is disposed after the last test of the Banco collection, which kills the process and deletes the
 * SQLite file. Tests read private controls with Field, let queued events run with Pump, and
 * capture or answer modal windows with WithDialogs. Test parallelization is off for the whole
 * assembly, so tests sharing this one database and the process-wide list of open forms never run
 * at the same time.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorveTec.Tests
{
    // Starts the SQL Server stand-in on a fresh SQLite file, on the port of the tests' App.config,
    // and loads database/schema.sql with these rows:
    // Aberto 2, Em Andamento 1, Pendente Correção 1, Concluído 3, Cancelado 1 (no attendant);
    // TI (Ana 2, Carla 2) 4, Financeiro (Bruno 3) 3.
    public class Banco : IDisposable
    {
        private readonly Process server;
        private readonly string file = Path.Combine(Path.GetTempPath(), "dorvetec-" + Guid.NewGuid() + ".sqlite");

        public Banco()
        {
            var connectionString = ConfigurationManager.ConnectionStrings["DorveTec"].ConnectionString;
            var port = int.Parse(new SqlConnectionStringBuilder(connectionString).DataSource.Split(',')[1]);
            // Walks up from the test output directory to the folder holding the solution file.
            // TrimEnd is needed because BaseDirectory ends in a slash, and GetDirectoryName would
            // otherwise return that same folder.
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "DorveTec.slnx"))) root = Path.GetDirectoryName(root.TrimEnd('/'));

            var dll = Path.Combine(root, "stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll");
            // The server DLL must already be built under the solution root. The quotes keep paths
            // that contain spaces as single arguments.
            server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" \"{file}\" {port}") { UseShellExecute = false });
            // Polls until the port accepts a connection. Tries 0 to 99 each sleep 200 ms after a
            // refusal, about 20 seconds in all. At try 100 the when filter is false, so the
            // SocketException ends the fixture's construction.
            for (int i = 0; ; i++)
            {
                try { new TcpClient("127.0.0.1", port).Close(); break; }
                catch (SocketException) when (i < 100) { Thread.Sleep(200); }
            }

            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();
                Exec(conn, File.ReadAllText(Path.Combine(root, "database/schema.sql")));
                foreach (var setor in new[] { "1,TI", "2,Financeiro" })
                    Exec(conn, "INSERT INTO Setores (ID, Descricao) VALUES (@p0, @p1)", setor.Split(','));
                foreach (var usuario in new[] { "1,Ana,ana@dorvetec.com,senha1,1", "2,Bruno,bruno@dorvetec.com,senha2,2", "3,Carla,carla@dorvetec.com,senha3,1" })
                    Exec(conn, "INSERT INTO Usuarios (ID, Nome, Email, Senha, ID_Setor) VALUES (@p0, @p1, @p2, @p3, @p4)", usuario.Split(','));
                // Ticket 7 names attendant 99, which matches no user. It therefore counts by
                // status but falls in no sector and no attendant.
                foreach (var chamado in new[] { "1,Aberto,1", "2,Aberto,2", "3,Em Andamento,1", "4,Concluído,2", "5,Concluído,2", "6,Concluído,3", "7,Cancelado,99", "8,Pendente Correção,3" })
                    Exec(conn, "INSERT INTO Chamados (ID, Status, ID_Atendente) VALUES (@p0, @p1, @p2)", chamado.Split(','));
            }
        }

        private static void Exec(SqlConnection conn, string sql, params string[] values)
        {
            using (var cmd = new SqlCommand(sql, conn))
            {
                // Values bind by position to @p0, @p1 and so on, and all of them are sent as
                // strings.
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
                cmd.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            // Waits for the process to end before deleting, so the server no longer has the file
            // open.
            server.Kill();
            server.WaitForExit();
            File.Delete(file);
        }

        public static T Field<T>(object owner, string name)
        {
            // An unknown field name leaves GetField null, and the call then throws
            // NullReferenceException. A T that doesn't match the field's value throws
            // InvalidCastException.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public static void Pump()
        {
            // Gives about 200 ms of message processing, so handlers queued by Show or by a check
            // change run before the test asserts.
            for (int i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(10); }
        }

        // Runs the action while a timer answers each modal window it opens: message boxes are
        // closed and their texts returned, any other window goes to answer.
        public static List<string> WithDialogs(Action action, Action<Form> answer = null)
        {
            var messages = new List<string>();
            var seen = new HashSet<Form>();
            // A Windows Forms timer ticks on the UI thread. It keeps ticking while action is
            // blocked inside a modal window's own loop, which is what lets it close that window.
            using (var timer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                timer.Tick += (s, e) =>
                {
                    // ToList copies the matches before any window is closed, since closing changes
                    // OpenForms. seen.Add makes sure each window is handled once, even if a later
                    // tick still finds it open.
                    foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && seen.Add(f)).ToList())
                    {
                        // A form with a private field named msgbox_text counts as a message box.
                        // Any other modal window is passed to answer, which must then be non-null.
                        var text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        if (text != null) { messages.Add((string)text.GetValue(form)); form.Close(); }
                        else answer(form);
                    }
                };
                timer.Start();
                action();
            }
            return messages;
        }
    }

    /// <summary>
    /// Every class marked Collection("Banco") gets this same Banco instance.
    /// </summary>
    [CollectionDefinition("Banco")]
    public class BancoCollection : ICollectionFixture<Banco> { }
}
