using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Xml;

namespace MiteRex.Data.SpUtility
{
	public class spUtil
	{
		private string _configPath=null;
		private string _dbname=null;
		private System.Data.SqlClient.SqlConnection _conn=null;

		public spUtil(string configPath)
		{
			CheckPath(configPath);
		}

		public spUtil(string configPath, string dbname)
		{
			CheckPath(configPath);
			_dbname=dbname;
		}

		private void CheckPath(string configPath)
		{
			if(configPath ==null)
				throw new Exception("Sökväg till config-fil inte specificerad");
			_configPath=configPath;
		}

		private void CheckDB()
		{
			if(_dbname==null)
				throw new Exception("Databasnamn måste anges");
		}

        public SqlCommand GenerateCmd(string sprocname)
        {
            CheckDB();
            return GenerateCmd(_dbname, sprocname, null);
        }

        public SqlCommand GenerateCmd(string sprocname, SqlConnection cn)
        {
            CheckDB();
            _conn = cn;
			return GenerateCmd(_dbname, sprocname, null);
        }


        public SqlCommand GenerateCmd(string dbname, string sprocname)
		{
			return GenerateCmd(dbname, sprocname, null);
		}

		public SqlCommand GenerateCmd(string sprocName, NameValueCollection nameValuePairs, SqlConnection cn)
		{
			CheckDB();
			_conn=cn;
			return GenerateCmd(_dbname, sprocName, nameValuePairs);
		}

		
		// skapa command-objekt
		public SqlCommand GenerateCmd(string dbName, string sprocName, NameValueCollection nameValuePairs)
		{
			XmlTextReader reader=null;
			bool foundDBNode=false;
			bool foundSPNode=false;
			string value=null;

			try
			{
				SqlCommand cmd = new SqlCommand();
				cmd.CommandText=sprocName;
				cmd.CommandType=CommandType.StoredProcedure;
				if(_conn!=null)
					cmd.Connection=_conn;
				string paramName;

				// The whole configuration file is re-read on every call; nothing parsed is cached
				// between calls, so edits to the file take effect on the next call.
				reader = new XmlTextReader(_configPath);
				reader.XmlResolver=null;
				object databaseTag = reader.NameTable.Add("database");
				object sprocTag = reader.NameTable.Add("sproc");
				object paramTag = reader.NameTable.Add("param");

				// gå igenom configurationfilen och leta efter
				// databasen och sproc-namnen
				while(reader.Read())
				{
					if(reader.NodeType==XmlNodeType.Element)
					{
						// Names are compared against atoms added to the reader's NameTable, so
						// Equals matches by reference to the same string instance rather than by
						// character comparison.
						if(reader.Name.Equals(databaseTag))
						{
							// Database and procedure names match case-insensitively here; a
							// database element without a name attribute throws on ToLower.
							foundDBNode = reader.GetAttribute("name").ToLower()==dbName.ToLower();
						}
						// Every database element sets the flag anew, so only a procedure under
						// the wanted database matches.
						if(foundDBNode==true)
						{
							if(reader.Name.Equals(sprocTag))
							{
								if(reader.GetAttribute("name").ToLower()==sprocName.ToLower())
									foundSPNode=true;
							}
						}
						// Param elements are only collected after the matching sproc element has
						// been seen; params before it in the file are ignored.
						if(foundSPNode ==true)
						{
							// om vi hittat ett XmlElement som matchar
							// stored procedure
							// ta ut förväntade parametrar
							if(reader.Name.Equals(paramTag))
							{
								paramName = reader.GetAttribute("name");

								// om inget värde finns i 
								// parameter-collectionen
								// sätt värdet till Null
								if(nameValuePairs!=null)
									value=nameValuePairs.Get(paramName);
								
								//typ levereras av client som en sträng
								// som behöver översättas
								// till DataTypet  med en speciell konventer
								string dir;								
								dir = reader.GetAttribute("direction");
								// The SqlDbType attribute is converted by enum name through
								// TypeDescriptor; an unknown or absent name makes the converter
								// throw.
								SqlDbType sqltype = 
									(SqlDbType)TypeDescriptor.GetConverter(
									 typeof(SqlDbType)).
									 ConvertFromString(reader.GetAttribute("SqlDbType"));

								// skapa parameter
								SqlParameter param = 
									new SqlParameter(paramName,sqltype);

								// Direction uses ParameterDirection enum names such as Input,
								// Output, InputOutput or ReturnValue.
								param.Direction =
									(ParameterDirection)TypeDescriptor.GetConverter(
									typeof(ParameterDirection)).ConvertFromString(dir);

								// A supplied empty string becomes DBNull, while a missing entry
								// leaves Value unassigned, so the two cases reach the server
								// differently.
								if(value!=null)
									if(value!="")
										param.Value=value;
									else
										param.Value=DBNull.Value;

								// optional inparametrar
								// nedanstående typer stöds

								// size
								// scale
								// precision
								// source column
								// source version
								if(reader.GetAttribute("size")!=null)
									param.Size=Int32.Parse(reader.GetAttribute("size"));

								if(reader.GetAttribute("scale")!=null)
									param.Scale=byte.Parse(reader.GetAttribute("scale"));

								if(reader.GetAttribute("precision")!=null)
									param.Precision=byte.Parse(reader.GetAttribute("precision"));

								if(reader.GetAttribute("sourcecolumn")!=null)
									param.SourceColumn=reader.GetAttribute("sourcecolumn");

								if(reader.GetAttribute("sourceversion")!=null)
								{
									// An unrecognised sourceversion value is silently ignored and
									// the parameter keeps its default SourceVersion.
									switch(reader.GetAttribute("sourceversion").ToUpper())
									{
										case "CURRENT":
											param.SourceVersion=DataRowVersion.Current;
											break;
										case "ORIGINAL":
											param.SourceVersion=DataRowVersion.Original;
											break;
										case "PROPOSED":
											param.SourceVersion=DataRowVersion.Proposed;
											break;
										case "DEFAULT":
											param.SourceVersion=DataRowVersion.Default;
											break;
										default:
											break;
									}
								}

								// skapa collection av parametrar
								// som senare måste associeras med 
								// ett Command-objekt
								cmd.Parameters.Add(param);
							}
						}
					}

					// Reading stops at the closing tag of the first matched sproc, or at the sproc
					// itself when it is self-closing; if no sproc matched, the command is returned
					// with no parameters.
					if(reader.NodeType==XmlNodeType.EndElement || reader.IsEmptyElement)
						if((foundSPNode !=false) &&
							(reader.Name.Equals(sprocTag)))
								break;	
				}
				return cmd;
			} 
			finally
			{
				// If the XmlTextReader constructor throws, reader is still null here and Close
				// raises a NullReferenceException that hides the first error.
				reader.Close();
			}
		}

