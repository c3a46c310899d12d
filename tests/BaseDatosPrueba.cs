/*
 * Builds from scratch the small Firebird database that the tests read, at the path in the
 * connection string from an environment variable. The constructor creates the database, replacing
 * any existing one, and runs the DDL statements in their listed order over one connection. Abre
 * then hands out new open connections to that same database.
 */
using System;
using FirebirdSql.Data.FirebirdClient;

namespace Fb2pg.Tests
{
    /// <summary>
    /// Crea una base de datos Firebird pequeña en la ruta de la cadena de conexión que da la
    /// variable de entorno FB2PG_PRUEBAS_CONEXION.
    /// </summary>
    public class BaseDatosPrueba
    {
        public String Conexion { get; }

        /// <summary>
        /// Order matters: each table exists before its comments, and each generator before the
        /// trigger that uses it. The tests check these exact values: GEN_CLIENTES set to 41,
        /// GEN_LINEAS left at zero, the LINEAS key listing LINEA before PEDIDO, one unique index,
        /// one index computed from an expression, and a view that must not appear as a table.
        /// </summary>
        private static readonly String[] ddl =
        {
            "CREATE TABLE CLIENTES (ID INTEGER NOT NULL PRIMARY KEY, NOMBRE VARCHAR(50) DEFAULT 'Sin nombre' NOT NULL, " +
            "ESTADO VARCHAR(20) DEFAULT 'Unknown', IMPORTE NUMERIC(15,2) DEFAULT 0, ALTA DATE DEFAULT 'NOW', " +
            "HORA TIME DEFAULT 'NOW', MODIFICADO TIMESTAMP DEFAULT 'NOW', CODIGO CHAR(3))",
            "COMMENT ON COLUMN CLIENTES.NOMBRE IS 'Nombre del cliente'",
            // Los bytes UTF-8 de 'ó' leídos como dos caracteres de un byte.
            "COMMENT ON COLUMN CLIENTES.ESTADO IS 'Situaci\u00C3\u00B3n'",
            "CREATE TABLE LINEAS (PEDIDO INTEGER NOT NULL, LINEA SMALLINT NOT NULL, CANTIDAD BIGINT, SERVIDA BOOLEAN DEFAULT FALSE, PRIMARY KEY (LINEA, PEDIDO))",
            "CREATE GENERATOR GEN_CLIENTES",
            "SET GENERATOR GEN_CLIENTES TO 41",
            "CREATE GENERATOR GEN_LINEAS",
            "CREATE TRIGGER CLIENTES_BI FOR CLIENTES ACTIVE BEFORE INSERT AS BEGIN NEW.ID = GEN_ID(GEN_CLIENTES, 1); END",
            "CREATE TRIGGER LINEAS_BI FOR LINEAS ACTIVE BEFORE INSERT AS BEGIN NEW.LINEA = GEN_ID(GEN_LINEAS, 1); END",
            "CREATE UNIQUE INDEX IDX_CLIENTES_CODIGO ON CLIENTES (CODIGO, NOMBRE)",
            "CREATE INDEX IDX_LINEAS_CANTIDAD ON LINEAS (CANTIDAD)",
            "CREATE INDEX IDX_CLIENTES_ESTADO ON CLIENTES COMPUTED BY (UPPER(ESTADO))",
            "CREATE VIEW V_BOOLEANOS (ACTIVO) AS SELECT TRUE FROM RDB$DATABASE"
        };

        public BaseDatosPrueba()
        {
            Conexion = Environment.GetEnvironmentVariable("FB2PG_PRUEBAS_CONEXION");
            // An empty value is treated like a missing one, so the fixture never runs without a
            // target database.
            if (String.IsNullOrEmpty(Conexion))
            {
                throw new InvalidOperationException("Falta la variable de entorno FB2PG_PRUEBAS_CONEXION.");
            }

            // overwrite: true makes every run start from an empty database, so objects left over
            // from an earlier run cannot change the results.
            FbConnection.CreateDatabase(Conexion, overwrite: true);
            using (FbConnection conn = Abre())
            {
                foreach (String sentencia in ddl)
                {
                    using (FbCommand cmd = new FbCommand(sentencia, conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// The caller owns the returned open connection and must dispose of it.
        /// </summary>
        public FbConnection Abre()
        {
            FbConnection conn = new FbConnection(Conexion);
            conn.Open();
            return conn;
        }
    }
}
