/*
 * Builds SQL statement text by string concatenation. Callers fill per-instance lists of columns,
 * FROM tables, joins, groups, orders and primary-key columns, and set the WHERE, HAVING and
 * target-table strings; SQLNative then picks a private builder from SQLType, and that builder
 * assembles the clauses from this state. Values passed to AddColumn are turned into SQL literals
 * by the Eval overloads when they are added, so each list holds text that is ready to print. The
 * other public helpers return SQL fragments, such as type declarations and date, string and
 * conversion calls, for callers to embed in those expressions. When IntoLocal is set, the target
 * name gets a prefix held in QueryShared, and the INSERT and SELECT builders overwrite the target
 * name while building and restore it afterwards. Init should run first so that the clause strings
 * are "", which the builders treat as absent.
 */
using pelroVo.Basics;
using System;
using System.Collections.Generic;
using System.Collections;


namespace pelroVo.SQL
{
    /// <summary>
    /// The instance is mutable and meant to be reused through Init, ResetColumns and ResetOrders.
    /// Builders read the lists only when SQLNative is called, so items added later do not change
    /// text that was already returned.
    /// </summary>
    public class SQLiteQuery : IQuery
    {

        /// <summary>
        /// Turns a field into a column whose Expression is a finished SQL literal. A null Value
        /// adds nothing, and DBNull becomes NULL through Eval(object). Typed values are passed to
        /// AddColumnWithoutEval because a second pass through Eval would wrap the formatted literal
        /// in quotes.
        /// </summary>
        public void AddColumn(IField Field)
        {

            if (Field.Value == null) return;

            if (Field.Value == DBNull.Value)
            {
                //ajout d'un champ Null
                AddColumn(Field.Name, DBNull.Value);
            }
            else
            {
                switch (Field.DataType)
                {
                    case DataType.DateType:
                        // DateTime.Parse reads the value's string form with the current culture,
                        // so text that is not a date in that culture throws here; Eval(DateTime)
                        // then writes it with SQLDateFormat.
                        AddColumnWithoutEval(Field.Name, Eval(DateTime.Parse(Field.Value.ToString())));
                        break;
                    case DataType.FloatType:
                        // double.Parse also follows the current culture; Eval(double) then turns a
                        // decimal comma into a dot, so 3,5 in a comma culture is stored as " 3.5".
                        AddColumnWithoutEval(Field.Name, Eval(double.Parse(Field.Value.ToString())));
                        break;
                    case DataType.LongType:
                        // LongType values go through int.Parse, so a value outside the int range
                        // throws an OverflowException instead of being stored.
                        AddColumnWithoutEval(Field.Name, Eval(int.Parse(Field.Value.ToString())));
                        break;
                    default:
                        // Any other data type falls back to the value's string form, which
                        // Eval(object) quotes and escapes, so it's is stored as 'it''s'.
                        AddColumn(Field.Name, (object)Field.Value.ToString());
                        break;
                }
            }
        }

        //***************************************************************************
        // Fonction:            AddColumn
        // Description: Ajoute une colonne de type expression pure (sans expression).
        //***************************************************************************

        public void AddColumn(string ColumnExpr)
        {
            // Sets only Name and AliasExpr and leaves Expression unset, so this form suits SELECT,
            // CREATE INDEX and INSERT column lists rather than builders that print or call
            // Expression.
            ClsSQLItem SQLItem = new ClsSQLItem();
            SQLItem.Name = "";

            // The alias is found by searching the upper-cased text, so as, As and AS all match,
            // and the test I > 0 leaves text that starts with " AS " unsplit. For example, "price
            // * 2 as total" gives Name "price * 2" and AliasExpr "total".
            int I = ColumnExpr.ToUpper().IndexOf(" AS ");

            if (I > 0)
            {
                //expression avec alias
                SQLItem.Name = ColumnExpr.Substring(0, I);
                // I + 4 skips the four characters of " AS ", so the alias keeps its original case.
                SQLItem.AliasExpr = ColumnExpr.Substring(I + 4);
            }
            else
                SQLItem.Name = ColumnExpr;

            Columns.Add(SQLItem);
        }

        //***************************************************************************
        // Fonction:			AddColumn
        // Description:	Ajoute une colonne avec son expression.
        //***************************************************************************

        public void AddColumnWithoutEval(string ColumnExpr, string Expression)
        {
            // Stores Expression exactly as given, for raw SQL such as function calls or literals
            // already produced by Eval; a null Expression adds no column.
            if (Expression == null) return;
            AddColumnInternal(ColumnExpr, Expression);
        }

        public void AddColumn(string ColumnExpr, object Expression)
        {
            // Formats the value through Eval(object) before storing it. AddColumn("qty", 5) stores
            // " 5", AddColumn("name", "x") stores "'x'", and a string equal to GetDate() stays
            // unquoted.
            if (Expression == null) return;
            AddColumnInternal(ColumnExpr, Eval(Expression));
        }

        void AddColumnInternal(string ColumnExpr, object Expression)
        {
            // Also catches the null that Eval returns for an IField whose Value is null, so such a
            // field adds no column.
            if (Expression == null) return;
            ClsSQLItem SQLItem = new ClsSQLItem();

            // Same alias split as in AddColumn(string). For example, "a.amount AS amt" gives Name
            // "a.amount" and AliasExpr "amt".
            int I = ColumnExpr.ToUpper().IndexOf(" AS ");

            if (I > 0)
            {
                //expression avec alias
                SQLItem.Name = ColumnExpr.Substring(0, I);
                SQLItem.AliasExpr = ColumnExpr.Substring(I + 4);
            }
            else
                SQLItem.Name = ColumnExpr;

            // Expression holds the formatted value that InsertValuesStmt, UpdateStmt and
            // CreateTableStmt print, and that SelectStmt prints for INSERT ... SELECT.
            SQLItem.Expression = Expression;
            Columns.Add(SQLItem);
        }

        //***************************************************************************
        // Fonction:			AddFromTable
        // Description:	Ajout d'une table à la liste des tables de la clause FROM
        //***************************************************************************

        public void AddFromTable(string TableExpr)
        {
            // Entries are printed comma-separated after FROM in insertion order. TruncateStmt uses
            // the first one when IntoTable is empty.
            ClsSQLItem SQLItem = new ClsSQLItem();

            int I = TableExpr.ToUpper().IndexOf(" AS ");

            if (I > 0)
            {
                //avec alias
                SQLItem.Name = TableExpr.Substring(0, I);
                SQLItem.AliasExpr = TableExpr.Substring(I + 4);
            }
            else
                SQLItem.Name = TableExpr;

            FromTables.Add(SQLItem);
        }

        //***************************************************************************
        // Fonction:			AddGroup
        // Description:	Ajout d'une expression à le clause GROUP BY
        //***************************************************************************

        public void AddGroup(string Expr)
        {
            // GROUP BY expressions are printed as given, in insertion order, separated by commas.
            ClsSQLItem SQLItem = new ClsSQLItem();

            SQLItem.Name = Expr;
            Groups.Add(SQLItem);
        }

        //***************************************************************************
        // Fonction:			AddInnerJoin
        // Description:	Ajout de la table mentionnée et de l'expression de jointure
        //***************************************************************************