		// skapa parameter
		public SqlParameter GenerateParameter(string sprocName, string paramName, object value)
		{
			CheckDB();
			return GenerateParameter(_dbname, sprocName, paramName, value);
		}

		public SqlParameter GenerateParameter(string dbName, string sprocName, string paramName, object value)
		{
			XmlTextReader reader=null;
			bool foundDBNode=false;
			bool foundSPNode=false;
			bool foundParam=false;
			string paramdirection;
			SqlParameter param = null;

			try
			{
				reader = new XmlTextReader(_configPath);
				reader.XmlResolver=null;
				object databaseTag = reader.NameTable.Add("database");
				object sprocTag = reader.NameTable.Add("sproc");
				object paramTag = reader.NameTable.Add("param");

				// gå igenom configurationfilen och leta efter
				// databasen och sproc-namnen
				while(reader.Read())
				{
					if(reader.NodeType==XmlNodeType.Element)
					{
						if(reader.Name.Equals(databaseTag))
						{
							foundDBNode = reader.GetAttribute("name").ToLower()==dbName.ToLower();
						}
						if(foundDBNode==true)
						{
							if(reader.Name.Equals(sprocTag))
							{
								if(reader.GetAttribute("name").ToLower()==sprocName.ToLower())
									foundSPNode=true;
							}
						}
						if(foundSPNode ==true)
						{

							if(reader.Name.Equals(paramTag))
							{

								// Parameter names match case-insensitively, but the created
								// SqlParameter keeps the caller's spelling of paramName.
								if(reader.GetAttribute("name").ToLower()==paramName.ToLower())
								{
									foundParam=true;

									paramdirection = reader.GetAttribute("direction");

									SqlDbType sqltype = 
										(SqlDbType)TypeDescriptor.GetConverter(
										typeof(SqlDbType)).
										ConvertFromString(reader.GetAttribute("SqlDbType"));

									//skapa parameter
									param = 
										new SqlParameter(paramName,sqltype);

									param.Direction =
										(ParameterDirection)TypeDescriptor.GetConverter(
										typeof(ParameterDirection)).ConvertFromString(paramdirection);

									// optional inparametrar
									// nedanstående typer stöds

									// size
									// scale
									// precision
									// source column
									// source version
									if(reader.GetAttribute("size")!=null)
										param.Size=Int32.Parse(reader.GetAttribute("size"));

									if(reader.GetAttribute("scale")!=null)
										param.Scale=byte.Parse(reader.GetAttribute("scale"));

									if(reader.GetAttribute("precision")!=null)
										param.Precision=byte.Parse(reader.GetAttribute("precision"));

									if(reader.GetAttribute("sourcecolumn")!=null)
										param.SourceColumn=reader.GetAttribute("sourcecolumn");

									if(reader.GetAttribute("sourceversion")!=null)
									{
										switch(reader.GetAttribute("sourceversion").ToUpper())
										{
											case "CURRENT":
												param.SourceVersion=DataRowVersion.Current;
												break;
											case "ORIGINAL":
												param.SourceVersion=DataRowVersion.Original;
												break;
											case "PROPOSED":
												param.SourceVersion=DataRowVersion.Proposed;
												break;
											case "DEFAULT":
												param.SourceVersion=DataRowVersion.Default;
												break;
											default:
												break;
										}
									}

								}
							}
						}
					}
					//reached the end of the param-node, or of the sproc-node
					if(reader.NodeType==XmlNodeType.EndElement || reader.IsEmptyElement)
						if((foundSPNode !=false) &&
							(((foundParam != false) && (reader.Name.Equals(paramTag))) ||
							(reader.Name.Equals(sprocTag))))
							break;	


				}
				// If no matching param was found, param is null and null is returned.
				if(param!=null)
					param.Value=value;
				return param;

			} 
			finally
			{
				reader.Close();
			}
		}

		
		//fetch parameter names from xml-config
		public NameValueCollection GetParameterNames(string sprocName)
		{
			CheckDB();
			return GetParameterNames(_dbname, sprocName);
		}

