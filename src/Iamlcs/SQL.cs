using System;
using System.Configuration;
using Npgsql;

namespace Iamlcs {

    public class SQL {

        public NpgsqlConnection Connection;
        public String CommandText;
        public int RowsAffected;

        public SQL(String name) {
            Connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings[name].ConnectionString);
        }

        // Runs CommandText (delete, insert, update or any other statement) and keeps the rows it affected.
        public void DoDIU() {
            Connection.Open();
            NpgsqlCommand command = new NpgsqlCommand(CommandText, Connection);
            RowsAffected = command.ExecuteNonQuery();
            Connection.Close();
        }
    }
}
