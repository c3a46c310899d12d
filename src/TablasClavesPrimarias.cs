using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.Common;

namespace Fb2pg
{
    /// <summary>
    /// Gestiona la lista de las claves primarias
    /// </summary>
    public class TablasClavesPrimarias
    {
        private String tabla;
        private String listaCampos;

        #region "Propiedades"
        public String Tabla { 
            get 
            { 
                return tabla;
            } 
            set 
            { 
                tabla = value;
            } 
        }

        public String ListaCampos { 
            get 
            { 
                return listaCampos;
            } 
            set 
            { 
                listaCampos = value;
            }
        }
        #endregion

        /// <summary>
        /// Constructor que inicializa los valores de la clase.
        /// </summary>
        /// <param name="t">El nombre de la tabla.</param>
        /// <param name="c">La lista de claves primarias.</param>
        public TablasClavesPrimarias(String t, String c)
        {
            // Names are stored trimmed and lower-case, and BuscaCamposTabla matches them exactly,
            // so lookups must use the same form. A null argument throws.
            Tabla = t.Trim().ToLowerInvariant();
            ListaCampos = c.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Rellena la lista especificada con la información de la lista de claves primarias de la tabla.
        /// </summary>
        /// <param name="conn">La conexcion a la base de datos.</param>
        /// <param name="lista">La lista que se va a rellenar.</param>
        public static void RellenaListaClavesPrimarias(DbConnection conn, List<TablasClavesPrimarias> lista)
        {
            if(conn == null || lista == null)
            {
                return;
            }

            using (DbCommand cmd = conn.CreateCommand())
            {
                DbDataReader r;

                // Adding a repeated key to a NameValueCollection appends the value, and Get joins
                // the values with commas: rows (PEDIDOS, ID) and (PEDIDOS, LINEA) become one
                // entry, pedidos with id,linea.
                NameValueCollection clavesPrimarias = new NameValueCollection();

                // Ordering by field position keeps the columns of a composite key in their
                // declared order within each table.
                cmd.CommandText = "SELECT RDB$RELATION_CONSTRAINTS.RDB$RELATION_NAME, RDB$INDEX_SEGMENTS.RDB$FIELD_NAME " +
                                  "FROM RDB$RELATION_CONSTRAINTS, RDB$INDEX_SEGMENTS " +
                                  "WHERE RDB$RELATION_CONSTRAINTS.RDB$CONSTRAINT_TYPE = 'PRIMARY KEY' AND " +
                                  "RDB$INDEX_SEGMENTS.RDB$INDEX_NAME=RDB$RELATION_CONSTRAINTS.RDB$INDEX_NAME " +
                                  "ORDER BY RDB$RELATION_CONSTRAINTS.RDB$RELATION_NAME, RDB$INDEX_SEGMENTS.RDB$FIELD_POSITION ";

                using (r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // System table names come back padded with trailing blanks.
                        clavesPrimarias.Add(r.GetString(0).Trim().ToLowerInvariant(), 
                                            r.GetString(1).Trim().ToLowerInvariant());
                    }
                    r.Close();
                }

                for (int i = 0; i < clavesPrimarias.Count; i++)
                {
                    lista.Add(new TablasClavesPrimarias(clavesPrimarias.GetKey(i), 
                                                        clavesPrimarias.Get(i)));
                }
            }
        }

        /// <summary>
        /// Busca la lista de claves primarias para la tabla especificada.
        /// </summary>
        /// <param name="lista">La lista donde se van a buscar las claves primarias.</param>
        /// <param name="nombreTabla">El nombre de la tabla a buscar.</param>
        public static String BuscaCamposTabla(List<TablasClavesPrimarias> lista, String nombreTabla)
        {
            String resultado = String.Empty;
            // The comparison is case-sensitive, so nombreTabla must already be trimmed and
            // lower-case. A table without a primary key gives an empty string.
            TablasClavesPrimarias item = lista.Find(delegate(TablasClavesPrimarias t) { return t.tabla.Equals(nombreTabla); });
            if (item != null)
            {
                resultado = item.listaCampos;
            }

            return resultado;
        }
    }
}