		public NameValueCollection GetParameterNames(string dbName, string sprocName)
		{
			NameValueCollection nameValuePairs=null;
			XmlTextReader reader=null;
			bool foundSPNode=false;
			bool foundDBNode=false;

			try
			{
				nameValuePairs = new NameValueCollection();
				reader = new XmlTextReader(_configPath);
				reader.XmlResolver=null;
				object databaseTag = reader.NameTable.Add("database");
				object sprocTag = reader.NameTable.Add("sproc");
				object paramTag = reader.NameTable.Add("param");

				// hitta och gå igenom sektionen med stored procedures
				// och leta efter refererad sproc
				while(reader.Read())
				{
					// gå igenom configurationfilen och leta efter
					// databasen och sproc-namnen
					if(reader.NodeType==XmlNodeType.Element)
					{
						if(reader.Name.Equals(databaseTag))
						{
							foundDBNode = reader.GetAttribute("name").ToLower()==dbName.ToLower();
						}
						if(foundDBNode==true)
						{
							if(reader.Name.Equals(sprocTag))
							{
								if(reader.GetAttribute("name").ToLower()==sprocName.ToLower())
									foundSPNode=true;
							}
						}
						if(foundSPNode ==true)
						{
							// om vi hittat ett XmlElement som matchar
							// stored procedure
							// ta ut förväntade parametrar i nameValuePair
							if(reader.Name.Equals(paramTag))
								nameValuePairs.Add(reader.GetAttribute("name"), "");
						}
					}
					// om vi nått slutet av nodesektionen avbryt
					if(reader.NodeType==XmlNodeType.EndElement || reader.IsEmptyElement)
						if((foundSPNode !=false) &&
							(reader.Name.Equals(sprocTag)))
							break;
				}

				return nameValuePairs;

			}
			finally
			{
				reader.Close();
			}
		}

