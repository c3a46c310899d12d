/*
 * Checks both the printed output of Program.Main and the lists filled by the structure-reading
 * classes against the fixture database. xUnit creates one BaseDatosPrueba for the whole class, so
 * the database is built once and every test reads the same data. The helpers open a fresh
 * connection for each fill, find fields by name, and run Main with the console redirected to
 * capture its output and exit code.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using FirebirdSql.Data.FirebirdClient;
using Xunit;

namespace Fb2pg.Tests
{
    public class EstructuraTests : IClassFixture<BaseDatosPrueba>
    {
        private readonly BaseDatosPrueba bd;

        public EstructuraTests(BaseDatosPrueba bd)
        {
            this.bd = bd;
        }

        /// <summary>
        /// Keeps a connection open only for one fill and disposes of it afterwards. Because the
        /// fill methods take a DbConnection, static methods can be passed directly as method
        /// groups.
        /// </summary>
        private List<T> Rellena<T>(Action<DbConnection, List<T>> rellena)
        {
            List<T> lista = new List<T>();
            using (FbConnection conn = bd.Abre())
            {
                rellena(conn, lista);
            }
            return lista;
        }

        /// <summary>
        /// Fails the calling test if RellenaLista returns false. An unknown table still returns
        /// true with an empty list.
        /// </summary>
        private List<InfoEstructuraFirebird> Campos(String tabla)
        {
            return Rellena<InfoEstructuraFirebird>(delegate(DbConnection conn, List<InfoEstructuraFirebird> lista)
            {
                Assert.True(InfoEstructuraFirebird.RellenaLista(conn, lista, tabla));
            });
        }

        /// <summary>
        /// List.Find returns null when no field has that name, so a misspelled name fails later as
        /// a null reference.
        /// </summary>
        private static InfoEstructuraFirebird Campo(List<InfoEstructuraFirebird> lista, String nombre)
        {
            return lista.Find(delegate(InfoEstructuraFirebird c) { return c.Campo == nombre; });
        }

        /// <summary>
        /// The original writers are restored in finally, so a throwing Main cannot leave the
        /// console redirected for later tests. The out parameters are also set there, so they hold
        /// whatever was written before any exception.
        /// </summary>
        private static Int32 Ejecuta(String[] args, out String salida, out String error)
        {
            TextWriter salidaOriginal = Console.Out, errorOriginal = Console.Error;
            StringWriter s = new StringWriter(), e = new StringWriter();
            Console.SetOut(s);
            Console.SetError(e);
            try
            {
                return Program.Main(args);
            }
            finally
            {
                Console.SetOut(salidaOriginal);
                Console.SetError(errorOriginal);
                salida = s.ToString();
                error = e.ToString();
            }
        }

        [Fact]
        public void ArranqueMuestraTablasClavesGeneradoresEIndices()
        {
            String salida, error;
            Assert.Equal(0, Ejecuta(new String[] { bd.Conexion }, out salida, out error));

            Assert.Contains("Tabla clientes (id,nombre,estado,importe,alta,hora,modificado,codigo)", salida);
            // The trailing NewLine proves that nothing else follows the description on that line.
            Assert.Contains("    nombre varchar(50) NOT NULL DEFAULT 'Sin nombre' -- Nombre del cliente" + Environment.NewLine, salida);
            Assert.Contains("    importe numeric(15,2) DEFAULT 0" + Environment.NewLine, salida);
            Assert.Contains("    PRIMARY KEY (id)", salida);
            // Boolean columns map to bool and keep their FALSE default.
            Assert.Contains("    servida bool DEFAULT FALSE" + Environment.NewLine, salida);
            Assert.Contains("    PRIMARY KEY (linea,pedido)", salida);
            Assert.Contains("Generador gen_clientes: tabla clientes, campo id, valor actual 41", salida);
            Assert.Contains("Índice idx_clientes_codigo: tabla clientes (codigo,nombre) único", salida);
            Assert.Contains("Índice idx_lineas_cantidad: tabla lineas (cantidad)" + Environment.NewLine, salida);
            // Las vistas no son tablas de usuario.
            Assert.DoesNotContain("v_booleanos", salida);
        }

        [Fact]
        public void ArranqueSinArgumentoOConErrorTerminaConUno()
        {
            String salida, error;
            Assert.Equal(1, Ejecuta(new String[0], out salida, out error));
            Assert.StartsWith("Uso: fb2pg", salida);

            // Changing only the password keeps the rest of the connection string valid, so the
            // failure comes from opening the connection inside Main's try block.
            FbConnectionStringBuilder mala = new FbConnectionStringBuilder(bd.Conexion);
            mala.Password = "clave-erronea";
            Assert.Equal(1, Ejecuta(new String[] { mala.ToString() }, out salida, out error));
            Assert.NotEmpty(error);
            // Stack-trace lines start with three spaces and "at", so this checks that only the
            // exception message is printed.
            Assert.DoesNotContain("   at ", error);
        }

        [Fact]
        public void RellenaListaDaCamposConTiposPostgresql()
        {
            List<InfoEstructuraFirebird> lista = Campos("clientes");

            InfoEstructuraFirebird id = Campo(lista, "id");
            Assert.Equal("int4", id.TipoPG);
            Assert.Equal(0, id.Longitud);
            Assert.False(id.PermiteNull);
            Assert.Null(id.ValorInicial);
            Assert.Equal(NpgsqlTypes.NpgsqlDbType.Integer, id.TipoDatosPostgresql());
            Assert.True(id.EsTipoNumerico());

            InfoEstructuraFirebird nombre = Campo(lista, "nombre");
            Assert.Equal("varchar", nombre.TipoPG);
            Assert.Equal(50, nombre.Longitud);
            Assert.False(nombre.PermiteNull);
            Assert.Equal("'Sin nombre'", nombre.ValorInicial);
            Assert.Equal("Nombre del cliente", nombre.Descripcion);
            Assert.True(nombre.EstipoCaracter());
            Assert.False(nombre.EsTipoNumerico());

            InfoEstructuraFirebird importe = Campo(lista, "importe");
            Assert.Equal("numeric", importe.TipoPG);
            Assert.Equal(15, importe.Longitud);
            Assert.Equal(2, importe.Precision);
            Assert.True(importe.PermiteNull);
            Assert.Equal("0", importe.ValorInicial);

            InfoEstructuraFirebird modificado = Campo(lista, "modificado");
            Assert.Equal("timestamptz", modificado.TipoPG);
            Assert.True(modificado.EsTipoFecha());
            Assert.False(modificado.EstipoCaracter());

            // The prefix goes before every name, and the names follow the table's column order.
            Assert.Equal("c.id,c.nombre,c.estado,c.importe,c.alta,c.hora,c.modificado,c.codigo",
                         InfoEstructuraFirebird.ListaCampos(lista, "c."));
        }

        [Fact]
        public void ClavesPrimariasEnSuOrdenYBusquedaPorTabla()
        {
            List<TablasClavesPrimarias> claves = Rellena<TablasClavesPrimarias>(TablasClavesPrimarias.RellenaListaClavesPrimarias);

            Assert.Equal(2, claves.Count);
            Assert.Equal("linea,pedido", TablasClavesPrimarias.BuscaCamposTabla(claves, "lineas"));
            Assert.Equal("id", TablasClavesPrimarias.BuscaCamposTabla(claves, "clientes"));
            // A table without a key gives the empty string, not null.
            Assert.Equal(String.Empty, TablasClavesPrimarias.BuscaCamposTabla(claves, "otra"));
        }

        private List<TablasGeneradores> Generadores()
        {
            return Rellena<TablasGeneradores>(TablasGeneradores.RellenaListaTablasGeneradores);
        }

        [Fact]
        public void GeneradoresConTablaCampoYValorActual()
        {
            TablasGeneradores g = Generadores().Find(delegate(TablasGeneradores t) { return t.Generador == "gen_clientes"; });
            Assert.Equal("clientes", g.Tabla);
            Assert.Equal("id", g.Campo);
            Assert.Equal(41, g.ValorActual);
        }

        [Fact]
        public void GeneradorACeroSeGuardaComoUno()
        {
            TablasGeneradores g = Generadores().Find(delegate(TablasGeneradores t) { return t.Generador == "gen_lineas"; });
            Assert.Equal("linea", g.Campo);
            // GEN_LINEAS was never set, so its stored value is zero, yet the list reports 1.
            Assert.Equal(1, g.ValorActual);
        }

        [Fact]
        public void IndicesDeUsuarioSinClavesPrimarias()
        {
            List<TablasIndices> lista = Rellena<TablasIndices>(TablasIndices.RellenaListaTablasIndices);

            // Three indexes are expected because the two primary-key indexes are left out of the
            // list.
            Assert.Equal(3, lista.Count);
            TablasIndices unico = lista.Find(delegate(TablasIndices i) { return i.NombreIndice == "idx_clientes_codigo"; });
            Assert.Equal("clientes", unico.Tabla);
            Assert.Equal("codigo,nombre", unico.Campos);
            Assert.True(unico.Unico);
            TablasIndices simple = lista.Find(delegate(TablasIndices i) { return i.NombreIndice == "idx_lineas_cantidad"; });
            Assert.Equal("cantidad", simple.Campos);
            Assert.False(simple.Unico);
            // Un índice por expresión no tiene segmentos: se añade con la lista de campos vacía.
            TablasIndices expresion = lista.Find(delegate(TablasIndices i) { return i.NombreIndice == "idx_clientes_estado"; });
            Assert.Equal(String.Empty, expresion.Campos);
        }

        [Fact]
        public void TablaDesconocidaDaListaVaciaYNombreVacioDaFalse()
        {
            Assert.Empty(Campos("no_existe"));
            using (FbConnection conn = bd.Abre())
            {
                // An empty table name makes RellenaLista return false, unlike an unknown name.
                Assert.False(InfoEstructuraFirebird.RellenaLista(conn, new List<InfoEstructuraFirebird>(), String.Empty));
            }
        }

        [Fact]
        public void ValorInicialNowSoloEnFechasYHoras()
        {
            List<InfoEstructuraFirebird> lista = Campos("clientes");
            // The 'NOW' default becomes the current-value function that matches the column type:
            // DATE, TIME or TIMESTAMP.
            Assert.Equal("CURRENT_DATE", Campo(lista, "alta").ValorInicial);
            Assert.Equal("CURRENT_TIME", Campo(lista, "hora").ValorInicial);
            Assert.Equal("CURRENT_TIMESTAMP", Campo(lista, "modificado").ValorInicial);
            // Un texto que solo contiene NOW se queda como está.
            Assert.Equal("'Unknown'", Campo(lista, "estado").ValorInicial);
        }

        [Fact]
        public void DescripcionReparaAcentosMalLeidos()
        {
            Assert.Equal("Situación", Campo(Campos("clientes"), "estado").Descripcion);
        }
    }
}