        public void AddInnerJoin(string TableExpr, string JoinExpr)
        {
            // The join condition is kept in Expression and printed after ON. SelectStmt writes
            // every inner join before every outer join, whatever order they were added in.
            ClsSQLItem SQLItem = new ClsSQLItem();

            int I = TableExpr.ToUpper().IndexOf(" AS ");

            if (I > 0)
            {
                //avec alias
                SQLItem.Name = TableExpr.Substring(0, I);
                SQLItem.AliasExpr = TableExpr.Substring(I + 4);
            }
            else
                SQLItem.Name = TableExpr;

            SQLItem.Expression = JoinExpr;
            InnerJoins.Add(SQLItem);
        }

        //***************************************************************************
        // Fonction:			AddOrder
        // Description:	Ajout de la colonne par laquelle on veut ordonner le résultat
        //***************************************************************************

        public void AddOrder(string Expr)
        {
            // The one-argument form defaults the direction to ASC.
            ClsSQLItem SQLItem = new ClsSQLItem();

            SQLItem.Name = Expr;
            SQLItem.Expression = "ASC";
            Orders.Add(SQLItem);
        }

        //***************************************************************************
        // Fonction:			AddOrder
        // Description:	Ajout de la colonne + le sens par lequel on veut ordonner le résultat
        //***************************************************************************

        public void AddOrder(string Expr, string Order)
        {
            // The direction is matched after trimming and upper-casing, so " desc " counts as
            // DESC. Any other text leaves Expression unset.
            ClsSQLItem SQLItem = new ClsSQLItem();

            SQLItem.Name = Expr;

            //specifier l'ordre croissant ou descendant
            switch (Order.ToUpper().Trim())
            {
                case "ASC":
                    SQLItem.Expression = "ASC";
                    break;
                case "DESC":
                    SQLItem.Expression = "DESC";
                    break;
            }

            Orders.Add(SQLItem);
        }

        //***************************************************************************
        // Fonction:			AddOuterJoin
        // Description:	Ajout de la table mentionnée et de l'expression de jointure
        //***************************************************************************

        public void AddOuterJoin(string TableExpr, string JoinExpr)
        {
            // Same shape as AddInnerJoin. SelectStmt prints these as LEFT OUTER JOIN after all
            // inner joins.
            ClsSQLItem SQLItem = new ClsSQLItem();

            int I = TableExpr.ToUpper().IndexOf(" AS ");

            if (I > 0)
            {
                //avec alias
                SQLItem.Name = TableExpr.Substring(0, I);
                SQLItem.AliasExpr = TableExpr.Substring(I + 4);
            }
            else
                SQLItem.Name = TableExpr;

            SQLItem.Expression = JoinExpr;

            OuterJoins.Add(SQLItem);
        }

        //***************************************************************************
        // Fonction:			AddPrimaryKey
        // Description:	Ajout de la colonne PK
        //***************************************************************************

        public void AddPrimaryKey(string Expr)
        {
            // Primary-key columns are read only by CreateTableStmt, which names them inside the
            // PRIMARY KEY constraint.
            ClsSQLItem SQLItem = new ClsSQLItem();

            SQLItem.Name = Expr;
            PrimaryColumns.Add(SQLItem);
        }

        /// <summary>
        /// Produces ALTER TABLE ... ADD with each column's Name followed by its Expression,
        /// typically a type fragment from the Data* methods. Every column needs a non-null
        /// Expression because ToString is called on it directly.
        /// </summary>
        private string AlterTable()
        {
            string SQLStmt;
            ClsSQLItem SQLItem;
            string strExpression;

            //Alter table version universelle

            SQLStmt = "ALTER TABLE ";

            if (mQIntoLocal)
                SQLStmt += TempTablePrefix + mQIntoTable + " ADD ";
            else
                SQLStmt += mQIntoTable + " ADD ";

            for (int i = 0; i <= Columns.Count - 1; i++)
            {
                // For identity columns the nullability words are stripped, and "not null" is
                // removed before "null" because removing "null" first would leave "not " behind.
                // For example, "int identity not null" becomes "int identity ". The match is
                // case-sensitive.
                SQLItem = Columns[i];

                //eliminer la constraint not null sur le champ identity
                if (SQLItem.Expression.ToString().IndexOf("identity") > -1)
                    strExpression = SQLItem.Expression.ToString().Replace("not null", "").Replace("null", "");
                else
                    strExpression = SQLItem.Expression.ToString();

                SQLStmt += SQLItem.Name + " " + strExpression + ", ";
            }

            // Removes the trailing ", " after the last column, which assumes at least one column
            // was appended.
            SQLStmt = SQLStmt.Substring(0, SQLStmt.Length - 2);

            return SQLStmt;
        }

        /// <summary>
        /// Maps ConvType to a convert(...) call. DateToChar and DTOS are assembled from Year, Month
        /// and Day with Padl, and types without a case return "".
        /// </summary>
        public string Convert(string Expr, ConvType ConvType)
        {
            string ConvExpr;
            switch (ConvType)
            {
                case ConvType.DataIdentity:
                    ConvExpr = "convert(int ," + Expr + ")";
                    break;
                case ConvType.DataDateTime:
                    ConvExpr = "convert(datetime," + Expr + ")";
                    break;
                case ConvType.DataString:
                    ConvExpr = "convert(char(10)," + Expr + ",103)";
                    break;
                case ConvType.DataInt:
                    ConvExpr = "convert(int," + Expr + ")";
                    break;
                case ConvType.DataFloat:
                    ConvExpr = "convert(float," + Expr + ")";
                    break;
                case ConvType.DateToChar:
                    // DateToChar joins year, a quoted dash, month and day with +. Month and day go
                    // through Padl, so a single digit gets a leading 0, giving text shaped like
                    // yyyy-mm-dd.
                    ConvExpr = Rtrim(Convert(Year(Expr), ConvType.DataString, 4)) + "+" + Eval("-") + "+" + Padl(Convert(Month(Expr), ConvType.DataString, 2), 2, '0') + "+" + Eval("-") + "+" + Padl(Convert(Day(Expr), ConvType.DataString, 2), 2, '0');
                    break;

                case ConvType.MonthTOC:
                    // A '0' is prepended and the last two characters are kept, so month 3 gives 03
                    // and month 12 stays 12.
                    ConvExpr = "right('0' + convert(varchar(2), datepart(month," + Expr + ")),2)";
                    break;

                case ConvType.YearTOC:
                    ConvExpr = "convert(char(4), datepart(year," + Expr + "))";
                    break;

                case ConvType.DayTOC:
                    ConvExpr = "right('0' + convert(char(2), datepart(day," + Expr + ")),2)";
                    break;

                case ConvType.DTOS:
                    // DTOS builds the same padded year, month and day pieces without dashes,
                    // giving text shaped like yyyymmdd.
                    ConvExpr = Rtrim(Convert(Year(Expr), ConvType.DataString, 4)) + "+" +
                        Padl(Convert(Month(Expr), ConvType.DataString, 2), 2, '0') + "+" + Padl(Convert(Day(Expr), ConvType.DataString, 2), 2, '0');
                    break;

                default:
                    ConvExpr = "";
                    break;
            }

            return ConvExpr;
        }

