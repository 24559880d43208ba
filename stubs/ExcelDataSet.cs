// Replacement for ExcelDataReader.DataSet (not served): AsDataSet over the real ExcelDataReader reader,
// one DataTable per sheet; with UseHeaderRow the first row gives the column names, made unique.
using System;
using System.Data;

namespace ExcelDataReader
{
    public class ExcelDataTableConfiguration
    {
        public bool UseHeaderRow { get; set; }
    }

    public class ExcelDataSetConfiguration
    {
        public Func<IExcelDataReader, ExcelDataTableConfiguration> ConfigureDataTable { get; set; }
    }

    public static class ExcelDataReaderExtensions
    {
        public static DataSet AsDataSet(this IExcelDataReader reader, ExcelDataSetConfiguration configuration)
        {
            var result = new DataSet();
            do
            {
                bool header = configuration?.ConfigureDataTable?.Invoke(reader)?.UseHeaderRow ?? false;
                var table = new DataTable(reader.Name);
                while (reader.Read())
                {
                    for (int i = table.Columns.Count; i < reader.FieldCount; i++)
                    {
                        string name = header ? Convert.ToString(reader.GetValue(i)) : null;
                        if (string.IsNullOrWhiteSpace(name) || table.Columns.Contains(name))
                        {
                            // An empty header cell gets "Column_" plus its index here.
                            // ExcelDataReader.DataSet builds the name from EmptyColumnNamePrefix,
                            // "Column" by default, with no underscore.
                            name = (string.IsNullOrWhiteSpace(name) ? "Column" : name) + "_" + i;
                        }
                        table.Columns.Add(name, typeof(object));
                    }
                    if (header)
                    {
                        header = false;
                        continue;
                    }
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    table.Rows.Add(values);
                }
                result.Tables.Add(table);
            } while (reader.NextResult());
            return result;
        }
    }
}
