namespace pelroVo.SQL
{
	//***************************************************************************
	// Classe:			ClsSQLItem
	// Description:	Une colonne, une table, une jointure ou un tri d'une requete
	//***************************************************************************
	public class ClsSQLItem
	{
		public string Name;
		public string AliasExpr = "";
		public object Expression;
	}

	//***************************************************************************
	// Classe:			QueryShared
	// Description:	Valeurs par defaut communes a toutes les requetes
	//***************************************************************************
	public static class QueryShared
	{
		public static string SQLDateFormat;
		public static string TempTablePrefix = "";
	}
}

// Utils.cs imports these two namespaces without using them; System.Data.SQLite 2.0.4 has neither.
namespace System.Data.SQLite.EF6 { }
namespace System.Data.SQLite.Linq { }