        /// <summary>
        /// DataString and DataVarChar both give varchar(Precision) and DataChar gives
        /// char(Precision); every other type returns "". For example, Convert("x",
        /// ConvType.DataString, 4) gives "convert(varchar(4),x)".
        /// </summary>
        public string Convert(string Expr, ConvType ConvType, short Precision)
        {
            switch (ConvType)
            {
                case ConvType.DataChar:
                    return "convert(char(" + Precision + ")," + Expr + ")";
                case ConvType.DataString:
                case ConvType.DataVarChar:
                    return "convert(varchar(" + Precision + ")," + Expr + ")";
            }
            return "";
        }

        /// <summary>
        /// Produces CREATE INDEX &lt;IndexName&gt; ON &lt;table&gt; (&lt;column names&gt;). Only
        /// column Names are used, IndexName must be set, and at least one column is needed for the
        /// trailing-comma trim.
        /// </summary>
        private string CreateIndexStmt()
        {
            string SQLStmt;
            ClsSQLItem SQLItem;

            //Create Index version universelle

            SQLStmt = "CREATE INDEX " + mQIndex;

            if (mQIntoLocal)
                SQLStmt += " ON " + TempTablePrefix + mQIntoTable + " (";
            else
                SQLStmt += " ON " + mQIntoTable + " (";

            for (int i = 0; i <= Columns.Count - 1; i++)
            {
                SQLItem = Columns[i];
                SQLStmt += SQLItem.Name + ", ";
            }

            SQLStmt = SQLStmt.Substring(0, SQLStmt.Length - 2) + ")";

            return SQLStmt;
        }

        // Create Table version universelle

        private string CreateTableStmt()
        {
            // Trace for table "T AS X" with column "id" of type "int not null" and primary key
            // "id": the result is "CREATE TABLE T (id int not null, CONSTRAINT PK_X PRIMARY KEY
            // NONCLUSTERED (id))".
            string SQLStmt;
            ClsSQLItem SQLItem;
            string strTable = mQIntoTable;
            string strAlias = mQIntoTable;

            SQLStmt = "CREATE TABLE ";

            // Local tables skip the alias split, so the constraint is named after the whole
            // IntoTable text, as it is for any table without an alias.
            if (mQIntoLocal)
                strTable = TempTablePrefix + strTable + " ";
            else
            {
                int I = strTable.ToUpper().IndexOf(" AS ");
                if (I > 0)
                {
                    strTable = mQIntoTable.Substring(0, I);
                    strAlias = mQIntoTable.Substring(I + 4);
                }
            }

            SQLStmt += strTable + " (";

            for (int i = 0; i <= Columns.Count - 1; i++)
            {
                SQLItem = Columns[i];
                SQLStmt += SQLItem.Name + " " + SQLItem.Expression?.ToString() + ", ";
            }

            //PK de la table
            if (PrimaryColumns.Count > 0)
            {
                //CONSTRAINT PK_table_nom PRIMARY KEY NONCLUSTERED 
                SQLStmt += "CONSTRAINT PK_" + strAlias + " PRIMARY KEY NONCLUSTERED (";
                // The constraint follows the last column's ", ", so that comma is kept and only
                // the key list's trailing comma is trimmed. Without keys, the else branch trims
                // the column list's trailing ", " instead.
                foreach (ClsSQLItem PK in PrimaryColumns)
                    SQLStmt += PK.Name + ", ";
                //remove lastcomma
                SQLStmt = SQLStmt.Substring(0, SQLStmt.Length - 2);
                SQLStmt += ")";
            }
            else
                SQLStmt = SQLStmt.Substring(0, SQLStmt.Length - 2);

            SQLStmt += ")";

            return SQLStmt;
        }

        /// <summary>
        /// The Data* methods return column type fragments for CreateTableStmt and AlterTable, and
        /// Nullable selects the suffix. For example, DataChar(10, false) gives "char(10) not null".
        /// </summary>
        public string DataChar(short Precision, bool Nullable)
        {
            string Expr = "char(" + Precision + ")";

            if (Nullable)
                return Expr + " null";
            else
                return Expr + " not null";
        }

        public string DataDateTime(bool Nullable)
        {
            string Expr = "datetime";
            if (Nullable)
                return Expr + " null";
            else
                return Expr + " not null";
        }

        public string DataFloat(bool Nullable)
        {
            string Expr = "float";
            if (Nullable)
                return Expr + " null";
            else
                return Expr + " not null";
        }

        /// <summary>
        /// The identity keyword goes before the nullability suffix, so DataIdentity(false, true)
        /// gives "int identity not null"; AlterTable strips the suffix again for such columns.
        /// </summary>
        public string DataIdentity(bool Nullable, bool WithIdentityKeyword)
        {
            string Expr = "int";
            if (WithIdentityKeyword)
                Expr += " identity";
            else
                Expr = Expr ?? "";

            if (Nullable)
                return Expr + " null";
            else
                return Expr + " not null";
        }

        public string DataInt(bool Nullable)
        {
            string Expr = "int";

            if (Nullable)
                return Expr + " null";
            else
                return Expr + " not null";
        }

        public string DataVarChar(short Precision, bool Nullable)
        {
            string Expr = "varchar(" + Precision + ")";

            if (Nullable)
                Expr += " null";
            else
                Expr += " not null";

            return Expr;
        }

        /// <summary>
        /// A DatePart value other than Day, Month or Year leaves the unit empty, giving "dateadd(,
        /// n, d)". DateAdd("d", "2", DatePart.Month) gives "dateadd(month, 2, d)".
        /// </summary>
        public string DateAdd(string DateExpr, string NbrExpr, DatePart Type)
        {
            string Expr;

            switch (Type)
            {
                case DatePart.Day:
                    Expr = "day";
                    break;
                case DatePart.Month:
                    Expr = "month";
                    break;
                case DatePart.Year:
                    Expr = "year";
                    break;

                default:
                    Expr = "";
                    break;
            }

            return "dateadd(" + Expr + ", " + NbrExpr + ", " + DateExpr + ")";
        }

        /// <summary>
        /// Same as the string form, with the count written as an integer literal. DateAdd("d", 3,
        /// DatePart.Day) gives "dateadd(day, 3, d)".
        /// </summary>
        public string DateAdd(string DateExpr, short IntExpr, DatePart Type)
        {
            string Expr;

            switch (Type)
            {
                case DatePart.Day:
                    Expr = "day";
                    break;
                case DatePart.Month:
                    Expr = "month";
                    break;
                case DatePart.Year:
                    Expr = "year";
                    break;

                default:
                    Expr = "";
                    break;
            }

            return "dateadd(" + Expr + ", " + IntExpr.ToString() + ", " + DateExpr + ")";
        }

        /// <summary>
        /// DateExpr2 is written before DateExpr1, so DateDiff("a", "b", DatePart.Day) gives
        /// "datediff(day,b,a)". An unmatched DatePart leaves the unit empty.
        /// </summary>
        public string DateDiff(string DateExpr1, string DateExpr2, DatePart Type)
        {
            string Expr;

            switch (Type)
            {
                case DatePart.Day:
                    Expr = "day";
                    break;
                case DatePart.Month:
                    Expr = "month";
                    break;
                case DatePart.Year:
                    Expr = "year";
                    break;
                default:
                    Expr = "";
                    break;
            }

            return "datediff(" + Expr + "," + DateExpr2 + "," + DateExpr1 + ")";
        }

