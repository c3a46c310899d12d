using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;

namespace Fb2pg
{
    /// <summary>
    /// One column of a Firebird table as reported by the provider's Columns schema, with its type
    /// mapped to PostgreSQL on demand.
    /// </summary>
    public class InfoEstructuraFirebird
    {
        private String campo;
        private Int32 longitud;
        private Int32 precision;
        private Boolean permiteNull;
        private String valorInicial;
        private String tipoDB;
        private String descripcion;

        #region "Propiedades"
        public String Campo { 
            get 
            { 
                return campo;
            } 
        }

        public Int32 Longitud { 
            get 
            { 
                return longitud;
            }
        }

        public Int32 Precision { 
            get 
            { 
                return precision;
            }
        }

        public Boolean PermiteNull { 
            get 
            { 
                return permiteNull;
            }
        }

        public String ValorInicial { 
            get 
            { 
                // Computed on every read. The stored default has no enclosing quotes, and
                // AjustaValorInicial adds them or swaps in a current-value function.
                return AjustaValorInicial();
            } 
        }

        public String TipoDB { 
            get 
            { 
                // PgType matches lower-case names only, hence the conversion.
                return tipoDB.ToLowerInvariant();
            }
        }

        public String TipoPG 
        { 
            get 
            { 
                // Throws ArgumentException for any type PgType does not list. The same applies to
                // TipoDatosPostgresql and the type checks, because they all go through this
                // property.
                return PgType(TipoDB);
            } 
        }

        public String Descripcion { 
            get 
            { 
                return descripcion;
            } 
            set 
            { 
                descripcion = value;
            } 
        }
        #endregion

        /// <summary>
        /// Rellena los campos de la estructura a partir de la tabla indicada.
        /// </summary>
        /// <param name="conn">La conexión a la base de datos</param>
        /// <param name="lista">La lista a rellenar.</param>
        /// <param name="nombreTabla">La tabla de donde vamos a obtener la información.</param>
        /// <returns>True si no se han producido errres, pasa lo contrario devolvera false.</returns>
        public static Boolean RellenaLista(DbConnection conn, List<InfoEstructuraFirebird> lista, String nombreTabla)
        {
            InfoEstructuraFirebird inf;
            DataRow row;
            DataTable tabla;
            Int32 i, total;
            // Restrictions for the Columns collection. Null entries do not filter, and index 2 is
            // the table name.
            String[] filtros = new String[3];

            if (lista == null)
            {
                return false;
            }

            if (String.IsNullOrEmpty(nombreTabla))
            {
                return false;
            }

            // The list is emptied before the connection is used, and a null connection throws at
            // GetSchema. An unknown table yields an empty list and still returns true.
            lista.Clear();

            // Unquoted Firebird identifiers are stored in upper case, so the name is upper-cased
            // to match.
            filtros[2] = nombreTabla.ToUpperInvariant();
            tabla = conn.GetSchema("Columns", filtros);

            total = tabla.Rows.Count;
            for(i = 0; i < total; i ++)
            {
                row = tabla.Rows[i];

                inf = new InfoEstructuraFirebird();
                inf.RellenaCampos(row);

                lista.Add(inf);

            }

            return true;
        }

