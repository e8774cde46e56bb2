using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ServiceHoaDonDauVao.Tests
{
    /// <summary>
    /// AccessDL against the SQL Server stand-in (stubs/sqlserver.py) on a free loopback port.
    /// </summary>
    public sealed class AccessDLTests : IDisposable
    {
        private readonly Process _server;
        private readonly AccessDL _db;

        public AccessDLTests()
        {
            _server = TestEnv.StartStub("sqlserver.py", $"--db \"{Path.Combine(TestEnv.TempDir(), "test.db")}\"", out int port);
            _db = new AccessDL($"Data Source=127.0.0.1,{port};Initial Catalog=hddv;User ID=sa;Password=stub;Encrypt=false");
        }

        public void Dispose()
        {
            _server.Kill();
            _server.Dispose();
        }

        [Fact]
        public void Procedure_ChangesRows_AndQueriesReturnThem()
        {
            _db.ExecuteNonQuery(CommandType.Text, "CREATE TABLE items (id INTEGER, code TEXT, name TEXT, price REAL, active INTEGER, created TEXT, qty INTEGER)");
            _db.ExecuteNonQuery(CommandType.Text, "CREATE PROCEDURE add_item @id bigint, @code varchar(10), @name nvarchar(50), @price decimal(9,2), @active bit, @created datetime, @qty int, @new_id int OUTPUT AS "
                + "INSERT INTO items VALUES (@id, @code, @name, @price, @active, @created, @qty)");
            _db.ExecuteNonQuery(CommandType.Text, "CREATE PROCEDURE add_qty @by float AS UPDATE items SET qty = COALESCE(qty, 0) + @by; SELECT 1");

            SqlParameter newId = _db.CreateOutputPara("@new_id", SqlDbType.Int, 0);
            int added = _db.ExecuteNonQuery("add_item", new[]
            {
                _db.CreateInputPara("@id", SqlDbType.BigInt, 0, 5000000000L), _db.CreateInputPara("@code", SqlDbType.VarChar, 10, "PEN"),
                _db.CreateInputPara("@name", SqlDbType.NVarChar, 50, "Bút bi"), _db.CreateInputPara("@price", SqlDbType.Decimal, 0, 12.5m),
                _db.CreateInputPara("@active", SqlDbType.Bit, 0, true), _db.CreateInputPara("@created", SqlDbType.DateTime, 0, new DateTime(2024, 1, 31, 10, 20, 30)),
                _db.CreateInputPara("@qty", SqlDbType.Int, 0, null), newId,
            });
            _db.ExecuteNonQuery(CommandType.Text, "INSERT INTO items (id, name) VALUES (2, 'Ink')");

            Assert.Equal(1, added);
            Assert.Equal(DBNull.Value, newId.Value);
            Assert.Equal(2, _db.ExecuteNonQuery("add_qty", new[] { _db.CreateInputPara("@by", SqlDbType.Float, 0, 3.0) }));

            DataTable table = _db.ExecuteDataTable(CommandType.Text, "SELECT id, code, name, price, active, created, qty FROM items ORDER BY id DESC");
            Assert.Equal(new[] { "id", "code", "name", "price", "active", "created", "qty" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new object[] { 5000000000L, "PEN", "Bút bi", 12.5, 1L, "2024-01-31 10:20:30.000", 3L }, table.Rows[0].ItemArray);
            Assert.Equal(DBNull.Value, table.Rows[1]["code"]);

            DataSet set = _db.ExecuteDataset(CommandType.Text, "SELECT name FROM items WHERE id = 2; SELECT COUNT(*) AS n FROM items");
            Assert.Equal(2, set.Tables.Count);
            Assert.Equal("Ink", set.Tables[0].Rows[0]["name"]);
            Assert.Equal(2L, set.Tables[1].Rows[0]["n"]);

            Assert.Equal(1L, _db.ExecuteScalar(CommandType.Text, "SELECT COUNT(*) FROM items WHERE name = @name",
                new[] { _db.CreateInputPara("@name", SqlDbType.NVarChar, 50, "Ink") }));
        }

        [Fact]
        public void ErrorPaths_EmptyNameAndFailingStatement()
        {
            Assert.Throws<ArgumentNullException>(() => _db.ExecuteNonQuery("", null));
            Assert.Throws<ArgumentNullException>(() => _db.ExecuteDataTable(""));
            Assert.Throws<ArgumentNullException>(() => _db.ExecuteScalar(""));

            Assert.Throws<SqlException>(() => _db.ExecuteDataTable(CommandType.Text, "SELECT * FROM missing"));
            Assert.Throws<SqlException>(() => _db.ExecuteNonQuery("missing_procedure", null));
            Assert.Equal(7L, _db.ExecuteScalar(CommandType.Text, "SELECT 7"));
        }
    }
}
