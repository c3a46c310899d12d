using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;

namespace Fb2pg
{
    /// <summary>
    /// Información básica sobre los índices en la base de datos Firebird.
    /// </summary>
    public class TablasIndices
    {
        /// <summary>
        /// Nombre de la tabla donde está definido el índice.
        /// </summary>
        private string tabla = null;

        /// <summary>
        /// Nombre del índice.
        /// </summary>
        private string nombreIndice = null;

        /// <summary>
        /// Lista de campos separados por comas por los que está formado el índice.
        /// </summary>
        private string campos = null;

        /// <summary>
        /// Si está marcado como true es un campo único (no se permiten valores duplicados).
        /// </summary>
        private bool unico;

        /// <summary>
        /// Nombre de la tabla donde está definido el índice.
        /// </summary>
        public string Tabla
        {
            get { return tabla; }
            set { tabla = value; }
        }

        /// <summary>
        /// Nombre del índice.
        /// </summary>
        public string NombreIndice
        {
            get { return nombreIndice; }
            set { nombreIndice = value; }
        }

        /// <summary>
        /// Lista de campos separados por comas por los que está formado el índice. Siguen el orden
        /// en el que fueorn añadidos.
        /// </summary>
        public string Campos
        {
            get { return campos; }
            set { campos = value; }
        }

        /// <summary>
        /// Si está marcado como true es un campo único (no se permiten valores duplicados).
        /// </summary>
        public bool Unico
        {
            get { return unico; }
            set { unico = value; }
        }

        /// <summary>
        /// Constructor para simplificar la creación.
        /// </summary>
        /// <param name="t">Nombre de la tabla.</param>
        /// <param name="n">Nombre del índice.</param>
        /// <param name="c">Lista de campos separados por comas.</param>
        /// <param name="u">Si es true no se permitirán valores duplicados.</param>
        public TablasIndices(string t, string n, string c, bool u)
        {
            // Names are lower-cased here because PostgreSQL folds unquoted identifiers to lower
            // case; a null argument throws.
            tabla = t.ToLowerInvariant();
            nombreIndice = n.ToLowerInvariant();
            campos = c.ToLowerInvariant();
            unico = u;
        }

        /// <summary>
        /// Rellena las listas de índices existentes en la base de datos.
        /// </summary>
        /// <param name="conn">Conexión a la base de datos origen.</param>
        /// <param name="lista">Lista que contendrá toda la información de los índices en la base
        /// de datos.</param>
        public static void RellenaListaTablasIndices(DbConnection conn, List<TablasIndices> lista)
        {
            // A null connection or list leaves the list untouched rather than throwing.
            if (conn == null || lista == null)
                return;

            // The schema table gives one row per index with its flags; the column names come from
            // a separate query.
            DataTable dt = conn.GetSchema("Indexes");

            DataTable dt2 = new DataTable();
            using (DbCommand dbc = conn.CreateCommand())
            {
                // The ordering by field position keeps the columns in index order, e.g. segments
                // 0,1,2 give "a,b,c"; the ordering by index name keeps each index's segments
                // contiguous for the early break below.
                dbc.CommandText = "SELECT * FROM rdb$index_segments ORDER BY rdb$index_name,rdb$field_position";
                dt2.Load(dbc.ExecuteReader());
            }

            int maxRows = dt.Rows.Count;
            int maxRows2 = dt2.Rows.Count;
            for (int i = 0; i < maxRows; i++)
            {
                DataRow dr = dt.Rows[i];
                // Only user indexes that are active and not primary keys are kept, since primary
                // keys are migrated apart.
                if (Convert.ToInt32(dr["IS_SYSTEM_INDEX"].ToString()) == 0 &&
                    Convert.ToInt32(dr["IS_INACTIVE"].ToString()) == 0 &&
                    !Convert.ToBoolean(dr["IS_PRIMARY"].ToString()))
                {
                    // Para cada índice que no es del sistema.
                    string tabla2 = dr["TABLE_NAME"].ToString();
                    string nomIndice = dr["INDEX_NAME"].ToString();
                    // Only a value of exactly 1 counts as unique; any other value, including 0,
                    // means duplicates are allowed.
                    bool unico2 = (Convert.ToInt32(dr["IS_UNIQUE"].ToString()) == 1);

                    // An index with no matching segments, such as an expression index, still gets
                    // added, with an empty column list (ToString gives null for an empty collection).
                    CommaDelimitedStringCollection campos2 = new CommaDelimitedStringCollection();
                    bool encontrado2 = false;
                    for (int j = 0; j < maxRows2; j++)
                    {
                        // Segment names come back padded to the column width, so they are trimmed
                        // before comparing; the schema's INDEX_NAME is compared as it stands.
                        if (nomIndice.Equals(dt2.Rows[j]["RDB$INDEX_NAME"].ToString().Trim()))
                        {
                            campos2.Add(dt2.Rows[j]["RDB$FIELD_NAME"].ToString());
                            encontrado2 = true;
                        }
                        else
                            if (encontrado2) // Si ya encontró la fila y ha dejado de estar en ella
                            break;
                    }

                    lista.Add(new TablasIndices(tabla2, nomIndice, campos2.ToString() ?? String.Empty, unico2));
                }
            }
        }
    }
}
