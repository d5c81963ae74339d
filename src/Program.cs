/*
 * Runs batches of SQL commands read from files in a work folder, one command at a time, through a
 * single reused SQL helper. Each failure or zero-row result is recorded as a message and command
 * pair. Each file is then moved to a sqlexecuted or sqlerrors subfolder by that outcome, and a
 * file with errors gets one Mail built per recorded error.
 */
using System;
using System.IO;
using System.Text;
using Iamlcs;
using System.Collections.Generic;
using System.Net.Mail;
using System.Net;

namespace syncamlcs {

    class Program {

        static void Main(string[] args) {

            // One SQL object serves every command of every file, so its CommandText and
            // RowsAffected are overwritten on each pass.
            SQL sql = new SQL("AlphaII");

            String workdir = @"E:\inetpub\sync.example\api\sqlcommands";
            if (System.Environment.MachineName == "DEVPC") {
                workdir = @"C:\Users\dev\SkyDrive\Documents\dev\sync.example\api\sqlcommands";
            }
            // A first command-line argument overrides both built-in folders.
            if (args.Length > 0) workdir = args[0];


            DirectoryInfo commandsDir = new DirectoryInfo(workdir);

            // GetFiles lists only the folder's own files, so files already moved into the
            // subfolders are not picked up again.
            foreach (FileInfo sourceFile in commandsDir.GetFiles()) {
                StreamReader sr = new StreamReader(sourceFile.FullName, System.Text.Encoding.UTF8);
                String sourceContent = sr.ReadToEnd();
                sr.Close();

                // For example, "A--###--B--###--" yields two commands, A and B; the empty piece
                // after the last separator is dropped, but whitespace-only pieces are kept and
                // executed.
                String[] commands = sourceContent.Split(new string[]{"--###--"}, System.StringSplitOptions.RemoveEmptyEntries);
                List<KeyValuePair<String, String>> errors = new List<KeyValuePair<String, String>>();

                foreach (String command in commands) {
                    try {

                        sql.CommandText = command;
                        sql.DoDIU();
                        // A command that runs but changes no rows also counts as an error, so an
                        // UPDATE matching nothing sends the whole file to sqlerrors.
                        if (sql.RowsAffected == 0) {
                            errors.Add(new KeyValuePair<String, String>("Aucune ligne affectée", command));
                        }

                    } catch (Exception ex) {
                        errors.Add(new KeyValuePair<String, String>(ex.Message, command));
                        // The connection is closed only if it is still open.
                        if (sql.Connection.State == System.Data.ConnectionState.Open) sql.Connection.Close();
                    }

                    // Each command is followed by a one-second pause, so a file of ten commands
                    // takes at least ten seconds.
                    System.Threading.Thread.Sleep(1000);
                }

                if (errors.Count == 0) {
                    // MoveTo replaces a file of the same name already in the target folder.
                    sourceFile.MoveTo(Path.Combine(workdir, "sqlexecuted", sourceFile.Name), overwrite: true);
                } else {
                    sourceFile.MoveTo(Path.Combine(workdir, "sqlerrors", sourceFile.Name), overwrite: true);

                    //E-mails administrateur
                    try {

                        SmtpClient smtp = new SmtpClient();
                        smtp.Host = System.Configuration.ConfigurationManager.AppSettings["SmtpHost"];
                        smtp.Credentials = new NetworkCredential(@"sync@mail.example", System.Configuration.ConfigurationManager.AppSettings["SmtpPassword"]);
                        // The body puts the failing command first and the error message after it.
                        foreach (KeyValuePair<String, String> error in errors) {
                            Mail mail = new Mail(
                                smtp, 
                                to: new MailAddress("admin@mail.example"), 
                                from: "sync@mail.example",
                                bodyEncodingWeb: System.Text.Encoding.UTF8,
                                subject: "SQL error : " + sourceFile.Name,
                                bodyPath: null,
                                bodyContent: error.Value + System.Environment.NewLine + error.Key);
                        }

                    } catch (Exception ex) {
                        Console.WriteLine(ex.Message);
                        // Marks the run as failed; waits for a key only at a visible console, so an
                        // unattended run goes on with the remaining files.
                        Environment.ExitCode = 1;
                        if (Environment.UserInteractive && !Console.IsInputRedirected) {
                            Console.Read();
                        }
                    }

                }


            }


        }
    }
}