        /// <summary>
        /// Day, Month and Year each wrap the expression in a datepart call. Convert uses them for
        /// DateToChar and DTOS.
        /// </summary>
        public string Day(string DateExpr)
        {
            return "datepart(day, " + DateExpr + ")";
        }

        /// <summary>
        /// Builds DELETE FROM on the bare table, since any " AS " alias is cut off. SQLWhere and
        /// the sub-where are joined with " AND ", and the last five characters are then removed, so
        /// "a = 1" plus "b = 2" gives "WHERE a = 1 AND b = 2 ". When both are "", no WHERE clause
        /// is written.
        /// </summary>
        public string DeleteStmt()
        {
            string SQLStmt;
            string Where = "";

            //DELETE STATEMENT version universelle

            int I = mQIntoTable.ToUpper().IndexOf(" AS ");
            string strTable, strAlias;

            if (I > 0)
            {
                strTable = mQIntoTable.Substring(0, I);
                strAlias = mQIntoTable.Substring(I + 4);

            }
            else
            {
                strTable = mQIntoTable;
                strAlias = strTable;
            }

            if (mQIntoLocal)
                strTable = TempTablePrefix + strTable;

            SQLStmt = "DELETE ";
            SQLStmt += "FROM " + strTable + " ";

            if (mQWhere != "")
                Where = mQWhere + " AND ";

            if (mQSubWhere != "")
                Where = Where + mQSubWhere + " AND ";

            if (Where != "")
                SQLStmt += "WHERE " + Where.Remove(Where.Length - 5, 5) + " ";

            return SQLStmt;
        }

        /// <summary>
        /// Produces the table.index form of DROP INDEX, prefixing the table when it is local.
        /// </summary>
        private string DropIndexStmt()
        {
            string SQLStmt = "DROP INDEX ";

            if (mQIntoLocal)
                SQLStmt += TempTablePrefix + mQIntoTable;
            else
                SQLStmt += mQIntoTable;

            return SQLStmt + "." + mQIndex;
        }

        /// <summary>
        /// Produces DROP TABLE on the target, prefixed when it is local. SQLNative uses it for both
        /// DropTableStmt and DropTableWithIdentityStmt.
        /// </summary>
        private string DropTableStmt()
        {
            string SQLStmt = "";

            SQLStmt += "DROP TABLE ";

            if (mQIntoLocal)
                SQLStmt += TempTablePrefix + mQIntoTable;
            else
                SQLStmt += mQIntoTable;

            return SQLStmt;
        }

        public string Equal(string Expr1, string Expr2)
        {
            return Expr1 + " = " + Expr2;
        }


        //***************************************************************************
        // Fonction:			Eval
        // Description:	Mise en forme d'une expression pouvant etre de type
        //              string, integer, float ....
        //***************************************************************************

        public string Eval(object Expr)
        {
            // Dispatches on the runtime type: int and CheckedValue go through Convert.ToInt32,
            // decimal and float are formatted as double, and DBNull gives NULL. Types not listed,
            // such as bool, give "". An IField with a null Value gives null, which the AddColumn
            // paths treat as "add nothing".
            if (Expr == null) return "NULL";
            else if (Expr is int || Expr is CheckedValue)
                return Eval(System.Convert.ToInt32(Expr));
            else if (Expr is long)
                return Eval(System.Convert.ToInt64(Expr));
            else if (Expr is string)
            {
                // Strings equal to GetDate() or GetDateTime() stay unquoted so they run as SQL
                // functions. AddColumn("created", GetDateTime()) stores datetime() rather than
                // 'datetime()'.
                if (Expr.Equals(GetDate()) || Expr.Equals(GetDateTime()))
                    return System.Convert.ToString(Expr);
                else
                    return Eval(System.Convert.ToString(Expr));
            }
            else if (Expr is DateTime)
                return Eval(System.Convert.ToDateTime(Expr));
            else if (Expr is double || Expr is float)
                return Eval(System.Convert.ToDouble(Expr));
            else if (Expr is decimal)
                return Eval(System.Convert.ToDouble(Expr));
            else if (Expr is DBNull)
                return Eval((DBNull)Expr);
            else if (Expr is IField)
                return Eval((IField)Expr);
            else if (Expr != null && Expr.GetType().ToString().ToLower() == "int32")
                return Eval(System.Convert.ToInt32(Expr));
            else
                return "";
        }

        /// <summary>
        /// Values with no time part use only the part of SQLDateFormat before its first space, so
        /// the default format prints just dd/MM/yyyy. The format must contain a space; otherwise
        /// IndexOf returns -1 and Substring throws.
        /// </summary>
        public string Eval(DateTime Expr)
        {
            //indicateur d'heure défini dans le dictionnaire des champs dates :
            // "DD/MM/YYYY"	dans le dico des champs dates
            // "DD/MM/YYYY HH:NN:MM"	dans le dico des champs datetimes
            if (Expr.TimeOfDay.Equals(TimeSpan.Zero))
                return "'" + Expr.ToString(SQLDateFormat.Substring(0, SQLDateFormat.Trim().IndexOf(" "))) + "'"; //la partie heure est 0
            else
                return "'" + Expr.ToString(SQLDateFormat) + "'"; //heure+date


        }

        /// <summary>
        /// Doubles embedded quotes and wraps the result in quotes, so it's becomes 'it''s'.
        /// </summary>
        public static string Eval(string Expr)
        {
            return "'" + Expr.ToString().Replace("'", "''") + "'";
        }

        public static string Eval(DBNull Expr)
        {
            // DBNull always gives the bare keyword NULL, without quotes.
            return "NULL";
        }

        public string Eval(IField Field)
        {
            // A null Value gives null rather than "NULL", so callers can drop the column instead
            // of writing a NULL.
            if (Field.Value == null) return null;
            else return Eval(Field.Value);
        }

        public static string Eval(double Expr)
        {
            // double.ToString uses the current culture, so a decimal comma is replaced by a dot,
            // and a space is prepended. For example, 2,5 in a comma culture gives " 2.5".
            return " " + Expr.ToString().Replace(",", ".");
        }

        public string Eval(int Expr)
        {
            // Integers are also returned with a leading space, so 42 gives " 42".
            return " " + Expr.ToString();
        }

        public string Eval(long Expr)
        {
            return " " + Expr.ToString();
        }

        // Get Date version universelle

        public string GetDate()
        {
            // Eval(object) recognises this exact text and leaves it unquoted.
            return "date('now')";
        }

        // Get DateTime version universelle

        public string GetDateTime()
        {
            // Eval(object) also leaves this text unquoted, so it reaches SQL as a function call.
            return "datetime()";
        }

        // **************** IfNull version universelle

        public string IfNull(string Expr, string DefaultExpr)
        {
            // Both arguments are inserted as given, so literal defaults must already be formatted,
            // for example with Eval.
            return "ifnull(" + Expr + ", " + DefaultExpr + ")";
        }

