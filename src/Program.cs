/*
 * Connects to the Firebird database named by the single command-line argument and prints its user
 * tables, generators and indexes using PostgreSQL type names. Main checks the argument, opens the
 * connection and passes it to MuestraEstructura. Any failure becomes exit code 1, with only the
 * message on standard error. MuestraEstructura first loads the primary keys, generators and
 * indexes of the whole database through their static fill methods. It then walks the schema's
 * tables, filling the field list for each one and looking its key up by the same lowercased name,
 * and prints generators and indexes last.
 */
using System;
using System.Collections.Generic;
using System.Data;
using FirebirdSql.Data.FirebirdClient;

namespace Fb2pg
{
    /// <summary>
    /// Punto de entrada: lee la estructura de una base de datos Firebird y la muestra con los tipos
    /// de PostgreSQL.
    /// </summary>
    public static class Program
    {
        public static Int32 Main(String[] args)
        {
            // Exactly one argument is required because the whole connection string arrives as one
            // quoted value; the usage text goes to standard output and the exit code is 1.
            if (args.Length != 1)
            {
                Console.WriteLine("Uso: fb2pg \"<cadena de conexión de Firebird>\"");
                return 1;
            }

            try
            {
                // The using block closes the connection even when reading the structure throws,
                // before the catch below reports the error.
                using (FbConnection conn = new FbConnection(args[0]))
                {
                    conn.Open();
                    MuestraEstructura(conn);
                }
            }
            catch (Exception ex)
            {
                // Only the message is written, never the stack trace, so a wrong password produces
                // one readable line and exit code 1.
                Console.Error.WriteLine(ex.Message);
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Muestra las tablas con sus campos y claves primarias, los generadores y los índices.
        /// </summary>
        /// <param name="conn">La conexión abierta a la base de datos Firebird.</param>
        private static void MuestraEstructura(FbConnection conn)
        {
            List<TablasClavesPrimarias> claves = new List<TablasClavesPrimarias>();
            List<TablasGeneradores> generadores = new List<TablasGeneradores>();
            List<TablasIndices> indices = new List<TablasIndices>();
            List<InfoEstructuraFirebird> campos = new List<InfoEstructuraFirebird>();

            TablasClavesPrimarias.RellenaListaClavesPrimarias(conn, claves);
            TablasGeneradores.RellenaListaTablasGeneradores(conn, generadores);
            TablasIndices.RellenaListaTablasIndices(conn, indices);

            // Solo las tablas de usuario: ni las de sistema ni las vistas.
            DataTable tablas = conn.GetSchema("Tables", new String[] { null, null, null, "TABLE" });
            foreach (DataRow row in tablas.Rows)
            {
                // Names are trimmed and lowercased so that the same form is printed and later
                // passed to BuscaCamposTabla.
                String nombreTabla = row["TABLE_NAME"].ToString().Trim().ToLowerInvariant();
                InfoEstructuraFirebird.RellenaLista(conn, campos, nombreTabla);
                Console.WriteLine("Tabla {0} ({1})", nombreTabla, InfoEstructuraFirebird.ListaCampos(campos, String.Empty));

                foreach (InfoEstructuraFirebird c in campos)
                {
                    String linea = String.Format("    {0} {1}", c.Campo, c.TipoPG);
                    if (c.Longitud != 0)
                    {
                        // A length alone gives varchar(50). A non-zero Precision adds the second
                        // figure, so Longitud 15 and Precision 2 give numeric(15,2). A zero
                        // Longitud, as for int4, prints the bare type.
                        linea += c.Precision != 0 ? String.Format("({0},{1})", c.Longitud, c.Precision) : String.Format("({0})", c.Longitud);
                    }
                    if (!c.PermiteNull)
                    {
                        linea += " NOT NULL";
                    }
                    if (!String.IsNullOrEmpty(c.ValorInicial))
                    {
                        linea += " DEFAULT " + c.ValorInicial;
                    }
                    if (!String.IsNullOrEmpty(c.Descripcion))
                    {
                        linea += " -- " + c.Descripcion;
                    }
                    Console.WriteLine(linea);
                }

                // An empty result means the table has no primary key, so the line is skipped.
                String clave = TablasClavesPrimarias.BuscaCamposTabla(claves, nombreTabla);
                if (!String.IsNullOrEmpty(clave))
                {
                    Console.WriteLine("    PRIMARY KEY ({0})", clave);
                }
            }

            foreach (TablasGeneradores g in generadores)
            {
                Console.WriteLine("Generador {0}: tabla {1}, campo {2}, valor actual {3}", g.Generador, g.Tabla, g.Campo, g.ValorActual);
            }

            foreach (TablasIndices i in indices)
            {
                Console.WriteLine("Índice {0}: tabla {1} ({2}){3}", i.NombreIndice, i.Tabla, i.Campos, i.Unico ? " único" : String.Empty);
            }
        }
    }
}
