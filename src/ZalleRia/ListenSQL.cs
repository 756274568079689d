using System;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace ZalleRia {
    /// <summary>
    /// Reads and writes the Inventory and Maintenance tables of the SQLite database at DBFilePath.
    /// Every call opens its own connection. A failure is logged and reported by the return value.
    /// </summary>
    public class ListenSQL {

        /// <summary>The full path of the database file.</summary>
        public String DBFilePath { get; set; }

        // ISBN is the row's own key. tag and Compress are kept but never shown by DBControl.
        private const String CreateTables =
            "CREATE TABLE Inventory (ISBN INTEGER PRIMARY KEY AUTOINCREMENT, tag INTEGER, UnitID INTEGER, " +
            "Model TEXT, Serial TEXT, Battery INTEGER, Firmware TEXT, DSPVer TEXT, ChanName TEXT, " +
            "AutoPower TEXT, JackSense TEXT, ExpMode TEXT, LButton TEXT, IRSeek TEXT, ChanNum INTEGER, " +
            "SQuiet TEXT, Squelch INTEGER, RSSI INTEGER, BattCycles INTEGER, ChanLock INTEGER, LowCut TEXT, " +
            "Bandwidth TEXT, Stereo INTEGER, LiteSense INTEGER, ChanMatrix BLOB, AutoChans INTEGER, " +
            "DefVolume TEXT, IRAutoOff TEXT, NearField INTEGER, HumFreq INTEGER, InDate DATETIME, " +
            "OutDate DATETIME, RetByDate DATETIME, VCheckOut BOOLEAN, Status TEXT, Service TEXT, " +
            "UserFirstName TEXT, UserLastName TEXT, UserAddr TEXT, UserCity TEXT, UserState TEXT, " +
            "UserZip TEXT, UserID TEXT, UserPhone TEXT, PhotoID BLOB, MaintLog TEXT, VenueName TEXT, " +
            "Compress INTEGER); " +
            "CREATE TABLE Maintenance (ISBN INTEGER PRIMARY KEY AUTOINCREMENT, tag INTEGER, UnitID INTEGER, " +
            "Status TEXT, Model TEXT, Serial TEXT, Battery INTEGER, Firmware TEXT, DSPVer TEXT, " +
            "MaintLog TEXT, LogDate DATETIME);";

        /// <summary>Opens the database, creating the file with both tables when it is missing.</summary>
        private SQLiteConnection OpenDB() {
            Boolean isNew = !File.Exists(DBFilePath);
            SQLiteConnection conn = new SQLiteConnection("Data Source=" + DBFilePath);
            conn.Open();
            if (isNew) {
                using (SQLiteCommand cmd = new SQLiteCommand(CreateTables, conn)) {
                    cmd.ExecuteNonQuery();
                }
            }
            return conn;
        }

        /// <summary>Runs a count query and gives its result, or 0 when the query fails.</summary>
        public int GetNumRecords(String countQuery) {
            try {
                using (SQLiteConnection conn = OpenDB())
                using (SQLiteCommand cmd = new SQLiteCommand(countQuery, conn)) {
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
            catch (Exception e) {
                iDSPLog.WriteLine("ListenSQL.GetNumRecords() failed: " + e.Message);
                return 0;
            }
        }

        /// <summary>Fills table with the rows and columns the query gives.</summary>
        public Boolean FillTableFromQuery(String query, DataTable table) {
            try {
                using (SQLiteConnection conn = OpenDB())
                using (SQLiteDataAdapter adapter = new SQLiteDataAdapter(query, conn)) {
                    adapter.Fill(table);
                }
                return true;
            }
            catch (Exception e) {
                iDSPLog.WriteLine("ListenSQL.FillTableFromQuery() failed: " + e.Message);
                return false;
            }
        }

        /// <summary>Writes the added, changed and deleted rows of table back to tableName.</summary>
        public Boolean UpdateDB(DataTable table, String tableName) {
            try {
                using (SQLiteConnection conn = OpenDB())
                using (SQLiteDataAdapter adapter = new SQLiteDataAdapter("SELECT * FROM " + tableName, conn))
                using (SQLiteCommandBuilder builder = new SQLiteCommandBuilder(adapter)) {
                    // Rows are found by ISBN alone, so a changed row is never refused over how a
                    // date or a blob in one of its other columns reads back.
                    builder.ConflictOption = ConflictOption.OverwriteChanges;
                    adapter.Update(table);
                }
                return true;
            }
            catch (Exception e) {
                iDSPLog.WriteLine("ListenSQL.UpdateDB() failed on " + tableName + ": " + e.Message);
                return false;
            }
        }

        /// <summary>Deletes every Inventory row of the unit uID.</summary>
        public Boolean DeleteUnitFromDB_ViaUnitID(ushort uID) {
            try {
                using (SQLiteConnection conn = OpenDB())
                using (SQLiteCommand cmd = new SQLiteCommand("DELETE FROM Inventory WHERE UnitID = @UnitID", conn)) {
                    cmd.Parameters.AddWithValue("@UnitID", uID);
                    cmd.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception e) {
                iDSPLog.WriteLine("ListenSQL.DeleteUnitFromDB_ViaUnitID() failed: " + e.Message);
                return false;
            }
        }
    }
}
