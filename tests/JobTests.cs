/*
 * These tests run the built program as a separate dotnet process on a fresh temporary folder
 * holding one .sql file named after a unique tag. They then check which subfolder the file lands
 * in, the rows in the jobs table and the mails written to the mail folder. Each test instance gets
 * its own folder, tag and open connection, and the constructor creates both subfolders and the
 * table before Run is called.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Npgsql;
using Xunit;

namespace syncamlcs.Tests {

    // Runs the built program on a temporary folder, against the servers that stubs/services.sh started.
    public class JobTests {

        static String program = Path.Combine(AppContext.BaseDirectory, "syncamlcs.dll");
        static String mails = Path.Combine(AppContext.BaseDirectory, "../../../../mail/new");
        String dir = Directory.CreateTempSubdirectory().FullName;
        String tag = Guid.NewGuid().ToString("N");
        /// <summary>
        /// The connection string comes from the program's own config file, so the tests read the
        /// same database the program writes to.
        /// </summary>
        NpgsqlConnection db = new NpgsqlConnection(ConfigurationManager.OpenExeConfiguration(program).ConnectionStrings.ConnectionStrings["AlphaII"].ConnectionString);

        public JobTests() {
            Directory.CreateDirectory(Path.Combine(dir, "sqlexecuted"));
            Directory.CreateDirectory(Path.Combine(dir, "sqlerrors"));
            db.Open();
            new NpgsqlCommand("CREATE TABLE IF NOT EXISTS jobs (tag text)", db).ExecuteNonQuery();
        }

        void Run(String content) {
            File.WriteAllText(Path.Combine(dir, tag + ".sql"), content);
            // Standard input is redirected and closed at once, so the program sees end of input
            // instead of waiting on the console.
            Process process = Process.Start(new ProcessStartInfo("dotnet", new[] { program, dir }) { RedirectStandardInput = true });
            process.StandardInput.Close();
            process.WaitForExit();
        }

        [Fact]
        public void FileWhoseStatementsAllRunGoesToExecuted() {
            // An empty file is placed first, so NotEmpty proves the run overwrote it with the
            // script.
            File.WriteAllText(Path.Combine(dir, "sqlexecuted", tag + ".sql"), "");
            Run($"INSERT INTO jobs VALUES ('{tag}')\n--###--\nINSERT INTO jobs VALUES ('{tag}')\n--###--");

            Assert.NotEmpty(File.ReadAllText(Path.Combine(dir, "sqlexecuted", tag + ".sql")));
            NpgsqlCommand count = new NpgsqlCommand("SELECT count(*) FROM jobs WHERE tag = @tag", db);
            count.Parameters.AddWithValue("tag", tag);
            Assert.Equal(2L, count.ExecuteScalar());
        }

        [Fact]
        public void FailingFileGoesToErrorsWithOneMailPerFailure() {
            String update = $"UPDATE jobs SET tag = 'x' WHERE tag = '{tag}'";
            String insert = "INSERT INTO missing_table VALUES (1)";
            // The tag is fresh, so the update matches no rows, while the insert fails, giving two
            // mails.
            Run(update + "--###--" + insert);

            Assert.True(File.Exists(Path.Combine(dir, "sqlerrors", tag + ".sql")));
            // Each mail's body after the first blank line is base64 UTF-8, and sorting puts the
            // INSERT body before the UPDATE body.
            String[] bodies = Directory.GetFiles(mails).Select(File.ReadAllText)
                .Where(mail => mail.Contains("Subject: SQL error : " + tag + ".sql"))
                .Select(mail => Encoding.UTF8.GetString(Convert.FromBase64String(mail.Substring(mail.IndexOf("\n\n")))))
                .OrderBy(body => body).ToArray();
            Assert.Equal(2, bodies.Length);
            Assert.StartsWith(insert + Environment.NewLine, bodies[0]);
            Assert.Contains("relation \"missing_table\" does not exist", bodies[0]);
            Assert.Equal(update + Environment.NewLine + "Aucune ligne affectée", bodies[1]);
        }
    }
}
