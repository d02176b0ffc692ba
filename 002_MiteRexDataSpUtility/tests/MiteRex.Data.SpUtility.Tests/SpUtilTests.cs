/*
 * Checks spUtil against the params.config copied beside the test assembly, mostly through
 * procedure AddOrder of database Shop. The tests cover built commands, single parameters and name
 * lists, attributes and values read from the file, case-insensitive matching, procedures that are
 * absent or have no parameters, and the refusal when no database is given. A database passed to
 * the constructor is used by the shorter overloads; without one, the database comes as the first
 * argument.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using MiteRex.Data.SpUtility;
using Xunit;

public class SpUtilTests
{
	/// <summary>
	/// Resolved beside the built test assembly, where the config file is copied.
	/// </summary>
	static readonly string Config = Path.Combine(Path.GetDirectoryName(typeof(SpUtilTests).Assembly.Location), "params.config");

	[Fact]
	public void GenerateCmd_BuildsTheProcedureCommandWithItsParameters()
	{
		NameValueCollection values = new NameValueCollection { { "@CustomerId", "7" } };
		SqlCommand cmd = new spUtil(Config, "Shop").GenerateCmd("AddOrder", values, null);

		Assert.Equal("AddOrder", cmd.CommandText);
		Assert.Equal(CommandType.StoredProcedure, cmd.CommandType);
		// Parameters come in file order, including the output parameter @OrderId.
		Assert.Equal(new[] { "@CustomerId", "@Amount", "@Note", "@OrderId" }, cmd.Parameters.Cast<SqlParameter>().Select(p => p.ParameterName));
		// The value stays the string that was given; it is not converted to the parameter's type.
		Assert.Equal("7", cmd.Parameters["@CustomerId"].Value);
	}

	[Fact]
	public void GenerateParameter_BuildsOneParameterWithTheGivenValue()
	{
		SqlParameter p = new spUtil(Config, "Shop").GenerateParameter("AddOrder", "@OrderId", 42);

		Assert.Equal("@OrderId", p.ParameterName);
		Assert.Equal(SqlDbType.Int, p.SqlDbType);
		Assert.Equal(ParameterDirection.Output, p.Direction);
		Assert.Equal(42, p.Value);
	}

	[Fact]
	public void GetParameterNames_ListsTheProcedureParametersWithEmptyValues()
	{
		NameValueCollection names = new spUtil(Config, "Shop").GetParameterNames("AddOrder");

		Assert.Equal(new[] { "@CustomerId", "@Amount", "@Note", "@OrderId" }, names.AllKeys);
		Assert.All(names.AllKeys, k => Assert.Equal("", names[k]));
	}

	[Fact]
	public void AttributesAreReadFromTheFile()
	{
		// With no database in the constructor, the first argument names it.
		SqlParameter amount = new spUtil(Config).GenerateCmd("Shop", "AddOrder").Parameters["@Amount"];

		Assert.Equal(SqlDbType.Decimal, amount.SqlDbType);
		Assert.Equal(ParameterDirection.Input, amount.Direction);
		Assert.Equal(9, amount.Size);
		Assert.Equal(12, amount.Precision);
		Assert.Equal(2, amount.Scale);
		Assert.Equal("Amount", amount.SourceColumn);
		// Taken from the file rather than SqlParameter's default, Current.
		Assert.Equal(DataRowVersion.Original, amount.SourceVersion);
	}

	[Fact]
	public void AnEmptyValueBecomesDBNullAndAMissingOneStaysUnset()
	{
		NameValueCollection values = new NameValueCollection { { "@Note", "" } };
		SqlCommand cmd = new spUtil(Config).GenerateCmd("Shop", "AddOrder", values);

		Assert.Equal(DBNull.Value, cmd.Parameters["@Note"].Value);
		// @Amount is absent from the collection, so its value is null, not DBNull.
		Assert.Null(cmd.Parameters["@Amount"].Value);
	}

	[Fact]
	public void NamesMatchWithoutRegardToCase()
	{
		spUtil util = new spUtil(Config);

		Assert.Equal(4, util.GenerateCmd("SHOP", "addorder").Parameters.Count);
		SqlParameter p = util.GenerateParameter("shop", "ADDORDER", "@amount", 1.5m);
		// The returned parameter keeps the caller's casing of the name.
		Assert.Equal("@amount", p.ParameterName);
		Assert.Equal(SqlDbType.Decimal, p.SqlDbType);
		Assert.Equal(4, util.GetParameterNames("shop", "ADDORDER").Count);
	}

	[Fact]
	public void OnlyTheWantedProcedureUnderTheWantedDatabaseIsTaken()
	{
		spUtil util = new spUtil(Config, "Shop");

		// Report is not found under Shop, so the command has no parameters.
		Assert.Empty(util.GenerateCmd("Report", new NameValueCollection(), null).Parameters);
		Assert.Empty(util.GetParameterNames("Report"));
		// Ping has no parameters: its self-closing element ends it before CancelOrder's.
		Assert.Empty(util.GenerateCmd("Ping").Parameters);
		Assert.Empty(util.GetParameterNames("Ping"));
		// A parameter that cannot be found gives null rather than an exception.
		Assert.Null(util.GenerateParameter("Ping", "@OrderId", 1));
	}

	[Fact]
	public void AMissingDatabaseNameIsRefused()
	{
		spUtil util = new spUtil(Config);

		// The message is the library's own Swedish text and is compared as it stands.
		Assert.Equal("Databasnamn måste anges", Assert.Throws<Exception>(() => util.GenerateCmd("AddOrder")).Message);
		Assert.Equal("Databasnamn måste anges", Assert.Throws<Exception>(() => util.GenerateParameter("AddOrder", "@Amount", 1)).Message);
		Assert.Equal("Databasnamn måste anges", Assert.Throws<Exception>(() => util.GetParameterNames("AddOrder")).Message);
	}
}