        public string InArray(string Expr, ArrayList Exprs)
        {
            //ie: InArray("nomchamp", new object[ ]{"0", "10"})
            //
            int I;
            // Each element is formatted with Eval(object), so InArray("code", "0", 10) gives "code
            // IN ('0', 10) ". An empty list gives "code IN () ".
            string strExpr = "";

            for (I = 0; I <= Exprs.Count - 1; I++)
                strExpr += Eval(Exprs[I]) + ",";

            // TrimEnd removes every trailing comma, not only the last separator.
            return Expr + " IN (" + strExpr.TrimEnd(new char[] { ',' }) + ") ";
        }

        public string InArray(string Expr, params object[] Exprs)
        {
            //ie: InArray("nomchamp", new object[,]{"0", "10"})

            ArrayList exprs = new ArrayList();

            // The params array is copied into an ArrayList so both overloads share one formatting
            // path.
            foreach (object o in Exprs)
            {
                exprs.Add(o);

            }

            return InArray(Expr, exprs);
        }

        /// <summary>
        /// Read by CreateIndexStmt and DropIndexStmt. Init does not reset it.
        /// </summary>
        public string IndexName { get { return mQIndex; } set { mQIndex = value; } }

        //***************************************************************************
        // Fonction:			Init
        // Description:	Initialise les variables
        //***************************************************************************

        public void Init()
        {
            // Replaces every list, makes SELECT the query type, sets the clause strings to "" and
            // re-enables locking. IndexName, IgnoreOrder and SQLDateFormat keep their values.
            Columns = new List<ClsSQLItem>();
            FromTables = new List<ClsSQLItem>();
            InnerJoins = new List<ClsSQLItem>();
            OuterJoins = new List<ClsSQLItem>();
            Groups = new List<ClsSQLItem>();
            Orders = new List<ClsSQLItem>();
            PrimaryColumns = new List<ClsSQLItem>();
            mQType = QueryType.SelectStmt;
            mQWhere = "";
            mQSubWhere = "";
            mQHaving = "";
            mQIntoTable = "";
            mQIntoLocal = false;
            mQLockSelect = true;

            //defaults Insert
            //
            bDistinct = false;

            //defaults Select
            iTop = 0;
        }
        //***************************************************************************
        // Fonction:			InsertSelectStmt
        // Description:	Fabrication d'un INSERT avec select
        //***************************************************************************

        private string InsertSelectStmt()
        {
            // Builds INSERT INTO <table> (<names>) followed by SelectStmt, whose SELECT list
            // prints each column's Expression. Local targets get the prefix on the field itself,
            // which is restored before returning.
            string SQLStmt;
            ClsSQLItem SQLItem;
            string strTable = mQIntoTable;

            //INSERT STATEMENT version universelle

            if (mQIntoLocal)
                mQIntoTable = TempTablePrefix + mQIntoTable;

            SQLStmt = "INSERT INTO " + mQIntoTable + " ";

            //Insertion
            SQLStmt += "(";

            for (int I = 0; I <= Columns.Count - 1; I++)
            {
                SQLItem = Columns[I];
                SQLStmt += SQLItem.Name + ", ";
            }

            // The trim expects at least one column; each Name becomes a target column of the
            // insert.
            SQLStmt = SQLStmt.Substring(0, SQLStmt.Length - 2) + ") ";
            //ajout du select
            SQLStmt += SelectStmt();

            if (mQIntoLocal)
                mQIntoTable = strTable;

            // The Replace drops an empty column list. That happens when the only column has an
            // empty Name, turning "INSERT INTO T () SELECT" into "INSERT INTO T SELECT". It also
            // rewrites any " () " inside the SELECT text.
            return SQLStmt.Replace(" () ", " ");
        }

        //***************************************************************************
        // Fonction:			InsertValuesStmt
        // Description:	Fabrication d'un INSERT avec l'insertion des valeurs
        //***************************************************************************

        private string InsertValuesStmt()
        {

            // Both loops walk Columns in the same order, so each name lines up with its value.
            // Values are printed as stored, since AddColumn has already formatted them.
            string SQLStmt;
            ClsSQLItem SQLItem;
            string strTable = mQIntoTable;

            if (mQIntoLocal)
                mQIntoTable = TempTablePrefix + mQIntoTable;

            SQLStmt = "INSERT INTO " + mQIntoTable + " ";

            //Valeurs pour insertion
            SQLStmt += "(";

            for (int I = 0; I <= Columns.Count - 1; I++)
            {
                SQLItem = Columns[I];
                SQLStmt += SQLItem.Name + ", ";
            }

            SQLStmt = SQLStmt.Substring(0, SQLStmt.Length - 2) + ") ";

            //Insertion des valeurs
            SQLStmt += " VALUES ";
            SQLStmt += "(";

            for (int I = 0; I <= Columns.Count - 1; I++)
            {
                SQLItem = Columns[I];
                SQLStmt += SQLItem.Expression?.ToString() + ", ";
            }

            SQLStmt = SQLStmt.Substring(0, SQLStmt.Length - 2) + ") ";

            // Restores the unprefixed name so later calls do not prefix it twice.
            if (mQIntoLocal)
                mQIntoTable = strTable;

            return SQLStmt;
        }

        public string InStr(string SubExpr, string Expr)
        {
            //Require SQL Ser. 6.5 or 7

            return "charIndex(" + SubExpr + ", " + Expr + ")";
        }

        /// <summary>
        /// May hold "table AS alias"; the DELETE, UPDATE and non-local CREATE TABLE builders split
        /// off the alias.
        /// </summary>
        public string IntoTable { get { return mQIntoTable; } set { mQIntoTable = value; } }

        public bool IntoLocal { get { return mQIntoLocal; } set { mQIntoLocal = value; } }

        /// <summary>
        /// The string overload tests against '' and the object overload tests against 0. A string
        /// argument picks the string overload at compile time.
        /// </summary>
        public string IsEmpty(string Expr)
        {
            return "(" + Expr + " IS NULL OR " + Expr + " = '')";
        }

        public string IsEmpty(object Expr)
        {
            // For example, IsEmpty((object)"qty") gives "(qty IS NULL OR qty = 0)".
            return "(" + Expr?.ToString() + " IS NULL OR " + Expr?.ToString() + " = 0)";
        }

        public string IsNotEmpty(string Expr)
        {
            // The negated form of IsEmpty(string): "(x IS NOT NULL AND x <> '')".
            return "(" + Expr + " IS NOT NULL AND " + Expr + " <> '')";
        }

        public string IsNotEmpty(object Expr)
        {
            return "(" + Expr?.ToString() + " IS NOT NULL AND " + Expr?.ToString() + " <> 0)";
        }

        public string IsNull(string Expr)
        {
            return Expr + " IS NULL";
        }