		private OleDbCommand GenerateOleDbCommandandParams(string dbName, string sprocName, NameValueCollection nameValuePairs)
		{
			XmlTextReader reader=null;
			bool foundDBNode=false;
			bool foundSPNode=false;
			bool incParam;
			
			try
			{
				// No connection is assigned; the caller must set one before executing.
				OleDbCommand cmd = new OleDbCommand();
				cmd.CommandText=sprocName;
				cmd.CommandType=CommandType.StoredProcedure;
				string paramName, paramdirection, value;

				reader = new XmlTextReader(_configPath);
				reader.XmlResolver=null;
				object databaseTag = reader.NameTable.Add("database");
				object sprocTag = reader.NameTable.Add("sproc");
				object paramTag = reader.NameTable.Add("param");

				// hitta och gå igenom sektionen med stored procedures
				// och leta efter refererad sproc
				while(reader.Read())
				{
					// gå igenom configurationfilen och leta efter
					// databasen och sproc-namnen
					if(reader.NodeType==XmlNodeType.Element)
					{
						if(reader.Name.Equals(databaseTag))
						{
							// Unlike the SqlClient methods, the database name match here is
							// case-sensitive.
							foundDBNode = reader.GetAttribute("name")==dbName;
						}
						if(foundDBNode==true)
						{
							if(reader.Name.Equals(sprocTag))
							{
								if(reader.GetAttribute("name").ToLower()==sprocName.ToLower())
									foundSPNode=true;
							}
						}
						if(foundSPNode ==true)
						{
							// om vi hittat ett XmlElement som matchar
							// stored procedure
							// ta ut förväntade parametrar
							if(reader.Name.Equals(paramTag))
							{
								paramName = reader.GetAttribute("name");

								// om inget värde finns i 
								// parameter-collectionen
								// ge undantag
								value=nameValuePairs.Get(paramName);
								paramdirection = reader.GetAttribute("direction");
								// A param without a direction attribute throws on ToLower;
								// ReturnValue and Output params need no supplied value.
								if((paramdirection.ToLower() == "returnvalue") || (paramdirection.ToLower() == "output"))
									incParam = false;
								else
									incParam = true;
								//only check if param will be used as input parameter
								if(incParam == true && value==null)		
									throw new Exception("Parameter " + paramName + " has no associated value.");

								// OleDbType is read from its own attribute, so a param used by
								// both command builders needs both SqlDbType and OleDbType
								// attributes.
								OleDbType oledbtype = 
									(OleDbType)TypeDescriptor.GetConverter(
									typeof(OleDbType)).
									ConvertFromString(reader.GetAttribute("OleDbType"));

								//create param
								OleDbParameter param = 
									new OleDbParameter(paramName,oledbtype);

								param.Direction =
									(ParameterDirection)TypeDescriptor.GetConverter(
									typeof(ParameterDirection)).ConvertFromString(paramdirection);


								if(incParam == true)
									param.Value=value;

								// optional parameter
								// supported attribute: size
								if(reader.GetAttribute("size")!=null)
									param.Size=Int32.Parse(reader.GetAttribute("size"));
								
								// add param to command
								cmd.Parameters.Add(param);
							}
						}
					}

					// if we have reached the end of the node-section
					// and if the section contains the sproc-that 
					// we seek then break
					if(reader.NodeType==XmlNodeType.EndElement || reader.IsEmptyElement)
						if((foundSPNode !=false) &&
							(reader.Name.Equals(sprocTag)))
							break;	
				}
				return cmd;
			} 
			finally
			{
				reader.Close();
			}
		}
	}
}
