/*
 * Describes an output table: a DataTable plus column captions, widths and editable columns.
 * Columns come from flat triples, and rows are filled by position.
 */
using System.Collections.Generic;
using System.Data;

namespace IxtaTix
{
    /// <summary>Таблица вывода: колонки, подписи, ширины и редактируемые поля.</summary>
    public class AgrTable
    {
        public DataTable Dt = new DataTable("t");
        public Dictionary<string, string> Caps = new Dictionary<string, string>();
        public Dictionary<string, object> Widths = new Dictionary<string, object>();
        public HashSet<string> Editable = new HashSet<string>();

        public AgrTable(params object[] cols)
        {
            // cols is read as triples of name, caption and type, for example ("Id", "Id",
            // typeof(int)), and a length not divisible by three throws.
            for (int i = 0; i < cols.Length; i += 3)
            {
                Dt.Columns.Add(new DataColumn((string)cols[i], (System.Type)cols[i + 2]));
                Caps[(string)cols[i]] = (string)cols[i + 1];
            }
        }

        public DataRow Add(params object[] values)
        {
            DataRow r = Dt.NewRow();
            // Values fill columns by position, and null is stored as DBNull, the DataTable marker
            // for a missing value.
            for (int i = 0; i < values.Length; i++) r[i] = values[i] ?? System.DBNull.Value;
            Dt.Rows.Add(r);
            return r;
        }
    }
}