        //***************************************************************************
        // Fonction:			Jeval
        // Description:	Conversion des jokers en string valide pour SQL.
        //              ceux-ci servent à empécher l'interpretation des caractères
        //              * & . comme des opérateurs lors de l'utilisation
        //              de fonctions Contain & Like. Le joker est [car]
        //***************************************************************************
        public string Jeval(string JockerExpr)
        {
            // Walks the text one character at a time, using K as a flag meaning "the previous
            // character was a backslash". The character after a backslash is wrapped in brackets,
            // so a\*b becomes 'a[*]b'. A trailing lone backslash is dropped.
            string CurrChr;
            int I = 1;
            int J;
            int K = 0;
            string SQLExpr = "";

            J = JockerExpr.Length;

            while (I <= J)
            {
                CurrChr = JockerExpr.Substring(I - 1, 1);

                // An escaped quote is added as '' and then doubled again by the final Replace, so
                // \' ends up as four quotes inside the literal.
                if (K == 1 & CurrChr == "'")
                {
                    SQLExpr += "''";
                    K = 0;
                }
                else if (K == 1)
                {
                    SQLExpr = SQLExpr + "[" + CurrChr + "]";
                    K = 0;
                }
                else if (CurrChr == "\\")
                    K = 1;
                else
                    SQLExpr += CurrChr;

                I++;
            }

            // Unescaped quotes are doubled here, so it's gives 'it''s'.
            return "'" + SQLExpr.Replace("'", "''") + "'";
        }

        // Length version universelle

        public string Length(string Expr)
        {
            return "DATALENGTH(" + Expr + ")";
        }

        /// <summary>
        /// When false, SelectStmt adds a NOLOCK hint after each table, except in INSERT ... SELECT.
        /// </summary>
        public bool LockSelect { get { return mQLockSelect; } set { mQLockSelect = value; } }


        /// <summary>
        /// Returns the same flag as LockSelect.
        /// </summary>
        public bool IsLockSelect()
        {
            return mQLockSelect;
        }

        // Ltrim version universelle

        public string Ltrim(string Expr)
        {
            return "LTRIM(" + Expr + ")";
        }

        public string Month(string DateExpr)
        {
            return "datepart(month, " + DateExpr + ")";
        }
        /// <summary>
        /// Builds a pad string of IntExpr pad characters, prepends it and keeps the rightmost
        /// IntExpr characters. Padl("m", 2, '0') gives "RIGHT('00'+RTRIM(m),2)".
        /// </summary>
        public string Padl(string StrExpr, int IntExpr, char PadExpr)
        {
            // version universelle
            string padchar = "";
            padchar = padchar.PadLeft(IntExpr, PadExpr);

            // traitement des valeurs nulles
            return "RIGHT('" + padchar + "'+RTRIM(" + StrExpr + ")," + System.Convert.ToString(IntExpr) + ")";
        }

        public string Padr(string StrExpr, int IntExpr, char PadExpr)
        {
            string Expr;

            // Appends enough spaces to reach IntExpr bytes as measured by DATALENGTH. For example,
            // Padr("x", 5, ' ') gives "x+SPACE(5 - DATALENGTH(x))".
            Expr = StrExpr + "+SPACE(" + System.Convert.ToString(IntExpr) + " - DATALENGTH(" + StrExpr + "))";

            return Expr;
        }

        //***************************************************************************
        // Fonction:			ReplaceColumn
        // Description:	Remplace une colonne de type expression par une autre
        //***************************************************************************

        public string ReplaceColumn(string Expr, string ReplExpr)
        {
            // The new column goes to the end of the list, and its value passes through
            // Eval(object), so plain text is quoted as a literal. The method always returns "".
            RemoveColumn(Expr);
            AddColumn(Expr, (object)ReplExpr);

            return "";
        }

        // Right version universelle

        public string Right(string StrExpr, long IntExpr)
        {
            return "right(" + StrExpr + ", " + IntExpr.ToString() + ")";
        }

        public string Round(string FloatExpr, short Precision)
        {
            return "ROUND(" + FloatExpr + ", " + Precision.ToString() + ")";
        }

        public string Round(string FloatExpr, string Precision)
        {
            return "ROUND(" + FloatExpr + ", " + Precision + ")";
        }

        // Rtrim version universelle

        public string Rtrim(string StrExpr)
        {
            return "RTRIM(" + StrExpr + ")";
        }

        /// <summary>
        /// Values above 0 emit TOP n after DISTINCT; 0, set by Init, omits it.
        /// </summary>
        public int Top { get { return iTop; } set { iTop = value; } }

        /// <summary>
        /// When true, SELECT DISTINCT is written.
        /// </summary>
        public bool Distinct { get { return bDistinct; } set { bDistinct = value; } }

        //***************************************************************************
        // Fonction:			SelectStmt
        // Description:	Traitement du SelectStatement
        //***************************************************************************        

