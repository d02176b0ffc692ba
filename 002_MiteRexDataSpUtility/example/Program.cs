/*
 * Takes the command-line arguments, or a default set pointing at params.config next to the
 * program, as config path, database, procedure and @name=value pairs. It asks spUtil for that
 * procedure's SqlCommand and prints each parameter's type, direction, size, precision, scale and
 * value.
 */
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
		string[] arguments = args.Length > 0 ? args : new[] { AppDomain.CurrentDomain.BaseDirectory + "params.config", "Shop", "AddOrder", "@CustomerId=7", "@Amount=99.50", "@Note=" };
		NameValueCollection values = new NameValueCollection();
		// Arguments from index 3 on are values; everything after the first '=' is kept, so @Note=
		// gives an empty value, and an argument without '=' makes Substring throw.
		for (int i = 3; i < arguments.Length; i++)
		{
			int eq = arguments[i].IndexOf('=');
			values.Add(arguments[i].Substring(0, eq), arguments[i].Substring(eq + 1));
		}

		spUtil util = new spUtil(arguments[0], arguments.Length > 1 ? arguments[1] : "Shop");
		SqlCommand cmd = util.GenerateCmd(arguments.Length > 2 ? arguments[2] : "AddOrder", values, null);

		Console.WriteLine("CommandText: " + cmd.CommandText);
		Console.WriteLine("CommandType: " + cmd.CommandType);
		foreach (SqlParameter p in cmd.Parameters)
		{
			// Null means no value was given; DBNull is what an empty value becomes.
			string value = p.Value == null ? "(unset)" : p.Value == DBNull.Value ? "DBNull" : p.Value.ToString();
			Console.WriteLine("{0}: SqlDbType={1} Direction={2} Size={3} Precision={4} Scale={5} Value={6}",
				p.ParameterName, p.SqlDbType, p.Direction, p.Size, p.Precision, p.Scale, value);
		}
	}
}
