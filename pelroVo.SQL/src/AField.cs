/*
 * Defines the shared vocabulary of a SQL statement builder: column data types, statement kinds,
 * date parts and conversion targets, and the contracts for a field and a query. Callers of IQuery
 * add columns, tables, joins, groups and orders, set the where and having text and SQLType, and
 * read the statement from SQLNative. Most other IQuery members take expression strings and return
 * string results.
 */
using System;
using System.Collections;

namespace pelroVo.SQL
{
	#region   DataType
	public enum DataType
	{
		/// <summary>
		/// Numbering starts at 1, so default(DataType) is 0 and matches no member.
		/// </summary>
		CharType = 1,
		VarCharType = 2,
		DateType= 3,
        LongType = 4,
		FloatType = 5
	}
	#endregion

	#region   IField

	/// <summary>
	/// Value is typed as object, so the contract does not tie the stored value to DataType.
	/// </summary>
	public interface IField
	{
		string Name { get; set; }
		DataType DataType { get; set; }
		Object Value { get; set; }
		bool ComptAuto { get; set; }
	}
	#endregion

	#region   CheckedValue
	/// <summary>
	/// Members map to 0 and 1, so a value can be cast to and from int.
	/// </summary>
	public enum CheckedValue
	{
		UnChecked = 0,
		Checked = 1
	}
	#endregion

	#region   QueryType

	/// <summary>
	/// The byte base type limits every value, aliases included, to 0 through 255.
	/// </summary>
	public enum QueryType : byte
	{
		SelectStmt = 0,
		InsertSelectStmt = 1,
		InsertValuesStmt = 2,
		UpdateStmt = 3,
		DeleteStmt = 4,
		SelectIntoStmt = 5,
		TruncateStmt = 6,
		CreateStmt = 7,
		CreateIndexStmt = 8,
		AlterTableStmt = 9,
		DropTableStmt = 10,
		DropIndexStmt = 11,
		DropTableWithIdentityStmt = 12,
		/// <summary>
		/// The aliases reuse existing values: Select, SELECT, select and qrSQLSelect equal
		/// SelectStmt (0), Insert equals InsertValuesStmt (2), and Update and qrSQLUpdate equal
		/// UpdateStmt (3). ToString on such a value may return any name that shares it, so compare
		/// values, not names.
		/// </summary>
		Select = 0, SELECT = 0, select = 0, qrSQLSelect = 0, Insert = 2, Update = 3, qrSQLUpdate = 3
	}
	#endregion

	#region   DatePart

	/// <summary>
	/// As with DataType, 0 is not a member, so default(DatePart) names no part.
	/// </summary>
	public enum DatePart : byte
	{
		Day = 1,
		Month = 2,
		Year = 3
	}
	#endregion

	#region   Enum ConvType
	/// <summary>
	/// Values are explicit and out of declaration order: DataString is 11 while MonthTOC through
	/// DTOS use 7 to 10. A new member needs an unused number.
	/// </summary>
	public enum ConvType : byte
	{
		DataChar = 0,
		DataDateTime = 1,
		DataInt = 2,
		DataFloat = 3,
		DataIdentity = 4,
		DataVarChar = 5,
		DateToChar = 6,
		DataString = 11,
		MonthTOC = 7,
		YearTOC = 8,
		DayTOC = 9,
		DTOS = 10
	}
	#endregion

	#region IQuery

	public interface IQuery
	{
		void AddPrimaryKey(string Expr);
		void AddColumn(string ColumnExpr);
		void AddColumn(string ColumnExpr, Object Expression);
		void AddColumn(IField Field);
		void AddFromTable(string TableExpr);
		void AddInnerJoin(string TableExpr, string JoinExpr);
		void AddOuterJoin(string TableExpr, string JoinExpr);
		void AddGroup(string Expr);
		void AddOrder(string Expr);
		void AddOrder(string Expr, string Order);
		string Convert(string Expr, ConvType ConvType);
		string Convert(string Expr, ConvType ConvType, Int16 Precision);
		string DataChar(Int16 Precision, bool Nullable);
		string DataDateTime(bool Nullable);
		string DataFloat(bool Nullable);
		string DataIdentity(bool Nullable, bool WithIdentityKeyword);
		string DataVarChar(Int16 Precision, bool Nullable);
		string DataInt(bool Nullable);
		string DateAdd(string DateExpr, string strExpr, DatePart Type);
		/// <summary>
		/// This overload takes a fixed Int16 amount, while the other takes the amount as an
		/// expression string.
		/// </summary>
		string DateAdd(string DateExpr, Int16 IntExpr, DatePart Type);
		string DateDiff(string DateExpr1, string DateExpr2, DatePart Type);
		string Day(string DateExpr);
		string DeleteStmt();
		string Equal(string Expr1, string Expr2);
		string Eval(Object Expr);
		string GetDate();
		string GetDateTime();
		string SQLDateFormat { get; set; }
		string IfNull(string Expr, string DefaultExpr);
		bool IgnoreOrder { get; set; }
		string InArray(string Expr, ArrayList Exprs);
		/// <summary>
		/// The params overload lets callers pass the values inline instead of building an
		/// ArrayList.
		/// </summary>
		string InArray(string Expr, params object[] Exprs);
		void Init();
		string InStr(string SubExpr, string Expr);
		string IndexName { get; set; }
		bool IntoLocal { get; set; }
		string IntoTable { get; set; }
		string IsEmpty(string Expr);
		string IsEmpty(Object Expr);
		string IsNotEmpty(string Expr);
		string IsNotEmpty(Object Expr);
		string IsNull(string Expr);
		string Jeval(string JockerExpr);
		string Length(string Expr);
		bool LockSelect { get; set; }
		string Month(string DateExpr);
		string Ltrim(string Expr);
		string Padl(string StrExpr, int IntExpr, char PadExpr);
		string Padr(string StrExpr, int IntExpr, char PadExpr);
		string SQLHaving { get; set; }
		string SQLNative();
		string SQLNative(int FormatLevel);
		QueryType SQLType { get; set; }
		string SQLWhere { get; set; }
		string ReplaceColumn(string Expr, string ReplExpr);
		string Right(string StrExpr, Int64 IntExpr);
		string Round(string FloatExpr, string Precision);
		string Round(string FloatExpr, Int16 Precision);
		void ResetOrders();
		void ResetColumns();
		string Rtrim(string StrExpr);
		string SetIndex(string IndexName);
		string StrConcat(params string[] StrExprs);
		string SubString(string StrExpr, string StartExpr, string LengthExpr);
		string SubString(string StrExpr, Int32 Start, Int32 Length);
		string Upper(string StrExpr);
		string Year(string DateExpr);
		bool Distinct { get; set; }
		int Top { get; set; }
	}
	#endregion
}