        private string SelectStmt()
        {
            // Assembles SELECT, DISTINCT and TOP, the column list, INTO, FROM, the inner and then
            // outer joins, WHERE, GROUP BY, HAVING and ORDER BY, in that fixed order. Each list is
            // joined with ", ", and the trailing separator is cut off with Substring.
            string SQLStmt;
            ClsSQLItem SQLItem;
            int I;
            string strSQLExpr;
            string strGroupExpr = "";
            string strOrderExpr = "";
            string strTempTable = "";

            strTempTable = mQIntoTable;

            //SELECT version universelle
            SQLStmt = "SELECT ";
            if (bDistinct)
                SQLStmt += "DISTINCT ";
            if (iTop > 0)
                SQLStmt += "TOP " + iTop + " ";

            //liste des colonnes avec alias
            for (I = 0; I <= Columns.Count - 1; I++)
            {
                SQLItem = Columns[I];

                // In INSERT ... SELECT the Names are the insert's target columns, already listed
                // by InsertSelectStmt, so the SELECT list prints each Expression instead.
                if (mQType == QueryType.InsertSelectStmt)
                    SQLStmt = SQLStmt + (SQLItem.Expression?.ToString()) + " ";
                else
                    SQLStmt = SQLStmt + SQLItem.Name + " ";

                if (SQLItem.AliasExpr != "")
                    SQLStmt = SQLStmt + "AS " + SQLItem.AliasExpr + " ";

                SQLStmt += ", ";
            }

            // Every column was followed by a space before the ", ", so after the trim the text
            // ends in a space and INTO or FROM follows directly.
            SQLStmt = SQLStmt.Substring(0, SQLStmt.Length - 2);

            // INTO is written only for SelectIntoStmt. A local target is prefixed on the field
            // itself and restored at the end of this method.
            if ((mQType == QueryType.SelectIntoStmt))
            {
                if (mQIntoLocal)
                    mQIntoTable = TempTablePrefix + mQIntoTable;

                SQLStmt = SQLStmt + "INTO " + mQIntoTable + " ";
            }

            //from
            SQLStmt += "FROM ";

            foreach (ClsSQLItem SQLTable in FromTables)
            {
                SQLStmt = SQLStmt + SQLTable.Name + " ";

                if (SQLTable.AliasExpr != "")
                    SQLStmt = SQLStmt + "AS " + SQLTable.AliasExpr + " ";

                // With locking turned off, each FROM table gets the NOLOCK hint after its alias,
                // except when this SELECT feeds an INSERT.
                if (!(mQLockSelect))
                {
                    //pas pour insert 
                    if (!(mQType == QueryType.InsertSelectStmt))
                        SQLStmt += " (NOLOCK) ";
                }

                SQLStmt += ", ";
            }

            SQLStmt = SQLStmt.Substring(0, SQLStmt.Length - 2);

            //inner join
            foreach (ClsSQLItem SQLinner in InnerJoins)
            {
                SQLStmt = SQLStmt + "INNER JOIN " + SQLinner.Name + " ";

                if (SQLinner.AliasExpr != "")
                    SQLStmt = SQLStmt + "AS " + SQLinner.AliasExpr + " ";

                if (!(mQLockSelect))
                {
                    //pas pour insert 
                    if (! (mQType == QueryType.InsertSelectStmt))
                        SQLStmt += " (NOLOCK) ";
                }

                SQLStmt = SQLStmt + "ON " + SQLinner.Expression?.ToString() + " ";
            }

            //outer join
            foreach (ClsSQLItem SQLouter in OuterJoins)
            {
                SQLStmt = SQLStmt + "LEFT OUTER JOIN " + SQLouter.Name + " ";

                if (SQLouter.AliasExpr != "")
                    SQLStmt = SQLStmt + "AS " + SQLouter.AliasExpr + " ";

                if (!(mQLockSelect))
                {
                    //pas pour insert 
                    if (!(mQType == QueryType.InsertSelectStmt))
                        SQLStmt += " (NOLOCK) ";
                }

                SQLStmt = SQLStmt + "ON " + SQLouter.Expression?.ToString() + " ";
            }

            //where
            strSQLExpr = mQWhere;

            // Only SQLWhere is used here; the sub-where is added only by UpdateStmt and
            // DeleteStmt.
            if (strSQLExpr != "")
                SQLStmt = SQLStmt + "WHERE " + strSQLExpr + " ";

            //group by
            foreach (ClsSQLItem SQLgroup in Groups)
                strGroupExpr = strGroupExpr + SQLgroup.Name + ", ";

            // GROUP BY is written only when groups exist, with the trailing ", " removed.
            if (Groups.Count > 0)
            {
                strGroupExpr = strGroupExpr.Substring(0, strGroupExpr.Length - 2) + " ";
                SQLStmt = SQLStmt + "GROUP BY " + strGroupExpr;
            }

            //having

            if (mQHaving != "")
                SQLStmt = SQLStmt + "HAVING " + mQHaving + " ";

            //order by
            if (!IgnoreOrder)
            {
                // IgnoreOrder suppresses the whole ORDER BY clause while keeping the added orders.
                foreach (ClsSQLItem SQLorder in Orders)
                {
                    strOrderExpr += SQLorder.Name;

                    // The cast requires Expression to be a string or null. AddOrder only ever
                    // stores strings.
                    if ((string)SQLorder.Expression != "")
                        strOrderExpr = strOrderExpr + " " + SQLorder.Expression?.ToString();

                    strOrderExpr += ", ";
                }

                if (Orders.Count > 0)
                {
                    strOrderExpr = strOrderExpr.Substring(0, strOrderExpr.Length - 2) + " ";
                    SQLStmt = SQLStmt + "ORDER BY " + strOrderExpr;
                }
            }

            // Restores the name that was prefixed for SELECT INTO.
            if (mQIntoLocal)
                mQIntoTable = strTempTable;

            return SQLStmt;
        }

        /// <summary>
        /// Returns an index hint such as "(index=ix)" with the name trimmed, or "" when the name is
        /// "".
        /// </summary>
        public string SetIndex(string IndexName)
        {
            if(IndexName!="")
                return "(index=" + IndexName.Trim() + ")";
            else
                return "";
        }

        string mSQLDateFormat;
        public string SQLDateFormat
        {
            get
            {
                // On first read, takes the shared format from QueryShared and seeds it with the
                // default when it is null, so other instances see the same default. The setter
                // changes only this instance.
                if (mSQLDateFormat == null)
                    {
                    //valeur par défaut tout est en standard in ou out
                    if (QueryShared.SQLDateFormat == null)
                        QueryShared.SQLDateFormat = "dd/MM/yyyy HH:mm:ss";//jour/mois/année heures:minutes:secondes
                    mSQLDateFormat = QueryShared.SQLDateFormat;
                }

                return mSQLDateFormat;
            }

            set
            {
                mSQLDateFormat = value;
            }
        }

        public string SQLHaving
        {
            get { return mQHaving; }
            set { mQHaving = value; }
        }

        public string SQLNative()
        {
            // Same as SQLNative(0).
            return SQLNative(0);
        }

        /// <summary>
        /// SelectIntoStmt reuses SelectStmt, which checks the type itself to add INTO. Both
        /// drop-table types produce the same text, and unknown types return "".
        /// </summary>
        public string SQLNative(int FormatLevel)
        {
            //Variables generiques
            switch (mQType)
            {
                case QueryType.SelectStmt:
                    return SelectStmt();

                case QueryType.InsertSelectStmt:
                    return InsertSelectStmt();

                case QueryType.InsertValuesStmt:
                    return InsertValuesStmt();

                case QueryType.UpdateStmt:
                    return UpdateStmt();

                case QueryType.DeleteStmt:
                    return DeleteStmt();

                case QueryType.SelectIntoStmt:
                    return SelectStmt();

                case QueryType.TruncateStmt:
                    return TruncateStmt();

                case QueryType.CreateStmt:
                    return CreateTableStmt();

                case QueryType.CreateIndexStmt:
                    return CreateIndexStmt();

                case QueryType.AlterTableStmt:
                    return AlterTable();

                case QueryType.DropTableStmt:
                case QueryType.DropTableWithIdentityStmt:
                    return DropTableStmt();

                case QueryType.DropIndexStmt:
                    return DropIndexStmt();

                default: return "";
            }
        }

        /// <summary>
        /// Selects which builder SQLNative runs. Init resets it to SelectStmt.
        /// </summary>
        public QueryType SQLType { get { return mQType; } set { mQType = value; } }

        //***************************************************************************
        // Fonction:			WriteLog
        // Description:	Ecriture dans un fichier texte
        //***************************************************************************
        // Remarques :  Ecrit uniquement si le fichier TraceOn.txt est présent


        private void WriteLog(string SQLStmt)
        {
            // Appends the statement to SQLTrace.txt only when TraceOn.txt exists in the folder.
            // That folder is the desktop for interactive sessions and the temp folder otherwise.
            // Each entry starts with a timestamp inside a SQL comment.
            int I;
            int J;

            string strPath;

            //path
            if (Environment.UserInteractive)
                strPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            else
                strPath = System.IO.Path.GetTempPath();

            //write
            if (System.IO.File.Exists(@strPath + "\\TraceOn.txt"))
            {
                System.IO.StreamWriter tbl_Trace = new System.IO.StreamWriter(@strPath + "\\SQLTrace.txt", true);

                tbl_Trace.WriteLine("/*" + DateTime.Now.ToString() + "*/");

                I = 0;
                J = 150;

                for (I = 0; I <= SQLStmt.Length / J; I++)
                {
                    tbl_Trace.WriteLine(SQLStmt.Substring(J * I, Math.Min(J, SQLStmt.Length - J * I)));
                }

                tbl_Trace.Close();
            }
        }

        public string SQLWhere
        {
            //remplir avec des conditions par anticipation
            get { return mQWhere; }
            // SelectStmt, UpdateStmt and DeleteStmt write this condition after WHERE as given; ""
            // omits it.
            set { mQWhere = value; }
        }

