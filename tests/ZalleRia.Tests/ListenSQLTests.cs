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
        private readonly string dbFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".db");
        private readonly ListenSQL listenDB = new ListenSQL();

        public ListenSQLTests()
        {
            listenDB.DBFilePath = dbFile;
        }

        public void Dispose()
        {
            File.Delete(dbFile);
        }

        private DataTable Fill(string query)
        {
            DataTable table = new DataTable();
            Assert.True(listenDB.FillTableFromQuery(query, table));
            return table;
        }

        [Fact]
        public void MissingFileIsCreatedAndAnAddedRowIsWrittenBack()
        {
            DataTable inventory = Fill("SELECT * FROM Inventory");
            Assert.True(File.Exists(dbFile));
            Assert.True(Fill("SELECT * FROM Maintenance").Columns.Contains("LogDate"));

            DataRow row = inventory.NewRow();
            row["UnitID"] = 7;
            row["Status"] = "IN";
            inventory.Rows.Add(row);
            Assert.True(listenDB.UpdateDB(inventory, "Inventory"));

            Assert.Equal(1, listenDB.GetNumRecords("SELECT COUNT(*) FROM Inventory WHERE UnitID = 7"));
            Assert.IsType<long>(Fill("SELECT * FROM Inventory").Rows[0]["ISBN"]);
        }
    }
}