        /// <summary>
        /// Rellena los valores de la estructura a partir de la información que devuelve el esquema.
        /// </summary>
        /// <param name="row">La fila de información que se obtiene de esquema de Firebird.</param>
        private void RellenaCampos(DataRow row)
        {
            campo = row["COLUMN_NAME"].ToString().ToLowerInvariant();
            tipoDB = row["COLUMN_DATA_TYPE"].ToString();
            // Numeric types take their length from NUMERIC_PRECISION. For other types it parses to
            // 0, and COLUMN_SIZE is used, but only for types that accept a length. VARCHAR(50)
            // gives 50 and INTEGER gives 0.
            Int32.TryParse(row["NUMERIC_PRECISION"].ToString(), out longitud);
            if (longitud == 0)
            {
                Int32.TryParse(row["COLUMN_SIZE"].ToString(), out longitud);
                longitud = LongitudSegunTipo(tipoDB, longitud);
            }
            // The field named precision holds the scale: NUMERIC(15,2) gives longitud 15 and
            // precision 2.
            Int32.TryParse(row["NUMERIC_SCALE"].ToString(), out precision);
            // Only text that parses as true or false is accepted. Anything else leaves permiteNull
            // false.
            Boolean.TryParse(row["IS_NULLABLE"].ToString(), out permiteNull);
            // The case of the default is kept, so DEFAULT 'Si' stays Si; DEFAULT is found in any case.
            String valor = row["COLUMN_DEFAULT"].ToString().Trim();

            // Evalua los datos del valor de inicio...
            if (!String.IsNullOrEmpty(valor))
            {
                // El primer valor es DEFAULT no lo necesitamos asi que lo eliminamos...
                Int32 pos = valor.IndexOf("DEFAULT", StringComparison.OrdinalIgnoreCase);
                if (pos != -1)
                {
                    // 7 is the length of DEFAULT. Only the enclosing single quotes are removed, so
                    // DEFAULT 'ABC' leaves ABC and DEFAULT 'O''Brien' leaves O''Brien.
                    valorInicial = valor.Substring(pos + 7).Trim();
                    if (valorInicial.Length > 1 && valorInicial.StartsWith("'") && valorInicial.EndsWith("'"))
                    {
                        valorInicial = valorInicial.Substring(1, valorInicial.Length - 2);
                    }

                    // A default of NOW is swapped for a current-value function. Reading
                    // TipoPG here throws for unmapped types. TIMESTAMP columns get CURRENT_TIME
                    // here, but AjustaValorInicial returns CURRENT_TIMESTAMP for them.
                    if (valorInicial.Equals("NOW", StringComparison.OrdinalIgnoreCase))
                    {
                        if (TipoPG.Equals("date"))
                        {
                            valorInicial = "CURRENT_DATE";
                        }
                        else
                        {
                            valorInicial = "CURRENT_TIME";
                        }
                    }
                }
            }
            // La descripción...
            descripcion = row["DESCRIPTION"].ToString();
            if (!String.IsNullOrEmpty(descripcion))
            {               
                // Repairs accented letters whose UTF-8 bytes were read as single-byte characters.
                // Only these eight sequences are handled.
                descripcion = descripcion.Replace("Ã¡", "á");
                descripcion = descripcion.Replace("Ã©", "é");
                descripcion = descripcion.Replace("Ã\u00AD", "í");
                descripcion = descripcion.Replace("Ã³", "ó");
                descripcion = descripcion.Replace("Ãº", "ú");
                descripcion = descripcion.Replace("Ã±", "ñ");
                descripcion = descripcion.Replace("Âº", "º");
                descripcion = descripcion.Replace("Ãš", "Ú");
            }
        }

