/*
 * Runs ListenSQL against a new database file for each test. Reading a table makes the file and its
 * tables. UpdateDB writes back rows added, changed or deleted in a DataTable.
 * DeleteUnitFromDB_ViaUnitID removes a unit's rows, and date columns read back as DateTime.
 */
using System;
using System.Data;
using System.IO;
using Xunit;
using ZalleRia;

namespace ZalleRia.Tests
{
    /// <summary>
    /// Each test works on a database file of its own that does not exist until ListenSQL makes it.
    /// </summary>
    public class ListenSQLTests : IDisposable
    {
        /// <summary>
        /// A GUID name keeps each test's file apart, so no test sees another's rows.
        /// </summary>
        private readonly string dbFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".db");
        private readonly ListenSQL listenDB = new ListenSQL();

        public ListenSQLTests()
        {
            // The path is set before any query, so ListenSQL works on this test's file.
            listenDB.DBFilePath = dbFile;
        }

        public void Dispose()
        {
            File.Delete(dbFile);
        }

        private DataTable Fill(string query)
        {
            DataTable table = new DataTable();
            // Every read through this helper must succeed, so a failed query stops the test here.
            Assert.True(listenDB.FillTableFromQuery(query, table));
            return table;
        }

        /// <summary>Writes one Inventory row for each UnitID, the way DBControl.AddRecord does.</summary>
        private void AddInventoryRows(params int[] unitIDs)
        {
            // Reading first gives a DataTable shaped like Inventory, so NewRow has every column.
            DataTable inventory = Fill("SELECT * FROM Inventory");
            foreach (int unitID in unitIDs)
            {
                DataRow row = inventory.NewRow();
                row["UnitID"] = unitID;
                row["Status"] = "IN";
                row["RetByDate"] = new DateTime(2026, 12, 1, 14, 5, 0);
                inventory.Rows.Add(row);
            }
            Assert.True(listenDB.UpdateDB(inventory, "Inventory"));
        }

        [Fact]
        public void MissingFileIsCreatedAndAnAddedRowIsWrittenBack()
        {
            DataTable inventory = Fill("SELECT * FROM Inventory");
            // The first read alone made the file, and Maintenance exists too with its LogDate
            // column.
            Assert.True(File.Exists(dbFile));
            Assert.True(Fill("SELECT * FROM Maintenance").Columns.Contains("LogDate"));

            DataRow row = inventory.NewRow();
            row["UnitID"] = 7;
            row["Status"] = "IN";
            inventory.Rows.Add(row);
            Assert.True(listenDB.UpdateDB(inventory, "Inventory"));

            Assert.Equal(1, listenDB.GetNumRecords("SELECT COUNT(*) FROM Inventory WHERE UnitID = 7"));
            // ISBN was never set on the row, yet it reads back as a long rather than DBNull.
            Assert.IsType<long>(Fill("SELECT * FROM Inventory").Rows[0]["ISBN"]);
        }
    
        [Fact]
        public void ChangedCellAndDeletedRowGoBack()
        {
            AddInventoryRows(1, 2);
            DataTable inventory = Fill("SELECT * FROM Inventory ORDER BY UnitID");
            inventory.Rows[0]["Status"] = "OUT";
            inventory.Rows[1].Delete();
            Assert.True(listenDB.UpdateDB(inventory, "Inventory"));

            DataTable reread = Fill("SELECT * FROM Inventory");
            Assert.Single(reread.Rows);
            // Integer columns read back as long, so the expected UnitID is 1L.
            Assert.Equal(1L, reread.Rows[0]["UnitID"]);
            Assert.Equal("OUT", reread.Rows[0]["Status"]);
        }

        [Fact]
        public void DeleteUnitRemovesEveryRowOfThatUnitOnly()
        {
            // Unit 7 gets two rows, showing that every row with that UnitID goes.
            AddInventoryRows(7, 8, 7);
            Assert.True(listenDB.DeleteUnitFromDB_ViaUnitID(7));
            Assert.Equal(0, listenDB.GetNumRecords("SELECT COUNT(*) FROM Inventory WHERE UnitID = 7"));
            Assert.Equal(1, listenDB.GetNumRecords("SELECT COUNT(*) FROM Inventory WHERE UnitID = 8"));
        }

        [Fact]
        public void DateColumnsReadBackAsDateTime()
        {
            AddInventoryRows(3);
            // The stored date and time come back as the same DateTime value.
            Assert.Equal(new DateTime(2026, 12, 1, 14, 5, 0), (DateTime)Fill("SELECT * FROM Inventory").Rows[0]["RetByDate"]);
            Assert.Equal(typeof(DateTime), Fill("SELECT * FROM Maintenance").Columns["LogDate"].DataType);
        }
    }
}
