// Stand-in for the Vurdalakov.SqliteParser package: reads a table's rows through Microsoft.Data.Sqlite.
namespace Vurdalakov.SqliteParser
{
    using System;
    using Microsoft.Data.Sqlite;

    public class Field
    {
        /// <summary>Text as String, NULL as null.</summary>
        public Object Value { get; }

        public Field(Object value) => this.Value = value;
    }

    public class TableRecordReadEventArgs : EventArgs
    {
        public Field[] Fields { get; }

        public TableRecordReadEventArgs(Field[] fields) => this.Fields = fields;
    }

    public class SqliteFileReader : IDisposable
    {
        private readonly SqliteConnection connection;

        public event EventHandler<TableRecordReadEventArgs> TableRecordRead;

        public SqliteFileReader(String filePath)
        {
            this.connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = filePath, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            this.connection.Open();
        }

        /// <summary>Raises <see cref="TableRecordRead"/> once per row, in order.</summary>
        public void ReadTable(String tableName)
        {
            using var command = this.connection.CreateCommand();
            command.CommandText = $"SELECT * FROM \"{tableName.Replace("\"", "\"\"")}\"";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var fields = new Field[reader.FieldCount];
                for (var i = 0; i < fields.Length; i++)
                {
                    fields[i] = new Field(reader.IsDBNull(i) ? null : reader.GetValue(i));
                }
                this.TableRecordRead?.Invoke(this, new TableRecordReadEventArgs(fields));
            }
        }

        public void Dispose() => this.connection.Dispose();
    }
}