        /// <summary>
        /// PgType
        /// Al final estoy siguiendo este ABC ...
        /// Firebird | Implicit conversion      |     PostgreSQL | Notes
        /// char     | IO_CHAR                  |        char, varchar (Max 4000)
        /// varchar  | IO_VARCHAR               |        varchar (Max 4000)
        /// blob sub_type 1 | IO_TEXT           |        text
        /// 
        /// date     | IO_DATE                  |        date
        /// time     | IO_TIMETZ                |        timetz
        /// timestamp| IO_TIMESTAMPTZ           |        timestamptz
        /// 
        /// smallint | IO_INT2                  |        int2 
        /// integer  | IO_INT4                  |        int4
        /// bigint   | IO_INT8                  |        int8 (Storing bigint as binary and converting it to uint64.  
        /// numeric  | IO_NUMERIC               |        numeric (All fields in Firebird are scaled int64, so we read it as a string and convert it to decimal.) 
        /// decimal  | IO_DECIMAL               |        decimal (All fields in Firebird are scaled int64, so we read it as a string and convert it to decimal.) 
        /// float    | IO_SINGLE                |        float4 
        /// double precision | IO_DOUBLE        |        float8
        /// blob sub_type 0  | IO_WRITEONLY     |        oid (Store it in pg_large_object) 
        /// </summary>
        /// <param name="firebirdType">The firebird type to convert</param>
        private String PgType(String firebirdType)
        {
            // Matches exact lower-case names only. Any other spelling throws ArgumentException.
            switch (firebirdType)
            {
                case "char":
                    return "char";

                case "varchar":
                    return "varchar";

                case "blob sub_type 1":
                    return "text";

                case "date":
                    return "date";

                case "time":
                    return "timetz";

                case "timestamp":
                    return "timestamptz";

                case "smallint":
                    return "int2";

                case "integer":
                    return "int4";

                case "bigint":
                    return "int8";

                case "numeric":
                    return "numeric";   // DataType = Decimal TypeName = numeric

                case "decimal":
                    return "decimal";   // DataType = Decimal TypeName = decimal

                case "float":
                    return "float4";

                case "double precision":
                    return "float8";

                case "blob":
                    return "oid";

                case "boolean":
                    return "bool";

                default:
                    throw new ArgumentException("Invalid data type");
            }

        }
        /// <summary>
        /// Indica si el campo de datos es de tipo caracter.
        /// </summary>
        /// <returns>Lógico si el campo de la estructura es de tipo caracter.</returns>
        public Boolean EstipoCaracter()
        {
            // Text covers blob sub_type 1, and Varchar covers char as well.
            switch (TipoDatosPostgresql())
            {
                case NpgsqlTypes.NpgsqlDbType.Char:
                case NpgsqlTypes.NpgsqlDbType.Text:
                case NpgsqlTypes.NpgsqlDbType.Varchar:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Indica si el campo de datos es de tipo numerico.
        /// </summary>
        /// <returns>Lógico si el campo de la estructura es de tipo numerico.</returns>
        public Boolean EsTipoNumerico()
        {
            // A binary blob maps to oid and then to Bigint, so it counts as numeric here.
            switch (TipoDatosPostgresql())
            {
                case NpgsqlTypes.NpgsqlDbType.Smallint:
                case NpgsqlTypes.NpgsqlDbType.Integer:
                case NpgsqlTypes.NpgsqlDbType.Bigint:
                case NpgsqlTypes.NpgsqlDbType.Numeric:
                case NpgsqlTypes.NpgsqlDbType.Double:
                case NpgsqlTypes.NpgsqlDbType.Money:
                case NpgsqlTypes.NpgsqlDbType.Real:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Indica si el campo de datos es de tipo Fecha.
        /// </summary>
        /// <returns>Lógico si el campo de la estructura es de tipo fecha.</returns>
        public Boolean EsTipoFecha()
        {
            // Firebird time and timestamp reach these cases through timetz and timestamptz.
            switch (TipoDatosPostgresql())
            {
                case NpgsqlTypes.NpgsqlDbType.Timestamp:
                case NpgsqlTypes.NpgsqlDbType.Time:
                case NpgsqlTypes.NpgsqlDbType.Date:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Devuelve el tipo de dato propio del gestor PostgreSQL.
        /// </summary>
        /// <returns>El valor que representa el tipo de dato en el gestor PostgreSQL.</returns>
        public NpgsqlTypes.NpgsqlDbType TipoDatosPostgresql()
        {
            // char maps to Varchar, oid maps to Bigint, and timetz and timestamptz map to Time and
            // Timestamp. As a result, the time zone is not reflected in the parameter type.
            switch (TipoPG)
            {
                case "unknown":
                    return NpgsqlTypes.NpgsqlDbType.Text;
                case "refcursor":
                    return NpgsqlTypes.NpgsqlDbType.Refcursor;
                case "char":
                    return NpgsqlTypes.NpgsqlDbType.Varchar;
                case "bpchar":
                    return NpgsqlTypes.NpgsqlDbType.Text;
                case "varchar":
                    return NpgsqlTypes.NpgsqlDbType.Varchar;
                case "text":
                    return NpgsqlTypes.NpgsqlDbType.Text;
                case "name":
                    return NpgsqlTypes.NpgsqlDbType.Text;
                case "bytea":
                    return NpgsqlTypes.NpgsqlDbType.Bytea;
                case "bit":
                    return NpgsqlTypes.NpgsqlDbType.Bit;
                case "bool":
                    return NpgsqlTypes.NpgsqlDbType.Boolean;
                case "int2":
                    return NpgsqlTypes.NpgsqlDbType.Smallint;
                case "int4":
                    return NpgsqlTypes.NpgsqlDbType.Integer;
                case "int8":
                    return NpgsqlTypes.NpgsqlDbType.Bigint;
                case "oid":
                    return NpgsqlTypes.NpgsqlDbType.Bigint;
                case "float4":
                    return NpgsqlTypes.NpgsqlDbType.Real;
                case "float8":
                    return NpgsqlTypes.NpgsqlDbType.Double;
                case "numeric":
                    return NpgsqlTypes.NpgsqlDbType.Numeric;
                case "decimal":
                    return NpgsqlTypes.NpgsqlDbType.Numeric;
                case "inet":
                    return NpgsqlTypes.NpgsqlDbType.Inet;
                case "money":
                    return NpgsqlTypes.NpgsqlDbType.Money;
                case "date":
                    return NpgsqlTypes.NpgsqlDbType.Date;
                case "time":
                    return NpgsqlTypes.NpgsqlDbType.Time;
                case "timetz":
                    return NpgsqlTypes.NpgsqlDbType.Time;
                case "timestamp":
                    return NpgsqlTypes.NpgsqlDbType.Timestamp;
                case "timestamptz":
                    return NpgsqlTypes.NpgsqlDbType.Timestamp;
                case "point":
                    return NpgsqlTypes.NpgsqlDbType.Point;
                case "lseg":
                    return NpgsqlTypes.NpgsqlDbType.LSeg;
                case "path":
                    return NpgsqlTypes.NpgsqlDbType.Path;
                case "box":
                    return NpgsqlTypes.NpgsqlDbType.Box;
                case "circle":
                    return NpgsqlTypes.NpgsqlDbType.Circle;
                case "polygon":
                    return NpgsqlTypes.NpgsqlDbType.Polygon;
                default:
                    return NpgsqlTypes.NpgsqlDbType.Text;
            }
        }

        /// <summary>
        /// Devuelve la longitud si el tipo la soporta en FB; en caso contrario devuelve 0.
        /// </summary>
        private Int32 LongitudSegunTipo(String tipo, Int32 longitud)
        {
            // Types without a length, such as INTEGER, return 0 whatever COLUMN_SIZE says.
            switch (tipo.ToUpperInvariant())
            {
                case "CHAR":
                    return longitud;
                case "VARCHAR":
                    return longitud;
                case "NUMERIC":
                    return longitud;
                case "DECIMAL":
                    return longitud;
                case "DOUBLE PRECISION":
                    return longitud;
            }

            return 0;
        }
        /// <summary>
        /// Se utiliza para ajustar el valor de inicio al tipo de formato que se utiliza en PostgreSQL
        /// </summary>
        private String AjustaValorInicial()
        {
            if (valorInicial != null)
            {
                // Segun el tipo de datos al que corresponde, lo he observado, y corresponde a FB3.
                String v = tipoDB.ToUpperInvariant();

                // Date and time columns ignore the literal, and any default becomes the matching
                // current-value function.
                if (v.Equals("DATE"))
                {
                    return "CURRENT_DATE";
                }
                if (v.Equals("TIME"))
                {
                    return "CURRENT_TIME";
                }
                if (v.Equals("TIMESTAMP"))
                {
                    return "CURRENT_TIMESTAMP";
                }
                // Text defaults are wrapped in single quotes again, so ABC becomes 'ABC'.
                if (v.Equals("CHAR") || v.Equals("VARCHAR") || v.Equals("BLOB SUB_TYPE 1"))
                {
                    return String.Format("'{0}'", valorInicial);
                }
            }

            // A column with no default returns null. Numeric and other defaults pass through as
            // written.
            return valorInicial;
        }

        /// <summary>
        /// Obtiene la lista de campos de la tabla.
        /// </summary>
        /// <param name="listaCampos">La lista de campos de la tabla.</param>
        /// <param name="prefijo">El prefijo que se utilizar parala lista, será una cadena vacía si nos vale.</param>
        /// <returns>La lista de campos de la tabla que se pasa en el parámetro.</returns>
        public static String ListaCampos(List<InfoEstructuraFirebird> listaCampos, String prefijo)
        {
            // Each column name is prefixed and the names are joined with commas. For example,
            // prefix t. over id and nombre gives t.id and t.nombre in one list. A null prefix acts
            // as empty.
            CommaDelimitedStringCollection c = new CommaDelimitedStringCollection();

            listaCampos.ForEach
            (
                delegate(InfoEstructuraFirebird c1)
                {
                    c.Add(String.Format("{0}{1}", prefijo, c1.Campo));
                }
            );

            return c.ToString();
        }
    }
}
