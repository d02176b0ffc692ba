using System;
using System.Collections.Specialized;
using System.Data.SqlClient;
using MiteRex.Data.SpUtility;

// Example: builds the SqlCommand for one procedure of a params.config (as elbeRen writes it) and prints it.
// Usage: SpUtilityExample.exe [config [database [procedure [@name=value ...]]]]
class Program
{
	static void Main(string[] args)
	{
		string[] a = args.Length > 0 ? args : new[] { AppDomain.CurrentDomain.BaseDirectory + "params.config", "Shop", "AddOrder", "@CustomerId=7", "@Amount=99.50", "@Note=" };
		NameValueCollection values = new NameValueCollection();
		for (int i = 3; i < a.Length; i++)
		{
			int eq = a[i].IndexOf('=');
			values.Add(a[i].Substring(0, eq), a[i].Substring(eq + 1));
		}

		spUtil util = new spUtil(a[0], a.Length > 1 ? a[1] : "Shop");
		SqlCommand cmd = util.GenerateCmd(a.Length > 2 ? a[2] : "AddOrder", values, null);

		Console.WriteLine("CommandText: " + cmd.CommandText);
		Console.WriteLine("CommandType: " + cmd.CommandType);
		foreach (SqlParameter p in cmd.Parameters)
		{
			string value = p.Value == null ? "(unset)" : p.Value == DBNull.Value ? "DBNull" : p.Value.ToString();
			Console.WriteLine("{0}: SqlDbType={1} Direction={2} Size={3} Precision={4} Scale={5} Value={6}",
				p.ParameterName, p.SqlDbType, p.Direction, p.Size, p.Precision, p.Scale, value);
		}
	}
}
