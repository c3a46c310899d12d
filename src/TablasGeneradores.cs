/*
 * Builds a list of generators used by the database's triggers, taking each from the trigger schema
 * returned by GetSchema("Triggers"). For each non-system trigger of type 1 whose upper-cased
 * source contains GEN_ID(, the field name and the generator name are cut from the text around that
 * call. The generator's current value is then read with a scalar query before an entry is added.
 * The constructor lowercases the names and turns a value of 0 into 1.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;

namespace Fb2pg
{
    public class TablasGeneradores
    {
        String generador;
        String tabla;
        String campo;
        Int32 valorActual;

        #region "Propiedades"
        public String Generador { 
            get 
            { 
                return generador;
            } 
            set 
            { 
                generador = value;
            } 
        }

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

        public String Campo { 
            get 
            { 
                return campo;
            }
            set 
            { 
                campo = value;
            }
        }

        public Int32 ValorActual { 
            get 
            { 
                return valorActual;
            } 
            set 
            { 
                valorActual = value;
            } 
        }
        #endregion

        /// <summary>
        /// Trims and lowercases every name, so entries match the lowercased names used elsewhere;
        /// for example a generator whose current value is 0 is stored with 1.
        /// </summary>
        public TablasGeneradores(String g, String t, String c, Int32 v)
        {
            Tabla = t.Trim().ToLowerInvariant();
            generador = g.Trim().ToLowerInvariant();
            campo = c.Trim().ToLowerInvariant();
            valorActual = v;
            if (valorActual == 0)
            {
                valorActual ++;
            }
        }

        /// <summary>
        /// Returns without error when either argument is null, and appends to the list without
        /// clearing it, so calling it twice duplicates entries.
        /// </summary>
        public static void RellenaListaTablasGeneradores(DbConnection conn, List<TablasGeneradores> lista)
        {
            if (conn == null || lista == null)
            {
                return;
            }

            using (DbCommand cmd = conn.CreateCommand())
            {
                // Creamos una tabla con todos los "triggers"...
                DataTable tabla = conn.GetSchema("Triggers");

                Int32 total;
                total = tabla.Rows.Count;
                for (Int32 i = 0; i < total; i ++)
                {
                    DataRow row = tabla.Rows[i];
                    // Filtra solo los triggers de entrada y que no san de sistema...
                    if (Convert.ToInt32(row["IS_SYSTEM_TRIGGER"].ToString()) == 0 && Convert.ToInt32(row["TRIGGER_TYPE"].ToString()) == 1)
                    {
                        String tabla2 =  row["TABLE_NAME"].ToString();
                        // Upper-casing lets the search for GEN_ID( ignore case; the names taken
                        // from it are lowercased later by the constructor.
                        String texto = row["SOURCE"].ToString().ToUpper();
                        Int32 pos = texto.IndexOf("GEN_ID(");
                        
                        // El nombre del campo viene despues del . y del blanco...
                        if (pos != -1)
                        {
                            // Looks backwards from just before GEN_ID( for the nearest dot: in
                            // NEW.ID = GEN_ID(G_X, 1) the field is ID, read up to the first space
                            // or '='. With no dot, the field stays empty.
                            Int32 pos2 = texto.LastIndexOf('.', pos - 1);
                            StringBuilder campo = new StringBuilder();
                            if (pos2 != -1)
                            {
                                for (Int32 j = pos2 + 1; texto[j] != ' ' && texto[j] != '='; j ++)
                                {
                                    campo.Append(texto[j]);
                                }
                            }
                            StringBuilder nombre = new StringBuilder();
                            Int32 j2;
                            // Starts at pos + 7, past the seven characters of GEN_ID(, and reads
                            // letters, digits and underscores, giving G_X in the example above.
                            for (j2 = pos + 7; (char.IsLetterOrDigit(texto[j2]) || texto[j2] == '_'); j2 ++)
                            {
                                nombre.Append(texto[j2]);
                            }
                            Int32 ultimoValor = 0;
                            // GEN_ID with a step of 0 returns the generator's current value
                            // without advancing it.
                            cmd.CommandText = String.Format( "SELECT GEN_ID({0},0) FROM RDB$DATABASE", nombre.ToString());
                            Object valor = cmd.ExecuteScalar();
                            if (valor != null)
                            {
                                ultimoValor = Convert.ToInt32(valor);
                            }

                            // Creamos la lista de generadores
                            lista.Add(new TablasGeneradores(nombre.ToString(), tabla2, campo.ToString(), ultimoValor));
                        }
                    }
                }
            }
        }
    }
}