        public string StrConcat(params string[] StrExprs)
        {
            //Require SQL Ser. 6.5 or 7

            int I;

            string strResult = "";

            // Joins the arguments with " + " and removes the final three characters. At least one
            // argument is needed, because Remove on an empty result throws.
            for (I = StrExprs.GetLowerBound(0); I <= StrExprs.GetUpperBound(0); I++)
                strResult = strResult + StrExprs[I] + " + ";

            return strResult.Remove(strResult.Length - 3, 3);
        }

        public string SubString(string StrExpr, string StartExpr, string LengthExpr)
        {
            //substring(empl_matricule,1,1)
            //début à la position 1

            return "SUBSTRING(" + StrExpr + ", " + StartExpr + ", " + LengthExpr + ")";
        }

        /// <summary>
        /// Same as the string form, with Start and Length written as integer literals.
        /// </summary>
        public string SubString(string StrExpr, int Start, int Length)
        {
            //substring(empl_matricule,1,1)
            //début à la position 1

            return "SUBSTRING(" + StrExpr + ", " + Start + ", " + Length + ")";
        }

        private string TempTablePrefix
        {
            get
            {
                // An empty shared prefix is replaced by "aUser" and stored back in QueryShared, so
                // every instance then uses it.
                if (QueryShared.TempTablePrefix.ToString() == "")
                    QueryShared.TempTablePrefix = "aUser";

                return QueryShared.TempTablePrefix;
            }
        }

        //***************************************************************************
        // Fonction:			TruncateStmt
        // Description:	SQl Server Fn
        //***************************************************************************
        
        private string TruncateStmt()
        {
            string Stmt;

            // An empty IntoTable falls back to the first FROM table, which then has to exist or
            // the index throws.
            if (mQIntoTable.ToString() == "")
                Stmt = FromTables[0].Name;
            else
                Stmt = mQIntoTable;

            if (mQIntoLocal)
                Stmt = TempTablePrefix + Stmt;

            string TruncTmt = "TRUNCATE TABLE " + Stmt;

            return TruncTmt;
        }


        //***************************************************************************
        // Fonction:			UpdateStmt
        // Description:	Fabrication d'une requete de mise à jour
        //***************************************************************************

        private string UpdateStmt()
        {

            // Builds UPDATE on the bare table, dropping any " AS " alias, with "Name = Expression"
            // pairs. The WHERE clause is built as in DeleteStmt from SQLWhere and the sub-where.
            string SQLStmt;
            ClsSQLItem SQLItem;
            string Where = "";
            string strTable, strAlias;
            int I = mQIntoTable.ToUpper().IndexOf(" AS ");

            //Update Statement version universelle

            if (I > 0)
            {
                strTable = mQIntoTable.Substring(0, I);
                strAlias = mQIntoTable.Substring(I + 4);
            }
            else
            {
                strTable = mQIntoTable;
                strAlias = strTable;
            }

            if (mQIntoLocal)
                strTable = TempTablePrefix + strTable;

            SQLStmt = "UPDATE " + strTable + " SET ";

            for (int i = 0; i <= Columns.Count - 1; i++)
            {
                SQLItem = Columns[i];

                // Each column needs a non-null Expression because Equals is called on it. A DBNull
                // Expression is written as NULL through Eval, and every other Expression is
                // written as stored.
                if (SQLItem.Expression.Equals(DBNull.Value))
                    SQLStmt += SQLItem.Name + " = " + Eval(SQLItem.Expression) + ", ";
                else
                    SQLStmt += SQLItem.Name + " = " + SQLItem.Expression?.ToString() + ", ";
            }

            SQLStmt = SQLStmt.Substring(0, SQLStmt.Length - 2) + " ";

            //sans alias
            if (mQWhere != "")
                Where = mQWhere + " AND ";

            if (mQSubWhere != "")
                Where = Where + mQSubWhere + " AND ";

            if (Where != "")
                SQLStmt += "WHERE " + Where.Remove(Where.Length - 5, 5) + " ";

            return SQLStmt;
        }

        public string Upper(string StrExpr)
        {
            return "Upper(" + StrExpr + ")";
        }

        // Year version universelle

        public string Year(string DateExpr)
        {
            return "datepart(year, " + DateExpr + ")";
        }

        public bool RemoveColumn(string ColumnName)
        {
            // Matches by name after trimming and upper-casing both sides.
            ColumnName = ColumnName.Trim().ToUpper();

            foreach (ClsSQLItem SQLitem in Columns)
            {
                if (SQLitem.Name.Trim().ToUpper() == ColumnName)
                {
                    // Returns right after Remove, so the foreach does not continue over a list it
                    // has just changed; only the first match is removed.
                    Columns.Remove(SQLitem);
                    return true;
                }
            }
            return false;
        }

        public void ResetOrders()
        {
            // Only the orders are cleared; other clauses stay as they are.
            Orders = new List<ClsSQLItem>();
        }

        public void ResetColumns()
        {
            // Only the columns are cleared, which lets one instance run several INSERT or UPDATE
            // statements against the same target.
            Columns = new List<ClsSQLItem>();
        }


        //*******************************************************
        // Propriétés et Variables privées
        //*******************************************************
        private List<ClsSQLItem> Columns = new List<ClsSQLItem>();
        /// <summary>
        /// FromTables, InnerJoins and OuterJoins feed SelectStmt; FromTables also backs
        /// TruncateStmt.
        /// </summary>
        private List<ClsSQLItem> FromTables = new List<ClsSQLItem>();
        private List<ClsSQLItem> InnerJoins = new List<ClsSQLItem>();
        private List<ClsSQLItem> OuterJoins = new List<ClsSQLItem>();
        private List<ClsSQLItem> Groups = new List<ClsSQLItem>();
        private List<ClsSQLItem> Orders = new List<ClsSQLItem>();
        /// <summary>
        /// Used only for the CREATE TABLE primary-key constraint.
        /// </summary>
        private List<ClsSQLItem> PrimaryColumns = new List<ClsSQLItem>();
        private string mQIndex;
        /// <summary>
        /// When true, TempTablePrefix is put before the target name by every builder that uses it.
        /// </summary>
        private bool mQIntoLocal;
        private string mQIntoTable;
        /// <summary>
        /// Starts true both here and in Init, so NOLOCK is added only after LockSelect is set to
        /// false.
        /// </summary>
        private bool mQLockSelect = true;
        private string mQHaving;
        private string mQWhere;
        /// <summary>
        /// Has no public setter here. Init sets it to "", and UpdateStmt and DeleteStmt AND it
        /// after SQLWhere.
        /// </summary>
        private string mQSubWhere;
        private QueryType mQType;

        /// <summary>
        /// When true, SelectStmt writes no ORDER BY clause.
        /// </summary>
        public bool IgnoreOrder
        {
            get{return mIgnoreOrder;}
            set{mIgnoreOrder = value;}
        }

        //variables de comportement 
        private bool mIgnoreOrder;

        //valeurs par defaut
        private int iTop;
        /// <summary>
        /// Set by Distinct; false after Init.
        /// </summary>
        private bool bDistinct;

    }
}
